/*
 * Maps rule records between the ES_Rules table and its related tables on one side and cRuleBase
 * objects on the other. It also runs rule queries, reordering, deletion, XML export and import,
 * bulk re-saving and encryption-consistency checks over them. Init_ declares the main table, a
 * read-only view of update-type rules, the relation sub tables written with a rule and several
 * read-only lookup views; the query and save methods address these by name, so names must match
 * what Init_ declares. Reads go AssignFilter_, then GetList, then _GetBO0 per row; writes go
 * PrepareSave_ then _SetBO0. The table values and filters are shared state on this instance, which
 * is why most methods start with ClearValues or ClearFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;



namespace BRARIMEX.Core.RuleBase
{
    /// <summary>
    /// 模板的字段对应关系的数据库操作类
    /// </summary>
    public class cRuleBaseRepo : BOSet
    {
        /// <summary>
        /// Declares all tables and fields at construction time, so every later call can address
        /// MainTable and the sub tables by name without further setup.
        /// </summary>
        public cRuleBaseRepo()
        {
            Init_();
        }

        /// <summary>
        /// Builds the whole table layout in one pass: the ES_Rules main table, the ES_v_AllUpdRules
        /// view, the rule-to-id relation tables, extra cascade foreign keys, and the lookup views
        /// read by _GetCalcRtIds and CheckFillEncState. A field read in _GetBO0 or written in
        /// _SetBO0 must be declared here under the same name, or those lookups have no column to
        /// address.
        /// </summary>
        protected override void Init_()
        {
            // ES_Rules is the main table; the string RtId,AppOrder given here matches how rules
            // are grouped and ranked elsewhere, since _GetMaxAppOrder and SetRuleOrder both work
            // on AppOrder within one RtId.
            SetMainTable("ES_Rules", "", "", "", "RtId,AppOrder", "");
            // RuleId is the only main-table field declared with the sixth argument set to true; it
            // is a string of up to 20 characters, generated by PrepareSave_ for new rules.
            AddFldInMain("RuleId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("RtId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("RuleName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_Rules_RuleName), "", 100, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("RuleDesc", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // RuleType is stored as an integer and cast to Enum_RuleType in _GetBO0; that enum
            // value drives the per-type switches in Delete, ToXml, FromXml and ResaveAll.
            AddFldInMain("RuleType", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("RuleSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("AppOrder", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Op", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("FilterCond", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("DbType", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            // TIds is a comma-separated id list of at most 500 characters, written from x.WftIds
            // in _SetBO0; on load its value is replaced by the list that _GetBO_Wft rebuilds from
            // ES_WftRules.
            AddFldInMain("TIds", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // CreTime to Ver are the audit columns; _SetBO0 fills CreTime on first save, always
            // stamps UpdTime, and PrepareSave_ bumps Ver on every update.
            AddFldInMain("CreTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreUId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("CreUName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdUId", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdUName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("Ver", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            // The flag columns from here on are integers; _GetBO0 turns them into booleans and
            // _SetBO0 writes them back as 1 or 0.
            AddFldInMain("UseIsNull", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("NotAddRcIdRel", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdTmpCase", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("UpdWfHisData", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("NotTriggerWi", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

            // RuleRemark and ExecCond carry explicit lengths of 2000 and 1500, unlike most string
            // fields here, which pass 0.
            AddFldInMain("RuleRemark", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("ReSave", ESDataTypes.eInt, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("ExecCond", ESDataTypes.eString, "", "", 1500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("AppHide", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("AppMenu", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            AddFldInMain("AppVBA", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
            // The alternate key is the pair RtId,RuleName; CheckUnique tests a rule against it, so
            // two rules of one template cannot share a name.
            MainTable.AddAk("RtId,RuleName", 0);

            // SubTable： 
            AddSubTable("ES_v_AllUpdRules", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            // ES_v_AllUpdRules is declared with Enum_SaveAction.none, so it is only read. It
            // repeats the main-table columns and adds destination columns that _GetBO0 reads only
            // when getURules is true.
            AddFldInSub("ES_v_AllUpdRules", "RuleId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "RtId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "RuleName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "RuleDesc", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "RuleType", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "RuleSpec", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "AppOrder", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "Op", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "FilterCond", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "DbType", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            AddFldInSub("ES_v_AllUpdRules", "TIds", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "CreTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "CreUId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "CreUName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "UpdUId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "UpdUName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "Ver", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            AddFldInSub("ES_v_AllUpdRules", "UseIsNull", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // DtIdDest, DsId, UseTrans, RtIdDest, IsRollback, DistinctFromSelf and DtNameDest
            // exist only in this view, not in ES_Rules, so rules loaded through GetAll leave them
            // unset.
            AddFldInSub("ES_v_AllUpdRules", "DtIdDest", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "DsId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "UseTrans", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "RtIdDest", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "IsRollback", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "NotAddRcIdRel", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "AppHide", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "AppMenu", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "AppVBA", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "DistinctFromSelf", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            AddFldInSub("ES_v_AllUpdRules", "UpdTmpCase", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "DtNameDest", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "UpdWfHisData", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "NotTriggerWi", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "RuleRemark", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_AllUpdRules", "ReSave", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            AddFldInSub("ES_v_AllUpdRules", "ExecCond", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Links the view rows to the main table by RuleId; no delete action is set for this
            // view.
            AddFk("ES_v_AllUpdRules", "RuleId", "RuleId", Enum_DelAction.none, Enum_DelAction.none);

            // ES_WftRules is saved with Enum_SaveAction.add_upd; _SetBO0 fills one row per id in
            // x.WftIds, and _GetBO_Wft reads these rows back.
            AddSubTable("ES_WftRules", "ES_v_WftRules", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_WftRules", "RuleId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_WftRules", "TId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // TName is the only ES_WftRules field declared with the ninth argument set to true;
            // _GetBO_Wft reads it into WftNames, while _SetBO0 writes only TId and RuleId.
            AddFldInSub("ES_WftRules", "TName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true, "", true, "", false, false, false, false);
            AddFldInSub("ES_WftRules", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            // Cascade on RuleId ties these rows to their rule, so deleting a rule through Delete
            // or DeleteAllOnTmp_ also covers its ES_WftRules rows.
            AddFk("ES_WftRules", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            // The four ES_RuleRel_* tables share one shape: RuleId, one integer id and UpdTime,
            // saved add_upd and cascaded on RuleId. _SetBO0 fills each from the matching comma
            // list in x.Rela.
            AddSubTable("ES_RuleRel_Dt", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_RuleRel_Dt", "RuleId", ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RuleRel_Dt", "DtId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RuleRel_Dt", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFk("ES_RuleRel_Dt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_RuleRel_DtFld", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_RuleRel_DtFld", "RuleId", ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RuleRel_DtFld", "FldId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RuleRel_DtFld", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFk("ES_RuleRel_DtFld", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_RuleRel_Rtts", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_RuleRel_Rtts", "RuleId", ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RuleRel_Rtts", "RttId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RuleRel_Rtts", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFk("ES_RuleRel_Rtts", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            AddSubTable("ES_RuleRel_Rtfs", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
            AddFldInSub("ES_RuleRel_Rtfs", "RuleId", ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RuleRel_Rtfs", "RtfId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_RuleRel_Rtfs", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFk("ES_RuleRel_Rtfs", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            // These tables are registered only as cascading RuleId foreign keys, with no fields,
            // so deleting a rule reaches them while this class never reads or writes their
            // columns.
            AddFk("ES_RuleQry", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleFill", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleUpd", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_URuleFill", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleDelCase", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleNewCase", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleDelDetail", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleInsDetail", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleInsDT", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_URuleFillRt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleNewWord", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_Tmp_OpGroupRules", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleProcedure", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
            AddFk("ES_RuleProcedureParam", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

            // 没有保存操作，只查1次：“更新案例”的表达式的计算状态 
            AddSubTable("ES_v_RuleUpd_CalcState", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            // Read by _GetCalcRtIds with filters on RuleId and RefType; RtIdDest names the
            // destination template whose id is added to one of the rule's Rt lists.
            AddFldInSub("ES_v_RuleUpd_CalcState", "RuleId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_RuleUpd_CalcState", "FldIdDest", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_RuleUpd_CalcState", "RtIdDest", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_RuleUpd_CalcState", "RefType", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // 没有保存操作，只查1次：“更新案例”是否自动提交
            AddSubTable("ES_v_RuleUpd_AutoCommit", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            // _GetCalcRtIds reads only RuleId and RtIdDest from this view; WftId is declared but
            // not consumed in this class.
            AddFldInSub("ES_v_RuleUpd_AutoCommit", "RuleId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_RuleUpd_AutoCommit", "RtIdDest", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_RuleUpd_AutoCommit", "WftId", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // 没有保存操作，只查1次：“更新案例”的模板id列表
            AddSubTable("ES_v_RuleUpd_RtIdDest", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            // _GetCalcRtIds appends the RtId column of each matching row to the rule's RtIdDest
            // list.
            AddFldInSub("ES_v_RuleUpd_RtIdDest", "RuleId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_RuleUpd_RtIdDest", "RtId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);

            // 没有保存操作，只查1次: 获取 更新案例 的目的字段是加密字段且填充方式是加密字段
            AddSubTable("ES_v_URuleFillDataEncrypt", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "", "");
            // Only CheckFillEncState(cRules) queries this view; DataEncryptDest is compared
            // against 1, and SourceExp is split on dots to locate the source field.
            AddFldInSub("ES_v_URuleFillDataEncrypt", "RtId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_URuleFillDataEncrypt", "RuleId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_URuleFillDataEncrypt", "RuleName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_URuleFillDataEncrypt", "FldIdDest", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_URuleFillDataEncrypt", "FldNameDest", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_URuleFillDataEncrypt", "SourceExp", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
            AddFldInSub("ES_v_URuleFillDataEncrypt", "DataEncryptDest", ESDataTypes.eInt, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        }
        /// <summary>
        /// Left empty: loading goes through _GetBO0, which needs a row index and a target object
        /// that this parameterless override has no way to receive.
        /// </summary>
        protected override void GetBO_() { }

        /// <summary>
        /// 根据列表索引获取对应的Bo 
        /// </summary>
        /// <param name="x">保存Bo的变量</param>
        /// <param name="index">列表里的索引</param>
        protected void _GetBO0(ref cRuleBase x, int index = 0, bool getURules = false)
        {
            // Every object built here is marked as existing in the database, since its data always
            // comes from a fetched row.
            x.ExistsInDB = true;
            // With getURules the row comes from the ES_v_AllUpdRules view, otherwise from
            // ES_Rules; index must be below that table's RecordNum.
            BOTable bot = getURules ? SubTable("ES_v_AllUpdRules") : MainTable;

            x.RuleId = bot.GetFldValue<string>("RuleId", index);
            // RuleId_0 and RuleName_0 keep the values as loaded; _SetBO0 and CheckUnique pass them
            // next to the current values, so a renamed rule is still tied to its stored row.
            x.RuleId_0 = x.RuleId;
            x.RtId = bot.GetFldValue<string>("RtId", index);
            x.RuleName = bot.GetFldValue<string>("RuleName", index);
            x.RuleName_0 = x.RuleName;
            x.RuleDesc = bot.GetFldValue<string>("RuleDesc", index);
            // RuleType and DbType are stored as integers and cast to their enums here without a
            // range check.
            x.RuleType = (Enum_RuleType)(bot.GetFldValue<int>("RuleType", index));
            x.RuleSpec = bot.GetFldValue<string>("RuleSpec", index);
            x.AppOrder = bot.GetFldValue<int>("AppOrder", index);
            x.Op = bot.GetFldValue<string>("Op", index);
            x.FilterCond = bot.GetFldValue<string>("FilterCond", index);
            x.DbType = (DBMSTypes)(bot.GetFldValue<int>("DbType", index));

            // This TIds value is temporary: _GetBO_Wft at the end of this method overwrites WftIds
            // from the ES_WftRules rows.
            x.WftIds = bot.GetFldValue<string>("TIds", index);
            x.CreTime = bot.GetFldValue<DateTime>("CreTime", index);
            x.CreUid = bot.GetFldValue<int>("CreUId", index);
            x.CreUName = bot.GetFldValue<string>("CreUName", index);
            x.UpdTime = bot.GetFldValue<DateTime>("UpdTime", index);
            x.UpdUid = bot.GetFldValue<int>("UpdUId", index);
            x.UpdUName = bot.GetFldValue<string>("UpdUName", index);
            x.Ver = bot.GetFldValue<int>("Ver", index);

            // Any non-zero integer counts as true for these flags, for example 2 reads as true.
            x.UseIsNull = bot.GetFldValue<int>("UseIsNull", index) != 0;
            x.NotAddRcIdRel = bot.GetFldValue<int>("NotAddRcIdRel", index) != 0;
            x.AppHide = bot.GetFldValue<int>("AppHide", index) != 0;
            x.AppMenu = bot.GetFldValue<int>("AppMenu", index) != 0;
            x.AppVBA = bot.GetFldValue<int>("AppVBA", index) != 0;
            x.UpdTmpCase = bot.GetFldValue<int>("UpdTmpCase", index) != 0;
            x.UpdWfHisData = bot.GetFldValue<int>("UpdWfHisData", index) != 0;
            x.NotTriggerWi = bot.GetFldValue<int>("NotTriggerWi", index) != 0;
            x.RuleRemark = bot.GetFldValue<string>("RuleRemark", index);
            // ReSave is the exception: only exactly 1 is true, so a stored 2 reads as false,
            // unlike the flags above.
            x.ReSave = bot.GetFldValue<int>("ReSave", index) == 1;

            x.ExecCond = bot.GetFldValue<string>("ExecCond", index);

            // DBMSType2 comes from the live connection, not from the row, unlike DbType, which is
            // read from the stored column.
            x.DBMSType2 = dba.DBMSType;
            // Only the view has destination columns, so these are read only in the getURules case;
            // plain reads leave them at their defaults.
            if (getURules)
            {
                // RtIdDest is read as text through GetFldText, while the other fields here use
                // typed GetFldValue.
                x.RtIdDest = bot.GetFldText("RtIdDest", index);
                x.DsId = bot.GetFldValue<int>("DsId", index);
                x.UseTrans = bot.GetFldValue<int>("UseTrans", index);
                x.DtIdDest = bot.GetFldValue<int>("DtIdDest", index);
                x.DistinctFromSelf = bot.GetFldValue<int>("DistinctFromSelf", index) != 0;
                x.DtNameDest = bot.GetFldValue<string>("DtNameDest", index);
            }

            // Must run last, after RuleId is set, because it matches ES_WftRules rows against
            // x.RuleId.
            _GetBO_Wft(ref x);
        }

        /// <summary>
        /// Rebuilds WftIds and WftNames from whatever ES_WftRules rows are currently loaded; with
        /// no loaded rows both become empty strings.
        /// </summary>
        protected void _GetBO_Wft(ref cRuleBase x)
        {
            string tIds = "", tNames = "";
            BOTable subt = SubTable("ES_WftRules");
            // Scans every loaded row, not just one slice, because the sub table can hold rows of
            // several rules; rows whose RuleId differs are skipped.
            for (int irow = 0; irow < subt.RecordNum; irow++)
            {
                if (subt.GetFldText("RuleId", irow) != x.RuleId)
                    continue;
                tIds += "," + subt.GetFldText("TId", irow);
                tNames += "," + subt.GetFldText("TName", irow);
            }
            if (!string.IsNullOrEmpty(tIds))
            {
                // Each item was appended with a leading comma, so the first character is cut off:
                // rows with TId 5 and 7 give ",5,7", which becomes "5,7".
                tIds = tIds.Substring(1); tNames = tNames.Substring(1);
            }
            x.WftIds = tIds; x.WftNames = tNames;
        }

        /// <summary>
        /// Left empty: saving goes through _SetBO0, which takes the object to write.
        /// </summary>
        protected override void SetBO_() { }


        /// <summary> 把Bo的数据写到对应的表  </summary>
        /// <param name="x">保存Bo的变量</param>
        protected void _SetBO0(cRuleBase x)
        {
            // Clears leftover values from earlier loads or saves so that only this rule's rows are
            // present in the main and sub tables.
            ClearValues();

            // Every main-table value goes to row 0; the object always maps to a single ES_Rules
            // row.
            int ii = 0;

            // The load-time RuleId_0 and RuleName_0 are passed next to the current values, while
            // RtId passes its current value in both slots.
            MainTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, ii);
            MainTable.SetFldValue("RtId", x.RtId, x.RtId, ii);
            MainTable.SetFldValue("RuleName", x.RuleName, x.RuleName_0, ii);
            MainTable.SetFldValue("RuleDesc", x.RuleDesc, ii);
            MainTable.SetFldValue("RuleType", x.RuleType, ii);
            MainTable.SetFldValue("RuleSpec", x.RuleSpec, ii);
            MainTable.SetFldValue("AppOrder", x.AppOrder, ii);
            MainTable.SetFldValue("Op", x.Op, ii);
            MainTable.SetFldValue("FilterCond", x.FilterCond, ii);
            MainTable.SetFldValue("DbType", x.DbType, ii);
            MainTable.SetFldValue("TIds", x.WftIds, ii);
            // DateTime.MinValue marks a rule never saved, so its CreTime takes the current time;
            // otherwise the stored creation time is written back unchanged.
            if (x.CreTime == DateTime.MinValue)
                MainTable.SetFldValueCurrentTime("CreTime", ii);
            else
                MainTable.SetFldValue("CreTime", x.CreTime, ii);
            MainTable.SetFldValue("CreUId", x.CreUid, ii);
            MainTable.SetFldValue("CreUName", x.CreUName, ii);
            // UpdTime is always set to the current time on each save, whatever x.UpdTime holds.
            MainTable.SetFldValueCurrentTime("UpdTime", ii);
            MainTable.SetFldValue("UpdUId", x.UpdUid, ii);
            MainTable.SetFldValue("UpdUName", x.UpdUName, ii);
            MainTable.SetFldValue("Ver", x.Ver, ii);

            // Booleans are written as 1 or 0, which _GetBO0 reads back with != 0, or == 1 for
            // ReSave.
            MainTable.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0, ii);
            MainTable.SetFldValue("NotAddRcIdRel", x.NotAddRcIdRel ? 1 : 0, ii);
            MainTable.SetFldValue("AppHide", x.AppHide ? 1 : 0, ii);
            MainTable.SetFldValue("AppMenu", x.AppMenu ? 1 : 0, ii);
            MainTable.SetFldValue("AppVBA", x.AppVBA ? 1 : 0, ii);
            MainTable.SetFldValue("UpdTmpCase", x.UpdTmpCase ? 1 : 0, ii);
            MainTable.SetFldValue("UpdWfHisData", x.UpdWfHisData ? 1 : 0, ii);
            MainTable.SetFldValue("NotTriggerWi", x.NotTriggerWi ? 1 : 0, ii);
            MainTable.SetFldValue("RuleRemark", x.RuleRemark, ii);
            MainTable.SetFldValue("ReSave", x.ReSave ? 1 : 0, ii);
            MainTable.SetFldValue("ExecCond", x.ExecCond, ii);

            BOTable subt = null;

            // An empty WftIds writes no ES_WftRules rows at all.
            if (!string.IsNullOrEmpty(x.WftIds))
            {
                subt = SubTable("ES_WftRules");
                // One row per list item: "5,7" produces row 0 with TId 5 and row 1 with TId 7. An
                // empty or non-numeric item, such as the one after a trailing comma, makes
                // int.Parse throw FormatException.
                string[] t_ids = x.WftIds.Split(',');
                for (int i = 0; i < t_ids.Length; i++)
                {
                    subt.SetFldValue("TId", int.Parse(t_ids[i]), i);
                    subt.SetFldValue("RuleId", x.RuleId, i);
                }
            }

            // The four relation lists in x.Rela follow the same pattern: each comma-separated id
            // becomes one row of its ES_RuleRel_* table at indexes 0, 1, 2 and so on.
            if (!string.IsNullOrEmpty(x.Rela.RelaRtts))
            {
                subt = SubTable("ES_RuleRel_Rtts");
                string[] t_ids = x.Rela.RelaRtts.Split(',');
                for (int i = 0; i < t_ids.Length; i++)
                {
                    subt.SetFldValue("RuleId", x.RuleId, i);
                    subt.SetFldValue("RttId", int.Parse(t_ids[i]), i);
                }
            }
            if (!string.IsNullOrEmpty(x.Rela.RelaRtfs))
            {
                subt = SubTable("ES_RuleRel_Rtfs");
                string[] t_ids = x.Rela.RelaRtfs.Split(',');
                for (int i = 0; i < t_ids.Length; i++)
                {
                    subt.SetFldValue("RuleId", x.RuleId, i);
                    subt.SetFldValue("RtfId", int.Parse(t_ids[i]), i);
                }
            }
            if (!string.IsNullOrEmpty(x.Rela.RelaDataTables))
            {
                subt = SubTable("ES_RuleRel_Dt");
                string[] t_ids = x.Rela.RelaDataTables.Split(',');
                for (int i = 0; i < t_ids.Length; i++)
                {
                    subt.SetFldValue("RuleId", x.RuleId, i);
                    subt.SetFldValue("DtId", int.Parse(t_ids[i]), i);
                }
            }
            if (!string.IsNullOrEmpty(x.Rela.RelaDataFields))
            {
                subt = SubTable("ES_RuleRel_DtFld");
                string[] t_ids = x.Rela.RelaDataFields.Split(',');
                for (int i = 0; i < t_ids.Length; i++)
                {
                    subt.SetFldValue("RuleId", x.RuleId, i);
                    subt.SetFldValue("FldId", int.Parse(t_ids[i]), i);
                }
            }
        }

        /// <summary>
        /// Fills only the key-related fields on a cleared main table and tests them against the
        /// RtId,RuleName alternate key from Init_.
        /// </summary>
        public bool CheckUnique(cRuleBase x, ref string msg)
        {
            ClearValues();
            MainTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0);
            MainTable.SetFldValue("RtId", x.RtId, x.RtId);
            MainTable.SetFldValue("RuleName", x.RuleName, x.RuleName_0);

            // On a clash, the table's error info is copied onto this object and msg is built from
            // message 43601 with the rule name; the return value tells the caller whether to
            // proceed.
            bool b = MainTable.CheckUnique(0);
            if (!b)
            {
                SetErr(MainTable.ErrInfo);
                msg = GetErrMsg(43601, x.RuleName);
            }
            return b;
        }

        /// <summary>
        /// Returns the highest AppOrder among the rules of one template, or 0 when it has none;
        /// used by PrepareSave_ to place a new rule last.
        /// </summary>
        private int _GetMaxAppOrder(string rtId)
        {
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId, "=");
            // Asks for the AppOrder column ordered descending, so row 0 holds the largest value; a
            // query failure throws ESProgException rather than returning a code.
            if (!MainTable.GetList(false, "AppOrder", "AppOrder desc", false, 1))
                throw new ESProgException("Error in cRuleBase._GetMaxAppOrder: " + MainTable.ErrDescription);
            // An empty result means the template has no rules yet, so the new rule gets AppOrder 0
            // + 1 = 1.
            if (MainTable.RecordNum == 0)
                return 0;
            else
                return MainTable.GetFldValue<int>("AppOrder", 0);
        }

        /// <summary>
        /// Must run before _SetBO0. An empty RuleId marks a new rule, which gets a system-generated
        /// id and is placed last; existing rules keep their order and get Ver incremented.
        /// </summary>
        protected void PrepareSave_(ref cRuleBase x)
        {
            if (string.IsNullOrEmpty(x.RuleId))
            {
                // Example: if the template's rules currently hold AppOrder 1 to 4, the new rule
                // receives 4 + 1 = 5.
                x.RuleId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRuleId);
                x.AppOrder = _GetMaxAppOrder(x.RtId) + 1;
            }
            else
                x.Ver += 1;
        }

        /// <summary>
        /// Turns a CESType_FilterRule into table filters. When fromTable is given, the same
        /// conditions are also set on that sub table, so a query run on the view sees them.
        /// filterInMainOnly is set to false only when a wftId filter is added on ES_WftRules.
        /// </summary>
        protected void AssignFilter_(CESType_FilterRule filter, ref bool filterInMainOnly, string fromTable = "")
        {
            // Drops filters from earlier calls, since they persist on this instance and would
            // otherwise narrow the new query.
            ClearFilter();
            // With no fromTable, rulet stays null and every mirrored filter below is skipped.
            BOTable rulet = string.IsNullOrEmpty(fromTable) ? null : SubTable(fromTable);
            
            string[] ops = null;

            #region 常规过滤条件
            // Ids, names and template ids are comma lists applied as IN filters; an empty string
            // adds no condition for that column.
            if (!string.IsNullOrEmpty(filter.rtIds))
            {
                MainTable.SetFilterIn("RtId", filter.rtIds);
                if (rulet != null)
                    rulet.SetFilterIn("RtId", filter.rtIds);
            }
            if (!string.IsNullOrEmpty(filter.Ids))
            {
                MainTable.SetFilterIn("RuleId", filter.Ids);
                if (rulet != null)
                    rulet.SetFilterIn("RuleId", filter.Ids);
            }
            if (!string.IsNullOrEmpty(filter.Names))
            {
                MainTable.SetFilterIn("RuleName", filter.Names);
                if (rulet != null)
                    rulet.SetFilterIn("RuleName", filter.Names);
            }
            // Op takes several values: the first one opens a like filter and each further value is
            // added to that same filter, so "1,3" filters on 1 and then adds 3.
            if (!string.IsNullOrEmpty(filter.Op))
            {
                ops = filter.Op.Split(',');
                MainTable.SetFilter("Op", ops[0], "like", null);
                if (rulet != null)
                    rulet.SetFilter("Op", ops[0], "like", null);
                for (int i = 1; i < ops.Length; i++)
                {
                    MainTable.AddValue2Filter("Op", ops[i]);
                    if (rulet != null)
                        rulet.AddValue2Filter("Op", ops[i]);
                }
            }
            #endregion

            // At a login feature level of 3 or below, the eRuleJsonApiReader type is removed from
            // the requested type list before it is applied.
            if (m_oConnState.loginInfo.feature <= 3)
            {
                Pubfunc.f_removeItemFromList(((int)Enum_RuleType.eRuleJsonApiReader).ToString(), ref filter.RuleType, ",");
            }
            // When the type list is empty after the step above, no RuleType filter is set.
            if (!string.IsNullOrEmpty(filter.RuleType))
            {
                MainTable.SetFilterIn("RuleType", filter.RuleType);
                if (rulet != null)
                    rulet.SetFilterIn("RuleType", filter.RuleType);
            }

            // The wftId condition sits on ES_WftRules, not on the main table, which is why
            // filterInMainOnly is cleared so that callers also load that sub table.
            if (filter.wftId != 0)
            {
                filterInMainOnly = false;
                SubTable("ES_WftRules").SetFilter("TId", filter.wftId, "=", null);
            }
        }

        /// <summary>
        /// Returns the rules matching filter, keyed by RuleId, or null when the query fails.
        /// SuperRuleType 2 switches to the update-rule view path.
        /// </summary>
        public cRules GetAll(CESType_FilterRule filter)
        {
            if (filter.SuperRuleType == 2)
                return _GetAllURules(filter);

            // ClearValues runs before AssignFilter_ so that no rows from earlier calls remain when
            // the new list is read.
            ClearValues(); bool filterInMainOnly = true;
            AssignFilter_(filter, ref filterInMainOnly);
            // filterInMainOnly tells GetList whether only the main-table filters apply or whether
            // the ES_WftRules filter set for wftId must be used as well.
            if (!GetList(filterInMainOnly, false, "", false))
                return null;

            cRules xo = new cRules(); cRuleBase x = null;
            // Each main-table row becomes one cRuleBase; disabled rules are dropped unless
            // filter.ContainDisabled is set, where disabled means eDisabled appears in the
            // comma-separated Op list.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = new cRuleBase();
                _GetBO0(ref x, i);

                if (!filter.ContainDisabled)
                {
                    // 被禁用的规则，不获取
                    if (Pubfunc.f_itemExists(((int)Enum_OpType.eDisabled).ToString(), x.Op, ","))
                        continue;
                }

                // The collection key is RuleId; other methods look rules up or remove them by that
                // id.
                xo.Add(x.RuleId, x);
            }

            return xo;
        }
        /// <summary>
        /// Reads rules from the ES_v_AllUpdRules view, with all filters mirrored onto it, sorted by
        /// AppOrder. The rules come back with their destination fields and the Rt lists computed by
        /// _GetCalcRtIds.
        /// </summary>
        internal cRules _GetAllURules(CESType_FilterRule filter)
        {
            ClearValues(); bool filterInMainOnly = true; string subTableName = "ES_v_AllUpdRules";
            AssignFilter_(filter, ref filterInMainOnly, subTableName);
            BOTable rulet = SubTable(subTableName);
            // Only the view is queried here; the main table is not listed, so _GetBO0 is called
            // with getURules true to read from the view.
            if (!rulet.GetList(false, "", "AppOrder"))
            {
                SetErr(rulet.ErrInfo);
                return null;
            }
            // ES_WftRules rows are loaded only when a wftId filter was set; otherwise _GetBO_Wft
            // finds no rows and WftIds stays empty.
            if (!filterInMainOnly)
                GetSubTableByFilter("ES_WftRules");

            cRules xo = new cRules(); cRuleBase x = null;
            for (int i = 0; i < rulet.RecordNum; i++)
            {
                x = new cRuleBase();
                _GetBO0(ref x, i, true);

                if (!filter.ContainDisabled)
                {
                    // 被禁用的规则，不获取
                    if (Pubfunc.f_itemExists(((int)Enum_OpType.eDisabled).ToString(), x.Op, ","))
                        continue;
                }

                // With wftId 0 every rule passes. Otherwise the rule is kept only if that id is an
                // item of its rebuilt WftIds, for example wftId 7 with WftIds "5,7".
                if (filter.wftId == 0 || Pubfunc.f_itemExists(filter.wftId.ToString(), x.WftIds, ","))
                    xo.Add(x.RuleId, x);
            }

            // Fills the computed Rt lists on the rules just collected; this can throw when one of
            // its view queries fails.
            _GetCalcRtIds(ref xo);
            return xo;
        }

        /// <summary>
        /// 用于获取回滚时的ES_RuleInsDetail
        /// </summary>
        internal cRules _GetAllRuleInsDet2RollBack(string rtId, int wftId = 0, bool onSave = false)
        {
            // Reads the insert-detail rules of one template that carry IsRollBack = 1, from the
            // update-rule view. Unlike _GetAllURules, it applies no wftId membership check on
            // WftIds and does not call _GetCalcRtIds.
            ClearValues(); bool filterInMainOnly = true; string subTableName = "ES_v_AllUpdRules";
            BOTable rulet = SubTable(subTableName);
            CESType_FilterRule filter = new CESType_FilterRule();
            filter.rtIds = rtId;
            filter.wftId = wftId;
            filter.RuleType = ((int)Enum_RuleType.eRuleInsDetail).ToString();
            filter.SuperRuleType = 2;
            // On save, the rules are narrowed to those whose Op matches eSaveAction, and disabled
            // rules are always excluded.
            if (onSave)
                filter.Op = ((int)Enum_RuleOp.eSaveAction).ToString();
            if (onSave)
                filter.ContainDisabled = false;
            AssignFilter_(filter, ref filterInMainOnly, subTableName);
            // This filter is set after AssignFilter_ because AssignFilter_ starts with
            // ClearFilter, which would otherwise wipe it.
            rulet.SetFilter("IsRollBack", 1, "=");
            if (!rulet.GetList(false, "", "", false, 0, false))
            {
                SetErr(rulet.ErrInfo);
                return null;
            }
            // When wftId is set, ES_WftRules rows are loaded; a failure there makes the whole
            // method return null.
            if (!filterInMainOnly)
            {
                if (!GetSubTableByFilter("ES_WftRules", false, false))
                    return null;
            }

            cRules xo = new cRules(); cRuleBase x = null;
            for (int i = 0; i < rulet.RecordNum; i++)
            {
                x = new cRuleBase();
                _GetBO0(ref x, i, true);

                if (!filter.ContainDisabled)
                {
                    // 被禁用的规则，不获取
                    if (Pubfunc.f_itemExists(((int)Enum_OpType.eDisabled).ToString(), x.Op, ","))
                        continue;
                }

                xo.Add(x.RuleId, x);
            }
            return xo;
        }

        /// <summary>
        /// Deletes one rule by id inside a transaction and logs the action only when both resource
        /// ids are non-zero.
        /// </summary>
        private bool _Delete(string ruleId, int logFuncResId, int logDescResId)
        {
            bool b = false;
            try
            {
                ClearFilter();
                MainTable.SetFilter("RuleId", ruleId, "=");
                // BeginTrans sets b; the finally block passes it to EndTrans, so the early return
                // after a failed Delete still ends the transaction.
                BeginTrans(ref b);
                if (!Delete(true, false, true))
                    return false;

                // The log text is the message for logDescResId formatted with the rule id.
                if (logFuncResId != 0 && logDescResId != 0)
                {
                    LogAction(logFuncResId, GetErrMsg(logDescResId, ruleId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
                }

                // Success is reported only when the commit succeeds.
                return CommitTrans(ref b);
            }
            catch (Exception e)
            {
                SetErr("Error in cRuleBase.Delete: " + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early return and the caught exception.
                EndTrans(b);
            }
        }

        /// <summary>
        /// Deletes a rule and writes a user-operation log entry whose function and description
        /// resource ids depend on its RuleType; the entry carries the rule name and template id.
        /// </summary>
        public bool Delete(cRuleBase x)
        {
            int fId = 0, dId = 0;
            // Several types share ids: eRuleQry and eRuleCaxQry share one pair, and eRuleSms,
            // eRuleMail, eRuleMessage and eRuleUser share another. Types not listed keep 0.
            switch (x.RuleType)
            {
                case Enum_RuleType.eRuleQry:
                    fId = 35617; dId = 35618;
                    break;
                case Enum_RuleType.eRuleCaxQry:
                    fId = 35617; dId = 35618;
                    break;
                case Enum_RuleType.eRuleUpd:
                    fId = 35852; dId = 35853;
                    break;
                case Enum_RuleType.eRuleNewCase:
                    fId = 35845; dId = 35846;
                    break;
                case Enum_RuleType.eRuleDelCase:
                    fId = 35821; dId = 35822;
                    break;
                case Enum_RuleType.eRuleInsDetail:
                    fId = 35833; dId = 35834;
                    break;
                case Enum_RuleType.eRuleDelDetail:
                    fId = 35827; dId = 35828;
                    break;
                case Enum_RuleType.eRuleSms:
                    fId = 35839; dId = 35840;
                    break;
                case Enum_RuleType.eRuleMail:
                    fId = 35839; dId = 35840;
                    break;
                case Enum_RuleType.eRuleMessage:
                    fId = 35839; dId = 35840;
                    break;
                case Enum_RuleType.eRuleUser:
                    fId = 35839; dId = 35840;
                    break;
                case Enum_RuleType.eRuleNewWord:
                    fId = 35866; dId = 35867;
                    break;
                case Enum_RuleType.eRuleWebApiWriter:
                    fId = 85903; dId = 85904;
                    break;
                case Enum_RuleType.eRuleWebApiReader:
                    fId = 85909; dId = 85910;
                    break;
                case Enum_RuleType.eRuleProcedureQry:
                    fId = 87002; dId = 87003;
                    break;
                case Enum_RuleType.eRuleProcedureExec:
                    fId = 87008; dId = 87009;
                    break;
                default: break;
            }

            bool b = false;
            try
            {
                ClearFilter();
                MainTable.SetFilter("RuleId", x.RuleId, "=");
                BeginTrans(ref b);
                if (!Delete(true, false, true))
                    return false;

                // A type mapped to no ids is still deleted; only the log entry is skipped.
                if (fId != 0 && dId != 0)
                {
                    LogAction(fId, GetErrMsg(dId, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);
                }

                return CommitTrans(ref b);
            }
            catch (Exception e)
            {
                SetErr("Error in cRuleBase.Delete: " + e.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                EndTrans(b);
            }
        }
        /// <summary>
        /// Deletes every rule of one template in one call, without a transaction or log entry of
        /// its own, so the caller decides on both.
        /// </summary>
        internal bool DeleteAllOnTmp_(string rtId)
        {
            ClearValuesAndFilter();

            MainTable.SetFilter("RtId", rtId);

            return Delete(true, true, true);
        }

        /// <summary>
        /// For the update and insert-detail rules in the collection, appends destination template
        /// ids into the rule's RtIdsNeedRelock_, RtIdsNeedRelockDelete_, RtIdsHasNoticeExp_,
        /// RtIdsNeedReHid_, RtIdNeedCommit_ and RtIdDest lists. It reads the three read-only views
        /// in turn.
        /// </summary>
        private void _GetCalcRtIds(ref cRules rules)
        {
            ClearValuesAndFilter();

            string ruleIds = "";
            foreach (cRuleBase xr in rules)
            {
                // Only eRuleUpd and eRuleInsDetail rules are looked up; other types get nothing
                // added.
                if (xr.RuleType == Enum_RuleType.eRuleUpd || xr.RuleType == Enum_RuleType.eRuleInsDetail)
                    Pubfunc.f_appItemToList(xr.RuleId, ref ruleIds);
            }
            // When no such rule is present, the views are not queried at all.
            if (ruleIds == "")
                return;

            // The CalcState query is limited to these four reference types, matching the four
            // cases of the switch below.
            string refTypes = ((int)Enum_DataRef_RefType.eRefInNoticeExp).ToString();
            refTypes += "," + ((int)Enum_DataRef_RefType.eRefInLockExp).ToString();
            refTypes += "," + ((int)Enum_DataRef_RefType.eRefInLockDeleteExp).ToString();
            refTypes += "," + ((int)Enum_DataRef_RefType.eRefInHidExp).ToString();
            BOTable rt;
            rt = null;
            // 目的模板需要预锁，要通知，需取消隐藏
            rt = SubTable("ES_v_RuleUpd_CalcState");
            rt.SetFilterIn("RuleId", ruleIds);
            rt.SetFilterIn("RefType", refTypes);
            if (!rt.GetList(false, "", "", false))
                ThrowError(rt.ErrInfo);
            string rtIds = "";
            cRuleBase x = null; string ruleId;
            for (int i = 0; i < rt.RecordNum; i++)
            {
                rtIds = rt.GetFldText("RtIdDest", i);
                ruleId = rt.GetFldText("RuleId", i);
                // View rows for rules outside the collection are skipped, so a rule filtered away
                // earlier gets no lists.
                if (!rules.ContainsKey(ruleId))
                    continue;
                x = rules.Item(ruleId);
                Enum_DataRef_RefType rt2 = (Enum_DataRef_RefType)rt.GetFldValue<int>("RefType", i);
                // Each row adds its RtIdDest to exactly one list chosen by RefType; a rule with
                // several rows collects several ids in the same list.
                switch (rt2)
                {
                    case Enum_DataRef_RefType.eRefInLockExp:
                        Pubfunc.f_appItemToList(rtIds, ref x.RtIdsNeedRelock_);
                        break;
                    case Enum_DataRef_RefType.eRefInLockDeleteExp:
                        Pubfunc.f_appItemToList(rtIds, ref x.RtIdsNeedRelockDelete_);
                        break;
                    case Enum_DataRef_RefType.eRefInNoticeExp:
                        Pubfunc.f_appItemToList(rtIds, ref x.RtIdsHasNoticeExp_);
                        break;
                    case Enum_DataRef_RefType.eRefInHidExp:
                        Pubfunc.f_appItemToList(rtIds, ref x.RtIdsNeedReHid_);
                        break;
                    default:
                        break;
                }
            }

            // 要提交才能完成的模板
            rt = SubTable("ES_v_RuleUpd_AutoCommit");
            // Every row found here adds its RtIdDest to the rule's RtIdNeedCommit_ list.
            rt.SetFilterIn("RuleId", ruleIds);
            if (!rt.GetList(false, "", "", false))
                ThrowError(rt.ErrInfo);
            for (int i = 0; i < rt.RecordNum; i++)
            {
                ruleId = rt.GetFldText("RuleId", i);
                if (!rules.ContainsKey(ruleId))
                    continue;
                x = rules.Item(ruleId);

                rtIds = rt.GetFldText("RtIdDest", i);
                Pubfunc.f_appItemToList(rtIds, ref x.RtIdNeedCommit_);
            }

            // 目的模板表
            rt = SubTable("ES_v_RuleUpd_RtIdDest");
            // Here the RtId column, not RtIdDest, is appended to the rule's RtIdDest list, which
            // keeps whatever value it held from _GetBO0.
            rt.SetFilterIn("RuleId", ruleIds);
            if (!rt.GetList(false, "", "", false))
                ThrowError(rt.ErrInfo);
            for (int i = 0; i < rt.RecordNum; i++)
            {
                ruleId = rt.GetFldText("RuleId", i);
                if (!rules.ContainsKey(ruleId))
                    continue;
                x = rules.Item(ruleId);

                rtIds = rt.GetFldText("RtId", i);
                Pubfunc.f_appItemToList(rtIds, ref x.RtIdDest);
            }
        }

        #region 普通规则的导出导入
        /// <summary>
        /// Serialises the given rules into a single &lt;Rules&gt; element. Each rule is re-read in
        /// full through its type's repository and appended as that repository object's ToXml_ node.
        /// Types without a case are left out, and the method returns true once the loop ends.
        /// </summary>
        public bool ToXml(cRules rules, ref string xml)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement xnRules = doc.CreateElement("Rules");

            // One repository per rule type is created and connected to this instance's m_oDba
            // before the loop and then reused for every rule of that type.
            cRuleQryRepo qryt = new cRuleQryRepo(); qryt.Connect(m_oDba);
            cRuleQry qry = null;
            cRuleUpdRepo dtt = new cRuleUpdRepo(); dtt.Connect(m_oDba);
            cRuleUpd upd = null;
            cRuleNewCaseRepo @case = new cRuleNewCaseRepo(); @case.Connect(m_oDba);
            cRuleNewCase cse = null;
            cRuleDelCaseRepo ldt = new cRuleDelCaseRepo(); ldt.Connect(m_oDba);
            cRuleDelCase delc = null;
            cRuleInsDetailRepo ldt2 = new cRuleInsDetailRepo(); ldt2.Connect(m_oDba);
            cRuleInsDetail lout1 = null;
            cRuleDelDetailRepo ldt3 = new cRuleDelDetailRepo(); ldt3.Connect(m_oDba);
            cRuleDelDetail deld = null;
            cRuleInsDTRepo ldt4 = new cRuleInsDTRepo(); ldt4.Connect(m_oDba);
            cRuleInsDT lout2 = null;
            cRuleNewWordRepo ldt5 = new cRuleNewWordRepo(); ldt5.Connect(m_oDba);
            cRuleNewWord lout3 = null;
            cRuleWebApiWriterRepo ldt6 = new cRuleWebApiWriterRepo(); ldt6.Connect(m_oDba);
            cRuleWebApiWriter lout4 = null;
            cRuleWebApiReaderRepo ldt7 = new cRuleWebApiReaderRepo(); ldt7.Connect(m_oDba);
            cRuleWebApiReader lout5 = null;
            cRuleProceduresRepo ldt8 = new cRuleProceduresRepo(); ldt8.Connect(m_oDba);
            cRuleProcedure lout8 = null;

            // Rules are written in the collection's order; FromXml later reorders the imported
            // rules through SetRuleOrder.
            foreach (cRuleBase x in rules)
            {
                switch (x.RuleType)
                {
                    case Enum_RuleType.eRuleQry:
                    case Enum_RuleType.eRuleCaxQry:
                        // eRuleQry and eRuleCaxQry share the query repository, the four
                        // message-like types share cRuleInsDTRepo, and both procedure types use
                        // cRuleProceduresRepo.
                        qry = qryt.GetOne(x.RuleId);
                        if (qry == null)
                            ThrowError(qryt.ErrInfo);
                        xnRules.AppendChild(qry.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleUpd:
                        upd = dtt.GetOne(x.RuleId);
                        if (upd == null)
                            ThrowError(dtt.ErrInfo);
                        xnRules.AppendChild(upd.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleNewCase:
                        cse = @case.GetOne(x.RuleId, true);
                        if (cse == null)
                            ThrowError(@case.ErrInfo);
                        xnRules.AppendChild(cse.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleDelCase:
                        delc = ldt.GetOne(x.RuleId);
                        if (delc == null)
                            ThrowError(ldt.ErrInfo);
                        xnRules.AppendChild(delc.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleInsDetail:
                        lout1 = ldt2.GetOne(x.RuleId);
                        if (lout1 == null)
                            ThrowError(ldt2.ErrInfo);
                        xnRules.AppendChild(lout1.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleDelDetail:
                        deld = ldt3.GetOne(x.RuleId);
                        if (deld == null)
                            ThrowError(ldt3.ErrInfo);
                        xnRules.AppendChild(deld.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleSms:
                    case Enum_RuleType.eRuleMail:
                    case Enum_RuleType.eRuleMessage:
                    case Enum_RuleType.eRuleUser:
                        lout2 = ldt4.GetOne(x.RuleId, true);
                        if (lout2 == null)
                            ThrowError(ldt4.ErrInfo);
                        xnRules.AppendChild(lout2.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleNewWord:
                        lout3 = ldt5.GetOne(x.RuleId, true);
                        if (lout3 == null)
                            ThrowError(ldt5.ErrInfo);
                        xnRules.AppendChild(lout3.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleWebApiWriter:
                        lout4 = ldt6.GetOne(x.RuleId, false);
                        if (lout4 == null)
                            ThrowError(ldt6.ErrInfo);
                        xnRules.AppendChild(lout4.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleWebApiReader:
                        lout5 = ldt7.GetOne(x.RuleId, false);
                        if (lout5 == null)
                            ThrowError(ldt7.ErrInfo);
                        xnRules.AppendChild(lout5.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleProcedureQry:
                        lout8 = ldt8.GetOne(x.RuleId);
                        if (lout8 == null)
                            ThrowError(ldt8.ErrInfo);
                        xnRules.AppendChild(lout8.ToXml_(doc));
                        break;
                    case Enum_RuleType.eRuleProcedureExec:
                        lout8 = ldt8.GetOne(x.RuleId);
                        if (lout8 == null)
                            ThrowError(ldt8.ErrInfo);
                        xnRules.AppendChild(lout8.ToXml_(doc));
                        break;
                    default:
                        break;
                }
            }
            // Only the outer XML of the <Rules> element is returned; the XmlDocument is not itself
            // serialised.
            xml = xnRules.OuterXml;
            return true;
        }

        /// <summary>
        /// Imports rule nodes for one template. With delRules, it first deletes the template's
        /// stored rules whose names are absent from the XML. Each node is then handed to its type's
        /// repository, and finally AppOrder is renumbered for the resulting set. Returns false at
        /// once for an empty rtId.
        /// </summary>
        public bool FromXml(XmlElement rulesNode, string rtId, bool delRules = false)
        {
            if (string.IsNullOrEmpty(rtId))
                return false;
            CESType_FilterRule filter = new CESType_FilterRule();
            filter.rtIds = rtId; filter.ContainDisabled = true;
            // Existing rules, disabled ones included, are loaded first so that each XML node can
            // be matched to a stored rule.
            cRules dRules = GetAll(filter);
            if (dRules == null) return false;

            // 先删除数据库中多余的规则
            System.Collections.Generic.List<string> delRuleIds = new System.Collections.Generic.List<string>();
            // Rules are removed from dRules only after the loop, because removing them while
            // iterating over dRules would alter the collection being enumerated.
            if (delRules && dRules.Count > 0)
            {
                foreach (cRuleBase x in dRules)
                {
                    // A stored rule survives only when some child Rule element has a RuleName
                    // attribute equal to its name; the result of Delete is not checked.
                    if ((XmlElement)rulesNode.SelectSingleNode(string.Format("Rule[@RuleName='{0}']", x.RuleName)) == null)
                    {
                        delRuleIds.Add(x.RuleId);
                        Delete(x);
                    }
                }
                foreach (string delRuleId in delRuleIds)
                    dRules.Remove(delRuleId);
            }

            // Clears errors left by the deletions so that the final ErrInfo.IsOk reflects only the
            // import below.
            ErrInfo.Reset();

            Enum_RuleType ruleType = Enum_RuleType.eRuleQry;
            cRuleBase dr = null, r;
            string ruleName = "", ruleId = "";

            // 则导入XML
            foreach (XmlElement ruleNode in rulesNode.ChildNodes)
            {
                // A node without a RuleType attribute defaults to 0, and one without a RuleName
                // attribute defaults to an empty name.
                ruleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
                ruleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");

                // When dRules.Item returns a stored rule, its RuleId is passed to FromXml_ so the
                // import is tied to that rule; otherwise an empty id is passed.
                dr = dRules.Item(ruleName);
                ruleId = dr == null ? "" : dr.RuleId;
                r = null;
                switch (ruleType)
                {
                    case Enum_RuleType.eRuleQry:
                    case Enum_RuleType.eRuleCaxQry:
                        // Each node gets a fresh repository connected through m_oConnState. A
                        // failed import pushes that repository's error and the loop continues with
                        // the next node.
                        cRuleQryRepo qryt = new cRuleQryRepo(); qryt.Connect(m_oConnState);
                        r = qryt.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(qryt.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleUpd:
                        cRuleUpdRepo ldt = new cRuleUpdRepo(); ldt.Connect(m_oConnState);
                        r = ldt.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleDelDetail:
                        cRuleDelDetailRepo ldt2 = new cRuleDelDetailRepo(); ldt2.Connect(m_oConnState);
                        r = ldt2.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt2.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleInsDetail:
                        cRuleInsDetailRepo ldt3 = new cRuleInsDetailRepo(); ldt3.Connect(m_oConnState);
                        r = ldt3.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt3.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleDelCase:
                        cRuleDelCaseRepo ldt4 = new cRuleDelCaseRepo(); ldt4.Connect(m_oConnState);
                        r = ldt4.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt4.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleNewCase:
                        cRuleNewCaseRepo ldt5 = new cRuleNewCaseRepo(); ldt5.Connect(m_oConnState);
                        r = ldt5.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt5.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleSms:
                    case Enum_RuleType.eRuleMail:
                    case Enum_RuleType.eRuleMessage:
                    case Enum_RuleType.eRuleUser:
                        cRuleInsDTRepo ldt7 = new cRuleInsDTRepo(); ldt7.Connect(m_oConnState);
                        r = ldt7.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt7.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleNewWord:
                        cRuleNewWordRepo ldt8 = new cRuleNewWordRepo(); ldt8.Connect(m_oConnState);
                        r = ldt8.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt8.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleWebApiWriter:
                        cRuleWebApiWriterRepo ldt9 = new cRuleWebApiWriterRepo(); ldt9.Connect(m_oConnState);
                        r = ldt9.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt9.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleWebApiReader:
                        cRuleWebApiReaderRepo ldt10 = new cRuleWebApiReaderRepo(); ldt10.Connect(m_oConnState);
                        r = ldt10.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt10.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleProcedureQry:
                        cRuleProceduresRepo ldt13 = new cRuleProceduresRepo(); ldt13.Connect(m_oConnState);
                        r = ldt13.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt13.ErrInfo);
                        break;
                    case Enum_RuleType.eRuleProcedureExec:
                        cRuleProceduresRepo ldt14 = new cRuleProceduresRepo(); ldt14.Connect(m_oConnState);
                        r = ldt14.FromXml_(ruleNode, rtId, ruleId);
                        if (r == null)
                            PushErr(ldt14.ErrInfo);
                        break;
                    default:
                        break;
                }
                // The matched old entry is removed and the imported one added under its own
                // RuleId, so the id list given to SetRuleOrder follows the collection after these
                // changes.
                if (dr != null)
                    dRules.Remove(ruleId);
                if (r != null)
                    dRules.Add(r.RuleId, r);
            }

            // Renumbers AppOrder as 1, 2, 3 and so on over the ids of all rules left in dRules; a
            // failure there returns false at once.
            if (dRules.Count > 0)
            {
                string ruleIds = string.Join(",", from cRuleBase o in dRules select o.RuleId);
                if (!SetRuleOrder(ruleIds))
                    return false;
            }

            // Any error pushed during the import makes the result false, even though the other
            // rules were already imported.
            return ErrInfo.IsOk();
        }
        #endregion

        /// <summary>
        /// Loads every rule, disabled ones included, and re-saves each through its type's
        /// repository, all in one transaction. The first failure aborts the run, and the error text
        /// names the template and rule that were being processed.
        /// </summary>
        public bool ResaveAll()
        {
            ClearErr();

            string rtName1 = "", rtName ="";
            bool b = false;
            try
            {
                // BeginTrans sets b, and the finally block ends the transaction whatever the
                // outcome; nothing is committed unless every rule saves.
                BeginTrans(ref b);

                CESType_FilterRule filter = new CESType_FilterRule();
                filter.ContainDisabled = true;
                // A failed load returns false, and an empty rule set counts as success with
                // nothing to save.
                cRules rules = GetAll(filter);
                if (rules == null) return false;
                if (rules.Count == 0) return true;

                // Templates are loaded only to put a readable template name into the error
                // message; a rule whose RtId is absent from tmps gives an empty name.
                cTmpRepo tmpt = new cTmpRepo(); tmpt.JoinTrans(this);
                cTmps tmps = tmpt.GetAll("", 0, "", true);

                // 读取各种规则
                cRuleQryRepo qryt = new cRuleQryRepo(); qryt.JoinTrans(this);
                // Every repository joins this instance's transaction, so their updates commit or
                // roll back together with it.
                cRuleUpdRepo dtt = new cRuleUpdRepo(); dtt.JoinTrans(this);
                cRuleDelDetailRepo ldt = new cRuleDelDetailRepo(); ldt.JoinTrans(this);
                cRuleInsDetailRepo ldt4 = new cRuleInsDetailRepo(); ldt4.JoinTrans(this);
                cRuleDelCaseRepo ldt2 = new cRuleDelCaseRepo(); ldt2.JoinTrans(this);
                cRuleNewCaseRepo ldt6 = new cRuleNewCaseRepo(); ldt6.JoinTrans(this);
                cRuleInsDTRepo ldt7 = new cRuleInsDTRepo(); ldt7.JoinTrans(this);
                cRuleNewWordRepo ldt8 = new cRuleNewWordRepo(); ldt8.JoinTrans(this);
                cRuleWebApiWriterRepo ldt10 = new cRuleWebApiWriterRepo(); ldt10.JoinTrans(this);
                cRuleWebApiReaderRepo ldt11 = new cRuleWebApiReaderRepo(); ldt11.JoinTrans(this);
                cRuleProceduresRepo ldt12 = new cRuleProceduresRepo(); ldt12.JoinTrans(this);

                cRuleBase x;
                Enum_RuleType ruleType = Enum_RuleType.eRuleQry;
                for (int i = 0; i < rules.Count; i++)
                {
                    x = rules.Item(i);
                    // rtName1 and rtName are set before the save so that the catch block can
                    // report the template name and rule name of the rule that failed.
                    rtName1 = tmps.ContainsKey(x.RtId) ? tmps.Item(x.RtId).Name : "";
                    rtName = x.RuleName;
                    ruleType = x.RuleType;
                    // Each case loads the full rule and calls Update on it; a failed update goes
                    // to ThrowError, and its message ends up in the catch block below. Types
                    // without a case are skipped.
                    switch (ruleType)
                    {
                        case Enum_RuleType.eRuleQry:
                        case Enum_RuleType.eRuleCaxQry:
                            cRuleQry qry = qryt.GetOne(x.RuleId);
                            if (!qryt.Update(ref qry))
                                ThrowError(qryt.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleUpd:
                            cRuleUpd upd = dtt.GetOne(x.RuleId);
                            if (!dtt.Update(ref upd))
                                ThrowError(dtt.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleDelDetail:
                            cRuleDelDetail deld = ldt.GetOne(x.RuleId);
                            if (!ldt.Update(ref deld))
                                ThrowError(ldt.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleInsDetail:
                            cRuleInsDetail lpDetail = ldt4.GetOne(x.RuleId);
                            if (!ldt4.Update(ref lpDetail))
                                ThrowError(ldt4.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleDelCase:
                            cRuleDelCase delc = ldt2.GetOne(x.RuleId);
                            if (!ldt2.Update(ref delc))
                                ThrowError(ldt2.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleNewCase:
                            cRuleNewCase bc = ldt6.GetOne(x.RuleId, false);
                            if (!ldt6.Update(ref bc))
                                ThrowError(ldt6.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleSms:
                        case Enum_RuleType.eRuleMail:
                        case Enum_RuleType.eRuleMessage:
                        case Enum_RuleType.eRuleUser:
                            cRuleInsDT msgt = ldt7.GetOne(x.RuleId, false);
                            if (!ldt7.Update(ref msgt))
                                ThrowError(ldt7.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleNewWord:
                            cRuleNewWord msgt2 = ldt8.GetOne(x.RuleId, false);
                            if (!ldt8.Update(ref msgt2))
                                ThrowError(ldt8.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleWebApiWriter:
                            cRuleWebApiWriter msgt4 = ldt10.GetOne(x.RuleId, false);
                            if (!ldt10.Update(ref msgt4))
                                ThrowError(ldt10.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleWebApiReader:
                            cRuleWebApiReader msgt5 = ldt11.GetOne(x.RuleId, false);
                            if (!ldt11.Update(ref msgt5))
                                ThrowError(ldt11.ErrInfo);
                            break;
                        case Enum_RuleType.eRuleProcedureQry:
                        case Enum_RuleType.eRuleProcedureExec:
                            cRuleProcedure msgt6 = ldt12.GetOne(x.RuleId);
                            if (!ldt12.Update(ref msgt6))
                                ThrowError(ldt12.ErrInfo);
                            break;
                        default:
                            break;
                    }
                }

                // Reached only after every rule saved; the result is that of the commit.
                return CommitTrans(ref b);
            }
            catch (Exception e) { SetErr(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("43503", "保存 @ 模板的表间公式 @ 出现错误:"), rtName1, rtName) + e.Message, CESEnum_ErrType.Customed); return false; }
            finally { EndTrans(b); }
        }
        /// <summary>
        /// Writes AppOrder values 1, 2, 3 and so on to the rules in the order given and logs the
        /// reorder; an empty list is success with no change.
        /// </summary>
        public bool SetRuleOrder(string ruleIds)
        {
            if (string.IsNullOrEmpty(ruleIds))
                return true;
            MainTable.ClearValues();

            // Example: "r1,r2,r3" sets r1 to 1, r2 to 2 and r3 to 3 in rows 0 to 2, each row keyed
            // by RuleId with the same value in its old-value slot.
            string[] rIds = ruleIds.Split(',');
            for (int i = 0; i < rIds.Length; i++)
            {
                MainTable.SetFldValue("RuleId", rIds[i], rIds[i], i);
                MainTable.SetFldValue("AppOrder", i + 1, i);
            }

            bool b = false;
            try
            {
                BeginTrans(ref b);

                // AppOrder is the column named in this update, so the other main-table fields are
                // not meant to be written here.
                if (!MainTable.Update2DB(-1, "", "AppOrder"))
                {
                    SetErr(MainTable.ErrInfo); return false;
                }

                // Resource 35849 supplies both the log function id and the message text.
                LogAction(35849, GetErrMsg(35849), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

                return CommitTrans(ref b);
            }
            catch (Exception e) { SetErr("Error in cRuleBaseRepo.SetRuleOrder: " + e.Message, CESEnum_ErrType.Customed); RollbackTrans(ref b); return false; }
            finally { EndTrans(b); }
        }

            /// <summary>
            /// 检查 表间公式中，目的表的填充方式 与 目的字段的加密属性
            /// </summary>
            internal void CheckFillEncState(cRuleNewCase r)
            {
                // Checks each fill entry of a new-case rule: when the destination field is
                // encrypted, its source must be a found field that is also encrypted, and a found
                // source field must match the destination's encryption. Violations go to
                // ThrowError, and the template and field lookups span both the rule's own template
                // and its destination templates.
                string rtIds = r.RtId;
                Pubfunc.f_appItemToList(r.RtIdDest, ref rtIds);

                CESType_FilterRtTable rtFilter = new CESType_FilterRtTable();
                rtFilter.RtId = rtIds;
                // This overload works on the template-level field lists returned by ESRtTableRepo;
                // nothing is found when the templates return no tables.
                ESRtTableRepo rtt = new ESRtTableRepo(); rtt.Connect(st);
                ESRtTables rts = rtt.GetAll(rtFilter, true, false, false, false);
                if (rts == null || rts.Count == 0) return;
                ESRtField eb, fld;
                ESRuleNewC_FillManner manner = r.FillManner;
                {
                    CESType_URuleFillRt o;
                    string[] exps;
                    string tableName, fldName;
                    // Entries whose destination field RtfIdDest is not found are skipped without
                    // any check.
                    for (int i = 0; i < manner.Count; i++)
                    {
                        o = manner.Item(i);
                        eb = rts.FindFld(o.RtfIdDest);
                        if (eb == null) continue;

                        tableName = ""; fldName = "";
                        // "A.B" gives table A and field B. A three-part "X.A.B" is accepted only
                        // when X equals the text of GetErrMsg(6319). Any other shape leaves both
                        // names empty for the lookup below.
                        exps = o.Expr.Split('.');
                        if (exps.Length == 2)
                        {
                            tableName = exps[0];
                            fldName = exps[1];
                        }
                        else if (exps.Length == 3 && exps[0] == GetErrMsg(6319))
                        {
                            tableName = exps[1];
                            fldName = exps[2];
                        }
                        // When no source field is found, only an encrypted destination raises an
                        // error; a plain destination accepts any expression.
                        fld = rts.FindFld(tableName, fldName);
                        if (fld == null)
                        {
                            if (eb.DataEncrypt)
                                ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("rxxx1", "表间公式 @ 中的目的字段 @ 的填充方式需是另一个已设置为加密的字段"), r.RuleName, eb.Name));
                        }
                        else if (eb.DataEncrypt != fld.DataEncrypt)
                        {
                            ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("rxxx", "表间公式 @ 中的目的字段 @ 与填充字段 @ 的加密属性不一致，不能填充"), r.RuleName, eb.Name, tableName + "." + fldName));
                        }
                    }
                }
            }

        /// <summary>
        /// 检查 表间公式中，目的表的填充方式 与 目的字段的加密属性
        /// </summary>
        internal void CheckFillEncState(cRuleBase r, cURule_SetManner setManner)
        {
            // Performs the same encryption check for update and insert-detail rules, but against
            // database-table fields found by FldIdDest. The destination templates come from
            // RtIdDest for insert-detail rules, or from the templates of DtIdDest for update
            // rules; other types return at once.
            ESRtTableRepo rtst = new ESRtTableRepo(); rtst.Connect(st);
            string rtIds = "";
            if (r.RuleType == Enum_RuleType.eRuleInsDetail)
                rtIds = r.RtIdDest;
            else if (r.RuleType == Enum_RuleType.eRuleUpd)
                rtIds = rtst.GetRtIdsByDtId(r.DtIdDest);
            else
                return;
            if (rtIds == "") return;

            // The rule's own template is added so that source fields of the current template can
            // be found as well as destination fields.
            Pubfunc.f_appItemToList(r.RtId, ref rtIds);
            CESType_FilterRtTable rtFilter = new CESType_FilterRtTable();
            rtFilter.RtId = rtIds;
            ESRtTables rts = rtst.GetAll(rtFilter, true, false, false, false);
            if (rts == null || rts.Count == 0) return;

            // The distinct data table ids of the loaded templates become the dtIds filter;
            // tableType 1 and noView restrict which database tables are returned.
            string dtIds = string.Join(",", rts.Select(o => o.DtId).Distinct());
            CESType_FilterTable dtFilter = new CESType_FilterTable();
            dtFilter.dtIds = dtIds;
            dtFilter.tableType = 1;
            dtFilter.noView = true;
            ESDBTableRepo dtt = new ESDBTableRepo(); dtt.Connect(st);
            // A null result is passed to ThrowError, and an empty one ends the check without
            // errors.
            ESDBTables dts = dtt.GetAll(dtFilter, true, false);
            if (dts == null)
                ThrowError(dtt.ErrInfo);
            if (dts.Count == 0) return;

            // 检查表达式
            ESDBField eb, fld;
            cURule_SetManner manner = setManner;
            {
                CESType_URuleFill o;
                string[] exps;
                string tableName, fldName;
                for (int i = 0; i < manner.Count; i++)
                {
                    o = manner.Item(i);
                    // Entries whose FldIdDest matches no loaded field are skipped; the parsing and
                    // comparison that follow are the same as in the new-case overload.
                    eb = dts.FindFld(o.FldIdDest);
                    if (eb == null) continue;

                    tableName = ""; fldName = "";
                    exps = o.Expr.Split('.');
                    if (exps.Length == 2)
                    {
                        tableName = exps[0];
                        fldName = exps[1];
                    }
                    else if (exps.Length == 3 && exps[0] == GetErrMsg(6319))
                    {
                        tableName = exps[1];
                        fldName = exps[2];
                    }
                    fld = dts.FindFld(tableName, fldName);
                    if (fld == null)
                    {
                        if (eb.DataEncrypt)
                            ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("rxxx1", "表间公式 @ 中的目的字段 @ 的填充方式需是另一个已设置为加密的字段"), r.RuleName, eb.Name));
                    }
                    else if (eb.DataEncrypt != fld.DataEncrypt)
                    {
                        ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("rxxx", "表间公式 @ 中的目的字段 @ 与填充字段 @ 的加密属性不一致，不能填充"), r.RuleName, eb.Name, tableName + "." + fldName));
                    }
                }
            }
        }

        /// <summary>
        /// 检查 表间公式中，目的表的填充方式 与 目的字段的加密属性
        /// </summary>
        internal void CheckFillEncState(cRules rules)
        {
            // Checks a whole rule collection at once, reading destination encryption flags and
            // source expressions from ES_v_URuleFillDataEncrypt. Only update, insert-detail and
            // new-case rules are involved, and violations go to ThrowError.
            if (rules == null || rules.Count == 0) return;

            string rtIds = "", ruleIds = "";
            foreach (cRuleBase x in rules)
            {
                // Both destination template ids and rule ids of the qualifying rules are
                // collected, the latter to filter the view query below.
                if (x.RuleType == Enum_RuleType.eRuleUpd || x.RuleType == Enum_RuleType.eRuleInsDetail || x.RuleType == Enum_RuleType.eRuleNewCase)
                {
                    Pubfunc.f_appItemToList(x.RtIdDest, ref rtIds);
                    Pubfunc.f_appItemToList(x.RuleId, ref ruleIds);
                }
            }
            // 非这几种规则直接返回
            if (string.IsNullOrEmpty(rtIds)) return;

            // The first rule's RtId is used as the source template, so all rules in the collection
            // are taken to belong to that template.
            Pubfunc.f_appItemToList(rules[0].RtId, ref rtIds);
            CESType_FilterRtTable rtFilter = new CESType_FilterRtTable();
            rtFilter.RtId = rtIds;
            ESRtTableRepo rtt = new ESRtTableRepo(); rtt.Connect(st);
            ESRtTables rts = rtt.GetAll(rtFilter, true, false, false, false);
            if (rts == null || rts.Count == 0) return;

            // Distinct data table ids of the loaded templates limit which database fields can be
            // matched as sources.
            string dtIds = string.Join(",", rts.Select(o => o.DtId).Distinct());
            CESType_FilterTable dtFilter = new CESType_FilterTable();
            dtFilter.dtIds = dtIds;
            dtFilter.tableType = 1;
            dtFilter.noView = true;
            ESDBTableRepo dtt = new ESDBTableRepo(); dtt.Connect(st);
            ESDBTables dts = dtt.GetAll(dtFilter, true, false);
            if (dts == null)
                ThrowError(dtt.ErrInfo);
            if (dts.Count == 0) return;

            // 检查表达式
            BOTable rult = SubTable("ES_v_URuleFillDataEncrypt");
            // The view's values and filters are reset first because this sub table instance
            // persists between calls.
            rult.ClearValuesAndFilter();
            rult.SetFilterIn("RuleId", ruleIds);
            if (!rult.GetList(true, "", "", false, 0, false))
                ThrowError(rult.ErrInfo);
            if (rult.RecordNum == 0) return;
            string dRuleName = "";
            bool destEnc = false;
            string dd = "";
            ESDBField eb;
            for (int i = 0; i < rult.RecordNum; i++)
            {
                dRuleName = rult.GetFldValue<string>("RuleName", i);
                // DataEncryptDest counts as encrypted only when it is exactly 1; FldNameDest is
                // kept to name the field in any error.
                destEnc = rult.GetFldValue<int>("DataEncryptDest", i) == 1;
                string src_expr = rult.GetFldValue<string>("SourceExp", i);
                dd = rult.GetFldValue<string>("FldNameDest", i);

                string tableName = "", fldName = "";
                // The same split rule as the other overloads applies: "A.B", or "X.A.B" where X
                // equals GetErrMsg(6319), and other shapes leave both names empty.
                string[] exps = src_expr.Split('.');
                if (exps.Length == 2)
                {
                    tableName = exps[0];
                    fldName = exps[1];
                }
                else if (exps.Length == 3 && exps[0] == GetErrMsg(6319))
                {
                    tableName = exps[1];
                    fldName = exps[2];
                }
                // Here eb is the source field; when it is not found, an encrypted destination
                // raises an error and the row is otherwise skipped.
                eb = dts.FindFld(tableName, fldName);
                if (eb == null)
                {
                    if (destEnc)
                        ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("rxxx1", "表间公式 @ 中的目的字段 @ 的填充方式需是另一个已设置为加密的字段"), dRuleName, dd));
                    continue;
                }
                // A found source whose encryption flag differs from the destination's raises an
                // error naming the rule, the destination field and the source table.field.
                if (destEnc != eb.DataEncrypt)
                {
                    ThrowError(ResourceExternal.ErrMsg(ResourceExternal.LoadResString("rxxx", "表间公式 @ 中的目的字段 @ 与填充字段 @ 的加密属性不一致，不能填充"), dRuleName, dd, tableName + "." + fldName));
                }
            }
        }
    }
}
