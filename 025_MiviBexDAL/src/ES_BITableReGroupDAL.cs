/*
 * Reads and writes ES_BITableReGroup rows, each holding a TableId, FilterCond, RuleSpec and Margin
 * under an identity GroupId. Each method builds SQL text and hands it to DBWrapper with a model or
 * an anonymous object whose property names match the @ placeholders. Exceptions are logged with
 * the model serialized to JSON and turned into a return of 0 or null. Rows can be removed singly
 * by GroupId, all at once, or by TableId. Get and GetList share the same optional filters,
 * including LIKE matching on the two text columns.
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
/// DAL层类：ES_BITableReGroupDAL
///</summary>
	public class ES_BITableReGroupDAL
	{	
		/// <summary>
		/// 添加数据
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static int Add(ES_BITableReGroupModel model, string dbName)  
		{
			int result = 0;
			// GroupId is left out of the column list. The batch ends with select @@IDENTITY, which
			// returns the last identity value generated in this session, here the new GroupId.
			StringBuilder strSql = new StringBuilder(
			@"insert into ES_BITableReGroup(		
           		   		 TableId, FilterCond, RuleSpec, Margin)
				 	  values (
            			    @TableId,@FilterCond,@RuleSpec,@Margin); select @@IDENTITY");
			// Failures are logged and not rethrown, leaving result at 0.
			try
			{
				result=DBWrapper.AddModel(strSql.ToString(), dbName, model);
			}
			catch(Exception e)
			{
				LogHelper.Error("ES_BITableReGroupDAL.Add=>GroupId:" + model.GroupId + ", model:" + 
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
		public static int Update(ES_BITableReGroupModel model, string dbName)  
		{
		    int result = 0;
			// A null model is rejected before any SQL is built.
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder strSql=new StringBuilder();
			strSql.Append("update ES_BITableReGroup set ");
                        
            // TableId is updated only when non-zero, so 0 keeps the stored table.
            if(model.TableId!=0)
			{
				strSql.Append(" TableId = @TableId , ");
			}                        
            // FilterCond and RuleSpec are always written, so a null or empty value on the model
            // overwrites the stored text. A caller that wants to keep them passes their current
            // values.
            strSql.Append(" FilterCond = @FilterCond , ");
                                    strSql.Append(" RuleSpec = @RuleSpec , ");
                        
            // Margin is written only when it has non-whitespace text, so an empty Margin keeps the
            // stored value.
            if(!string.IsNullOrWhiteSpace(model.Margin))
			{
				strSql.Append(" Margin = @Margin , ");
			}            
            // Because RuleSpec is always appended, the set list is never empty. This call trims
            // the final ", " from the last fragment.
            strSql.Remove(strSql.Length - 2, 2);
			// GroupId only selects the row and is never itself updated.
			strSql.Append(" where GroupId=@GroupId ");
            try
			{
			    result = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReGroupDAL.Update=>GroupId:" + model.GroupId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			return result;
		}

		/// <summary>
		/// 删除数据
		/// </summary>
		/// <param name="GroupId">规则组ID</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
        public static int Delete(int GroupId, string dbName)
        {
            // The anonymous object's property GroupId binds to @GroupId.
            string strSql = "delete from ES_BITableReGroup where GroupId=@GroupId";
			try
			{
			    return DBWrapper.DeleteModel(strSql, dbName, new { GroupId});
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReGroupDAL.Delete=>GroupId:" + GroupId,  e);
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
            // With no where clause, every group row is removed.
            string strSql = "delete from ES_BITableReGroup";
			try
			{
			    return DBWrapper.DeleteModel(strSql, dbName, null);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReGroupDAL.DeleteAll",  e);
			}
			return 0;
        }	
		
		/// <summary>
		/// 根据 TableId删除数据
		/// </summary>
		/// <param name="TableId">TableId</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static int DeleteByTableId(int TableId, string dbName)  
		{
			// Removes every group of one table in a single statement. The anonymous object's
			// property TableId binds to @TableId.
			string strSql = "delete from ES_BITableReGroup where TableId=@TableId";
			try
			{
				return DBWrapper.DeleteModel(strSql, dbName, new {TableId});
			}
			catch(Exception e)
			{
				LogHelper.Error("DeleteByTableId.DeleteByTableId=>TableId:" + TableId,  e);
			}
			return 0;
		}
		
		/// <summary>
		/// 得到一条 ES_BITableReGroupModel 数据实体
		/// </summary>
		/// <param name="GroupId">规则组ID</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static ES_BITableReGroupModel Get(int GroupId, string dbName)
		{
			// Wraps the id in an otherwise empty model so the filtering overload does the work. A
			// GroupId of 0 or less adds no filter.
			return Get(new ES_BITableReGroupModel{GroupId = GroupId}, dbName);
		}
        
		/// <summary>
		/// 得到一条 ES_BITableReGroupModel 数据实体
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static ES_BITableReGroupModel Get(ES_BITableReGroupModel model, string dbName)
		{
             // with (nolock) reads without shared locks, so uncommitted rows can be seen. where
             // 1=1 lets every filter begin with and.
             StringBuilder strSql=new StringBuilder(
             @"select GroupId, TableId, FilterCond, RuleSpec, Margin    		
				    	from ES_BITableReGroup  with (nolock) 
			           where 1=1 ");
			if (model != null)
			{
                // Numeric filters apply only to positive values, so 0 means no filter on that
                // column.
                if (model.GroupId > 0)
                {
                    strSql.Append(" and GroupId = @GroupId ");
                }
                if (model.TableId > 0)
                {
                    strSql.Append(" and TableId = @TableId ");
                }
                // The model's text is used unchanged as the LIKE pattern, so % and _ in it act as
                // wildcards and the caller adds them for a partial match. ESCAPE '''' makes a
                // single quote the escape character.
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
			    // The model binds whichever placeholders were appended.
			    return DBWrapper.GetModel<ES_BITableReGroupModel>(strSql.ToString(), dbName, model);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReGroupDAL.Get=>GroupId:" + model.GroupId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			return null;
        }

		/// <summary>
		/// 得到 ES_BITableReGroup 列表
		/// </summary>
		/// <param name="model">数据实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
        public static List<ES_BITableReGroupModel> GetList(ES_BITableReGroupModel model, string dbName)
        {
            // Uses the same filters as Get, but returns all matching rows.
            StringBuilder strSql = new StringBuilder(
            @"select GroupId, TableId, FilterCond, RuleSpec, Margin    			
				    	from ES_BITableReGroup with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.GroupId > 0)
                {
                    strSql.Append(" and GroupId = @GroupId ");
                }
                if (model.TableId > 0)
                {
                    strSql.Append(" and TableId = @TableId ");
                }
                // Whitespace-only text is treated as no filter, as in Get.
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
                return DBWrapper.GetList<ES_BITableReGroupModel>(strSql.ToString(), dbName, model);
            }
            catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReGroupDAL.GetList=>GroupId:" + model.GroupId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			// null signals that the query threw, as distinct from an empty result.
			return null;
        }		
	}
}
