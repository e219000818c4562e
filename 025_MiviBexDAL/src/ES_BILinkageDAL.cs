/*
 * Data-access methods for ES_BILinkage, whose rows pair a CId with a DesCId and carry an Auto
 * flag. Writes wrap @Auto in a bit CASE on MySQL or MariaDB, and reads cast Auto to int. Get and
 * GetList filter by either id. GetListByObjId collects the rows whose CId is listed under an ObjId
 * in ES_BIComponent. Database exceptions are logged with the model as JSON and returned as 0 or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

using CLDBCommon;
using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.DAL
{
	/// <summary>
	/// 分析看板组件联动关系表
	/// </summary>
	public class ES_BILinkageDAL
	{
		/// <summary>
		/// 添加
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Add(ES_BILinkageModel model, string dbName)
		{
			int result = 0;
			StringBuilder sbSql = new StringBuilder(@"insert into ES_BILinkage(		
           			   		 CId, DesCId, Auto)
				 	  values (
            			    @CId,@DesCId,@Auto);");
			// Auto is the only flag column, so only @Auto needs the bit CASE.
			if (DBFactory.DBMSType == DBMSTypes.MySQL || DBFactory.DBMSType == DBMSTypes.MariaDB)
			{
				sbSql = sbSql.Replace("@Auto", "case when @Auto then b'1' else b'0' end");
			}
			try
			{
				// Returns AddModel's result, or 0 if the insert throws.
				result = DBWrapper.AddModel(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BILinkageDAL.Add=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}

			return result;
		}

		/// <summary>
		/// 更新
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Update(ES_BILinkageModel model, string dbName)
		{
			int result = 0;
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder sbSql = new StringBuilder();
			sbSql.Append("update ES_BILinkage set ");
			if (model.CId != 0)
			{
				// The pair (CId, DesCId) is the key in WHERE, and SET reuses the same parameters.
				// Those columns are therefore rewritten with their current values, and only Auto
				// actually changes.
				sbSql.Append(" CId = @CId , ");
			}
			if (model.DesCId != 0)
			{
				sbSql.Append(" DesCId = @DesCId , ");
			}
			sbSql.Append(" Auto = @Auto , ");
			// Auto is always the last fragment, so this removes the ', ' it leaves behind.
			sbSql.Remove(sbSql.Length - 2, 2);
			// Both ids are needed to reach a row: with DesCId 0, the WHERE clause looks for DesCId
			// = 0.
			sbSql.Append(" where CId=@CId and DesCId=@DesCId  ");
			string sql= sbSql.ToString();
			if (DBFactory.DBMSType == DBMSTypes.MySQL || DBFactory.DBMSType == DBMSTypes.MariaDB)
			{
				sql = sql.Replace("@Auto", "case when @Auto then b'1' else b'0' end");
			}
			try
			{
				result = DBWrapper.UpdateModel(sql, dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BILinkageDAL.Update=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}

			return result;
		}

		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="CId"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Delete(int CId, string dbName)
		{
			// Filters on CId only, so every row with this CId is deleted, whatever its DesCId.
			string sql = "delete from ES_BILinkage where CId=@CId";
			try
			{
				return DBWrapper.DeleteModel(sql, dbName, new
				{
					CId = CId
				});
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BILinkageDAL.Delete=>CId:" + CId.ToString(), ex);
			}
			return 0;
		}

		/// <summary>
		/// 实体获取
		/// </summary>
		/// <param name="CId"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BILinkageModel Get(int CId, string dbName)
		{
		   // Only CId is set, so several rows can match while a single model comes back.
		   return Get(new ES_BILinkageModel() { CId = CId }, dbName);
		}

		/// <summary>
		/// 单实体获取
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BILinkageModel Get(ES_BILinkageModel model, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select CId, DesCId, cast(Auto as int) as Auto  		
				    	from ES_BILinkage  with (nolock) 
			           where 1=1 ");
			if (model != null)
			{
				// A zero or negative id adds no condition, so a model with both ids at 0 matches
				// any row.
				if (model.CId > 0)
				{
					sbSql.Append(" and CId = @CId ");
				}
				if (model.DesCId > 0)
				{
					sbSql.Append(" and DesCId = @DesCId ");
				}
			}
			try
			{
				return DBWrapper.GetModel<ES_BILinkageModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BILinkageDAL.Get=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}



			return null;
		}

		/// <summary>
		/// 列表获取
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static List<ES_BILinkageModel> GetList(ES_BILinkageModel model, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select CId, DesCId, cast(Auto as int) as Auto  			
				    	from ES_BILinkage with (nolock) 
			           where 1=1 ");
			if (model != null)
			{
				if (model.CId > 0)
				{
					sbSql.Append(" and CId = @CId ");
				}
				if (model.DesCId > 0)
				{
					sbSql.Append(" and DesCId = @DesCId ");
				}
			}
			try
			{
				// Returns null rather than an empty list when the query throws.
				return DBWrapper.GetList<ES_BILinkageModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BILinkageDAL.GetList=>CId:" + model.CId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}

		/// <summary>
		/// Takes an ObjId instead of a model. The IN subquery gathers every CId stored for that
		/// ObjId in ES_BIComponent, and the ES_BILinkage rows whose CId is among them are returned.
		/// </summary>
		public static List<ES_BILinkageModel> GetListByObjId(int objId, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select CId, DesCId, cast(Auto as int) as Auto  			
				    	from ES_BILinkage with (nolock) 
			           where CId IN  (SELECT CId FROM ES_BIComponent WHERE ObjId=@ObjId)");
			try
			{
				// The anonymous object supplies the single @ObjId parameter. Returns null if the
				// query throws.
				return DBWrapper.GetList<ES_BILinkageModel>(sbSql.ToString(), dbName, new { ObjId= objId });
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BILinkageDAL.GetList=>objId:" + objId.ToString(), ex);
			}
			return null;
		}
	}
}
