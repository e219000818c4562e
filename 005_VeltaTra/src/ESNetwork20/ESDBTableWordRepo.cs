/*
 * Maps data-table definitions between the generic BOSet table machinery and ESDBTableWord objects.
 * Init_ registers a main table with its columns, plus subtables for fields, access rows, indexes,
 * references, module bindings and word standards, and every read and write goes through those
 * registered tables. Reads set filters and load the main table with the requested subtables.
 * GetBO_ then turns each main row into an object, pulling its field and standard rows through
 * _GetBO_Flds and its bindings through _GetBO_Rt. Writes run the other way: SetBO_ copies an
 * object into the tables, Save adds or updates the main row in a transaction, and UpdateFlds saves
 * fields and deletes ones no longer present.
 */
using System;
using System.Xml;
using CLDBCommon;

namespace ESNetwork20
{
    /// <summary>
    /// Repository for data-table definitions built on BOSet; the same instance's tables are reused
    /// by every call, so the read and write paths clear values or filters before setting new ones.
    /// </summary>
    public class ESDBTableWordRepo : BOSet
    {
        public ESDBTableWordRepo()
        {
            // Init_ must run before any other call, because every method reads columns and
            // subtables by the names it registers.
            Init_();
        }

        #region 配置
        protected override void Init_()
        {
            SetMainTable("ES_DataTable", "ES_v_DataTable", "");

            // DtId is the main-table column that every AddFk below links its subtable to.
            AddFldInMain("DtId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInMain("DsId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("DtName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200, false);
            AddFldInMain("State", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("CreDate", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("RealName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
            AddFldInMain("Schem", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
            AddFldInMain("Catalog", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false);
            AddFldInMain("RefName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 256, false);
            AddFldInMain("IsView", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("IfReadOnly", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("IfCanMap", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("BuiltIn", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("CreUId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("CreUName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInMain("UpdUId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInMain("UpdUName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false);
            AddFldInMain("UpdTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            // FDsId through Path are registered with a longer argument list than the columns
            // above; GetAll filters on FDsName and GetBO_ reads Path into ViewClassPath.
            AddFldInMain("FDsId", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, true, "");
            AddFldInMain("FDsName", ESDataTypes.esdtString, "", "", 0, false, CESEnum_SysId.none, true, "");
            AddFldInMain("DbmsType", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, true, "");
            AddFldInMain("SupportTrans", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, true, "");
            AddFldInMain("Path", ESDataTypes.esdtString, "", "", 0, false, CESEnum_SysId.none, true, "");

            // DtName is registered as an alternate key; CheckDtExist asks about uniqueness of this
            // column, and GetAll keys its result collection by the name.
            MainTable.AddAk("DtName");

            // Field definitions of each table; rows are tied to the main row by DtId, and
            // _GetBO_Flds filters on that column because one load can bring in fields of many
            // tables.
            AddSubTable("ES_DataField", "ES_v_DataField", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "DtId,FldNo");
            AddFldInSub("ES_DataField", "FldId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.SysIdFldId);
            AddFldInSub("ES_DataField", "DataType", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
            AddFldInSub("ES_DataField", "DtId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
            AddFldInSub("ES_DataField", "FldName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 100);
            AddFldInSub("ES_DataField", "FldNo", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_DataField", "BaseType", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_DataField", "InnerType", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInSub("ES_DataField", "IsIdentity", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_DataField", "NotNull", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_DataField", "RealName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 200);
            AddFldInSub("ES_DataField", "IfPk", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_DataField", "IdxId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_DataField", "PicType", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 8);
            AddFldInSub("ES_DataField", "L", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_DataField", "Expr", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000);
            AddFldInSub("ES_DataField", "UpdTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
            AddFldInSub("ES_DataField", "DtName", ESDataTypes.esdtString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            AddFldInSub("ES_DataField", "FldFullName", ESDataTypes.esdtString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            // Links DtId of the field rows to DtId of the main row with Enum_DelAction.cascade as
            // the first action; Delete still removes fields through ESDBFieldWordRepo before the
            // main row.
            AddFk("ES_DataField", "DtId", "DtId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Design access rows; SetBO_ appends one row here per entry of x.Acl.
            AddSubTable("ES_DtDesignAcl", "", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_DtDesignAcl", "UserId", ESDataTypes.esdtInt, "", "", 0, true);
            AddFldInSub("ES_DtDesignAcl", "DtId", ESDataTypes.esdtInt, "", "", 0, true);
            AddFldInSub("ES_DtDesignAcl", "Qry", ESDataTypes.esdtInt);
            AddFldInSub("ES_DtDesignAcl", "ReWrite", ESDataTypes.esdtInt);
            AddFldInSub("ES_DtDesignAcl", "Map", ESDataTypes.esdtInt);
            AddFldInSub("ES_DtDesignAcl", "UpdTime", ESDataTypes.esdtDateTime);
            AddFk("ES_DtDesignAcl", "DtId", "DtId", Enum_DelAction.cascade, Enum_DelAction.none);

            // Only DtId is registered for the index table, which is what the foreign key below
            // needs.
            AddSubTable("ES_IdxTable");
            AddFldInSub("ES_IdxTable", "DtId", ESDataTypes.esdtInt);
            AddFk("ES_IdxTable", "DtId", "DtId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_v_DataTableRef");
            AddFldInSub("ES_v_DataTableRef", "ObjId", ESDataTypes.esdtInt);
            AddFldInSub("ES_v_DataTableRef", "RefType", ESDataTypes.esdtInt);
            AddFldInSub("ES_v_DataTableRef", "RefId", ESDataTypes.esdtInt);
            AddFldInSub("ES_v_DataTableRef", "RefName", ESDataTypes.esdtInt);
            AddFldInSub("ES_v_DataTableRef", "RtId", ESDataTypes.esdtString);
            AddFldInSub("ES_v_DataTableRef", "RtName", ESDataTypes.esdtString);
            // Reference rows link through ObjId rather than DtId, with Enum_DelAction.restrict as
            // the first action.
            AddFk("ES_v_DataTableRef", "DtId", "ObjId", Enum_DelAction.restrict, Enum_DelAction.none);

            // Module bindings per table; _GetBO_Rt reads RtId and RtName from here and GetAll
            // filters on RtId when filter.rtId is set.
            AddSubTable("ES_v_Rtts");
            AddFldInSub("ES_v_Rtts", "DtId", ESDataTypes.esdtInt);
            AddFldInSub("ES_v_Rtts", "RtId", ESDataTypes.esdtString);
            AddFldInSub("ES_v_Rtts", "RtName", ESDataTypes.esdtString);
            AddFk("ES_v_Rtts", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);

            AddSubTable("ES_v_DtOnSameRt");
            AddFldInSub("ES_v_DtOnSameRt", "RtId", ESDataTypes.esdtString);
            AddFldInSub("ES_v_DtOnSameRt", "DtId1", ESDataTypes.esdtInt);
            AddFldInSub("ES_v_DtOnSameRt", "DtName1", ESDataTypes.esdtString);
            AddFldInSub("ES_v_DtOnSameRt", "State1", ESDataTypes.esdtInt);
            AddFldInSub("ES_v_DtOnSameRt", "DtId2", ESDataTypes.esdtInt);
            AddFldInSub("ES_v_DtOnSameRt", "DtName2", ESDataTypes.esdtString);
            AddFldInSub("ES_v_DtOnSameRt", "State2", ESDataTypes.esdtInt);
            AddFk("ES_v_DtOnSameRt", "DtId", "DtId1", Enum_DelAction.none, Enum_DelAction.none);

            AddSubTable("ES_v_DtDesignAcl");
            AddFldInSub("ES_v_DtDesignAcl", "UserId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_v_DtDesignAcl", "DtId", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true);
            AddFldInSub("ES_v_DtDesignAcl", "Qry", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_v_DtDesignAcl", "Rewrite", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_v_DtDesignAcl", "Map", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFldInSub("ES_v_DtDesignAcl", "Dgn", ESDataTypes.esdtInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id));
            AddFk("ES_v_DtDesignAcl", "DtId", "DtId", Enum_DelAction.none, Enum_DelAction.none);

            // Word standard attached to a field, registered as One2One.
            AddSubTable("ES_WordStd", "ES_v_WordStd", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2One, "", "");
            AddFldInSub("ES_WordStd", "FldId", ESDataTypes.esdtInt);
            AddFldInSub("ES_WordStd", "StdId", ESDataTypes.esdtInt);
            AddFldInSub("ES_WordStd", "StdName", ESDataTypes.esdtString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            AddFldInSub("ES_WordStd", "StdType", ESDataTypes.esdtInt, "", "", 0, false, CESEnum_SysId.none, true, "", true);
            AddFldInSub("ES_WordStd", "ListFill", ESDataTypes.esdtString, "", "", 4000);
            AddFldInSub("ES_WordStd", "UpdTime", ESDataTypes.esdtDateTime);
            // This key links ES_WordStd to ES_DataField on FldId, not to the main table, so
            // standard rows belong to fields.
            AddFk("ES_DataField", "ES_WordStd", "FldId", "FldId", Enum_DelAction.cascade, Enum_DelAction.none);
        }

        /// <summary>
        /// Left empty; the read methods call the typed overload below, which takes a row index.
        /// </summary>
        protected override void GetBO_()
        {
        }

        /// <summary>
        /// 从表集合中的某一行数据获得ESDBTableWord对象
        /// </summary>
        /// <param name="index">要从那一行获得，默认获取第一行（可选）</param>
        /// <returns>ESDBTableWord对象</returns>
        private ESDBTableWord GetBO_(int index = 0)
        {
            // Every object built here is marked as existing in the database, and Id_0 and Name_0
            // keep the loaded values so SetBO_ can pass them as old values and Save can spot a
            // rename.
            ESDBTableWord o = new ESDBTableWord();
            o.ExistsInDB = true;
            o.Id = MainTable.GetFldValue<int>("DtId", index);
            o.Id_0 = o.Id;
            o.Name = MainTable.GetFldValue<string>("DtName", index);
            o.Name_0 = o.Name;
            // Flag columns are stored as integers and only the value 1 counts as true; any other
            // value gives false.
            o.Created = MainTable.GetFldValue<int>("State", index) == 1;
            o.CreTime = MainTable.GetFldValue<DateTime>("CreDate", index);
            o.RealName = MainTable.GetFldValue<string>("RealName", index);
            o.IsView = MainTable.GetFldValue<int>("IsView", index) == 1;
            o.ReadOnly = MainTable.GetFldValue<int>("IfReadOnly", index) == 1;
            o.CanMap = MainTable.GetFldValue<int>("IfCanMap", index) == 1;
            o.BuiltIn = MainTable.GetFldValue<int>("BuiltIn", index) == 1;
            o.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            o.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            o.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            o.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            o.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            o.ViewClassPath = MainTable.GetFldValue<string>("Path", index);

            // These run even when the load did not request fields or bindings; they only scan rows
            // already present in the subtables.
            _GetBO_Flds(ref o);
            _GetBO_Rt(ref o);
            return o;
        }

        /// <summary>
        /// 从SubTable[ES_DataField]表集合中获取ESDBTableWord对象的自定义字段集合
        /// </summary>
        /// <param name="x">ESDBTableWord对象</param>
        private void _GetBO_Flds(ref ESDBTableWord x)
        {
            // Cleared first so a repeated call, as from GetFlds_, does not append the same fields
            // again.
            x.Fields.Clear();
            ESDBFieldWord fld;
            BOTable subTbl = SubTable("ES_DataField");
            BOTable subTblStd = SubTable("ES_WordStd");
            for (int i = 0; i < subTbl.RecordNum; i++)
            {
                // After GetAll the subtable may hold fields of many tables, so only rows whose
                // DtId matches this object are kept.
                if (subTbl.GetFldValue<int>("DtId", i) == x.Id)
                {
                    fld = new ESDBFieldWord();
                    fld.DtId = subTbl.GetFldValue<int>("DtId", i);
                    fld.Id = subTbl.GetFldValue<int>("FldId", i);
                    fld.Id_0 = fld.Id;
                    fld.Name = subTbl.GetFldValue<string>("FldName", i);
                    fld.Name_0 = fld.Name;
                    fld.RealName = subTbl.GetFldValue<string>("RealName", i);
                    fld.No = subTbl.GetFldValue<int>("FldNo", i);
                    fld.DataType = subTbl.GetFldValue<string>("DataType", i);
                    fld.BaseType = (CESEnum_BaseType)subTbl.GetFldValue<int>("BaseType", i);
                    fld.InnerType = subTbl.GetFldValue<string>("InnerType", i);
                    fld.InnerType_0 = fld.InnerType;
                    fld.IsIdentity = subTbl.GetFldValue<int>("IsIdentity", i) == 1;
                    fld.NotNull = subTbl.GetFldValue<int>("NotNull", i) == 1;
                    fld.IsPk = subTbl.GetFldValue<int>("IfPk", i) == 1;
                    fld.IsPk_0 = fld.IsPk;
                    fld.PicType = subTbl.GetFldValue<string>("PicType", i);
                    fld.L = subTbl.GetFldValue<int>("L", i);
                    fld.Expr = subTbl.GetFldValue<string>("Expr", i);
                    fld.ExistsInDB = true;

                    // Linear search of the standard rows for this field: the first row with a
                    // matching FldId wins and the loop stops. With n field rows and m standard
                    // rows this costs up to n×m comparisons. A field with no matching row keeps
                    // the standard values it was created with.
                    for (int j = 0; j < subTblStd.RecordNum; j++)
                    {
                        if (subTblStd.GetFldValue<int>("FldId", j) == fld.Id)
                        {
                            fld.StdId = subTblStd.GetFldValue<int>("StdId", j);
                            fld.StdName = subTblStd.GetFldValue<string>("StdName", j);
                            fld.StdType = (CESEnum_StdType)subTblStd.GetFldValue<int>("StdType", j);
                            fld.ListFill = subTblStd.GetFldValue<string>("ListFill", j);
                            break;
                        }
                    }

                    // Added under both name and id, which FromXml_Std and _GetListFillDesc later
                    // use to find fields by name or by id.
                    x.Fields.Add(fld.Name, fld, fld.Id);
                }
            }
        }

        /// <summary>
        /// 从SubTable[ES_v_Rts]表集合中获取ESDBTableWord对象的模块绑定信息
        /// 此信息的写入修改，不在此类中实现，另有方法实现
        /// </summary>
        /// <param name="x">ESDBTableWord对象</param>
        private void _GetBO_Rt(ref ESDBTableWord x)
        {
            BOTable subTbl = SubTable("ES_v_Rtts");
            // Both strings are reset so an object refreshed twice does not keep old bindings.
            x.MapByRtIds = "";
            x.MapByRtNames = "";
            for (int i = 0; i < subTbl.RecordNum; i++)
            {
                if (subTbl.GetFldValue<int>("DtId", i) == x.Id)
                {
                    // Each match is prefixed with a comma; for rows with RtId 5 and 9 the ids
                    // build up as ",5,9", with the names collected in the same order.
                    x.MapByRtIds += "," + subTbl.GetFldText("RtId", i);
                    x.MapByRtNames += "," + subTbl.GetFldText("RtName", i);
                }
            }
            // The leading comma is cut only when something was appended, giving "5,9"; with no
            // bindings both stay empty. Ids and names are trimmed together, so their positions
            // keep lining up.
            if (!string.IsNullOrEmpty(x.MapByRtIds))
            {
                x.MapByRtIds = x.MapByRtIds.Substring(1);
                x.MapByRtNames = x.MapByRtNames.Substring(1);
            }
        }

        /// <summary>
        /// Left empty; Save calls the typed overload below.
        /// </summary>
        protected override void SetBO_()
        {
        }

        /// <summary>
        /// 设置SubTable[ES_DataField]表集合对应的自定义字段集合的数据
        /// </summary>
        /// <param name="x">ESDBTableWord对象</param>
        private void SetBO_(ESDBTableWord x, int index = 0)
        {
            // Values from any earlier load are cleared before this object's data is written into
            // row index.
            ClearValues();
            // Runs before any value is read from x, so anything it changes on x is what gets
            // written.
            x.RefreshDesigner_(this.m_oConnState);
            // Key columns get both the current value and the value loaded from the database.
            MainTable.SetFldValue("DtId", x.Id, x.Id_0, index);
            MainTable.SetFldValue("DtName", x.Name, x.Name_0, index);
            MainTable.SetFldValue("State", x.Created ? 1 : 0, index);
            MainTable.SetFldValue("RealName", x.RealName, index);
            MainTable.SetFldValue("IsView", x.IsView, index);
            MainTable.SetFldValue("IfReadOnly", x.ReadOnly ? 1 : 0, index);
            MainTable.SetFldValue("IfCanMap", x.CanMap ? 1 : 0, index);
            MainTable.SetFldValue("BuiltIn", x.BuiltIn, index);
            MainTable.SetFldValue("CreUId", x.CreUid, index);
            MainTable.SetFldValue("CreUName", x.CreUName, index);
            // A new record takes its creation time from the database's system date-time function,
            // passed with the plainText state; an existing record writes back the CreTime it was
            // loaded with.
            if (!x.ExistsInDB)
                MainTable.SetFldValue("CreDate", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null, Enum_FldValueState.plainText);
            else
                MainTable.SetFldValue("CreDate", x.CreTime, index);
            MainTable.SetFldValue("UpdUId", x.UpdUid, index);
            MainTable.SetFldValue("UpdUName", x.UpdUName, index);
            // UpdTime is set to the database system time on every write, new record or not.
            MainTable.SetFldValue("UpdTime", dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime), index, false, null, Enum_FldValueState.plainText);

            BOTable subTbl = SubTable("ES_DataField");
            // New field rows are appended after rows already in the subtable: with 2 rows present
            // and 3 fields, the fields go to indexes 2, 3 and 4.
            int iSubTblIdx = subTbl.RecordNum;
            int idx = 0;
            ESDBFieldWord  fld;
            for (int j = 0; j < x.Fields.Count; j++)
            {
                fld = x.Fields[j];
                idx = iSubTblIdx + j;
                subTbl.SetFldValue("FldId", fld.Id, fld.Id_0, idx);
                subTbl.SetFldValue("DataType", fld.DataType, idx);
                // DtId comes from the table object, not from the field, so every written row
                // points at this table.
                subTbl.SetFldValue("DtId", x.Id, idx);
                subTbl.SetFldValue("FldName", fld.Name, fld.Name_0, idx);
                subTbl.SetFldValue("FldNo", fld.No, idx);
                subTbl.SetFldValue("BaseType", fld.BaseType, idx);
                subTbl.SetFldValue("InnerType", fld.InnerType, fld.InnerType_0, idx);
                subTbl.SetFldValue("IsIdentity", fld.IsIdentity ? 1 : 0, idx);
                subTbl.SetFldValue("NotNull", fld.NotNull ? 1 : 0, idx);
                subTbl.SetFldValue("RealName", fld.RealName, idx);
                subTbl.SetFldValue("IfPk", fld.IsPk ? 1 : 0, idx);
                subTbl.SetFldValue("PicType", fld.PicType, idx);
                subTbl.SetFldValue("L", fld.L, idx);
                subTbl.SetFldValue("Expr", fld.Expr, idx);
            }
            subTbl = SubTable("ES_DtDesignAcl");
            // Same append pattern as for the fields; access rows start at the subtable's current
            // record count.
            iSubTblIdx = subTbl.RecordNum;
            for (int j = 0; j < x.Acl.Count; j++)
            {
                idx = iSubTblIdx + j;
                CESType_DtDesignerACI d = x.Acl[j];
                subTbl.SetFldValue("UserId", d.UserId, d.UserId_0, idx);
                // Unlike the field rows, DtId here also carries the loaded Id_0 as the old value.
                subTbl.SetFldValue("DtId", x.Id, x.Id_0, idx);
                subTbl.SetFldValue("Qry", d.Qry ? 1 : 0, idx);
                subTbl.SetFldValue("ReWrite", d.Rewrite ? 1 : 0, idx);
                subTbl.SetFldValue("Map", d.Map ? 1 : 0, idx);
            }
        }
        #endregion 配置

        #region 实体操作
        /// <summary>
        /// 取出 DataTable 实体
        /// </summary>
        /// <param name="dtId">DtId 编号</param>
        /// <param name="withFlds">是否需要相应的DataField</param>
        /// <param name="withRts">是否计算绑定的模块编号</param>
        /// <returns></returns>
        public ESDBTableWord GetOne(int dtId, bool withFlds = true, bool withRts = false)
        {
            // Both overloads reset values and filters, set a single main-table filter and share
            // _GetOne; this one matches by id.
            ClearValuesAndFilter();
            MainTable.SetFilter("DtId", dtId);
            return _GetOne(withFlds, withRts);
        }

        /// <summary>
        /// 取出 DataTable 对象
        /// </summary>
        /// <param name="name">Table名称</param>
        /// <param name="withFlds">是否需要相应的DataField</param>
        /// <param name="withRts">是否计算绑定的模块编号</param>
        /// <returns></returns>
        public ESDBTableWord GetOne(string name, bool withFlds = true, bool withRts = false)
        {
            // Matches by DtName, the column registered as alternate key in Init_.
            ClearValuesAndFilter();
            MainTable.SetFilter("DtName", name);
            return _GetOne(withFlds, withRts);
        }
        private ESDBTableWord _GetOne(bool withFlds = true, bool withRts = false)
        {
            // Builds the comma list of subtables to load with the main row. With both flags true
            // it becomes ",ES_DataField,ES_WordStd,ES_v_Rtts" before the leading comma is cut;
            // with both false it stays empty. Fields always bring ES_WordStd along so _GetBO_Flds
            // can attach standards.
            string withWhat = "";
            if (withFlds == true)
            {
                withWhat += ",ES_DataField,ES_WordStd";
            }
            if (withRts == true)
            {
                withWhat += ",ES_v_Rtts";
            }
            if (!string.IsNullOrEmpty(withWhat)) withWhat = withWhat.Substring(1);
            // A failed load returns null; a load that finds no row sets error 24100 and also
            // returns null, so null covers both a failure and a missing table.
            if (!GetOne(false, withWhat, "", true))
                return null;
            else
            {
                if (MainTable.RecordNum == 0)
                {
                    this.SetErr(24100);
                    return null;
                }
            }

            // Only the first main row is turned into an object.
            return GetBO_(0);
        }
        
        /// <summary>
        /// 刷新ESDBTableWord对象的自定义字段集合的属性值
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool GetFlds_(ref ESDBTableWord x)
        {
            // Reloads just the field rows of x, ordered by FldNo, and rebuilds x.Fields from them;
            // ES_WordStd is not queried again, so standards are matched against the rows that
            // subtable already holds.
            BOTable subTbl = SubTable("ES_DataField");
            subTbl.ClearValuesAndFilter();
            subTbl.SetFilter("DtId", x.Id);
            if (!subTbl.GetList(false, "", "FldNo", false))
            {
                // On failure the subtable's error is copied to this repository and x is left
                // unchanged.
                SetErr(subTbl.ErrInfo);
                return false;
            }
            _GetBO_Flds(ref x);
            return true;
        }

        /// <summary>
        /// 更新自定义字段
        /// </summary>
        /// <param name="x">ESDBTableWord 对象</param>
        /// <param name="newOnly">true:新增的记录保存，其他均放弃，主要用在sysAdmin创建DataTable时使用</param>
        /// <returns></returns>
        public bool UpdateFlds(ref ESDBTableWord x, bool newOnly = false, bool commit = true)
        {
            bool oJoin = false;
            try
            {
                // Counts the fields that still have id 0.
                int si = 0;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    if (x.Fields[i].Id == 0) si++;
                }
                int sysIdFldId = 0;
                if (si > 0)
                {
                    // One call reserves ids for all new fields, and they are handed out
                    // consecutively from the returned value: with three new fields and a return of
                    // 500 they get 500, 501 and 502. New fields are also bound to x.Id here, which
                    // matters when Save has just allocated that id.
                    sysIdFldId = DBHelper.GetSysId(this.m_oConnState, CESEnum_SysId.SysIdFldId, si);
                    for (int i = 0; i < x.Fields.Count; i++)
                    {
                        if (x.Fields[i].Id == 0)
                        {
                            x.Fields[i].Id = sysIdFldId;
                            x.Fields[i].DtId = x.Id;
                            sysIdFldId++;
                        }
                    }
                }
                // Runs after ids are assigned so new fields fall inside the exclusion list; it
                // returns ids of stored fields of this table that x no longer has, and it runs
                // before the transaction begins.
                string fldIds = _NoUseFlds(x);
                ESDBFieldWordRepo oReDtField = new ESDBFieldWordRepo();
                // The field repository joins this repository's accessor so its saves and deletes
                // share the transaction.
                oReDtField.JoinTrans(this.m_oDba);
                // With commit false, as when Save calls this, no transaction is begun or committed
                // here; the caller's transaction covers the work and oJoin stays false.
                if(commit)
                    BeginTrans(ref oJoin);

                string pkFlds = "";
                ESDBFieldWord fld;
                for (int i = 0; i < x.Fields.Count; i++)
                {
                    fld = x.Fields[i];
                    if (fld.IsPk)
                    {
                        pkFlds += "," + fld.RealName;
                    }
                    // In newOnly mode fields already stored are skipped; Save passes true for a
                    // new table.
                    if (newOnly && fld.ExistsInDB)
                        continue;
                    // The first failed save stops the loop and returns false; the finally block
                    // still calls EndTrans.
                    if (!oReDtField.Save(ref fld, this.m_oDba))
                    {
                        SetErr(oReDtField.ErrInfo);
                        return false;
                    }                    
                }
                if (!string.IsNullOrEmpty(pkFlds)) pkFlds = pkFlds.Substring(1);
                // Stored fields missing from x are deleted after all saves; with an empty
                // x.Fields, _NoUseFlds lists every stored field of the table and all of them are
                // deleted.
                if (!string.IsNullOrEmpty(fldIds))
                {
                    if (!oReDtField.Delete(x.Id, fldIds))
                    {
                        SetErr(oReDtField.ErrInfo);
                        return false;
                    }
                }
                bool bR = true;
                if (commit)
                    bR = CommitTrans(ref oJoin);
                return bR;

            }
            catch (Exception ex)
            {
                // Exceptions, including the ESDBException thrown by _NoUseFlds, are recorded as
                // the error and reported as false.
                this.SetErr(ex);
                return false;
            }
            finally
            {
                EndTrans(oJoin);
            }
        }

        private string _NoUseFlds(ESDBTableWord x)
        {
            // Reuses the ES_DataField subtable, so its values and filter are cleared first; any
            // field rows a previous load put there are dropped.
            BOTable subTbl = SubTable("ES_DataField");
            subTbl.ClearValuesAndFilter();
            subTbl.SetFilter("DtId", x.Id);
            // Builds DtId = x.Id and FldId not in the ids of x.Fields: the first id sets the
            // not-in filter and the rest are added to it, so fields 7, 8 and 9 give FldId not in
            // (7, 8, 9). With no fields there is no FldId condition and every field row of the
            // table comes back.
            if (x.Fields.Count > 0)
            {
                subTbl.SetFilter("FldId", x.Fields[0].Id, "not in");
                for (int i = 1; i < x.Fields.Count; i++)
                {
                    subTbl.AddValue2Filter("FldId", x.Fields[i].Id);
                }
            }
            // Only FldId is read; a failed query throws instead of returning, and UpdateFlds turns
            // the exception into an error.
            if (!subTbl.GetList(false, "FldId"))
            {
                throw new ESDBException(subTbl.ErrDescription);

            }
            if (subTbl.RecordNum == 0) return "";
            // Joins the ids with commas, so rows 3 and 11 give "3,11"; no rows give an empty
            // string, which UpdateFlds treats as nothing to delete.
            string fldIds = subTbl.GetFldText("FldId", 0);
            for (int i = 1; i < subTbl.RecordNum; i++)
            {
                fldIds += "," + subTbl.GetFldText("FldId", i);
            }
            return fldIds;
        }

        /// <summary>
        /// 保存 DataTable 对象
        /// </summary>
        /// <param name="x">ESDBTableWord对象</param>
        /// <param name="withFlds">是否要更新SubTable[ES_DataField]表集合对应的自定义字段集合的数据到数据表中</param>
        /// <param name="dba">SubTable[ES_DataField]表集合对应的自定义字段集合的数据到数据表中(连接件)</param>
        /// <returns></returns>
        public bool Save(ref ESDBTableWord x, bool withFlds = true, IDBAccessor dba = null)
        {
            bool bJoin = false;
            try
            {
                // When a caller passes its accessor, this repository joins that connection first.
                if (dba != null)
                    this.JoinTrans(dba);
                // A record counts as new when it was not loaded from the database or has no id; an
                // id is allocated only when none is set, so a new object with a preset id keeps
                // it.
                bool bNew = !x.ExistsInDB || x.Id == 0;
                if (bNew && x.Id == 0)
                    x.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdDtId, 1);
                // SetBO_ runs before the transaction begins and writes x into row 0 of the tables.
                SetBO_(x);
                bool bR = false;
                BeginTrans(ref bJoin);
                if (bNew)
                {
                    // For a new table the fields are saved only after Add succeeds, and both
                    // results decide whether the transaction is committed.
                    bR = this.Add(false, "", true);
                    if (bR && withFlds)
                        bR = UpdateFlds(ref x, true, false);
                }
                else
                {
                    // An existing record updates the main row first; on failure the method returns
                    // at once.
                    bR = Update();
                    if (!bR)
                    {
                        return false;
                    }
                    // Fields are saved in the same transaction with newOnly false, so changed
                    // fields are written and removed ones deleted.
                    if(withFlds)
                        bR = UpdateFlds(ref x, false, false);

                    // The physical table is renamed only when the name differs from the loaded
                    // Name_0 and the table is marked created; this step comes before bR is checked
                    // below.
                    if (x.Name != x.Name_0 && x.Created)
                    {
                        DBHelper.RenameTable(m_oDba, x.Name_0, x.Name);
                    }
                }
                // A false result leaves the transaction uncommitted, and EndTrans in finally then
                // closes it.
                if (!bR) return false;
                bR = CommitTrans(ref bJoin);
                // AfterSave_ runs only after a successful commit.
                if (bR)
                    x.AfterSave_();
                return bR;

            }
            catch (Exception ex)
            {
                // Exceptions are recorded with a prefix naming this method and reported as false.
                this.SetErr("Error in ESDBTableWord.Save: " + ex.Message);
                return false;

            }
            finally
            {
                EndTrans(bJoin);
            }
        }

        /// <summary>
        /// 删除 DataTable 对象
        /// </summary>
        /// <param name="id">DtId 编码</param>
        /// <returns></returns>
        public bool Delete(int id)
        {
            bool bJoin = false;
            try
            {
                // Field rows are removed through ESDBFieldWordRepo with an empty id list, in the
                // same transaction, before the main row is deleted.
                ESDBFieldWordRepo x = new ESDBFieldWordRepo();
                x.JoinTrans(this.m_oDba);
                BeginTrans(ref bJoin);
                if(!x.Delete(id, ""))
                {
                    SetErr(x.ErrInfo);
                    return false;
                }
                // The main filter is reset to this id alone, so the base Delete acts on this
                // table's row.
                this.MainTable.ClearFilter();
                this.MainTable.SetFilter("DtId", id);
                if (!Delete(true, false))
                    return false;
                return CommitTrans(ref bJoin);

            }
            catch (Exception ex)
            {
                this.SetErr("Error in ESDBTableWord.Delete: " + ex.Message);
                return false;

            }
            finally
            {
                EndTrans(bJoin);
            }
        }

        

        /// <summary>
        /// 检查是否存在DataTable对象在数据库中定义
        /// </summary>
        /// <param name="dtName">Table名称</param>
        /// <returns></returns>
        public bool CheckDtExist(string dtName)
        {
            // Puts the name into row 0 and asks _CheckUnique; the result is negated, so true means
            // the name is already in use.
            MainTable.ClearValues();
            MainTable.SetFldValue("DtName", dtName);
            return !MainTable._CheckUnique("DtName", 0, false, 0);
        }
        #endregion 实体操作

        #region 集合操作
        /// <summary>
        /// 取出符合过滤条件的 DataTable 对象集合
        /// </summary>
        /// <param name="filter">过滤参数</param>
        /// <param name="withFlds"> 是否需要取出对象自定义字段集合</param>
        /// <param name="withRts">是否计算绑定的模块编号</param>
        /// <param name="getMoreInfo2Export">是否为导出动作准备其他信息</param>
        /// <returns></returns>
        public ESDBTablesWord GetAll(CESType_FilterTable filter, bool withFlds = true, bool withRts = false, bool getMoreInfo2Export = false)
        {
            try
            {
                // Starts from a clean state; each set option of filter adds a condition to the
                // main table or to a subtable.
                ClearValuesAndFilter();
                ESDBTablesWord objds = new ESDBTablesWord();
                string readFlds = "";
                // simpleInfo narrows the columns read to DtId and DtName.
                if (filter.simpleInfo)
                    readFlds = "DtId,DtName";
                if (filter.noView)
                    MainTable.SetFilter("IsView", 0);
                if (filter.createdOnly)
                    MainTable.SetFilter("State", 1);

                if (!string.IsNullOrEmpty(filter.fdsName))
                    MainTable.SetFilter("FDsName", filter.fdsName);
                if (!string.IsNullOrEmpty(filter.rtId))
                {
                    // The module filter goes on the ES_v_Rtts subtable, not on the main table.
                    SubTable("ES_v_Rtts").SetFilter("RtId", filter.rtId);
                }
                if (!string.IsNullOrEmpty(filter.dtNames))
                {
                    // A comma list of names becomes one in-filter: for "A,B,C" the first name sets
                    // DtName in (A) and B and C are added to it.
                    string[] ss = filter.dtNames.Split(',');
                    MainTable.SetFilter("DtName", ss[0], "in");
                    for (int i = 1; i < ss.Length; i++)
                    {
                        MainTable.AddValue2Filter("DtName", ss[i]);
                    }
                }

                if (filter.canMapOnly)
                    MainTable.SetFilter("IfCanMap", 1);
                // tableType 1 keeps non-built-in tables with DsId 0, 2 keeps built-in tables, and
                // 3 keeps non-built-in tables with a non-zero DsId; any other value adds no
                // condition.
                switch (filter.tableType)
                {
                    case 1: // 用户词汇表
                        MainTable.SetFilter("BuiltIn", 0);
                        MainTable.SetFilter("DsId", 0);
                        break;
                    case 2: // 系统表
                        MainTable.SetFilter("BuiltIn", 1);
                        break;
                    case 3: // 第三方数据表
                        MainTable.SetFilter("BuiltIn", 0);
                        MainTable.SetFilter("DsId", 0, "<>");
                        break;
                }
                // A positive dsId adds a DsId filter after the switch.
                if (filter.dsId > 0)
                {
                    MainTable.SetFilter("DsId", filter.dsId);
                }
                string withWhat = "";
                if (withFlds == true)
                    withWhat += ",ES_DataField,ES_WordStd";
                if (withRts == true)
                {
                    withWhat += ",ES_v_Rtts";
                }
                if (!string.IsNullOrEmpty(withWhat)) withWhat = withWhat.Substring(1);
                // Results are ordered by DtName; the fourth argument is true only when no
                // subtables were requested. A failed load returns null.
                if (!GetList(false, false, "DtName", string.IsNullOrEmpty(withWhat), readFlds, withWhat))
                    return null;
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    ESDBTableWord o = GetBO_(i);
                    // Each table is added under its name and id, as fields are in _GetBO_Flds.
                    objds.Add(o.Name, o, o.Id);
                }

                // Export data is gathered after the collection is complete, since it scans all
                // tables at once.
                if(getMoreInfo2Export)
                    _GetMoreInfo2Export(ref objds);
                return objds;

            }
            catch (Exception ex)
            {
                // Exceptions, including those raised while gathering export data, are recorded and
                // turned into a null result.
                this.SetErr("Error in ESDBTablesWord.GetAll: " + ex.Message);
                return null;

            }
        }

        /// <summary>
        /// 从Table表集合中获取更多数据，以备导出数据标准
        /// </summary>
        /// <param name="x">Table表集合对象</param>
        private void _GetMoreInfo2Export(ref ESDBTablesWord x)
        {
            //重新整理后的数据标准中使用到的标准名称以及类型等信息集合
            string stdIds1 = "";
            // stdIds1 collects dropdown ids, stdIds2 tree ids and stdIds3 list ids, each as a
            // comma list built by f_appItemToList.
            string stdIds2 = "";
            string stdIds3 = "";
            foreach (ESDBTableWord dt in x)
            {
                foreach (ESDBFieldWord fld in dt.Fields)
                {
                    // Fields without a standard (StdId 0) are skipped in both passes, and types
                    // other than dropdown, tree and list collect no id.
                    if (fld.StdId == 0)
                        continue;
                    switch(fld.StdType)
                    {
                        case CESEnum_StdType.stdDropdown:
                            Pubfunc.f_appItemToList(fld.StdId.ToString(), ref stdIds1, ",");
                            break;
                        case CESEnum_StdType.stdTree:
                            Pubfunc.f_appItemToList(fld.StdId.ToString(), ref stdIds2, ",");
                            break;
                        case CESEnum_StdType.stdList:
                            Pubfunc.f_appItemToList(fld.StdId.ToString(), ref stdIds3, ",");
                            break;
                    }
                }
            }
            // The collections start empty so the lookups in the second pass work even when no id
            // of a type was found.
            ESStdDropdowns dps = new ESStdDropdowns();
            ESStdTrees trs = new ESStdTrees();
            CESType_FilterDropdown filterStd = new CESType_FilterDropdown();
            if(!string.IsNullOrEmpty(stdIds1))
            {
                filterStd.Ids = stdIds1;
                ESStdDropdownRepo rDrop = new ESStdDropdownRepo();
                ((BOSet)rDrop).Connect(this.m_oDba);
                // Loads all referenced dropdowns in one call on this repository's connection; a
                // null result raises that repository's error.
                dps = rDrop.GetAll(stdIds1);
                if (dps == null)
                    this.ThrowError(rDrop.ErrInfo);
            }

            ESStdLists lists = new ESStdLists();
            if (!string.IsNullOrEmpty(stdIds3))
            {
                filterStd.Ids = stdIds3;
                ESStdListRepo rList = new ESStdListRepo();
                ((BOSet)rList).Connect(this.m_oDba);
                // Lists are loaded before trees because list columns can refer to trees.
                lists = rList.GetAll(filterStd, true);
                if (lists == null)
                    this.ThrowError(rList.ErrInfo);
                // Tree standards referenced by list columns in GrpOther lists are added to stdIds2
                // before the trees are queried below, so those trees are loaded too.
                foreach(ESStdList list in lists)
                {
                    if (list.GrpType == CESEnum_ListGrpType.GrpOther)
                    {
                        for (int f = 0; f < list.CountListFld; f++)
                        {
                            if (list.ListFld(f).TreeId == 0) continue;
                            Pubfunc.f_appItemToList(list.ListFld(f).TreeId.ToString(), ref stdIds2, ",");
                        }
                    }
                }
            }
            // Trees are loaded last, covering ids from field standards and from GrpOther list
            // columns; the same filter object is reused with only Ids changed.
            if (!string.IsNullOrEmpty(stdIds2))
            {
                filterStd.Ids = stdIds2;
                ESStdTreeRepo rTree = new ESStdTreeRepo();
                ((BOSet)rTree).Connect(this.m_oDba);
                trs = rTree.GetAll(filterStd, true);
                if (trs == null)
                    this.ThrowError(rTree.ErrInfo);
            }

            // Second pass: each field gets the XML of its loaded standard, and a standard that did
            // not come back is skipped without error.
            foreach (ESDBTableWord dt in x)
            {
                foreach (ESDBFieldWord fld in dt.Fields)
                {
                    if (fld.StdId == 0)
                        continue;
                    switch (fld.StdType)
                    {
                        case CESEnum_StdType.stdDropdown:
                            if (!dps.ContainsId(fld.StdId))
                                continue;
                            fld.StdXml_ = dps.ItemById(fld.StdId).ToXml_();
                            break;
                        case CESEnum_StdType.stdTree:
                            if (!trs.ContainsId(fld.StdId))
                                continue;
                            fld.StdXml_ = trs.ItemById(fld.StdId).ToXml_();
                            break;
                        case CESEnum_StdType.stdList:
                            if (!lists.ContainsId(fld.StdId))
                                continue;
                            // List XML is given the loaded trees so referenced trees can be
                            // written with it, and the field's ListFill ids are turned into
                            // readable names.
                            fld.StdXml_ = lists.ItemById(fld.StdId).ToXml_(trs);
                            fld.ListFillDesc = _GetListFillDesc(fld.ListFill, lists.ItemById(fld.StdId), dt);
                            break;
                    }
                }
            }

        }

        private string _GetListFillDesc(string listFill, ESStdList list, ESDBTableWord dt)
        {
            // ListFill holds comma-separated pairs of a list column id and a table field id joined
            // by "->".
            if (string.IsNullOrEmpty(listFill))
                return "";
            string desc = "";
            string[] ss = listFill.Split(',');
            string s1 = "";
            string s2 = "";
            int iFldId = 0;
            for (int i = 0; i < ss.Length; i++)
            {
                // Each pair is split at "->" and both sides are replaced by names when found. If
                // list.ListFld("3") finds a column named Code and field 17 is named CustNo,
                // "3->17" becomes "Code->CustNo"; an id not found stays as its number. A side that
                // is not an integer makes int.Parse throw, which GetAll turns into a null result.
                Pubfunc.SplitStr(ss[i], "->", ref s1, ref s2);
                int fldId = int.Parse(s1);
                if (list.ListFld(s1) != null)
                    s1 = list.ListFld(s1).FldName;
                iFldId = int.Parse(s2);
                if (dt.Fields.ContainsId(iFldId))
                    s2 = dt.Fields.ItemById(iFldId).Name;
                Pubfunc.f_appItemToList(string.Format("{0}->{1}", s1, s2), ref desc, ",");
            }
            return desc;
        }

        /// <summary>
        /// 从格式为word標準 的Xml段落返回数据并整理出列表标准对象集
        /// </summary>
        /// <param name="tmpNode">Xml对象的指定节点</param>
        /// <param name="x">Table表集合</param>
        /// <returns></returns>
        public bool FromXml_Std(XmlElement tmpNode, ESDBTablesWord x)
        {
            bool bSet = false;
            // Expects a wordStds element under tmpNode whose child elements each describe one
            // standard for one field, located by their TableName and FldName attributes.
            XmlElement root = (XmlElement)tmpNode.SelectSingleNode("wordStds");
            XmlNode nodeO;
            CESEnum_StdType stdType;
            int stdId = 0;
            string stdName = "";
            string tableName = "", fldName = "";
            ESDBTableWord dt;
            ESDBFieldWord fld;
            ESStdList list = null;
            foreach(XmlElement nodeO_ in root.ChildNodes)
            {
                tableName = Pubfunc.getNodeAttr(nodeO_, "TableName", "");
                fldName = Pubfunc.getNodeAttr(nodeO_, "FldName", "");
                // Entries lacking either name, or naming a table or field not in x, are skipped.
                if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(fldName)) continue;
                dt = x.Item(tableName);
                if (dt == null) continue;
                fld = dt.Fields.Item(fldName);
                if (fld == null) continue;
                stdName = Pubfunc.getNodeAttr(nodeO_, "StdName", "");
                stdType = (CESEnum_StdType)Pubfunc.getNodeAttr(nodeO_, "StdType", 0);
                nodeO = nodeO_.SelectSingleNode("std");

                // stdId is reset per entry; each branch sets it to the id of the imported or found
                // standard, or leaves it 0.
                stdId = 0;
                switch (stdType)
                {
                    case CESEnum_StdType.stdDropdown:
                        ESStdDropdownRepo rDrop = new ESStdDropdownRepo();
                        rDrop.Connect(this.m_oConnState);
                        stdId = rDrop.FromXml_(nodeO as XmlElement, stdName);
                        if (stdId == 0)
                            this.SetErr(rDrop.ErrInfo);
                        break;
                    case CESEnum_StdType.stdTree:
                        ESStdTreeRepo rTree = new ESStdTreeRepo();
                        rTree.Connect(this.m_oConnState);
                        stdId = rTree.FromXml_(nodeO as XmlElement, stdName);
                        if (stdId == 0)
                            this.SetErr(rTree.ErrInfo);
                        break;
                    // System variables are not imported: an existing one is looked up by name and
                    // the first match's id is used, and no match leaves stdId 0.
                    case CESEnum_StdType.stdSysvar:
                        ESFillStdRepo rStdvar = new ESFillStdRepo();
                        rStdvar.Connect(this.m_oDba);
                        CESType_FilterDropdown stdFilter = new CESType_FilterDropdown();
                        stdFilter.stdType = CESEnum_StdType.stdSysvar;
                        stdFilter.Name = stdName;
                        ESFillStds sysvars = rStdvar.GetAll(stdFilter);
                        if (sysvars == null)
                            this.ThrowError(rStdvar.ErrInfo);
                        if(sysvars.Count > 0)
                            stdId = sysvars.Item(0).Id;
                        
                        break;
                    case CESEnum_StdType.stdList:
                        ESStdListRepo rList = new ESStdListRepo();
                        rList.Connect(this.m_oConnState);
                        // The list import also returns the list through list, which is needed to
                        // map column names back to ids.
                        stdId = rList.FromXml_(nodeO as XmlElement, stdName, ref list);
                        if (stdId == 0)
                        {
                            this.SetErr(rList.ErrInfo);
                            break;
                        }
                        // Reverses _GetListFillDesc: each "column->field" pair of names is turned
                        // back into "listFldId->fldId" using the imported list and the target
                        // table, so "Code->CustNo" becomes "4->17" when Code has FldId 4 and
                        // CustNo has Id 17. A pair where either name is not found is dropped.
                        string listFillDesc = Pubfunc.getNodeAttr(nodeO_, "ListFillDesc", "");
                        if (!string.IsNullOrEmpty(listFillDesc))
                        {
                            string listFill = "";
                            string[] ss = listFillDesc.Split(',');
                            string s1 = "";
                            string s2 = "";
                            int iFldId = 0;
                            int iListFldId = 0;
                            for (int i = 0; i < ss.Length; i++)
                            {
                                Pubfunc.SplitStr(ss[i], "->", ref s1, ref s2);
                                ESDBFieldWord mapFld = dt.Fields.Item(s2);
                                iFldId = mapFld == null ? 0 : mapFld.Id;
                                iListFldId = 0;
                                for(int j = 0; j < list.CountListFld;j++)
                                {
                                    if (list.ListFld(j).FldName == s1)
                                    {
                                        iListFldId = list.ListFld(j).FldId;
                                        break;
                                    }
                                }
                                if (iFldId == 0 || iListFldId == 0) continue;
                                Pubfunc.f_appItemToList(string.Format("{0}->{1}", iListFldId.ToString(), iFldId.ToString()), ref listFill, ",");
                            }
                            // ListFill is replaced whenever a description was present, even when
                            // no pair resolved and the result is empty.
                            fld.ListFill = listFill;
                        }
                        break;
                }
                // An entry whose standard could not be resolved ends the import with false before
                // any table in x is saved, although earlier entries have already set StdId on
                // their fields.
                if (stdId == 0)
                    return false;

                bSet = true;
                fld.StdId = stdId;
            }

            // When no entry matched there is nothing to save and the call counts as success.
            if (!bSet)
                return true;
            // Every table in x is saved with its fields, not only those whose fields got a
            // standard; the first failed save stops the loop.
            foreach(ESDBTableWord dt_ in x)
            {
                // Copied to a local because a foreach variable cannot be passed by ref.
                dt = dt_;
                if (!Save(ref dt))
                    return false;
            }
            return true;
        }

        #endregion 集合操作
    }
}
