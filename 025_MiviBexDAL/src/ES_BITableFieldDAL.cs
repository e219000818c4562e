/*
 * Reads and writes rows of ES_BITableField through DBWrapper, building each SQL string by hand and
 * passing a model or anonymous object whose property names match the @ parameters. Every method
 * catches database exceptions, logs them with LogHelper and returns 0 or null, so callers see a
 * failure only as an empty result. Update and Get add SET or WHERE clauses only for model values
 * that pass their "is set" checks, while GetList also left-joins ES_DataField to attach each
 * field's data-field record. Around a sync, SyncInit zeroes OrderNum on the fields of built-in
 * tables and SyncEnd deletes those still at zero.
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
	/// 数据访问类:ES_BITableField
	/// </summary>
	public class ES_BITableFieldDAL
	{
		/// <summary>
		/// 增加一条数据
		/// </summary>
		public static int Add(ES_BITableFieldModel model, string dbName)
		{
			int rowsAffected = 0;
			StringBuilder strSql = new StringBuilder();
			// The column list leaves out TableFldId, and the batch ends by selecting @@IDENTITY,
			// the identity value just generated in the session; the number returned is whatever
			// DBWrapper.AddModel yields for this batch.
			strSql.Append("insert into ES_BITableField(\t\t\r\n           \t\t\t   \t\t TableId, FldId, Rename, CalFormula, SumMode, OrderNum, GeoType, SrcTableFldId, SrcReNodeId, OrderType)\r\n\t\t\t\t \t  values (\r\n            \t\t\t    @TableId,@FldId,@Rename,@CalFormula,@SumMode,@OrderNum,@GeoType,@SrcTableFldId,@SrcReNodeId,@OrderType); select @@IDENTITY");

			try
			{
				rowsAffected = DBWrapper.AddModel(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				// The failure is logged with the model serialized to JSON and then swallowed, so
				// Add returns 0.
				LogHelper.Error($"ES_BITableFieldDAL.Add=>TableFldId:{model.TableFldId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return rowsAffected;
		}

		/// <summary>
		/// 更新一条数据
		/// </summary>
		public static int Update(ES_BITableFieldModel model, string dbName)
		{
			int rowsAffected = 0;
			// A null model is rejected before any SQL is built, because every branch below reads
			// its properties.
			if (model == null)
			{
				throw new ArgumentNullException("model", "参数不能为空");
			}
			StringBuilder strSql = new StringBuilder();
			strSql.Append("update ES_BITableField set ");
			// Each SET clause is added only when its value counts as set: ids and counters must be
			// nonzero and Rename non-blank, so this method cannot write 0 or a blank name into
			// those columns.
			if (model.TableId != 0)
			{
				strSql.Append(" TableId = @TableId , ");
			}
			if (model.FldId != 0)
			{
				strSql.Append(" FldId = @FldId , ");
			}
			if (!string.IsNullOrWhiteSpace(model.Rename))
			{
				strSql.Append(" Rename = @Rename , ");
			}
			// CalFormula and OrderType are always written, so the SET list is never empty and
			// whatever the model holds for them replaces the stored values.
			strSql.Append(" CalFormula = @CalFormula , ");
			// SumMode uses > -1 rather than != 0, so 0 is written like any other value and only
			// negative numbers are skipped.
			if (model.SumMode > -1)
			{
				strSql.Append(" SumMode = @SumMode , ");
			}
			if (model.OrderNum != 0)
			{
				strSql.Append(" OrderNum = @OrderNum , ");
			}
			if (model.GeoType != 0)
			{
				strSql.Append(" GeoType = @GeoType , ");
			}
			if (model.SrcTableFldId != 0)
			{
				strSql.Append(" SrcTableFldId = @SrcTableFldId , ");
			}
			if (model.SrcReNodeId != 0)
			{
				strSql.Append(" SrcReNodeId = @SrcReNodeId , ");
			}
			strSql.Append(" OrderType = @OrderType , ");
			// Every clause ends in ", ", so removing the last two characters drops the trailing
			// comma. Example: FldId 5, SumMode -1 and the other optional values unset give "update
			// ES_BITableField set FldId = @FldId , CalFormula = @CalFormula , OrderType =
			// @OrderType where TableFldId=@TableFldId".
			strSql.Remove(strSql.Length - 2, 2);
			strSql.Append(" where TableFldId=@TableFldId ");

			try
			{
				// The row is matched by TableFldId, which no SET clause writes, so the model must
				// carry the id of the row to change.
				rowsAffected = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableFieldDAL.Update=>TableFldId:{model.TableFldId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return rowsAffected;
		}

		/// <summary>
		/// 删除一条数据
		/// </summary>
		public static int Delete(int TableFldId, string dbName)
		{
			string strSql = "delete from ES_BITableField where TableFldId=@TableFldId";
			var dbps = new { TableFldId = TableFldId };
			try
			{
				return DBWrapper.DeleteModel(strSql, dbName, dbps);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableFieldDAL.Delete=>TableFldId:{TableFldId.ToString()}", ex);
			}

			return 0;
		}

		/// <summary>
		/// 删除数据
		/// </summary>
		public static int DeleteByTableId(int TableId, string dbName)
		{
			// Removes every field row that belongs to the given table.
			string strSql = "delete from ES_BITableField where TableId=@TableId";
			var dbps = new { TableId = TableId };
			try
			{
				return DBWrapper.DeleteModel(strSql, dbName, dbps);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableFieldDAL.DeleteByTableId=>TableId:{TableId.ToString()}", ex);
			}

			return 0;
		}

		/// <summary>
		/// 删除数据
		/// </summary>
		public static int DeleteByTableId(int TableId, int srcReNodeId, string dbName)
		{
			// Narrower overload: only rows of that table whose SrcReNodeId also matches are
			// removed.
			string strSql = "delete from ES_BITableField where TableId=@TableId and SrcReNodeId=@SrcReNodeId";
			var dbps = new { TableId = TableId, SrcReNodeId = srcReNodeId };
			try
			{
				return DBWrapper.DeleteModel(strSql, dbName, dbps);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableFieldDAL.DeleteByTableId=>TableId:{TableId.ToString()}", ex);
			}

			return 0;
		}

		/// <summary>
		/// 删除全部数据
		/// </summary>
		public static int DeleteAll(string dbName)
		{
			// There is no WHERE clause, so every row in the table is deleted.
			string strSql = "delete from ES_BITableField";

			try
			{
				return DBWrapper.DeleteModel(strSql, dbName, null);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableFieldDAL.DeleteAll", ex);
			}

			return 0;
		}

		/// <summary>
		///  得到一个对象实体
		/// </summary>
		public static ES_BITableFieldModel Get(int TableFldId, string dbName)
		{
			ES_BITableFieldModel model = new ES_BITableFieldModel();
			// Wraps the id in a new model so the filtered overload builds the query; a TableFldId
			// of 0 or below adds no id filter.
			model.TableFldId = TableFldId;
			return Get(model, dbName);
		}

		/// <summary>
		///  得到一个对象实体
		/// </summary>
		public static ES_BITableFieldModel Get(ES_BITableFieldModel model, string dbName)
		{
			StringBuilder strSql = new StringBuilder();
			// Starting the WHERE with 1=1 lets each optional filter below be appended as " and
			// ..." in any combination; a null model leaves the query unfiltered.
			strSql.Append("select TableFldId, TableId, FldId, Rename, CalFormula, SumMode, OrderNum, GeoType, SrcTableFldId, SrcReNodeId, OrderType                 \t\t\r\n\t\t\t\t    \tfrom ES_BITableField  with (nolock) \r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				// Most numeric filters need a value above 0, but SrcTableFldId and SrcReNodeId use
				// != 0, so negative values of those two also filter.
				if (model.TableFldId > 0)
				{
					strSql.Append(" and TableFldId = @TableFldId ");
				}
				if (model.TableId > 0)
				{
					strSql.Append(" and TableId = @TableId ");
				}
				if (model.FldId > 0)
				{
					strSql.Append(" and FldId = @FldId ");
				}
				if (!string.IsNullOrWhiteSpace(model.Rename))
				{
					// Rename is compared with LIKE against the parameter as given, so a partial
					// match needs wildcards in the value; the literal '''' makes a single quote
					// the escape character.
					strSql.Append(" and Rename like @Rename ESCAPE '''' ");
				}
				if (!string.IsNullOrWhiteSpace(model.CalFormula))
				{
					strSql.Append(" and CalFormula like @CalFormula ESCAPE '''' ");
				}
				if (model.SumMode > 0)
				{
					strSql.Append(" and SumMode = @SumMode ");
				}
				if (model.OrderNum > 0)
				{
					strSql.Append(" and OrderNum = @OrderNum ");
				}
				if (model.GeoType > 0)
				{
					strSql.Append(" and GeoType = @GeoType ");
				}
				if (model.SrcTableFldId != 0)
				{
					strSql.Append(" and SrcTableFldId = @SrcTableFldId ");
				}
				if (model.SrcReNodeId != 0)
				{
					strSql.Append(" and SrcReNodeId = @SrcReNodeId ");
				}
			}

			try
			{
				// The same model is passed as the parameter object, so the property values tested
				// above are the ones bound to the @ names.
				return DBWrapper.GetModel<ES_BITableFieldModel>(strSql.ToString(), dbName, model);
			}
			catch (Exception ex)
			{
				// The null-conditional keeps this log call from throwing when Get was called with
				// a null model.
				LogHelper.Error($"ES_BITableFieldDAL.Get=>TableFldId:{model?.TableFldId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return null;
		}

		/// <summary>
		/// 获得多条数据列表
		/// </summary>
		public static List<ES_BITableFieldModel> GetList(ES_BITableFieldModel model, string dbName)
		{
			StringBuilder strSql = new StringBuilder();
			// tf.FldId is not selected; the field's FldId comes from the joined ES_DataField row.
			// The tf columns come first and the data-field columns start at df.FldId, the split
			// column named in the Query call below.
			strSql.Append("select tf.TableFldId, tf.TableId, tf.Rename, tf.CalFormula, tf.SumMode, tf.OrderNum, tf.GeoType, tf.SrcTableFldId, tf.SrcReNodeId, tf.OrderType, df.FldId, df.DataType, df.DataType, df.DtId, df.FldName, df.FldNo, df.BaseType, df.InnerType, df.isIdentity, df.NotNull, df.RealName, df.IfPk, df.IdxId, df.PicType, df.l, df.expr, df.IsVirtual     \t\t\t\r\n\t\t\t\t    \tfrom ES_BITableField tf with (nolock) \r\n                        left join ES_DataField df on tf.FldId = df.FldId\r\n\t\t\t           where 1=1 ");
			if (model != null)
			{
				// Only TableFldId and TableId filter this list; other model values are ignored.
				if (model.TableFldId > 0)
				{
					strSql.Append(" and tf.TableFldId = @TableFldId ");
				}
				if (model.TableId > 0)
				{
					strSql.Append(" and tf.TableId = @TableId ");
				}
			}

			try
			{
				// Each result row is mapped into a field model and a data-field model, which the
				// lambda joins into one field object.
				return DBWrapper.AsList(DBWrapper.Query<ES_BITableFieldModel, ES_DataFieldModel, ES_BITableFieldModel>(strSql.ToString(), dbName, (field, df) =>
				{
					field.DataField = df;
					// When the mapper hands over no data field, FldId is set to 0; otherwise it
					// copies the data field's id.
					field.FldId = field.DataField == null ? 0 : field.DataField.FldId;
					return field;
				}, model, null, true, "FldId"));
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableFieldDAL.GetList=>TableFldId:{model?.TableFldId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
			}

			return null;
		}

		/// <summary>
		/// 同步前将内置表字段的排序号置零
		/// </summary>
		public static int SyncInit(string dbName)
		{
			// Only fields of tables with BuiltIn > 0 are touched. Fields whose OrderNum the sync
			// sets back above 0 survive SyncEnd; those left at 0 are deleted there.
			string strSql = "UPDATE ES_BITableField SET OrderNum=0 WHERE TableId IN (SELECT TableId FROM ES_BITable WHERE BuiltIn > 0)";

			try
			{
				return DBWrapper.UpdateModel(strSql, dbName, null);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableFieldDAL.DeleteAll", ex);
			}

			return 0;
		}

		/// <summary>
		/// 同步后删除内置表中排序号为零的字段
		/// </summary>
		public static int SyncEnd(string dbName)
		{
			// Runs after SyncInit and the sync itself: any field of a built-in table still at
			// OrderNum 0 is deleted, including one whose order was already 0 before the sync.
			string strSql = "DELETE FROM ES_BITableField WHERE TableId IN (SELECT TableId FROM ES_BITable WHERE BuiltIn > 0) AND OrderNum=0";

			try
			{
				return DBWrapper.UpdateModel(strSql, dbName, null);
			}
			catch (Exception ex)
			{
				LogHelper.Error($"ES_BITableFieldDAL.DeleteAll", ex);
			}

			return 0;
		}
	}
}
