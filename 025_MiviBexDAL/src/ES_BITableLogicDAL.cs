/*
 * Manages ES_BITableLogic rows, each linking a TableId to a source and a destination table, and
 * reads them back with their field pairs from ES_BITableLogicFld. GetList picks DBMS-specific SQL
 * through DBFactory.DBMSType, joins the pair table and groups the joined rows so each link comes
 * back once with its pairs collected in FldList. The other methods follow the pattern of the
 * sibling DAL classes: hand-built SQL, model properties as parameters, and logged failures
 * returning 0 or null. The deletes here issue SQL against ES_BITableLogic only; pair rows have
 * their own delete in ES_BITableLogicFldDAL.
 */
using CLDBCommon;
using MiviBex.Common;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace MiviBex.DAL
{
    /// <summary>
    /// 数据访问类:ES_BITableLogic
    /// </summary>
    public class ES_BITableLogicDAL
    {
        /// <summary>
        /// 增加一条数据
        /// </summary>
        public static int Add(ES_BITableLogicModel model, string dbName)
        {
            int rowsAffected = 0;
            StringBuilder strSql = new StringBuilder();
            // LogicId is left out of the column list; the batch ends by selecting @@IDENTITY, and
            // Add returns whatever DBWrapper.AddModel yields for it.
            strSql.Append("insert into ES_BITableLogic(\t\t\r\n           \t\t\t   \t\t TableId, SrcTableId, DesTableId)\r\n\t\t\t\t \t  values (\r\n            \t\t\t    @TableId,@SrcTableId,@DesTableId); select @@IDENTITY");

            try
            {
                rowsAffected = DBWrapper.AddModel(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BITableLogicDAL.Add=>LogicId:{model.LogicId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
            }

            return rowsAffected;
        }

        /// <summary>
        /// 更新一条数据
        /// </summary>
        public static int Update(ES_BITableLogicModel model, string dbName)
        {
            int rowsAffected = 0;
            if (model == null)
            {
                throw new ArgumentNullException("model", "参数不能为空");
            }
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update ES_BITableLogic set ");
            // Only nonzero ids are written; after the trailing ", " is stripped, the row is
            // matched by LogicId.
            if (model.TableId != 0)
            {
                strSql.Append(" TableId = @TableId , ");
            }
            if (model.SrcTableId != 0)
            {
                strSql.Append(" SrcTableId = @SrcTableId , ");
            }
            if (model.DesTableId != 0)
            {
                strSql.Append(" DesTableId = @DesTableId , ");
            }
            strSql.Remove(strSql.Length - 2, 2);
            strSql.Append(" where LogicId=@LogicId ");

            try
            {
                rowsAffected = DBWrapper.UpdateModel(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BITableLogicDAL.Update=>LogicId:{model.LogicId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
            }

            return rowsAffected;
        }

        /// <summary>
        /// 删除一条数据
        /// </summary>
        public static int Delete(int LogicId, string dbName)
        {
            string strSql = "delete from ES_BITableLogic where LogicId=@LogicId";
            var dbps = new { LogicId = LogicId };
            try
            {
                return DBWrapper.DeleteModel(strSql, dbName, dbps);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BITableLogicDAL.Delete=>LogicId:{LogicId.ToString()}", ex);
            }

            return 0;
        }

        /// <summary>
        /// 删除全部数据
        /// </summary>
        public static int DeleteALL(string dbName)
        {
            // Removes every link row, with no filter.
            string strSql = "delete from ES_BITableLogic";
            try
            {
                return DBWrapper.DeleteModel(strSql, dbName, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BITableLogicDAL.DeleteALL", ex);
            }

            return 0;
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        public static int DeleteByTableId(int TableId, string dbName)
        {
            // Removes all links owned by the given TableId.
            string strSql = "delete from ES_BITableLogic where TableId=@TableId";
            var dbps = new { TableId = TableId };
            try
            {
                return DBWrapper.DeleteModel(strSql, dbName, dbps);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BITableLogicDAL.Delete=>TableId:{TableId.ToString()}", ex);
            }

            return 0;
        }

        /// <summary>
        ///  得到一个对象实体
        /// </summary>
        public static ES_BITableLogicModel Get(int LogicId, string dbName)
        {
            ES_BITableLogicModel model = new ES_BITableLogicModel();
            // Only LogicId is set, so the filtered overload looks up that one link.
            model.LogicId = LogicId;
            return Get(model, dbName);
        }

        /// <summary>
        ///  得到一个对象实体
        /// </summary>
        public static ES_BITableLogicModel Get(ES_BITableLogicModel model, string dbName)
        {
            StringBuilder strSql = new StringBuilder();
            // After 1=1, each positive id adds one " and" filter; a null model leaves the query
            // unfiltered.
            strSql.Append("select LogicId, TableId, SrcTableId, DesTableId  \t\t\r\n\t\t\t\t    \tfrom ES_BITableLogic  with (nolock) \r\n\t\t\t           where 1=1 ");
            if (model != null)
            {
                if (model.LogicId > 0)
                {
                    strSql.Append(" and LogicId = @LogicId ");
                }
                if (model.TableId > 0)
                {
                    strSql.Append(" and TableId = @TableId ");
                }
                if (model.SrcTableId > 0)
                {
                    strSql.Append(" and SrcTableId = @SrcTableId ");
                }
                if (model.DesTableId > 0)
                {
                    strSql.Append(" and DesTableId = @DesTableId ");
                }
            }

            try
            {
                return DBWrapper.GetModel<ES_BITableLogicModel>(strSql.ToString(), dbName, model);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BITableLogicDAL.Get=>LogicId:{model.LogicId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
            }

            return null;
        }

        /// <summary>
        /// 获得多条数据列表
        /// </summary>
        public static List<ES_BITableLogicModel> GetList(ES_BITableLogicModel model, string dbName)
        {
            StringBuilder strSql = new StringBuilder();
            // The name subqueries use "top 1" except on MySQL and PostgreSQL, which take "limit 1", so each
            // yields at most one TableName. The query returns one row per field pair, and a link
            // with no pairs still returns one row.
            strSql.Append($"select l.TableId, l.SrcTableId, (select {(DBFactory.DBMSType != DBMSTypes.MySql && DBFactory.DBMSType != DBMSTypes.PostgreSQL ? "top 1" : "")} TableName from ES_BITable as t where t.TableId=l.SrcTableId {(DBFactory.DBMSType == DBMSTypes.MySql || DBFactory.DBMSType == DBMSTypes.PostgreSQL ? "limit 1" : "")}) as SrcTableName, \r\n                            l.DesTableId,  (select {(DBFactory.DBMSType != DBMSTypes.MySql && DBFactory.DBMSType != DBMSTypes.PostgreSQL ? "top 1" : "")} TableName from ES_BITable as t where t.TableId=l.DesTableId {(DBFactory.DBMSType == DBMSTypes.MySql || DBFactory.DBMSType == DBMSTypes.PostgreSQL ? "limit 1" : "")}) as DesTableName, \r\n                            l.LogicId, lf.SrcTableFldId, lf.DesTableFldId   \t\t\t\r\n\t\t\t\t    from ES_BITableLogic as l with (nolock)  \r\n                    left join ES_BITableLogicFld as lf with (nolock) on l.LogicId=lf.LogicId\r\n\t\t\t        where 1=1 ");
            // These filters are on the link alias l, so a link is kept or dropped together with
            // all of its joined pair rows.
            if (model != null)
            {
                if (model.LogicId > 0)
                {
                    strSql.Append(" and l.LogicId = @LogicId ");
                }
                if (model.TableId > 0)
                {
                    strSql.Append(" and l.TableId = @TableId ");
                }
                if (model.SrcTableId > 0)
                {
                    strSql.Append(" and l.SrcTableId = @SrcTableId ");
                }
                if (model.DesTableId > 0)
                {
                    strSql.Append(" and l.DesTableId = @DesTableId ");
                }
            }

            try
            {
                // lookUp groups the joined rows by LogicId: a link appears once per field pair in
                // the result set, and only the first link object per id is kept.
                Dictionary<int, ES_BITableLogicModel> lookUp = new Dictionary<int, ES_BITableLogicModel>();
                // The list returned by Query is discarded; enumerating it runs the mapper, which
                // fills lookUp.
                _ = DBWrapper.AsList(DBWrapper.Query<ES_BITableLogicModel, ES_BITableLogicFldModel, ES_BITableLogicModel>(strSql.ToString(), dbName, (l, lf) =>
                {
                    // The split column is l.LogicId, so the link id lands in the pair object and
                    // is copied back to the link before it is used as the key.
                    l.LogicId = lf.LogicId;
                    if (!lookUp.TryGetValue(l.LogicId, out var line))
                    {
                        // The first row for a LogicId stores its link object; later rows reuse the
                        // stored one, and their own link object goes unused.
                        lookUp.Add(l.LogicId, line = l);
                    }
                    // A pair is added only when both field ids are positive, so a row without such
                    // a pair adds nothing to FldList. Example: link 7 with pairs (3,4) and (5,6)
                    // yields two rows and one entry holding both pairs.
                    if (lf != null && lf.SrcTableFldId > 0 && lf.DesTableFldId > 0)
                        line.FldList.Add(lf);
                    return l;
                }, model, null, true, "LogicId"));

                // The result is built from the grouped links, not from the per-row list above.
                return DBWrapper.AsList(lookUp.Values);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"ES_BITableLogicDAL.GetList=>LogicId:{model.LogicId.ToString()}, model:{Newtonsoft.Json.JsonConvert.SerializeObject(model)}", ex);
            }

            return null;
        }
    }
}
