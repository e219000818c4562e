/*
 * Static data-access methods for the ES_BIGeo table, keyed by GeoId. Add inserts every column, and
 * Update writes only the fields that are non-zero or non-blank. Get and GetList build an AND
 * filter from those same fields. No flag columns are involved, so there is no MySQL/MariaDB
 * rewriting here. Database exceptions are logged with the model as JSON and returned as 0 or null.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

using MiviBex.Model;
using MiviBex.Common;

namespace MiviBex.DAL
{
	/// <summary>
	/// 地理参考信息表
	/// </summary>
	public class ES_BIGeoDAL
	{
		/// <summary>
		/// 添加
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Add(ES_BIGeoModel model, string dbName)
		{
			int result = 0;
			// GeoId is supplied by the caller and inserted explicitly.
			StringBuilder sbSql = new StringBuilder(@"insert into ES_BIGeo(		
           			   		 GeoId, GeoName, ParentGeoId, GeoType, Lat, Lng, MapName, ShortName)
				 	  values (
            			    @GeoId,@GeoName,@ParentGeoId,@GeoType,@Lat,@Lng,@MapName,@ShortName);");

			try
			{
				// Here the method returns AddModel's own result rather than the key. It stays 0 if
				// the insert throws.
				result = DBWrapper.AddModel(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGeoDAL.Add=>GeoId:" + model.GeoId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}

			return result;
		}

		/// <summary>
		/// 更新
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Update(ES_BIGeoModel model, string dbName)
		{
			int result = 0;
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder sbSql = new StringBuilder();
			sbSql.Append("update ES_BIGeo set ");
			if (!string.IsNullOrWhiteSpace(model.GeoName))
			{
				sbSql.Append(" GeoName = @GeoName , ");
			}
			// Zero and blank mean 'leave unchanged', so this method cannot set ParentGeoId,
			// GeoType, Lat or Lng to 0, nor clear a name. A point moved to latitude 0 keeps its
			// old Lat.
			if (model.ParentGeoId != 0)
			{
				sbSql.Append(" ParentGeoId = @ParentGeoId , ");
			}
			if (model.GeoType != 0)
			{
				sbSql.Append(" GeoType = @GeoType , ");
			}
			if (model.Lat != 0)
			{
				sbSql.Append(" Lat = @Lat , ");
			}
			if (model.Lng != 0)
			{
				sbSql.Append(" Lng = @Lng , ");
			}
			if (!string.IsNullOrWhiteSpace(model.MapName))
			{
				sbSql.Append(" MapName = @MapName , ");
			}
			if (!string.IsNullOrWhiteSpace(model.ShortName))
			{
				sbSql.Append(" ShortName = @ShortName , ");
			}
			// Strips the trailing ', ' of the last SET fragment before the WHERE clause is added.
			sbSql.Remove(sbSql.Length - 2, 2);
			// GeoId is used only as the key and is never part of the SET list.
			sbSql.Append(" where GeoId=@GeoId ");
			try
			{
				result = DBWrapper.UpdateModel(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGeoDAL.Update=>GeoId:" + model.GeoId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}

			return result;
		}

		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="GeoId"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static int Delete(int GeoId, string dbName)
		{
			string sql = "delete from ES_BIGeo where GeoId=@GeoId";
			try
			{
				// Removes the row with this GeoId. Returns 0 if the call throws.
				return DBWrapper.DeleteModel(sql, dbName, new
				{
					GeoId = GeoId
				});
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGeoDAL.Delete=>GeoId:" + GeoId.ToString(), ex);
			}
			return 0;
		}

		/// <summary>
		/// 实体获取
		/// </summary>
		/// <param name="GeoId"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BIGeoModel Get(int GeoId, string dbName)
		{
		   // Looks up by GeoId through the filter-based Get.
		   return Get(new ES_BIGeoModel() { GeoId = GeoId }, dbName);
		}

		/// <summary>
		/// 单实体获取
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static ES_BIGeoModel Get(ES_BIGeoModel model, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select GeoId, GeoName, ParentGeoId, GeoType, Lat, Lng, MapName, ShortName       		
				    	from ES_BIGeo  with (nolock) 
			           where 1=1 ");
			if (model != null)
			{
				if (model.GeoId > 0)
				{
					sbSql.Append(" and GeoId = @GeoId ");
				}
				if (!string.IsNullOrWhiteSpace(model.GeoName))
				{
					// No wildcards are added, so LIKE matches exactly unless the value itself
					// contains % or _. The escape character is a single quote.
					sbSql.Append(" and GeoName like @GeoName ESCAPE '''' ");
				}
				if (model.ParentGeoId > 0)
				{
					sbSql.Append(" and ParentGeoId = @ParentGeoId ");
				}
				if (model.GeoType > 0)
				{
					sbSql.Append(" and GeoType = @GeoType ");
				}
				// Only positive coordinates filter, so asking for a negative latitude or longitude
				// adds no condition.
				if (model.Lat > 0)
				{
					sbSql.Append(" and Lat = @Lat ");
				}
				if (model.Lng > 0)
				{
					sbSql.Append(" and Lng = @Lng ");
				}
				if (!string.IsNullOrWhiteSpace(model.MapName))
				{
					sbSql.Append(" and MapName like @MapName ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.ShortName))
				{
					sbSql.Append(" and ShortName like @ShortName ESCAPE '''' ");
				}
			}
			try
			{
				return DBWrapper.GetModel<ES_BIGeoModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGeoDAL.Get=>GeoId:" + model.GeoId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}



			return null;
		}

		/// <summary>
		/// 列表获取
		/// </summary>
		/// <param name="model"></param>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public static List<ES_BIGeoModel> GetList(ES_BIGeoModel model, string dbName)
		{
			StringBuilder sbSql = new StringBuilder(@"select GeoId, GeoName, ParentGeoId, GeoType, Lat, Lng, MapName, ShortName       			
				    	from ES_BIGeo with (nolock) 
			           where 1=1 ");
			if (model != null)
			{
				if (model.GeoId > 0)
				{
					sbSql.Append(" and GeoId = @GeoId ");
				}
				if (!string.IsNullOrWhiteSpace(model.GeoName))
				{
					sbSql.Append(" and GeoName like @GeoName ESCAPE '''' ");
				}
				// Because of >= 0, a model with ParentGeoId 0 lists only rows whose ParentGeoId is
				// 0. Passing ParentGeoId -1 drops this condition.
				if (model.ParentGeoId >= 0)
				{
					sbSql.Append(" and ParentGeoId = @ParentGeoId ");
				}
				if (model.GeoType > 0)
				{
					sbSql.Append(" and GeoType = @GeoType ");
				}
				if (model.Lat > 0)
				{
					sbSql.Append(" and Lat = @Lat ");
				}
				if (model.Lng > 0)
				{
					sbSql.Append(" and Lng = @Lng ");
				}
				if (!string.IsNullOrWhiteSpace(model.MapName))
				{
					sbSql.Append(" and MapName like @MapName ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.ShortName))
				{
					sbSql.Append(" and ShortName like @ShortName ESCAPE '''' ");
				}
			}
			try
			{
				// Returns null rather than an empty list when the query throws.
				return DBWrapper.GetList<ES_BIGeoModel>(sbSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error("ES_BIGeoDAL.GetList=>GeoId:" + model.GeoId.ToString() + ", model:" + JsonConvert.SerializeObject(model), ex);
			}
			return null;
		}
	}
}
