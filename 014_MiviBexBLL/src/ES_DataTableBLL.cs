/*
 * Registers source database tables as designed data tables and keeps their field definitions in
 * step with the native schema. The basic methods pass each model, along with the application
 * database name from ES_ApplicationBLL.GetDBName, to ES_DataTableDAL. SaveRegFldsTable and
 * SaveRegFldsTablesInBatch follow the same path. They read the data source and its registered
 * tables, then list the native tables through ESDataSourceRepo and load stored ESDBTable
 * definitions through ESDBTableRepo. They merge native column metadata into the field collections,
 * attach a design ACL and save through cESM. UnRegTable deletes registrations matched by real
 * name. Every repository is connected with ES_SesLogBLL.GetByCache().Conn, so a cached session
 * must exist.
 */
using CLDBCommon;
using VeltaTra;
using MiviBex.Common;
using MiviBex.DAL;
using MiviBex.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiviBex.BLL
{
    public class ES_DataTableBLL
    {
        #region  BasicMethod

        /// <summary>
        /// Mutates the caller's model before insert. Null strings become empty strings, and CreDate
        /// or updTime earlier than 1970-01-01 (for example an unset DateTime.MinValue) becomes the
        /// current time. The DAL result is returned unchanged.
        /// </summary>
        public static int Add(ES_DataTableModel model)
        {
            model.DtName = model.DtName ?? string.Empty;
            model.DsName = model.DsName ?? string.Empty;
            model.CreDate = model.CreDate < new DateTime(1970, 1, 1) ? DateTime.Now : model.CreDate;
            model.RealName = model.RealName ?? string.Empty;
            model.Schem = model.Schem ?? string.Empty;
            model.Catalog = model.Catalog ?? string.Empty;
            model.RefName = model.RefName ?? string.Empty;
            model.RefNameBak = model.RefNameBak ?? string.Empty;
            model.creUname = model.creUname ?? string.Empty;
            model.updUname = model.updUname ?? string.Empty;
            model.updTime = model.updTime < new DateTime(1970, 1, 1) ? DateTime.Now : model.updTime;
            return ES_DataTableDAL.Add(model, ES_ApplicationBLL.GetDBName());
        }

        /// <summary>
        /// Unlike Add, no defaults are filled in here, so the model goes to the DAL exactly as
        /// given.
        /// </summary>
        public static int Update(ES_DataTableModel model)
        {
            return ES_DataTableDAL.Update(model, ES_ApplicationBLL.GetDBName());
        }

        public static int Delete(int id)
        {
            return ES_DataTableDAL.Delete(id, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_DataTableModel> GetList(ES_DataTableModel model = null)
        {
            return ES_DataTableDAL.GetList(model, ES_ApplicationBLL.GetDBName());
        }

        public static List<ES_DataTableModel> GetList(int objId)
        {
            // The DAL returns every row for objId, and only rows with State == 1 are kept,
            // filtered in memory.
            return ES_DataTableDAL.GetList(objId, ES_ApplicationBLL.GetDBName()).Where(o => o.State == 1).ToList();
        }
        #endregion
        #region  ExtensionMethod

        /// <summary>
        /// 保存数据表设计
        /// </summary>
        /// <param name="dsId"></param>
        /// <param name="tables"></param>
        /// <param name="aclList"></param>
        /// <param name="cols"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static RetInfo SaveRegFldsTable(int dsId, List<TsRegModel> tables,
            List<ES_DtDesignAclModel> aclList, List<ES_DataFieldModel> cols,
            ES_SesLogModel user)
        {
            var dbType = DBMSTypes.MSSQL2000;
            var errInfo = "";
            var nativeBll = new ESDataSourceRepo();
            nativeBll.Connect(ES_SesLogBLL.GetByCache().Conn);
            var ds = ES_DataSourceBLL.Get(new ES_DataSourceModel { DsId = dsId });
            // Tables already registered for this data source; a native table is treated as
            // existing when one of these has the same RealName.
            var tabs = GetList(new ES_DataTableModel { DsId = dsId });
            var tableRepo = new ESDBTableRepo();
            tableRepo.Connect(ES_SesLogBLL.GetByCache().Conn);

            var nativeTables = nativeBll.GetNativeTables(ds.DsName, ref dbType, ref errInfo);
            // Starts as a blank definition and is replaced only when the matched native table
            // already has a registration. Err and canMap are filled by GetNativeTabDef below.
            ESDBTable dtInfo = new ESDBTable();
            string Err = "";
            bool canMap = false;
            cESM runManger = new cESM();

            #region 匹配列数据
            // Only the first native table whose name matches a RealName in tables is processed,
            // because of the break at the end. The names then come from tables[0], so tables must
            // not be empty.
            foreach (var ddt in nativeTables)
            {
                var table = tables.FirstOrDefault(o => o.RealName == ddt.Name);
                if (table != null)
                {
                    DDColumns ddc = nativeBll.GetNativeTabDef(ds.LnkServerName, (DBMSTypes)ds.DbmsType, ds.Db, table.RealName, ddt.schem, ref Err, ref canMap);

                    // Designed columns are matched to native columns by RealName; a designed
                    // column with no native match keeps its values. Length, mapped type and
                    // nullability are copied from the native column, so NotNull is 1 when the
                    // native column is not nullable.
                    foreach (var col in cols)
                    {
                        var nativeCol = ddc.FirstOrDefault(o => o.columnName == col.RealName);
                        if (nativeCol != null)
                        {
                            col.L = nativeCol.Length;
                            col.InnerType = nativeCol.mapType;
                            // The designer's BaseType is kept when the native type is string,
                            // float or integer; any other native base type overrides it.
                            if (nativeCol.baseType != CESEnum_BaseType.cetString &&
                                nativeCol.baseType != CESEnum_BaseType.cetFloat &&
                                nativeCol.baseType != CESEnum_BaseType.cetInteger)
                            {

                                col.BaseType = (int)nativeCol.baseType;

                            }

                            col.NotNull = nativeCol.nullable ? 0 : 1;
                        }

                    }

                    var tabInfo = tabs.FirstOrDefault(o => o.RealName == ddt.Name);
                    if (tabInfo != null)
                    {
                        // Loads the stored definition by its registered DtName, so existing fields
                        // and settings are edited rather than rebuilt.
                        dtInfo = tableRepo.GetOne(tabInfo.DtName);
                    }

                    dtInfo.Name = tables[0].DtName;
                    dtInfo.RealName = tables[0].RealName;
                    dtInfo.FdsName = ds.DsName;
                    dtInfo.DsId = ds.DsId;
                    dtInfo.LinkName = ds.LnkServerName;
                    dtInfo.CanMap = canMap;
                    dtInfo.IsView = ddt.type == "V";
                    dtInfo.Schem = ddt.schem;
                    dtInfo.Catalog = ds.Db;
                    dtInfo.FdsDbmsType = (DBMSTypes)ds.DbmsType;
                    dtInfo.Created = true;
                    dtInfo.CanMap = canMap;
                    // This second LinkName assignment wins, so LinkName ends up holding the Err
                    // text returned by GetNativeTabDef, not the link server name.
                    dtInfo.LinkName = Err;
                    break;
                }
            }
            #endregion
            #region 表及字段
            // Maps each stored field name to itself. Names still present after the column loop
            // have no designed column and are removed from the definition.
            Dictionary<string, string> pks = new Dictionary<string, string>();
            foreach (ESDBField f in dtInfo.Fields)
            {
                string key = f.Name;
                pks.Add(key, f.Name);
            }
            ESDBField field = new ESDBField();
            // An empty DtName on the first entry means the table is not yet registered, so every
            // designed column becomes a new field.
            bool isNew = tables[0].DtName == "";
            foreach (var col in cols)
            {
                string key = col.FldName;

                //auto col 是空就强制为新建
                bool isN = isNew;
                bool isChgName = false;
                //根据Name匹配已有字段
                if ((!isNew) && (pks.ContainsKey(key)) && dtInfo.Fields.ContainsKey(pks[key]))
                {
                    field = dtInfo.Fields.Item(pks[key]);
                    pks.Remove(key);

                    if (field.Name != col.FldName)
                    {
                        isChgName = true;
                        dtInfo.Fields.Remove(field.Name);
                    }
                }
                else
                {
                    isN = true;
                }

                //新字段
                if (isN)
                    field = new ESDBField();

                //更新字段
                field.Name = col.FldName;
                field.RealName = col.RealName;
                //设计时核心主类型也会变更，因此需要更新内部类型
                field.InnerType = col.InnerType;

                field.NotNull = col.NotNull == 1;
                field.BaseType = (CESEnum_BaseType)col.BaseType;

                //warning: 编辑和创建都要重置，获取有编辑区编辑权查看权
                field.PicType = col.PicType;
                field.DataType = col.DataType;

                field.BaseType = (CESEnum_BaseType)col.BaseType;

                //长度不超过32767时才更新
                if (field.BaseType == CESEnum_BaseType.cetString)
                {
                    // A string field takes the designed length only up to 32767. For example, L =
                    // 255 is stored, while L = 40000 leaves the field's previous length.
                    if (col.L <= 32767)
                        field.L = col.L;

                    // Any inner type containing "ntext" in any letter case turns the string field
                    // into a memo, whatever its length. After this, only new or renamed fields are
                    // added to the collection; reused fields were already changed in place.
                    if (field.InnerType.ToLower().Contains("ntext"))
                        field.BaseType = CESEnum_BaseType.cetMemo;
                }

                //新 | 根据名称更改（原先的名称需要更改）
                if (isN || isChgName)
                    dtInfo.Fields.Add(field);
            }

            //删除 DB库有 但dtinfo里面没有
            if (pks.Count > 0)
            {
                // The names left here are stored fields that no designed column claimed.
                foreach (var name in pks.Values)
                {
                    dtInfo.Fields.Remove(name);
                }
            }
            #endregion
            #region 保存表 对不同用户是不同的表结构
            runManger.Connect(ES_SesLogBLL.GetByCache().Conn);
            ESDtDesignerAcl dgnAcl = new ESDtDesignerAcl();
            foreach (var acl in aclList)
            {
                // An ACL row is included only when it grants query or rewrite; a row with only Map
                // set is skipped.
                if (acl.Qry == 1 || acl.Rewrite == 1)
                {
                    dgnAcl.Add(new CESType_DtDesignerACI()
                    {
                        UserId = acl.UserId,
                        Qry = acl.Qry == 1,
                        Rewrite = acl.Rewrite == 1,
                        Map = acl.Map == 1
                    });
                }
            }

            // Set again here so they are present even when no native table matched and dtInfo
            // stayed blank.
            dtInfo.FdsName = ds.DsName;
            dtInfo.DsId = ds.DsId;
            dtInfo.Created = true;
            dtInfo.Acl = dgnAcl;

            // Saves dtInfo by ref under the first entry's DtName. On failure, the cESM error
            // number and description go into a csErrSave result, and the BI sync is skipped.
            if (!runManger.saveRegFldsTable(ref dtInfo, tables[0].DtName))
            {
                return new RetInfo(ErrCode.csErrSave, "error no[" + runManger.ErrNumber + "]:" + runManger.ErrDescription);
            }
            #endregion
            // Runs only after a successful save.
            ES_BITableBLL.Sync(user);

            return new RetInfo(ErrCode.csOK);
        }

        /// <summary>
        ///     批量保存注册表的数据表设计
        /// </summary>
        /// <param name="dsId"></param>
        /// <param name="tables"></param>
        /// <param name="aclList"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public static RetInfo SaveRegFldsTablesInBatch(int dsId, List<TsRegModel> tables,
           List<ES_DtDesignAclModel> aclList,
           ES_SesLogModel user)
        {
            // Collects one definition for each native table whose name appears in tables. Unlike
            // the single version, every match is kept, with no break.
            ESDBTables dts = new ESDBTables();
            var dbType = DBMSTypes.MSSQL2000;
            var errInfo = "";
            var nativeBll = new ESDataSourceRepo();
            nativeBll.Connect(ES_SesLogBLL.GetByCache().Conn);
            var ds = ES_DataSourceBLL.Get(new ES_DataSourceModel { DsId = dsId });
            var tabs = GetList(new ES_DataTableModel { DsId = dsId });
            var tableRepo = new ESDBTableRepo();
            tableRepo.Connect(ES_SesLogBLL.GetByCache().Conn);

            var nativeTables = nativeBll.GetNativeTables(ds.DsName, ref dbType, ref errInfo);
            #region  表数据
            foreach (var ddt in nativeTables)
            {
                var table = tables.FirstOrDefault(o => o.RealName == ddt.Name);
                if (table != null)
                {
                    //编辑旧表|创建新表
                    var tabInfo = tabs.FirstOrDefault(o => o.RealName == ddt.Name);
                    if (tabInfo != null)
                        dts.Add(tableRepo.GetOne(tabInfo.DtName));
                    else
                    {
                        // A new definition leaves Id at its default, so the column pass below has
                        // no stored fields to match for it.
                        dts.Add(new ESDBTable()
                        {
                            RealName = table.RealName,
                            Name = table.DtName,
                            IsView = ddt.type == "V",
                            Schem = ddt.schem,
                            Catalog = ds.Db,
                            FdsDbmsType = (DBMSTypes)ds.DbmsType
                        });
                    }
                }
            }
            #endregion
            #region 匹配列数据
            var wrongType = "";
            var canMap = false;
            var isNew = false;
            ESDBField field = null;
            foreach (var dt in dts)
            {
                // wrongType and canMap are shared across iterations, and GetNativeTabDef writes
                // them for each table before they are copied onto it.
                DDColumns ddc = nativeBll.GetNativeTabDef(ds.LnkServerName, (DBMSTypes)ds.DbmsType, ds.Db, dt.RealName, dt.Schem, ref wrongType, ref canMap);
                dt.CanMap = canMap;
                dt.LinkName = wrongType;
                var pks = new Dictionary<string, string>();
                // Only a table with a nonzero Id seeds pks from its stored fields, so existing
                // fields can be matched.
                if (dt.Id != 0)
                    foreach (var f in dt.Fields) pks.Add(f.Name, f.Name);
                // Here the native columns drive the loop and no designed column list exists. Every
                // native column becomes or updates a field.
                foreach (var col in ddc)
                {
                    var erpName = col.columnName;
                    // Surrounding brackets are stripped only for matching, so "[Qty]" matches a
                    // stored field named "Qty". Name and RealName still receive the raw columnName
                    // below.
                    if (erpName.StartsWith("[") && erpName.EndsWith("]"))
                        erpName = erpName.TrimStart('[').TrimEnd(']');
                    isNew = true;
                    if (pks.ContainsKey(erpName)) isNew = !dt.Fields.ContainsKey(pks[erpName]);
                    if (isNew)
                        field = new ESDBField();
                    else
                        field = dt.Fields.Item(pks[erpName]);
                    // The stored name and PicType are captured before everything is overwritten,
                    // so an existing field keeps its designed name and picture type. DataType is
                    // cleared for all fields.
                    string storedName = isNew ? "" : field.Name;
                    string storedPicType = isNew ? "" : field.PicType;
                    field.Name = col.columnName;
                    field.RealName = col.columnName;
                    field.InnerType = col.mapType;
                    field.NotNull = !col.nullable;
                    field.BaseType = col.baseType;
                    field.PicType = "";
                    field.DataType = "";

                    if (field.BaseType == CESEnum_BaseType.cetString)
                    {
                        // Unlike SaveRegFldsTable, the ntext check runs only when the length
                        // exceeds 32767. For example, length 100 gives a string with L = 100, and
                        // length 40000 with an ntext type gives a memo.
                        if (col.Length <= 32767)
                        {
                            field.L = col.Length;
                        }
                        else
                        {
                            if (field.InnerType.ToLower().Contains("ntext"))
                                field.BaseType = CESEnum_BaseType.cetMemo;
                        }
                    }

                    //编辑已有字段
                    if (!isNew)
                        field.Name = storedName;
                    //添加新字段
                    if (!isNew)
                    {
                        field.PicType = storedPicType;
                        // Removing the name from pks marks the field as still present in the
                        // source.
                        pks.Remove(erpName);
                    }
                    else
                        dt.Fields.Add(field);
                }

                if (pks.Count > 0)
                {
                    // Stored fields whose columns no longer exist in the source are dropped.
                    foreach (var name in pks.Values) dt.Fields.Remove(name);
                }
            }
            #endregion
            #region 保存表 对不同用户是不同的表结构
            cESM runManger = new cESM();
            runManger.Connect(ES_SesLogBLL.GetByCache().Conn);
            // A single ACL object is built and attached to every table.
            ESDtDesignerAcl dgnAcl = new ESDtDesignerAcl();
            foreach (var acl in aclList)
            {
                if (acl.Qry == 1 || acl.Rewrite == 1)
                {
                    dgnAcl.Add(new CESType_DtDesignerACI()
                    {
                        UserId = acl.UserId,
                        Qry = acl.Qry == 1,
                        Rewrite = acl.Rewrite == 1,
                        Map = acl.Map == 1
                    });
                }
            }
            foreach (var dt in dts)
            {
                dt.FdsName = ds.DsName;
                dt.DsId = ds.DsId;
                dt.Created = true;
                dt.Acl = dgnAcl;
            }

            // All tables are saved in one call. On failure, the error is returned and the BI sync
            // is skipped.
            if (!runManger.SaveRegFldsTablesInBatch(ref dts))
            {
                return new RetInfo(ErrCode.csErrSave, "error no[" + runManger.ErrNumber + "]:" + runManger.ErrDescription);
            }
            #endregion
            ES_BITableBLL.Sync(user);
            return new RetInfo(ErrCode.csOK);
        }
        #endregion
        #region 卸载表
        /// <summary>
        /// 卸载注册的表集合中包含的表
        /// </summary>
        /// <param name="dsId"></param>
        /// <param name="tables"></param>
        /// <param name="user"></param>
        public static RetInfo UnRegTable(int dsId, List<string> tables, ES_SesLogModel user)
        {
            // Registrations are matched by RealName within this data source; names with no
            // registration are skipped.
            var tabs = GetList(new ES_DataTableModel { DsId = dsId });
            var tabBll = new ESDBTableRepo();
            tabBll.Connect(ES_SesLogBLL.GetByCache().Conn);
            foreach (var tab in tables)
            {
                var tabInfo = tabs.FirstOrDefault(o => o.RealName == tab);
                if (tabInfo != null)
                {
                    // Stops at the first failed delete. Tables deleted before it stay deleted, and
                    // no sync runs.
                    if (!tabBll.Delete(tabInfo.DtId))
                        return new RetInfo(ErrCode.csErrSave, "error no[" + tabBll.ErrNumber + "]:" + tabBll.ErrDescription);
                }
            }
            // Runs only when every matching delete succeeded.
            ES_BITableBLL.Sync(user);
            return new RetInfo(ErrCode.csOK);
        }
        #endregion
    }
}
