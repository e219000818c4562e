/*
 * Reads and writes ES_BITableReNode rows, each placing a NodeTableId in a GroupId under a TableId
 * with a Margin, keyed by an identity NodeId. Each method builds SQL text and passes it to
 * DBWrapper with a model or an anonymous object whose property names match the @ placeholders.
 * Exceptions are logged with the model serialized to JSON and turned into 0 or null. Nodes can be
 * deleted one at a time, all at once, or by TableId. Get and GetList filter on any positive id the
 * model carries.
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
/// DAL层类：ES_BITableReNodeDAL
///</summary>
	public class ES_BITableReNodeDAL
	{	
		/// <summary>
		/// 添加数据
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static int Add(ES_BITableReNodeModel model, string dbName)  
		{
			int result = 0;
			// NodeId is not inserted. The closing select @@IDENTITY returns the last identity
			// value generated in this session, here the new NodeId.
			StringBuilder strSql = new StringBuilder(
			@"insert into ES_BITableReNode(		
           		   		 GroupId, TableId, NodeTableId, Margin)
				 	  values (
            			    @GroupId,@TableId,@NodeTableId,@Margin); select @@IDENTITY");
			// Failures are logged and result stays 0.
			try
			{
				result=DBWrapper.AddModel(strSql.ToString(), dbName, model);
			}
			catch(Exception e)
			{
				LogHelper.Error("ES_BITableReNodeDAL.Add=>NodeId:" + model.NodeId + ", model:" + 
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
		public static int Update(ES_BITableReNodeModel model, string dbName)  
		{
		    int result = 0;
			// A null model is rejected before any SQL is built.
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder strSql=new StringBuilder();
			strSql.Append("update ES_BITableReNode set ");
                                    // GroupId is always written, even when it is 0, so an update
                                    // moves the node to whatever group the model carries. This
                                    // unconditional fragment also keeps the set list from being
                                    // empty.
                                    strSql.Append(" GroupId = @GroupId , ");
                        
            // TableId and NodeTableId change only when non-zero, so 0 keeps the stored value.
            if(model.TableId!=0)
			{
				strSql.Append(" TableId = @TableId , ");
			}                        
            if(model.NodeTableId!=0)
			{
				strSql.Append(" NodeTableId = @NodeTableId , ");
			}                        
            // Margin is written only when it holds non-whitespace text.
            if(!string.IsNullOrWhiteSpace(model.Margin))
			{
				strSql.Append(" Margin = @Margin , ");
			}            
            // Drops the trailing ", " left by the last fragment. For example, " Margin = @Margin ,
            // " becomes " Margin = @Margin ".
            strSql.Remove(strSql.Length - 2, 2);
			// NodeId only picks the row and is never updated.
			strSql.Append(" where NodeId=@NodeId ");
            try
			{
			    result = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReNodeDAL.Update=>NodeId:" + model.NodeId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			return result;
		}

		/// <summary>
		/// 删除数据
		/// </summary>
		/// <param name="NodeId">结点ID</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
        public static int Delete(int NodeId, string dbName)
        {
            // The anonymous object's property NodeId binds to @NodeId.
            string strSql = "delete from ES_BITableReNode where NodeId=@NodeId";
			try
			{
			    return DBWrapper.DeleteModel(strSql, dbName, new { NodeId});
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReNodeDAL.Delete=>NodeId:" + NodeId,  e);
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
            // With no where clause, every node row is deleted.
            string strSql = "delete from ES_BITableReNode";
			try
			{
			    return DBWrapper.DeleteModel(strSql, dbName, null);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReNodeDAL.DeleteAll",  e);
			}
			return 0;
        }	
		
		/// <summary>
		/// 根据 tableId删除数据
		/// </summary>
		/// <param name="tableId">TableId</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static int DeleteByTableId(int tableId, string dbName)  
		{
			// Removes every node of one table in one statement.
			string strSql = @"delete from ES_BITableReNode where TableId=@TableId";
			try
			{
				// The argument is given the property name TableId so it matches the @TableId
				// placeholder.
				return DBWrapper.DeleteModel(strSql.ToString(), dbName, new {TableId=tableId});
			}
			catch(Exception e)
			{
				LogHelper.Error("ES_BITableReNodeDAL.DeleteByTableId=>TableId:" + tableId,  e);
			}
			return 0;
		}
				
		/// <summary>
		/// 得到一条 ES_BITableReNodeModel 数据实体
		/// </summary>
		/// <param name="NodeId">结点ID</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static ES_BITableReNodeModel Get(int NodeId, string dbName)
		{
			// Wraps the id in an otherwise empty model for the filtering overload. A NodeId of 0
			// or less adds no filter.
			return Get(new ES_BITableReNodeModel{NodeId = NodeId}, dbName);
		}
        
		/// <summary>
		/// 得到一条 ES_BITableReNodeModel 数据实体
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static ES_BITableReNodeModel Get(ES_BITableReNodeModel model, string dbName)
		{
             // with (nolock) reads without shared locks. where 1=1 lets each filter start with
             // and.
             StringBuilder strSql=new StringBuilder(
             @"select NodeId, GroupId, TableId, NodeTableId, Margin    		
				    	from ES_BITableReNode  with (nolock) 
			           where 1=1 ");
			// A null model leaves the query unfiltered. Otherwise each positive id adds an
			// equality filter, and 0 or below is ignored.
			if (model != null)
			{
                if (model.NodeId > 0)
                {
                    strSql.Append(" and NodeId = @NodeId ");
                }
                if (model.GroupId > 0)
                {
                    strSql.Append(" and GroupId = @GroupId ");
                }
                if (model.TableId > 0)
                {
                    strSql.Append(" and TableId = @TableId ");
                }
                if (model.NodeTableId > 0)
                {
                    strSql.Append(" and NodeTableId = @NodeTableId ");
                }
			}
			try
			{
			    // The model supplies the values for the appended placeholders.
			    return DBWrapper.GetModel<ES_BITableReNodeModel>(strSql.ToString(), dbName, model);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReNodeDAL.Get=>NodeId:" + model.NodeId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			return null;
        }

		/// <summary>
		/// 得到 ES_BITableReNode 列表
		/// </summary>
		/// <param name="model">数据实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
        public static List<ES_BITableReNodeModel> GetList(ES_BITableReNodeModel model, string dbName)
        {
            // Uses the same filters as Get and returns every matching node.
            StringBuilder strSql = new StringBuilder(
            @"select NodeId, GroupId, TableId, NodeTableId, Margin     			
				    	from ES_BITableReNode with (nolock) 
			           where 1=1 ");
            // With a null or all-zero model, the whole table is listed.
            if (model != null)
            {
                if (model.NodeId > 0)
                {
                    strSql.Append(" and NodeId = @NodeId ");
                }
                if (model.GroupId > 0)
                {
                    strSql.Append(" and GroupId = @GroupId ");
                }
                if (model.TableId > 0)
                {
                    strSql.Append(" and TableId = @TableId ");
                }
                if (model.NodeTableId > 0)
                {
                    strSql.Append(" and NodeTableId = @NodeTableId ");
                }
            }
            try
            {
                return DBWrapper.GetList<ES_BITableReNodeModel>(strSql.ToString(), dbName, model);
            }
            catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableReNodeDAL.GetList=>NodeId:" + model.NodeId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			// null signals that the query threw.
			return null;
        }		
	}
}
