/*
 * Keeps one set of filter text columns (FilterCond, RuleSpec) per CId in ES_BIAnalyseFilter. Add
 * and Update report success or failure through RetInfo: status 100 for success, 101 for failure,
 * with the exception message attached. Delete and the reads log errors and fall back to 0 or null.
 * Rows are matched by CId throughout; no other key is used.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MiviBex.Common;
using MiviBex.Model;
using CLDBCommon;


namespace MiviBex.DAL
{
	/// <summary>
    /// ES_BIAnalyseFilterDAL
	/// </summary>
	public class ES_BIAnalyseFilterDAL
	{
		/// <summary>
		/// 新增
		/// </summary>
		public static RetInfo Add(ES_BIAnalyseFilterModel model, string dbName)
		{
            // Starts as success (100) with an empty message; only the catch block changes it.
            RetInfo ret = new RetInfo(100, "");
            // CId is supplied by the caller and no identity is selected back, so the insert result
            // is not used.
            StringBuilder strSql=new StringBuilder(@"insert into ES_BIAnalyseFilter(		
           					    CId, FilterCond, RuleSpec)
					 	  values (
            			    @CId,@FilterCond,@RuleSpec);");
            try
            {
                DBWrapper.AddModel(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseFilterDAL.Add=>CId:" + model.CId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
                // Failure is reported as status 101, with the exception text as the message.
                ret.status = 101;
                ret.msg = e.Message;
            }
            return ret;
        }

		/// <summary>
		/// 更新
		/// </summary>
        public static RetInfo Update(ES_BIAnalyseFilterModel model, string dbName)
        {
            RetInfo ret = new RetInfo(100, "");
            if (model == null)
            {
                // Thrown before any SQL runs, so null input is an exception rather than a RetInfo.
                throw new ArgumentNullException("model", "参数不能为空");
            }
            StringBuilder strSql=new StringBuilder();
			strSql.Append("update ES_BIAnalyseFilter set ");
			// Both columns are always written, even when null or blank, unlike the skip-if-empty
			// updates elsewhere.
			strSql.Append(" FilterCond = @FilterCond , ");
			strSql.Append(" RuleSpec = @RuleSpec , ");
			// Finds the comma after @RuleSpec and removes it. "RuleSpec = @RuleSpec , " becomes
			// "RuleSpec = @RuleSpec  ", which keeps the SET list valid before the where clause.
			int n = strSql.ToString().LastIndexOf(",");
			strSql.Remove(n, 1);
            strSql.Append(" where CId=@CId  ");
            try
            {
                // Zero affected rows, for example an unknown CId, is reported as failure 101 even
                // though no exception occurred.
                ret.status = DBWrapper.UpdateModel(strSql.ToString(), dbName, model) > 0 ? 100 : 101;
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseFilterDAL.Update=>CId:" + model.CId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
                ret.status = 101;
                ret.msg = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Removes all filter rows for the CId. Returns the deleted count, or 0 after a logged
        /// exception.
        /// </summary>
        public static int DeleteByCId(int CId, string dbName)
        {
            string strSql = "delete from ES_BIAnalyseFilter where CId=@CId ";
            try
            {
                return DBWrapper.DeleteModel(strSql, dbName, new { CId = CId });
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseFilterDAL.Delete=>CId:" + CId, e);
            }
            return 0;
        }

        /// <summary>
        /// 获得记录
        /// </summary>
        public static ES_BIAnalyseFilterModel Get(int CId, string dbName)
        {
            // A CId of 0 or less adds no condition, so the read is not narrowed.
            return Get(new ES_BIAnalyseFilterModel { CId = CId }, dbName);
        }

        /// <summary>
        /// 获得记录
        /// </summary>
        public static ES_BIAnalyseFilterModel Get(ES_BIAnalyseFilterModel model, string dbName)
        {
            // "where 1=1" lets each optional condition begin with " and "; nolock reads without
            // shared locks.
            StringBuilder strSql = new StringBuilder(@"select CId, FilterCond, RuleSpec  		
				    	from ES_BIAnalyseFilter  with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.CId > 0)
                {
                    strSql.Append(" and CId = @CId ");
                }
                if (!string.IsNullOrWhiteSpace(model.FilterCond))
                {
                    // Text conditions use LIKE with the single-quote escape character and no added
                    // wildcards.
                    strSql.Append(" and FilterCond like @FilterCond ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.RuleSpec))
                {
                    strSql.Append(" and RuleSpec like @RuleSpec ESCAPE '''' ");
                }
            }
            try
            {
                return DBWrapper.GetModel<ES_BIAnalyseFilterModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseFilterDAL.Get=>CId:" + model.CId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            return null;
        }

        /// <summary>
        /// 获得记录列表
        /// </summary>
        public static List<ES_BIAnalyseFilterModel> GetList(ES_BIAnalyseFilterModel model, string dbName)
        {
            StringBuilder strSql = new StringBuilder(@"select CId, FilterCond, RuleSpec  			
				    	from ES_BIAnalyseFilter with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.CId > 0)
                {
                    strSql.Append(" and CId = @CId ");
                }
                if (!string.IsNullOrWhiteSpace(model.FilterCond))
                {
                    strSql.Append(" and FilterCond like @FilterCond ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.RuleSpec))
                {
                    strSql.Append(" and RuleSpec like @RuleSpec ESCAPE '''' ");
                }
            }
            try
            {
                return DBWrapper.GetList<ES_BIAnalyseFilterModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception e)
            {
                LogHelper.Error("ES_BIAnalyseFilterDAL.GetList=>CId:" + model.CId + ", model:" + Newtonsoft.Json.JsonConvert.SerializeObject(model), e);
            }
            // Returns null on failure, so callers must check for null before iterating.
            return null;
        }
    }
}
