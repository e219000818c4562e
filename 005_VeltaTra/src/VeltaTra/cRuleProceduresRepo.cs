/*
 * Maps rules that call a database stored procedure or function between cRuleProcedure objects and
 * a main table with several sub-tables keyed by RuleId, and runs their load, save, delete, XML
 * import and catalog probing. Init_ registers the layout once. Reads filter MainTable, then _GetBO
 * builds one object from each main row plus the sub-table rows that match it. Writes go the other
 * way through _SetBO before the base Add, Update or Delete runs. MainTable and its sub-tables are
 * shared state reused by every call, so methods reset values and filters first and must finish
 * reading rows before anything calls _SetBO again.
 */
using System;
using System.Text;
using System.Xml;
using CLDBCommon;

namespace VeltaTra
{
    /// <summary>
    /// 查询存储过程/函数规则的仓库类
    /// </summary>
    public class cRuleProceduresRepo : cRuleBaseRepo
    {
        #region 构造
        /// <summary>
        /// Registers the whole table layout when the object is built, so every query and save on
        /// this instance works with the same fields and sub-tables.
        /// </summary>
        public cRuleProceduresRepo()
        {
            Init_();
        }
        #endregion

        #region 初始化
        protected override void Init_()
        {
            // Rows are read through the view ES_v_RuleProcedure but saved to ES_Rules. The default
            // order RtId, AppOrder groups rules by RtId, then by their application order.
            SetMainTable(tableName: "ES_Rules"
                , viewName: "ES_v_RuleProcedure"
                , tableNameDisp: ""
                , db: ""
                , dftOrderFlds: "RtId,AppOrder"
                );

            #region main
            // Fields marked isReadonly are read by _GetBO but never written to the main table by
            // _SetBO. Most of them are written through the ES_RuleProcedure sub-table instead,
            // while DtName and Style are only ever read.
            AddFldInMain("RuleId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, isPk: true);
            AddFldInMain("RtId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
            AddFldInMain("RuleName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_Rules_RuleName), "", 100);
            AddFldInMain("RuleDesc", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("RuleType", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("RuleSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("AppOrder", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("Op", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("FilterCond", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // TIds is registered here, but on load _GetBO_Wft overwrites WftIds from the
            // ES_WftRules rows, so the sub-table decides the value an object ends up with.
            AddFldInMain("TIds", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInMain("CreTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("CreUId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("CreUName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("UpdUId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("UpdUName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
            AddFldInMain("Ver", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("UseIsNull", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("RuleRemark", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
            AddFldInMain("UnFilterBeforeClear", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInMain("ProcedureName", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("SqlObjectType", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("RecordsetCols", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("RttIdDest", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("SDts", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("JoinCond", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("AppHide", ESDataTypes.eInt, "", "", 0);
            AddFldInMain("AppMenu", ESDataTypes.eInt, "", "", 0);
            AddFldInMain("AppVBA", ESDataTypes.eInt, "", "", 0);
            AddFldInMain("IfClearDataFld", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("IfDelRow", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("FillIfNotMatch", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("FillAtTop", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("DtName", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("Style", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("HInterval", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("IntervalUnit", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("StartCondText", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("StartCondSpec", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("StopCondText", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("StopCondSpec", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInMain("StopCondJudgeAt", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInMain("ExecCond", ESDataTypes.eString, "", "", 1500);
            AddFldInMain("DistinctFromSelf", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            // RtId and RuleName together form the alternate key, so one rule name may occur under
            // several RtId values but only once under each. CheckUnique checks against the values
            // _SetBO puts in these columns.
            MainTable.AddAk("RtId,RuleName");
            #endregion

            #region sub: ES_RuleProcedure
            // The One2One row holds the procedure-specific columns that the main view shows
            // read-only. _SetBO always writes it at row 0.
            AddSubTable("ES_RuleProcedure"
                , viewName: ""
                , tableNameDisp: ""
                , db: ""
                , getIt: false
                , saveAction: BOSet.Enum_SaveAction.add_upd
                , relaType: BOSet.Enum_RelaType.One2One
                , tableAlias: ""
                , dftOrderFlds: ""
                );
            AddFldInSub("ES_RuleProcedure", "RuleId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, isPk: true);
            AddFldInSub("ES_RuleProcedure", "RttIdDest", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleProcedure", "SDts", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
            AddFldInSub("ES_RuleProcedure", "JoinCond", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000);
            AddFldInSub("ES_RuleProcedure", "HInterval", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleProcedure", "IntervalUnit", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleProcedure", "StartCondText", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_RuleProcedure", "StartCondSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_RuleProcedure", "StopCondText", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_RuleProcedure", "StopCondSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
            AddFldInSub("ES_RuleProcedure", "StopCondJudgeAt", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // ProcedureName, SqlObjectType and RecordsetCols receive what GetSqlObjectInfo
            // discovered about the object and stored in SqlObjectInfo.
            AddFldInSub("ES_RuleProcedure", "ProcedureName", ESDataTypes.eString, "", "", 500);
            AddFldInSub("ES_RuleProcedure", "SqlObjectType", ESDataTypes.eInt, "", "", 0);
            AddFldInSub("ES_RuleProcedure", "RecordsetCols", ESDataTypes.eString, "", "", 4000);
            AddFldInSub("ES_RuleProcedure", "IfClearDataFld", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleProcedure", "IfDelRow", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleProcedure", "FillIfNotMatch", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleProcedure", "FillAtTop", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleProcedure", "DistinctFromSelf", ESDataTypes.eInt, "", "", 0);
            AddFldInSub("ES_RuleProcedure", "UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);

            // Every sub-table is tied to the main row through RuleId, the column each _GetBO_*
            // helper matches on when picking rows for one rule.
            AddFk("ES_RuleProcedure", "RuleId", "RuleId");
            #endregion

            #region sub: ES_RuleProcedureParam
            // Parameters are One2Many and ordered by Num. The key RuleId plus Name lets a
            // parameter name appear only once per rule.
            AddSubTable("ES_RuleProcedureParam"
                , viewName: "ES_v_RuleProcedureParam"
                , tableNameDisp: ""
                , db: ""
                , getIt: true
                , saveAction: BOSet.Enum_SaveAction.add_upd
                , relaType: BOSet.Enum_RelaType.One2Many
                , tableAlias: ""
                , dftOrderFlds: "Num"
                );
            AddFldInSub("ES_RuleProcedureParam", "RuleId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, isPk: true);
            AddFldInSub("ES_RuleProcedureParam", "Name", ESDataTypes.eString, "", "", 100, isPk: true);
            AddFldInSub("ES_RuleProcedureParam", "DataType", ESDataTypes.eString, "", "", 100);
            AddFldInSub("ES_RuleProcedureParam", "L", ESDataTypes.eInt, "", "", 0);
            AddFldInSub("ES_RuleProcedureParam", "D", ESDataTypes.eInt, "", "", 0);
            AddFldInSub("ES_RuleProcedureParam", "IsOutput", ESDataTypes.eInt, "", "", 0);
            AddFldInSub("ES_RuleProcedureParam", "InputExpr", ESDataTypes.eString, "", "", 4000);
            AddFldInSub("ES_RuleProcedureParam", "Num", ESDataTypes.eInt, "", "", 0);
            AddFldInSub("ES_RuleProcedureParam", "RtfIdDest", ESDataTypes.eInt, "", "", 0);
            AddFldInSub("ES_RuleProcedureParam", "UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            // FldName and BaseType describe the destination field named by RtfIdDest. They are
            // read into the parameter's FillItem but never written back.
            AddFldInSub("ES_RuleProcedureParam", "FldName", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInSub("ES_RuleProcedureParam", "BaseType", ESDataTypes.eInt, "", "", 0, isReadonly: true);

            AddFk("ES_RuleProcedureParam", "RuleId", "RuleId");
            #endregion

            #region sub: ES_RuleFill
            // Fill items are ordered by Num. RtfIdDest is part of the key, so a rule has at most
            // one fill row per destination field.
            AddSubTable("ES_RuleFill"
                , viewName: "ES_v_RuleFill"
                , tableNameDisp: ""
                , db: ""
                , getIt: true
                , saveAction: BOSet.Enum_SaveAction.add_upd
                , relaType: BOSet.Enum_RelaType.One2Many
                , tableAlias: ""
                , dftOrderFlds: "Num"
                );
            AddFldInSub("ES_RuleFill", "RuleId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, isPk: true);
            AddFldInSub("ES_RuleFill", "RtfIdDest", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, isPk: true);
            AddFldInSub("ES_RuleFill", "Expr", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 5000);
            AddFldInSub("ES_RuleFill", "Op", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleFill", "Num", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleFill", "Locked", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleFill", "UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
            AddFldInSub("ES_RuleFill", "FldName", ESDataTypes.eString, "", "", 0, isReadonly: true);
            AddFldInSub("ES_RuleFill", "BaseType", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInSub("ES_RuleFill", "HeadMark", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInSub("ES_RuleFill", "SheetId", ESDataTypes.eInt, "", "", 0, isReadonly: true);
            AddFldInSub("ES_RuleFill", "SpecialBaseType", ESDataTypes.eInt, "", "", 0, isReadonly: true);

            AddFk("ES_RuleFill", "RuleId", "RuleId");
            #endregion

            #region sub: ES_WftRules
            // Task links for the rule. The read-only TName supplies WftNames on load.
            AddSubTable("ES_WftRules"
                , viewName: "ES_v_WftRules"
                , tableNameDisp: ""
                , db: ""
                , getIt: true
            , saveAction: BOSet.Enum_SaveAction.add_upd
                , relaType: BOSet.Enum_RelaType.One2Many
                , tableAlias: ""
                , dftOrderFlds: ""
                );
            AddFldInSub("ES_WftRules", "RuleId", ESDataTypes.eString);
            AddFldInSub("ES_WftRules", "TId", ESDataTypes.eInt);
            AddFldInSub("ES_WftRules", "TName", ESDataTypes.eString, isReadonly: true);
            AddFldInSub("ES_WftRules", "UpdTime", ESDataTypes.eDateTime);

            AddFk("ES_WftRules", "RuleId", "RuleId");
            #endregion

            #region sub: ES_RuleRel_Dt
            // The four ES_RuleRel_* tables are only written. _SetBO fills them from x.Rela, and
            // _GetBO never reads them back.
            AddSubTable("ES_RuleRel_Dt"
                , viewName: ""
                , tableNameDisp: ""
                , db: ""
                , getIt: false
                , saveAction: BOSet.Enum_SaveAction.add_upd
                , relaType: BOSet.Enum_RelaType.One2Many
                , tableAlias: ""
                , dftOrderFlds: ""
                );
            AddFldInSub("ES_RuleRel_Dt", "RuleId", ESDataTypes.eString, "", "", 20);
            AddFldInSub("ES_RuleRel_Dt", "DtId", ESDataTypes.eInt);
            AddFldInSub("ES_RuleRel_Dt", "UpdTime", ESDataTypes.eDateTime);

            AddFk("ES_RuleRel_Dt", "RuleId", "RuleId");
            #endregion

            #region sub: ES_RuleRel_DtFld
            AddSubTable("ES_RuleRel_DtFld"
                , viewName: ""
                , tableNameDisp: ""
                , db: ""
                , getIt: false
                , saveAction: BOSet.Enum_SaveAction.add_upd
                , relaType: BOSet.Enum_RelaType.One2Many
                , tableAlias: ""
                , dftOrderFlds: ""
                );
            AddFldInSub("ES_RuleRel_DtFld", "RuleId", ESDataTypes.eString, "", "", 20);
            AddFldInSub("ES_RuleRel_DtFld", "FldId", ESDataTypes.eInt);
            AddFldInSub("ES_RuleRel_DtFld", "UpdTime", ESDataTypes.eDateTime);

            AddFk("ES_RuleRel_DtFld", "RuleId", "RuleId");
            #endregion

            #region sub: ES_RuleRel_Rtts
            AddSubTable("ES_RuleRel_Rtts"
                , viewName: ""
                , tableNameDisp: ""
                , db: ""
                , getIt: false
                , saveAction: BOSet.Enum_SaveAction.add_upd
                , relaType: BOSet.Enum_RelaType.One2Many
                , tableAlias: ""
                , dftOrderFlds: ""
                );
            AddFldInSub("ES_RuleRel_Rtts", "RuleId", ESDataTypes.eString, "", "", 20);
            AddFldInSub("ES_RuleRel_Rtts", "RttId", ESDataTypes.eInt);
            AddFldInSub("ES_RuleRel_Rtts", "UpdTime", ESDataTypes.eDateTime);

            AddFk("ES_RuleRel_Rtts", "RuleId", "RuleId");
            #endregion

            #region sub: ES_RuleRel_Rtfs
            AddSubTable("ES_RuleRel_Rtfs"
                , viewName: ""
                , tableNameDisp: ""
                , db: ""
                , getIt: false
                , saveAction: BOSet.Enum_SaveAction.add_upd
                , relaType: BOSet.Enum_RelaType.One2Many
                , tableAlias: ""
                , dftOrderFlds: ""
                );
            AddFldInSub("ES_RuleRel_Rtfs", "RuleId", ESDataTypes.eString, "", "", 20);
            AddFldInSub("ES_RuleRel_Rtfs", "RtfId", ESDataTypes.eInt);
            AddFldInSub("ES_RuleRel_Rtfs", "UpdTime", ESDataTypes.eDateTime);

            AddFk("ES_RuleRel_Rtfs", "RuleId", "RuleId");
            #endregion
        }
        #endregion

        #region private MainTable&subtable->one-bo
        /// <summary>
        /// 从当前纪录获取查询存储过程/函数规则
        /// </summary>
        /// <returns></returns>
        protected cRuleProcedure _GetBO(int index = 0)
        {
            // ExistsInDB is set because every object built here comes from a stored row. FromXml_
            // relies on it to choose Update rather than Add.
            cRuleProcedure x = new cRuleProcedure();
            x.ExistsInDB = true;
            x.RuleId = MainTable.GetFldValue<string>("RuleId", index);
            // RuleId_0 and RuleName_0 keep the loaded values. _SetBO passes them next to the
            // current values when it writes the key and name columns.
            x.RuleId_0 = x.RuleId;
            x.RtId = MainTable.GetFldValue<string>("RtId", index);
            x.RuleName = MainTable.GetFldValue<string>("RuleName", index);
            x.RuleName_0 = x.RuleName;
            x.RuleDesc = MainTable.GetFldValue<string>("RuleDesc", index);
            // Enum fields are stored as integers and cast back here. No range check is made on the
            // stored number.
            x.RuleType = (Enum_RuleType)MainTable.GetFldValue<int>("RuleType", index);
            x.RuleSpec = MainTable.GetFldValue<string>("RuleSpec", index);
            x.AppOrder = MainTable.GetFldValue<int>("AppOrder", index);
            x.Op = MainTable.GetFldValue<string>("Op", index);
            x.FilterCond = MainTable.GetFldValue<string>("FilterCond", index);
            x.WftIds = MainTable.GetFldValue<string>("TIds", index);
            x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
            x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
            x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
            x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
            x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
            x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
            x.Ver = MainTable.GetFldValue<int>("Ver", index);
            // Here any non-zero value counts as true. AppHide, AppVBA and AppMenu below count only
            // a stored 1 as true, so a stored 2 reads as true for these flags but false for those
            // three.
            x.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", index) != 0;
            x.DistinctFromSelf = MainTable.GetFldValue<int>("DistinctFromSelf", index) != 0;

            // These procedure-specific values come from read-only view columns. On save they go to
            // ES_RuleProcedure, not to the main table.
            x.Dts = MainTable.GetFldValue<string>("SDts", index);
            x.JoinCond = MainTable.GetFldValue<string>("JoinCond", index);
            x.AppHide = MainTable.GetFldValue<int>("AppHide", index)==1;
            x.AppVBA = MainTable.GetFldValue<int>("AppVBA", index)==1;
            x.AppMenu = MainTable.GetFldValue<int>("AppMenu", index)==1;
            x.HInterval = MainTable.GetFldValue<int>("HInterval", index);
            x.IntervalUnit = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("IntervalUnit", index);
            x.StartCondText = MainTable.GetFldValue<string>("StartCondText", index);
            x.StartCondSpec = MainTable.GetFldValue<string>("StartCondSpec", index);
            x.StopCondText = MainTable.GetFldValue<string>("StopCondText", index);
            x.StopCondSpec = MainTable.GetFldValue<string>("StopCondSpec", index);
            x.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)MainTable.GetFldValue<int>("StopCondJudgeAt", index);
            x.RuleRemark = MainTable.GetFldValue<string>("RuleRemark", index);
            x.ExecCond = MainTable.GetFldValue<string>("ExecCond", index);

            // SqlObjectInfo keeps the name, kind and result columns of the called procedure or
            // function, as filled by GetSqlObjectInfo or FromXml_.
            x.SqlObjectInfo.Name = MainTable.GetFldValue<string>("ProcedureName", index);
            x.SqlObjectInfo.Type = (Enum_SqlObjectType)MainTable.GetFldValue<int>("SqlObjectType", index);
            x.SqlObjectInfo.RecordsetCols = MainTable.GetFldValue<string>("RecordsetCols", index);            //数据库返回的记录集的字段
            x.RttIdDest = MainTable.GetFldValue<int>("RttIdDest", index);

            // DtName and Style describe the destination table and are only read. FromXml_ sets the
            // matching properties from the table repository instead.
            x.DtNameDest = MainTable.GetFldValue<string>("DtName", index);
            x.DestTabStyle = (CESEnum_TabStyle)MainTable.GetFldValue<int>("Style", index);
            x.FillManner.IfClearDataFld = MainTable.GetFldValue<int>("IfClearDataFld", index) != 0;
            x.FillManner.IfDelRow = MainTable.GetFldValue<int>("IfDelRow", index) != 0;
            x.FillManner.FillIfNotMatch = MainTable.GetFldValue<int>("FillIfNotMatch", index) != 0;
            x.FillManner.FillAtTop = MainTable.GetFldValue<int>("FillAtTop", index) != 0;
            // UnFilterBeforeClear is the one FillManner flag stored in the main table. The other
            // four go to ES_RuleProcedure.
            x.FillManner.UnFilterBeforeClear = MainTable.GetFldValue<int>("UnFilterBeforeClear", index) != 0;

            // The sub-table helpers run last and take only rows whose RuleId matches x. After a
            // list query the sub-tables hold rows for every loaded rule, not just this one.
            _GetBO_Wft(ref x);
            _GetBO_FillManner(ref x);
            _GetBO_ParamSet(ref x);

            return x;
        }
        /// <summary>
        /// 取规则的作用任务信息
        /// </summary>
        private void _GetBO_Wft(ref cRuleProcedure x)
        {
            // Ids and names are built with a leading comma and trimmed afterwards. TId rows 3 and
            // 7 give ",3,7", which becomes "3,7".
            string sIds = "";
            string sNames = "";
            BOTable dt = SubTable("ES_WftRules");
            for (int i = 0; i < dt.RecordNum; i++)
            {
                if (dt.GetFldText("RuleId", i) != x.RuleId)
                {
                    continue;
                }
                sIds += "," + dt.GetFldText("TId", i);
                sNames += "," + dt.GetFldText("TName", i);
            }
            // Both strings grow in step, so testing sIds alone decides the trim for both. With no
            // matching rows both stay empty and still overwrite the TIds value read earlier.
            if (!string.IsNullOrEmpty(sIds))
            {
                sIds = sIds.Substring(1);
                sNames = sNames.Substring(1);
            }
            x.WftIds = sIds;
            x.WftNames = sNames;

            return;
        }
        /// <summary>
        /// 取回填方式的值
        /// </summary>
        private void _GetBO_FillManner(ref cRuleProcedure x)
        {
            // Only rows belonging to x become fill items. Each item carries the read-only view
            // columns as well as the stored ones.
            BOTable dt = SubTable("ES_RuleFill");
            ESRuleQry_FillItem item;
            for (int i = 0; i < dt.RecordNum; i++)
            {
                if (dt.GetFldText("RuleId", i) != x.RuleId)
                {
                    continue;
                }
                item = new ESRuleQry_FillItem();
                item.RtfIdDest = dt.GetFldValue<int>("RtfIdDest", i);
                item.Expr = dt.GetFldValue<string>("Expr", i);
                item.Op = (Enum_RuleFillOp)dt.GetFldValue<int>("Op", i);
                item.Num = dt.GetFldValue<int>("Num",i);
                item.FldName = dt.GetFldValue<string>("FldName", i);
                item.BaseType = (CESEnum_BaseType)dt.GetFldValue<int>("BaseType", i);
                item.HeadMark = dt.GetFldValue<int>("HeadMark", i);
                item.SheetId = dt.GetFldValue<int>("SheetId", i);
                item.SpecialBaseType = (CESEnum_SpecialBaseType)dt.GetFldValue<int>("SpecialBaseType", i);
                // FillManner is keyed by the item's Expr, so the key is the expression text, not
                // the destination field id.
                x.FillManner.Add(item.Expr, item);
            }
            // MakeDesc runs once, after every item is in, so the description covers the full set.
            x.FillManner.MakeDesc();

            return;
        }
        /// <summary>
        /// 取参数设置值
        /// </summary>
        private void _GetBO_ParamSet(ref cRuleProcedure x)
        {
            // Parameters are collected the same way as fill items, matching on RuleId row by row.
            BOTable dt = SubTable("ES_RuleProcedureParam");
            ESRuleProcedure_Param item;
            for (int i = 0; i < dt.RecordNum; i++)
            {
                if (dt.GetFldText("RuleId",i)!=x.RuleId)
                {
                    continue;
                }
                item = new ESRuleProcedure_Param();
                item.Name = dt.GetFldValue<string>("Name", i);
                item.DataType = dt.GetFldValue<string>("DataType", i);
                item.L = dt.GetFldValue<int>("L", i);
                item.D = dt.GetFldValue<int>("D", i);
                // IsOutput counts only a stored 1 as true.
                item.IsOutput = dt.GetFldValue<int>("IsOutput", i) == 1;
                item.InputExpr = dt.GetFldValue<string>("InputExpr", i);
                item.Num = dt.GetFldValue<int>("Num", i);

                // The parameter's fill item names the destination field. FldName and BaseType come
                // from the view, and only RtfIdDest is saved back.
                item.FillItem.RtfIdDest = dt.GetFldValue<int>("RtfIdDest", i);
                item.FillItem.FldName = dt.GetFldValue<string>("FldName", i);
                item.FillItem.BaseType = (CESEnum_BaseType)dt.GetFldValue<int>("BaseType", i);

                x.ParamSet.Add(item);
            }
            // The parameter description is built once the set is complete.
            x.ParamSet.MakeDesc();

            return;
        }
        /// <summary>
        /// 将查询存储过程/函数规则保存到MainTable&subtable
        /// </summary>
        protected void _SetBO(cRuleProcedure x)
        {
            // Starts from cleared values, then writes this rule into row 0 of the main table. i
            // stays 0 for the whole method.
            ClearValues();
            int i = 0;

            #region ES_Rules
            //***************************************************
            MainTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0);
            // RuleId above and RuleName below pass their loaded _0 copies as the third argument,
            // and RtId passes its own value. All the other columns pass the row index i there.
            MainTable.SetFldValue("RtId", x.RtId, x.RtId);
            MainTable.SetFldValue("RuleName", x.RuleName, x.RuleName_0);

            MainTable.SetFldValue("RuleDesc", x.RuleDesc, i);
            MainTable.SetFldValue("RuleType", x.RuleType, i);
            MainTable.SetFldValue("RuleSpec", x.RuleSpec, i);
            MainTable.SetFldValue("AppOrder", x.AppOrder, i);
            MainTable.SetFldValue("Op", x.Op, i);
            MainTable.SetFldValue("FilterCond", x.FilterCond, i);
            // TIds keeps the id list as text. The ES_WftRules rows below store the same ids one
            // per row.
            MainTable.SetFldValue("TIds", x.WftIds, i);
            MainTable.SetFldValue("CreTime", x.CreTime, i);
            MainTable.SetFldValue("CreUId", x.CreUid, i);
            MainTable.SetFldValue("CreUName", x.CreUName, i);
            MainTable.SetFldValue("UpdTime", x.UpdTime, i);
            MainTable.SetFldValue("UpdUId", x.UpdUid, i);
            MainTable.SetFldValue("UpdUName", x.UpdUName, i);
            MainTable.SetFldValue("Ver", x.Ver, i);
            // Booleans are stored as 1 or 0, which matches how _GetBO reads them back.
            MainTable.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0, i);
            MainTable.SetFldValue("AppHide", x.AppHide ? 1 : 0, i);
            MainTable.SetFldValue("AppMenu", x.AppMenu ? 1 : 0, i);
            MainTable.SetFldValue("AppVBA", x.AppVBA ? 1 : 0, i);
            MainTable.SetFldValue("RuleRemark", x.RuleRemark, i);
            MainTable.SetFldValue("ExecCond", x.ExecCond, i);
            MainTable.SetFldValue("UnFilterBeforeClear", x.FillManner.UnFilterBeforeClear ? 1 : 0, i);
            #endregion

            #region ES_WftRules
            BOTable dt = null;
            // An empty WftIds writes no task rows. Otherwise "3,7" gives TId 3 in row 0 and TId 7
            // in row 1. An empty or non-numeric item, as in "3,,7", makes int.Parse throw, and the
            // caller's catch turns that into an error.
            if (!string.IsNullOrEmpty(x.WftIds))
            {
                dt = SubTable("ES_WftRules");
                string[] tIds = x.WftIds.Split(',');
                for (int j = 0; j < tIds.Length; j++)
                {
                    dt.SetFldValue("TId", int.Parse(tIds[j]), j);
                    dt.SetFldValue("RuleId", x.RuleId, j);
                }
            }
            #endregion

            #region ES_RuleProcedure
            // The One2One row reuses dt. Its RuleId is written with the _0 copy, like the main
            // key.
            dt = SubTable("ES_RuleProcedure");
            dt.SetFldValue("RuleId", x.RuleId, x.RuleId_0);
            dt.SetFldValue("RttIdDest", x.RttIdDest, i);
            dt.SetFldValue("SDts", x.Dts, i);
            dt.SetFldValue("JoinCond", x.JoinCond, i);
            dt.SetFldValue("HInterval", x.HInterval, i);
            // Enum values are cast to int before storing, so _GetBO can cast them back.
            dt.SetFldValue("IntervalUnit", (int)x.IntervalUnit, i);
            dt.SetFldValue("StartCondText", x.StartCondText, i);
            dt.SetFldValue("StartCondSpec", x.StartCondSpec, i);
            dt.SetFldValue("StopCondText", x.StopCondText, i);
            dt.SetFldValue("StopCondSpec", x.StopCondSpec, i);
            dt.SetFldValue("StopCondJudgeAt", (int)x.StopCondJudgeAt, i);

            dt.SetFldValue("ProcedureName", x.SqlObjectInfo.Name, i);
            dt.SetFldValue("SqlObjectType", (int)x.SqlObjectInfo.Type, i);
            dt.SetFldValue("RecordsetCols", x.SqlObjectInfo.RecordsetCols, i);
                        
            dt.SetFldValue("IfClearDataFld", x.FillManner.IfClearDataFld ? 1 : 0, i);
            dt.SetFldValue("IfDelRow", x.FillManner.IfDelRow ? 1 : 0, i);
            dt.SetFldValue("FillIfNotMatch", x.FillManner.FillIfNotMatch ? 1 : 0, i);
            dt.SetFldValue("FillAtTop", x.FillManner.FillAtTop ? 1 : 0, i);
            dt.SetFldValue("DistinctFromSelf", x.DistinctFromSelf ? 1 : 0, i);
            #endregion

            #region ES_RuleProcedureParam
            // j1 starts at -1 and is raised before use, so the first parameter lands in row 0 and
            // rows stay consecutive.
            int j1 = -1;
            dt = SubTable("ES_RuleProcedureParam");
            foreach (ESRuleProcedure_Param item in x.ParamSet)
            {
                j1++;
                dt.SetFldValue("RuleId", x.RuleId, j1);
                dt.SetFldValue("Name", item.Name, j1);
                dt.SetFldValue("DataType", item.DataType, j1);
                dt.SetFldValue("L", item.L, j1);
                dt.SetFldValue("D", item.D, j1);
                // IsOutput is passed as a bool here, while _GetBO reads it back as an integer
                // equal to 1.
                dt.SetFldValue("IsOutput", item.IsOutput, j1);
                dt.SetFldValue("InputExpr", item.InputExpr, j1);
                dt.SetFldValue("Num", item.Num, j1);
                dt.SetFldValue("RtfIdDest", item.FillItem.RtfIdDest, j1);
            }
            #endregion

            #region ES_RuleFill
            // Fill rows restart at row 0 in their own sub-table.
            j1 = -1;
            dt = SubTable("ES_RuleFill");
            foreach (ESRuleQry_FillItem item in x.FillManner)
            {
                j1++;
                dt.SetFldValue("RuleId", x.RuleId, j1);
                dt.SetFldValue("RtfIdDest", item.RtfIdDest, j1);
                dt.SetFldValue("Expr", item.Expr, j1);
                dt.SetFldValue("Op", item.Op, j1);
                dt.SetFldValue("Num", item.Num, j1);
                // Every saved fill row gets Locked 0, whatever was loaded before.
                dt.SetFldValue("Locked", 0, j1);
            }
            #endregion

            #region 规则关联
            // Relation lists work like WftIds. Each comma-separated id becomes one row, an empty
            // list writes nothing, and a non-integer item throws.
            if (!string.IsNullOrEmpty(x.Rela.RelaRtts))
            {
                dt = SubTable("ES_RuleRel_Rtts");
                string[] relaRtts = x.Rela.RelaRtts.Split(',');
                for (int j = 0; j < relaRtts.Length; j++)
                {
                    dt.SetFldValue("RuleId", x.RuleId, j);
                    dt.SetFldValue("RttId", int.Parse(relaRtts[j]), j);
                }
            }
            if (!string.IsNullOrEmpty(x.Rela.RelaRtfs))
            {
                dt = SubTable("ES_RuleRel_Rtfs");
                string[] relaRtfs = x.Rela.RelaRtfs.Split(',');
                for (int j = 0; j < relaRtfs.Length; j++)
                {
                    dt.SetFldValue("RuleId", x.RuleId, j);
                    dt.SetFldValue("RtfId", int.Parse(relaRtfs[j]), j);
                }
            }
            if (!string.IsNullOrEmpty(x.Rela.RelaDataTables))
            {
                dt = SubTable("ES_RuleRel_Dt");
                string[] relaDts = x.Rela.RelaDataTables.Split(',');
                for (int j = 0; j < relaDts.Length; j++)
                {
                    dt.SetFldValue("RuleId", x.RuleId, j);
                    dt.SetFldValue("DtId", int.Parse(relaDts[j]), j);
                }
            }
            if (!string.IsNullOrEmpty(x.Rela.RelaDataFields))
            {
                dt = SubTable("ES_RuleRel_DtFld");
                string[] relaDtFlds = x.Rela.RelaDataFields.Split(',');
                for (int j = 0; j < relaDtFlds.Length; j++)
                {
                    dt.SetFldValue("RuleId", x.RuleId, j);
                    dt.SetFldValue("FldId", int.Parse(relaDtFlds[j]), j);
                }
            }
            #endregion
        }
        #endregion

        #region public operations
        /// <summary>
        /// 获取查询存储过程/函数规则
        /// </summary>
        /// <param name="id">UUID</param>
        public cRuleProcedure GetOne(string id)
        {
            // Resets values and filters so nothing left from an earlier call can narrow this
            // lookup. Null means the base GetOne found no row or failed.
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", id);
            if (!GetOne(false, "", "", true))
            {
                return null;
            }
            return _GetBO(0);
        }
        /// <summary>
        /// 获取查询存储过程/函数规则
        /// </summary>
        /// <param name="name">名称</param>
        /// <param name="rtId">数据源</param>
        public cRuleProcedure GetOne(string name,string rtId)
        {
            // Looks the rule up by the RtId and RuleName pair that makes up the alternate key.
            // Returns null when no row matches.
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleName", name);
            MainTable.SetFilter("RtId", rtId);
            if (!GetOne(false, "", "", true))
            {
                return null;
            }
            return _GetBO(0);
        }
        /// <summary>
        /// 获取查询存储过程/函数规则列表
        /// </summary>
        /// <param name="ruleIds">规则标识UUID列表，为空表示不过滤， 否则作为in条件进行过滤</param>
        /// <param name="containDisabled">过滤器中是否需要包含禁用的对象</param>
        public cRuleProcedures GetList(string ruleIds = "", bool containDisabled = false)
        {
            try
            {
                ClearValuesAndFilter();
                if (!string.IsNullOrEmpty(ruleIds))
                {
                    // A non-empty ruleIds becomes an IN filter on RuleId. An empty string leaves
                    // the ids unfiltered.
                    MainTable.SetFilterIn("RuleId", ruleIds);
                }
                if (!containDisabled)
                {
                    // When disabled rules are excluded, rows are filtered on Op with the "not
                    // like" operator against "9".
                    MainTable.SetFilter("Op", "9", "not like");
                }
                if (!GetList(true))
                {
                    return null;
                }

                // Objects are built right after the query, while MainTable still holds the rows.
                // Any exception, including one from _GetBO, gives null with the message recorded.
                cRuleProcedures X = new cRuleProcedures();
                for (int i = 0; i < MainTable.RecordNum; i++)
                {
                    X.Add(_GetBO(i));
                }
                return X;
            }
            catch (Exception ex)
            {
                SetErr("Error in cRuleProcedure.GetList:" + ex.Message, CESEnum_ErrType.Customed);
                return null;
            }
        }
        /// <summary>
        /// 获取查询存储过程/函数规则列表
        /// </summary>
        /// <param name="filter">过滤器</param>
        public cRuleProcedures GetList(CESType_FilterRule filter)
        {
            ClearValues();
            bool filtered = true;
            // AssignFilter_ may clear filtered, which then decides how the base GetList runs.
            AssignFilter_(filter, ref filtered);

            if (!GetList(filtered))
            {
                return null;
            }

            cRuleProcedures X = new cRuleProcedures();
            cRuleProcedure xx = null;
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                xx = _GetBO(i);
                // Here disabled rules are dropped in memory rather than in the query. A rule is
                // skipped when its comma-separated Op holds the item "9" and the filter does not
                // ask for disabled rules.
                if (!filter.ContainDisabled
                    && Pubfunc.f_itemExists("9", xx.Op, ","))
                {
                    continue;
                }
                // The result is keyed by RuleId.
                X.Add(xx.RuleId, xx);
            }
            return X;
        }

        /// <summary>
        /// 增加查询存储过程/函数规则
        /// </summary>
        /// <param name="x">查询存储过程/函数规则</param>
        /// <param name="dba">数据库连接对象,连接对象不为空，则介入该连接对象的事务中，否则单独建立新的事务</param>
        /// <param name="tabNames">数据表们名，逗号隔开，为空则过滤其中的&区间、=区间、>区间、<区间的start和stop条件</param>
        /// <param name="fldNames">字段名们，逗号隔开，为空则过滤其中的&区间条件</param>
        public bool Add(ref cRuleProcedure x, CLDBCommon.IDBAccessor dba = null, string tabNames = "",string fldNames="")
        {
            // tmpOK is shared by BeginTrans, CommitTrans and EndTrans. EndTrans runs in finally,
            // so every early return and exception below still ends the transaction.
            bool tmpOK = false;
            try
            {
                ClearErr();
                // With a caller's accessor, the work joins that connection's transaction.
                // Otherwise BeginTrans starts one of its own.
                if(!(dba is null))
                {
                    JoinTrans(dba);
                }
                BeginTrans(ref tmpOK);
                // The compatibility mode is set before GetSpec_, which builds the rule's spec text
                // for the current connection.
                x.DBCompatibilityMode = DBHelper.GetDBCompMode(m_oDba);
                string sRuleSpec = x.GetSpec_(m_oConnState);
                // Spec builders report errors through x.ErrInfo rather than by throwing. Each step
                // is therefore checked, and the error is copied to this repository before
                // returning false.
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    return false;
                }
                x.RuleSpec = sRuleSpec;
                
                // Start and stop specs are built only when their condition text is present.
                // Otherwise the specs already on x are saved unchanged.
                if(!string.IsNullOrEmpty(x.StartCondText))
                {
                    x.StartCondSpec = x.GetStartCondSpec_(m_oConnState, tabNames, fldNames);
                    if(x.ErrInfo.HasError())
                    {
                        SetErr(x.ErrInfo);
                        return false;
                    }
                }
                if (!string.IsNullOrEmpty(x.StopCondText))
                {
                    x.StopCondSpec = x.GetStopCondSpec_(m_oConnState, tabNames, fldNames);
                    if (x.ErrInfo.HasError())
                    {
                        SetErr(x.ErrInfo);
                        return false;
                    }
                }

                // A rule without an id gets a system-generated one. A rule that already has an id
                // has its Ver raised instead, for example from 3 to 4.
                if (string.IsNullOrEmpty(x.RuleId))
                {
                    x.RuleId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRuleId);
                }
                else {
                    x.Ver = x.Ver + 1;
                }
                // AppOrder goes after the highest one under the same RtId: a maximum of 5 gives 6.
                // This must run before _SetBO, because _GetMaxAppOrder clears and reuses MainTable
                // and would wipe values written earlier.
                x.AppOrder = _GetMaxAppOrder(x.RtId) + 1;
                _SetBO(x);
                // The base Add saves the main and sub-table rows that _SetBO just wrote.
                if (!Add(false, "", true))
                {
                    return false;
                }
                // The logged message pair depends on the rule type. GetErrMsg fills the message
                // with the rule name, and the entry is tied to the rule's RtId.
                if(x.RuleType == Enum_RuleType.eRuleProcedureQry)
                {
                    LogAction(87000, GetErrMsg(87001, new string[] { x.RuleName })
                        , CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);
                }
                else {
                    LogAction(87006, GetErrMsg(87007, new string[] { x.RuleName })
                        , CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);
                }
                // AfterSave_ runs only after a successful commit.
                bool result = CommitTrans(ref tmpOK);
                if (result)
                {
                    x.AfterSave_();
                }
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions, such as int.Parse failures inside _SetBO or the ESProgException from
                // _GetMaxAppOrder, become a false result with the message recorded.
                SetErr("Error in cRuleProcedure.Add: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally { EndTrans(tmpOK); }
        }
        /// <summary>
        /// 获取指定数据源的最大的应用子优先级
        /// </summary>
        /// <param name="rtId"></param>
        /// <returns></returns>
        private int _GetMaxAppOrder(string rtId)
        {
            // Resets MainTable and loads AppOrder for the RtId in descending order, so row 0 holds
            // the highest value.
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId);
            if (!MainTable.GetList(false, "AppOrder", "AppOrder desc", false, 1))
            {
                // A failed query throws instead of returning, so Add's catch records the error.
                throw new ESProgException("Error in cRuleProcedure._GetMaxAppOrder: " + MainTable.ErrDescription);
            }
            // With no rules under this RtId the result is 0, so the first rule gets AppOrder 1.
            if (MainTable.RecordNum == 0)
            {
                return 0;
            }
            return MainTable.GetFldValue<int>("AppOrder", 0);
        }

        /// <summary>
        /// 修改规则
        /// </summary>
        /// <param name="x">查询存储过程/函数规则</param>
        /// <param name="dba">数据库连接对象,连接对象不为空，则介入该连接对象的事务中，否则单独建立新的事务</param>
        /// <param name="replaceDtName">替换的数据源名</param>
        /// <param name="replaceFldNames">替换的字段名</param>
        public bool Update(ref cRuleProcedure x, CLDBCommon.IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
        {
            bool tmpOK = false;
            try
            {
                // Clears x.ErrInfo first, so errors left from an earlier call are not taken for
                // new ones.
                x.ErrInfo.Reset();
                if (!(dba is null))
                {
                    JoinTrans(dba);
                }
                BeginTrans(ref tmpOK);
                x.DBCompatibilityMode = DBHelper.GetDBCompMode(m_oDba);
                // Unlike Add, all three specs are rebuilt on every update, with the replacement
                // names passed through.
                x.RuleSpec = x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
                if (x.ErrInfo.HasError())
                {
                    // When names are being replaced, the error gets the rule's RtId and name
                    // appended, for example "(R1,Sales)". This lets a failing rule be found among
                    // many refreshed in one pass.
                    if(replaceDtName!="" || replaceFldNames!="")
                    {
                        x.ErrInfo.AppendErrMsg("(" + x.RtId + "," + x.RuleName + ")");                    
                    }
                    SetErr(x.ErrInfo);
                    return false;
                }

                x.StartCondSpec = x.GetStartCondSpec_(m_oConnState, replaceDtName, replaceFldNames);
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    return false;
                }

                x.StopCondSpec = x.GetStopCondSpec_(m_oConnState, replaceDtName, replaceFldNames);
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    return false;
                }

                // Ver rises by one on every update, before _SetBO copies it into the row.
                x.Ver = x.Ver + 1;
                _SetBO(x);
                // Update keeps the AppOrder already on x. Only Add assigns a new one.
                if (!Update(false))
                {
                    return false;
                }
                if (x.RuleType == Enum_RuleType.eRuleProcedureQry)
                {
                    LogAction(87004, GetErrMsg(87005, new string[] { x.RuleName })
                        , CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);
                }
                else {
                    LogAction(87010, GetErrMsg(87011, new string[] { x.RuleName })
                        , CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);
                }
                bool result = CommitTrans(ref tmpOK);
                if (result)
                {
                    x.AfterSave_();
                }
                return result;
            }
            catch (Exception ex)
            {
                SetErr("Error in cRuleProcedure.Update: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally { EndTrans(tmpOK); }
        }
        /// <summary>
        /// 删除指定的查询存储过程/函数规则
        /// </summary>
        /// <param name="ruleId">规则标识</param>
        /// <param name="dba">数据库连接对象,连接对象不为空，则介入该连接对象的事务中，否则单独建立新的事务</param>
        public bool Delete(string ruleId, CLDBCommon.IDBAccessor dba = null)
        {
            bool tmpOK = false;
            try
            {
                // Name, RtId and type are read before deleting because the log entry afterwards
                // needs them, and the row is gone by then.
                ClearValuesAndFilter();
                MainTable.SetFilter("RuleId", ruleId);
                // A missing or unreadable rule throws via ThrowError, and the catch turns that
                // into false.
                if (!MainTable.GetOne("RuleName,RtId,RuleType"))
                {
                    ThrowError(MainTable.ErrInfo);
                }

                string sName = MainTable.GetFldValue<string>("RuleName", 0);
                string sRtId = MainTable.GetFldValue<string>("RtId", 0);
                Enum_RuleType rt =(Enum_RuleType)MainTable.GetFldValue<int>("RuleType", 0);

                if (!(dba is null))
                {
                    JoinTrans(dba);
                }
                BeginTrans(ref tmpOK);
                // The delete uses the RuleId filter still set on MainTable from the read above.
                if (!Delete(true, false, true))
                {
                    return false;
                }

                // The log entry is written after the commit, using the values read earlier.
                bool result = CommitTrans(ref tmpOK);
                if (rt == Enum_RuleType.eRuleProcedureQry) { 
                    LogAction(87002, GetErrMsg(87003, new string[] { sName })
                        , CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, sRtId);
                }
                else {
                    LogAction(87008, GetErrMsg(87009, new string[] { sName })
                        , CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, sRtId);
                }
                return result;
            }
            catch (Exception ex)
            {
                SetErr("Error in cRuleProcedure.Delete: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally { EndTrans(tmpOK); }
        }
        /// <summary>
        /// 删除数据源关联的所有查询存储过程/函数规则
        /// </summary>
        /// <param name="rtId">数据源标识</param>
        /// <param name="dba">数据库连接对象,连接对象不为空，则介入该连接对象的事务中，否则单独建立新的事务</param>
        public bool DeleteOnRtId(string rtId, CLDBCommon.IDBAccessor dba=null)
        {
            bool tmpOK = false;
            try
            {
                ClearValuesAndFilter();
                // Every rule under this RtId matches the filter and is deleted together. No log
                // entry is written here.
                MainTable.SetFilter("RtId", rtId);
                if (!(dba is null))
                {
                    JoinTrans(dba);
                }
                BeginTrans(ref tmpOK);
                if (!Delete(true, false, true))
                {
                    return false;
                }

                bool result = CommitTrans(ref tmpOK);
                return result;
            }
            catch (Exception ex)
            {
                SetErr("Error in cRuleProcedure.DeleteOnRtId: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
            finally { EndTrans(tmpOK); }
        }
        /// <summary>
        /// 检查唯一性
        /// </summary>
        /// <param name="x">对象值</param>
        /// <param name="msg">错误描述</param>
        public bool CheckUnique(cRuleProcedure x, ref string msg)
        {
            try
            {
                // The candidate is written into the tables first so MainTable can check it. msg is
                // set only when the check fails.
                _SetBO(x);
                bool rst = MainTable.CheckUnique();
                if(!rst)
                {
                    SetErr(MainTable.ErrInfo);
                    msg = MainTable.ErrDescription;
                }
                return rst;
            }
            catch(Exception ex)
            {
                SetErr("Error in cRuleProcedure.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        /// <summary>
        /// 由Xml导入规则
        /// </summary>
        /// <param name="ruleNode">规则节点</param>
        /// <param name="rtId">数据源标识</param>
        /// <param name="ruleId">规则标识(warn:更新操作时有效)</param>
        internal cRuleBase FromXml_(XmlElement ruleNode, string rtId,string ruleId="")
        {
            // A fresh object takes the target RtId. When ruleId is given it is replaced by the
            // stored rule, which keeps its stored RtId and has ExistsInDB set, so the save below
            // becomes an Update.
            cRuleProcedure x = new cRuleProcedure();
            x.RtId = rtId;
            if (!string.IsNullOrEmpty(ruleId))
            {
                x = GetOne(ruleId);
                if (x == null)
                {
                    return null;
                }
            }
            // Attributes missing from the node fall back to the given defaults. The attribute
            // names mostly follow the properties, except "hInterval" and "DTs".
            x.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
            x.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
            x.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");
            x.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
            x.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
            x.DbType = (DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);

            x.JoinCond = Pubfunc.getNodeAttr(ruleNode, "JoinCond", "");
            x.Dts = Pubfunc.getNodeAttr(ruleNode, "DTs", "");

            x.AppHide = Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0;
            x.AppMenu = Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0;
            x.AppVBA = Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0;

            x.UseIsNull = Pubfunc.getNodeAttr(ruleNode, "UseIsNull",0)!=0;
            // DistinctFromSelf defaults to 1, so a node without this attribute gives true. The
            // other flags default to false.
            x.DistinctFromSelf = Pubfunc.getNodeAttr(ruleNode, "DistinctFromSelf",1)!=0;

            x.HInterval = Pubfunc.getNodeAttr(ruleNode, "hInterval",0);
            x.IntervalUnit = (CESEnum_TimeUnit)Pubfunc.getNodeAttr(ruleNode, "IntervalUnit",0);
            x.StartCondText = Pubfunc.getNodeAttr(ruleNode, "StartCondText", "");
            x.StopCondText = Pubfunc.getNodeAttr(ruleNode, "StopCondText", "");
            x.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)Pubfunc.getNodeAttr(ruleNode, "StopCondJudgeAt",0);

            x.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");            

            x.SqlObjectInfo.Name = Pubfunc.getNodeAttr(ruleNode, "ProcedureName", "");
            x.SqlObjectInfo.Type = (Enum_SqlObjectType)Pubfunc.getNodeAttr(ruleNode, "SqlObjectType", 0);
            x.SqlObjectInfo.RecordsetCols = Pubfunc.getNodeAttr(ruleNode, "RecordsetCols", "");

            x.DtNameDest = Pubfunc.getNodeAttr(ruleNode, "DtNameDest", "");
            x.FillManner.IfClearDataFld = Pubfunc.getNodeAttr(ruleNode, "IfClearDataFld",0)!=0;
            x.FillManner.IfDelRow = Pubfunc.getNodeAttr(ruleNode, "IfDelRow",0)!=0;
            x.FillManner.FillIfNotMatch = Pubfunc.getNodeAttr(ruleNode, "FillIfNotMatch",0)!=0;
            x.FillManner.FillAtTop = Pubfunc.getNodeAttr(ruleNode, "FillAtTop",0)!=0;
            x.ExecCond = Pubfunc.getNodeAttr(ruleNode,"ExecCond", "");
            x.FillManner.UnFilterBeforeClear = Pubfunc.getNodeAttr(ruleNode, "UnFilterBeforeClear", 0) != 0;

            string fldName = "";
            ESRtField fldInfo = null;
            ESRtTable dstDt = null;
            // Only query-type rules resolve a destination table. DtNameDest is looked up under
            // rtId, and a missing table stops the import with the table repository's error.
            if (x.RuleType == Enum_RuleType.eRuleProcedureQry)
            {
                ESRtTableRepo repo = new ESRtTableRepo();
                repo.Connect(m_oDba);
                dstDt = repo.GetOne(rtId, x.DtNameDest);
                if (dstDt == null)
                {
                    SetErr(repo.ErrInfo);
                    return null;
                }
                // Destination id and tab style come from the table found, not from the XML.
                x.RttIdDest = dstDt.Id;
                x.DestTabStyle = dstDt.Style;

                // FillManner is rebuilt from the Manners children. A child whose FldName is not in
                // the destination table, or maps to a field with Id 0, is skipped.
                x.FillManner.Clear();
                if (ruleNode.SelectSingleNode("Manners") != null)
                {
                    foreach (XmlElement e1 in ruleNode.SelectSingleNode("Manners"))
                    {
                        fldName = Pubfunc.getNodeAttr(e1, "FldName", "");
                        if (dstDt.Fields.ContainsKey(fldName))
                        {
                            fldInfo = dstDt.Fields.Item(fldName);
                            if (fldInfo != null && fldInfo.Id != 0)
                            {
                                // Each item uses the destination field's id, name and base type
                                // together with the node's expr, Op, num and HeadMark. It is added
                                // with no ordering and the false flag.
                                x.FillManner.Add(fldInfo.Id, fldInfo.Name
                                    , Pubfunc.getNodeAttr(e1, "expr", "")
                                    , (Enum_RuleFillOp)Pubfunc.getNodeAttr(e1, "Op", 0)
                                    , CESEnum_OrdType.eOrderByNone, Pubfunc.getNodeAttr(e1, "num", 0)
                                    , false
                                    , fldInfo.BaseType
                                    , Pubfunc.getNodeAttr(e1, "HeadMark", 0));
                            }
                        }
                    }
                    x.FillManner.MakeDesc(false);
                }
            }

            // ParamSet is rebuilt from the Params children. For query-type rules each parameter's
            // fill item takes the matching destination field; for other types, or an unknown
            // FldName, it stays blank.
            x.ParamSet.Clear();
            ESRuleQry_FillItem param=null;
            if(ruleNode.SelectSingleNode("Params")!=null)
            {
                foreach(XmlElement e1 in ruleNode.SelectSingleNode("Params"))
                {
                    param = new ESRuleQry_FillItem();
                    if (x.RuleType == Enum_RuleType.eRuleProcedureQry)
                    {
                        fldName = Pubfunc.getNodeAttr(e1, "FldName", "");
                        if (dstDt.Fields.ContainsKey(fldName))
                        {
                            fldInfo = dstDt.Fields.Item(fldName);
                            param.RtfIdDest = fldInfo.Id;
                            param.FldName = fldInfo.Name;
                            param.BaseType = fldInfo.BaseType;
                        }
                    }
                    // IsOutput is compared as text, so only "1" marks an output parameter. "true"
                    // or a missing attribute gives false.
                    x.ParamSet.Add(Pubfunc.getNodeAttr(e1, "Name", ""), Pubfunc.getNodeAttr(e1, "DataType", "")
                        , Pubfunc.getNodeAttr(e1, "L", 0), Pubfunc.getNodeAttr(e1, "D", 0)
                        , Pubfunc.getNodeAttr(e1, "IsOutput", "0") == "1"
                        , Pubfunc.getNodeAttr(e1, "InputExpr", "")
                        , Pubfunc.getNodeAttr(e1, "Num", 0)
                        , param);
                }
                x.ParamSet.MakeDesc();
            }


            // The rule's own description is built after both sets are complete.
            x.MakeDesc();

            #region 保存到库中
            // The save uses no caller connection and no replacement names. On failure the error
            // stays on this repository and null is returned.
            bool rst = false;
            if (x.ExistsInDB)
            {
                rst = Update(ref x);
            }
            else
            {
                rst = Add(ref x);
            }
            if (!rst)
            {
                return null;
            }
            #endregion
            return x;
        }
        /// <summary>
        /// 刷新公式内的公式以及编译器信息
        /// </summary>
        /// <param name="ruleIds">规则标识们</param>
        /// <param name="replaceDtName">替换的数据源名</param>
        /// <param name="replaceFldNames">替换的字段名</param>
        internal bool RefreshSpec_(string ruleIds,string replaceDtName="", string replaceFldNames="")
        {
            // An empty id list counts as success, with nothing to do.
            if (string.IsNullOrEmpty(ruleIds))
            { return true; }
            try
            {
                ClearValuesAndFilter();
                // The ids become one IN filter: "a,b,c" sets the filter with a, then adds b and c.
                string[] c = ruleIds.Split(',');
                MainTable.SetFilter("RuleId", c[0], "in");
                for (int i=1;i<c.Length;i++)
                {
                    MainTable.AddValue2Filter("RuleId", c[i]);
                }
                if(!GetList(true))
                {
                    return false;
                }
                // All rules are built from MainTable before any Update runs. Update calls _SetBO,
                // which rewrites MainTable and would lose the loaded rows not yet read.
                cRuleProcedure x = null;
                cRuleProcedures Xs = new cRuleProcedures();
                for (int i= 0; i < MainTable.RecordNum; i++)
                { 
                    x = _GetBO(i);
                    Xs.Add(x.RuleId, x);
                }
                // Each rule is updated in its own call, with the replacement names. The loop stops
                // at the first failure, and rules already updated stay as they are.
                for(int i=0;i<Xs.Count;i++)
                {
                    x = Xs.Item(i);
                    if(!Update(ref x, null, replaceDtName, replaceFldNames))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch(Exception ex)
            {
                SetErr("Error in cRuleProcedure.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }

        /// <summary>
        /// 根据指定的名称,获取所有信息
        /// </summary>
        /// <param name="name">存储过程/函数名</param>
        /// <param name="r">规则实例</param>
        public bool GetSqlObjectInfo(string name, ref cRuleProcedure r)
        {
            ClearErr();
            try
            {
                cESParams pm = new cESParams();
                // Single quotes are doubled before the name goes into the SQL text, so O'X becomes
                // O''X. A null name stays null, which makes the ToLower calls in the openGauss and
                // Kingbase branches throw; the outer catch handles that.
                string sqlName = name?.Replace("'", "''");

                // The default query reads the object's type from SQL Server's sys.all_objects. DM,
                // openGauss and Kingbase replace it with queries on their own catalogs.
                string sql = string.Format("select type from sys.all_objects where name=N'{0}'", sqlName);
                if (DBMSTypes.eDM == m_oDba.DBMSType)
                {
                    sql = $@"select object_type,pipelined";
                    sql+= $@" from sysobjects,user_procedures";
                    sql+= $@" where sysobjects.id=user_procedures.object_id";
                    sql+= $@" and sysobjects.schid=CURRENT_SCHID";
                    sql+= $@" and object_name='{sqlName}'";
                }
                else if (DBMSTypes.eOpenGauss == m_oDba.DBMSType || DBMSTypes.eKingbase == m_oDba.DBMSType)
                {
                    // The lowered name is matched against pg_proc. The routine is linked to
                    // information_schema by a specific_name built from name, underscore and oid,
                    // so getx with oid 16384 gives getx_16384.
                    sql = $@"select proc.prokind,proc.proretset";
                    sql+= $@" from pg_proc proc, information_schema.routines r";
                    sql+= $@" where proc.proname = '{sqlName.ToLower()}'";
                    sql+= $@" and proc.proname=r.routine_name";
                    sql+= $@" and r.specific_schema=CURRENT_SCHEMA";
                    sql+= $@" and r.specific_name=CONCAT(proc.proname,CONCAT('_',CAST(proc.oid AS nvarchar)))";
                }
                using (CLDBCommon.IESRecordset rec = m_oDba.ExecQuery(sql, pm))
                {
                    // No row means the object does not exist. The message replaces @ with the name
                    // as given.
                    if (rec.eof)
                    {
                        SetErr(ResourceExternal.ErrMsg(msg: ResourceExternal.LoadResString("R87016", "存储过程/函数 @ 不存在")
                            , paras: new string[] { name})
                            , CESEnum_ErrType.Customed);
                        return false;
                    }
                    // The name is stored as given, not in its escaped form. Each DBMS reports the
                    // object's kind in its own columns, so the matching converter sets
                    // SqlObjectInfo.Type.
                    r.SqlObjectInfo.Name = name;
                    if (DBMSTypes.eDM == m_oDba.DBMSType)
                    {
                        r.SqlObjectInfo.TypeString2Enum_DM(rec.get_fieldsText("object_type"), rec.get_fieldsText("pipelined"));
                    }
                    else if (DBMSTypes.eKingbase == m_oDba.DBMSType)
                    {
                        r.SqlObjectInfo.TypeString2Enum_KB(rec.get_fieldsText("prokind"), rec.get_fieldsInt("proretset"));
                    }
                    else if (DBMSTypes.eOpenGauss == m_oDba.DBMSType)
                    {
                        r.SqlObjectInfo.TypeString2Enum_OpenGauss(rec.get_fieldsText("prokind"), rec.get_fieldsInt("proretset"));
                    }
                    else
                    {
                        r.SqlObjectInfo.TypeString2Enum(rec.get_fieldsText("type"));
                    }
                }

                StringBuilder sb = new StringBuilder();
                if (m_oDba.DBMSType == DBMSTypes.eDM)
                {
                    // DM lists arguments from user_arguments, leaves out V_RET, and flags out
                    // arguments with 1.
                    sb.Append("select object_name as name,object_id,argument_name as pname, ");
                    sb.Append("case in_out when 'out' then 1 else 0 end as is_output,data_type as dataType, ");
                    sb.Append("data_length as max_length,convert(int,case when data_precision is null then 0 else data_precision end) as precision ");
                    sb.Append("from user_arguments,sysobjects ");
                    sb.Append("where sysobjects.id=user_arguments.object_id and sysobjects.schid=CURRENT_SCHID ");
                    sb.Append("and argument_name <> 'V_RET' ");
                    sb.Append(string.Format("and object_name = '{0}' ", sqlName));
                }
                else if (m_oDba.DBMSType == DBMSTypes.eKingbase || m_oDba.DBMSType == DBMSTypes.eOpenGauss)
                {
                    // For set-returning functions (proretset 1) OUT parameters are left out.
                    // Length and precision are reported as 0 on these servers.
                    sb.Append("SELECT pro.proname AS name,pa.parameter_name AS pname,case pa.parameter_mode when 'OUT' then 1 else 0 end as is_output,pa.data_type AS dataType, 0 AS max_length,0 AS PRECISION ");
                    sb.Append("FROM pg_proc pro,information_schema.parameters pa ");
                    sb.Append(string.Format("WHERE pro.proname='{0}' ", sqlName.ToLower()));
                    sb.Append("AND pa.specific_schema=CURRENT_SCHEMA ");
                    sb.Append("AND pa.specific_name=CONCAT(pro.proname,CONCAT('_',CAST(pro.oid AS nvarchar))) ");
                    sb.Append("AND (pro.proretset=0 or pro.proretset=1 AND pa.parameter_mode <> 'OUT') ");
                }
                else
                {
                    // SQL Server parameters come from sys.all_parameters joined to sys.types. Rows
                    // with an empty name, which is how a function's return value appears, are left
                    // out.
                    sb.Append("select o.name,o.object_id,o.type ");
                    sb.Append(",p.name as pname,p.is_output,p.user_type_id,typ.name as dataType,p.max_length,p.precision ");
                    sb.Append("from sys.all_objects o,sys.all_parameters p,sys.types typ ");
                    sb.Append("where p.object_id = o.object_id ");
                    sb.Append("and p.user_type_id=typ.user_type_id ");
                    sb.Append("and p.name <> ''");
                    sb.Append(string.Format("and o.name = '{0}' ", sqlName));
                }
                using (CLDBCommon.IESRecordset rec = m_oDba.ExecQuery(sb.ToString(), pm))
                {
                    if (rec.eof)
                    {
                        // With no parameters found, the set is simply emptied.
                        r.ParamSet.Clear();
                    }
                    else
                    {
                        // Old parameters are copied aside so a parameter with the same name keeps
                        // its InputExpr and FillItem. If @a had the input expression X before, it
                        // keeps X, while a new @b starts with an empty expression and a blank fill
                        // item.
                        ESRuleProcedure_ParamSet pSet = new ESRuleProcedure_ParamSet();
                        foreach (ESRuleProcedure_Param p in r.ParamSet)
                        { pSet.Add(p); }
                        r.ParamSet.Clear();
                        // Num is assigned 1, 2, 3 in the order the catalog returns the rows.
                        int num = 1; string tmpName = "";
                        ESRuleProcedure_Param pr;
                        while (!rec.eof)
                        {
                            tmpName = rec.get_fieldsText("pname", "");
                            pr = pSet.GetParamByName(tmpName);
                            r.ParamSet.Add(tmpName, rec.get_fieldsText("dataType", ""), rec.get_fieldsInt("max_length", 0),
                                rec.get_fieldsInt("precision", 0), rec.get_fieldsInt("is_output", 0) != 0,
                                pr == null ? "" : pr.InputExpr,
                                num, pr == null ? new ESRuleQry_FillItem() : pr.FillItem);
                            num++;
                            rec.MoveNext();
                        }
                    }
                }

                try
                {
                    // Only query-type rules probe the shape of the result, by running the object
                    // once with the default parameter list from MakeDftParamList.
                    if (r.RuleType == Enum_RuleType.eRuleProcedureQry)
                    {
                        string pList = r.ParamSet.MakeDftParamList();
                        if (r.SqlObjectInfo.MustBeReturnRecordset)
                        {//返回记录集的表值函数,SqlServer,Oracle的procedure
                            // For set-returning objects, SQL Server and Kingbase select straight
                            // from the call, and other servers wrap it in table().
                            if (m_oDba.DBMSType != DBMSTypes.eSQLSvr && m_oDba.DBMSType != DBMSTypes.eKingbase)
                            {
                                sql = string.Format(@"select * from table({0}({1}))", r.SqlObjectInfo.Name, pList);
                            }
                            else
                            {
                                sql = string.Format(@"select * from {0}({1})", r.SqlObjectInfo.Name, pList);
                            }
                        }
                        else if (r.SqlObjectInfo.ValueBeRecordset)
                        {//标量值，SqlServer UDF 标量值
                            // Scalar results are selected into one column named col. SQL Server
                            // needs the dbo schema prefix on the function.
                            if (m_oDba.DBMSType != DBMSTypes.eSQLSvr)
                            {
                                sql = string.Format(@"select {0}({1}) as col", r.SqlObjectInfo.Name, pList);
                            }
                            else {
                                sql = string.Format(@"select dbo.{0}({1}) as col", r.SqlObjectInfo.Name, pList);
                            }
                        }
                        //可能返回记录集的sqlserver存储过程
                        else if (r.SqlObjectInfo.MayBeReturnRecordset)
                        {
                            // On Kingbase and openGauss, a procedure with an output parameter is
                            // not run: fill items and result columns are emptied and the method
                            // returns true at once. Without one, it runs through the call escape
                            // syntax.
                            if (m_oDba.DBMSType==DBMSTypes.eKingbase || m_oDba.DBMSType==DBMSTypes.eOpenGauss)
                            {
                                if(r.ParamSet.HasOutputParam())
                                {
                                    r.FillManner.Clear();
                                    r.SqlObjectInfo.RecordsetCols = "";
                                    return true;
                                }
                                else { 
                                    sql = string.Format(@"{{call {0}({1})}}", r.SqlObjectInfo.Name, pList);
                                }
                            }
                            else { 
                                // Other servers run the procedure with exec followed by the
                                // parameter list.
                                sql = string.Format(@"exec {0} {1}", r.SqlObjectInfo.Name, pList);
                            }
                        }

                        using (CLDBCommon.IESRecordset rec = m_oDba.ExecQuery(sql))
                        {
                            // Existing fill items are kept aside by name so their settings
                            // survive. With old items A and B and new result columns A and C, A
                            // keeps its item, C gets a fresh item whose Expr is C, and B is
                            // dropped.
                            ESRuleQry_FillSet fillSet1 = new ESRuleQry_FillSet();
                            foreach (ESRuleQry_FillItem f in r.FillManner)
                            { fillSet1.AddProcFill(f); }
                            r.FillManner.Clear();
                            r.SqlObjectInfo.RecordsetCols = "";
                            // A result with no columns leaves both FillManner and RecordsetCols
                            // empty.
                            if (rec.fieldCount > 0)
                            {
                                string fName = "";
                                for (int i = 0; i < rec.fieldCount; i++)
                                {
                                    fName = rec.get_fieldName(i);
                                    // An F_NULL object's column may come back unnamed. It is then
                                    // named col, matching the alias used in the scalar query.
                                    if (Enum_SqlObjectType.F_NULL == r.SqlObjectInfo.Type && string.IsNullOrEmpty(fName))
                                    {
                                        fName = "col";
                                    }
                                    // RecordsetCols is rebuilt from empty, in result column order.
                                    Pubfunc.f_appItemToList(fName, ref r.SqlObjectInfo.RecordsetCols);
                                    if (fillSet1.ContainsKey(fName))
                                    { r.FillManner.AddProcFill(fillSet1.Item(fName)); }
                                    else
                                    { r.FillManner.AddProcFill(new ESRuleQry_FillItem { Expr = fName }); }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Probe errors get their own message, which tells a failure to run the object
                    // apart from a failure to read the catalog.
                    SetErr(ResourceExternal.LoadResString("R87017", "获取存储过程/函数的返回记录集时出错：") + ex.Message, CESEnum_ErrType.Customed);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any other exception, including a null name reaching ToLower, becomes false with
                // the message recorded.
                SetErr("Error in cRuleProcedure.GetSqlObjectInfo: " + ex.Message, CESEnum_ErrType.Customed);
                return false;
            }
        }
        #endregion

    }
}
