/*
 * Static data access for the ES_BIAnalyseFld table: an insert, a partial update, single-column
 * updates of Styles and Status, three kinds of delete, and filtered reads of one row or many. Each
 * method builds SQL text and hands it to DBWrapper with a parameter object, either the model or an
 * anonymous object, whose names match the @ placeholders. Exceptions from the DBWrapper call are
 * caught and logged through LogHelper, with the model serialised to JSON. The method then returns
 * 0 for writes or null for reads, so callers cannot tell a failure from "no rows". No state is
 * kept between calls, and dbName selects the target database on each call.
 */
using CLDBCommon;
using Newtonsoft.Json;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MiviBex.DAL
{
    /// <summary>
    /// 多维分析字段 数据访问DAL
    /// </summary>	
    public class ES_BIAnalyseFldDAL
    {

        /// <summary>
		/// 新增一条数据
		/// </summary>
		public static int Add(ES_BIAnalyseFldModel model, string dbName)
        {
            int ret = 0;
            // The trailing select @@IDENTITY makes the batch return the identity value generated
            // for the new row, which is what AddModel's result is taken from here. AFId is absent
            // from the column list because it is that identity.
            string sql = new StringBuilder(@"insert into ES_BIAnalyseFld(		
                		  DrillId, TableFldId, CId, OrderType, Rename, DateGroupType, SumMode, FastCalMode, Axis, FormatType, FormatNum, FormatUnit, FormatPrefix, FormatSuffix, ThousandSymbol, OrderNum, Status, Styles)
				 	  values (
            			    @DrillId,@TableFldId,@CId,@OrderType,@Rename,@DateGroupType,@SumMode,@FastCalMode,@Axis,@FormatType,@FormatNum,@FormatUnit,@FormatPrefix,@FormatSuffix,@ThousandSymbol,@OrderNum,@Status,@Styles); select @@IDENTITY").ToString();
            // On MySQL and KingbaseES, ThousandSymbol is written as a bit literal rather than the
            // raw parameter value. The placeholder text is rewritten, for example
            // "@ThousandSymbol" becomes "case when @ThousandSymbol then b'1' else b'0' end".
            if (DBFactory.DBMSType == DBMSTypes.MySQL || DBFactory.DBMSType == DBMSTypes.KingbaseES)
            {
                sql = sql.Replace("@ThousandSymbol", "case when @ThousandSymbol then b'1' else b'0' end");
            }
            try
            {
                ret = DBWrapper.AddModel(sql, dbName, model);
            }
            catch (Exception ex)
            {
                // ret stays 0 after a failure, so a 0 return means the insert did not succeed.
                LogHelper.Error($"ES_BIAnalyseFldDAL.Add=>model:{JsonConvert.SerializeObject(model)}", ex);
            }

            return ret;

        }

        /// <summary>
        /// 更新一条数据
        /// </summary>
        public static int Update(ES_BIAnalyseFldModel model, string dbName)
        {
            int ret = 0;
            // This check sits outside the try block, so a null model reaches the caller as an
            // exception instead of being logged and turned into 0.
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }

            // The SET list is assembled piece by piece, and a column is written only when its
            // model value passes the test beside it. Anything skipped keeps its stored value.
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update ES_BIAnalyseFld set ");

            // The skip rules are not uniform: DrillId, CId and OrderType need a positive value;
            // DateGroupType, Axis, OrderNum and Status need a nonzero one, so negatives are
            // written; FormatType and FormatNum are written from 0 upward. A blank Rename is
            // skipped, so Update cannot clear that column.
            if (model.DrillId > 0)
            {
                strSql.Append("DrillId = @DrillId , ");
            }
            // TableFldId, SumMode, FastCalMode, FormatUnit, FormatPrefix, FormatSuffix and
            // ThousandSymbol are always written, so the SET list is never empty. Because of this,
            // the trimming below always leaves valid SQL.
            strSql.Append("TableFldId = @TableFldId , ");
            if (model.CId > 0)
            {
                strSql.Append("CId = @CId , ");
            }
            if (model.OrderType > 0)
            {
                strSql.Append("OrderType = @OrderType , ");
            }
            if (!string.IsNullOrWhiteSpace(model.Rename))
            {
                strSql.Append("Rename = @Rename , ");
            }
            if (model.DateGroupType != 0)
            {
                strSql.Append("DateGroupType = @DateGroupType , ");
            }
            strSql.Append("SumMode = @SumMode , ");
            strSql.Append("FastCalMode = @FastCalMode , ");
            if (model.Axis != 0)
            {
                strSql.Append("Axis = @Axis , ");
            }
            if (model.FormatType > -1)
            {
                strSql.Append("FormatType = @FormatType , ");
            }
            if (model.FormatNum > -1)
            {
                strSql.Append("FormatNum = @FormatNum , ");
            }
            strSql.Append("FormatUnit = @FormatUnit , ");
            strSql.Append("FormatPrefix = @FormatPrefix , ");
            strSql.Append("FormatSuffix = @FormatSuffix , ");
            strSql.Append("ThousandSymbol = @ThousandSymbol , ");
            if (model.OrderNum != 0)
            {
                strSql.Append("OrderNum = @OrderNum , ");
            }
            if (model.Status != 0)
            {
                strSql.Append("Status = @Status , ");
            }
            // Every fragment ends in ", ", and these two characters of the last one are cut. For
            // example, "...Status = @Status , " becomes "...Status = @Status " before the WHERE
            // clause is added.
            strSql.Remove(strSql.Length - 2, 2);
            // Only the row whose AFId equals model.AFId is changed. Styles is never touched here;
            // UpdateStyles covers it.
            strSql.Append(" where AFId=@AFId");
            string sql = strSql.ToString();
            // The same bit-literal rewrite as in Add, applied after the text is complete, so the
            // result reads "ThousandSymbol = case when @ThousandSymbol then b'1' else b'0' end".
            if (DBFactory.DBMSType == DBMSTypes.MySQL || DBFactory.DBMSType == DBMSTypes.KingbaseES)
            {
                sql = sql.Replace("@ThousandSymbol", "case when @ThousandSymbol then b'1' else b'0' end");
            }
            try
            {
                ret = DBWrapper.UpdateModel(sql, dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BIAnalyseFldDAL.Update=>AFId:{model.AFId}, model:{JsonConvert.SerializeObject(model)}", ex);
            }
            return ret;
        }


        /// <summary>
        /// 更新一条数据
        /// </summary>
        public static int UpdateStyles(ES_BIAnalyseFldModel model, string dbName)
        {
            // Only the Styles column of the row with model.AFId is written; every other property
            // on the model is ignored.
            string sql = $@"update ES_BIAnalyseFld set Styles=@Styles  where AFId=@AFId";
            try
            {
                return MiviBex.Common.DBWrapper.UpdateModel(sql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BIAnalyseFldDAL.UpdateStyles=>AFId:{model.AFId}, model:{JsonConvert.SerializeObject(model)}", ex);
            }
            return 0;
        }

        /// <summary>
		/// 更新一条数据
		/// </summary>
		public static int UpdateStatus(ES_BIAnalyseFldModel model, string dbName)
        {
            // Matches by CId, not AFId, so every row sharing model.CId receives model.Status in
            // one statement.
            string sql = $@"update ES_BIAnalyseFld set Status=@Status  where CId=@CId";
            try
            {
                // The statement runs through DBWrapper.DeleteModel, and its return value is passed
                // back unchanged.
                return MiviBex.Common.DBWrapper.DeleteModel(sql, dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BIAnalyseFldDAL.UpdateStatus=>model:{JsonConvert.SerializeObject(model)}", ex);
            }
            return 0;
        }


        /// <summary>
        /// 删除一条数据
        /// </summary>
        public static int Delete(int AFId, string dbName)
        {
            // Removes at most the single row with the given AFId. The anonymous object supplies
            // the only parameter the statement needs.
            string sql = $@"delete from ES_BIAnalyseFld where AFId=@AFId";
            try
            {
                return MiviBex.Common.DBWrapper.DeleteModel(sql, dbName, new { AFId = AFId });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BIAnalyseFldDAL.Delete=>AFId:{AFId}", ex);
            }
            return 0;
        }

        /// <summary>
        /// 删除一条数据
        /// </summary>
        public static int DeleteByCId(int CId, string dbName)
        {
            // Removes every row with the given CId, whatever their status.
            string sql = $@"delete from ES_BIAnalyseFld where CId=@CId";
            try
            {
                return MiviBex.Common.DBWrapper.DeleteModel(sql, dbName, new { CId = CId });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BIAnalyseFldDAL.Delete=>CId:{CId}", ex);
            }
            return 0;
        }


        /// <summary>
		/// 删除一条数据
		/// </summary>
		public static int DeleteStatus(int CId, string dbName)
        {
            // Like DeleteByCId, but rows of that CId whose status is not 2 are kept.
            string sql = $@"delete from ES_BIAnalyseFld where CId=@CId and status=2";
            try
            {
                return MiviBex.Common.DBWrapper.DeleteModel(sql, dbName, new { CId = CId });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BIAnalyseFldDAL.DeleteStatus=>CId:{CId}", ex);
            }
            return 0;
        }

        /// <param name="AFId">数据ID自增 </param>
        public static ES_BIAnalyseFldModel Get(int AFId, string dbName)
        {
            // Wraps the id in a new model and delegates. The AFId filter below is added only when
            // the id is positive, so 0 does not select by id.
            return Get(new ES_BIAnalyseFldModel() { AFId = AFId }, dbName);
        }

		/// <summary>
		/// Returns a single row matching every filter derived from the model, or null when the
		/// query fails.
		/// </summary>
		public static ES_BIAnalyseFldModel Get(ES_BIAnalyseFldModel model, string dbName)
        {
            // ThousandSymbol is cast to int when read, and "where 1=1" lets every optional filter
            // be appended uniformly as " and ...". The with (nolock) hint is SQL Server table-hint
            // syntax.
            StringBuilder strSql = new StringBuilder(@"select AFId, DrillId, TableFldId, CId, OrderType, Rename, DateGroupType, SumMode, FastCalMode, Axis, FormatType, FormatNum, FormatUnit, FormatPrefix, FormatSuffix, cast(ThousandSymbol as int) as ThousandSymbol, OrderNum, Status, Styles    		
				    	from ES_BIAnalyseFld  with (nolock) 
			           where 1=1 ");
            // With a null model no filter is added, and the query covers the whole table.
            if (model != null)
            {
                // Numeric filters apply only to positive values, so zero or a negative value
                // cannot be searched for here. OrderType, ThousandSymbol and Styles are never used
                // as filters.
                if (model.AFId > 0)
                {
                    strSql.Append(" and AFId = @AFId ");
                }
                if (model.DrillId > 0)
                {
                    strSql.Append(" and DrillId = @DrillId ");
                }
                if (model.TableFldId > 0)
                {
                    strSql.Append(" and TableFldId = @TableFldId ");
                }
                if (model.CId > 0)
                {
                    strSql.Append(" and CId = @CId ");
                }
                if (!string.IsNullOrWhiteSpace(model.Rename))
                {
                    // The value is compared with LIKE exactly as given, with no wildcards added
                    // here, so a caller wanting a partial match must put them in the value. The
                    // escape character declared is a single quote.
                    strSql.Append(" and Rename like @Rename ESCAPE '''' ");
                }
                if (model.DateGroupType > 0)
                {
                    strSql.Append(" and DateGroupType = @DateGroupType ");
                }
                if (model.SumMode > 0)
                {
                    strSql.Append(" and SumMode = @SumMode ");
                }
                if (model.FastCalMode > 0)
                {
                    strSql.Append(" and FastCalMode = @FastCalMode ");
                }
                if (model.Axis > 0)
                {
                    strSql.Append(" and Axis = @Axis ");
                }
                if (model.FormatType > 0)
                {
                    strSql.Append(" and FormatType = @FormatType ");
                }
                if (model.FormatNum > 0)
                {
                    strSql.Append(" and FormatNum = @FormatNum ");
                }
                if (!string.IsNullOrWhiteSpace(model.FormatUnit))
                {
                    strSql.Append(" and FormatUnit like @FormatUnit ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.FormatPrefix))
                {
                    strSql.Append(" and FormatPrefix like @FormatPrefix ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.FormatSuffix))
                {
                    strSql.Append(" and FormatSuffix like @FormatSuffix ESCAPE '''' ");
                }
                if (model.OrderNum > 0)
                {
                    strSql.Append(" and OrderNum = @OrderNum ");
                }
                if (model.Status > 0)
                {
                    strSql.Append(" and Status = @Status ");
                }
            }
            try
            {
                // The model is passed as the parameter object, so each placeholder appended above
                // is bound from the property of the same name.
                return MiviBex.Common.DBWrapper.GetModel<ES_BIAnalyseFldModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                // model?.AFId is used because a null model is allowed on this path.
                LogHelper.Error($"ES_BIAnalyseFldDAL.Get=>AFId:{model?.AFId}, model:{JsonConvert.SerializeObject(model)}", ex);
            }
            return null;
        }

        /// <summary>
        /// Builds the same query and filter rules as Get(model), but returns every matching row
        /// instead of one.
        /// </summary>
        public static List<ES_BIAnalyseFldModel> GetList(ES_BIAnalyseFldModel model, string dbName)
        {
            StringBuilder strSql = new StringBuilder(@"select AFId, DrillId, TableFldId, CId, OrderType, Rename, DateGroupType, SumMode, FastCalMode, Axis, FormatType, FormatNum, FormatUnit, FormatPrefix, FormatSuffix, cast(ThousandSymbol as int) as ThousandSymbol, OrderNum, Status, Styles    			
				    	from ES_BIAnalyseFld with (nolock) 
			           where 1=1 ");
            if (model != null)
            {
                if (model.AFId > 0)
                {
                    strSql.Append(" and AFId = @AFId ");
                }
                if (model.DrillId > 0)
                {
                    strSql.Append(" and DrillId = @DrillId ");
                }
                if (model.TableFldId > 0)
                {
                    strSql.Append(" and TableFldId = @TableFldId ");
                }
                if (model.CId > 0)
                {
                    strSql.Append(" and CId = @CId ");
                }
                if (!string.IsNullOrWhiteSpace(model.Rename))
                {
                    strSql.Append(" and Rename like @Rename ESCAPE '''' ");
                }
                if (model.DateGroupType > 0)
                {
                    strSql.Append(" and DateGroupType = @DateGroupType ");
                }
                if (model.SumMode > 0)
                {
                    strSql.Append(" and SumMode = @SumMode ");
                }
                if (model.FastCalMode > 0)
                {
                    strSql.Append(" and FastCalMode = @FastCalMode ");
                }
                if (model.Axis > 0)
                {
                    strSql.Append(" and Axis = @Axis ");
                }
                if (model.FormatType > 0)
                {
                    strSql.Append(" and FormatType = @FormatType ");
                }
                if (model.FormatNum > 0)
                {
                    strSql.Append(" and FormatNum = @FormatNum ");
                }
                if (!string.IsNullOrWhiteSpace(model.FormatUnit))
                {
                    strSql.Append(" and FormatUnit like @FormatUnit ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.FormatPrefix))
                {
                    strSql.Append(" and FormatPrefix like @FormatPrefix ESCAPE '''' ");
                }
                if (!string.IsNullOrWhiteSpace(model.FormatSuffix))
                {
                    strSql.Append(" and FormatSuffix like @FormatSuffix ESCAPE '''' ");
                }
                if (model.OrderNum > 0)
                {
                    strSql.Append(" and OrderNum = @OrderNum ");
                }
                if (model.Status > 0)
                {
                    strSql.Append(" and Status = @Status ");
                }
            }
            try
            {
                // On success the rows come straight from DBWrapper.GetList.
                return MiviBex.Common.DBWrapper.GetList<ES_BIAnalyseFldModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BIAnalyseFldDAL.GetList=>AFId:{model?.AFId}, model:{JsonConvert.SerializeObject(model)}", ex);
            }
            // A failed query yields null, not an empty list, so callers must handle both.
            return null;
        }
    }
}
