/*
 * Manages the business layer for BI tables: cached listing, insert, update and cascading delete,
 * registration of database views, sync from design metadata and data sources, JSON tree nodes for
 * the designer, copying, and generation of each table's SELECT text. Every write goes through Add,
 * Update or Delete, and each of these clears the per-database "BITableList_" cache so that the
 * next GetList call reloads. Sync and SyncDsTable rebuild BI rows and fields from metadata. They
 * stamp ClassId offsets that GetZNode matches against its category node ids. GenSQLTxt combines
 * nodes, groups and relations into one DataView, runs it through GetTable, and saves it only when
 * no error comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using MiviBex.Model;
using MiviBex.DAL;
using MiviBex.Common;

namespace MiviBex.BLL
{
    /// <summary>
    /// All members are static. The only state shared between calls is the cache entry named
    /// "BITableList_" plus the database name, together with the two lookup dictionaries. Every
    /// method reads the database name from ES_ApplicationBLL.GetDBName() on each call.
    /// </summary>
    public class ES_BITableBLL
    {
        #region  基本方法
        /// <summary>
        /// Inserts a BI table. TableName, DataView, FilterCond, RuleSpec and CreateUser are turned
        /// from null into empty strings, so the DAL never receives null for them. The list cache is
        /// cleared before the insert. The DAL's return value is passed back, and Sync and
        /// CopyDataSet use it as the new TableId.
        /// </summary>
        public static int Add(ES_BITableModel model)
        {
            model.TableName = model.TableName ?? "";

            model.DataView = model.DataView ?? "";
            model.FilterCond = model.FilterCond ?? "";
            model.RuleSpec = model.RuleSpec ?? "";
            // CreateTime is always overwritten with the local clock, so any value the caller set
            // is discarded.
            model.CreateTime = DateTime.Now;
            model.CreateUser = model.CreateUser ?? "";

            string dbName = ES_ApplicationBLL.GetDBName();
            // Clearing the cache here makes the next GetList call miss, so it rebuilds the list
            // and its field lists from the database.
            CacheHelper.RemoveAllCache("BITableList_" + dbName);

            return ES_BITableDAL.Add(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Persists a changed BI table after clearing the list cache. Unlike Add, it applies no
        /// null-to-empty defaults, so null text properties reach the DAL as they are.
        /// </summary>
        public static int Update(ES_BITableModel model)
        {
            string dbName = ES_ApplicationBLL.GetDBName();
            CacheHelper.RemoveAllCache("BITableList_" + dbName);

            return ES_BITableDAL.Update(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Removes a BI table and its dependent rows, children before parents. Logic fields are
        /// found through the table's logic rows, so they must be deleted while those rows still
        /// exist; the same holds for relation fields and relations. Fields, nodes and groups
        /// follow, then DelViewInfo runs and the cache is cleared. The table row is deleted last
        /// and the DAL result is returned. Only table.TableId is used for the child rows, while
        /// DelViewInfo also reads BuiltIn, DtId and TableName.
        /// </summary>
        public static int Delete(ES_BITableModel table)
        {
            //删除逻辑关系和逻辑关系字段
            ES_BITableLogicModel condition = new ES_BITableLogicModel();
            condition.TableId = table.TableId;
            List<ES_BITableLogicModel> logicList = ES_BITableLogicBLL.GetList(condition);
            foreach (ES_BITableLogicModel logic in logicList)
            {
                // Field rows are deleted one logic id at a time.
                ES_BITableLogicFldBLL.Delete(logic.LogicId);
            }

            ES_BITableLogicBLL.DeleteByTableId(table.TableId);

            //删除该多维表字段
            ES_BITableFieldBLL.DeleteByTableId(table.TableId);

            //删除该多维表对应的rengen节点
            ES_BITableReNodeBLL.DeleteByTableId(table.TableId);

            ES_BITableReGroupBLL.DeleteByTableId(table.TableId);

            //删除relation
            ES_BITableRelationModel relationCondition = new ES_BITableRelationModel();
            relationCondition.TableId = table.TableId;
            List<ES_BITableRelationModel> relationList = ES_BITableRelationBLL.GetList(relationCondition);
            foreach (ES_BITableRelationModel relation in relationList)
            {
                // Relation field rows are keyed by ReId, so they are cleared relation by relation
                // before DeleteByTableId removes the relations.
                ES_BITableReFldBLL.Delete(relation.ReId);
            }

            ES_BITableRelationBLL.DeleteByTableId(table.TableId);

            // Runs after the BI child rows are gone, and only has an effect for BuiltIn 0 tables
            // that carry a DtId.
            DelViewInfo(table);

            string dbName = ES_ApplicationBLL.GetDBName();
            CacheHelper.RemoveAllCache("BITableList_" + dbName);

            return ES_BITableDAL.Delete(table.TableId, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Undoes what GenDataView registers for a user-built table. Only when BuiltIn is 0 and a
        /// DtId has been assigned does it remove the data-field, data-table and view-table rows
        /// keyed by that DtId and drop the database view named after TableName. Tables created by
        /// Sync have BuiltIn above 0 and point DtId at design tables, so this guard leaves those
        /// rows alone.
        /// </summary>
        public static void DelViewInfo(ES_BITableModel table)
        {
            if (table.BuiltIn == 0 && table.DtId > 0)
            {
                //先删表的字段
                ES_DataFieldBLL.DeleteByDtId(table.DtId);
                ES_DataTableBLL.Delete(table.DtId);
                ES_ViewTableBLL.Delete(table.DtId);

                // The view name is the BI TableName, the same name GenDataView used in its CREATE
                // VIEW text.
                DropDataView(table.TableName);
            }
        }

        /// <summary>
        /// Deletes all BI table rows of the current database through one DAL call, after clearing
        /// the cache. This method itself removes no fields, nodes, relations or registered views.
        /// </summary>
        public static int DeleteALL()
        {
            string dbName = ES_ApplicationBLL.GetDBName();
            CacheHelper.RemoveAllCache("BITableList_" + dbName);

            return ES_BITableDAL.DeleteAll(ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Passes the model to the DAL's name check for the current database and returns whatever
        /// table the DAL reports.
        /// </summary>
        public static ES_BITableModel TableNameIsExist(ES_BITableModel model)
        {
            return ES_BITableDAL.TableNameIsExist(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Loads one BI table by the key set on the model. When a row is found, its fields are
        /// attached sorted by OrderNum, and the ORDER BY text in GenSQLTxt follows that sorted
        /// FieldList order. Returns null when nothing matches, and no field lookup is made in that
        /// case.
        /// </summary>
        public static ES_BITableModel Get(ES_BITableModel model)
        {
            ES_BITableModel Model = ES_BITableDAL.Get(model, ES_ApplicationBLL.GetDBName());
            if (Model != null)
            {
                Model.FieldList = ES_BITableFieldBLL.GetList(new ES_BITableFieldModel { TableId = Model.TableId }).OrderBy(o => o.OrderNum).ToList();
            }
            return Model;
        }

        /// <summary>
        /// 处理语句中的系统变量
        /// </summary>
        public static string ProcSystemVar(string sql, ES_SesLogModel user)
        {
            //处理语句中的系统变量
            if (sql.Contains("sysVar."))
            {
                // Replaces each sysVar token with a single-quoted literal taken from the session
                // user's record. For example, WHERE Owner = sysVar.userID becomes WHERE Owner =
                // 'u01' for login u01. The user row is read only when the text contains "sysVar.",
                // and matching is ordinal and case-sensitive. Department rows are read only when a
                // dept or branch token appears. A token whose source row isn't found stays in the
                // text unchanged. user.AgentName comes straight from the session model.
                ES_UserModel sesUser = ES_UserBLL.GetUserById(user.UserId);
                sql = sql.Replace("sysVar.userName", QuoteSqlValue(sesUser.UserName));
                sql = sql.Replace("sysVar.userID", QuoteSqlValue(sesUser.UserLogin));
                sql = sql.Replace("sysVar.userDispName", QuoteSqlValue(sesUser.DispName));
                sql = sql.Replace("sysVar.deptName", QuoteSqlValue(sesUser.DeptName));
                // The text sysVar.branch occurs in both sysVar.branchName and
                // sysVar.branchFullName, so this one check covers both tokens.
                if (sql.Contains("sysVar.deptFullName") || sql.Contains("sysVar.deptID") || sql.Contains("sysVar.branch"))
                {
                    ES_DeptModel dept = ES_DeptBLL.Get(new ES_DeptModel { DeptId = sesUser.DeptId });
                    if (dept != null)
                    {
                        // deptID is quoted like the text values, so it reaches SQL as a string
                        // literal such as '42'.
                        sql = sql.Replace("sysVar.deptID", QuoteSqlValue(dept.DeptId.ToString()));
                        sql = sql.Replace("sysVar.deptFullName", QuoteSqlValue(dept.FullName));
                        if (sql.Contains("sysVar.branch"))
                        {
                            // The branch is the department whose id comes first in the dept Path.
                            // For ".3.17.42." the dots are trimmed, "3.17.42" is split on '.', and
                            // id 3 selects the department that supplies branchName and
                            // branchFullName.
                            int[] ids = ConvertHelper.ToInt32Array(dept.Path.Trim('.'), '.');
                            if (ids.Length > 0)
                            {
                                dept = ES_DeptBLL.Get(new ES_DeptModel() { DeptId = ids[0] });
                                // If this lookup finds nothing, both branch tokens remain in the
                                // SQL text.
                                if (dept != null)
                                {
                                    sql = sql.Replace("sysVar.branchName", QuoteSqlValue(dept.DeptName));
                                    sql = sql.Replace("sysVar.branchFullName", QuoteSqlValue(dept.FullName));
                                }
                            }
                        }
                    }
                }
                // These two replacements run whether or not the department lookups took place.
                sql = sql.Replace("sysVar.userCellPhone", QuoteSqlValue(sesUser.MobilePhone));
                sql = sql.Replace("sysVar.userAgentName", QuoteSqlValue(user.AgentName));
            }

            return sql;
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles every embedded quote; null is treated as
        /// empty. For example, it's becomes 'it''s' and null becomes ''.
        /// </summary>
        private static string QuoteSqlValue(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Runs a BI table's DataView after system-variable substitution and returns the resulting
        /// DataTable. Errors are reported through errMsg, which GenSQLTxt checks to decide whether
        /// to save a generated view.
        /// </summary>
        public static DataTable GetTable(ES_BITableModel model, ES_SesLogModel user, ref string errMsg)
        {
            string viewSql = ProcSystemVar(model.DataView, user);
            return ES_BITableDAL.GetTable(model.TableName, viewSql, ES_ApplicationBLL.GetDBName(), user, ref errMsg);
        }

        #endregion

        /// <summary>
        /// Drops the database view with the given name in the current database. DelViewInfo passes
        /// the BI TableName here.
        /// </summary>
        public static void DropDataView(string viewName)
        {
            ES_BITableDAL.DropDataView(viewName, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// 生成视图供数据设计相关人员维护数据
        /// </summary>
        public static void GenDataView(ES_BITableModel model, int userId, ES_SesLogModel session, ref string errMsg)
        {
            // For BuiltIn 0 tables, the view is first recorded in the design metadata, and in
            // every case the DAL is then asked to create it. If DtId points at an existing data
            // table, that table's names, audit fields, view row and field rows are refreshed.
            // Otherwise new ids are drawn, rows are inserted, the creator is granted query access,
            // and the new DtId is saved through Update. model.FieldList must be loaded, because
            // only fields with OrderNum above 0 are registered.
            string createSql = "create view  " + model.TableName + " AS " + model.DataView;
            //如果是动态视图，则需要登记勤哲的数据设计相关内容
            if (model.BuiltIn == 0)
            {
                ES_DataTableModel dt = null;
                if (model.DtId > 0)
                {
                    // A DtId that no longer matches a data table is treated like a missing one and
                    // falls to the insert branch, which assigns a fresh DtId.
                    dt = ES_DataTableBLL.GetList(new ES_DataTableModel() { DtId = model.DtId }).FirstOrDefault();
                }
                //如果在ES_DataTable有记录
                if (dt != null)
                {
                    dt.DtName = model.TableName;
                    dt.RealName = model.TableName;
                    dt.RefName = model.TableName;

                    // The audit fields record the current time, the caller's id and the session
                    // user name.
                    dt.updTime = DateTime.Now;
                    dt.updUid = userId;
                    dt.updUname = session.UserName;
                    ES_DataTableBLL.Update(dt);

                    // The view-table row shares the DtId, and its SELECT text and CREATE statement
                    // are kept in step with DataView.
                    ES_ViewTableModel vmodel = ES_ViewTableBLL.Get(new ES_ViewTableModel() { DtId = model.DtId });
                    vmodel.BaseTables = model.TableName;
                    vmodel.CreateStmt = createSql;
                    vmodel.DirectSql = 1;
                    vmodel.SelectStmt = model.DataView;
                    ES_ViewTableBLL.Update(vmodel);

                    //先删表的字段
                    ES_DataFieldBLL.DeleteByDtId(model.DtId);

                    // Field rows are rebuilt from scratch on every regeneration. Each visible
                    // field gets a new id from the system id sequence, and FldNo is copied from
                    // OrderNum.
                    foreach (ES_BITableFieldModel fld in model.FieldList.Where(o => o.OrderNum > 0))
                    {
                        //字段ID
                        int fldId = ES_SysIdDAL.GetSysId(CESEnum_SysId.ES_DataField, 1, ES_ApplicationBLL.GetDBName());
                        // The registered name is the BI Rename when one is set, otherwise the
                        // source field name. The same name is used as expr and, bracketed for the
                        // active DBMS, as RealName.
                        string realName = string.IsNullOrWhiteSpace(fld.Rename) ? fld.DataField.FldName : fld.Rename;
                        ES_DataFieldBLL.Add(new ES_DataFieldModel()
                        {
                            FldId = fldId,
                            DataType = fld.DataField == null ? "未知" : fld.DataField.DataType,
                            DtId = model.DtId,
                            FldName = realName,
                            FldNo = fld.OrderNum,
                            BaseType = fld.DataField == null ? 2 : fld.DataField.BaseType,
                            InnerType = fld.DataField == null ? "nvarchar(2000)" : fld.DataField.InnerType,
                            RealName = SqlHelper.AddSquareBrackets(realName,DBFactory.DBMSType),
                            L = fld.DataField == null ? 20 : fld.DataField.L,
                            expr = realName,
                            IsVirtual = 0
                        });

                    }




                }
                else
                {
                    // The data-table id is drawn from the system id sequence before the insert, so
                    // the same id can be given to the fields, the view row and the ACL row.
                    int dtId = ES_SysIdDAL.GetSysId(CESEnum_SysId.ES_DataTable, 1, ES_ApplicationBLL.GetDBName());
                    int result = ES_DataTableBLL.Add(new ES_DataTableModel()
                    {
                        DtId = dtId,
                        BuiltIn = 0,
                        DsId = 0,
                        DtName = model.TableName,
                        RealName = model.TableName,
                        RefName = model.TableName,
                        IsView = 1,
                        State = 1,
                    });
                    // When the insert reports no rows, nothing else is registered and model.DtId
                    // stays as it was.
                    if (result > 0)
                    {
                        model.DtId = dtId;

                        foreach (ES_BITableFieldModel fld in model.FieldList.Where(o => o.OrderNum > 0))
                        {
                            //字段ID
                            int fldId = ES_SysIdDAL.GetSysId(CESEnum_SysId.ES_DataField, 1, ES_ApplicationBLL.GetDBName());
                            string realName = string.IsNullOrWhiteSpace(fld.Rename) ? fld.DataField.FldName : fld.Rename;
                            // A field without a source DataField gets fixed defaults: type, base
                            // type, inner type nvarchar(2000) and length 20. The unknown-type
                            // label is looked up through LangHelper with a default text.
                            ES_DataFieldBLL.Add(new ES_DataFieldModel()
                            {
                                FldId = fldId,
                                DataType = fld.DataField == null ? LangHelper.GetString("R65126", "未知") : fld.DataField.DataType,
                                DtId = dtId,
                                FldName = realName,
                                FldNo = fld.OrderNum,
                                BaseType = fld.DataField == null ? 2 : fld.DataField.BaseType,
                                InnerType = fld.DataField == null ? "nvarchar(2000)" : fld.DataField.InnerType,
                                RealName = SqlHelper.AddSquareBrackets(realName, DBFactory.DBMSType),
                                L = fld.DataField == null ? 20 : fld.DataField.L,
                                expr = realName,
                                IsVirtual = 0
                            });

                        }
                        // The view-table row marks the SQL as direct and stores both the SELECT
                        // text and the CREATE text.
                        ES_ViewTableBLL.Add(new ES_ViewTableModel()
                        {
                            DtId = dtId,
                            DirectSql = 1,
                            BaseTables = model.TableName,
                            CreateStmt = createSql,
                            SelectStmt = model.DataView,
                            filter = "",
                            JoinCond = "",
                            Remark = "勤哲BI生成的静态视图",
                            ViewDesc = "",
                        });
                        // The creating user receives a query grant on the new data table, linked
                        // to this BI table.
                        ES_DtDesignAclBLL.Add(new ES_DtDesignAclModel() { UserId = userId, DtId = dtId, Qry = 1, TableId = model.TableId });

                        model.DtId = dtId;
                        // Saving through Update clears the list cache and persists the new DtId,
                        // so DelViewInfo and later regenerations find the registration.
                        Update(model);
                    }
                }
            }
            // The database view is created for every BuiltIn value, after any metadata work, with
            // DAL errors returned in errMsg.
            ES_BITableDAL.GenDataView(model, ES_ApplicationBLL.GetDBName(), ref errMsg);
        }

        #region 同步

        /// <summary>
        /// Returns all BI tables of the current database with their fields, served from the cache
        /// key "BITableList_" plus the database name. A missing or empty cached list counts as a
        /// miss, so when there are no tables the database is queried on every call.
        /// </summary>
        public static List<ES_BITableModel> GetList()
        {
            string dbName = ES_ApplicationBLL.GetDBName();
            List<ES_BITableModel> list = CacheHelper.GetCache("BITableList_" + dbName) as List<ES_BITableModel>;
            if (list == null || list.Count == 0)
            {
                list = GetListFromDb();
                CacheHelper.SetCache("BITableList_" + dbName, list);
            }

            return list;
        }

        /// <summary>
        /// Loads the tables and the BI fields in two queries and attaches the fields to their
        /// tables in memory by TableId, so no query runs per table. Fields keep the order the field
        /// list returns; they are not sorted by OrderNum as in Get. The result is also cached. Sync
        /// calls this method directly so that it works from database state rather than from the
        /// cache.
        /// </summary>
        private static List<ES_BITableModel> GetListFromDb()
        {
            string dbName = ES_ApplicationBLL.GetDBName();

            List<ES_BITableModel> list = ES_BITableDAL.GetList(null, dbName);

            List<ES_BITableFieldModel> fldList = ES_BITableFieldBLL.GetList(null);

            foreach (var table in list)
            {
                table.FieldList = fldList.Where(o => o.TableId == table.TableId).ToList();
            }

            CacheHelper.SetCache("BITableList_" + dbName, list);

            return list;
        }

        /// <summary>
        /// Returns the tables that match the model's filter, without attaching FieldList. GetZNode
        /// passes null here to list tables for the tree.
        /// </summary>
        public static List<ES_BITableModel> GetListNoField(ES_BITableModel model)
        {
            return ES_BITableDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Filters a table list down to what the session user may analyse. An administrator keeps
        /// every table; anyone else keeps a table only when the per-table analysis ACL allows it.
        /// Input order is preserved. The admin check runs once and the ACL check runs once per
        /// table.
        /// </summary>
        public static List<ES_BITableModel> GetAnalysisTableList(List<ES_BITableModel> tableList, ES_SesLogModel user)
        {
            List<ES_BITableModel> list = new List<ES_BITableModel>();
            bool isAdmin = ES_DtDesignAclBLL.IsAdmin(user);
            foreach (ES_BITableModel table in tableList)
            {
                if (isAdmin || ES_DtDesignAclBLL.AclOfAnalysis(table.TableId, user))
                {
                    list.Add(table);
                }
            }
            return list;
        }

        /// <summary>
        /// 同数据源同步（目前是模拟EXCEL主键）
        /// </summary>
        private static string GetFromClause(List<ES_DataTableModel> dtList)
        {
            // Builds the FROM text for an object backed by several data tables. A single table
            // returns its bare, unbracketed name. Several tables are chained from the first one
            // with LEFT JOINs that compare the first table's row-id column with each joined
            // table's, so all tables hang off the first rather than off each other. A, B, C gives
            // [A] LEFT JOIN [B] ON A-to-B LEFT JOIN [C] ON A-to-C. An empty list gives an empty
            // string.
            string str = "";
            if (dtList.Count == 1)
            {
                str = dtList[0].DtName;
            }
            else
            {
                // The loop starts at 1 because table 0 is the left side of every join.
                for (int i = 1; i < dtList.Count; i++)
                {
                    string dt0 = SqlHelper.AddSquareBrackets(dtList[0].DtName, DBFactory.DBMSType);
                    string dti = SqlHelper.AddSquareBrackets(dtList[i].DtName, DBFactory.DBMSType);
                    if (string.IsNullOrWhiteSpace(str))
                    {
                        str = dt0 + " LEFT JOIN " + dti + " ON " + dt0 + ".ExcelServerRCID=" + dti + ".ExcelServerRCID";
                    }
                    else
                    {
                        str = str + " LEFT JOIN " + dti + " ON " + dt0 + ".ExcelServerRCID=" + dti + ".ExcelServerRCID";
                    }
                }
            }
            return str;
        }

        /// <summary>
        /// Builds the display label of a workflow task column by putting a type label, chosen from
        /// TType, in front of TName. TType 5 and any other unlisted value get the unknown label.
        /// The label is both the column alias in the task-detail view and the Rename of its BI
        /// field, and Sync finds existing task fields by that exact text. Changing a label
        /// therefore makes the next sync add a new field instead of updating the old one.
        /// </summary>
        private static string GetWTName(ES_WfTaskModel task)
        {
            switch (task.TType)
            {
                case 0:
                    return "普通任务_" + task.TName;
                case 1:
                    return "起始任务_" + task.TName;
                case 2:
                    return "转填任务_" + task.TName;
                case 3:
                    return "汇合点_" + task.TName;
                case 4:
                    return "接入点_" + task.TName;
                case 6:
                    return "终止点_" + task.TName;
                default:
                    return "未知_" + task.TName;
            }
        }

        /// <summary>
        /// Rebuilds BI tables and fields from design metadata for the current database, recording
        /// the given user as creator on every row it touches. It first deletes BI tables with
        /// BuiltIn above 0 whose data table or design object has vanished. Then, between SyncInit
        /// and SyncEnd, it adds or refreshes tables for every object of ObjType 1 or 2, every query
        /// view, every system table and every data-source table, and finally clears the cache.
        /// bitableList is extended in memory as tables are added, so later steps find those tables
        /// instead of creating duplicates.
        /// </summary>
        public static void Sync(ES_SesLogModel user)
        {
            // The list is read from the database, bypassing the cache, and limited to BuiltIn
            // above 0. User-built BuiltIn 0 tables therefore never reach the deletion or update
            // steps.
            List<ES_BITableModel> bitableList = GetListFromDb().Where(o => o.BuiltIn > 0).ToList();  //找出勤哲BI中的物理表
            IEnumerable<ES_BOModel> boList = ES_BoBLL.GetList(null).Where(o => o.ObjType == 1 || o.ObjType == 2);    //找出勤哲数据设计中的表和视图
            List<ES_DataTableModel> dtList = ES_DataTableBLL.GetList();

            // Set when any table is removed, so the list is reloaded once afterwards instead of
            // being patched.
            bool isDel = false;     //是否有删除
            foreach (ES_BITableModel table in bitableList)
            {
                // A table is stale when it points at a DtId with no data table, or at an ObjId
                // with no matching design object. Since && binds tighter than ||, each pair of
                // tests is evaluated on its own.
                if (table.DtId > 0 && dtList.FirstOrDefault(o => o.DtId == table.DtId) == null   //如动态表或sql表不存在
                    || table.ObjId > 0 && boList.FirstOrDefault(o => o.ObjId == table.ObjId) == null)       //或者是之前的同步过来的但数据设计中的表已被删除
                {
                    //BI表不存在，则删除BI表
                    Delete(table);

                    ES_BITableFieldBLL.DeleteByTableId(table.TableId);

                    isDel = true;
                }
            }
            if (isDel)
            {
                // Reloading drops the deleted tables, so the matching below can't pick them up.
                bitableList = GetListFromDb().Where(o => o.BuiltIn > 0).ToList();  //找出勤哲BI中的物理表
            }

            // SyncInit is called before the first field write and SyncEnd after the last, so they
            // bracket every field Add and Update in this method.
            ES_BITableFieldBLL.SyncInit();

            foreach (ES_BOModel bo in boList)
            {
                // Design objects and BI tables are paired by ObjId. No match means the object is
                // new to BI.
                ES_BITableModel biTable = bitableList.FirstOrDefault(o => o.ObjId == bo.ObjId);
                if (biTable == null)    //数据设计中的内容在BI中没有，新增
                {
                    // BuiltIn takes the object's type, 1 or 2, which also selects the tree icon in
                    // GetZNode.
                    ES_BITableModel model = new ES_BITableModel()
                    {
                        BuiltIn = bo.ObjType,
                        ClassId = bo.ClassId,
                        CreateUser = user.UserName,
                        CreateUserId = user.UserId,
                        ObjId = bo.ObjId,
                        TableName = bo.ObjName,
                    };
                    // viewSql collects one column list per data table, each followed by a comma.
                    // It is trimmed only when the FROM clause is added.
                    string viewSql = "SELECT ";

                    if (bo.ObjType == 1)
                    {
                        // An object of type 1 is backed by one or more data tables. With none,
                        // there is nothing to select, so the object is skipped and no BI row is
                        // created.
                        List<ES_DataTableModel> dtList1 = ES_DataTableBLL.GetList(bo.ObjId);
                        if (dtList1.Count == 0)
                        {
                            continue;
                        }

                        List<ES_DataFieldModel> fldList = new List<ES_DataFieldModel>();
                        int tableId = 0;

                        // Counts how often each field name has appeared across this object's data
                        // tables, so that later duplicates can be aliased.
                        Dictionary<string, int> sameFldName = new Dictionary<string, int>();

                        foreach (ES_DataTableModel dt in dtList1)
                        {
                            string fieldStr = ES_DataFieldBLL.GetFieldStr(dt);
                            tableId = 0;
                            // Each backing data table also gets its own BI table, BuiltIn 10 for
                            // tables and 11 for views. It is created once and found by DtId
                            // afterwards.
                            ES_BITableModel ft = bitableList.FirstOrDefault(o => o.DtId == dt.DtId);
                            if (ft == null)
                            {
                                ES_BITableModel tmp = new ES_BITableModel()
                                {
                                    BuiltIn = dt.IsView == 0 ? 10 : 11,     //分别表示动态表和动态视图
                                    ClassId = bo.ClassId,
                                    CreateUser = user.UserName,
                                    CreateUserId = user.UserId,
                                    DataView = "SELECT " + fieldStr + " FROM " + SqlHelper.AddSquareBrackets(dt.DtName, DBFactory.DBMSType),
                                    DtId = dt.DtId,
                                    ObjId = 0,
                                    TableName = dt.DtName,
                                };
                                // Add returns the new id, and it is written back before the table
                                // joins bitableList so that later DtId lookups find a usable
                                // TableId.
                                tmp.TableId = Add(tmp);
                                tableId = tmp.TableId;
                                bitableList.Add(tmp);
                            }
                            else
                            {
                                tableId = ft.TableId;
                            }

                            List<ES_DataFieldModel> curFldList = ES_DataFieldBLL.GetFieldList(dt);

                            for (int i = 0; i < curFldList.Count; i++)
                            {
                                // The first time a name appears it keeps an empty RealName. Each
                                // later appearance bumps the count and renames the field: a second
                                // Amount becomes Amount1 and a third Amount2. The column list is
                                // patched by replacing .[Amount], with .Amount AS [Amount1],. A
                                // comma is appended first so the last column matches too, and is
                                // trimmed off afterwards. This relies on the list text using the
                                // bracketed name followed by a comma.
                                if (sameFldName.ContainsKey(curFldList[i].FldName))
                                {
                                    sameFldName[curFldList[i].FldName]++;
                                    curFldList[i].RealName = curFldList[i].FldName + sameFldName[curFldList[i].FldName];
                                    fieldStr = (fieldStr + ",").Replace("." + SqlHelper.AddSquareBrackets(curFldList[i].FldName,DBFactory.DBMSType) + ",", "." + curFldList[i].FldName + " AS " + SqlHelper.AddSquareBrackets(curFldList[i].RealName, DBFactory.DBMSType) + ",").TrimEnd(',');
                                }
                                else
                                {
                                    sameFldName[curFldList[i].FldName] = 0;
                                    curFldList[i].RealName = "";
                                }
                                // Per-table field rows are written only when the per-table BI
                                // table was created just now. An existing per-table BI table keeps
                                // its fields in this branch.
                                if (ft == null)
                                {
                                    ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                    {
                                        FldId = curFldList[i].FldId,
                                        TableId = tableId,
                                        OrderNum = i + 1,
                                    });
                                }
                            }

                            // RealName carries the alias into the Rename of the composite table's
                            // fields below.
                            fldList.AddRange(curFldList);

                            viewSql = viewSql + fieldStr + ",";
                        }
                        string fromClause = GetFromClause(dtList1);
                        model.DataView = viewSql.TrimEnd(',') + " FROM " + fromClause;
                        //插入数据表
                        int newTableId = Add(model);
                        // The composite table lists every field of every backing table in order,
                        // numbered from 1. Rename holds the alias for duplicates and is empty
                        // otherwise.
                        for (int i = 0; i < fldList.Count; i++)
                        {
                            ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                            {
                                FldId = fldList[i].FldId,
                                TableId = newTableId,
                                OrderNum = i + 1,
                                Rename = fldList[i].RealName
                            });
                        }

                        //插入任务字段
                        List<ES_WfTaskModel> taskList = ES_WfTaskBLL.GetList(model.ObjId);
                        // When the object has workflow tasks, a second BI table with BuiltIn 3 is
                        // added. It has the same columns plus one computed column per task.
                        if (taskList != null && taskList.Count > 0)
                        {
                            // The same model object is renamed and added a second time. The name
                            // suffix comes from LangHelper with a default text.
                            model.TableName = model.TableName + "_" + LangHelper.GetString("R65577", "执行明细");
                            model.BuiltIn = 3;
                            // dt0 is the first backing table, the one every other table is LEFT
                            // JOINed to, so its row-id column identifies the record.
                            string dt0 = SqlHelper.AddSquareBrackets(dtList1.FirstOrDefault().DtName, DBFactory.DBMSType);
                            foreach (var task in taskList)
                            {
                                // viewSql still ends with the comma left by the field loop, so
                                // each CASE column can be appended directly. A column shows a
                                // check mark when ES_WorkItem holds at least one row for this
                                // record and task id, and an empty string otherwise.
                                viewSql = viewSql + "CASE (SELECT COUNT(1) FROM ES_WorkItem WHERE rcId = " + dt0 + ".ExcelServerRCID AND tId = " + task.TId + ") WHEN 0 THEN '' ELSE '√' END AS "
                                    + SqlHelper.AddSquareBrackets(GetWTName(task), DBFactory.DBMSType) + ",";
                            }
                            model.DataView = viewSql.TrimEnd(',') + " FROM " + fromClause;
                            // Add inserts a new row for the reused model, and its return value
                            // becomes the task table's id.
                            newTableId = Add(model);
                            // Data fields are copied here without Rename, unlike in the composite
                            // table.
                            for (int i = 0; i < fldList.Count; i++)
                            {
                                ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                {
                                    FldId = fldList[i].FldId,
                                    TableId = newTableId,
                                    OrderNum = i + 1,
                                });
                            }

                            // Task columns are numbered after the data fields; for example, 12
                            // data fields put the first task at 13.
                            int orderNum = fldList.Count + 1;
                            foreach (var task in taskList)
                            {

                                ES_BITableFieldModel newFld = new ES_BITableFieldModel();
                                // FldId 0 marks a computed field. CalFormula holds the full column
                                // expression and Rename holds the label that later syncs match on.
                                newFld.FldId = 0;
                                newFld.TableId = newTableId;
                                newFld.OrderNum = orderNum++;
                                newFld.CalFormula = "CASE (SELECT COUNT(1) FROM ES_WorkItem WHERE rcId = " + dt0 + ".ExcelServerRCID AND tId = " + task.TId + ") WHEN 0 THEN '' ELSE '√' END AS "
                                    + SqlHelper.AddSquareBrackets(GetWTName(task), DBFactory.DBMSType);
                                newFld.Rename = GetWTName(task);
                                ES_BITableFieldBLL.Add(newFld);
                            }

                        }
                    }
                    else if (bo.ObjType == 2)
                    {
                        // An object of type 2 is backed by one ES_FillStd record, keyed by ObjId.
                        ES_FillStdModel std = ES_FillStdBLL.Get(bo.ObjId);
                        if (std != null)
                        {
                            // If Expr contains "params", the view selects the record's fields from
                            // its data table. Otherwise Expr is parsed as XML, and a root element
                            // named spec, in any letter case, supplies DataView from its sql
                            // attribute. When neither applies, DataView stays null and Add stores
                            // an empty string.
                            if (std.Expr.Contains("params"))
                            {
                                string dtName = ES_DataTableBLL.GetList().FirstOrDefault(o => o.DtId == std.DtId).DtName;
                                model.DataView = viewSql + ES_DataFieldBLL.GetFieldStr(std.StdId, dtName) + " FROM " + SqlHelper.AddSquareBrackets(dtName, DBFactory.DBMSType);
                            }
                            else
                            {
                                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                                doc.LoadXml(std.Expr);
                                System.Xml.XmlElement root = doc.DocumentElement;
                                if (root.Name.ToLower() == "spec")
                                {
                                    model.DataView = root.GetAttribute("sql");
                                }
                            }

                            // DtId links the BI table to the record's data table, which the stale
                            // check tests on the next run.
                            model.DtId = std.DtId;
                        }
                        // The table is added even when no record was found; in that case it has no
                        // fields.
                        int newTableId = Add(model);
                        int orderNum = 1;
                        if (std != null)
                        foreach (var fld in ES_DataFieldBLL.GetFieldList(std.StdId))
                        {
                            ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                            {
                                FldId = fld.FldId,
                                TableId = newTableId,
                                OrderNum = orderNum++,
                            });
                        }
                    }
                }
                else
                {
                    //更新BITable
                    biTable.BuiltIn = bo.ObjType;
                    // An existing BI table takes the object's current type, class and name, and
                    // the syncing user overwrites the creator fields.
                    biTable.ClassId = bo.ClassId;
                    biTable.CreateUser = user.UserName;
                    biTable.CreateUserId = user.UserId;
                    biTable.TableName = bo.ObjName;
                    string viewSql = "SELECT ";

                    if (bo.ObjType == 1)
                    {
                        // The same skip rule applies as for new objects: with no backing data
                        // tables, nothing changes.
                        List<ES_DataTableModel> dtList1 = ES_DataTableBLL.GetList(bo.ObjId);
                        if (dtList1.Count == 0)
                        {
                            continue;
                        }

                        List<ES_DataFieldModel> tmpfldList = new List<ES_DataFieldModel>();

                        Dictionary<string, int> sameFldName = new Dictionary<string, int>();
                        foreach (ES_DataTableModel dt in dtList1)
                        {
                            int srcTableId = 0;
                            string fieldStr = ES_DataFieldBLL.GetFieldStr(dt);
                            ES_BITableModel ft = bitableList.FirstOrDefault(o => o.DtId == dt.DtId);
                            //动态表的内容在BI中没有，新增，并将字段数组初始化
                            if (ft == null)
                            {
                                ES_BITableModel tmp = new ES_BITableModel
                                {
                                    BuiltIn = dt.IsView == 0 ? 10 : 11,
                                    ClassId = bo.ClassId,
                                    CreateUser = user.UserName,
                                    CreateUserId = user.UserId,
                                    DataView = "SELECT " + fieldStr + " FROM " + SqlHelper.AddSquareBrackets(dt.DtName, DBFactory.DBMSType),
                                    DtId = dt.DtId,
                                    ObjId = 0,
                                    TableName = dt.DtName,
                                };
                                tmp.TableId = Add(tmp);
                                srcTableId = tmp.TableId;
                                bitableList.Add(tmp);
                            }
                            else
                            {
                                // An existing per-table BI table is rewritten from the data
                                // table's current definition, with ObjId reset to 0, and saved.
                                ft.BuiltIn = dt.IsView == 0 ? 10 : 11;
                                ft.ClassId = bo.ClassId;
                                ft.CreateUser = user.UserName;
                                ft.CreateUserId = user.UserId;
                                ft.DataView = "SELECT " + fieldStr + " FROM " + SqlHelper.AddSquareBrackets(dt.DtName, DBFactory.DBMSType);
                                ft.DtId = dt.DtId;
                                ft.ObjId = 0;
                                ft.TableName = dt.DtName;
                                Update(ft);
                            }


                            List<ES_DataFieldModel> curFldList = ES_DataFieldBLL.GetFieldList(dt);

                            for (int i = 0; i < curFldList.Count; i++)
                            {
                                // Duplicates are renamed exactly as in the insert branch, so the
                                // aliases stay the same across runs as long as the table and field
                                // order don't change.
                                if (sameFldName.ContainsKey(curFldList[i].FldName))
                                {
                                    sameFldName[curFldList[i].FldName]++;
                                    curFldList[i].RealName = curFldList[i].FldName + sameFldName[curFldList[i].FldName];
                                    fieldStr = (fieldStr + ",").Replace("." + SqlHelper.AddSquareBrackets(curFldList[i].FldName,DBFactory.DBMSType) + ",", "." + curFldList[i].FldName + " AS " + SqlHelper.AddSquareBrackets(curFldList[i].RealName, DBFactory.DBMSType) + ",").TrimEnd(',');
                                }
                                else
                                {
                                    sameFldName[curFldList[i].FldName] = 0;
                                    curFldList[i].RealName = "";
                                }
                                // srcTableId is non-zero only when the per-table BI table was
                                // created in this pass, and then every field is added. Otherwise,
                                // existing fields are matched by source FldId and renumbered, and
                                // unmatched ones are added.
                                if (srcTableId > 0)
                                {
                                    ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                    {
                                        FldId = curFldList[i].FldId,
                                        TableId = srcTableId,
                                        OrderNum = i + 1,
                                    });
                                }
                                else
                                {
                                    // Fields are matched through their DataField's FldId. A field
                                    // whose DataField is null never matches. Fields that no longer
                                    // exist in the data table are left in place by this loop.
                                    ES_BITableFieldModel oldFld = ft.FieldList.FirstOrDefault(o => o.DataField != null && o.DataField.FldId == curFldList[i].FldId);
                                    if (oldFld == null)
                                    {
                                        ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                        {
                                            FldId = curFldList[i].FldId,
                                            TableId = ft.TableId,
                                            OrderNum = i + 1,
                                        });
                                    }
                                    else
                                    {
                                        oldFld.OrderNum = i + 1;
                                        ES_BITableFieldBLL.Update(oldFld);
                                    }
                                }

                            }

                            tmpfldList.AddRange(curFldList);

                            viewSql = viewSql + fieldStr + ",";
                        }
                        string fromClause = GetFromClause(dtList1);
                        biTable.DataView = viewSql.TrimEnd(',') + " FROM " + fromClause;

                        //插入数据表
                        Update(biTable);

                        // Composite fields are matched by source FldId as well. Matched fields
                        // take their new position and alias, so a field that has just become a
                        // duplicate picks up its new Rename.
                        for (int i = 0; i < tmpfldList.Count; i++)
                        {
                            ES_BITableFieldModel oldFld = null;
                            oldFld = biTable.FieldList.FirstOrDefault(o => o.DataField != null && o.DataField.FldId == tmpfldList[i].FldId);

                            if (oldFld == null)
                            {
                                ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                {
                                    FldId = tmpfldList[i].FldId,
                                    TableId = biTable.TableId,
                                    OrderNum = i + 1,
                                    Rename = tmpfldList[i].RealName
                                });
                            }
                            else
                            {
                                oldFld.OrderNum = i + 1;
                                oldFld.Rename = tmpfldList[i].RealName;
                                ES_BITableFieldBLL.Update(oldFld);
                            }
                        }

                        List<ES_WfTaskModel> taskList = ES_WfTaskBLL.GetList(biTable.ObjId);
                        if (taskList != null && taskList.Count > 0)
                        {
                            string dt0 = SqlHelper.AddSquareBrackets(dtList1.FirstOrDefault().DtName, DBFactory.DBMSType);
                            foreach (var task in taskList)
                            {
                                // Task columns follow the same pattern as for new objects and are
                                // appended after the trailing comma.
                                viewSql = viewSql + "CASE (SELECT COUNT(1) FROM ES_WorkItem WHERE rcId = " + dt0 + ".ExcelServerRCID AND tId = " + task.TId + ") WHEN 0 THEN '' ELSE '√' END AS "
                                    + SqlHelper.AddSquareBrackets(GetWTName(task), DBFactory.DBMSType) + ",";
                            }

                            // The task-detail table is found by BuiltIn 3 and the object's ObjId,
                            // because both tables share that ObjId.
                            ES_BITableModel taskTable = bitableList.FirstOrDefault(o => o.BuiltIn == 3 && o.ObjId == biTable.ObjId);
                            if (taskTable == null)
                            {
                                // When there is no task table yet, biTable itself is renamed,
                                // retyped and added as a new row. The composite row was already
                                // saved above, so only the in-memory object changes.
                                biTable.DataView = viewSql.TrimEnd(',') + " FROM " + fromClause;
                                biTable.TableName = biTable.TableName + "_" + LangHelper.GetString("R65577", "执行明细");
                                biTable.BuiltIn = 3;
                                int newTableId1 = Add(biTable);
                                for (int i = 0; i < tmpfldList.Count; i++)
                                {
                                    ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                    {
                                        FldId = tmpfldList[i].FldId,
                                        TableId = newTableId1,
                                        OrderNum = i + 1,
                                    });
                                }

                                int orderNum = tmpfldList.Count + 1;

                                foreach (var task in taskList)
                                {

                                    ES_BITableFieldModel newFld = new ES_BITableFieldModel();
                                    newFld.FldId = 0;
                                    newFld.TableId = newTableId1;
                                    newFld.OrderNum = orderNum++;
                                    newFld.CalFormula = "CASE (SELECT COUNT(1) FROM ES_WorkItem WHERE rcId = " + dt0 + ".ExcelServerRCID AND tId = " + task.TId + ") WHEN 0 THEN '' ELSE '√' END AS "
                                        + SqlHelper.AddSquareBrackets(GetWTName(task), DBFactory.DBMSType);
                                    newFld.Rename = GetWTName(task);
                                    ES_BITableFieldBLL.Add(newFld);
                                }

                            }
                            else
                            {
                                // An existing task table gets the new view text. Its data fields
                                // are matched by FldId, and its task fields by FldId 0 together
                                // with the exact label.
                                taskTable.DataView = viewSql.TrimEnd(',') + " FROM " + fromClause;
                                Update(taskTable);

                                for (int i = 0; i < tmpfldList.Count; i++)
                                {
                                    ES_BITableFieldModel oldFld = null;
                                    oldFld = taskTable.FieldList.FirstOrDefault(o => o.DataField != null && o.DataField.FldId == tmpfldList[i].FldId);
                                    if (oldFld == null)
                                    {
                                        ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                        {
                                            FldId = tmpfldList[i].FldId,
                                            TableId = taskTable.TableId,
                                            OrderNum = i + 1,
                                        });
                                    }
                                    else
                                    {
                                        oldFld.OrderNum = i + 1;
                                        ES_BITableFieldBLL.Update(oldFld);
                                    }
                                }
                                int orderNum = tmpfldList.Count + 1;

                                foreach (var task in taskList)
                                {
                                    // The label is what ties each task to its field. Renumbering
                                    // keeps the task columns after the data fields.
                                    ES_BITableFieldModel oldFld = taskTable.FieldList.FirstOrDefault(o => o.FldId == 0 && o.Rename == GetWTName(task));
                                    if (oldFld == null)
                                    {
                                        ES_BITableFieldModel newFld = new ES_BITableFieldModel();
                                        newFld.FldId = 0;
                                        newFld.TableId = taskTable.TableId;
                                        newFld.OrderNum = orderNum++;
                                        newFld.CalFormula = "CASE (SELECT COUNT(1) FROM ES_WorkItem WHERE rcId = " + dt0 + ".ExcelServerRCID AND tId = " + task.TId + ") WHEN 0 THEN '' ELSE '√' END AS "
                                            + SqlHelper.AddSquareBrackets(GetWTName(task), DBFactory.DBMSType);
                                        newFld.Rename = GetWTName(task);
                                        ES_BITableFieldBLL.Add(newFld);
                                    }
                                    else
                                    {
                                        oldFld.OrderNum = orderNum++;
                                        oldFld.Rename = GetWTName(task);
                                        ES_BITableFieldBLL.Update(oldFld);
                                    }
                                }
                            }
                        }
                    }
                    else if (bo.ObjType == 2)
                    {
                        // The same source rules apply as for a new type-2 object. Without a
                        // record, the table is saved unchanged and its fields are left alone.
                        ES_FillStdModel std = ES_FillStdBLL.Get(bo.ObjId);
                        if (std != null)
                        {
                            if (std.Expr.Contains("params"))
                            {
                                string dtName = ES_DataTableBLL.GetList().FirstOrDefault(o => o.DtId == std.DtId).DtName;
                                biTable.DataView = viewSql + ES_DataFieldBLL.GetFieldStr(std.StdId, dtName) + " FROM " + SqlHelper.AddSquareBrackets(dtName, DBFactory.DBMSType);
                            }
                            else
                            {
                                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                                doc.LoadXml(std.Expr);
                                System.Xml.XmlElement root = doc.DocumentElement;
                                if (root.Name.ToLower() == "spec")
                                {
                                    biTable.DataView = root.GetAttribute("sql");
                                }
                            }

                            biTable.DtId = std.DtId;
                        }
                        Update(biTable);
                        int orderNum = 1;
                        if (std != null)
                        foreach (var fld in ES_DataFieldBLL.GetFieldList(std.StdId))
                        {
                            ES_BITableFieldModel oldFld = biTable.FieldList.FirstOrDefault(o => o.DataField != null && o.DataField.FldId == fld.FldId);
                            if (oldFld == null)
                            {
                                ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                {
                                    FldId = fld.FldId,
                                    TableId = biTable.TableId,
                                    OrderNum = orderNum++,
                                });
                            }
                            else
                            {
                                oldFld.OrderNum = orderNum++;
                                ES_BITableFieldBLL.Update(oldFld);
                            }
                        }

                    }
                }
            }


            // Registers query views: every view-table row with a non-blank SELECT, paired with its
            // data table among the rows marked IsView 1 with DsId 0.
            List<ES_ViewTableModel> viewList = ES_ViewTableBLL.GetList().Where(o => !string.IsNullOrWhiteSpace(o.SelectStmt)).ToList();
            if (viewList.Count > 0)
            {
                foreach (ES_DataTableModel dt in ES_DataTableBLL.GetList(new ES_DataTableModel() { IsView = 1, DsId = 0 }))
                {
                    ES_ViewTableModel view = viewList.FirstOrDefault(o => o.DtId == dt.DtId);
                    if (view != null)
                    {
                        // Only BuiltIn 11 rows count as a match here, so a BuiltIn 10 row with the
                        // same DtId doesn't stop the view from getting its own entry.
                        ES_BITableModel ft = bitableList.FirstOrDefault(o => o.DtId == dt.DtId && o.BuiltIn == 11);
                        if (ft == null)
                        {
                            string fieldStr = ES_DataFieldBLL.GetFieldStr(dt);
                            // ClassId is 1000000 plus the view's class id, which is the id
                            // GetZNode gives to that query category node, so the table is listed
                            // under it.
                            int tableId = Add(new ES_BITableModel
                            {
                                BuiltIn = 11,
                                ClassId = 1000000 + view.ClassId,
                                CreateUser = user.UserName,
                                CreateUserId = user.UserId,
                                DataView = "SELECT " + fieldStr + " FROM " + SqlHelper.AddSquareBrackets(dt.DtName, DBFactory.DBMSType),
                                DtId = dt.DtId,
                                ObjId = 0,
                                TableName = dt.DtName
                            });
                            List<ES_DataFieldModel> fldList = ES_DataFieldBLL.GetFieldList(dt);
                            int orderNum = 1;
                            foreach (ES_DataFieldModel fld in fldList)
                            {
                                ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                {
                                    FldId = fld.FldId,
                                    TableId = tableId,
                                    OrderNum = orderNum++,
                                });
                            }
                        }
                        else
                        {
                            string fieldStr = ES_DataFieldBLL.GetFieldStr(dt);
                            // Refreshing rewrites the class, creator, view text and name. Matched
                            // fields are then renumbered from 1 in data-table order, and new
                            // fields are added.
                            ft.ClassId = 1000000 + view.ClassId;
                            ft.CreateUser = user.UserName;
                            ft.CreateUserId = user.UserId;
                            ft.DataView = "SELECT " + fieldStr + " FROM " + SqlHelper.AddSquareBrackets(dt.DtName, DBFactory.DBMSType);
                            ft.DtId = dt.DtId;
                            ft.ObjId = 0;
                            ft.TableName = dt.DtName;
                            Update(ft);

                            List<ES_DataFieldModel> fldList = ES_DataFieldBLL.GetFieldList(dt);
                            int orderNum = 1;
                            foreach (ES_DataFieldModel fld in fldList)
                            {
                                ES_BITableFieldModel oldFld = ft.FieldList.FirstOrDefault(o => o.DataField != null && o.DataField.FldId == fld.FldId);
                                if (oldFld == null)
                                {
                                    ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                    {
                                        FldId = fld.FldId,
                                        TableId = ft.TableId,
                                        OrderNum = orderNum++,
                                    });
                                }
                                else
                                {
                                    oldFld.OrderNum = orderNum++;
                                    ES_BITableFieldBLL.Update(oldFld);
                                }
                            }

                        }
                    }
                }
            }

            //取出系统表
            List<ES_DataTableModel> sysList = ES_DataTableBLL.GetList(new ES_DataTableModel() { BuiltIn = 1, State = 1, DsId = -1 });
            // System data tables selected with BuiltIn 1, State 1 and DsId -1 become BuiltIn 11 BI
            // tables under ClassId 5000000, which is the system-table root node that GetZNode
            // creates.
            foreach (ES_DataTableModel sys in sysList)
            {
                ES_BITableModel ft = bitableList.FirstOrDefault(o => o.DtId == sys.DtId && o.BuiltIn == 11);
                if (ft == null)
                {
                    // System tables select from RealName as stored, unbracketed, using the
                    // real-name field list.
                    string fieldStr = ES_DataFieldBLL.GetFieldRealStr(sys);
                    int tableId = Add(new ES_BITableModel
                    {
                        BuiltIn = 11,
                        ClassId = 5000000,
                        CreateUser = user.UserName,
                        CreateUserId = user.UserId,
                        DataView = "SELECT " + fieldStr + " FROM " + sys.RealName + " ",
                        DtId = sys.DtId,
                        ObjId = 0,
                        TableName = sys.DtName
                    });
                    List<ES_DataFieldModel> fldList = ES_DataFieldBLL.GetFieldList(sys);
                    int orderNum = 1;
                    foreach (ES_DataFieldModel fld in fldList)
                    {
                        ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                        {
                            FldId = fld.FldId,
                            TableId = tableId,
                            OrderNum = orderNum++,
                        });
                    }
                }
                else
                {
                    string fieldStr = ES_DataFieldBLL.GetFieldRealStr(sys);
                    ft.ClassId = 5000000;
                    ft.CreateUser = user.UserName;
                    ft.CreateUserId = user.UserId;
                    ft.DataView = "SELECT " + fieldStr + " FROM " + sys.RealName + " ";
                    ft.DtId = sys.DtId;
                    ft.ObjId = 0;
                    ft.TableName = sys.DtName;
                    Update(ft);

                    List<ES_DataFieldModel> fldList = ES_DataFieldBLL.GetFieldList(sys);
                    int orderNum = 1;
                    foreach (ES_DataFieldModel fld in fldList)
                    {
                        ES_BITableFieldModel oldFld = ft.FieldList.FirstOrDefault(o => o.DataField != null && o.DataField.FldId == fld.FldId);
                        if (oldFld == null)
                        {
                            ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                            {
                                FldId = fld.FldId,
                                TableId = ft.TableId,
                                OrderNum = orderNum++,
                            });
                        }
                        else
                        {
                            oldFld.OrderNum = orderNum++;
                            ES_BITableFieldBLL.Update(oldFld);
                        }
                    }
                }
            }

            // Data-source tables are synced last, against the same in-memory list.
            SyncDsTable(bitableList, user);

            ES_BITableFieldBLL.SyncEnd();

            string dbName = ES_ApplicationBLL.GetDBName();
            // The cache is cleared once more at the end; every Add and Update inside has already
            // cleared it.
            CacheHelper.RemoveAllCache("BITableList_" + dbName);
        }


        /// <summary>
        /// 把数据源中的表同步到对应的表列表中。
        /// </summary>
        public static void SyncDsTable(List<ES_BITableModel> bitableList, ES_SesLogModel user)
        {
            // For every data source and each of its data tables, a FROM target is built that
            // reaches the source table through the host database's link syntax. A BI table is then
            // added or refreshed, with BuiltIn 10 for tables and 11 for views, under ClassId
            // 2000000 plus DsId, which is the data-source node id in GetZNode. Fields are numbered
            // from 1 in data-table order, and existing ones are matched by FldId. This method
            // doesn't extend bitableList, so the list should already hold the current BI rows.
            foreach (ES_DataSourceModel ds in ES_DataSourceBLL.GetList())
            {
                foreach (ES_DataTableModel dt in ES_DataTableBLL.GetList(new ES_DataTableModel() { DsId = ds.DsId }))
                {
                    string linkReadName;
                    // The host DBMS decides the syntax. A DM host uses GetLinkName_DM; every other
                    // host uses GetLinkName's bracketed or OPENQUERY form.
                    if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.SQLServer)
                    {
                        linkReadName = GetLinkName((CLDBCommon.DBMSTypes)ds.DbmsType, ds.LnkServerName, dt.RealName, dt.Schem, dt.Catalog);
                    }
                    else if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.DM)
                    {
                        linkReadName = GetLinkName_DM((CLDBCommon.DBMSTypes)ds.DbmsType, ds.LnkServerName, dt.RealName, dt.Schem, dt.Catalog);
                        // The DM form is a subquery, so it is parenthesised and aliased with the
                        // table's RealName, for example (select * from C.T@L) as [T].
                        linkReadName = "(" + linkReadName + ") as " + SqlHelper.AddSquareBrackets(dt.RealName, DBFactory.DBMSType);

                    }
                    else
                    {
                        linkReadName = GetLinkName((CLDBCommon.DBMSTypes)ds.DbmsType, ds.LnkServerName, dt.RealName, dt.Schem, dt.Catalog);
                    }
                    // The expected BuiltIn is derived from IsView. A table that switched between
                    // table and view therefore gets a new BI row instead of matching the old one.
                    ES_BITableModel ft = bitableList.FirstOrDefault(o => o.DtId == dt.DtId && o.BuiltIn == (dt.IsView == 0 ? 10 : 11));
                    if (ft == null)
                    {
                        //BITable中无数据，新增数据
                        string fieldStr = ES_DataFieldBLL.GetFieldStr(dt);
                        int tableId = Add(new ES_BITableModel
                        {
                            BuiltIn = dt.IsView == 0 ? 10 : 11,
                            ClassId = 2000000 + ds.DsId,
                            CreateUser = user.UserName,
                            CreateUserId = user.UserId,
                            DataView = "SELECT " + fieldStr + " FROM " + linkReadName + " ",
                            DtId = dt.DtId,
                            ObjId = 0,
                            TableName = dt.DtName
                        });
                        List<ES_DataFieldModel> fldList = ES_DataFieldBLL.GetFieldList(dt);
                        int orderNum = 1;
                        foreach (ES_DataFieldModel fld in fldList)
                        {
                            ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                            {
                                FldId = fld.FldId,
                                TableId = tableId,
                                OrderNum = orderNum++,
                            });
                        }
                    }
                    else
                    {
                        //BITable中有数据，更新状态
                        string fieldStr = ES_DataFieldBLL.GetFieldStr(dt);
                        ft.ClassId = 2000000 + ds.DsId;
                        ft.CreateUser = user.UserName;
                        ft.CreateUserId = user.UserId;
                        ft.DataView = "SELECT " + fieldStr + " FROM " + linkReadName + " ";
                        ft.DtId = dt.DtId;
                        ft.ObjId = 0;
                        ft.TableName = dt.DtName;
                        Update(ft);

                        List<ES_DataFieldModel> fldList = ES_DataFieldBLL.GetFieldList(dt);
                        int orderNum = 1;
                        foreach (ES_DataFieldModel fld in fldList)
                        {
                            ES_BITableFieldModel oldFld = ft.FieldList.FirstOrDefault(o => o.DataField != null && o.DataField.FldId == fld.FldId);
                            if (oldFld == null)
                            {
                                ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                                {
                                    FldId = fld.FldId,
                                    TableId = ft.TableId,
                                    OrderNum = orderNum++,
                                });
                            }
                            else
                            {
                                oldFld.OrderNum = orderNum++;
                                ES_BITableFieldBLL.Update(oldFld);
                            }
                        }

                    }
                }
            }

        }

        #endregion

        #region 树节点显示

        /// <summary>
        /// 树节点图标，键为表类型（BuiltIn）；100为文件夹，101为数据源，102为字段
        /// </summary>
        public static Dictionary<int, string> IconDict = new Dictionary<int, string>()
        {
            {0, "../Styles/Images/ztree/diy/p8.png" },
            {1, "../Styles/Images/ztree/diy/tmp.png" },
            {2, "../Styles/Images/ztree/diy/qry.png" },
            {3, "../Styles/Images/ztree/diy/workflow.png" },
            {10, "../Styles/Images/ztree/diy/table.png" },  //动态表
            {11, "../Styles/Images/ztree/diy/view.png" },  //动态视图
            {100, "../Styles/Images/ztree/diy/folder.png"},
            {101, "../Styles/Images/ztree/diy/db.png"},
            {102, "../Styles/Images/ztree/diy/fld.png"},
        };
        //1000000：查询分类

        public static string GetZNode(ES_SesLogModel user, List<ES_BITableLogicModel> logicTable = null)
        {
            // Builds the designer's table tree as one flat JSON array of nodes linked by id and
            // pid. Category nodes come first: template classes by ClassId and SuperId, the query
            // root 1000000, the system-table root 5000000, and one root per data source. Tables
            // the user may analyse then become checkable leaves under the category whose id equals
            // their ClassId. Every node is an anonymous object with the same property names, types
            // and order; otherwise it wouldn't fit the list's element type.
            var znodeList =
               ES_TmpClassBLL.GetList(null).Select(c => new
               {
                   id = c.ClassId,
                   pid = ConvertHelper.ToInt32(c.SuperId),
                   text = c.ClassName,
                   chk = false,
                   exp = false,
                   icon = IconDict[100],
                   objId = 0,
                   tableId = 0,
                   builtIn = 0,
                   title = c.ClassName
               })
               .ToList();
            znodeList.Add(new { id = 1000000, pid = 0, text = LangHelper.GetString("R65573", "查询"), chk = false, exp = false, icon = IconDict[11], objId = 0, tableId = 0, builtIn = 0, title = LangHelper.GetString("R65573", "查询") });

            //创建查询分类树
            foreach (ES_ViewClassModel c in ES_TmpClassBLL.GetClassList())
            {
                // Query classes sit at 1000000 plus their id, and pid is shifted by the same
                // amount. A top-level class with SuperId 0 therefore hangs under the query root
                // 1000000.
                znodeList.Add(new { id = 1000000 + c.Id, pid = 1000000 + c.SuperId, text = c.Name, chk = false, exp = false, icon = IconDict[100], objId = 0, tableId = 0, builtIn = 0, title = c.Name });
            }

            //创建系统表分类树（一级）
            znodeList.Add(new { id = 5000000, pid = 0, text = LangHelper.GetString("R65784", "系统数据表"), chk = false, exp = false, icon = IconDict[11], objId = 0, tableId = 0, builtIn = 0, title = LangHelper.GetString("R65784", "系统数据表") });

            //创建外部数据源树
            foreach (ES_DataSourceModel ds in ES_DataSourceBLL.GetList())
            {
                // Data-source roots: DsId 3 gives node 2000003, which is the ClassId that
                // SyncDsTable writes for that source's tables.
                znodeList.Add(new { id = 2000000 + ds.DsId, pid = 0, text = ds.DsName, chk = false, exp = false, icon = IconDict[101], objId = 0, tableId = 0, builtIn = 0, title = ds.DsName });
            }

            //计算出最大的id
            int maxId = znodeList.Max(o => o.id);

            //复制一份列表，表节点都加到znodeList1中，遍历时使用原列表
            var znodeList1 = znodeList.ToList();

            //BITable所在分类的ID应该从4000000起
            List<ES_BITableModel> allBITableList = GetAnalysisTableList(GetListNoField(null), user);
            // Table node ids run 4000001, 4000002 and so on, in the order the nodes are added.
            maxId = 4000000;

            // Tables with ClassId 0 sit at the root. An unknown BuiltIn falls back to the table
            // icon.
            foreach (ES_BITableModel table in allBITableList.Where(o => o.ClassId == 0))
            {
                maxId++;
                znodeList1.Add(new { id = maxId, pid = 0, text = table.TableName, chk = true, exp = false,
                    icon = IconDict.Keys.Contains(table.BuiltIn) ? IconDict[table.BuiltIn] : IconDict[10], objId = table.ObjId, tableId = table.TableId, builtIn = table.BuiltIn, title = table.TableName });
            }

            //把表节点挂到所在分类下
            foreach (var c in znodeList)
            {
                // Adding to the copy while enumerating znodeList avoids changing the collection
                // being enumerated, which would throw. Each table is attached under the category
                // whose id equals its ClassId.
                foreach (ES_BITableModel table in allBITableList.Where(o => o.ClassId == c.id))
                {
                    maxId++;
                    znodeList1.Add(new { id = maxId, pid = c.id, text = table.TableName, chk = true, exp = false,
                        icon = IconDict.Keys.Contains(table.BuiltIn) ? IconDict[table.BuiltIn] : IconDict[10], objId = table.ObjId, tableId = table.TableId, builtIn = table.BuiltIn, title = table.TableName });
                    // When logic relations are passed, a table that is the destination of one of
                    // them also gets a root-level node carrying the same id as its node under the
                    // category.
                    if (logicTable != null)
                    {
                        if (logicTable.FirstOrDefault(o => o.DesTableId == table.TableId) != null)
                        {
                            znodeList1.Add(new { id = maxId, pid = 0, text = table.TableName, chk = true, exp = false,
                                icon = IconDict.Keys.Contains(table.BuiltIn) ? IconDict[table.BuiltIn] : IconDict[10], objId = table.ObjId, tableId = table.TableId, builtIn = table.BuiltIn, title = table.TableName });
                        }
                    }

                }
            }

            return ConvertHelper.ToJson(znodeList1);
        }

        /// <summary>
        /// 该方法没有处理权限问题
        /// </summary>
        private static string GenZNode(List<int> tableIdList)
        {
            // Builds a flat JSON array of table nodes with their field nodes for the given table
            // ids. It uses the cached full list, so field lists are present. Table nodes get ids
            // from 3000001 upward, and their names pass through SafeSubString with length 20.
            // Field nodes point at their table through Pid, carry Attr as TableName.FieldName plus
            // the source data type, and appear in cached-list order.
            List<object> znodeList = new List<object>();

            List<ES_BITableModel> tables = GetList();

            int maxId = 3000000;
            int fieldId = 10000000;
            foreach (ES_BITableModel table in tables.Where(o => tableIdList.Contains(o.TableId)))
            {
                maxId++;
                fieldId++;
                znodeList.Add
                    (new
                    {
                        Id = maxId,
                        Pid = 0,
                        text = StringHelper.SafeSubString(table.TableName, 20, true),
                        Chk = false,
                        Exp = false,
                        Icon = IconDict.Keys.Contains(table.BuiltIn) ? IconDict[table.BuiltIn] : IconDict[10],
                        objId = table.ObjId,
                        tableId = table.TableId,

                        FldType = "",
                        Attr = ""
                    });
                //添加字段
                foreach (ES_BITableFieldModel fld in table.FieldList)
                {
                    // The field text is the Rename when one is set, otherwise the source field
                    // name.
                    string fldName = GetFldName(fld);
                    znodeList.Add
                        (new
                        {
                            Id = fieldId,
                            Pid = maxId,
                            text = fldName,
                            Chk = false,
                            Exp = false,
                            Icon = IconDict[102],
                            objId = table.ObjId,
                            tableId = table.TableId,

                            FldType = fld.DataField != null ? fld.DataField.DataType : "",
                            Attr = table.TableName + "." + fldName,
                        });
                }
            }

            return ConvertHelper.ToJson(znodeList);
        }

        /// <summary>
        /// Lists the tables placed as nodes in the given table's data set. When the table has no
        /// nodes, it lists the table itself. The result is the JSON built by GenZNode.
        /// </summary>
        public static string GetZNodeWithFldByTableId(int tableId)
        {
            List<ES_BITableReNodeModel> reNodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { TableId = tableId });
            List<int> tableIdList = new List<int>();
            if (reNodeList == null || reNodeList.Count>0)
            {
                tableIdList = reNodeList.Select(o => o.NodeTableId).ToList();
            }
            else
            {
                tableIdList.Add(tableId);
            }
            return GenZNode(tableIdList);
        }

        /// <summary>
        /// Uses the same node layout as GenZNode but filters fields. When the given table has
        /// BuiltIn above 0, every field of each node table is shown. Otherwise only node-table
        /// fields that one of this table's fields references through SrcTableFldId are shown. For
        /// example, a data set whose fields copy fields 31 and 32 of a node table shows only those
        /// two under it.
        /// </summary>
        public static string GetZNodeWithFldByTableId(int tableId, bool onlyRtnFld)
        {
            List<ES_BITableModel> tables = GetList();
            List<int> tableIdList = new List<int>();
            ES_BITableModel ft = tables.FirstOrDefault(o => o.TableId == tableId);
            bool isBi = ft != null && ft.BuiltIn > 0;
            List<ES_BITableReNodeModel> reNodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { TableId = tableId });
            if (reNodeList == null || reNodeList.Count > 0)
            {
                tableIdList = reNodeList.Select(o => o.NodeTableId).ToList();
            }
            else
            {
                tableIdList.Add(tableId);
            }

            List<object> znodeList = new List<object>();
            // These are the data set's own fields, used only to look up which source fields it
            // references.
            List<ES_BITableFieldModel> countrtList = ES_BITableFieldBLL.GetList(new ES_BITableFieldModel { TableId = tableId });

            int maxId = 3000000;
            int fieldId = 10000000;
            foreach (ES_BITableModel table in tables.Where(o => tableIdList.Contains(o.TableId)))
            {
                maxId++;
                fieldId++;
                znodeList.Add
                    (new
                    {
                        Id = maxId,
                        Pid = 0,
                        text = StringHelper.SafeSubString(table.TableName, 20, true),
                        Chk = false,
                        Exp = false,
                        Icon = IconDict.Keys.Contains(table.BuiltIn) ? IconDict[table.BuiltIn] : IconDict[10],
                        objId = table.ObjId,
                        tableId = table.TableId,

                        FldType = "",
                        Attr = ""
                    });
                //添加字段
                foreach (ES_BITableFieldModel fld in table.FieldList)
                {
                    if (isBi || countrtList.FirstOrDefault(o => o.SrcTableFldId == fld.TableFldId) != null)
                    {
                        string fldName = GetFldName(fld);
                        znodeList.Add
                        (new
                        {
                            Id = fieldId,
                            Pid = maxId,
                            text = fldName,
                            Chk = false,
                            Exp = false,
                            Icon = IconDict[102],
                            objId = table.ObjId,
                            tableId = table.TableId,

                            FldType = fld.DataField != null ? fld.DataField.DataType : "",
                            Attr = table.TableName + "." + fldName,
                        });
                    }
                }
            }

            return ConvertHelper.ToJson(znodeList);
        }

        public static string GetZNodeWithFldByGroupId(int groupId)
        {
            List<ES_BITableReNodeModel> reNodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { GroupId = groupId });
            List<int> tableIdList = new List<int>();
            if (reNodeList == null || reNodeList.Count > 0)
            {
                tableIdList = reNodeList.Select(o => o.NodeTableId).ToList();
            }

            return GenZNode(tableIdList);
        }

        #endregion

        /// <summary>
        /// Creates a new user-built data set (BuiltIn 0) that wraps an existing table. The copy
        /// keeps the source's DataView, class and ObjId, and is named after the source with a time
        /// suffix, returned through tableName. It gets one node pointing at the source table at a
        /// fixed canvas position. Each visible source field becomes a field of the copy that
        /// remembers its source field and node. Logic relations are copied with remapped source
        /// fields, and the new table id is returned.
        /// </summary>
        public static int CopyDataSet(int tableId, ES_SesLogModel user, ref string tableName)
        {
            ES_BITableModel srcTable = Get(new ES_BITableModel() { TableId = tableId });
            int dataSetTableId = 0;
            // For a source named Sales at 14:05:09 this gives Sales_020509, because hh is the
            // 12-hour clock hour.
            tableName = srcTable.TableName + "_" + DateTime.Now.ToString("hhmmss");
            int addTableId = Add(new ES_BITableModel()
            {
                BuiltIn = 0,
                ClassId = srcTable.ClassId,
                CreateUser = user.UserName,
                CreateUserId = user.UserId,
                DataView = srcTable.DataView,
                DtId = 0,
                ObjId = srcTable.ObjId,
                TableName = tableName,
            });
            // The node's id is stored as SrcReNodeId on every copied field, which links each field
            // to the node it comes from.
            dataSetTableId = ES_BITableReNodeBLL.Add(new ES_BITableReNodeModel()
            {
                GroupId = 0,
                NodeTableId = tableId,
                TableId = addTableId,
                Margin = "top:56px;left:46px;",
            });

            List<ES_BITableFieldModel> fldList = ES_BITableFieldBLL.GetList(new ES_BITableFieldModel() { TableId = srcTable.TableId });
            // Maps each source TableFldId to the id of its copy, so that logic fields can be
            // translated.
            Dictionary<int, int> newFldIdDict = new Dictionary<int, int>();

            // Only visible fields (OrderNum above 0) are copied, and they keep their order and
            // rename.
            foreach (ES_BITableFieldModel fld in fldList.Where(o => o.OrderNum > 0))
            {
                newFldIdDict[fld.TableFldId] = ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                {
                    FldId = fld.FldId,
                    TableId = addTableId,
                    OrderNum = fld.OrderNum,
                    SrcTableFldId = fld.TableFldId,
                    SrcReNodeId = dataSetTableId,
                    Rename = fld.Rename
                });
            }

            ES_BITableLogicModel condition = new ES_BITableLogicModel();
            condition.TableId = tableId;
            foreach (ES_BITableLogicModel logic in ES_BITableLogicBLL.GetList(condition))
            {
                // The copied logic points from the new table to the same destination table. Only
                // the source-side field ids are remapped; destination field ids stay as they were.
                int logicId = ES_BITableLogicBLL.Add(new ES_BITableLogicModel()
                {
                    TableId = addTableId,
                    SrcTableId = addTableId,
                    DesTableId = logic.DesTableId
                });

                ES_BITableLogicFldModel conditionFld = new ES_BITableLogicFldModel();
                conditionFld.LogicId = logic.LogicId;
                foreach (ES_BITableLogicFldModel logicFld in ES_BITableLogicFldBLL.GetList(conditionFld))
                {
                    // Each logic field's source must be among the fields copied above, since its
                    // id is translated through newFldIdDict.
                    ES_BITableLogicFldBLL.Add(new ES_BITableLogicFldModel()
                    {
                        LogicId = logicId,
                        SrcTableFldId = newFldIdDict[logicFld.SrcTableFldId],
                        DesTableFldId = logicFld.DesTableFldId
                    });
                }
            }

            return addTableId;
        }

        /// <summary>
        /// Copies the data-set definition of srcTable onto an existing table id: groups, nodes,
        /// relations with their join fields, the fields that come from a copied node, and logic
        /// relations. The group map is filled before the node map, because nodes refer to groups
        /// and relations refer to both; ids with no mapping become 0. The loaded model objects are
        /// edited in place and passed to Add, so afterwards they hold the new TableId.
        /// </summary>
        public static void CopyAs(ES_BITableModel srcTable, int addTableId)
        {

            //复制数据集定义
            List<ES_BITableReNodeModel> reNodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel() { TableId = srcTable.TableId });
            List<ES_BITableReGroupModel> reGroupList = ES_BITableReGroupBLL.GetList(new ES_BITableReGroupModel() { TableId = srcTable.TableId });
            List<ES_BITableRelationModel> reReList = ES_BITableRelationBLL.GetList(new ES_BITableRelationModel() { TableId = srcTable.TableId });

            //旧分组ID和新分组ID的对应关系
            Dictionary<int, int> gIdDic = new Dictionary<int, int>();
            foreach (ES_BITableReGroupModel group in reGroupList)
            {
                group.TableId = addTableId;
                // Add's return value is the group's new id.
                gIdDic[group.GroupId] = ES_BITableReGroupBLL.Add(group);
            }
            //旧节点ID和新节点ID的对应关系
            Dictionary<int, int> nIdDic = new Dictionary<int, int>();
            foreach (ES_BITableReNodeModel node in reNodeList)
            {
                node.TableId = addTableId;
                // GroupId 0 means the node belongs to no group, and it stays 0.
                if (node.GroupId > 0)
                {
                    node.GroupId = gIdDic.ContainsKey(node.GroupId) ? gIdDic[node.GroupId] : 0;
                }
                nIdDic[node.NodeId] = ES_BITableReNodeBLL.Add(node);
            }

            foreach (ES_BITableRelationModel group in reReList)
            {
                // Each side of a relation refers to either a group or a node. A positive group id
                // is remapped through the group map; otherwise the node id goes through the node
                // map.
                if (group.LGroupId > 0)
                {
                    group.LGroupId = gIdDic.ContainsKey(group.LGroupId) ? gIdDic[group.LGroupId] : 0;
                }
                else
                {
                    group.LNodeId = nIdDic.ContainsKey(group.LNodeId) ? nIdDic[group.LNodeId] : 0;
                }

                if (group.RGroupId > 0)
                {
                    group.RGroupId = gIdDic.ContainsKey(group.RGroupId) ? gIdDic[group.RGroupId] : 0;
                }
                else
                {
                    group.RNodeId = nIdDic.ContainsKey(group.RNodeId) ? nIdDic[group.RNodeId] : 0;
                }
                group.TableId = addTableId;
                int addReId = ES_BITableRelationBLL.Add(group);
                // Join-field rows come with the loaded relation in ReFldList and are attached to
                // the new relation id.
                foreach (ES_BITableReFldModel reFld in group.ReFldList)
                {
                    reFld.ReId = addReId;
                    ES_BITableReFldBLL.Add(reFld);
                }
            }


            List<ES_BITableFieldModel> fldList = ES_BITableFieldBLL.GetList(new ES_BITableFieldModel() { TableId = srcTable.TableId });
            Dictionary<int, int> newFldIdDict = new Dictionary<int, int>();
            foreach (ES_BITableFieldModel fld in fldList)
            {
                // A field is copied only when its SrcReNodeId belongs to a copied node.
                // SrcTableFldId is kept, so it still points at the node table's field, and the
                // copied node keeps the same NodeTableId.
                if (nIdDic.ContainsKey(fld.SrcReNodeId))
                {
                    newFldIdDict[fld.TableFldId] = ES_BITableFieldBLL.Add(new ES_BITableFieldModel()
                    {
                        FldId = fld.FldId,
                        TableId = addTableId,
                        OrderNum = fld.OrderNum,
                        SrcTableFldId = fld.SrcTableFldId,
                        Rename = fld.Rename,
                        SrcReNodeId = nIdDic[fld.SrcReNodeId]
                    });

                }

            }

            ES_BITableLogicModel condition = new ES_BITableLogicModel();
            condition.TableId = srcTable.TableId;

            // Logic copying works as in CopyDataSet, with the same requirement that each logic
            // source field was copied.
            foreach (ES_BITableLogicModel logic in ES_BITableLogicBLL.GetList(condition))
            {
                int logicId = ES_BITableLogicBLL.Add(new ES_BITableLogicModel()
                {
                    TableId = addTableId,
                    SrcTableId = addTableId,
                    DesTableId = logic.DesTableId
                });

                ES_BITableLogicFldModel conditionFld = new ES_BITableLogicFldModel();
                conditionFld.LogicId = logic.LogicId;
                foreach (ES_BITableLogicFldModel logicFld in ES_BITableLogicFldBLL.GetList(conditionFld))
                {
                    ES_BITableLogicFldBLL.Add(new ES_BITableLogicFldModel()
                    {
                        LogicId = logicId,
                        SrcTableFldId = newFldIdDict[logicFld.SrcTableFldId],
                        DesTableFldId = logicFld.DesTableFldId
                    });
                }
            }
        }

        /// <summary>
        /// Returns the name a field is shown under: its Rename when not blank, otherwise the source
        /// DataField's FldName, otherwise the blank Rename as it was. A null field gives an empty
        /// string. With addSquareBrackets, the result is bracketed for the active DBMS.
        /// </summary>
        public static string GetFldName(ES_BITableFieldModel fld, bool addSquareBrackets = false)
        {
            if (fld == null)
            {
                return "";
            }
            string fldName = fld.Rename;
            if (string.IsNullOrWhiteSpace(fldName))
            {
                fldName = fld.DataField != null ? fld.DataField.FldName : fldName;
            }
            if (addSquareBrackets)
            {
                fldName = SqlHelper.AddSquareBrackets(fldName,DBFactory.DBMSType);
            }
            return fldName;
        }

        /// <summary>
        /// Performs a reverse lookup over a map from a head field id to the right-side field ids
        /// stored as text, each id enclosed in commas, such as {5: ",12,,17,"}. It returns the
        /// first key whose text contains ",id,", so findKey(map, 17) gives 5. No match gives 0.
        /// </summary>
        private static int findKey(Dictionary<int, string> dict, int nodeId)
        {
            foreach (int key in dict.Keys)
            {
                if (dict[key].Contains("," + nodeId.ToString() + ","))
                {
                    return key;
                }
            }
            return 0;
        }

        #region 生成表的SQL语句

        /// <summary>
        /// Returns the fields a node table contributes to generated SQL. For user-built tables
        /// (BuiltIn 0), only fields with OrderNum above 0 are returned; for every other table, the
        /// full FieldList as it is.
        /// </summary>
        public static List<ES_BITableFieldModel> GetFinalFldList(ES_BITableModel table)
        {
            List<ES_BITableFieldModel> fldList = table.FieldList;
            if (table.BuiltIn == 0)
            {
                fldList = fldList.Where(o => o.OrderNum > 0).ToList();
            }
            return fldList;
        }

        /// <summary>
        /// A non-zero hasSumMode is returned unchanged. Zero becomes 1 when the text contains AVG(,
        /// SUM(, COUNT(, MAX( or MIN(. The check is case-sensitive, so GenSQLTxt passes upper-cased
        /// text, and a rule such as sum(Amount) &gt; 100 still turns on grouping.
        /// </summary>
        public static int CondHasSumMode(string where, int hasSumMode)
        {
            if (hasSumMode == 0)
            {
                if (where.Contains("AVG(") || where.Contains("SUM(") || where.Contains("COUNT(") || where.Contains("MAX(") || where.Contains("MIN("))
                {
                    hasSumMode = 1;
                }
            }
            return hasSumMode;
        }

        /// <summary>
        /// Generates the SELECT text for a designed data set, saves it as DataView and returns it.
        /// Nodes, groups and relations are read in id order. Relations inside groups build one SQL
        /// per group. The remaining relations then join or UNION groups and nodes, and unrelated
        /// nodes and groups are CROSS JOINed in. The result becomes derived table t and is
        /// projected through the visible fields with aggregates, GROUP BY, filter and ORDER BY. The
        /// text is executed once through GetTable and saved only when no error comes back.
        /// </summary>
        public static string GenSQLTxt(ES_BITableModel biTable, ES_SesLogModel session, ref string errMsg)
        {
            // Reloading by id gives fresh fields sorted by OrderNum. The caller's model is
            // replaced, so only its TableId matters.
            biTable = Get(new ES_BITableModel() { TableId = biTable.TableId });

            var fldList = biTable.FieldList.Where(o => o.OrderNum > 0).OrderBy(o => o.OrderNum);
            // Node ids also form aliases: each node is read as TableName plus NodeId. The same
            // table used twice, as nodes 7 and 9 of Sales, becomes Sales7 and Sales9.
            var nodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel() { TableId = biTable.TableId }).OrderBy(o => o.NodeId);
            var reGroupList = ES_BITableReGroupBLL.GetList(new ES_BITableReGroupModel() { TableId = biTable.TableId }).OrderBy(o => o.GroupId);
            var reList = ES_BITableRelationBLL.GetList(new ES_BITableRelationModel() { TableId = biTable.TableId }).OrderBy(o => o.ReId);

            // With no visible fields or no nodes there is nothing to select, so DataView is
            // cleared and saved and an empty string is returned.
            if (biTable.FieldList == null || biTable.FieldList.Count == 0 || fldList.Count() == 0 || nodeList == null || nodeList.Count() == 0)
            {
                biTable.DataView = "";
                Update(biTable);
                return "";
            }

            //最终的字段描述
            string bifldStr = "";
            //group by 字段
            string biGrpBy = "";
            //final------------------------------------final
            string finalSql = "";
            //union语句
            string union = "";
            #region hav
            string having = "";

            // The table-level rule becomes a filter on the outer query, which selects from alias
            // t, so table qualifiers are stripped in both bracketed and plain form: Sales.Amount >
            // 0 becomes Amount > 0. It is stored behind a lower-case " where " so it can be turned
            // into a HAVING clause later.
            if (!string.IsNullOrWhiteSpace(biTable.RuleSpec))
            {
                having = " where " + biTable.RuleSpec;
                foreach (ES_BITableReNodeModel node in nodeList)
                {
                    having = having.Replace(SqlHelper.AddSquareBrackets(node.NodeTable.TableName,DBFactory.DBMSType) + ".", "");
                    having = having.Replace(node.NodeTable.TableName + ".", "");
                }
            }
            #endregion
            //node-------------------------------------node
            List<ES_BITableReNodeModel> nodeNoGroupList = new List<ES_BITableReNodeModel>();    //保存不被关系引用的节点
            // Nodes that no relation touches are collected here. They are CROSS JOINed in later,
            // either into their group's SQL or, for GroupId 0, into the final FROM.
            foreach (ES_BITableReNodeModel node in nodeList)
            {
                if (reList.FirstOrDefault(o => o.LNodeId == node.NodeId || o.RNodeId == node.NodeId) == null)
                {
                    nodeNoGroupList.Add(node);
                }
            }
            //group------------------------------------group
            List<ES_BITableReGroupModel> groupNoRelationList = new List<ES_BITableReGroupModel>();
            // Groups that no relation refers to are likewise CROSS JOINed into the final FROM, as
            // g plus GroupId.
            foreach (ES_BITableReGroupModel group in reGroupList)
            {
                if (reList.FirstOrDefault(o => o.LGroupId == group.GroupId || o.RGroupId == group.GroupId) == null)
                {
                    groupNoRelationList.Add(group);

                }
            }
            //relation----------------------------------relation
            List<ES_BITableRelationModel> temp = new List<ES_BITableRelationModel>();
            // str and from hold the select list and the FROM text under construction. Both are
            // reused, first per group and then for the top-level query.
            string str = "";
            string from = "";
            //记录当前分组的字段语句
            Dictionary<int, string> groupSql = new Dictionary<int, string>();
            // list records the aliases already placed in from, so a relation can tell whether to
            // start the FROM, CROSS JOIN a new pair, or extend an existing join.
            List<string> list = new List<string>();
            Dictionary<int, string> reFldSql = new Dictionary<int, string>();
            // This flag reflects the type of the most recently processed relation and decides how
            // a group's SQL is completed. It is not reset per group.
            bool noUnion = true;
            // The node whose fields form the column list of a UNION. Within a group it is the left
            // node of the first relation handled, and it is cleared at the start of each group.
            ES_BITableReNodeModel unionGroupSrcNode = null;
            //摘出来的节点被关系引用之后，字段有可能重复,用此变量记录重复次数 

            Dictionary<string, int> sameFldName = new Dictionary<string, int>();

            #region 遍历分组
            // Each group's SQL is stored in groupSql under its GroupId, and is later used under
            // the alias g plus GroupId.
            foreach (ES_BITableReGroupModel group in reGroupList)
            {
                str = "";
                from = "";
                string hStr = "";
                string rStr = "";
                list.Clear();
                reFldSql.Clear();
                unionGroupSrcNode = null;

                #region 把当前组中节点字段组成sql
                foreach (ES_BITableReNodeModel node in nodeList.Where(o => o.GroupId == group.GroupId))
                {

                    // temp marks relations already turned into SQL. A relation between two nodes
                    // of a group is therefore emitted once, and the second pass skips it.
                    foreach (ES_BITableRelationModel relation in reList.Where(o => o.LNodeId == node.NodeId || o.RNodeId == node.NodeId))
                    {
                        if (!temp.Contains(relation))
                        {
                            temp.Add(relation);

                            ES_BITableReNodeModel lNode = nodeList.FirstOrDefault(o => o.NodeId == relation.LNodeId);
                            if (unionGroupSrcNode == null)
                            {
                                unionGroupSrcNode = lNode;
                            }

                            ES_BITableReNodeModel rNode = nodeList.FirstOrDefault(o => o.NodeId == relation.RNodeId);
                            // ReType 10 is a UNION. The head node's fields become the columns. For
                            // each column, the right node supplies the field its join-field list
                            // maps to it, aliased to the head name, or null. For example, head
                            // fields Id, Name and Amount with only Id and Amount mapped give
                            // SELECT [Orders7].[Id],[Orders7].[Name],[Orders7].[Amount] ... UNION
                            // SELECT [Code] AS [Id], null, [Total] AS [Amount] ...
                            if (relation.ReType == 10)
                            {
                                noUnion = false;
                                var headTable = unionGroupSrcNode.NodeTable;
                                foreach (ES_BITableFieldModel headFld in GetFinalFldList(headTable))
                                {
                                    string fldName = GetFldName(headFld);
                                    bool hasReFld = false;
                                    // A head name already seen in this query is aliased with _n,
                                    // where n counts the repeats, so a second Amount becomes
                                    // Amount_1.
                                    if (sameFldName.ContainsKey(fldName))
                                    {
                                        sameFldName[fldName]++;
                                        hStr = hStr + SqlHelper.AddSquareBrackets(unionGroupSrcNode.NodeTable.TableName + unionGroupSrcNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(fldName + "_" + sameFldName[fldName], DBFactory.DBMSType) + ",";
                                    }
                                    else
                                    {
                                        sameFldName[fldName] = 0;
                                        hStr = hStr + SqlHelper.AddSquareBrackets(unionGroupSrcNode.NodeTable.TableName + unionGroupSrcNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                                    }
                                    foreach (ES_BITableReFldModel reFld in relation.ReFldList)
                                    {
                                        // A left field also matches through findKey when an
                                        // earlier union mapped it. In a chain A-B then B-C, C's
                                        // field therefore lines up with A's column.
                                        int key = findKey(reFldSql, reFld.LTableFldId);
                                        if (headFld.TableFldId == reFld.LTableFldId || headFld.TableFldId == key)
                                        {
                                            string tmpId = GetFldName(ES_BITableFieldBLL.GetList(new ES_BITableFieldModel { TableFldId = reFld.RTableFldId }).FirstOrDefault());
                                            rStr = rStr + SqlHelper.AddSquareBrackets(tmpId, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + " ,";

                                            hasReFld = true;
                                            if (reFldSql.ContainsKey(headFld.TableFldId))
                                            {
                                                reFldSql[headFld.TableFldId] = reFldSql[headFld.TableFldId] + "," + reFld.RTableFldId.ToString() + ",";
                                            }
                                            else
                                            {
                                                reFldSql.Add(headFld.TableFldId, "," + reFld.RTableFldId.ToString() + ",");
                                            }
                                        }
                                    }
                                    if (!hasReFld)
                                    {
                                        rStr += " null,";
                                    }
                                }

                                // Later unions in the same group are appended to the group's SQL.
                                // The first one writes both the head SELECT and the right SELECT.
                                if (groupSql.ContainsKey(group.GroupId))
                                {
                                    groupSql[group.GroupId] = groupSql[group.GroupId] + " UNION SELECT " + rStr.TrimEnd(',') + " FROM (" + rNode.NodeTable.DataView + ") AS " + rNode.NodeTable.TableName + rNode.NodeId.ToString();
                                }
                                else
                                {
                                    groupSql[group.GroupId] = "SELECT " + hStr.TrimEnd(',') + " FROM (" + lNode.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(lNode.NodeTable.TableName + lNode.NodeId.ToString(), DBFactory.DBMSType) + " UNION SELECT " + rStr.TrimEnd(',') + " FROM (" + rNode.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(rNode.NodeTable.TableName + rNode.NodeId.ToString(), DBFactory.DBMSType);
                                }

                            }
                            else
                            {
                                // Any other type is a join. All final fields of both nodes are
                                // selected, with duplicate names aliased through sameFldName, and
                                // the ON clause ANDs one equality per join-field pair.
                                noUnion = true;
                                string onStr = "";
                                foreach (ES_BITableFieldModel lfld in GetFinalFldList(lNode.NodeTable))
                                {
                                    string lFldName = GetFldName(lfld);
                                    if (sameFldName.ContainsKey(lFldName))
                                    {
                                        sameFldName[lFldName]++;
                                        str = str + SqlHelper.AddSquareBrackets(lNode.NodeTable.TableName + lNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(lFldName, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(lFldName + "_" + sameFldName[lFldName], DBFactory.DBMSType) + ",";
                                    }
                                    else
                                    {
                                        sameFldName[lFldName] = 0;
                                        str = str + SqlHelper.AddSquareBrackets(lNode.NodeTable.TableName + lNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(lFldName, DBFactory.DBMSType) + ",";
                                    }
                                }

                                foreach (ES_BITableFieldModel rfld in GetFinalFldList(rNode.NodeTable))
                                {
                                    string rFldName = GetFldName(rfld);
                                    if (sameFldName.ContainsKey(rFldName))
                                    {
                                        sameFldName[rFldName]++;
                                        str = str + SqlHelper.AddSquareBrackets(rNode.NodeTable.TableName + rNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(rFldName, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(rFldName + "_" + sameFldName[rFldName], DBFactory.DBMSType) + ",";
                                    }
                                    else
                                    {
                                        sameFldName[rFldName] = 0;
                                        str = str + SqlHelper.AddSquareBrackets(rNode.NodeTable.TableName + rNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(rFldName, DBFactory.DBMSType) + ",";
                                    }
                                }

                                foreach (ES_BITableReFldModel reFld in relation.ReFldList)
                                {
                                    string lFld = GetFldName(lNode.NodeTable.FieldList.FirstOrDefault(o => o.TableFldId == reFld.LTableFldId));
                                    string rFld = GetFldName(rNode.NodeTable.FieldList.FirstOrDefault(o => o.TableFldId == reFld.RTableFldId));
                                    string left = SqlHelper.AddSquareBrackets(lNode.NodeTable.TableName + lNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(lFld, DBFactory.DBMSType);
                                    string right = SqlHelper.AddSquareBrackets(rNode.NodeTable.TableName + rNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(rFld, DBFactory.DBMSType);

                                    if (onStr == "")
                                    {
                                        onStr = left + "=" + right;
                                    }
                                    else
                                    {
                                        onStr = onStr + "  AND  " + left + "=" + right;
                                    }
                                }
                                onStr = " ON " + onStr;

                                // The first join starts the FROM. A pair with neither alias
                                // present yet is CROSS JOINed as a new block. Otherwise only the
                                // missing side is attached, using the relation's join keyword and
                                // ON clause.
                                if (from == "")
                                {
                                    list.Add(lNode.NodeTable.TableName + lNode.NodeId.ToString());
                                    list.Add(rNode.NodeTable.TableName + rNode.NodeId.ToString());
                                    // Relation types must be keys of ReTypeDict, which supplies
                                    // the join keyword with spaces on both sides.
                                    from = from + "(" + lNode.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(lNode.NodeTable.TableName + lNode.NodeId.ToString(), DBFactory.DBMSType) + ReTypeDict[(int)relation.ReType] + "(" + rNode.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(rNode.NodeTable.TableName + rNode.NodeId.ToString(), DBFactory.DBMSType) + onStr;
                                }
                                else
                                {
                                    if (!list.Contains(lNode.NodeTable.TableName + lNode.NodeId.ToString()) && !list.Contains(rNode.NodeTable.TableName + rNode.NodeId.ToString()))
                                    {
                                        list.Add(lNode.NodeTable.TableName + lNode.NodeId.ToString());
                                        list.Add(rNode.NodeTable.TableName + rNode.NodeId.ToString());
                                        from = from + " CROSS JOIN (" + lNode.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(lNode.NodeTable.TableName + lNode.NodeId.ToString(), DBFactory.DBMSType) + ReTypeDict[(int)relation.ReType] + "(" + rNode.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(rNode.NodeTable.TableName + rNode.NodeId.ToString(), DBFactory.DBMSType) + onStr;
                                    }
                                    else
                                    {
                                        if (!list.Contains(lNode.NodeTable.TableName + lNode.NodeId.ToString()))
                                        {
                                            list.Add(lNode.NodeTable.TableName + lNode.NodeId.ToString());
                                            from = from + ReTypeDict[(int)relation.ReType] + "(" + lNode.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(lNode.NodeTable.TableName + lNode.NodeId.ToString(), DBFactory.DBMSType) + onStr;
                                        }
                                        if (!list.Contains(rNode.NodeTable.TableName + rNode.NodeId.ToString()))
                                        {
                                            list.Add(rNode.NodeTable.TableName + rNode.NodeId.ToString());
                                            from = from + ReTypeDict[(int)relation.ReType] + "(" + rNode.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(rNode.NodeTable.TableName + rNode.NodeId.ToString(), DBFactory.DBMSType) + onStr;
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
                #endregion


                // The group's rule is rewritten from table names to node aliases, so Sales.Amount
                // > 0 becomes Sales7.Amount > 0 for node 7.
                string where = string.IsNullOrWhiteSpace(group.RuleSpec) ? "" : " WHERE " + group.RuleSpec;
                foreach (ES_BITableReNodeModel sNode in nodeList)
                {
                    where = where.Replace(sNode.NodeTable.TableName + ".", sNode.NodeTable.TableName + sNode.NodeId.ToString() + ".");
                }

                // On the join path, or when there is no relation, the group's unrelated nodes are
                // CROSS JOINed with their columns. The group's SQL is then a plain SELECT over the
                // FROM text with the group rule applied.
                if (noUnion)
                {
                    foreach (ES_BITableReNodeModel node in nodeNoGroupList.Where(o => o.GroupId == group.GroupId))
                    {
                        foreach (ES_BITableFieldModel headFld in GetFinalFldList(node.NodeTable))
                        {
                            string fldName = GetFldName(headFld);
                            if (sameFldName.ContainsKey(fldName))
                            {
                                sameFldName[fldName]++;
                                str = str + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(fldName + "_" + sameFldName[fldName], DBFactory.DBMSType) + ",";
                            }
                            else
                            {
                                sameFldName[fldName] = 0;
                                str = str + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            }
                        }

                        if (string.IsNullOrWhiteSpace(from))
                        {
                            from = " (" + node.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "  ";
                        }
                        else
                        {
                            from = from + " CROSS JOIN (" + node.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "  ";
                        }

                    }
                    groupSql[group.GroupId] = "SELECT " + str.TrimEnd(',') + " FROM " + from + where;
                }
                else
                {
                    //走这条路时，from是用联机字符串拼的，以from为空判断重新组from串
                    foreach (ES_BITableReNodeModel node in nodeNoGroupList.Where(o => o.GroupId == group.GroupId))
                    {

                        // On the union path, unrelated nodes are CROSS JOINed onto the union text
                        // already stored for the group, not onto from.
                        if (!groupSql.ContainsKey(group.GroupId) || string.IsNullOrWhiteSpace(groupSql[group.GroupId]))
                        {
                            groupSql[group.GroupId] = " (" + node.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "  ";
                        }
                        else
                        {
                            groupSql[group.GroupId] = groupSql[group.GroupId] + " CROSS JOIN (" + node.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "  ";
                        }
                    }
                    // When no join list was built, the stored union text is wrapped as a derived
                    // table so that the group rule can apply. Text that already starts with
                    // (SELECT is used as it is; anything else gets parentheses and the alias tmp.
                    if (string.IsNullOrWhiteSpace(str) || string.IsNullOrWhiteSpace(from))
                    {
                        if (groupSql.ContainsKey(group.GroupId))
                        {
                            if (groupSql[group.GroupId].Trim().StartsWith("(SELECT "))
                            {
                                groupSql[group.GroupId] = "SELECT * FROM " + groupSql[group.GroupId] + where;
                            }
                            else
                            {
                                groupSql[group.GroupId] = "SELECT * FROM (" + groupSql[group.GroupId] + ") AS tmp " + where;
                            }
                        }
                        else
                        {
                            groupSql[group.GroupId] = "SELECT " + str.TrimEnd(',') + " FROM " + from + where;
                        }
                    }
                    else
                    {
                        groupSql[group.GroupId] = "SELECT " + str.TrimEnd(',') + " FROM " + from + where;
                    }
                }
            }
            #endregion

            #region 处理没有关系引用的group
            // Second pass: relations not consumed above, meaning those that touch a group as a
            // whole or nodes outside every group, are turned into the top-level FROM. temp and
            // sameFldName are reused, so aliases stay unique across the whole query.
            str = "";
            from = "";
            list.Clear();
            unionGroupSrcNode = null;
            reFldSql.Clear();
            foreach (ES_BITableRelationModel relation in reList)
            {
                if (!temp.Contains(relation))
                {
                    temp.Add(relation);

                    string lSql = "";
                    string lNode = "";

                    // A group side reads the group's SQL under alias g plus GroupId. For a join,
                    // its columns enter the select list once, as gN.*.
                    if (relation.LGroupId > 0)
                    {
                        List<ES_BITableReNodeModel> groupNodeList = ES_BITableReNodeBLL.GetList(new ES_BITableReNodeModel { GroupId = relation.LGroupId });
                        // For a union, the head is the group node that owns the relation's left
                        // join field, found through the relation's first join-field row.
                        int lTableFldId = ES_BITableReFldBLL.Get(new ES_BITableReFldModel { ReId = relation.ReId }).LTableFldId;
                        ES_BITableReNodeModel tmpNode = groupNodeList.FirstOrDefault(o => o.NodeTable.FieldList.Contains(u => u.TableFldId == lTableFldId));
                        lSql = groupSql[relation.LGroupId];
                        if (relation.ReType == 10)
                        {
                            if (unionGroupSrcNode == null)
                            {
                                unionGroupSrcNode = tmpNode;
                            }
                        }
                        else
                        {
                            if (!str.Contains("g" + relation.LGroupId.ToString() + ".*,"))
                            {
                                str = str + "g" + relation.LGroupId.ToString() + ".*,";
                            }
                        }
                        lNode = "g" + relation.LGroupId.ToString();
                    }
                    else
                    {
                        // A node side reads the node's DataView under the alias TableName plus
                        // NodeId and lists its columns, with duplicates aliased.
                        ES_BITableReNodeModel tmpNode = nodeList.FirstOrDefault(o => o.NodeId == relation.LNodeId);
                        lSql = tmpNode.NodeTable.DataView;
                        if (relation.ReType == 10 && unionGroupSrcNode == null)
                        {
                            unionGroupSrcNode = tmpNode;
                        }

                        foreach (ES_BITableFieldModel fld in GetFinalFldList(tmpNode.NodeTable))
                        {
                            string fldName = GetFldName(fld);
                            if (sameFldName.ContainsKey(fldName))
                            {
                                sameFldName[fldName]++;
                                str = str + SqlHelper.AddSquareBrackets(tmpNode.NodeTable.TableName + tmpNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(fldName + "_" + sameFldName[fldName], DBFactory.DBMSType) + ",";
                            }
                            else
                            {
                                sameFldName[fldName] = 0;
                                str = str + SqlHelper.AddSquareBrackets(tmpNode.NodeTable.TableName + tmpNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            }
                        }

                        lNode = tmpNode.NodeTable.TableName + tmpNode.NodeId.ToString();
                    }

                    #region 右边
                    string rSql = "";
                    string rNode = "";

                    if (relation.RGroupId > 0)
                    {
                        rSql = groupSql[relation.RGroupId];
                        if (!str.Contains("g" + relation.RGroupId.ToString() + ".*,"))
                        {
                            str = str + "g" + relation.RGroupId.ToString() + ".*,";
                        }
                        rNode = "g" + relation.RGroupId.ToString();
                    }
                    else
                    {
                        ES_BITableReNodeModel tmpNode = nodeList.FirstOrDefault(o => o.NodeId == relation.RNodeId);
                        rSql = tmpNode.NodeTable.DataView;


                        foreach (ES_BITableFieldModel fld in GetFinalFldList(tmpNode.NodeTable))
                        {
                            string fldName = GetFldName(fld);
                            if (sameFldName.ContainsKey(fldName))
                            {
                                sameFldName[fldName]++;
                                str = str + SqlHelper.AddSquareBrackets(tmpNode.NodeTable.TableName + tmpNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(fldName + "_" + sameFldName[fldName], DBFactory.DBMSType) + ",";
                            }
                            else
                            {
                                sameFldName[fldName] = 0;
                                str = str + SqlHelper.AddSquareBrackets(tmpNode.NodeTable.TableName + tmpNode.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            }
                        }

                        rNode = tmpNode.NodeTable.TableName + tmpNode.NodeId.ToString();
                    }
                    #endregion

                    if (relation.ReType == 10)
                    {
                        noUnion = false;
                        string hStr = "";
                        string rStr = "";

                        // Decides which head columns a top-level UNION uses. If the head node's
                        // first relation is absent or itself a union, only that node's fields are
                        // used. If it is a join, the fields of every node in its group are used,
                        // matching the group's joined column list.
                        ES_BITableRelationModel srcRelation = reList.FirstOrDefault(o => o.LNodeId == unionGroupSrcNode.NodeId || o.RNodeId == unionGroupSrcNode.NodeId);
                        IEnumerable<ES_BITableReNodeModel> unionNodeList = nodeList.Where(o => o.GroupId == unionGroupSrcNode.GroupId);
                        if (srcRelation == null || srcRelation.ReType == 10)
                        {
                            unionNodeList = nodeList.Where(o => o.NodeId == unionGroupSrcNode.NodeId);
                        }

                        foreach (ES_BITableReNodeModel unionNode in unionNodeList)
                        {
                            foreach (ES_BITableFieldModel hFld in GetFinalFldList(unionNode.NodeTable))
                            {
                                string hFldName = GetFldName(hFld);
                                bool hasReFld = false;
                                if (sameFldName.ContainsKey(hFldName))
                                {
                                    sameFldName[hFldName]++;
                                }
                                else
                                {
                                    sameFldName[hFldName] = 0;
                                }
                                foreach (ES_BITableReFldModel reFld in relation.ReFldList)
                                {
                                    int key = findKey(reFldSql, reFld.LTableFldId);
                                    if (hFld.TableFldId == reFld.LTableFldId || hFld.TableFldId == key)
                                    {
                                        string tmpId = GetFldName(ES_BITableFieldBLL.GetList(new ES_BITableFieldModel { TableFldId = reFld.RTableFldId }).FirstOrDefault());

                                        if (sameFldName.ContainsKey(tmpId))
                                        {
                                            sameFldName[tmpId]++;
                                        }
                                        else
                                        {
                                            sameFldName[tmpId] = 0;
                                        }
                                        // The right side's column list is taken as the text before
                                        // its first FROM, upper-cased and without a leading SELECT
                                        // * FROM. If the mapped field was renamed there with _i,
                                        // the alias with the first matching i, up to 100, is used
                                        // instead, so [Amount] becomes [Amount_1].
                                        string f = rSql.ToUpper().Replace("SELECT * FROM ", "");
                                        f = f.Substring(0, f.IndexOf("FROM"));
                                        if (f.Contains("." + SqlHelper.AddSquareBrackets(tmpId, DBFactory.DBMSType) + ",") || f.Contains("." + SqlHelper.AddSquareBrackets(tmpId, DBFactory.DBMSType) + " AS "))
                                        {
                                            for (int i = 1; i <= 100; i++)
                                            {
                                                if (f.Contains("." + SqlHelper.AddSquareBrackets(tmpId, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(tmpId + "_" + i.ToString(), DBFactory.DBMSType)))
                                                {
                                                    tmpId = tmpId + "_" + i.ToString();
                                                    break;
                                                }
                                            }
                                        }
                                        rStr = rStr + SqlHelper.AddSquareBrackets(tmpId, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(hFldName, DBFactory.DBMSType) + " ,";

                                        hasReFld = true;
                                        if (!reFldSql.ContainsKey(hFld.TableFldId))
                                        {
                                            reFldSql.Add(hFld.TableFldId, "," + reFld.RTableFldId.ToString() + ",");
                                        }
                                    }
                                }

                                // A head name that is already in the list and was repeated is
                                // swapped for its _i alias when the left SQL shows that alias.
                                if (hStr.Contains(SqlHelper.AddSquareBrackets(hFldName, DBFactory.DBMSType) + ",") && sameFldName[hFldName] > 0)
                                {
                                    for (int i = 1; i <= sameFldName[hFldName]; i++)
                                    {
                                        if (lSql.Contains("." + SqlHelper.AddSquareBrackets(hFldName, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(hFldName + "_" + i.ToString(), DBFactory.DBMSType)))
                                        {
                                            hFldName = hFldName + "_" + i.ToString();
                                            break;
                                        }
                                    }
                                }

                                hStr = hStr + SqlHelper.AddSquareBrackets(hFldName, DBFactory.DBMSType) + ",";
                                if (!hasReFld)
                                {
                                    rStr += " null,";
                                }
                            }
                        }

                        // Later top-level unions append another UNION SELECT. The first one writes
                        // the head SELECT over the left side.
                        if (!string.IsNullOrWhiteSpace(union))
                        {
                            union = union + " UNION SELECT " + rStr.TrimEnd(',') + " FROM (" + rSql + ") AS " + SqlHelper.AddSquareBrackets(rNode, DBFactory.DBMSType);
                        }
                        else
                        {
                            union = "SELECT " + hStr.TrimEnd(',') + " FROM (" + lSql + ") AS " + SqlHelper.AddSquareBrackets(lNode, DBFactory.DBMSType) + " UNION SELECT " + rStr.TrimEnd(',') + " FROM (" + rSql + ") AS " + SqlHelper.AddSquareBrackets(rNode, DBFactory.DBMSType);
                        }
                    }
                    else
                    {
                        noUnion = true;
                        string onStr = "";
                        foreach (ES_BITableReFldModel reFld in relation.ReFldList)
                        {
                            string lFld = GetFldName(ES_BITableFieldBLL.GetList(new ES_BITableFieldModel { TableFldId = reFld.LTableFldId }).FirstOrDefault());
                            string rFld = GetFldName(ES_BITableFieldBLL.GetList(new ES_BITableFieldModel { TableFldId = reFld.RTableFldId }).FirstOrDefault());

                            string left = SqlHelper.AddSquareBrackets(lNode, DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(lFld, DBFactory.DBMSType);
                            string right = SqlHelper.AddSquareBrackets(rNode, DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(rFld, DBFactory.DBMSType);

                            // For a renamed duplicate, the ON clause must use the alias that side
                            // actually exposes. If the left SQL contains .[Amount] AS [Amount_1],
                            // then [g3].[Amount] becomes [g3].[Amount_1]: the closing bracket is
                            // cut and added back after _1.
                            if (sameFldName.Keys.Contains(lFld) && sameFldName[lFld] > 0)
                            {
                                for (int i = 1; i <= sameFldName[lFld]; i++)
                                {
                                    if (lSql.Contains("." + SqlHelper.AddSquareBrackets(lFld, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(lFld + "_" + i, DBFactory.DBMSType)))
                                    {
                                        left = left.TrimEnd(SqlHelper.RightSquareBrackets(DBFactory.DBMSType)) + "_" + i + SqlHelper.RightSquareBrackets(DBFactory.DBMSType);
                                        break;
                                    }
                                }
                            }

                            if (sameFldName.Keys.Contains(rFld) && sameFldName[rFld] > 0)
                            {
                                for (int i = 1; i <= sameFldName[rFld]; i++)
                                {
                                    if (rSql.Contains("." + SqlHelper.AddSquareBrackets(rFld, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(rFld + "_" + i, DBFactory.DBMSType)))
                                    {
                                        right = right.TrimEnd(SqlHelper.RightSquareBrackets(DBFactory.DBMSType)) + "_" + i + SqlHelper.RightSquareBrackets(DBFactory.DBMSType);
                                        break;
                                    }
                                }
                            }

                            if (onStr == "")
                            {
                                onStr = left + "=" + right;
                            }
                            else
                            {
                                onStr = onStr + "  AND  " + left + "=" + right;
                            }
                        }
                        onStr = " ON " + onStr;

                        if (from == "")
                        {
                            list.Add(lNode);
                            list.Add(rNode);
                            from = from + "(" + lSql + ") AS " + SqlHelper.AddSquareBrackets(lNode, DBFactory.DBMSType) + ReTypeDict[(int)relation.ReType] + "(" + rSql + ") AS " + SqlHelper.AddSquareBrackets(rNode, DBFactory.DBMSType) + onStr;
                        }
                        else if (!list.Contains(lNode) && !list.Contains(rNode))
                        {
                            list.Add(lNode);
                            list.Add(rNode);
                            from = from + " CROSS JOIN (" + lSql + ") AS " + SqlHelper.AddSquareBrackets(lNode, DBFactory.DBMSType) + ReTypeDict[(int)relation.ReType] + "(" + rSql + ") AS " + SqlHelper.AddSquareBrackets(rNode, DBFactory.DBMSType) + onStr;
                        }
                        else
                        {
                            //关系：g3 with t2 with g12的场景下，第二次走到这里，左边已在sql中
                            if (!list.Contains(lNode))
                            {
                                list.Add(lNode);
                                from = from + ReTypeDict[(int)relation.ReType] + "(" + lSql + ") AS " + SqlHelper.AddSquareBrackets(lNode, DBFactory.DBMSType) + onStr;
                            }
                            if (!list.Contains(rNode))
                            {
                                list.Add(rNode);
                                from = from + ReTypeDict[(int)relation.ReType] + "(" + rSql + ") AS " + SqlHelper.AddSquareBrackets(rNode, DBFactory.DBMSType) + onStr;
                            }
                        }
                    }
                }
            }

            // When the last relation was a union, the whole union becomes derived table f and
            // replaces what str and from held so far. Unrelated nodes and groups are then CROSS
            // JOINed onto it.
            if (!noUnion && !string.IsNullOrWhiteSpace(union))
            {
                str = "f.*,";
                from = "( " + union + ") AS f";
            }

            // Nodes outside every group that no relation touches are CROSS JOINed in with all
            // their columns.
            foreach (ES_BITableReNodeModel node in nodeNoGroupList.Where(o => o.GroupId == 0))
            {
                foreach (ES_BITableFieldModel bst in GetFinalFldList(node.NodeTable))
                {
                    string fldName = GetFldName(bst);
                    if (sameFldName.ContainsKey(fldName))
                    {
                        sameFldName[fldName]++;
                        str = str + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(fldName + "_" + sameFldName[fldName], DBFactory.DBMSType) + ",";
                    }
                    else
                    {
                        sameFldName[fldName] = 0;
                        str = str + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "." + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                    }
                }
                if (string.IsNullOrWhiteSpace(from))
                {
                    from = " (" + node.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "  ";
                }
                else
                {
                    from = from + " CROSS JOIN (" + node.NodeTable.DataView + ") AS " + SqlHelper.AddSquareBrackets(node.NodeTable.TableName + node.NodeId.ToString(), DBFactory.DBMSType) + "  ";
                }
            }

            // Unrelated groups contribute all their columns as gN.* over their stored SQL.
            foreach (ES_BITableReGroupModel group in groupNoRelationList)
            {
                str = str + "g" + group.GroupId.ToString() + ".*,";
                if (string.IsNullOrWhiteSpace(from))
                {
                    from = " (" + groupSql[group.GroupId] + ") AS g" + group.GroupId.ToString() + " ";
                }
                else
                {
                    from = from + " CROSS JOIN (" + groupSql[group.GroupId] + ") AS g" + group.GroupId.ToString() + " ";
                }
            }
            // finalSql is the inner query. Everything below projects over it under the alias t.
            finalSql = "SELECT " + str.TrimEnd(',') + " FROM " + from;

            // Output aliases form a new name space, so the repeat counts start over.
            sameFldName.Clear();
            // Aggregation is on when any visible field has a SumMode, or when the upper-cased rule
            // calls an aggregate function.
            int haveSumMode = biTable.FieldList.Count(o => o.OrderNum > 0 && o.SumMode > 0);
            haveSumMode = CondHasSumMode(having.ToUpper(), haveSumMode);

            List<string> notAggFldStr = new List<string>();
            foreach (ES_BITableFieldModel fld in fldList)
            {
                string selStr = "";
                // A field's expression is its source column name or, when CalFormula contains
                // $$$$, the second part after splitting on that marker. Node table prefixes are
                // then removed, because the outer query reads from t.
                if (string.IsNullOrWhiteSpace(fld.CalFormula) || !fld.CalFormula.Contains("$$$$"))
                {
                    selStr = fld.DataField == null ? fld.Rename : fld.DataField.FldName;
                }
                else
                {
                    selStr = fld.CalFormula.RegSplit("$$$$")[1];
                }
                foreach (ES_BITableReNodeModel node in nodeList)
                {
                    selStr = selStr.Replace(node.NodeTable.TableName + ".", "");
                }
                // A field with no usable expression is deleted from the database and left out of
                // the SELECT.
                if (string.IsNullOrWhiteSpace(selStr))
                {
                    ES_BITableFieldBLL.Delete(fld.TableFldId);
                    continue;
                }
                string fldName = GetFldName(fld);
                fldName = string.IsNullOrWhiteSpace(fldName) ? selStr : fldName;
                // Duplicate output names get _n, so two fields named Amount give Amount and
                // Amount_1.
                if (sameFldName.Keys.Contains(fldName))
                {
                    sameFldName[fldName]++;
                    fldName = fldName + "_" + sameFldName[fldName];
                }
                else
                {
                    sameFldName[fldName] = 0;
                }
                // Plain fields are bracketed unless they come from a formula. Under aggregation
                // they also go into GROUP BY and into the list that median grouping uses.
                if (fld.SumMode == 0)
                {
                    if (string.IsNullOrWhiteSpace(fld.CalFormula) || !fld.CalFormula.Contains("$$$$"))
                    {
                        bifldStr = bifldStr + SqlHelper.AddSquareBrackets(selStr, DBFactory.DBMSType) + " AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                    }
                    else
                    {
                        bifldStr = bifldStr + selStr + " AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                    }

                    if (haveSumMode > 0)
                    {
                        biGrpBy = biGrpBy + SqlHelper.AddSquareBrackets(selStr, DBFactory.DBMSType) + ",";
                        notAggFldStr.Add(selStr);
                    }
                }
                else if (fld.SumMode > 0)
                {
                    // continue inside this switch moves on to the next field, so only SumMode
                    // values with no case, such as 1, reach the SUM line below. Case 5 computes a
                    // median with GenMedianSql over finalSql, grouped by the plain fields listed
                    // before it. Cases 6 and 7 use VAR and STDEV on SQLServer hosts and VAR_SAMP
                    // and STDDEV_SAMP elsewhere. Case 100 emits the expression without an
                    // aggregate.
                    switch (fld.SumMode)
                    {
                        case 2:
                            bifldStr = bifldStr + "AVG((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            continue;
                        case 3:
                            bifldStr = bifldStr + "MAX((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            continue;
                        case 4:
                            bifldStr = bifldStr + "MIN((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            continue;
                        case 5:
                            bifldStr = bifldStr + GenMedianSql(notAggFldStr, selStr,"(" + finalSql + ")") + " AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            continue;
                        case 6:
                            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.SQLServer)
                            {
                                bifldStr = bifldStr + "VAR((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            }
                            else
                            {
                                bifldStr = bifldStr + "VAR_SAMP((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            }
                            continue;
                        case 7:
                            if (DBFactory.DBMSType == CLDBCommon.DBMSTypes.SQLServer)
                            {
                                bifldStr = bifldStr + "STDEV((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            }
                            else
                            {
                                bifldStr = bifldStr + "STDDEV_SAMP((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            }
                            continue;
                        case 100:
                            bifldStr = bifldStr + "((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                            continue;
                    }
                    //SUM
                    bifldStr = bifldStr + "SUM((" + selStr + ")) AS " + SqlHelper.AddSquareBrackets(fldName, DBFactory.DBMSType) + ",";
                }
            }
            bifldStr = bifldStr.TrimEnd(',');
            if (!string.IsNullOrWhiteSpace(biGrpBy))
            {
                biGrpBy = " GROUP BY " + biGrpBy.TrimEnd(',');
            }
            #endregion

            // ORDER BY uses every field with OrderType above 0, hidden or not, by rename or source
            // name, in FieldList order. OrderType 2 sorts descending and any other value
            // ascending.
            string orderStr = "";
            var order = biTable.FieldList.Where(o => o.OrderType > 0);
            foreach (ES_BITableFieldModel fld in order)
            {
                orderStr = orderStr + " " + (string.IsNullOrWhiteSpace(fld.Rename) ? fld.DataField.FldName : fld.Rename);
                orderStr += fld.OrderType == 2 ? " desc," : " asc,";
            }
            if (!string.IsNullOrWhiteSpace(orderStr))
            {
                orderStr = " ORDER BY " + orderStr.TrimEnd(',');
            }
            //最终语句
            if (haveSumMode > 0)
            {
                // Under aggregation, the rule moves after GROUP BY as HAVING, so " where Amount >
                // 0" becomes " having Amount > 0". Without aggregation it stays a WHERE, and GROUP
                // BY is empty.
                string having1 = string.IsNullOrWhiteSpace(having) ? "" : having.Replace(" where ", " having ");
                //要套一层
                if (string.IsNullOrWhiteSpace(orderStr))
                {
                    biTable.DataView = "SELECT " + bifldStr + " FROM (" + finalSql + ") AS t " + biGrpBy + having1 + orderStr;
                }
                else
                {
                    // TOP 100 percent lets the ORDER BY stand inside text that later becomes a
                    // derived table or a view body, which SQL Server rejects otherwise.
                    biTable.DataView = "SELECT Top 100 percent " + bifldStr + " FROM (" + finalSql + ") AS t " + biGrpBy + having1 + orderStr;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(orderStr))
                {
                    biTable.DataView = "SELECT " + bifldStr + " FROM (" + finalSql + ") AS t " + having + biGrpBy + orderStr;
                }
                else
                {
                    biTable.DataView = "SELECT Top 100 percent " + bifldStr + " FROM (" + finalSql + ") AS t " + having + biGrpBy + orderStr;
                }
            }
            // Executing the text once checks it. DataView is saved only when errMsg stays empty,
            // but the generated text is returned either way.
            GetTable(biTable, session, ref errMsg);
            if (string.IsNullOrWhiteSpace(errMsg))
            {
                Update(biTable);
            }
            return biTable.DataView;
        }
        #endregion

        #region GetLinkName
        /// <summary>
        /// 根据linkserver返回联机名称
        /// </summary>
        private static string GetLinkName(CLDBCommon.DBMSTypes dbms, string linkServer, string tableName, string schem, string catalog)
        {
            // Builds how the host reaches a linked table, based on the source DBMS type. SQLServer
            // sources get a bracketed name: server L, catalog C, schema dbo and table T give
            // [L].[C].[dbo].[T], with no server [C].[dbo].[T], and with no schema [L].[C]..[T].
            // DB2 and DM sources use OPENQUERY with catalog.table, and MySql uses OPENQUERY with
            // the table alone. Oracle, Informix and Firebird give [L]..[S].[T].
            string linkName = "";
            switch (dbms)
            {
                case CLDBCommon.DBMSTypes.SQLServer:
                    if (!string.IsNullOrEmpty(linkServer))
                    {
                        linkName = "[" + linkServer + "].";
                    }
                    linkName = linkName + "[" + catalog + "].";
                    if (!string.IsNullOrEmpty(schem))
                    {
                        linkName = linkName + "[" + schem + "]";
                    }
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                case CLDBCommon.DBMSTypes.DB2:
                case CLDBCommon.DBMSTypes.DM:
                    linkName = string.Format("OPENQUERY([{0}], 'select * from  {1}.{2} ')", linkServer, catalog, tableName);
                    break;
                case CLDBCommon.DBMSTypes.MySql:
                    linkName = string.Format("OPENQUERY([{0}], 'select * from {1} ')", linkServer, tableName);
                    break;
                case CLDBCommon.DBMSTypes.Oracle:
                case CLDBCommon.DBMSTypes.Oracle10g:

                    linkName = "[" + linkServer + "]..";
                    if (!string.IsNullOrEmpty(schem))
                    {
                        linkName = linkName + "[" + schem + "]";
                    }
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                case CLDBCommon.DBMSTypes.Informix:

                    linkName = "[" + linkServer + "]..";
                    if (!string.IsNullOrEmpty(schem))
                    {
                        linkName = linkName + "[" + schem + "]";
                    }
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                case CLDBCommon.DBMSTypes.Sybase:
                    linkName = string.Format("[{0}].[{1}]", linkServer, catalog);
                    if (!string.IsNullOrEmpty(schem))
                    {
                        linkName = linkName + "[" + schem + "]";
                    }
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                case CLDBCommon.DBMSTypes.Firebird:
                    linkName = "[" + linkServer + "]..";
                    if (!string.IsNullOrEmpty(schem))
                    {
                        linkName = linkName + "[" + schem + "]";
                    }
                    linkName = linkName + ".[" + tableName + "]";
                    break;
                // Any other source type with a catalog gives [L].[C].[S].[T], or [L].[C].[T]
                // without a schema.
                default:
                    linkName = "[" + linkServer + "].";
                    if (string.IsNullOrEmpty(catalog))
                    {
                        linkName += ".";
                    }
                    else
                    {
                        linkName = linkName + "[" + catalog + "]";
                    }
                    if (!string.IsNullOrEmpty(schem))
                    {
                        linkName = linkName + ".[" + schem + "]";
                    }

                    linkName = linkName + ".[" + tableName + "]";

                    break;
            }
            return linkName;
        }

        /// <summary>
        /// Builds the link reference used when the host is DM; SyncDsTable wraps the result as
        /// (text) as [RealName]. SQLServer sources become select * from T@"L", and DM sources
        /// select * from C.T@L. Oracle sources give the upper-cased table with the link, prefixed
        /// by the schema when one is given, so table t gives S.T@"L". PostgreSQL gives S.T@"L", and
        /// other types fall back to the bracketed form.
        /// </summary>
        private static string GetLinkName_DM(CLDBCommon.DBMSTypes dbms, string linkServer, string tableName, string schem, string catalog)
        {
            string linkName = "";
            switch (dbms)
            {
                case CLDBCommon.DBMSTypes.SQLServer:
                    linkName = string.Format("select * from {0}@\"{1}\"", tableName, linkServer);
                    break;
                case CLDBCommon.DBMSTypes.DM:
                    linkName = string.Format("select * from {0}.{1}@{2}", catalog, tableName, linkServer);
                    break;
                case CLDBCommon.DBMSTypes.Oracle:
                case CLDBCommon.DBMSTypes.Oracle10g:
                    linkName = string.Format("{0}@\"{1}\"", tableName.ToUpper(), linkServer);
                    if (!string.IsNullOrEmpty(schem))
                    {
                        linkName = schem + "." + linkName;
                    }
                    break;
                case CLDBCommon.DBMSTypes.PostgreSQL:
                    linkName = string.Format("{0}.{1}@\"{2}\"", schem, tableName, linkServer);
                    break;
                default:
                    linkName = "[" + linkServer + "].";
                    if (string.IsNullOrEmpty(catalog))
                    {
                        linkName += ".";
                    }
                    else
                    {
                        linkName = linkName + "[" + catalog + "]";
                    }
                    if (!string.IsNullOrEmpty(schem))
                    {
                        linkName = linkName + ".[" + schem + "]";
                    }

                    linkName = linkName + ".[" + tableName + "]";

                    break;
            }
            return linkName;
        }
        #endregion

        /// <summary>
        /// Delegates to the DAL's class-id repair for the current database and returns its result.
        /// </summary>
        public static int FixInvalidClassId()
        {
            return ES_BITableDAL.FixInvalidClassId(ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Builds a scalar subquery that computes the median of fldName over table for the current
        /// outer group. The table is self-joined as T1 and T2, both tied to outer row t on every
        /// grouping field. A T1 value qualifies when at least half the rows, rounded up, are at or
        /// above it and at least half are at or below it, and the qualifying values are averaged.
        /// For values 1, 2, 3, 4, half is 2, so 2 and 3 qualify and the result is 2.5. For 1, 2, 3,
        /// half rounds up to 2 and only 2 qualifies.
        /// </summary>
        public static string GenMedianSql(List<string> groupbyMedianList, string fldName, string table)
        {

            string condition = "";
            foreach (string item in groupbyMedianList)
            {
                // Grouping items that contain Convert( keep their expression, with a " t."
                // qualifier swapped for T1. and T2. Plain names get T1. and T2. prefixes compared
                // with t., so Region gives T1.Region = t.Region AND T2.Region = t.Region.
                if (item.Contains("Convert("))
                {
                    condition = condition + item.Replace(" t.", " T1.") + " = " + item + " AND " + item.Replace(" t.", " T2.") + " = " + item + " AND ";
                }
                else
                {
                    string fld = item.Trim().Replace("t.", "");
                    condition = condition + "T1." + fld + " = t." + fld + " AND " + "T2." + fld + " = t." + fld + " AND ";
                }
            }
            if (!string.IsNullOrWhiteSpace(condition))
            {
                // Drops the trailing " AND ", which is five characters.
                condition = condition.Substring(0, condition.Length - 5);
            }

            // {1} and {2} are the field with a " t.[" qualifier rewritten to T1 and T2. {3} is the
            // inner table text with " As t " removed, so it can be aliased twice. {4} is the join
            // condition, or 1=1 when there is no grouping field.
            return string.Format(@"(select avg(fld)
	                                from(
	                                    select {1} as fld FROM {3} T1, {3} T2
	                                    WHERE  {4}
	                                    group by {1}	  
	                                    having sum(case when ( {2} >={1}) then 1 else 0 end) >= (count(*)/2 + (case when (count(*)%2=1) then 1 else 0 end))
	                                    and sum(case when ( {2} <={1}) then 1 else 0 end) >=(count(*)/2 + (case when (count(*)%2=1) then 1 else 0 end))
	                                ) tmp)"
, fldName.Replace(" t.", ""),
fldName.Replace(" t." + SqlHelper.LeftSquareBrackets(DBFactory.DBMSType), "T1." + SqlHelper.LeftSquareBrackets(DBFactory.DBMSType)),
fldName.Replace(" t." + SqlHelper.LeftSquareBrackets(DBFactory.DBMSType), "T2." + SqlHelper.LeftSquareBrackets(DBFactory.DBMSType)),
table.Replace(" As t ", " "),
condition == "" ? "1=1" : condition);
        }



        /// <summary>
        /// 关系类型对应的联接字符串
        ///</summary> 
        private static Dictionary<int, string> ReTypeDict = new Dictionary<int, string>()
        {
            {  0, " cross join " },
            {  1, " inner join " },
            {  2, " left join " },
            {  3, " right join " },
            {  4, " full join " },
            { 10, " union " }
        };

    }
}
