/*
 * Reads and writes ES_BITableReFld rows, each pairing an LTableFldId with an RTableFldId under a
 * ReId, through static methods that build SQL text and pass it to DBWrapper. The parameter values
 * come from a model or an anonymous object, and their property names must match the @ placeholders
 * in the SQL. Every method except Update's null check catches exceptions, logs them with the model
 * serialized to JSON, and returns 0 or null instead of rethrowing. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
///<summary>
/// DAL层类：ES_BITableReFldDAL
///</summary>
	public class ES_BITableReFldDAL
	{	
		/// <summary>
		/// 添加数据
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static int Add(ES_BITableReFldModel model, string dbName)  
		{
			int result = 0;
			// The insert takes all three columns from the model, ReId included. The batch selects
			// no identity value afterwards, so the caller sets every id before calling.
			StringBuilder strSql = new StringBuilder(
			@"insert into ES_BITableReFld(		
           		   		 ReId, LTableFldId, RTableFldId)
				 	  values (
            			    @ReId,@LTableFldId,@RTableFldId);");
			// Failures are logged rather than rethrown, so the caller sees only that result is
			// still 0.
			try
			{
				result=DBWrapper.AddModel(strSql.ToString(), dbName, model);
			}
			catch(Exception e)
			{
				LogHelper.Error("ES_BITableReFldDAL.Add=>ReId:" + model.ReId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			return result;
		}
		
		/// <summary>
		/// 更新数据
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static int Update(ES_BITableReFldModel model, string dbName)  
		{
		    int result = 0;
			// Unlike the rest of the class, a null model is rejected up front rather than caught
			// and logged.
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder strSql=new StringBuilder();
			strSql.Append("update ES_BITableReFld set ");
                        
            // A column is set only when its value is non-zero. Zero therefore means leave
            // unchanged, so a column cannot be cleared to 0 here, while negative values are still
            // written.
            if(model.ReId!=0)
			{
				strSql.Append(" ReId = @ReId , ");
			}                        
            if(model.LTableFldId!=0)
			{
				strSql.Append(" LTableFldId = @LTableFldId , ");
			}                        
            if(model.RTableFldId!=0)
			{
				strSql.Append(" RTableFldId = @RTableFldId , ");
			}            
            // Every appended fragment ends with ", ", and removing the last two characters drops
            // that trailing comma. For example, " RTableFldId = @RTableFldId , " becomes "
            // RTableFldId = @RTableFldId " before the where clause.
            strSql.Remove(strSql.Length - 2, 2);
			// The row is matched on the same @ReId and @LTableFldId the set list uses. Those two
			// columns are written back with the values they were found by, so only RTableFldId can
			// actually change.
			strSql.Append(" where ReId=@ReId and LTableFldId=@LTableFldId  ");
            try
			{
			    result = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReFldDAL.Update=>ReId:" + model.ReId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			return result;
		}

		/// <summary>
		/// 删除数据
		/// </summary>
		/// <param name="ReId">关系ID</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
        public static int Delete(int ReId, string dbName)
        {
            // Removes every field pair under the given ReId, not a single pair. The anonymous
            // object's property ReId binds to @ReId.
            string strSql = "delete from ES_BITableReFld where ReId=@ReId";
			try
			{
			    return DBWrapper.DeleteModel(strSql, dbName, new { ReId});
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReFldDAL.Delete=>ReId:" + ReId,  e);
			}
			return 0;
        }

		/// <summary>
		/// 删除所有数据
		/// </summary>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
        public static int DeleteAll(string dbName)
        {
            // With no where clause and no parameters, every row in the table is deleted.
            string strSql = "delete from ES_BITableReFld";
			try
			{
			    return DBWrapper.DeleteModel(strSql, dbName, null);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReFldDAL.DeleteAll",  e);
			}
			return 0;
        }	
		
		/// <summary>
		/// 得到一条 ES_BITableReFldModel 数据实体
		/// </summary>
		/// <param name="ReId">关系ID</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static ES_BITableReFldModel Get(int ReId, string dbName)
		{
			// Wraps the id in an otherwise empty model so the filtering overload does the work.
			// With a ReId of 0 or less, no filter is added and the query matches every row.
			return Get(new ES_BITableReFldModel{ReId = ReId}, dbName);
		}
        
		/// <summary>
		/// 得到一条 ES_BITableReFldModel 数据实体
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static ES_BITableReFldModel Get(ES_BITableReFldModel model, string dbName)
		{
             // with (nolock) reads without taking shared locks, so uncommitted rows can be
             // returned. where 1=1 lets each optional filter start with and.
             StringBuilder strSql=new StringBuilder(
             @"select ReId, LTableFldId, RTableFldId  		
				    	from ES_BITableReFld  with (nolock) 
			           where 1=1 ");
			// A null model adds no filters. Within a model, only positive values become filters,
			// so 0 or a negative id means no filter on that column.
			if (model != null)
			{
                if (model.ReId > 0)
                {
                    strSql.Append(" and ReId = @ReId ");
                }
                if (model.LTableFldId > 0)
                {
                    strSql.Append(" and LTableFldId = @LTableFldId ");
                }
                if (model.RTableFldId > 0)
                {
                    strSql.Append(" and RTableFldId = @RTableFldId ");
                }
			}
			try
			{
			    // The same model supplies the values for whichever placeholders were appended.
			    return DBWrapper.GetModel<ES_BITableReFldModel>(strSql.ToString(), dbName, model);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReFldDAL.Get=>ReId:" + model.ReId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			return null;
        }

		/// <summary>
		/// 得到 ES_BITableReFld 列表
		/// </summary>
		/// <param name="model">数据实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
        public static List<ES_BITableReFldModel> GetList(ES_BITableReFldModel model, string dbName)
        {
            // Uses the same filters as Get but returns every matching row, so an empty or null
            // model lists the whole table.
            StringBuilder strSql = new StringBuilder(
            @"select ReId, LTableFldId, RTableFldId  			
				    	from ES_BITableReFld with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.ReId > 0)
                {
                    strSql.Append(" and ReId = @ReId ");
                }
                if (model.LTableFldId > 0)
                {
                    strSql.Append(" and LTableFldId = @LTableFldId ");
                }
                if (model.RTableFldId > 0)
                {
                    strSql.Append(" and RTableFldId = @RTableFldId ");
                }
            }
            try
            {
                return DBWrapper.GetList<ES_BITableReFldModel>(strSql.ToString(), dbName, model);
            }
            catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReFldDAL.GetList=>ReId:" + model.ReId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			// null, not an empty list, signals that the query threw.
			return null;
        }		
	}
}
