/*
 * Stores and reads ES_BITableGeoMatch rows, each pairing a TableFldId and a UserGeoName with a
 * GeoId. Update and Delete address a row by TableFldId plus UserGeoName, and GetList left-joins
 * ES_BIGeo to return each match's GeoName and ParentGeoId. Exceptions are logged and turned into 0
 * or null, as in the other DAL classes.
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
	/// 数据访问类:ES_BITableGeoMatch
	/// </summary>
	public class ES_BITableGeoMatchDAL
	{
		/// <summary>
		/// 增加一条数据
		/// </summary>
		public static int Add(ES_BITableGeoMatchModel model, string dbName)
		{
			int rowsAffected = 0;
			StringBuilder strSql = new StringBuilder();
			// No identity is selected after this insert; rows are later found by the TableFldId
			// and UserGeoName given here.
			strSql.Append("insert into ES_BITableGeoMatch(\t\t\r\n           \t\t\t   \t\t TableFldId, UserGeoName, GeoId)\r\n\t\t\t\t \t  values (\r\n            \t\t\t    @TableFldId,@UserGeoName,@GeoId);");

			try
			{
				rowsAffected = DBWrapper.AddModel(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableGeoMatchDAL.Add=>TableFldId:{model.TableFldId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return rowsAffected;
		}

		/// <summary>
		/// 更新一条数据
		/// </summary>
		public static int Update(ES_BITableGeoMatchModel model, string dbName)
		{
			int rowsAffected = 0;
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder strSql = new StringBuilder();
			strSql.Append("update ES_BITableGeoMatch set ");
			// GeoId is the only column this update can change, and only a nonzero GeoId is
			// written; the trailing ", " is stripped next.
			if (model.GeoId != 0)
			{
				strSql.Append(" GeoId = @GeoId , ");
			}
			strSql.Remove(strSql.Length - 2, 2);
			// TableFldId and UserGeoName pick the row, so both must be set on the model;
			// UserGeoName is compared with = here, unlike the LIKE used by Get.
			strSql.Append(" where TableFldId=@TableFldId and UserGeoName=@UserGeoName  ");

			try
			{
				rowsAffected = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableGeoMatchDAL.Update=>TableFldId:{model.TableFldId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return rowsAffected;
		}

		/// <summary>
		/// 删除一条数据
		/// </summary>
		public static int Delete(ES_BITableGeoMatchModel model, string dbName)
		{
			// Deletes by the same TableFldId and UserGeoName pair, binding both from the model.
			string strSql = "delete from ES_BITableGeoMatch where TableFldId=@TableFldId and UserGeoName=@UserGeoName ";
			try
			{
				return DBWrapper.DeleteModel(strSql, dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableGeoMatchDAL.Delete=>{model}", ex);
			}

			return 0;
		}

		/// <summary>
		///  得到一个对象实体
		/// </summary>
		public static ES_BITableGeoMatchModel Get(int TableFldId, string dbName)
		{
			ES_BITableGeoMatchModel model = new ES_BITableGeoMatchModel();
			// Only TableFldId is set, so when the field has several matched names the query finds
			// all of them and GetModel decides which one comes back.
			model.TableFldId = TableFldId;
			return Get(model, dbName);
		}

		/// <summary>
		///  得到一个对象实体
		/// </summary>
		public static ES_BITableGeoMatchModel Get(ES_BITableGeoMatchModel model, string dbName)
		{
			StringBuilder strSql = new StringBuilder();
			strSql.Append("select TableFldId, UserGeoName, GeoId  \t\t\r\n\t\t\t\t    \tfrom ES_BITableGeoMatch  with (nolock) \r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				if (model.TableFldId > 0)
				{
					strSql.Append(" and TableFldId = @TableFldId ");
				}
				if (!string.IsNullOrWhiteSpace(model.UserGeoName))
				{
					// UserGeoName is matched with LIKE using the value as given, with a single
					// quote as the escape character.
					strSql.Append(" and UserGeoName like @UserGeoName ESCAPE '''' ");
				}
				if (model.GeoId > 0)
				{
					strSql.Append(" and GeoId = @GeoId ");
				}
			}

			try
			{
				return DBWrapper.GetModel<ES_BITableGeoMatchModel>(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableGeoMatchDAL.Get=>TableFldId:{model.TableFldId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return null;
		}

		/// <summary>
		/// 获得多条数据列表
		/// </summary>
		public static List<ES_BITableGeoMatchModel> GetList(ES_BITableGeoMatchModel model, string dbName)
		{
			StringBuilder strSql = new StringBuilder();
			// The left join keeps matches whose GeoId has no ES_BIGeo row; GeoName and ParentGeoId
			// are null for those.
			strSql.Append("select gm.TableFldId, gm.UserGeoName, gm.GeoId, g.GeoName, g.ParentGeoId    \t\t\t\r\n\t\t\t\t    \tfrom ES_BITableGeoMatch gm with (nolock) \r\n                        left join ES_BIGeo g on gm.GeoId=g.GeoId  \r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				if (model.TableFldId > 0)
				{
					strSql.Append(" and gm.TableFldId = @TableFldId ");
				}
				if (!string.IsNullOrWhiteSpace(model.UserGeoName))
				{
					strSql.Append(" and gm.UserGeoName like @UserGeoName ESCAPE '''' ");
				}
				if (model.GeoId > 0)
				{
					strSql.Append(" and gm.GeoId = @GeoId ");
				}
			}

			try
			{
				// Each result row maps straight onto one model, the joined geo columns included.
				return DBWrapper.GetList<ES_BITableGeoMatchModel>(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableGeoMatchDAL.GetList=>TableFldId:{model.TableFldId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return null;
		}
	}
}
