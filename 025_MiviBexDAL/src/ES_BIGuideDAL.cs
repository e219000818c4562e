/*
 * Data-access methods for ES_BIGuide, which holds one row per UserId with two flags, ShowGuide and
 * ShowDesignGuide, plus CreateTime. Add and Update rewrite the flag parameters into bit literals
 * on MySQL or MariaDB. Get and GetList cast the flags to int and filter on UserId alone. Database
 * exceptions are logged with the model as JSON and returned as 0 or null; only Update's null check
 * throws.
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
	/// 分析看板用户介绍表
	/// </summary>
	public class ES_BIGuideDAL
	{
		/// <summary>
		/// 添加
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Add(ES_BIGuideModel model, string dbName)
		{
			int result = 0;
			StringBuilder sbSql = new StringBuilder(@"insert into ES_BIGuide(		
           			   		 UserId, ShowGuide, ShowDesignGuide, CreateTime)
				 	  values (
            			    @UserId,@ShowGuide,@ShowDesignGuide,@CreateTime);");
			// Each flag becomes a CASE yielding b'1' or b'0'. Neither parameter name is a prefix
			// of the other, so a plain Replace is enough.
			if (DBFactory.DBMSType == DBMSTypes.MySQL || DBFactory.DBMSType == DBMSTypes.MariaDB)
			{
				sbSql = sbSql.Replace("@ShowGuide", "case when @ShowGuide then b'1' else b'0' end");
				sbSql = sbSql.Replace("@ShowDesignGuide", "case when @ShowDesignGuide then b'1' else b'0' end");
			}
			try
			{
				result = DBWrapper.AddModel(sbSql.ToString(), dbName, model);
				// Overwrites AddModel's result, so a successful insert returns the UserId key. A
				// failed insert returns 0.
				result = model.UserId;
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGuideDAL.Add=>UserId:" + model.UserId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}

			return result;
		}

		/// <summary>
		/// 更新
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Update(ES_BIGuideModel model, string dbName)
		{
			int result = 0;
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder sbSql = new StringBuilder();
			sbSql.Append("update ES_BIGuide set ");
			// Both flags are written together, and only for a non-zero UserId, which is also the
			// key used in WHERE.
			if (model.UserId != 0)
			{
				sbSql.Append(" ShowGuide = @ShowGuide , ");
				sbSql.Append(" ShowDesignGuide = @ShowDesignGuide , ");
			}
			// Removes the ', ' that follows the ShowDesignGuide fragment.
			sbSql.Remove(sbSql.Length - 2, 2);
			sbSql.Append(" where UserId=@UserId  ");
			string sql= sbSql.ToString();
			// The bit rewrite runs after the SET list is complete, on the final SQL string.
			if (DBFactory.DBMSType == DBMSTypes.MySQL || DBFactory.DBMSType == DBMSTypes.MariaDB)
			{
				sql = sql.Replace("@ShowGuide", "case when @ShowGuide then b'1' else b'0' end");
				sql = sql.Replace("@ShowDesignGuide", "case when @ShowDesignGuide then b'1' else b'0' end");
			}
			try
			{
				result = DBWrapper.UpdateModel(sql, dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGuideDAL.Update=>UserId:" + model.UserId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}

			return result;
		}

		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="UserId"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Delete(int UserId, string dbName)
		{
			string sql = "delete from ES_BIGuide where UserId=@UserId ";
			try
			{
				// Deletes the row for this UserId. Returns 0 if the call throws.
				return DBWrapper.DeleteModel(sql, dbName, new
				{
					UserId = UserId
				});
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGuideDAL.Delete=>UserId:" + UserId.ToString(), ex);
			}
			return 0;
		}

		/// <summary>
		/// 实体获取
		/// </summary>
		/// <param name="UserId"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BIGuideModel Get(int UserId, string dbName)
		{
		   // Looks up by UserId through the filter-based Get.
		   return Get(new ES_BIGuideModel() { UserId = UserId }, dbName);
		}

		/// <summary>
		/// 单实体获取
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BIGuideModel Get(ES_BIGuideModel model, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select UserId, cast(ShowGuide as int) as ShowGuide, cast(ShowDesignGuide as int) as ShowDesignGuide, CreateTime  		
				    	from ES_BIGuide  with (nolock) 
			           where 1=1 ");
			// Only UserId filters. A UserId of 0 or a null model adds no condition.
			if (model != null)
			{
				if (model.UserId > 0)
				{
					sbSql.Append(" and UserId = @UserId ");
				}
			}
			try
			{
				return DBWrapper.GetModel<ES_BIGuideModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGuideDAL.Get=>UserId:" + model.UserId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}



			return null;
		}

		/// <summary>
		/// 列表获取
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static List<ES_BIGuideModel> GetList(ES_BIGuideModel model, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select UserId, cast(ShowGuide as int) as ShowGuide, cast(ShowDesignGuide as int) as ShowDesignGuide, CreateTime    			
				    	from ES_BIGuide with (nolock) 
			           where 1=1 ");
			if (model != null)
			{
				if (model.UserId > 0)
				{
					sbSql.Append(" and UserId = @UserId ");
				}
			}
			try
			{
				// Returns null rather than an empty list when the query throws.
				return DBWrapper.GetList<ES_BIGuideModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGuideDAL.GetList=>UserId:" + model.UserId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}
	}
}
