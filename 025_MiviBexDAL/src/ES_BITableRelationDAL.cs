/*
 * Reads and writes ES_BITableRelation rows, each linking a left group and node to a right group
 * and node with a ReType under a TableId, keyed by an identity ReId. Add, Update, the deletes and
 * Get build SQL text and pass it to DBWrapper with a parameter object, logging failures and
 * returning 0 or null. GetList instead left-joins ES_BITableReFld on ReId and folds the joined
 * rows into one model per relation, with its field pairs collected in ReFldList. The field pairs
 * live in ES_BITableReFld and are handled through ES_BITableReFldDAL with the same ReId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using MiviBex.Common;
using MiviBex.Model;

namespace MiviBex.DAL
{
///<summary>
/// DAL层类：ES_BITableRelationDAL
///</summary>
	public class ES_BITableRelationDAL
	{	
		/// <summary>
		/// 添加数据
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static int Add(ES_BITableRelationModel model, string dbName)  
		{
			int result = 0;
			// ReId is left out of the column list. The closing select @@IDENTITY returns the last
			// identity value generated in this session, here the new ReId.
			StringBuilder strSql = new StringBuilder(
			@"insert into ES_BITableRelation(		
           		   		 TableId, LGroupId, LNodeId, ReType, RGroupId, RNodeId)
				 	  values (
            			    @TableId,@LGroupId,@LNodeId,@ReType,@RGroupId,@RNodeId); select @@IDENTITY");
			// Failures are logged and result stays 0.
			try
			{
				result=DBWrapper.AddModel(strSql.ToString(), dbName, model);
			}
			catch(Exception e)
			{
				LogHelper.Error("ES_BITableRelationDAL.Add=>ReId:" + model.ReId + ", model:" + 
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
		public static int Update(ES_BITableRelationModel model, string dbName)  
		{
		    int result = 0;
			// A null model is rejected before any SQL is built.
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder strSql=new StringBuilder();
			strSql.Append("update ES_BITableRelation set ");
                        
            // Each of the six columns is updated only when its value is non-zero, so 0 keeps the
            // stored value and no column can be set to 0 here.
            if(model.TableId!=0)
			{
				strSql.Append(" TableId = @TableId , ");
			}                        
            if(model.LGroupId!=0)
			{
				strSql.Append(" LGroupId = @LGroupId , ");
			}                        
            if(model.LNodeId!=0)
			{
				strSql.Append(" LNodeId = @LNodeId , ");
			}                        
            if(model.ReType!=0)
			{
				strSql.Append(" ReType = @ReType , ");
			}                        
            if(model.RGroupId!=0)
			{
				strSql.Append(" RGroupId = @RGroupId , ");
			}                        
            if(model.RNodeId!=0)
			{
				strSql.Append(" RNodeId = @RNodeId , ");
			}            
            // Drops the trailing ", " from the last fragment. For example, " RNodeId = @RNodeId ,
            // " becomes " RNodeId = @RNodeId ".
            strSql.Remove(strSql.Length - 2, 2);
			// ReId only picks the row and is never updated.
			strSql.Append(" where ReId=@ReId ");
            try
			{
			    result = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableRelationDAL.Update=>ReId:" + model.ReId + ", model:" + 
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
            // Only the relation row is deleted by this statement. ES_BITableReFldDAL.Delete takes
            // the same ReId for the field pairs.
            string strSql = "delete from ES_BITableRelation where ReId=@ReId";
			try
			{
			    return DBWrapper.DeleteModel(strSql, dbName, new { ReId});
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableRelationDAL.Delete=>ReId:" + ReId,  e);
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
            // With no where clause, every relation row is deleted.
            string strSql = "delete from ES_BITableRelation";
			try
			{
			    return DBWrapper.DeleteModel(strSql, dbName, null);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableRelationDAL.DeleteAll",  e);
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
			// Removes every relation of one table. The anonymous object's property TableId binds
			// to @TableId.
			string strSql = @"delete from ES_BITableRelation where TableId=@TableId";
			try
			{
				return DBWrapper.DeleteModel(strSql.ToString(), dbName, new {TableId});
			}
			catch(Exception e)
			{
				LogHelper.Error("ES_BITableRelationDAL.DeleteByTableId=>TableId:" + TableId,  e);
			}
			return 0;
		}
				
		/// <summary>
		/// 得到一条 ES_BITableRelationModel 数据实体
		/// </summary>
		/// <param name="ReId">关系ID</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static ES_BITableRelationModel Get(int ReId, string dbName)
		{
			// Wraps the id in an otherwise empty model for the filtering overload. A ReId of 0 or
			// less adds no filter.
			return Get(new ES_BITableRelationModel{ReId = ReId}, dbName);
		}
        
		/// <summary>
		/// 得到一条 ES_BITableRelationModel 数据实体
		/// </summary>
		/// <param name="model">记录实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
		public static ES_BITableRelationModel Get(ES_BITableRelationModel model, string dbName)
		{
             // with (nolock) reads without shared locks. where 1=1 lets each filter begin with
             // and.
             StringBuilder strSql=new StringBuilder(
             @"select ReId, TableId, LGroupId, LNodeId, ReType, RGroupId, RNodeId  		
				    	from ES_BITableRelation  with (nolock) 
			           where 1=1 ");
			// A null model leaves the query unfiltered. Otherwise each positive value adds an
			// equality filter, and 0 or below is ignored.
			if (model != null)
			{
                if (model.ReId > 0)
                {
                    strSql.Append(" and ReId = @ReId ");
                }
                if (model.TableId > 0)
                {
                    strSql.Append(" and TableId = @TableId ");
                }
                if (model.LGroupId > 0)
                {
                    strSql.Append(" and LGroupId = @LGroupId ");
                }
                if (model.LNodeId > 0)
                {
                    strSql.Append(" and LNodeId = @LNodeId ");
                }
                if (model.ReType > 0)
                {
                    strSql.Append(" and ReType = @ReType ");
                }
                if (model.RGroupId > 0)
                {
                    strSql.Append(" and RGroupId = @RGroupId ");
                }
                if (model.RNodeId > 0)
                {
                    strSql.Append(" and RNodeId = @RNodeId ");
                }
			}
			try
			{
			    // The model supplies the values for the appended placeholders.
			    return DBWrapper.GetModel<ES_BITableRelationModel>(strSql.ToString(), dbName, model);
			}
			catch (System.Exception e)
			{
				LogHelper.Error("ES_BITableRelationDAL.Get=>ReId:" + model.ReId + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			return null;
        }

		/// <summary>
		/// 得到 ES_BITableRelation 列表
		/// </summary>
		/// <param name="model">数据实体</param>
		/// <param name="dbName">链接名</param>
		/// <returns></returns>
        public static List<ES_BITableRelationModel> GetList(ES_BITableRelationModel model, string dbName)
        {
            // All relation columns come first and ReId opens the field columns, so the "ReId"
            // split passed to the query call gives r the relation columns and f the id plus the
            // field pair. The left join keeps relations that have no field pairs.
            StringBuilder strSql = new StringBuilder(
            @"select r.TableId, r.LGroupId, r.LNodeId, r.ReType, r.RGroupId, r.RNodeId, coalesce(f.ReId, r.ReId) as ReId, f.LTableFldId, f.RTableFldId  		 	
				    	from ES_BITableRelation as r with (nolock) 
                        left join ES_BITableReFld as f with (nolock) on r.ReId=f.ReId
			           where 1=1 ");
            if (model != null)
            {
                // Filters are qualified with r. because both joined tables have a ReId column, and
                // an unqualified ReId would be ambiguous.
                if (model.ReId > 0)
                {
                    strSql.Append(" and r.ReId = @ReId ");
                }
                if (model.TableId > 0)
                {
                    strSql.Append(" and r.TableId = @TableId ");
                }
                if (model.LGroupId > 0)
                {
                    strSql.Append(" and r.LGroupId = @LGroupId ");
                }
                if (model.LNodeId > 0)
                {
                    strSql.Append(" and r.LNodeId = @LNodeId ");
                }
                if (model.ReType > 0)
                {
                    strSql.Append(" and r.ReType = @ReType ");
                }
                if (model.RGroupId > 0)
                {
                    strSql.Append(" and r.RGroupId = @RGroupId ");
                }
                if (model.RNodeId > 0)
                {
                    strSql.Append(" and r.RNodeId = @RNodeId ");
                }
            }
            try
            {
                // The join yields one row per field pair. lookUp keeps a single model per ReId so
                // that the rows can be merged.
                Dictionary<int, ES_BITableRelationModel> lookUp = new Dictionary<int, ES_BITableRelationModel>();

                // The callback runs once for each joined row and receives that row's relation and
                // field objects.
                DBWrapper.Query<ES_BITableRelationModel, ES_BITableReFldModel, ES_BITableRelationModel>(
                    strSql.ToString(), dbName, (r, f) =>
                    {
                        // r.ReId is never selected, so it is copied from f. If the left join found
                        // no pair, the query fills f.ReId from r.ReId, so f still carries the id.
                        r.ReId = f.ReId;
                        ES_BITableRelationModel rEntry;
                        // The first row for a ReId becomes the stored entry, and later rows for
                        // that ReId contribute only their field pair. For example, relation 7 with
                        // pairs (3,4) and (5,6) gives two rows: the first is stored under 7 with
                        // (3,4), and the second finds that entry and adds (5,6).
                        if (!lookUp.TryGetValue(r.ReId, out rEntry))
                        {
                            lookUp.Add(r.ReId, rEntry = r);
                        }
                        // Only pairs with both field ids positive are added. A relation whose left
                        // join found nothing therefore ends up with no entries added.
                        if (f != null && f.LTableFldId > 0 && f.RTableFldId > 0)
                        {
                            rEntry.ReFldList.Add(f);
                        }
                        return r;
                    }, model, null, true, "ReId").AsList();
                // The per-row list that the query call returns is not used. The grouped models in
                // lookUp are returned instead, so each relation appears once.
                return lookUp.Values.AsList();
            }
            catch (System.Exception e)
			{
				// The null check on model keeps this log line working when GetList was called
				// without filters.
				LogHelper.Error("ES_BITableRelationDAL.GetList=>ReId:" + (model != null ? model.ReId : 0) + ", model:" + 
				Newtonsoft.Json.JsonConvert.SerializeObject(model),  e);
			}
			// null signals that the query threw.
			return null;
        }		
	}
}
