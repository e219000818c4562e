/*
 * Saves the filter settings of a BI chart component. Update first regenerates the component's SQL
 * and runs it to confirm it executes. It then saves the component and inserts or updates the
 * filter row for its CId. The other methods pass through to ES_BIAnalyseFilterDAL with the
 * database name from ES_ApplicationBLL.GetDBName(0).
 */
using MiviBex.Common;
using MiviBex.DAL;
using MiviBex.Model;
using System.Collections.Generic;

namespace MiviBex.BLL
{
    //Filter过滤器（图表设计）
    public class ES_BIAnalyseFilterBLL
    {
        #region 添加ES_BIAnalyseFilter数据
        /// <summary>
        /// 添加ES_BIAnalyseFilter底层数据
        /// </summary>
        /// <param name="model">ES_BIAnalyseFilter数据实体</param>
        /// <returns>成功返回1 失败为0</returns>
        public static RetInfo Add(ES_BIAnalyseFilterModel model)
        {
            // Null FilterCond and RuleSpec are stored as empty strings.
            model.FilterCond = model.FilterCond ?? string.Empty;
            model.RuleSpec = model.RuleSpec ?? string.Empty;
            return ES_BIAnalyseFilterDAL.Add(model, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 更新ES_BIAnalyseFilter数据
        /// <summary>
        /// 更新统计筛选器（统计图表属性）
        /// </summary>
        /// <param name="component">统计图表实体</param>
        /// <param name="user">当前用户</param>
        /// <returns>执行结果</returns>
        public static RetInfo Update(ES_BIComponentModel component, ES_SesLogModel user)
        {
            // The regenerated SQL is kept on the component, so the text that is checked is the
            // text saved with it.
            component.SQLTxt = ES_BIComponentBLL.GenSQLTxt(component);
            string comp_error = "";
            //筛选-----------------检查SQL
            string sql = ES_BITableBLL.ProcSystemVar(component.SQLTxt, user);

            // The query runs only as a check, with Title + "_" + CId as the table name. Any error
            // text returns code 101 with that message before anything is saved.
            ES_BIComponentDAL.GetTable(component.Title + "_" + component.CId, sql, ES_ApplicationBLL.GetDBName(0), user, ref comp_error);
            if (!string.IsNullOrWhiteSpace(comp_error))
                return new RetInfo(101, comp_error);
            // The component is saved first, and then the filter is inserted or updated depending
            // on whether a row already exists for this CId. Both branches call the DAL directly,
            // so the empty-string defaults in Add are not applied to component.AnalyseFilter.
            ES_BIComponentBLL.Update(component);
            if (ES_BIAnalyseFilterBLL.Get(new ES_BIAnalyseFilterModel() { CId = component.CId }) == null)
            {
                return ES_BIAnalyseFilterDAL.Add(component.AnalyseFilter, ES_ApplicationBLL.GetDBName(0));
            }
            else
            {
                return ES_BIAnalyseFilterDAL.Update(component.AnalyseFilter, ES_ApplicationBLL.GetDBName(0));
            }
        }
        #endregion

        #region 删除数据

        /// <summary>
        /// 删除ES_BIAnalyseFilter底层数据
        /// </summary>
        /// <param name="CId">ES_BIAnalyseFilter数据主键</param>
        /// <returns>成功返回1 失败为0</returns>
        public static int DeleteByCId(int CId)
        {
            // Removes the filter rows by component id.
            return ES_BIAnalyseFilterDAL.DeleteByCId(CId, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion

        #region 获取ES_BIAnalyseFilter数据
        /// <summary>
        /// 获取ES_BIAnalyseFilter数据实体
        /// </summary>
        /// <param name="model">ES_BIAnalyseFilter条件实体</param>
        /// <returns>ES_BIAnalyseFilter数据实体</returns>
        public static ES_BIAnalyseFilterModel Get(ES_BIAnalyseFilterModel model)
        {
            return ES_BIAnalyseFilterDAL.Get(model, ES_ApplicationBLL.GetDBName(0));
        }
        /// <summary>
        /// 获取ES_BIAnalyseFilter数据实体集合
        /// </summary>
        /// <param name="model">ES_BIAnalyseFilter条件实体</param>
        /// <returns>ES_BIAnalyseFilter数据实体集合</returns>
        public static List<ES_BIAnalyseFilterModel> GetList(ES_BIAnalyseFilterModel model)
        {
            return ES_BIAnalyseFilterDAL.GetList(model, ES_ApplicationBLL.GetDBName(0));
        }
        #endregion
    }
}
