/*
 * Static data-access methods for the ES_BIDashBoard table, keyed by ObjId. Each method builds SQL
 * text, adds conditions only for model fields that are positive or non-blank, and passes the model
 * to DBWrapper as the source of the @ parameters. When DBFactory.DBMSType is MySQL or MariaDB,
 * writes rewrite the four boolean flag parameters into bit literals, and reads cast the same
 * columns to int. Database exceptions are logged together with the model as JSON and turned into 0
 * or null. Update's null check is the one failure that reaches the caller as an exception.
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
	/// 分析看板
	/// </summary>
	public class ES_BIDashBoardDAL
	{
		/// <summary>
		/// 添加
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Add(ES_BIDashBoardModel model, string dbName)
		{
			// Stays 0 if the insert throws, so callers can treat 0 as failure. On success it
			// becomes the caller-supplied ObjId.
			int result = 0;
			// ObjId is inserted from the model rather than generated here, which is why the method
			// returns model.ObjId instead of the value AddModel reports.
			StringBuilder sbSql = new StringBuilder(@"insert into ES_BIDashBoard(		
           			   		 ObjId, BoardName, ClassId, Status, SharePublish, SharePublishUrl, OnlinePublish, OnlineRefreshSpan, ReportPublish, CreateUser, CreateTime, CreateUserId, ThemeId)
				 	  values (
            			     @ObjId,@BoardName,@ClassId,@Status,@SharePublish,@SharePublishUrl,@OnlinePublish,@OnlineRefreshSpan,@ReportPublish,@CreateUser,@CreateTime,@CreateUserId,@ThemeId);");
			// On MySQL and MariaDB each boolean flag parameter becomes a CASE that yields b'1' or
			// b'0'. Other DBMS types bind the parameters unchanged.
			if (DBFactory.DBMSType == DBMSTypes.MySQL || DBFactory.DBMSType == DBMSTypes.MariaDB)
			{
				sbSql = sbSql.Replace("@Status", "case when @Status then b'1' else b'0' end");
				// The comma is part of the search text because @SharePublishUrl starts with
				// @SharePublish. Without the comma the URL parameter would also be rewritten, into
				// 'case when @SharePublish then b'1' else b'0' endUrl'.
				sbSql = sbSql.Replace("@SharePublish,", "case when @SharePublish then b'1' else b'0' end,");
				sbSql = sbSql.Replace("@OnlinePublish", "case when @OnlinePublish then b'1' else b'0' end");
				sbSql = sbSql.Replace("@ReportPublish", "case when @ReportPublish then b'1' else b'0' end");
			}

			try
			{
				// The model is handed over whole as the source for every @ parameter in the
				// statement.
				DBWrapper.AddModel(sbSql.ToString(), dbName, model);

				result = model.ObjId;
			}
			catch (Exception ex)
			{
				// The failure is swallowed after logging, so result stays 0.
				LogHelper.Error("ES_BIDashBoardDAL.Add=>ObjId:" + model.ObjId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}

			return result;
		}

		/// <summary>
		/// 更新
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Update(ES_BIDashBoardModel model, string dbName)
		{
			int result = 0;
			// Null is rejected before any SQL is built.
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder sbSql = new StringBuilder();
			sbSql.Append("update ES_BIDashBoard set ");
			// Some fields are written only when set: a blank BoardName or CreateUser, or a zero
			// CreateUserId or ThemeId, leaves that column unchanged. ClassId, the four flags,
			// SharePublishUrl and OnlineRefreshSpan are always overwritten, so callers must fill
			// them from the stored row first.
			if (!string.IsNullOrWhiteSpace(model.BoardName))
			{
				sbSql.Append(" BoardName = @BoardName , ");
			}
			sbSql.Append(" ClassId = @ClassId , ");
			sbSql.Append(" SharePublish = @SharePublish, ");
			sbSql.Append(" SharePublishUrl = @SharePublishUrl , ");
			sbSql.Append(" OnlinePublish = @OnlinePublish , ");
			sbSql.Append(" OnlineRefreshSpan = @OnlineRefreshSpan , ");
			sbSql.Append(" ReportPublish = @ReportPublish , ");
			sbSql.Append(" Status = @Status , ");
			if (!string.IsNullOrWhiteSpace(model.CreateUser))
			{
				sbSql.Append(" CreateUser = @CreateUser , ");
			}
			if (model.CreateUserId != 0)
			{
				sbSql.Append(" CreateUserId = @CreateUserId , ");
			}
			if (model.ThemeId != 0)
			{
				sbSql.Append(" ThemeId = @ThemeId , ");
			}
			// Every SET fragment ends with ', ', so dropping the last two characters removes the
			// dangling comma before WHERE. For example, ' ThemeId = @ThemeId , ' becomes ' ThemeId
			// = @ThemeId '.
			sbSql.Remove(sbSql.Length - 2, 2);
			sbSql.Append(" where ObjId=@ObjId ");
			string sql= sbSql.ToString();
			if (DBFactory.DBMSType == DBMSTypes.MySQL || DBFactory.DBMSType == DBMSTypes.MariaDB)
			{
				// The rewrite runs on the finished SQL string, so the @SharePublish, search still
				// finds the comma that follows it in its SET fragment.
				sql = sql.Replace("@Status", "case when @Status then b'1' else b'0' end");
				// Each flag parameter is wrapped as in Add, including @ReportPublish.
				sql = sql.Replace("@SharePublish,", "case when @SharePublish then b'1' else b'0' end,");
				sql = sql.Replace("@OnlinePublish", "case when @OnlinePublish then b'1' else b'0' end");
				sql = sql.Replace("@ReportPublish", "case when @ReportPublish then b'1' else b'0' end");
			}
			try
			{
				// Returns UpdateModel's result, or 0 when it throws.
				result = DBWrapper.UpdateModel(sql, dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIDashBoardDAL.Update=>ObjId:" + model.ObjId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}

			return result;
		}

		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="ObjId"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Delete(int ObjId, string dbName)
		{
			string sql = "delete from ES_BIDashBoard where ObjId=@ObjId";
			try
			{
				// Deletes by key only. Returns DeleteModel's result, or 0 when it throws.
				return DBWrapper.DeleteModel(sql, dbName, new
				{
					ObjId = ObjId
				});
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIDashBoardDAL.Delete=>ObjId:" + ObjId.ToString(), ex);
			}
			return 0;
		}

		/// <summary>
		/// 实体获取
		/// </summary>
		/// <param name="ObjId"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BIDashBoardModel Get(int ObjId, string dbName)
		{
		   // Delegates to the filter-based Get with a model that carries only ObjId.
		   return Get(new ES_BIDashBoardModel() { ObjId = ObjId }, dbName);
		}

		/// <summary>
		/// 分析看板名称重复性检查
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BIDashBoardModel BoardNameIsExist(ES_BIDashBoardModel model, string dbName)
		{
			// Bit columns are cast to int so that they map onto the model the same way on every
			// DBMS. WITH (NOLOCK) reads without taking shared locks, so uncommitted rows can be
			// seen.
			StringBuilder sbSql = new StringBuilder(@"select ObjId, BoardName, ClassId, cast(Status as int) as Status, cast(SharePublish as int) as SharePublish, SharePublishUrl, cast(OnlinePublish as int) as OnlinePublish, OnlineRefreshSpan, cast(ReportPublish as int) as ReportPublish, CreateUser, CreateTime, CreateUserId, ThemeId  		
				    from ES_BIDashBoard  with (nolock) 
			        where 1=1 ");
			if (model != null)
			{
				// Excluding the board's own ObjId lets an existing board keep its name: renaming
				// board 5 to its current name finds no other row. A blank BoardName adds no name
				// condition, so in that case any other board matches.
				if (model.ObjId > 0)
				{
					sbSql.Append(" and ObjId != @ObjId ");
				}
				if (!string.IsNullOrWhiteSpace(model.BoardName))
				{
					sbSql.Append(" and BoardName = @BoardName ");
				}
			}
			try
			{
				return DBWrapper.GetModel<ES_BIDashBoardModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIDashBoardDAL.Get=>ObjId:" + model.ObjId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}
		/// <summary>
		/// 分享链接地址重复性检查
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BIDashBoardModel ShareUrlIsExist(ES_BIDashBoardModel model, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select ObjId, BoardName, ClassId, cast(Status as int) as Status, cast(SharePublish as int) as SharePublish, SharePublishUrl, cast(OnlinePublish as int) as OnlinePublish, OnlineRefreshSpan, cast(ReportPublish as int) as ReportPublish, CreateUser, CreateTime, CreateUserId, ThemeId  		
				    from ES_BIDashBoard  with (nolock) 
			        where 1=1 ");
			if (model != null)
			{
				// Uses the same self-exclusion as the name check, applied to SharePublishUrl
				// instead.
				if (model.ObjId > 0)
				{
					sbSql.Append(" and ObjId != @ObjId ");
				}
				if (!string.IsNullOrWhiteSpace(model.SharePublishUrl))
				{
					sbSql.Append(" and SharePublishUrl = @SharePublishUrl ");
				}
			}
			try
			{
				return DBWrapper.GetModel<ES_BIDashBoardModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIDashBoardDAL.Get=>ObjId:" + model.ObjId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}

		/// <summary>
		/// 单实体获取
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BIDashBoardModel Get(ES_BIDashBoardModel model, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select ObjId, BoardName, ClassId, cast(Status as int) as Status, cast(SharePublish as int) as SharePublish, SharePublishUrl, cast(OnlinePublish as int) as OnlinePublish, OnlineRefreshSpan, cast(ReportPublish as int) as ReportPublish, CreateUser, CreateTime, CreateUserId, ThemeId  		
				    	from ES_BIDashBoard  with (nolock) 
			           where 1=1 ");
			// Each positive or non-blank field adds one AND condition. A null model leaves only
			// 'where 1=1'.
			if (model != null)
			{
				if (model.ObjId > 0)
				{
					sbSql.Append(" and ObjId = @ObjId ");
				}
				if (!string.IsNullOrWhiteSpace(model.BoardName))
				{
					// Values are bound as given and no wildcards are added here, so LIKE behaves
					// as equality unless the caller puts % or _ in the value. ESCAPE '''' makes
					// the single quote the escape character.
					sbSql.Append(" and BoardName like @BoardName ESCAPE '''' ");
				}
				if (model.ClassId > 0)
				{
					sbSql.Append(" and ClassId = @ClassId ");
				}
				if (!string.IsNullOrWhiteSpace(model.SharePublishUrl))
				{
					sbSql.Append(" and SharePublishUrl like @SharePublishUrl ESCAPE '''' ");
				}
				if (model.OnlineRefreshSpan > 0)
				{
					sbSql.Append(" and OnlineRefreshSpan = @OnlineRefreshSpan ");
				}
				if (!string.IsNullOrWhiteSpace(model.CreateUser))
				{
					sbSql.Append(" and CreateUser like @CreateUser ESCAPE '''' ");
				}
				if (model.CreateUserId > 0)
				{
					sbSql.Append(" and CreateUserId = @CreateUserId ");
				}
				if (model.ThemeId > 0)
				{
					sbSql.Append(" and ThemeId = @ThemeId ");
				}
			}
			try
			{
				return DBWrapper.GetModel<ES_BIDashBoardModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIDashBoardDAL.Get=>ObjId:" + model.ObjId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}



			return null;
		}

		/// <summary>
		/// 列表获取
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static List<ES_BIDashBoardModel> GetList(ES_BIDashBoardModel model, string dbName)
		{
			// The comma join with ES_Bo is completed by the d.ObjId=b.ObjId condition appended
			// after the filters. As a result, boards without an ES_Bo row are left out, and the
			// result order comes from b.BoOrdNum.
			StringBuilder sbSql = new StringBuilder(@"select d.ObjId, d.BoardName, d.ClassId, cast(d.Status as int) as Status, cast(d.SharePublish as int) as SharePublish, d.SharePublishUrl, cast(d.OnlinePublish as int) as OnlinePublish, d.OnlineRefreshSpan, cast(d.ReportPublish as int) as ReportPublish, d.CreateUser, d.CreateTime, d.CreateUserId, d.ThemeId  			
				    	from ES_BIDashBoard d,ES_Bo b with (nolock) 
			           where 1=1 ");
			if (model != null)
			{
				if (model.ObjId > 0)
				{
					sbSql.Append(" and d.ObjId = @ObjId ");
				}
				if (!string.IsNullOrWhiteSpace(model.BoardName))
				{
					sbSql.Append(" and d.BoardName like @BoardName ESCAPE '''' ");
				}
				// Uses >= 0, unlike Get. A ClassId of 0 restricts the list to boards with ClassId
				// 0, and only a negative ClassId drops this condition.
				if (model.ClassId >= 0)
				{
					sbSql.Append(" and d.ClassId = @ClassId ");
				}
			}
			sbSql.Append(" and d.ObjId=b.ObjId order by b.BoOrdNum,d.ObjId");
			try
			{
				return DBWrapper.GetList<ES_BIDashBoardModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIDashBoardDAL.GetList=>ObjId:" + model.ObjId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}


		/// <summary>
		/// Resets ClassId to 0 for boards whose ClassId is non-zero and absent from ES_TmpClass,
		/// moving them into the ClassId 0 group that GetList can select. Returns Execute's result,
		/// or 0 when it throws.
		/// </summary>
		public static int FixInvalidClassId(string dbName)
		{
			string sql = "UPDATE ES_BIDashBoard SET ClassId=0 WHERE ClassId<>0 AND ClassId NOT IN(select ClassId from ES_TmpClass)";
			int result = 0;
			try
			{
				result = DBWrapper.Execute(sql
					   .ToString(), dbName);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIDashBoardDAL.Update=>", ex);
			}
			return result;
		}
	}
}
