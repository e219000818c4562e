/*
 * Reads the class tree kept in ES_TmpClass, where each row points to its parent through SuperId.
 * GetOrdNum gives the next order number under a parent, Get and GetList fetch one class or one
 * level of classes, and GetClassList reads the whole flat ES_ViewClass listing. The caller chooses
 * the connection through dbName. GetOrdNum and Get return a fallback value after logging an error,
 * while both list methods log and then throw the error again.
 */
namespace MiviBex.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using MiviBex.Model;
    using MiviBex.Common;
    using Newtonsoft.Json;

    /// <summary>
    /// 数据操作类:ESTmpClass
    /// </summary>
    public class ES_TmpClassDAL
    {
        #region 取下一级顺序号
        /// <summary>
        /// 取下一级顺序号
        /// </summary>
        public static int GetOrdNum(int pId, string dbName)
        {
            // The result is one past the highest OrdNum among the children of pId. With children
            // numbered 1, 2 and 5 it returns 6. With no children, MAX is null, ISNULL turns it
            // into 0, and the result is 1. pId is written into the text as an integer literal.
            string sqlText = "select ISNULL(Max(OrdNum), 0) + 1 from ES_TmpClass  with (nolock) where SuperId=" + pId.ToString();
            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.PostgreSQL)
            {
                // PostgreSQL has no two-argument ISNULL, so COALESCE gives the same result there.
                sqlText = "select COALESCE(Max(OrdNum), 0) + 1 from ES_TmpClass where SuperId=" + pId.ToString();
            }
            try
            {
                return DBWrapper.ExecuteScalar<int>(sqlText, dbName, null, null, null, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_TmpClassDAL.GetOrdNum=>pId:" + pId.ToString(), ex);
            }
            // 0 is returned only after a logged failure.
            return 0;
        }
        #endregion
        #region 单表查询
        /// <summary>
        /// 根据指定条件查询一实体
        /// </summary>
        /// <param name="model">数据的过滤条件</param>
        public static ES_TmpClassModel Get(ES_TmpClassModel model, string dbName)
        {
            StringBuilder strSql = new StringBuilder("select ClassId, SuperId, ClassName, OrdNum, OrdPath, Path, FullName, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, OtherCanUpd  \t\t\r\n\t\t\t\t    \tfrom ES_TmpClass  with (nolock) \r\n\t\t\t           where 1=1 ");
            // model is cast and read before the try, so a null model throws here and is not
            // logged. When both ClassId and SuperId are above 0, both conditions are added with
            // AND.
            if (((ESTmpClass)model).ClassId > 0)
                strSql.Append(" and ClassId = @ClassId ");
            if (((ESTmpClass)model).SuperId > 0)
                strSql.Append(" and SuperId = @SuperId ");
            try
            {
                return DBWrapper.GetModel<ES_TmpClassModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_TmpClassDAL.Get=>ClassId:" + ((ESTmpClass)model).ClassId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
            }
            return null;
        }
        #endregion

        #region 列表查询
        /// <summary>
        /// 根据指定条件查询集合
        /// </summary>
        /// <param name="model">数据的过滤条件</param>
        public static List<ES_TmpClassModel> GetList(ES_TmpClassModel model, string dbName)
        {
            StringBuilder strSql = new StringBuilder("select ClassId, SuperId, ClassName, OrdNum, OrdPath, Path, FullName, CreUId, CreUName, CreTime, UpdUId, UpdUName, UpdTime, OtherCanUpd  \t\t\t\r\n\t\t\t\t    \tfrom ES_TmpClass with (nolock) \r\n\t\t\t           where 1=1 ");
            if (model != null)
            {
                // Only one filter is applied, by precedence. ClassId 7 with SuperId 3 adds only
                // "ClassId = 7". SuperId 3 alone returns the children of class 3. With both at 0
                // or below, only root classes whose SuperId is null are returned. A null model
                // skips this block and lists every class.
                if (((ESTmpClass)model).ClassId > 0)
                    strSql.Append(" and ClassId = " + ((ESTmpClass)model).ClassId.ToString());
                else if (((ESTmpClass)model).SuperId > 0)
                    strSql.Append(" and SuperId = " + ((ESTmpClass)model).SuperId.ToString());
                else
                    strSql.Append(" and SuperId is null ");
            }
            try
            {
                return DBWrapper.GetList<ES_TmpClassModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_TmpClassDAL.GetList=>" + "model:" + JsonConvert.SerializeObject(model), ex);
                // The model is logged as JSON so the failing filter can be seen, then the
                // exception goes back to the caller.
                throw ex;
            }
        }
        #endregion

        #region 列表查询
        /// <summary>
        /// 根据指定条件查询集合
        /// </summary>
        public static List<ES_ViewClassModel> GetClassList( string dbName)
        {
            // ClassId and ClassName are aliased to Id and Name so the columns fill
            // ES_ViewClassModel. No WHERE clause is added, so every row of the view is read.
            StringBuilder strSql = new StringBuilder("select ClassId as Id, ClassName as Name, FullName, SuperId, OrdNum, Path, UpdTime  \r\n\t\t\t\t    \tfrom ES_ViewClass with (nolock) ");

            try
            {
                return DBWrapper.GetList<ES_ViewClassModel>(strSql.ToString(), dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("ES_TmpClassDAL.GetClassList", ex);
                // As in GetList, the error is logged and then passed on, so callers must handle
                // it.
                throw ex;
            }
        }
        #endregion
    }
}
