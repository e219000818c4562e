/*
 * Maps one rule record to and from a cRuleQry object. The record is spread over the ES_Rules main
 * table and several sub-tables: ES_RuleQry, ES_RuleFill, ES_WftRules and the ES_RuleRel_* link
 * tables. Init_ declares that layout. _GetBO turns one main-table row, plus the sub-table rows
 * that share its RuleId, into an object, and _SetBO clears the buffers and writes an object back
 * into them. Add, Update and the two delete methods wrap those buffers in a transaction that can
 * join a caller's IDBAccessor; the save paths rebuild the rule's spec strings first and stop on
 * the object's ErrInfo. FromXml_, GetAll, RefreshSpec_ and ConvertAttchFldToRule build on these
 * steps, and all of them share the base-class row buffers, so most of them begin by clearing
 * values and filters.
 */
using CLDBCommon;
using Microsoft.VisualBasic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// Repository over BOSet for cRuleQry. Field names registered in Init_ are looked up again by the
/// same string in _GetBO, _SetBO, GetAll and Push2Local, so renaming a field here needs the same
/// change in all of them.
/// </summary>
public class cRuleQryRepo : BOSet
{
    /// <summary>
    /// 初始化表和字段信息
    /// </summary>
    protected override void Init_()
    {
        // Rows are read through ES_v_RuleQry. Push2Local registers MainTable under both ES_Rules
        // and ES_v_RuleQry and patches extra columns only for the entry whose name equals
        // MainTable.ViewName, so these two names must stay in step with that dictionary.
        SetMainTable("ES_Rules", "ES_v_RuleQry", "", "", "RtId,AppOrder", "");

        // 字段初始化
        AddFldInMain("RuleId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none);
        // In every main-table field, the boolean after the length is true only for RuleId. Keep it
        // that way if the key column is meant to stay RuleId alone.
        AddFldInMain("RtId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none);
        AddFldInMain("RuleName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_Rules_RuleName), "", 100, false, CESEnum_SysId.none);
        AddFldInMain("RuleDesc", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("RuleType", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("RuleSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("AppOrder", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("Op", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none);
        AddFldInMain("FilterCond", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("DbType", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("TIds", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none);
        AddFldInMain("CreTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("CreUId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("CreUName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none);
        AddFldInMain("UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UpdUId", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UpdUName", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none);
        AddFldInMain("Ver", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UseIsNull", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("NotAddRcIdRel", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInMain("RuleRemark", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none);
        AddFldInMain("FillFirstOp", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInMain("UnFilterBeforeClear", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        // Fields from here on that carry a trailing true are the ones Push2Local must switch to
        // ReadOnly = false before it can write them. They are read into the object through the
        // view, and _SetBO writes their values to the ES_RuleQry sub-table instead of the main
        // table.
        AddFldInMain("RttIdDest", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("SDts", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("JoinCond", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("SortFlds", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("InputVars", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsDistinct", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("TopN", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("AppHide", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInMain("AppMenu", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInMain("AppVBA", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInMain("ExecCondition", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("ExecConSpec", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IfClearDataFld", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IfDelRow", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FillIfNotMatch", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("FillAtTop", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IfReOrder", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DtName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Style", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("DistinctFromSelf", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("HInterval", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IntervalUnit", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StartCondText", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StartCondSpec", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StopCondText", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StopCondSpec", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("StopCondJudgeAt", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("CaxDocType", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("CaxDts", ESDataTypes.eString, "", "", 500, false, CESEnum_SysId.none, true);
        AddFldInMain("CaxDtNames", ESDataTypes.eString, "", "", 500, false, CESEnum_SysId.none, true);
        AddFldInMain("OptimizedManualSelection", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("Optimized", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdBySpec", ESDataTypes.eString, "", "", 3000, false, CESEnum_SysId.none, true);
        AddFldInMain("OrdBy", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("PageSize", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsNullLock", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInMain("IsUnLock", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        // The alternate key is the pair RtId and RuleName. GetOne(name, rtId) filters on the same
        // pair, and CheckUnique tests it through MainTable.CheckUnique.
        MainTable.AddAk("RtId,RuleName");

        // One-to-one sub-table without a view that holds the extended query settings. _SetBO
        // writes them at row 0, while reads come back through the read-only copies in the main
        // view.
        AddSubTable("ES_RuleQry", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One);
        AddFldInSub("ES_RuleQry", "RuleId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "RttIdDest", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "SDts", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "JoinCond", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "SortFlds", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "InputVars", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "IsDistinct", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "TopN", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "ExecCondition", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "ExecConSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "IfClearDataFld", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "IfDelRow", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "FillIfNotMatch", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "FillAtTop", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "IfReOrder", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "DistinctFromSelf", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "HInterval", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "IntervalUnit", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "StartCondText", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "StartCondSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "StopCondText", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "StopCondSpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "StopCondJudgeAt", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "CaxDocType", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "CaxDts", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "CaxDtNames", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "OptimizedManualSelection", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "Optimized", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "OrdBySpec", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 3000, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "OrdBy", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "PageSize", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "IsNullLock", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "IsUnLock", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleQry", "UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        // Cascade on delete removes the ES_RuleQry row together with its ES_Rules row when Delete
        // or DeleteOnRtId calls the base Delete.
        AddFk("ES_RuleQry", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

        // One row per fill item, read through the ES_v_RuleFill view. _SetBO writes the rows in
        // FillManner enumeration order starting at row 0, and the last six fields below exist only
        // in the view.
        AddSubTable("ES_RuleFill", "ES_v_RuleFill", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "Num");
        AddFldInSub("ES_RuleFill", "RuleId", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none);
        AddFldInSub("ES_RuleFill", "RtfIdDest", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none);
        AddFldInSub("ES_RuleFill", "Expr", ESDataTypes.eString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 5000, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleFill", "Op", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleFill", "Ord", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleFill", "Num", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleFill", "Locked", ESDataTypes.eInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleFill", "UpdTime", ESDataTypes.eDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none);
        // View-only columns used to describe the destination field. Push2Local unlocks them and
        // copies them from the matching fill item before writing its local copy.
        AddFldInSub("ES_RuleFill", "FldName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "BaseType", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "HeadMark", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "SheetId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "PicType", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_RuleFill", "SpecialBaseType", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFk("ES_RuleFill", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

        // One row per TId linked to the rule. _GetBO_Wft joins these rows back into the comma list
        // x.WftIds, and _SetBO splits that list out again.
        AddSubTable("ES_WftRules", "ES_v_WftRules", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
        AddFldInSub("ES_WftRules", "RuleId", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_WftRules", "TId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_WftRules", "TName", ESDataTypes.eString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_WftRules", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none);
        AddFk("ES_WftRules", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

        // The four ES_RuleRel_* link tables receive one row per id from the comma lists in x.Rela.
        // Each one cascades on delete like the other sub-tables.
        AddSubTable("ES_RuleRel_Dt", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
        AddFldInSub("ES_RuleRel_Dt", "RuleId", ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleRel_Dt", "DtId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleRel_Dt", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none);
        AddFk("ES_RuleRel_Dt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

        AddSubTable("ES_RuleRel_DtFld", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
        AddFldInSub("ES_RuleRel_DtFld", "RuleId", ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleRel_DtFld", "FldId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleRel_DtFld", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none);
        AddFk("ES_RuleRel_DtFld", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

        AddSubTable("ES_RuleRel_Rtts", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
        AddFldInSub("ES_RuleRel_Rtts", "RuleId", ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleRel_Rtts", "RttId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleRel_Rtts", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none);
        AddFk("ES_RuleRel_Rtts", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

        AddSubTable("ES_RuleRel_Rtfs", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many);
        AddFldInSub("ES_RuleRel_Rtfs", "RuleId", ESDataTypes.eString, "", "", 20, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleRel_Rtfs", "RtfId", ESDataTypes.eInteger, "", "", 0, false, CESEnum_SysId.none);
        AddFldInSub("ES_RuleRel_Rtfs", "UpdTime", ESDataTypes.eDateTime, "", "", 0, false, CESEnum_SysId.none);
        AddFk("ES_RuleRel_Rtfs", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// 从主表信息获取业务对象
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    protected cRuleQry _GetBO(int index = 0)
    {
        // ExistsInDB is set because the object comes from a stored row. FromXml_ relies on this
        // flag to choose Update over Add.
        cRuleQry x = new cRuleQry();
        x.ExistsInDB = true;
        x.RuleId = MainTable.GetFldValue<string>("RuleId", index);
        // The loaded key and name are kept in RuleId_0 and RuleName_0. _SetBO passes them as the
        // second value of SetFldValue, so the buffer knows the stored values even if the object's
        // key or name is changed before saving.
        x.RuleId_0 = x.RuleId;
        x.RtId = MainTable.GetFldValue<string>("RtId", index);
        x.RuleName = MainTable.GetFldValue<string>("RuleName", index);
        x.RuleName_0 = x.RuleName;
        x.RuleDesc = MainTable.GetFldValue<string>("RuleDesc", index);
        // The integer column is cast straight to the enum with no range check. An unknown number
        // survives as an unnamed enum value.
        x.RuleType = (Enum_RuleType)MainTable.GetFldValue<int>("RuleType", index);
        x.RuleSpec = MainTable.GetFldValue<string>("RuleSpec", index);
        x.AppOrder = MainTable.GetFldValue<int>("AppOrder", index);
        x.Op = MainTable.GetFldValue<string>("Op", index);
        x.FilterCond = MainTable.GetFldValue<string>("FilterCond", index);
        x.DbType = (DBMSTypes)MainTable.GetFldValue<int>("DbType", index);
        // This value from TIds is replaced by _GetBO_Wft below, which rebuilds WftIds from the
        // ES_WftRules rows. If no sub-table rows match, the result is an empty string.
        x.WftIds = MainTable.GetFldValue<string>("TIds", index);
        x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index);
        x.CreUid = MainTable.GetFldValue<int>("CreUId", index);
        x.CreUName = MainTable.GetFldValue<string>("CreUName", index);
        x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index);
        x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index);
        x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index);
        x.Ver = MainTable.GetFldValue<int>("Ver", index);
        // Flags read with != 0 treat any nonzero value as true. IsNullLock, IsUnLock, AppHide,
        // AppVBA and AppMenu compare with 1 instead, so a stored 2 reads as true for UseIsNull but
        // false for AppHide.
        x.UseIsNull = MainTable.GetFldValue<int>("UseIsNull", index) != 0;
        x.NotAddRcIdRel = MainTable.GetFldValue<int>("NotAddRcIdRel", index) != 0;

        x.IsNullLock = MainTable.GetFldValue<int>("IsNullLock", index) == 1;
        x.IsUnLock = MainTable.GetFldValue<int>("IsUnLock", index) == 1;
        // The column SDts feeds the property Dts. _SetBO and FromXml_ use the same pairing, with
        // the XML attribute spelled "DTs".
        x.Dts = MainTable.GetFldValue<string>("SDts", index);
        x.JoinCond = MainTable.GetFldValue<string>("JoinCond", index);
        x.SortFlds = MainTable.GetFldValue<string>("SortFlds", index);
        x.InputVars = MainTable.GetFldValue<string>("InputVars", index);
        x.IsDistinct = MainTable.GetFldValue<int>("IsDistinct", index) != 0;
        x.TopN = MainTable.GetFldValue<int>("TopN", index);
        x.AppHide = MainTable.GetFldValue<int>("AppHide", index) == 1;
        x.AppVBA = MainTable.GetFldValue<int>("AppVBA", index) == 1;
        x.ExecCondition = MainTable.GetFldValue<string>("ExecCondition", index);
        x.ExecConSpec = MainTable.GetFldValue<string>("ExecConSpec", index);
        x.AppMenu = MainTable.GetFldValue<int>("AppMenu", index) == 1;
        x.IsDistinctFromSelf = MainTable.GetFldValue<int>("DistinctFromSelf", index) != 0;
        x.HInterval = MainTable.GetFldValue<int>("HInterval", index);
        x.IntervalUnit = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("IntervalUnit", index);
        x.StartCondText = MainTable.GetFldValue<string>("StartCondText", index);
        x.StartCondSpec = MainTable.GetFldValue<string>("StartCondSpec", index);
        x.StopCondText = MainTable.GetFldValue<string>("StopCondText", index);
        x.StopCondSpec = MainTable.GetFldValue<string>("StopCondSpec", index);
        x.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)MainTable.GetFldValue<int>("StopCondJudgeAt", index);
        x.CaxDocType = MainTable.GetFldValue<int>("CaxDocType", index);
        x.CaxDts = MainTable.GetFldValue<string>("CaxDts", index);
        x.CaxDtNames = MainTable.GetFldValue<string>("CaxDtNames", index);
        x.Optimized = MainTable.GetFldValue<int>("Optimized", index) != 0;
        x.OptimizedManualSelection = MainTable.GetFldValue<int>("OptimizedManualSelection", index);
        x.PageSize = MainTable.GetFldValue<int>("PageSize", index);

        x.RuleRemark = MainTable.GetFldValue<string>("RuleRemark", index);
        // FillManner settings come from main-view columns. They are later written back to
        // ES_RuleQry, except FillFirstOp and UnFilterBeforeClear, which live in ES_Rules.
        x.FillManner.RttIdDest = MainTable.GetFldValue<int>("RttIdDest", index);
        x.FillManner.DtNameDest = MainTable.GetFldValue<string>("DtName", index);
        x.FillManner.DestTabStyle = (CESEnum_TabStyle)MainTable.GetFldValue<int>("Style", index);
        x.FillManner.IfClearDataFld = MainTable.GetFldValue<int>("IfClearDataFld", index) != 0;
        x.FillManner.IfDelRow = MainTable.GetFldValue<int>("IfDelRow", index) != 0;
        x.FillManner.FillIfNotMatch = MainTable.GetFldValue<int>("FillIfNotMatch", index) != 0;
        x.FillManner.FillAtTop = MainTable.GetFldValue<int>("FillAtTop", index) != 0;
        x.FillManner.IfReOrder = MainTable.GetFldValue<int>("IfReOrder", index) != 0;
        x.FillManner.DropdownOrdBy = MainTable.GetFldValue<string>("OrdBySpec", index);
        x.FillManner.DropdownOrd = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdBy", index);
        x.FillManner.FillFirstOp = MainTable.GetFldValue<int>("FillFirstOp", index) != 0;
        x.FillManner.UnFilterBeforeClear = MainTable.GetFldValue<int>("UnFilterBeforeClear", index) != 0;

        // The sub-tables can hold rows for every rule loaded by a GetList call, so both helpers
        // pick rows by comparing RuleId text with x.RuleId rather than by index.
        _GetBO_Wft(ref x);
        _GetBO_FillManner(ref x);

        return x;
    }

    /// <summary>
    /// 质检员
    /// </summary>
    /// <param name="x"></param>
    private void _GetBO_Wft(ref cRuleQry x)
    {
        // Each matching row appends a leading comma plus its value, and the first comma is cut
        // afterwards. For example, TId rows 3 and 7 give ",3,7", which becomes "3,7".
        string wftIds = "";
        string wftnames = "";
        BOTable tab = SubTable("ES_WftRules");
        for (int i = 0; i < tab.RecordNum; i++)
        {
            // A text comparison is used here, so the RuleId formatting in the sub-table must match
            // the object's RuleId exactly for the row to count.
            if (tab.GetFldText("RuleId", i) != x.RuleId) { continue; }
            wftIds += "," + tab.GetFldText("TId", i);
            wftnames += "," + tab.GetFldText("TName", i);
        }
        // Only wftIds is tested before both strings are cut. This works because every matching row
        // adds a comma to both, so wftnames is never shorter than one character when wftIds is
        // non-empty.
        if (!string.IsNullOrEmpty(wftIds))
        {
            wftIds = wftIds.Substring(1);
            wftnames = wftnames.Substring(1);
        }
        x.WftIds = wftIds;
        x.WftNames = wftnames;
    }

    /// <summary>
    /// 填充方式
    /// </summary>
    /// <param name="x"></param>
    private void _GetBO_FillManner(ref cRuleQry x)
    {
        // Matching ES_RuleFill rows are added to x.FillManner in table order. Integer codes are
        // cast to their enums without validation, and Locked counts as true only when it equals 1.
        BOTable tab = SubTable("ES_RuleFill");
        ESRuleQry_FillItem item;
        for (int i = 0; i < tab.RecordNum; i++)
        {
            if (tab.GetFldText("RuleId", i) != x.RuleId) { continue; }
            item = new ESRuleQry_FillItem();
            item.RtfIdDest = tab.GetFldValue<int>("RtfIdDest", i);
            item.Expr = tab.GetFldValue<string>("Expr", i);
            item.Op = (Enum_RuleFillOp)tab.GetFldValue<int>("Op", i);
            item.Ord = (CESEnum_OrdType)tab.GetFldValue<int>("Ord", i);
            item.Num = tab.GetFldValue<int>("Num", i);
            item.Locked = tab.GetFldValue<int>("Locked", i) == 1;
            item.FldName = tab.GetFldValue<string>("FldName", i);
            item.BaseType = (CESEnum_BaseType)tab.GetFldValue<int>("BaseType", i);
            item.HeadMark = tab.GetFldValue<int>("HeadMark", i);
            item.SheetId = tab.GetFldValue<int>("SheetId", i);
            item.PicType = tab.GetFldValue<string>("PicType", i);
            item.SpecialBaseType = (CESEnum_SpecialBaseType)tab.GetFldValue<int>("SpecialBaseType", i);
            x.FillManner.Add(item);
        }

        // MakeDesc runs once after every item has been added, so any description it builds covers
        // the full item list.
        x.FillManner.MakeDesc(true);
    }

    /// <summary>
    /// Writes a cRuleQry into the row buffers ready for the base Add or Update. It must run after
    /// every derived value (spec strings, RuleId, Ver, AppOrder) has been set, because callers save
    /// whatever this method leaves in the buffers.
    /// </summary>
    protected void _SetBO(cRuleQry x)
    {
        // Clearing first removes rows left over from a previous read or write. Without it,
        // sub-table rows from an earlier, longer rule could be saved together with this one.
        ClearValues();
        // 设置主表信息
        var index = 0;
        // Main-table values go to row 0. RuleId and RuleName are given both the current and the
        // loaded value from _GetBO, while the other fields use the index overload.
        MainTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0);
        MainTable.SetFldValue("RtId", x.RtId, x.RtId, index);
        MainTable.SetFldValue("RuleName", x.RuleName, x.RuleName_0);
        MainTable.SetFldValue("RuleDesc", x.RuleDesc, index);
        MainTable.SetFldValue("RuleType", x.RuleType, index);
        MainTable.SetFldValue("RuleSpec", x.RuleSpec, index);
        MainTable.SetFldValue("AppOrder", x.AppOrder, index);
        MainTable.SetFldValue("Op", x.Op, index);
        MainTable.SetFldValue("FilterCond", x.FilterCond, index);
        MainTable.SetFldValue("DbType", x.DbType, index);
        MainTable.SetFldValue("TIds", x.WftIds, index);
        MainTable.SetFldValue("CreTime", x.CreTime, index);
        MainTable.SetFldValue("CreUId", x.CreUid, index);
        MainTable.SetFldValue("CreUName", x.CreUName, index);
        MainTable.SetFldValue("UpdTime", x.UpdTime, index);
        MainTable.SetFldValue("UpdUId", x.UpdUid, index);
        MainTable.SetFldValue("UpdUName", x.UpdUName, index);
        MainTable.SetFldValue("Ver", x.Ver, index);
        MainTable.SetFldValue("UseIsNull", x.UseIsNull ? 1 : 0, index);
        MainTable.SetFldValue("NotAddRcIdRel", x.NotAddRcIdRel ? 1 : 0, index);

        MainTable.SetFldValue("AppHide", x.AppHide ? 1 : 0, index);
        MainTable.SetFldValue("AppMenu", x.AppMenu ? 1 : 0, index);
        MainTable.SetFldValue("AppVBA", x.AppVBA ? 1 : 0, index);
        MainTable.SetFldValue("RuleRemark", x.RuleRemark, index);
        MainTable.SetFldValue("FillFirstOp", x.FillManner.FillFirstOp ? 1 : 0, index);
        MainTable.SetFldValue("UnFilterBeforeClear", x.FillManner.UnFilterBeforeClear ? 1 : 0, index);

        // 质检员
        BOTable tabWft = null;
        // WftIds is split on commas and each part becomes a TId row at the same index. For
        // example, "3,7" gives rows 0 and 1. int.Parse throws on any non-numeric part, such as the
        // empty part in "3,,7", and the save methods catch that as an error.
        if (!string.IsNullOrEmpty(x.WftIds))
        {
            tabWft = SubTable("ES_WftRules");
            string[] parts = x.WftIds.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                tabWft.SetFldValue("TId", int.Parse(parts[i]), i);
                tabWft.SetFldValue("RuleId", x.RuleId, i);
            }
        }

        // The local tabWft is reused for each sub-table in turn. Here it points at ES_RuleQry,
        // whose single row (index 0) receives the settings that the main view only exposes
        // read-only.
        tabWft = SubTable("ES_RuleQry");
        tabWft.SetFldValue("RuleId", x.RuleId, x.RuleId_0);
        tabWft.SetFldValue("RttIdDest", x.FillManner.RttIdDest, index);
        tabWft.SetFldValue("SDts", x.Dts, index);
        tabWft.SetFldValue("JoinCond", x.JoinCond, index);
        tabWft.SetFldValue("SortFlds", x.SortFlds, index);
        tabWft.SetFldValue("InputVars", x.InputVars, index);
        tabWft.SetFldValue("IsDistinct", x.IsDistinct ? 1 : 0, index);
        tabWft.SetFldValue("TopN", x.TopN, index);
        tabWft.SetFldValue("ExecCondition", x.ExecCondition, index);
        tabWft.SetFldValue("ExecConSpec", x.ExecConSpec, index);
        tabWft.SetFldValue("IfClearDataFld", x.FillManner.IfClearDataFld ? 1 : 0, index);
        tabWft.SetFldValue("IfDelRow", x.FillManner.IfDelRow ? 1 : 0, index);
        tabWft.SetFldValue("FillIfNotMatch", x.FillManner.FillIfNotMatch ? 1 : 0, index);
        tabWft.SetFldValue("FillAtTop", x.FillManner.FillAtTop ? 1 : 0, index);
        tabWft.SetFldValue("IfReOrder", x.FillManner.IfReOrder ? 1 : 0, index);
        tabWft.SetFldValue("DistinctFromSelf", x.IsDistinctFromSelf ? 1 : 0, index);
        tabWft.SetFldValue("HInterval", x.HInterval, index);
        tabWft.SetFldValue("IntervalUnit", (int)x.IntervalUnit, index);
        tabWft.SetFldValue("StartCondText", x.StartCondText, index);
        tabWft.SetFldValue("StartCondSpec", x.StartCondSpec, index);
        tabWft.SetFldValue("StopCondText", x.StopCondText, index);
        tabWft.SetFldValue("StopCondSpec", x.StopCondSpec, index);
        tabWft.SetFldValue("StopCondJudgeAt", (int)x.StopCondJudgeAt, index);
        tabWft.SetFldValue("CaxDocType", x.CaxDocType, index);
        tabWft.SetFldValue("CaxDts", x.CaxDts, index);
        tabWft.SetFldValue("CaxDtNames", x.CaxDtNames, index);
        tabWft.SetFldValue("OptimizedManualSelection", x.OptimizedManualSelection, index);
        tabWft.SetFldValue("Optimized", x.Optimized ? 1 : 0, index);
        tabWft.SetFldValue("OrdBySpec", x.FillManner.DropdownOrdBy, index);
        tabWft.SetFldValue("OrdBy", (int)x.FillManner.DropdownOrd, index);
        tabWft.SetFldValue("PageSize", x.PageSize, index);
        tabWft.SetFldValue("IsNullLock", x.IsNullLock ? 1 : 0, index);
        tabWft.SetFldValue("IsUnLock", x.IsUnLock ? 1 : 0, index);

        // 填充方式
        tabWft = SubTable("ES_RuleFill");
        // The counter starts at -1 and is incremented before use, so the first fill item lands in
        // row 0 and the n-th in row n-1.
        int i_ = -1;
        foreach (ESRuleQry_FillItem item in x.FillManner)
        {
            i_++;
            tabWft.SetFldValue("RuleId", x.RuleId, i_);
            tabWft.SetFldValue("RtfIdDest", item.RtfIdDest, i_);
            tabWft.SetFldValue("Expr", item.Expr, i_);
            tabWft.SetFldValue("Op", item.Op, i_);
            tabWft.SetFldValue("Ord", (int)item.Ord, i_);
            tabWft.SetFldValue("Num", item.Num, i_);
            tabWft.SetFldValue("Locked", item.Locked ? 1 : 0, i_);
        }

        // 相关表单
        if (!string.IsNullOrEmpty(x.Rela.RelaRtts))
        {
            // RelaRtts is split into one link row per id, with the same int.Parse rule as WftIds.
            // The three blocks that follow do the same for RelaRtfs, RelaDataTables and
            // RelaDataFields.
            tabWft = SubTable("ES_RuleRel_Rtts");
            string[] parts = x.Rela.RelaRtts.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                tabWft.SetFldValue("RuleId", x.RuleId, i);
                tabWft.SetFldValue("RttId", int.Parse(parts[i]), i);
            }
        }
        // 相关字段
        if (!string.IsNullOrEmpty(x.Rela.RelaRtfs))
        {
            tabWft = SubTable("ES_RuleRel_Rtfs");
            string[] parts = x.Rela.RelaRtfs.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                tabWft.SetFldValue("RuleId", x.RuleId, i);
                tabWft.SetFldValue("RtfId", int.Parse(parts[i]), i);
            }
        }
        // 相关数据表
        if (!string.IsNullOrEmpty(x.Rela.RelaDataTables))
        {
            tabWft = SubTable("ES_RuleRel_Dt");
            string[] parts = x.Rela.RelaDataTables.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                tabWft.SetFldValue("RuleId", x.RuleId, i);
                tabWft.SetFldValue("DtId", int.Parse(parts[i]), i);
            }
        }
        // 相关数据表字段
        if (!string.IsNullOrEmpty(x.Rela.RelaDataFields))
        {
            tabWft = SubTable("ES_RuleRel_DtFld");
            string[] parts = x.Rela.RelaDataFields.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                tabWft.SetFldValue("RuleId", x.RuleId, i);
                tabWft.SetFldValue("FldId", int.Parse(parts[i]), i);
            }
        }
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    public cRuleQryRepo()
    {
        // The table and field layout is declared once per instance, before any query or save can
        // touch MainTable or the sub-tables.
        Init_();
    }

    /// <summary>
    /// 根据规则id获取一个业务逻辑对象
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    /// <exception cref="ESProgException"></exception>
    public cRuleQry GetOne(string id)
    {
        // Filters from earlier calls stay on the shared MainTable until cleared, so they are reset
        // before filtering on RuleId.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleId", id);

        // null is returned both when no row matches and when the read itself fails. Only on
        // success is row 0 turned into an object.
        if (!GetOne(false)) { return null; };

        return _GetBO();
    }

    /// <summary>
    /// 根据规则名称和表类型获取
    /// </summary>
    /// <param name="name"></param>
    /// <param name="rtId"></param>
    /// <returns></returns>
    /// <exception cref="ESProgException"></exception>
    public cRuleQry GetOne(string name, string rtId)
    {
        // Looks up the rule by its alternate key, the RuleName and RtId pair declared in Init_.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleName", name);
        MainTable.SetFilter("RtId", rtId);

        if (!GetOne(false)) { return null; };

        return _GetBO();
    }

    /// <summary>
    /// 新增一条数据
    /// </summary>
    /// <param name="x"></param>
    /// <param name="dba"></param>
    /// <returns></returns>
    /// <exception cref="ESProgException"></exception>
    public bool Add(ref cRuleQry x, IDBAccessor dba = null,string tabNames = "",string fldNames = "")
    {
        // transLocal is passed by reference to BeginTrans, CommitTrans and EndTrans, so the base
        // class can record whether this call began its own transaction. EndTrans in the finally
        // block runs on every exit, including the early returns on ErrInfo errors.
        bool transLocal = false;
        try
        {
            // Clears the repository's own error state. The object's ErrInfo is not reset here,
            // unlike in Update, so an error left on x from earlier would stop the save at the
            // first HasError check.
            ClearErr();
            // When a caller passes an accessor, this call joins that transaction before
            // BeginTrans, so the rule is saved together with the caller's other work.
            if (dba != null) { JoinTrans(dba); }
            BeginTrans(ref transLocal);

            // 设置规则规格
            string spec = x.GetSpec_(m_oConnState);

            // The spec is computed with the current connection state and checked before anything
            // is written. A spec error is copied to this repository and the method returns false.
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            x.RuleSpec = spec;

            // Each of the three condition specs is rebuilt only when its source text is non-empty.
            // Any spec already on an object with an empty text is left as it was. tabNames and
            // fldNames are passed through to the spec builders.
            if (!string.IsNullOrEmpty(x.ExecCondition))
            {
                x.ExecConSpec = x.GetExecSpec_(m_oConnState,tabNames,fldNames);
                if (x.ErrInfo.HasError())
                {
                    SetErr(x.ErrInfo);
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(x.StartCondText))
            {
                x.StartCondSpec = x.GetStartCondSpec_(m_oConnState, tabNames, fldNames);
                if (x.ErrInfo.HasError())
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

            // 产生ID
            if (string.IsNullOrEmpty(x.RuleId))
            {
                // A new rule with no id receives one from the system id generator. An object that
                // already has an id keeps it and has its Ver raised by one, so Ver 2 becomes 3.
                x.RuleId = DBHelper.GetSysId_s(m_oDba, CESEnum_SysId.SysIdRuleId);
            }
            else
            {
                // 版本加1
                x.Ver += 1;
            }
            // 设置应用程序排序号为表类型中的最大值加1
            x.AppOrder = _GetMaxAppOrder(x.RtId) + 1;
            // AppOrder was just set to the largest AppOrder among the rules of the same RtId plus
            // one. For example, a maximum of 4 gives 5, and no rules give 1. That lookup clears
            // and refilters MainTable, which is why it has to run before _SetBO fills the buffers.
            _SetBO(x);
            //保存
            if (!Add(false)) { return false; }
            // 写日志
            LogAction(35615, GetErrMsg(35616, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);

            // The action log is written inside the transaction, before commit. AfterSave_ runs on
            // the object only when the commit succeeds.
            bool ret = CommitTrans(ref transLocal);
            if (ret) { x.AfterSave_(); }
            return ret;
        }
        catch (Exception ex)
        {
            // Exceptions from int.Parse in _SetBO, from _GetMaxAppOrder or from the database are
            // turned into the repository error and a false result.
            SetErr("Error in cRuleQry.Add: " + ex.Message);
            return false;
        }
        finally { EndTrans(transLocal); }
    }

    /// <summary>
    /// 取表类型中的规则的程序排序号的最大值
    /// </summary>
    /// <param name="rtId"></param>
    /// <returns></returns>
    /// <exception cref="ESProgException"></exception>
    private int _GetMaxAppOrder(string rtId)
    {
        // This uses MainTable itself as the query buffer, so any values loaded in it are
        // discarded. Only rows with the given RtId are considered.
        MainTable.ClearValuesAndFilter();
        MainTable.SetFilter("RtId", rtId);

        // Reads only the AppOrder column, sorted descending, with a row limit of 1, so the first
        // row holds the largest AppOrder.
        if (!MainTable.GetList(false, "AppOrder", "AppOrder desc", false, 1))
        {
            // A failed read throws instead of returning false. Add's catch block turns the
            // exception into its error state.
            throw new ESProgException("Error in cRuleQry._GetMaxAppOrder: " + MainTable.ErrDescription);
        }
        // An RtId with no rules yields 0, so the first rule added to it gets AppOrder 1.
        if (MainTable.RecordNum == 0) { return 0; }

        return MainTable.GetFldValue<int>("AppOrder");
    }

    /// <summary>
    /// 更新一条规则信息
    /// </summary>
    /// <param name="x"></param>
    /// <param name="dba"></param>
    /// <returns></returns>
    /// <exception cref="ESProgException"></exception>
    public bool Update(ref cRuleQry x, IDBAccessor dba = null,string replaceDtName = "", string replaceFldNames = "")
    {
        bool transLocal = false;
        try
        {
            // Resets the object's own error list, because the four spec builders below report
            // through x.ErrInfo.
            x.ErrInfo.Reset();
            if (dba != null) { JoinTrans(dba); }
            // Uses the same transaction ownership pattern as Add: join the caller's accessor if
            // one is given, and let EndTrans in the finally block close whatever this call opened.
            BeginTrans(ref transLocal);

            // 设置规则规格
            x.RuleSpec = x.GetSpec_(m_oConnState,replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                // When names are being replaced (the RefreshSpec_ path), the rule's RtId and name
                // are appended to the error as "(RtId,RuleName)". This lets a failure in a batch
                // be traced to its rule.
                if (replaceDtName != "" || replaceFldNames != "") { x.ErrInfo.AppendErrMsg("(" + x.RtId + "," + x.RuleName + ")"); }
                SetErr(x.ErrInfo);
                return false;
            }

            // Unlike Add, all three condition specs are rebuilt unconditionally, even when their
            // source text is empty.
            x.ExecConSpec = x.GetExecSpec_(m_oConnState,replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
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

            // 版本加1
            x.Ver += 1;

            // Ver was raised by one just above, so every successful Update stores a higher
            // version. _SetBO then fills the buffers that the base Update saves.
            _SetBO(x);  //保存
            if (!Update(false)) { return false; }
            // 写日志
            LogAction(35619, GetErrMsg(35620, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, x.RtId);

            bool ret = CommitTrans(ref transLocal);
            // AfterSave_ runs only after a successful commit. The log entry was already written
            // inside the transaction.
            if (ret) { x.AfterSave_(); }
            return ret;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.Update: " + ex.Message);
            return false;
        }
        finally { EndTrans(transLocal); }
    }

    /// <summary>
    /// 根据规则id删除一条数据规则
    /// </summary>
    /// <param name="ruleId"></param>
    /// <param name="dba"></param>
    /// <returns></returns>
    /// <exception cref="ESProgException"></exception>
    public bool Delete(string ruleId, IDBAccessor dba = null)
    {
        bool transLocal = false;
        try
        {
            // The rule's name and RtId are read before deletion, because the log entry written
            // after commit needs them.
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", ruleId);

            // If the rule cannot be read, ThrowError raises an exception that the catch block
            // below turns into a false result. This happens before any transaction is joined or
            // begun.
            if (!MainTable.GetOne("RuleName,RtId")) { ThrowError(MainTable.ErrInfo); }

            string ruleName = MainTable.GetFldValue<string>("RuleName", 0);
            string rtId = MainTable.GetFldValue<string>("RtId", 0);

            if (dba != null) { JoinTrans(dba); }
            // Transaction ownership is handled through transLocal and EndTrans as in Add.
            BeginTrans(ref transLocal);

            // 删除相关表的数据
            if (!Delete(true, false, true)) { return false; }

            // The log entry is written after the commit and is not conditioned on its result. The
            // commit result is returned as is.
            bool ret = CommitTrans(ref transLocal);
            // 写日志
            LogAction(35617, GetErrMsg(35618, ruleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation, rtId);
            return ret;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.Delete: " + ex.Message);
            return false;
        }
        finally { EndTrans(transLocal); }
    }

    /// <summary>
    /// 删除某表类型上的所有数据规则
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="dba"></param>
    /// <returns></returns>
    /// <exception cref="ESProgException"></exception>
    public bool DeleteOnRtId(string rtId, IDBAccessor dba = null)
    {
        bool transLocal = false;
        try
        {
            // Filtering on RtId alone makes the base Delete remove every rule with that RtId, with
            // the sub-table rows going by cascade. No log entry is written here.
            ClearValuesAndFilter();
            MainTable.SetFilter("RtId", rtId);

            if (dba != null) { JoinTrans(dba); }
            BeginTrans(ref transLocal);

            // 删除相关表的数据
            if (!Delete(true, false, true)) { return false; }

            return CommitTrans(ref transLocal);
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.DeleteOnRtId: " + ex.Message);
            return false;
        }
        finally { EndTrans(transLocal); }
    }

    /// <summary>
    /// 检查是否唯一
    /// </summary>
    /// <param name="x"></param>
    /// <param name="msg"></param>
    /// <returns></returns>
    public bool CheckUnique(cRuleQry x, ref string msg)
    {
        try
        {
            // _SetBO overwrites whatever the buffers held, then MainTable.CheckUnique tests the
            // RtId and RuleName alternate key. On failure the message is returned through msg and
            // also stored as the repository error.
            _SetBO(x);
            bool ret = MainTable.CheckUnique();

            if (!ret)
            {
                SetErr(MainTable.ErrInfo);
                msg = MainTable.ErrDescription;
            }

            return ret;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.CheckUnique:" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 从node节点获取一个数据规则
    /// </summary>
    /// <param name="ruleNode"></param>
    /// <param name="rtId"></param>
    /// <returns></returns>
    /// <exception cref="ESProgException"></exception>
    internal cRuleBase FromXml_(XmlElement ruleNode, string rtId, string ruleId = "")
    {
        // A new object starts with the given rtId. When ruleId is given, it is replaced by the
        // stored rule, which carries its own RtId and ExistsInDB = true, and the XML values are
        // then written over it.
        cRuleQry x = new cRuleQry();
        x.RtId = rtId;
        // 如果指定了规则id，表明是修改，先获取这个规则
        if (!string.IsNullOrEmpty(ruleId))
        {
            x = GetOne(ruleId);
            if (x == null)
            {
                return null;
            }
        }

        // Attributes are read by exact name with a default when absent. The names differ in case
        // from the properties ("DBType", "DTs", "hInterval"), and DbType defaults to eMsSqlServer.
        x.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
        x.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
        x.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");
        x.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
        // AppOrder taken from the XML is kept by Update. Add replaces it with the largest AppOrder
        // for the RtId plus one.
        x.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
        x.DbType = (DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", (int)DBMSTypes.eMsSqlServer);
        x.JoinCond = Pubfunc.getNodeAttr(ruleNode, "JoinCond", "");
        x.SortFlds = Pubfunc.getNodeAttr(ruleNode, "SortFlds", "");
        x.Dts = Pubfunc.getNodeAttr(ruleNode, "DTs", "");
        x.InputVars = Pubfunc.getNodeAttr(ruleNode, "InputVars", "");
        x.IsDistinct = Pubfunc.getNodeAttr(ruleNode, "IsDistinct", 0) != 0;
        x.TopN = Pubfunc.getNodeAttr(ruleNode, "TopN", 0);
        x.AppHide = Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0;
        x.AppMenu = Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0;
        x.AppVBA = Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0;
        x.ExecCondition = Pubfunc.getNodeAttr(ruleNode, "ExecCondition", "");
        x.UseIsNull = Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0;
        x.CaxDocType = Pubfunc.getNodeAttr(ruleNode, "CaxDocType", 0);
        x.CaxDts = Pubfunc.getNodeAttr(ruleNode, "CaxDts", "");
        x.CaxDtNames = Pubfunc.getNodeAttr(ruleNode, "CaxDtNames", "");
        x.IsDistinctFromSelf = Pubfunc.getNodeAttr(ruleNode, "IsDistinctFromSelf", 0) != 0;
        x.HInterval = Pubfunc.getNodeAttr(ruleNode, "hInterval", 0);
        x.StartCondText = Pubfunc.getNodeAttr(ruleNode, "StartCondText", "");
        x.IntervalUnit = (CESEnum_TimeUnit)Pubfunc.getNodeAttr(ruleNode, "IntervalUnit", 0);
        x.StopCondText = Pubfunc.getNodeAttr(ruleNode, "StopCondText", "");
        x.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)Pubfunc.getNodeAttr(ruleNode, "StopCondJudgeAt", 0);
        x.OptimizedManualSelection = Pubfunc.getNodeAttr(ruleNode, "OptimizedManualSelection", 0);
        x.Optimized = Pubfunc.getNodeAttr(ruleNode, "Optimized", 0) != 0;
        x.NotAddRcIdRel = Pubfunc.getNodeAttr(ruleNode, "NotAddRcIdRel", 0) != 0;
        x.PageSize = Pubfunc.getNodeAttr(ruleNode, "PageSize", 0);
        x.IsDistinct = Pubfunc.getNodeAttr(ruleNode, "IsDistinct", 0) != 0;
        // V5新加
        x.IsNullLock = Pubfunc.getNodeAttr(ruleNode, "IsNullLock", 0) != 0;
        x.IsUnLock = Pubfunc.getNodeAttr(ruleNode, "IsUnLock", 0) != 0;
        x.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");

        // 节点Manners
        XmlElement mannerNode = (XmlElement)ruleNode.SelectSingleNode("Manners");
        // The destination table is named by DtNameDest on the Manners element and is looked up
        // within rtId through ESRtTableRepo. If no such table exists, the repo's error is copied
        // here and null is returned before anything is saved.
        x.FillManner.DtNameDest = Pubfunc.getNodeAttr(mannerNode, "DtNameDest", "");

        // 根据表名获取表ID
        ESRtTableRepo repo = new ESRtTableRepo();
        // The helper repository uses this repository's accessor, so the lookup runs on the same
        // connection.
        repo.Connect(m_oDba);
        ESRtTable tab = repo.GetOne(rtId, x.FillManner.DtNameDest);
        if (tab == null)
        {
            SetErr(repo.ErrInfo);
            return null;
        }
        // The destination's numeric id replaces the name as the key that FillManner stores.
        x.FillManner.RttIdDest = tab.Id;

        x.FillManner.IfClearDataFld = Pubfunc.getNodeAttr(mannerNode, "IfClearDataFld", 0) != 0;
        x.FillManner.IfDelRow = Pubfunc.getNodeAttr(mannerNode, "IfDelRow", 0) != 0;
        x.FillManner.FillIfNotMatch = Pubfunc.getNodeAttr(mannerNode, "FillIfNotMatch", 0) != 0;
        x.FillManner.FillAtTop = Pubfunc.getNodeAttr(mannerNode, "FillAtTop", 0) != 0;
        x.FillManner.IfReOrder = Pubfunc.getNodeAttr(mannerNode, "IfReOrder", 0) != 0;
        x.FillManner.DestTabStyle = (CESEnum_TabStyle)Pubfunc.getNodeAttr(mannerNode, "DestTabStyle", 0);
        x.FillManner.DropdownOrdBy = Pubfunc.getNodeAttr(mannerNode, "OrdBySpec", "");
        x.FillManner.DropdownOrd = (CESEnum_OrdType)Pubfunc.getNodeAttr(mannerNode, "OrdBy", 0);
        x.FillManner.FillFirstOp = Pubfunc.getNodeAttr(mannerNode, "FillFirstOp", 0) != 0;
        x.FillManner.UnFilterBeforeClear = Pubfunc.getNodeAttr(mannerNode, "UnFilterBeforeClear", 0) != 0;

        // Existing fill items, including those loaded by GetOne, are removed so the XML child list
        // fully defines the fill set. Each child of Manners is cast to XmlElement in the loop
        // below.
        x.FillManner.Clear();
        ESRtField fld = null;
        // 循环Fill节点
        foreach (XmlElement fillItem in mannerNode.ChildNodes)
        {
            // 检查目标字段是否存在
            if (!tab.Fields.ContainsKey(Pubfunc.getNodeAttr(fillItem, "FldName", ""))) { continue; }

            // Children whose FldName is not a field of the destination table, or whose field has
            // Id 0, are skipped without error. These attributes use lower-case names: "expr",
            // "ord", "num" and "locked".
            fld = tab.Fields.Item(Pubfunc.getNodeAttr(fillItem, "FldName", ""));
            if (fld == null || fld.Id == 0) { continue; }

            // Each kept item takes its id, name and BaseType from the table field, and only the
            // expression, operation, ordering, number, lock flag and HeadMark from the XML.
            x.FillManner.Add(fld.Id, fld.Name, Pubfunc.getNodeAttr(fillItem, "expr", ""), (Enum_RuleFillOp)Pubfunc.getNodeAttr(fillItem, "Op", 0), (CESEnum_OrdType)Pubfunc.getNodeAttr(fillItem, "ord", 0)
                         , Pubfunc.getNodeAttr(fillItem, "num", 0), Pubfunc.getNodeAttr(fillItem, "locked", 0) != 0, fld.BaseType, Pubfunc.getNodeAttr(fillItem, "HeadMark", 0));
        }

        // Descriptions are regenerated after the fill items are rebuilt, first for FillManner and
        // then for the whole rule.
        x.FillManner.MakeDesc(true);
        x.MakeDesc();

        bool ret = false;
        // 判断是否规则已经在数据库中存在，如果是则执行修改，否则执行新增
        if (x.ExistsInDB)
        {
            // ExistsInDB is true only when the rule was loaded by ruleId above, so a plain import
            // always goes through Add and receives a new AppOrder.
            ret = Update(ref x);
        }
        else
        {
            ret = Add(ref x, null);
        }

        //保存
        if (!ret) { return null; }
        // On success the saved object is returned. On failure the result is null and the reason is
        // in this repository's error state.
        return x;
    }

    /// <summary>
    /// 获取表类型上的所有活动规则
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public cRuleQrys GetAll(CESType_FilterRule filter)
    {
        // Every criterion in the filter below is a comma list. The first value is set with
        // SetFilter and an operator, and the rest are appended with AddValue2Filter. For example,
        // rtIds "5,8" yields RtId in 5 and 8.
        ClearValuesAndFilter();

        string[] ids = null;
        if (!string.IsNullOrEmpty(filter.rtIds))
        {
            ids = filter.rtIds.Split(',');
            MainTable.SetFilter("RtId", ids[0], "in");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("RtId", ids[i]);
            }
        }
        // 按照规则Id查询
        if (!string.IsNullOrEmpty(filter.Ids))
        {
            ids = filter.Ids.Split(',');
            MainTable.SetFilter("RuleId", ids[0], "in");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("RuleId", ids[i]);
            }
        }
        // 按照规则名称过滤
        if (!string.IsNullOrEmpty(filter.Names))
        {
            ids = filter.Names.Split(',');
            MainTable.SetFilter("RuleName", ids[0], "in");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("RuleName", ids[i]);
            }
        }
        // 根据操作过滤
        if (!string.IsNullOrEmpty(filter.Op))
        {
            ids = filter.Op.Split(',');
            // Op uses the "like" operator rather than "in". Each listed value is added to the same
            // Op filter.
            MainTable.SetFilter("Op", ids[0], "like");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("Op", ids[i]);
            }
        }
        // 根据规则类型过滤
        if (!string.IsNullOrEmpty(filter.RuleType))
        {
            ids = filter.RuleType.Split(',');
            // RuleType values are parsed as integers, so a non-numeric entry throws
            // FormatException. Unlike the other methods, GetAll has no catch block.
            MainTable.SetFilter("RuleType", int.Parse(ids[0]), "in");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("RuleType", int.Parse(ids[i]));
            }
        }

        // 如果不指定质检员，则读出主表信息
        bool sql = true;
        // A nonzero wftId adds a TId filter on ES_WftRules and flips the flag passed to GetList to
        // false. With wftId 0, no sub-table filter is set and the flag stays true.
        if (filter.wftId != 0)
        {
            sql = false;
            SubTable("ES_WftRules").SetFilter("TId", filter.wftId);
        }

        if (!GetList(sql)) { return null; }

        cRuleQrys xs = new cRuleQrys();
        cRuleQry x = null;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            // Every loaded row is converted. Filtering on disabled rules happens after conversion,
            // in memory.
            x = _GetBO(i);

            if (!filter.ContainDisabled)
            {
                // Op holds comma-joined Enum_RuleOp numbers. Unless ContainDisabled is set, a rule
                // whose list contains the Disabled number is skipped.
                if (Pubfunc.f_itemExists(((int)Enum_RuleOp.Disabled).ToString(), x.Op)) { continue; }
            }

            // Rules are keyed by RuleId in the returned collection, in the order the rows were
            // read.
            xs.Add(x.RuleId, x, 0);
        }
        return xs;

    }

    /// <summary>
    /// 获取表类型上的所有活动规则
    /// </summary>
    /// <param name="rtId"></param>
    /// <param name="wftId"></param>
    /// <param name="includeCadReader">设置为true包括cad阅读器规则</param>
    /// <param name="containDisabled">设置为true包括失效规则</param>
    /// <returns></returns>
    public cRuleQrys GetAll(string rtId, int wftId = 0, bool includeCadReader = false, bool containDisabled = false)
    {
        ClearValuesAndFilter();

        CESType_FilterRule param = new CESType_FilterRule();
        // rtId goes into the comma-list field, so a caller may pass several ids such as "5,8".
        param.rtIds = rtId;
        param.wftId = wftId;
        param.ContainDisabled = containDisabled;
        // The type filter always includes eRuleQry, eRuleCalculate and eRuleDqCheck. jcSetQry is
        // added only when includeCadReader is true, giving a list like "a,b,c,d" of their integer
        // values.
        string ruleType = ((int)Enum_RuleType.eRuleQry).ToString();
        ruleType += "," + ((int)Enum_RuleType.eRuleCalculate).ToString();
        ruleType += "," + ((int)Enum_RuleType.eRuleDqCheck).ToString();
        if (includeCadReader)
        {
            ruleType += "," + ((int)Enum_RuleType.jcSetQry).ToString();
        }

        param.RuleType = ruleType;

        return GetAll(param);
    }

    /// <summary>
    /// 重新生成规则的规格信息
    /// </summary>
    /// <param name="ruleIds"></param>
    /// <returns></returns>
    internal bool RefreshSpec_(string ruleIds,string replaceDtName="",string replaceFldNames="")
    {
        // An empty id list is treated as nothing to refresh and counts as success.
        if (string.IsNullOrEmpty(ruleIds)) { return true; }

        try
        {
            ClearValuesAndFilter();
            string[] ids = ruleIds.Split(',');
            MainTable.SetFilter("RuleId", ids[0], "in");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("RuleId", ids[i]);
            }
            // Beyond the id list, RuleType is filtered through SetFilterIn with the eRuleDqCheck
            // and eRuleCalculate values, and the final true argument controls how that list is
            // applied.
            MainTable.SetFilterIn("RuleType", string.Join(",", (int)Enum_RuleType.eRuleDqCheck, (int)Enum_RuleType.eRuleCalculate), true);

            if (!GetList(true, false, "", false)) { return false; }

            cRuleQry x = null;
            cRuleQrys xs = new cRuleQrys();
            // All rows are turned into objects before any update, because each Update calls
            // _SetBO, which clears the very buffers this loop reads from.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                xs.Add(x.RuleId, x, 0);
            }

            for (int i = 0; i < xs.Count; i++)
            {
                x = xs.Item(i);
                // Each Update runs in its own transaction here, since no accessor is passed. It
                // rebuilds every spec with the replacement names. The loop stops at the first
                // failure, and rules already updated keep their new specs.
                if (!Update(ref x,null,replaceDtName,replaceFldNames)) { return false; }
            }

            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleQry.RefreshSpec_: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 从表达式生成系统变量参数
    /// </summary>
    /// <param name="expr"></param>
    /// <param name="ps"></param>
    private void CreateSysVarParams(string expr,XmlElement ps)
    {
        // Finds each {...} token with a non-greedy match. For example, "a+{vDate}*{x}" yields
        // "{vDate}" and "{x}". An expression with no braces adds nothing.
        if (!Regex.IsMatch(expr, @"\{.*?\}")) { return; }

        List<string> varExpr = new List<string>();

        // Duplicate tokens are dropped while first-seen order is kept, so each token yields
        // exactly one param element.
        MatchCollection matchs = Regex.Matches(expr, @"\{.*?\}");
        foreach (Match match in matchs)
        {
            if (!varExpr.Contains(match.Value))
            {
                varExpr.Add(match.Value);
            }
        }

        foreach (string item in varExpr)
        {
            // Unknown tokens get basetype "2" and paramsymbol "5". "{vDate}" and "{vNow}" both get
            // basetype "3", with paramsymbol "3" and "4" respectively.
            string basetype = "2"; string paramsymbol = "5";
            switch (item)
            {
                case "{vDate}":
                    basetype ="3";
                    paramsymbol = "3";
                    break;
                case "{vNow}":
                    basetype = "3";
                    paramsymbol = "4";
                    break;
                default:
                    break;
            }

            // Elements are created from ps.OwnerDocument, so they belong to the same XmlDocument
            // as ps and can be appended to it.
            XmlElement param = ps.OwnerDocument.CreateElement("param");
            param.SetAttribute("paramsymbol", paramsymbol);
            param.SetAttribute("basetype", basetype);
            param.SetAttribute("paramname", item);
            ps.AppendChild(param);
        }
    }

    /// <summary>
    /// 根据附加字段tabs转为数据规则
    /// </summary>
    /// <param name="tabs"></param>
    /// <param name="wftId"></param>
    /// <param name="push2Local"></param>
    /// <param name="dBMSTypes"></param>
    /// <returns></returns>
    public List<cRuleQry> ConvertAttchFldToRule(ESRtTables tabs, int wftId = 0, bool push2Local = false, DBMSTypes dBMSTypes = DBMSTypes.eMsSqlServer)
    {
        // Builds in-memory rules from each table's attached fields, generating their spec XML and
        // SQL by string assembly. Each table yields at most one compute rule and one join rule per
        // distinct JoinCond. The rules are written to the local database only when push2Local is
        // true.
        List<cRuleQry> rules = new List<cRuleQry>();

        foreach (ESRtTable tab in tabs)
        {
            // Only attached fields with a nonzero BindRtfId count. A table with none yields no
            // rules.
            IEnumerable<ESAttchField> fields = tab.AttchFields.Where(f => f.BindRtfId != 0);

            // 有绑定字段的才执行
            if (fields.Count() == 0) { continue; }

            cRuleQry rule = null;
            // 有计算列的情况
            if (fields.Count(f => f.AttchType == CESEnum_AttchFldType.ComputeFld) > 0)
            {
                // The compute rule's id is fixed per table. For example, tab.Id 12 gives
                // "_att_compute_12". AppOrder int.MaxValue places it after any rule with a real
                // order number.
                rule = new cRuleQry();
                rule.RtId = tab.RtId;
                rule.DtIdDest = tab.DtId;
                rule.RuleId = ("_att_compute_" + tab.Id).ToString();
                rule.WftIds = wftId.ToString();
                rule.RuleType = Enum_RuleType.eRuleQry;
                // Op is the comma-joined numbers of AfterPartHint, KeepOriginalData and
                // ClearOriginalData. This is the same format GetAll searches for the Disabled
                // number.
                rule.Op = ((int)Enum_RuleOp.AfterPartHint).ToString() + "," +
                          ((int)Enum_RuleOp.KeepOriginalData).ToString() + "," +
                          ((int)Enum_RuleOp.ClearOriginalData).ToString();
                rule.FillManner.RttIdDest = tab.Id;
                rule.FillManner.DestTabStyle = tab.Style;
                rule.FillManner.IfClearDataFld = true;
                rule.AppOrder = int.MaxValue;

                XmlDocument xml = new XmlDocument();
                XmlElement spec = xml.CreateElement("spec");
                spec.SetAttribute("usedb", ((int)CESEnum_UserDb.eNo).ToString());
                // Simple-style tables collect their inputs as param elements under "params". Other
                // styles list source table fields under "rtts" as t and f elements.
                XmlElement loc_Rtts = (XmlElement)spec.AppendChild(xml.CreateElement(tab.Style == CESEnum_TabStyle.simple ? "params" : "rtts"));
                // The temp-table alias s is always built with eMsSqlServer, while bracket and
                // isnull syntax elsewhere follow the dBMSTypes argument.
                string s = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, tab.RtId, tab.Id, "", DBMSTypes.eMsSqlServer);
                XmlElement ele_t = null;
                List<string> fldSql = new List<string>();

                foreach (ESAttchField fld in fields.Where(f => f.AttchType == CESEnum_AttchFldType.ComputeFld))
                {
                    // Each compute field becomes a locked SetVal fill item with number 1. Its
                    // expression first has the "[RealName]." table prefix removed, so "[T1].Qty*2"
                    // becomes "Qty*2", with brackets following dBMSTypes.
                    rule.FillManner.Add(fld.BindRtfId, fld.Name, fld.AttchExpr, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, true, fld.BaseType);
                    // 源表达式中，需要将表名.替换掉，以免重复
                    string expr = fld.AttchExprSpec.Replace($"{SqlHelper.LeftSquareBrackets(dBMSTypes)}{tab.RealName}{SqlHelper.RightSquareBrackets(dBMSTypes)}.", "");
                    // 数据源中表达式会用到的字段
                    List<int> usedRtfIds = new List<int>();

                    // 数据字段替换
                    foreach (ESRtField old in tab.Fields)
                    {
                        string realName = old.RealName;
                        // Field names are matched as plain substrings and replaced everywhere they
                        // occur. With old.Id 7, "Qty*2" becomes "<F7>*2" for simple tables and
                        // "s.F7*2" for others, where s is the alias.
                        if (expr.Contains(realName))
                        {
                            expr = tab.Style == CESEnum_TabStyle.simple ? expr.Replace(realName, $"<F{old.Id}>") : expr.Replace(realName, $"{s}.F{old.Id}");
                            // 模式表格的字段需要会填回来，以防覆盖
                            if (tab.Style != CESEnum_TabStyle.simple)
                            {
                                // For non-simple tables, a source field must also be filled back,
                                // or the rule's output would overwrite it. A field with no fill
                                // item gets a MatchWith item defaulting to isnull(s.F7,0) for
                                // numbers or isnull(s.F7,'') otherwise. An existing item is
                                // switched to MatchWith.
                                ESRuleQry_FillItem fillItem = rule.FillManner.ItemById(old.Id);
                                if (fillItem == null)
                                {
                                    string defVal = string.Format(old.BaseType == CESEnum_BaseType.esBaseTypeNum ? "{1}({0},0)" : "{1}({0},'')", $"{s}.F{old.Id}", SqlHelper.IsNullFunc(dBMSTypes));
                                    rule.FillManner.Add(old.Id, old.Name, defVal, Enum_RuleFillOp.esFillOpMatchWith,
                                        CESEnum_OrdType.eOrderByNone, 1, false, old.BaseType);
                                    fldSql.Add($"{defVal} as F{old.Id}");
                                }
                                else
                                {
                                    fillItem.Op = Enum_RuleFillOp.esFillOpMatchWith;
                                }
                                // A single t element per table is reused, and an f element is
                                // appended for each field match.
                                ele_t = (XmlElement)loc_Rtts.SelectSingleNode($"./t[@id='{tab.Id}']");
                                if (ele_t == null)
                                {
                                    ele_t = (XmlElement)loc_Rtts.AppendChild(xml.CreateElement("t"));
                                    ele_t.SetAttribute("id", tab.Id.ToString());
                                }
                                XmlElement ele_f = (XmlElement)ele_t.AppendChild(xml.CreateElement("f"));
                                ele_f.SetAttribute("id", old.Id.ToString());
                                ele_f.SetAttribute("name", old.Name);
                            }
                            else
                            {
                                // Simple tables get one param element per matched field, named
                                // "<F7>" and described as "local." plus the field's FullName.
                                XmlElement ele = (XmlElement)loc_Rtts.AppendChild(xml.CreateElement("param"));
                                ele.SetAttribute("paramsymbol", ((int)CESEnum_ParamSymbol.eSymbolBase).ToString());
                                ele.SetAttribute("basetype", ((int)old.BaseType).ToString());
                                ele.SetAttribute("paramname", $"<F{old.Id}>");
                                ele.SetAttribute("desc", $"local.{old.FullName}");
                            }
                            usedRtfIds.Add(old.Id);
                        }
                    }
                    // The rewritten expression is selected under the bound field's column name.
                    // For example, BindRtfId 9 gives "<expr> as F9".
                    fldSql.Add($"{expr} as F{fld.BindRtfId}");
                    // RelaRtfs is reassigned on each pass of the compute-field loop, so after the
                    // loop it holds the ids recorded for the last compute field.
                    rule.Rela.RelaRtfs = string.Join(",", usedRtfIds);
                }
                // 模式表格增加行号
                if (tab.Style != CESEnum_TabStyle.simple)
                {
                    // Non-simple tables also select the row number column rn and list it as an f
                    // element with id 0, so results can be matched back to rows.
                    fldSql.Add($"{s}.rn as rn");
                    ele_t = (XmlElement)loc_Rtts.SelectSingleNode($"./t[@id='{tab.Id}']");
                    if (ele_t == null)
                    {
                        ele_t = (XmlElement)loc_Rtts.AppendChild(xml.CreateElement("t"));
                        ele_t.SetAttribute("id", tab.Id.ToString());
                    }
                    XmlElement elef = (XmlElement)ele_t.AppendChild(xml.CreateElement("f"));
                    elef.SetAttribute("id", "0");
                    elef.SetAttribute("name", "rn");
                }

                //插入sys变量参数
                if (tab.Style != CESEnum_TabStyle.simple)
                {
                    // For non-simple tables, system variable params go into a separate params
                    // element, which is put first in spec only when at least one token was found.
                    // For simple tables they are added to the existing params element.
                    XmlElement rulePs = xml.CreateElement("params");
                    CreateSysVarParams(string.Join(",", fldSql), rulePs);
                    if (rulePs.ChildNodes.Count > 0)
                    {
                        spec.PrependChild(rulePs);
                    }
                }
                else
                {
                    CreateSysVarParams(string.Join(",", fldSql), loc_Rtts);
                }

                // 生成最后sql
                string sql = $"select {string.Join(",", fldSql)}";
                if (tab.Style != CESEnum_TabStyle.simple)
                {
                    sql += $" from {s}";
                }
                spec.SetAttribute("sql", sql);

                // The whole spec element, with its usedb and sql attributes and its child
                // elements, is stored as the rule's RuleSpec.
                rule.RuleSpec = spec.OuterXml;
                rules.Add(rule);
            }

            // The counter numbers the join rules of one table from 0, giving ids such as
            // "_att_join_12_0" and "_att_join_12_1".
            int index = 0;
            // 按照表达式关联的，一条表达式生成一条数据规则
            foreach (IGrouping<string, ESAttchField> group in fields.Where(f => f.AttchType == CESEnum_AttchFldType.JoinFld).GroupBy(f => f.JoinCond))
            {
                // 获取组里第一个对象
                ESAttchField first = group.FirstOrDefault();

                rule = new cRuleQry();
                rule.RtId = tab.RtId;
                rule.DtIdDest = tab.DtId;
                rule.RuleId = "_att_join_" + tab.Id.ToString() + "_" + (index++).ToString();
                rule.RuleType = Enum_RuleType.eRuleQry;
                // All fields in a group share the same JoinCond string. The data source Dts is
                // taken from the first field of the group only.
                rule.Dts = first.Dt;
                rule.JoinCond = first.JoinCond;
                rule.WftIds = wftId.ToString();
                rule.Op = ((int)Enum_RuleOp.AfterPartHint).ToString() + "," +
                          ((int)Enum_RuleOp.KeepOriginalData).ToString() + "," +
                          ((int)Enum_RuleOp.ClearOriginalData).ToString();
                rule.FillManner.RttIdDest = tab.Id;
                rule.FillManner.DestTabStyle = tab.Style;
                rule.FillManner.IfClearDataFld = true;
                rule.AppOrder = int.MaxValue;

                XmlDocument xml = new XmlDocument();
                XmlElement spec = xml.CreateElement("spec");
                spec.SetAttribute("usedb", ((int)CESEnum_UserDb.eNo).ToString());
                XmlElement loc_Rtts = (XmlElement)spec.AppendChild(xml.CreateElement(tab.Style == CESEnum_TabStyle.simple ? "params" : "rtts"));
                List<string> fldSql = new List<string>();

                // 依次处理组里的表达式
                foreach (ESAttchField item in group)
                {
                    // Each join field becomes a locked SetVal fill item. SheetId, HeadMark and
                    // PicType are then copied from the bound table field when that field exists.
                    rule.FillManner.Add(item.BindRtfId, item.Name, item.AttchExpr, Enum_RuleFillOp.esFillOpSetVal, CESEnum_OrdType.eOrderByNone, 1, true, item.BaseType);
                    ESRtField f = tab.Fields.ItemById(item.BindRtfId);
                    if (f != null)
                    {
                        ESRuleQry_FillItem rqf = rule.FillManner.ItemById(f.Id);
                        rqf.SheetId = f.SheetId;
                        rqf.HeadMark = f.HeadMark;
                        rqf.PicType = f.PicType;
                    }
                    // Unlike the compute path, AttchExprSpec is used without removing a table
                    // prefix.
                    fldSql.Add($"{item.AttchExprSpec} as F{item.BindRtfId}");
                }
                // 成员关联表达式解析
                XmlDocument xmlj = new XmlDocument();
                // The group key is parsed as XML. Each child element needs "left" and "right"
                // attributes in "table.field" form, and Split('.')[1] throws
                // IndexOutOfRangeException when there is no dot.
                xmlj.LoadXml(group.Key);
                // 用于关联的字段
                List<int> usedDTs = new List<int>();
                // 关联条件
                List<string> conds = new List<string>();

                string s = RulePubFunc.GetTabAlias_(enum_fromTableType.tbTempTable, tab.RtId, tab.Id, "", DBMSTypes.eMsSqlServer);
                XmlElement ele_t = null;

                foreach (XmlElement cond in xmlj.DocumentElement.ChildNodes)
                {
                    string sFldName = cond.GetAttribute("right").Split('.')[1];
                    // The field after the dot in "right" is matched by Name against the
                    // destination table. Conditions whose field is not found are skipped.
                    ESRtField f = tab.Fields.FirstOrDefault(f => f.Name == sFldName);
                    if (f == null) { continue; }

                    // The "left" side is bracketed per dBMSTypes and wrapped in isnull with 0 for
                    // numbers or '' otherwise. For example, "Orders.Code" becomes
                    // isnull([Orders].[Code],'').
                    string l_definVal = string.Format(f.BaseType == CESEnum_BaseType.esBaseTypeNum ? "{1}({0},0)" : "{1}({0},'')"
                        , $"{SqlHelper.LeftSquareBrackets(dBMSTypes)}{cond.GetAttribute("left").Split('.')[0]}{SqlHelper.RightSquareBrackets(dBMSTypes)}.{SqlHelper.LeftSquareBrackets(dBMSTypes)}{cond.GetAttribute("left").Split('.')[1]}{SqlHelper.RightSquareBrackets(dBMSTypes)}", SqlHelper.IsNullFunc(dBMSTypes));

                    // 模式表格会通过临时表关联
                    if (tab.Style != CESEnum_TabStyle.simple)
                    {
                        // For non-simple tables, each condition compares the source value with the
                        // alias column. For example, isnull([Orders].[Code],'')=isnull(s.F5,'').
                        // The matched local field then gets, or is switched to, a MatchWith fill
                        // item.
                        conds.Add($"{l_definVal}={string.Format(f.BaseType == CESEnum_BaseType.esBaseTypeNum ? "{1}({0},0)" : "{1}({0},'')", $"{s}.F{f.Id}", SqlHelper.IsNullFunc(dBMSTypes))}");
                        // 获取依赖字段对应的数据规则填充项，未定义则新增为匹配项，已定义则改为匹配
                        ESRuleQry_FillItem fillItem = rule.FillManner.ItemById(f.Id);
                        if (fillItem == null)
                        {
                            rule.FillManner.Add(f.Id, f.Name, l_definVal, Enum_RuleFillOp.esFillOpMatchWith,
                               CESEnum_OrdType.eOrderByNone, 1, false, f.BaseType);
                            fldSql.Add($"{l_definVal} as F{f.Id}");
                        }
                        else
                        {
                            fillItem.Op = Enum_RuleFillOp.esFillOpMatchWith;
                        }

                        // usedDTs keeps each local field to one f element, even when several
                        // conditions use it.
                        if (!usedDTs.Contains(f.Id))
                        {
                            ele_t = (XmlElement)loc_Rtts.SelectSingleNode($"./t[@id='{tab.Id}']");
                            if (ele_t == null)
                            {
                                ele_t = (XmlElement)loc_Rtts.AppendChild(xml.CreateElement("t"));
                                ele_t.SetAttribute("id", tab.Id.ToString());
                            }
                            XmlElement elef = (XmlElement)ele_t.AppendChild(xml.CreateElement("f"));
                            elef.SetAttribute("id", f.Id.ToString());
                            elef.SetAttribute("name", f.Name);
                            usedDTs.Add(f.Id);
                        }
                    }
                    else
                    {
                        // For simple tables, the condition compares with the parameter "<F5>", and
                        // a param element is added for every condition, repeats included.
                        conds.Add($"{l_definVal}={string.Format("<F{0}>", f.Id)}");
                        XmlElement ele = (XmlElement)loc_Rtts.AppendChild(xml.CreateElement("param"));
                        ele.SetAttribute("paramsymbol", ((int)CESEnum_ParamSymbol.eSymbolBase).ToString());
                        ele.SetAttribute("basetype", ((int)f.BaseType).ToString());
                        ele.SetAttribute("paramname", $"<F{f.Id}>");
                        ele.SetAttribute("desc", $"local.{f.FullName}");
                        usedDTs.Add(f.Id);
                    }
                }

                if (tab.Style != CESEnum_TabStyle.simple)
                {
                    fldSql.Add($"{s}.rn as rn");
                    ele_t = (XmlElement)loc_Rtts.SelectSingleNode($"./t[@id='{tab.Id}']");
                    if (ele_t == null)
                    {
                        ele_t = (XmlElement)loc_Rtts.AppendChild(xml.CreateElement("t"));
                        ele_t.SetAttribute("id", tab.Id.ToString());
                    }
                    XmlElement elef = (XmlElement)ele_t.AppendChild(xml.CreateElement("f"));
                    elef.SetAttribute("id", "0");
                    elef.SetAttribute("name", "rn");
                }

                // The fields used to join become the rule's related fields, stored as a comma
                // list.
                rule.Rela.RelaRtfs = string.Join(",", usedDTs);
                string sql;

                if (tab.Style != CESEnum_TabStyle.simple)
                {
                    // Join rules always use select distinct. Non-simple tables cross the source
                    // with the alias s in the from list, and the joined conditions form the where
                    // clause.
                    sql = $"select distinct {string.Join(",", fldSql)} from {group.FirstOrDefault().Dt},{s} where {string.Join(" and ", conds)}";
                }
                else
                {
                    sql = $"select distinct {string.Join(",", fldSql)} from {group.FirstOrDefault().Dt} where {string.Join(" and ", conds)}";
                }

                // 生成最后sql
                spec.SetAttribute("sql", sql);
                rule.RuleSpec = spec.OuterXml;
                rules.Add(rule);
            }
        }

        // 将规则写入本地
        if (push2Local)
        {
            foreach (cRuleQry r in rules)
            {
                // Sub-tables are cleared and the layout is declared again before each rule, so
                // every Push2Local starts from freshly declared buffers.
                ClearSubTables();
                Init_();
                Push2Local(r);
            }
        }

        return rules;
    }

    /// <summary>
    /// 写入本地
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    private bool Push2Local(cRuleQry x)
    {
        try
        {
            // Connects to the local database identified by m_sLocalDbKey. The deletes and inserts
            // below join m_oDba's transaction.
            ConnectLocal(m_sLocalDbKey);

            // 清理已有的规则信息
            Dictionary<string, BOTable> tabs = new Dictionary<string, BOTable>();
            // Maps each local table or view name to the buffer whose rows it receives. MainTable
            // appears under two names and ES_WftRules under two, so both the table and view copies
            // are written.
            tabs.Add("ES_Rules", MainTable);
            tabs.Add("ES_v_RuleQry", MainTable);
            tabs.Add("ES_v_RuleFill", SubTable("ES_RuleFill"));
            tabs.Add("ES_v_WftRules", SubTable("ES_WftRules"));
            tabs.Add("ES_WftRules", SubTable("ES_WftRules"));
            tabs.Add("ES_RuleRel_Rtfs", SubTable("ES_RuleRel_Rtfs"));

            foreach (string tabName in tabs.Keys)
            {
                // A throwaway table with only RuleId deletes this rule's existing rows under each
                // name before the new rows are written.
                BOTable tab = new BOTable();
                tab.SetTableName(tabName, "");
                tab.AddField("RuleId");
                tab.SetFilter("RuleId", x.RuleId);
                tab.JoinTrans(m_oDba);
                tab.Delete();
            }

            // Errors from the cleanup deletes are cleared so they do not carry over into the
            // result of the writes.
            ClearErr();
            // 将对象写入
            _SetBO(x);
            // 将将规则对象修改后写入到本地
            foreach (string tabName in tabs.Keys)
            {
                // For each target name, the field definitions and record count are copied from the
                // filled buffer into a new table. Keys in Flds are lower-case, which is why later
                // lookups call ToLower.
                BOTable TabNew = new BOTable();
                BOTable TabOld = tabs[tabName];
                TabNew.SetTableName(tabName, "");

                foreach (string fn in TabOld.Flds.Keys)
                {
                    TabNew.Flds.Add(fn, TabOld.Flds[fn]);
                }

                TabNew.RecordNum = TabOld.RecordNum;
                // 更新主要字段
                if (TabOld == MainTable && tabName == MainTable.ViewName)
                {
                    // Only the view-named copy of MainTable gets these three read-only columns
                    // unlocked and filled from FillManner on each row.
                    TabNew.Flds["RttIdDest".ToLower()].ReadOnly = false;
                    TabNew.Flds["Style".ToLower()].ReadOnly = false;
                    TabNew.Flds["IfClearDataFld".ToLower()].ReadOnly = false;

                    for (int i = 0; i < TabNew.RecordNum; i++)
                    {
                        TabNew.SetFldValue("RttIdDest", x.FillManner.RttIdDest, i);
                        TabNew.SetFldValue("Style", x.FillManner.DestTabStyle, i);
                        TabNew.SetFldValue("IfClearDataFld", x.FillManner.IfClearDataFld, i);
                    }
                }
                else if (tabName == "ES_v_RuleFill")
                {
                    // The RuleFill view's display columns are unlocked. Each row is then matched
                    // to the first FillManner item with the same RtfIdDest, and that item's values
                    // are copied in.
                    TabNew.Flds["FldName".ToLower()].ReadOnly = false;
                    TabNew.Flds["BaseType".ToLower()].ReadOnly = false;
                    TabNew.Flds["HeadMark".ToLower()].ReadOnly = false;
                    TabNew.Flds["SheetId".ToLower()].ReadOnly = false;
                    TabNew.Flds["PicType".ToLower()].ReadOnly = false;
                    TabNew.Flds["SpecialBaseType".ToLower()].ReadOnly = false;

                    for (int i = 0; i < TabNew.RecordNum; i++)
                    {
                        int rtfIdDest = TabNew.GetFldValue<int>("RtfIdDest", i);
                        foreach (ESRuleQry_FillItem fillItem in x.FillManner)
                        {
                            if (rtfIdDest == fillItem.RtfIdDest)
                            {
                                TabNew.SetFldValue("FldName", fillItem.FldName, i);
                                TabNew.SetFldValue("BaseType", fillItem.BaseType, i);
                                TabNew.SetFldValue("HeadMark", fillItem.HeadMark, i);
                                TabNew.SetFldValue("SheetId", fillItem.SheetId, i);
                                TabNew.SetFldValue("PicType", fillItem.PicType, i);
                                TabNew.SetFldValue("SpecialBaseType", fillItem.SpecialBaseType, i);
                                break;
                            }
                        }
                    }
                }

                TabNew.JoinTrans(m_oDba);

                // Each table is added in turn. The first failure returns false and the remaining
                // names are not written.
                if (!TabNew.Add2DB()) { return false; }

            }
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions, for example from int.Parse inside _SetBO, become the repository error
            // and a false result.
            SetErr("Error in cRuleQry.Push2Local: " + ex.Message);
            return false;
        }
    }
}
