/*
 * Reads and writes ES_BITableLogicFld rows, each pairing a SrcTableFldId with a DesTableFldId
 * under one LogicId. Update addresses a row by LogicId and SrcTableFldId, while Delete removes
 * every pair of a LogicId at once. Queries use the 1=1 filter pattern, and exceptions are logged
 * and returned as 0 or null.
 */
using CLDBCommon;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace MiviBex.DAL
{
	/// <summary>
	/// 数据访问类:ES_BITableLogicFld
	/// </summary>
	public class ES_BITableLogicFldDAL
	{
		/// <summary>
		/// 增加一条数据
		/// </summary>
		public static int Add(ES_BITableLogicFldModel model, string dbName)
		{
			int rowsAffected = 0;
			StringBuilder strSql = new StringBuilder();
			// No identity is selected after this insert; the row is identified later by LogicId
			// and SrcTableFldId.
			strSql.Append("insert into ES_BITableLogicFld(\t\t\r\n           \t\t\t   \t\t LogicId, SrcTableFldId, DesTableFldId)\r\n\t\t\t\t \t  values (\r\n            \t\t\t    @LogicId,@SrcTableFldId,@DesTableFldId);");

			try
			{
				rowsAffected = DBWrapper.AddModel(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableLogicFldDAL.Add=>LogicId:{model.LogicId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return rowsAffected;
		}

		/// <summary>
		/// 更新一条数据
		/// </summary>
		public static int Update(ES_BITableLogicFldModel model, string dbName)
		{
			int rowsAffected = 0;
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder strSql = new StringBuilder();
			strSql.Append("update ES_BITableLogicFld set ");
			// LogicId and SrcTableFldId are also the WHERE key and bind the same parameters, so
			// writing them gives the row the values it already has; in effect only a nonzero
			// DesTableFldId changes anything.
			if (model.LogicId != 0)
			{
				strSql.Append(" LogicId = @LogicId , ");
			}
			if (model.SrcTableFldId != 0)
			{
				strSql.Append(" SrcTableFldId = @SrcTableFldId , ");
			}
			if (model.DesTableFldId != 0)
			{
				strSql.Append(" DesTableFldId = @DesTableFldId , ");
			}
			// Strips the trailing ", " of the last SET clause before the WHERE is appended.
			strSql.Remove(strSql.Length - 2, 2);
			strSql.Append(" where LogicId=@LogicId and SrcTableFldId=@SrcTableFldId  ");

			try
			{
				rowsAffected = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableLogicFldDAL.Update=>LogicId:{model.LogicId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return rowsAffected;
		}

		/// <summary>
		/// 删除数据
		/// </summary>
		public static int Delete(int LogicId, string dbName)
		{
			// Deletes every pair of the link, not a single pair.
			string strSql = "delete from ES_BITableLogicFld where LogicId=@LogicId";
			var dbps = new { LogicId = LogicId };
			try
			{
				return DBWrapper.DeleteModel(strSql, dbName, dbps);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableLogicFldDAL.Delete=>LogicId:{LogicId.ToString()}", ex);
			}

			return 0;
		}

		/// <summary>
		/// 删除全部数据
		/// </summary>
		public static int DeleteALL(string dbName)
		{
			// Removes all pairs of all links.
			string strSql = "delete from ES_BITableLogicFld";
			try
			{
				return DBWrapper.DeleteModel(strSql, dbName, null);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableLogicFldDAL.DeleteALL", ex);
			}

			return 0;
		}

		/// <summary>
		///  得到一个对象实体
		/// </summary>
		public static ES_BITableLogicFldModel Get(int LogicId, string dbName)
		{
			ES_BITableLogicFldModel model = new ES_BITableLogicFldModel();
			// Looks up by LogicId alone, so when a link has several pairs the query matches all of
			// them and GetModel decides which one comes back.
			model.LogicId = LogicId;
			return Get(model, dbName);
		}

		/// <summary>
		///  得到一个对象实体
		/// </summary>
		public static ES_BITableLogicFldModel Get(ES_BITableLogicFldModel model, string dbName)
		{
			StringBuilder strSql = new StringBuilder();
			// Each positive id narrows the query by one " and" clause after 1=1.
			strSql.Append("select LogicId, SrcTableFldId, DesTableFldId  \t\t\r\n\t\t\t\t    \tfrom ES_BITableLogicFld  with (nolock) \r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				if (model.LogicId > 0)
				{
					strSql.Append(" and LogicId = @LogicId ");
				}
				if (model.SrcTableFldId > 0)
				{
					strSql.Append(" and SrcTableFldId = @SrcTableFldId ");
				}
				if (model.DesTableFldId > 0)
				{
					strSql.Append(" and DesTableFldId = @DesTableFldId ");
				}
			}

			try
			{
				return DBWrapper.GetModel<ES_BITableLogicFldModel>(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableLogicFldDAL.Get=>LogicId:{model.LogicId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return null;
		}

		/// <summary>
		/// 获得多条数据列表
		/// </summary>
		public static List<ES_BITableLogicFldModel> GetList(ES_BITableLogicFldModel model, string dbName)
		{
			StringBuilder strSql = new StringBuilder();
			// Uses the same filters as Get but returns every matching pair, with no join to
			// ES_BITableLogic.
			strSql.Append("select LogicId, SrcTableFldId, DesTableFldId  \t\t\t\r\n\t\t\t\t    \tfrom ES_BITableLogicFld with (nolock) \r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				if (model.LogicId > 0)
				{
					strSql.Append(" and LogicId = @LogicId ");
				}
				if (model.SrcTableFldId > 0)
				{
					strSql.Append(" and SrcTableFldId = @SrcTableFldId ");
				}
				if (model.DesTableFldId > 0)
				{
					strSql.Append(" and DesTableFldId = @DesTableFldId ");
				}
			}

			try
			{
				return DBWrapper.GetList<ES_BITableLogicFldModel>(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableLogicFldDAL.GetList=>LogicId:{model.LogicId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return null;
		}
	}
}
