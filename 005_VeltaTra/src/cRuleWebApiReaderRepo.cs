/*
 * Maps a web-API reader rule between the cRuleWebApiReader object and a set of tables: a main
 * table read through a view, a one-to-one settings table, fill items, workflow links, echo-back
 * request fills and relation id lists. Loads go through GetOne, GetList or GetRefRules, then
 * _GetBO turns each main row into an object and gathers the child rows whose RuleId matches. Add
 * and Update first fetch the destination web API, build Dts_Resp and recompute the spec strings,
 * then _SetBO writes the object into the tables before the base save runs inside a transaction.
 * FromXml_ builds a rule from an XML node by resolving names to ids, then saves it. Table contents
 * persist between calls, so each entry point clears values and filters first, and _SetBO clears
 * them too.
 */
using CLDBCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

/// <summary>
/// Repository for rules of the web-API reader kind. The schema comes from Init_, and the object
/// mapping comes from the private _GetBO and _SetBO pairs.
/// </summary>
public class cRuleWebApiReaderRepo : cRuleBaseRepo
{
	public cRuleWebApiReaderRepo()
		: base()
	{
	}

	/// <summary>
	/// Declares the schema that every load and save in this class relies on. Columns added to the
	/// main table with the trailing true argument are the helper fields, which are stored on the
	/// ES_RuleWebApiReader sub table declared below. _GetBO reads them from the main row, but
	/// _SetBO writes them to the sub table.
	/// </summary>
	protected override void Init_()
	{
		//主表
		SetMainTable("ES_Rules", "ES_v_RuleWebApiReader", "", "", "RtId,AppOrder", "");
		// RuleId is the key that every sub table joins on through AddFk, and _SetBO passes
		// RuleId_0 as its original value.
		AddFldInMain("RuleId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "");
		AddFldInMain("RtId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
		AddFldInMain("RuleName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_Rules_RuleName), "", 100);
		AddFldInMain("RuleDesc", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("RuleType", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("RuleSpec", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("AppOrder", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("Op", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
		AddFldInMain("FilterCond", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("DbType", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("TIds", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
		AddFldInMain("CreTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("CreUId", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("CreUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
		AddFldInMain("UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("UpdUId", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("UpdUName", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50);
		AddFldInMain("Ver", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("UseIsNull", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("RuleRemark", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000);
		AddFldInMain("FillFirstOp", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInMain("UnFilterBeforeClear", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		//自身辅助字段 ES_v_RuleWebApiReader
		AddFldInMain("RttIdDest", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("SDts", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("JoinCond", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("InputVars", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("IsDistinct", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("TopN", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("AppHide", ESDataTypes.esInteger, "", "", 0);
		AddFldInMain("AppMenu", ESDataTypes.esInteger, "", "", 0);
		AddFldInMain("AppVBA", ESDataTypes.esInteger, "", "", 0);
		AddFldInMain("ExecCondition", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("ExecConSpec", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("IfClearDataFld", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("IfDelRow", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("FillIfNotMatch", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("FillAtTop", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("IfReOrder", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("DtName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("Style", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("DistinctFromSelf", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("HInterval", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("IntervalUnit", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("StartCondText", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("StartCondSpec", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("StopCondText", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("StopCondSpec", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("StopCondJudgeAt", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("OrdBySpec", ESDataTypes.esString, "", "", 3000, false, CESEnum_SysId.none, true);
		AddFldInMain("OrdBy", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("IsNullLock", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("IsUnLock", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("WebApiIdDest", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInMain("WebApiNameDest", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);

		// RtId plus RuleName form the alternate key. GetOne(name, rtId) looks a rule up by exactly
		// this pair, and CheckUnique tests row 0 against the main table's key rules.
		MainTable.AddAk("RtId,RuleName");
		//子表
		// ES_RuleWebApiReaders					
		AddSubTable("ES_RuleWebApiReader", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
		// One-to-one settings row for the reader, keyed by RuleId. _SetBO always writes it at row
		// 0.
		AddFldInSub("ES_RuleWebApiReader", "RuleId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false);
		AddFldInSub("ES_RuleWebApiReader", "RttIdDest", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleWebApiReader", "WebApiIdDest", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleWebApiReader", "SDts", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
		AddFldInSub("ES_RuleWebApiReader", "JoinCond", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1000);
		AddFldInSub("ES_RuleWebApiReader", "InputVars", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500);
		AddFldInSub("ES_RuleWebApiReader", "IsDistinct", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "TopN", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "ExecCondition", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
		AddFldInSub("ES_RuleWebApiReader", "ExecConSpec", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
		AddFldInSub("ES_RuleWebApiReader", "IfClearDataFld", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "IfDelRow", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "FillIfNotMatch", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "FillAtTop", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "IfReOrder", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "DistinctFromSelf", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "HInterval", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "IntervalUnit", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "StartCondText", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
		AddFldInSub("ES_RuleWebApiReader", "StartCondSpec", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
		AddFldInSub("ES_RuleWebApiReader", "StopCondText", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
		AddFldInSub("ES_RuleWebApiReader", "StopCondSpec", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500);
		AddFldInSub("ES_RuleWebApiReader", "StopCondJudgeAt", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "OrdBySpec", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 3000);
		AddFldInSub("ES_RuleWebApiReader", "OrdBy", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "IsNullLock", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "IsUnLock", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleWebApiReader", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		// Links the sub table to the main table by RuleId with the cascade action. The same
		// pattern is repeated for every sub table below, and Delete relies on it to remove child
		// rows.
		AddFk("ES_RuleWebApiReader", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
		// ES_RuleFills											
		AddSubTable("ES_RuleFill", "ES_v_RuleFill", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "Num");
		// The fill items are one-to-many and read through the ES_v_RuleFill view. FldName,
		// BaseType, HeadMark, SheetId, PicType and SpecialBaseType come only from that view, and
		// _SetBO does not write them.
		AddFldInSub("ES_RuleFill", "RuleId", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", true, "", false);
		AddFldInSub("ES_RuleFill", "RtfIdDest", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleFill", "Expr", ESDataTypes.esString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 5000);
		AddFldInSub("ES_RuleFill", "Op", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleFill", "Ord", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleFill", "Num", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleFill", "Locked", ESDataTypes.esInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		AddFldInSub("ES_RuleFill", "UpdTime", ESDataTypes.esDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0);
		//辅助字段
		AddFldInSub("ES_RuleFill", "FldName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		// View-only fill columns. _GetBO_FillManner reads them, but the save path in _SetBO leaves
		// them unset.
		AddFldInSub("ES_RuleFill", "BaseType", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInSub("ES_RuleFill", "HeadMark", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInSub("ES_RuleFill", "SheetId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInSub("ES_RuleFill", "PicType", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInSub("ES_RuleFill", "SpecialBaseType", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true);
		AddFk("ES_RuleFill", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
		// ES_WftRules										
		AddSubTable("ES_WftRules", "ES_v_WftRules", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
		// Workflow links: one row per TId in the rule's comma-separated WftIds. TName comes from
		// the view ES_v_WftRules and is used only when reading.
		AddFldInSub("ES_WftRules", "RuleId", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_WftRules", "TId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		//辅助字段
		AddFldInSub("ES_WftRules", "TName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true);
		AddFldInSub("ES_WftRules", "UpdTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFk("ES_WftRules", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
		// ES_URuleFillRts									
		AddSubTable("ES_URuleFillRt", "ES_v_URuleFillApi", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
		// Echo-back request fills, read through the ES_v_URuleFillApi view. _SetBO writes only
		// RuleId, RtfIdDest and Expr. TabType, ApiTid, FldName, TabName and BaseType are filled
		// only when loading.
		AddFldInSub("ES_URuleFillRt", "RuleId", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_URuleFillRt", "RtfIdDest", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_URuleFillRt", "Expr", ESDataTypes.esString, "", "", 3000, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_URuleFillRt", "TabType", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true, "", true);
		AddFldInSub("ES_URuleFillRt", "ApiTid", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true, "", true);
		AddFldInSub("ES_URuleFillRt", "FldName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
		AddFldInSub("ES_URuleFillRt", "TabName", ESDataTypes.esString, "", "", 0, false, CESEnum_SysId.none, true, "", true);
		AddFldInSub("ES_URuleFillRt", "BaseType", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, true, "", true);
		AddFldInSub("ES_URuleFillRt", "UpdTime", ESDataTypes.esDateTime, "", "", 0);
		AddFk("ES_URuleFillRt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
		// ES_RuleRel_Dts									
		AddSubTable("ES_RuleRel_Dt", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
		// The four relation tables, from here to the end of Init_, receive rows from the comma
		// lists in x.Rela during _SetBO. _GetBO does not read them back into the object.
		AddFldInSub("ES_RuleRel_Dt", "RuleId", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleRel_Dt", "DtId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleRel_Dt", "UpdTime", ESDataTypes.esDateTime, "", "", 0);
		AddFk("ES_RuleRel_Dt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
		// ES_RuleRel_DtFlds								
		AddSubTable("ES_RuleRel_DtFld", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
		AddFldInSub("ES_RuleRel_DtFld", "RuleId", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleRel_DtFld", "FldId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleRel_DtFld", "UpdTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFk("ES_RuleRel_DtFld", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
		// ES_RuleRel_Rtts									
		AddSubTable("ES_RuleRel_Rtts", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
		AddFldInSub("ES_RuleRel_Rtts", "RuleId", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleRel_Rtts", "RttId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleRel_Rtts", "UpdTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFk("ES_RuleRel_Rtts", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
		// ES_RuleRel_Rtfs									
		AddSubTable("ES_RuleRel_Rtfs", "", "", "", false, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
		AddFldInSub("ES_RuleRel_Rtfs", "RuleId", ESDataTypes.esString, "", "", 20, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleRel_Rtfs", "RtfId", ESDataTypes.esInteger, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFldInSub("ES_RuleRel_Rtfs", "UpdTime", ESDataTypes.esDateTime, "", "", 0, false, CESEnum_SysId.none, false, "", true);
		AddFk("ES_RuleRel_Rtfs", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
	}

	/// <summary>
	/// Adds nothing to the base behaviour. Object building is done by the private _GetBO overload
	/// instead.
	/// </summary>
	protected override void GetBO_()
	{
		base.GetBO_();
	}

	/// <summary>
	/// Builds one object from main table row index. It must run after a successful GetOne or
	/// GetList, because all values come from the rows currently loaded. ExistsInDB is set to true
	/// so that FromXml_ later saves such an object with Update. Integer flags are decoded in two
	/// ways: with != 0 (for example IsDistinct) or with == 1 (for example AppHide). A stored 2
	/// therefore gives true for IsDistinct but false for AppHide.
	/// </summary>
	private cRuleWebApiReader _GetBO(int index = 0)
	{
		cRuleWebApiReader x = new cRuleWebApiReader();
		x.ExistsInDB = true;
		x.RuleId = MainTable.GetFldValue<string>("RuleId", index, false);
		// RuleId_0 and RuleName_0 keep the loaded values. _SetBO hands them to SetFldValue as the
		// original values, so a changed key can still find its old row.
		x.RuleId_0 = x.RuleId;
		x.RtId = MainTable.GetFldValue<string>("RtId", index, false);
		x.RuleName = MainTable.GetFldValue<string>("RuleName", index, false);
		x.RuleName_0 = x.RuleName;
		x.RuleDesc = MainTable.GetFldValue<string>("RuleDesc", index, false);
		x.RuleType = (Enum_RuleType)MainTable.GetFldValue<int>("RuleType", index, false);
		x.RuleSpec = MainTable.GetFldValue<string>("RuleSpec", index, false);
		x.AppOrder = MainTable.GetFldValue<int>("AppOrder", index, false);
		x.Op = MainTable.GetFldValue<string>("Op", index, false);
		x.FilterCond = MainTable.GetFldValue<string>("FilterCond", index, false);
		x.DbType = (CLDBCommon.DBMSTypes)MainTable.GetFldValue<int>("DbType", index, false);
		// This value is replaced by _GetBO_Wft below, which rebuilds WftIds from the matching
		// ES_WftRules rows and leaves an empty string when no row matches.
		x.WftIds = MainTable.GetFldValue<string>("TIds", index, false);
		x.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index, false);
		x.CreUid = MainTable.GetFldValue<int>("CreUId", index, false);
		x.CreUName = MainTable.GetFldValue<string>("CreUName", index, false);
		x.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index, false);
		x.UpdUid = MainTable.GetFldValue<int>("UpdUId", index, false);
		x.UpdUName = MainTable.GetFldValue<string>("UpdUName", index, false);
		x.Ver = MainTable.GetFldValue<int>("Ver", index, false);
		x.UseIsNull = (MainTable.GetFldValue<int>("UseIsNull", index, false) != 0);
		x.IsNullLock = (MainTable.GetFldValue<int>("IsNullLock", index, false) == 1);
		x.IsUnLock = (MainTable.GetFldValue<int>("IsUnLock", index, false) == 1);
		//辅助字段
		x.Dts = MainTable.GetFldValue<string>("SDts", index, false);
		x.JoinCond = MainTable.GetFldValue<string>("JoinCond", index, false);
		x.InputVars = MainTable.GetFldValue<string>("InputVars", index, false);
		x.IsDistinct = (MainTable.GetFldValue<int>("IsDistinct", index, false) != 0);
		x.TopN = MainTable.GetFldValue<int>("TopN", index, false);
		x.AppHide = (MainTable.GetFldValue<int>("AppHide", index, false) == 1);
		x.AppVBA = (MainTable.GetFldValue<int>("AppVBA", index, false) == 1);
		x.ExecCondition = MainTable.GetFldValue<string>("ExecCondition", index, false);
		x.ExecConSpec = MainTable.GetFldValue<string>("ExecConSpec", index, false);
		x.AppMenu = (MainTable.GetFldValue<int>("AppMenu", index, false) == 1);
		x.IsDistinctFromSelf = (MainTable.GetFldValue<int>("DistinctFromSelf", index, false) != 0);
		x.HInterval = MainTable.GetFldValue<int>("HInterval", index, false);
		x.IntervalUnit = (CESEnum_TimeUnit)MainTable.GetFldValue<int>("IntervalUnit", index, false);
		x.StartCondText = MainTable.GetFldValue<string>("StartCondText", index, false);
		x.StartCondSpec = MainTable.GetFldValue<string>("StartCondSpec", index, false);
		x.StopCondText = MainTable.GetFldValue<string>("StopCondText", index, false);
		x.StopCondSpec = MainTable.GetFldValue<string>("StopCondSpec", index, false);
		x.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)MainTable.GetFldValue<int>("StopCondJudgeAt", index, false);
		x.RuleRemark = MainTable.GetFldValue<string>("RuleRemark", index, false);
		x.WebApiIdDest = MainTable.GetFldValue<int>("WebApiIdDest", index, false);
		x.WebApiNameDest = MainTable.GetFldValue<string>("WebApiNameDest", index, false);
		// FillManner settings come from the helper columns of the main view, while its items come
		// from the ES_RuleFill sub table in _GetBO_FillManner.
		x.FillManner.RttIdDest = MainTable.GetFldValue<int>("RttIdDest", index, false);
		x.FillManner.DtNameDest = MainTable.GetFldValue<string>("DtName", index, false);
		x.FillManner.DestTabStyle = (CESEnum_TabStyle)MainTable.GetFldValue<int>("Style", index, false);
		x.FillManner.IfClearDataFld = (MainTable.GetFldValue<int>("IfClearDataFld", index, false) != 0);
		x.FillManner.IfDelRow = (MainTable.GetFldValue<int>("IfDelRow", index, false) != 0);
		x.FillManner.FillIfNotMatch = (MainTable.GetFldValue<int>("FillIfNotMatch", index, false) != 0);
		x.FillManner.FillAtTop = (MainTable.GetFldValue<int>("FillAtTop", index, false) != 0);
		x.FillManner.IfReOrder = (MainTable.GetFldValue<int>("IfReOrder", index, false) != 0);
		x.FillManner.DropdownOrdBy = MainTable.GetFldValue<string>("OrdBySpec", index, false);
		x.FillManner.DropdownOrd = (CESEnum_OrdType)MainTable.GetFldValue<int>("OrdBy", index, false);
		x.FillManner.FillFirstOp = (MainTable.GetFldValue<int>("FillFirstOp", index, false) != 0);
		x.FillManner.UnFilterBeforeClear = (MainTable.GetFldValue<int>("UnFilterBeforeClear", index, false) != 0);
		// The three helpers scan the whole loaded sub table and keep only rows whose RuleId equals
		// x.RuleId. This lets the same code work when GetList has loaded many rules at once.
		_GetBO_Wft(ref x);
		_GetBO_FillManner(ref x);
		_GetBO_FillMannerReq(ref x);
		return x;
	}

	/// <summary>
	/// Joins the TId and TName values of every matching ES_WftRules row into two parallel comma
	/// lists. Each value is prefixed with a comma, and the first one is cut off at the end. For
	/// example, rows with TId 4 and 9 build ",4,9", which becomes "4,9".
	/// </summary>
	private void _GetBO_Wft(ref cRuleWebApiReader x)
	{
		string ids = "";
		string names = "";
		int n;
		BOTable tb = SubTable("ES_WftRules");
		for (n = 0;n < tb.RecordNum;n++)
		{
			if ((string)tb.GetFldText("RuleId", n) == x.RuleId)
			{
				ids += "," + tb.GetFldText("TId", n);
				names += "," + tb.GetFldText("TName", n);
			}
		}
		// Both lists grow together, so testing ids alone is enough to decide whether names also
		// needs its leading comma removed.
		if (!string.IsNullOrEmpty(ids))
		{
			ids = ids.Substring(1);
			names = names.Substring(1);
		}
		x.WftIds = ids;
		x.WftNames = names;
	}

	/// <summary>
	/// Appends one fill item per matching ES_RuleFill row, keeping the order of the loaded rows.
	/// MakeDesc(true) runs once, after all items are added.
	/// </summary>
	private void _GetBO_FillManner(ref cRuleWebApiReader x)
	{
		BOTable tb = SubTable("ES_RuleFill");
		ESRuleQry_FillItem a;
		int n;
		for (n = 0;n < tb.RecordNum;n++)
		{
			if ((string)tb.GetFldText("RuleId", n) == x.RuleId)
			{
				a = new ESRuleQry_FillItem();
				a.RtfIdDest = tb.GetFldValue<int>("RtfIdDest", n, false);
				a.Expr = tb.GetFldValue<string>("Expr", n, false);
				a.Op = (Enum_RuleFillOp)tb.GetFldValue<int>("Op", n, false);
				a.Ord = (CESEnum_OrdType)tb.GetFldValue<int>("Ord", n, false);
				a.Num = tb.GetFldValue<int>("Num", n, false);
				// Locked is true only for a stored 1, unlike the Op and Ord enums, which are cast
				// from their raw integers.
				a.Locked = (tb.GetFldValue<int>("Locked", n, false) == 1);
				a.FldName = tb.GetFldValue<string>("FldName", n, false);
				a.BaseType = (CESEnum_BaseType)tb.GetFldValue<int>("BaseType", n, false);
				a.HeadMark = tb.GetFldValue<int>("HeadMark", n, false);
				a.SheetId = tb.GetFldValue<int>("SheetId", n, false);
				a.PicType = tb.GetFldValue<string>("PicType", n, false);
				a.SpecialBaseType = (CESEnum_SpecialBaseType)tb.GetFldValue<int>("SpecialBaseType", n, false);
				x.FillManner.Add(a);
			}
		}
		x.FillManner.MakeDesc(true);
	}

	/// <summary>
	/// Rebuilds the echo-back request list from ES_URuleFillRt rows with a matching RuleId. Most of
	/// the values read here come from the view columns.
	/// </summary>
	private void _GetBO_FillMannerReq(ref cRuleWebApiReader x)
	{
		BOTable tb = SubTable("ES_URuleFillRt");
		CESType_RuleFillApi_Req a = null;
		for (int n = 0;n < tb.RecordNum;n++)
		{
			if (tb.GetFldValue<string>("RuleId", n, false) == x.RuleId)
			{
				a = new CESType_RuleFillApi_Req();
				a.WebApiApiFIdDest = tb.GetFldValue<int>("RtfIdDest", n, false);
				a.Expr = tb.GetFldValue<string>("Expr", n, false);
				a.WebApiApiTIdDest = tb.GetFldValue<int>("ApiTid", n, false);
				a.TabType = (CESEnum_WebApiTabType)tb.GetFldValue<int>("TabType", n, false);
				a.WebApiFldName = tb.GetFldValue<string>("FldName", n, false);
				a.WebApiTabName = tb.GetFldValue<string>("TabName", n, false);
				a.BaseType = (CESEnum_BaseType)tb.GetFldValue<int>("BaseType", n, false);
				// Each entry is keyed by its destination field id in text form, for example "57"
				// for id 57, and that id is also passed as the third argument.
				x.FillMannerReq.Add(a.WebApiApiFIdDest.ToString(), a, a.WebApiApiFIdDest);
			}
		}
	}

	protected override void SetBO_()
	{
		base.SetBO_();
	}

	/// <summary>
	/// Writes the object into the tables, ready for the base Add, Update or unique check.
	/// ClearValues runs first, so the call replaces whatever the repository had loaded. The main
	/// row and one-to-one rows use index 0, and each one-to-many list fills rows 0, 1, 2 and so on.
	/// The comma lists are parsed with int.Parse, so a non-numeric or empty entry such as "3,,7"
	/// throws FormatException. Add, Update and CheckUnique catch that exception and report it.
	/// </summary>
	private void _SetBO(cRuleWebApiReader x)
	{
		ClearValues();
		int n = 0;
		// Passing RuleId_0 as the original value lets the table tell a renamed key from a new row.
		// RuleName uses RuleName_0 in the same way.
		MainTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, n);
		MainTable.SetFldValue("RtId", x.RtId, x.RtId, n);
		MainTable.SetFldValue("RuleName", x.RuleName, x.RuleName_0, n);
		MainTable.SetFldValue("RuleDesc", x.RuleDesc, n, false);
		MainTable.SetFldValue("RuleType", x.RuleType, n, false);
		MainTable.SetFldValue("RuleSpec", x.RuleSpec, n, false);
		MainTable.SetFldValue("AppOrder", x.AppOrder, n, false);
		MainTable.SetFldValue("Op", x.Op, n, false);
		MainTable.SetFldValue("FilterCond", x.FilterCond, n, false);
		MainTable.SetFldValue("DbType", x.DbType, n, false);
		MainTable.SetFldValue("TIds", x.WftIds, n, false);
		MainTable.SetFldValue("CreTime", x.CreTime, n, false);
		MainTable.SetFldValue("CreUId", x.CreUid, n, false);
		MainTable.SetFldValue("CreUName", x.CreUName, n, false);
		MainTable.SetFldValue("UpdTime", x.UpdTime, n, false);
		MainTable.SetFldValue("UpdUId", x.UpdUid, n, false);
		MainTable.SetFldValue("UpdUName", x.UpdUName, n, false);
		MainTable.SetFldValue("Ver", x.Ver, n, false);
		// Booleans are stored as 1 or 0, which matches both decodings in _GetBO.
		MainTable.SetFldValue("UseIsNull", (x.UseIsNull ? 1 : 0), n, false);
		MainTable.SetFldValue("AppHide", (x.AppHide ? 1 : 0), n, false);
		MainTable.SetFldValue("AppMenu", (x.AppMenu ? 1 : 0), n, false);
		MainTable.SetFldValue("AppVBA", (x.AppVBA ? 1 : 0), n, false);
		MainTable.SetFldValue("RuleRemark", x.RuleRemark, n, false);
		MainTable.SetFldValue("FillFirstOp", (x.FillManner.FillFirstOp ? 1 : 0), n, false);
		MainTable.SetFldValue("UnFilterBeforeClear", (x.FillManner.UnFilterBeforeClear ? 1 : 0), n, false);
		int i;
		//-- wft
		BOTable tb = null;
		// An empty WftIds writes no link rows. For example, "5,9" writes TId 5 at row 0 and TId 9
		// at row 1, each with the rule's RuleId.
		if (!string.IsNullOrEmpty(x.WftIds))
		{
			tb = SubTable("ES_WftRules");
			string[] ids = x.WftIds.Split(',');
			for (i = 0;i < ids.Length;i++)
			{
				tb.SetFldValue("TId", (int.Parse(ids[i])), i, false);
				tb.SetFldValue("RuleId", x.RuleId, i, false);
			}
		}

		//-- RuleWebApiReader
		tb = SubTable("ES_RuleWebApiReader");
		// The settings row gets the fill flags, the destination table and web API ids, and the
		// query conditions that _GetBO reads back from the main view's helper columns.
		tb.SetFldValue("RuleId", x.RuleId, x.RuleId_0, n);
		tb.SetFldValue("RttIdDest", x.FillManner.RttIdDest, n, false);
		tb.SetFldValue("WebApiIdDest", x.WebApiIdDest, n, false);
		tb.SetFldValue("SDts", x.Dts, n, false);
		tb.SetFldValue("JoinCond", x.JoinCond, n, false);
		tb.SetFldValue("InputVars", x.InputVars, n, false);
		tb.SetFldValue("IsDistinct", (x.IsDistinct ? 1 : 0), n, false);
		tb.SetFldValue("TopN", x.TopN, n, false);
		tb.SetFldValue("ExecCondition", x.ExecCondition, n, false);
		tb.SetFldValue("ExecConSpec", x.ExecConSpec, n, false);
		tb.SetFldValue("IfClearDataFld", (x.FillManner.IfClearDataFld ? 1 : 0), n, false);
		tb.SetFldValue("IfDelRow", (x.FillManner.IfDelRow ? 1 : 0), n, false);
		tb.SetFldValue("FillIfNotMatch", (x.FillManner.FillIfNotMatch ? 1 : 0), n, false);
		tb.SetFldValue("FillAtTop", (x.FillManner.FillAtTop ? 1 : 0), n, false);
		tb.SetFldValue("IfReOrder", (x.FillManner.IfReOrder ? 1 : 0), n, false);
		tb.SetFldValue("DistinctFromSelf", (x.IsDistinctFromSelf ? 1 : 0), n, false);
		tb.SetFldValue("HInterval", x.HInterval, n, false);
		tb.SetFldValue("IntervalUnit", (int)x.IntervalUnit, n, false);
		tb.SetFldValue("StartCondText", x.StartCondText, n, false);
		tb.SetFldValue("StartCondSpec", x.StartCondSpec, n, false);
		tb.SetFldValue("StopCondText", x.StopCondText, n, false);
		tb.SetFldValue("StopCondSpec", x.StopCondSpec, n, false);
		tb.SetFldValue("StopCondJudgeAt", (int)x.StopCondJudgeAt, n, false);
		tb.SetFldValue("OrdBySpec", x.FillManner.DropdownOrdBy, n, false);
		tb.SetFldValue("OrdBy", (int)x.FillManner.DropdownOrd, n, false);
		tb.SetFldValue("IsNullLock", (x.IsNullLock ? 1 : 0), n, false);
		tb.SetFldValue("IsUnLock", (x.IsUnLock ? 1 : 0), n, false);
		//-- fillmanner
		tb = SubTable("ES_RuleFill");
		// The counter starts at -1 and is incremented before use, so the first fill item lands on
		// row 0.
		i = -1;
		foreach (ESRuleQry_FillItem a in x.FillManner)
		{
			i++;
			tb.SetFldValue("RuleId", x.RuleId, i, false);
			tb.SetFldValue("RtfIdDest", a.RtfIdDest, i, false);
			tb.SetFldValue("Expr", a.Expr, i, false);
			tb.SetFldValue("Op", a.Op, i, false);
			tb.SetFldValue("Ord", (int)a.Ord, i, false);
			tb.SetFldValue("Num", a.Num, i, false);
			tb.SetFldValue("Locked", (a.Locked ? 1 : 0), i, false);
		}
		//-- relation
		if (!string.IsNullOrEmpty(x.Rela.RelaRtts))
		{
			// Relation ids are written in list order. For example, RelaRtts "12,15" gives rows 0
			// and 1 with RttId 12 and 15.
			tb = SubTable("ES_RuleRel_Rtts");
			string[] ids = x.Rela.RelaRtts.Split(',');
			for (i = 0;i < ids.Length;i++)
			{
				tb.SetFldValue("RuleId", x.RuleId, i, false);
				tb.SetFldValue("RttId", (int.Parse(ids[i])), i, false);
			}
		}
		if (!string.IsNullOrEmpty(x.Rela.RelaRtfs))
		{
			tb = SubTable("ES_RuleRel_Rtfs");
			string[] ids = x.Rela.RelaRtfs.Split(',');
			for (i = 0;i < ids.Length;i++)
			{
				tb.SetFldValue("RuleId", x.RuleId, i, false);
				tb.SetFldValue("RtfId", (int.Parse(ids[i])), i, false);
			}
		}
		if (!string.IsNullOrEmpty(x.Rela.RelaDataTables))
		{
			tb = SubTable("ES_RuleRel_Dt");
			string[] ids = x.Rela.RelaDataTables.Split(',');
			for (i = 0;i < ids.Length;i++)
			{
				tb.SetFldValue("RuleId", x.RuleId, i, false);
				tb.SetFldValue("DtId", (int.Parse(ids[i])), i, false);
			}
		}
		if (!string.IsNullOrEmpty(x.Rela.RelaDataFields))
		{
			tb = SubTable("ES_RuleRel_DtFld");
			string[] ids = x.Rela.RelaDataFields.Split(',');
			for (i = 0;i < ids.Length;i++)
			{
				tb.SetFldValue("RuleId", x.RuleId, i, false);
				tb.SetFldValue("FldId", int.Parse(ids[i]), i, false);
			}
		}

		//回显（被WebApi过程调用时回写把要回显的内容放到webapidest对象里，调用保存）
		tb = SubTable("ES_URuleFillRt");
		// Only RuleId, RtfIdDest and Expr are written for each echo-back entry, by list position.
		// The other columns of this sub table come from its view when loading.
		CESType_RuleFillApi_Req ob = null;
		for (i = 0;i < x.FillMannerReq.Count;i++)
		{
			ob = x.FillMannerReq.Item(i);
			// Like the main row, each entry passes RuleId_0 as the original RuleId.
			tb.SetFldValue("RuleId", x.RuleId, x.RuleId_0, i);
			tb.SetFldValue("RtfIdDest", ob.WebApiApiFIdDest, i, false);
			tb.SetFldValue("Expr", ob.Expr, i, false);
		}
	}

	/// <summary>
	/// Saves a new rule. The steps run in order: join an outer transaction when dba is given, reset
	/// errors, run PrepareSave_, load the destination web API, build Dts_Resp, compute the spec
	/// strings, fill the tables, then add and commit. Any spec error is copied into the
	/// repository's error and ends the call with false before any table is written. Exceptions are
	/// turned into a customised error and false.
	/// </summary>
	public bool Add(ref cRuleWebApiReader x, IDBAccessor dba = null)
	{
		bool inTrans = false;
		bool b;

		try
		{
			if (dba != null) JoinTrans(dba);
			x.ErrInfo.Reset();
			cRuleBase objC = x;
			PrepareSave_(ref objC);
			ESWebApiRepo wRepo = new ESWebApiRepo();
			wRepo.Connect(st);
			//保存前先获取目的webAPi信息
			x.WebApiDest = wRepo.GetOne(x.WebApiIdDest, true);
			// Dts_Resp starts as the rule's own Dts. Each response table name of the destination
			// web API is then passed to f_appItemToList with a comma separator.
			x.Dts_Resp = x.Dts;
			foreach(ESWebApiTab tab in x.WebApiDest.ResponseTabs)
			{
				Pubfunc.f_appItemToList(tab.TabName, ref x.Dts_Resp, ",");
			}
			//计算表达式
			x.RuleSpec = x.GetSpec_(this.m_oConnState);
			if (x.ErrInfo.HasError())
			{
				SetErr(x.ErrInfo);
				return false;
			}

			// Add skips this spec when ExecCondition is empty, and likewise for the start and stop
			// conditions below, leaving those spec fields as they were. Update calls all of them
			// unconditionally.
			if (!string.IsNullOrEmpty(x.ExecCondition))
			{
				x.ExecConSpec = x.GetExecSpec_(this.m_oConnState);
				if (x.ErrInfo.HasError())
				{
					SetErr(x.ErrInfo);
					return false;
				}
			}

			if (!string.IsNullOrEmpty(x.StartCondText))
			{
				x.StartCondSpec = x.GetStartCondSpec_(this.m_oConnState);
				if (x.ErrInfo.HasError())
				{
					SetErr(x.ErrInfo);
					return false;
				}
			}

			if (!string.IsNullOrEmpty(x.StopCondText))
			{
				x.StopCondSpec = x.GetStopCondSpec_(this.m_oConnState);
				if (x.ErrInfo.HasError())
				{
					SetErr(x.ErrInfo);
					return false;
				}
			}

			//--保存
			this._SetBO(x);
			// The transaction begins only after the tables are filled, so spec computation runs
			// outside it. Early returns after this point leave inTrans set for EndTrans in the
			// finally block.
			BeginTrans(ref inTrans);
			if (!Add()) return false;
			// The log entry is written before the commit and uses the rule name as its message
			// argument.
			LogAction(85907, GetErrMsg(85908, new string[] { x.RuleName }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
			b = CommitTrans(ref inTrans);
			// AfterSave_ runs only when the commit succeeds.
			if (b) x.AfterSave_();
			return b;
		}
		catch (Exception ex)
		{
			SetErr("Error in cRuleWebApiReader.Add: " + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			EndTrans(inTrans);
		}
	}

	/// <summary>
	/// Loads one rule by RuleId and returns null when no row matches. When getDestWebApi is true,
	/// it also attaches the destination web API, which Add and Update otherwise fetch for
	/// themselves.
	/// </summary>
	public cRuleWebApiReader GetOne(string id, bool getDestWebApi = false)
	{
		ClearValuesAndFilter();
		MainTable.SetFilter("RuleId", id, "=");
		if (!GetOne()) return null;
		cRuleWebApiReader a = this._GetBO();
		if(getDestWebApi)
		{
			ESWebApiRepo wRepo = new ESWebApiRepo();
			wRepo.Connect(this.m_oConnState);
			a.WebApiDest = wRepo.GetOne(a.WebApiIdDest, true);
		}
		return a;
	}

	/// <summary>
	/// Looks a rule up by the RuleName and RtId alternate key. WebApiDest is not loaded here.
	/// </summary>
	public cRuleWebApiReader GetOne(string name, string rtId)
	{
		ClearValuesAndFilter();
		MainTable.SetFilter("RuleName", name, "=");
		MainTable.SetFilter("RtId", rtId, "=");
		if (!GetOne()) return null;
		return this._GetBO();
	}

	/// <summary>
	/// Tests whether x would clash with a stored rule by writing it into row 0 through _SetBO. This
	/// replaces any loaded table contents. On a clash, msg receives the table's error text and
	/// false is returned. On success, msg is left as passed in.
	/// </summary>
	public bool CheckUnique(cRuleWebApiReader x, ref string msg)
	{
		try
		{
			ClearErr();
			this._SetBO(x);
			bool b = MainTable.CheckUnique(0);
			if (!b)
			{
				SetErr(MainTable.ErrInfo);
				msg = MainTable.ErrDescription;
			}
			return b;
		}
		catch (Exception ex)
		{
			SetErr("Error in cRuleWebApiReaderRepo.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}

	/// <summary>
	/// Deletes the rule selected by RuleId inside its own transaction. Child rows depend on the
	/// cascade foreign keys declared in Init_.
	/// </summary>
	public bool Delete(string ruleId)
	{
		bool inTrans = false;

		try
		{
			ClearValuesAndFilter();
			MainTable.SetFilter("RuleId", ruleId, "=");
			BeginTrans(ref inTrans);
			if (!Delete()) return false;
			LogAction(85909, GetErrMsg(85910, new string[] { ruleId }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
			return CommitTrans(ref inTrans);
		}
		catch (Exception ex)
		{
			SetErr("Error in cRuleWebApiReader.Delete: " + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			EndTrans(inTrans);
		}
	}

	/// <summary>
	/// Works like Add, with two differences: replaceDtName and replaceFldNames are passed to every
	/// spec method, and the execution, start and stop specs are recomputed even when their
	/// condition text is empty. The outcome rules are the same: an error from any spec step returns
	/// false before any table is touched, and AfterSave_ runs only after a successful commit.
	/// </summary>
	public bool Update(ref cRuleWebApiReader x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
	{
		bool inTrans = false;
		bool b;

		try
		{
			if (dba != null) JoinTrans(dba);
			x.ErrInfo.Reset();
			cRuleBase objC = x;
			PrepareSave_(ref objC);
			ESWebApiRepo wRepo = new ESWebApiRepo();
			wRepo.Connect(st);
			//保存前先获取目的webAPi信息
			x.WebApiDest = wRepo.GetOne(x.WebApiIdDest, true);
			x.Dts_Resp = x.Dts;
			foreach (ESWebApiTab tab in x.WebApiDest.ResponseTabs)
			{
				Pubfunc.f_appItemToList(tab.TabName, ref x.Dts_Resp, ",");
			}
			//计算表达式
			x.RuleSpec = x.GetSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
			if (x.ErrInfo.HasError())
			{
				SetErr(x.ErrInfo);
				return false;
			}

			// This call, and the start and stop spec calls after it, run without an empty-text
			// check, unlike in Add.
			x.ExecConSpec = x.GetExecSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
			if (x.ErrInfo.HasError())
			{
				SetErr(x.ErrInfo);
				return false;
			}

			x.StartCondSpec = x.GetStartCondSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
			if (x.ErrInfo.HasError())
			{
				SetErr(x.ErrInfo);
				return false;
			}

			x.StopCondSpec = x.GetStopCondSpec_(this.m_oConnState, replaceDtName, replaceFldNames);
			if (x.ErrInfo.HasError())
			{
				SetErr(x.ErrInfo);
				return false;
			}

			//--保存
			this._SetBO(x);
			BeginTrans(ref inTrans);
			// The base Update saves the rows that _SetBO prepared, including the one-to-many child
			// rows rebuilt from the object.
			if (!Update()) return false;
			LogAction(85911, GetErrMsg(85912, new string[] { x.RuleName }), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
			b = CommitTrans(ref inTrans);
			if (b) x.AfterSave_();
			return b;
		}
		catch (Exception ex)
		{
			SetErr("Error in cRuleWebApiReader.Update: " + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
		finally
		{
			EndTrans(inTrans);
		}
	}

	// 把指定的或是所有的规则重新生成计算表达式																			
	internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
	{
		if (string.IsNullOrEmpty(ruleIds)) return true;

		try
		{
			ClearValuesAndFilter();
			string[] ids = ruleIds.Split(',');
			MainTable.SetFilter("RuleId", ids[0], "in");
			for (int n = 1;n < ids.Length;n++) MainTable.AddValue2Filter("RuleId", ids[n]);
			MainTable.SetFilter("RuleType", 13, "=");
			// All matching rules are turned into objects before any update runs. This is needed
			// because Update calls _SetBO, which clears the loaded rows that _GetBO would still
			// need.
			if (!GetList(true)) return false;
			cRuleWebApiReader z = null;
			List<cRuleWebApiReader> l = new List<cRuleWebApiReader>();
			for (int n = 0;n < MainTable.RecordNum;n++)
			{
				z = this._GetBO(n);
				l.Add(z);
			}

			for (int n = 0;n < l.Count;n++)
			{
				z = l[n];
				// Each Update runs with no outer accessor, so it opens and commits its own
				// transaction. The first failure stops the loop and returns false, and this method
				// does not undo the rules saved before it.
				if (!Update(ref z, null, replaceDtName, replaceFldNames)) return false;
			}

			return true;
		}
		catch (Exception ex)
		{
			SetErr("Error in cRuleWebApiReader.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
			return false;
		}
	}


	/// <summary>
	/// Returns every matching rule, or null on error. An empty ruleIds loads all rules. Unless
	/// containDisabled is true, a "not like" filter on Op with the text 9 drops the matching
	/// records.
	/// </summary>
	public cRuleWebApiReaders GetList(string ruleIds = "", bool containDisabled = false)
	{
		try
		{
			ClearValuesAndFilter();
			if (!string.IsNullOrEmpty(ruleIds))
			{
				MainTable.SetFilterIn("RuleId", ruleIds);
			}
			if (!containDisabled) MainTable.SetFilter("Op", 9.ToString(), "not like");

			if (!GetList(true)) return null;
			cRuleWebApiReaders bl = new cRuleWebApiReaders();
			for (int n = 0;n < MainTable.RecordNum;n++)
			{
				bl.Add(this._GetBO(n));
			}

			return bl;
		}
		catch (Exception ex)
		{
			SetErr("Error in cRuleWebApiReader.GetList:" + ex.Message, CESEnum_ErrType.Customed);
			return null;
		}
	}

	/// <summary>
	/// Finds the rules whose settings row points at the given destination web API. The filter is
	/// placed on the sub table column, not on the main view.
	/// </summary>
	internal cRuleWebApiReaders GetRefRules(int webApiIdDest)
	{
		try
		{
			ClearValuesAndFilter();
			SubTable("ES_RuleWebApiReader").SetFilter("WebApiIdDest", webApiIdDest, "=");
			if (!GetList(false)) return null;
			cRuleWebApiReaders a = new cRuleWebApiReaders();
			for (int n = 0;n < MainTable.RecordNum;n++)
			{
				a.Add(this._GetBO(n));
			}
			return a;
		}
		catch (Exception ex)
		{
			SetErr("Error in cRuleWebApiReader.GetRefRules:" + ex.Message, CESEnum_ErrType.Customed);
			return null;
		}
	}

	// 从xml结点中初始化
	// 注：引用表之前已经初始化完成
	internal cRuleBase FromXml_(XmlElement ruleNode, string rtId, string ruleId = "")
	{
		//获取WebApiDest
		ESWebApiRepo wRepo = new ESWebApiRepo();
		// All web APIs are loaded once, so the destination name and each echo-back field can be
		// resolved without further queries.
		wRepo.Connect(this.st);
		ESWebApis wALs;
		CESType_FilterWebApi f = new CESType_FilterWebApi();
		wALs = wRepo.GetAll(f, true);
		cRuleWebApiReader a = new cRuleWebApiReader();
		// When ruleId is given, the object is replaced by the stored rule just below, so the rtId
		// argument is not applied in that case.
		a.RtId = rtId;
		// When a ruleId is given, the stored rule is loaded and then overwritten by the XML. Its
		// ExistsInDB flag later routes the save to Update instead of Add. If that id is not found,
		// the import returns null.
		if (!string.IsNullOrEmpty(ruleId))
		{
			a = this.GetOne(ruleId, false);
			if (a == null) return null;
		}
		// Each attribute falls back to an empty string or 0 when absent.
		a.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
		a.RuleType = (Enum_RuleType)(Pubfunc.getNodeAttr(ruleNode, "RuleType", 0));
		a.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");
		a.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
		a.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
		a.DbType = (CLDBCommon.DBMSTypes)(Pubfunc.getNodeAttr(ruleNode, "DBType", 0));
		a.JoinCond = Pubfunc.getNodeAttr(ruleNode, "JoinCond", "");
		a.Dts = Pubfunc.getNodeAttr(ruleNode, "DTs", "");
		a.InputVars = Pubfunc.getNodeAttr(ruleNode, "InputVars", "");
		a.IsDistinct = (Pubfunc.getNodeAttr(ruleNode, "", 0) != 0);
		a.TopN = Pubfunc.getNodeAttr(ruleNode, "TopN", 0);
		a.AppHide = (Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0);
		a.AppMenu = (Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0);
		a.AppVBA = (Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0);
		a.ExecCondition = Pubfunc.getNodeAttr(ruleNode, "ExecCondition", "");
		a.UseIsNull = (Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0);
		a.IsDistinctFromSelf = (Pubfunc.getNodeAttr(ruleNode, "IsDistinctFromSelf", 0) != 0);
		a.HInterval = Pubfunc.getNodeAttr(ruleNode, "hInterval", 0);
		a.StartCondText = Pubfunc.getNodeAttr(ruleNode, "StartCondText", "");
		a.IntervalUnit = (CESEnum_TimeUnit)(Pubfunc.getNodeAttr(ruleNode, "IntervalUnit", 0));
		a.StopCondText = Pubfunc.getNodeAttr(ruleNode, "StopCondText", "");
		a.StopCondJudgeAt = (CESEnum_RuleQryStopCondJudgeAt)(Pubfunc.getNodeAttr(ruleNode, "StopCondJudgeAt", 0));
		// This assignment decides IsDistinct, replacing the value set earlier in this method.
		a.IsDistinct = (Pubfunc.getNodeAttr(ruleNode, "IsDistinct", 0) != 0);
		a.IsNullLock = (Pubfunc.getNodeAttr(ruleNode, "IsNullLock", 0) != 0);
		a.IsUnLock = (Pubfunc.getNodeAttr(ruleNode, "IsUnLock", 0) != 0);
		a.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");
		a.WebApiNameDest = (Pubfunc.getNodeAttr(ruleNode, "WebApiNameDest", ""));
		// The destination web API is matched by name. An unknown name sets an error and returns
		// null before anything is saved.
		var wa_ = wALs.Item(a.WebApiNameDest);
		if (wa_ == null)
		{
			SetErr("Error in cRuleWebApiReader.FromXml_: WebApiNameDest not found: " + a.WebApiNameDest, CESEnum_ErrType.Customed);
			return null;
		}
		a.WebApiIdDest = wa_.Id;
		//
		// fillmanner
		//
		XmlElement mannersNode = (XmlElement)ruleNode.SelectSingleNode("Manners");
		a.FillManner.DtNameDest = Pubfunc.getNodeAttr(mannersNode, "DtNameDest", "");
		ESRtTableRepo rtRepo = new ESRtTableRepo();
		rtRepo.Connect(m_oDba);
		// The destination table is resolved by rtId and DtNameDest. On failure, the table
		// repository's error is copied and null is returned.
		ESRtTable rt_ = rtRepo.GetOne(rtId, a.FillManner.DtNameDest);
		if (rt_ == null)
		{
			SetErr(rtRepo.ErrInfo);
			return null;
		}
		a.FillManner.RttIdDest = rt_.Id;
		a.FillManner.IfClearDataFld = (Pubfunc.getNodeAttr(mannersNode, "IfClearDataFld", 0) != 0);
		a.FillManner.IfDelRow = (Pubfunc.getNodeAttr(mannersNode, "IfDelRow", 0) != 0);
		a.FillManner.FillIfNotMatch = (Pubfunc.getNodeAttr(mannersNode, "FillIfNotMatch", 0) != 0);
		a.FillManner.FillAtTop = (Pubfunc.getNodeAttr(mannersNode, "FillAtTop", 0) != 0);
		a.FillManner.IfReOrder = (Pubfunc.getNodeAttr(mannersNode, "IfReOrder", 0) != 0);
		a.FillManner.DestTabStyle = (CESEnum_TabStyle)(Pubfunc.getNodeAttr(mannersNode, "DestTabStyle", 0));
		a.FillManner.DropdownOrdBy = (Pubfunc.getNodeAttr(mannersNode, "OrdBySpec", ""));
		a.FillManner.DropdownOrd = (CESEnum_OrdType)(Pubfunc.getNodeAttr(mannersNode, "OrdBy", 0));
		a.FillManner.FillFirstOp = (Pubfunc.getNodeAttr(mannersNode, "FillFirstOp", 0) != 0);
		a.FillManner.UnFilterBeforeClear = (Pubfunc.getNodeAttr(mannersNode, "UnFilterBeforeClear", 0) != 0);
		// Any fill items loaded from a stored rule are cleared, so the XML defines the full list.
		a.FillManner.Clear();
		ESRtField fd_ = null;
		// foreach casts each child to XmlElement, so every child of Manners must be an element. A
		// comment or text child would throw InvalidCastException.
		foreach (XmlElement n in mannersNode.ChildNodes)
		{
			// Children whose FldName is not a field of the destination table, or whose field id is
			// 0, are skipped without an error.
			if (rt_.Fields.ContainsKey(Pubfunc.getNodeAttr(n, "FldName", "")))
			{
				fd_ = rt_.Fields.Item(Pubfunc.getNodeAttr(n, "FldName", ""));
				if (fd_ != null && fd_.Id != 0)
				{
					// The field id, name and base type come from the destination table. The
					// expression, operator, order, number, lock flag and HeadMark come from the
					// child's attributes.
					a.FillManner.Add(fd_.Id, fd_.Name, Pubfunc.getNodeAttr(n, "expr", ""), (Enum_RuleFillOp)(Pubfunc.getNodeAttr(n, "Op", 0)), (CESEnum_OrdType)(Pubfunc.getNodeAttr(n, "ord", 0)), Pubfunc.getNodeAttr(n, "num", 0), Pubfunc.getNodeAttr(n, "locked", 0) != 0, fd_.BaseType, Pubfunc.getNodeAttr(n, "HeadMark", 0));
				}
			}
		}


		a.FillManner.MakeDesc(true);

		//
		// 回显部分
		//			
		XmlElement mnapReq = (XmlElement)ruleNode.SelectSingleNode("MannersReq");
		// MannersReq is read the same way, and it also has to exist with only element children.
		string FldName = "";
		a.FillMannerReq.Clear();
		// t is passed by reference to GetWebApiFld, so each lookup starts from the type left by
		// the previous one.
		CESEnum_BaseType t = CESEnum_BaseType.esBaseTypeString;
		foreach (XmlElement n in mnapReq.ChildNodes)
		{
			FldName = Pubfunc.getNodeAttr(n, "FldName", "");
			// The field is resolved within the destination web API by table name and field name. A
			// result of 0 means it was not found, and that entry is skipped.
			int id = wALs.GetWebApiFld(a.WebApiIdDest, Pubfunc.getNodeAttr(n, "TabName", ""), FldName, ref t);
			if (id != 0)
			{
				a.FillMannerReq.Add(id, FldName, Pubfunc.getNodeAttr(n, "expr", ""), t);
			}
		}
		a.FillMannerReq.MakeDesc();

		//
		// 更新
		//
		a.MakeDesc();
		bool b = false;
		// _GetBO sets ExistsInDB to true, so a rule loaded through ruleId is saved with Update. A
		// freshly built object goes to Add unless its own flag says otherwise.
		if (a.ExistsInDB) b = Update(ref a);
		else b = Add(ref a);
		// A failed save returns null, and the error is already recorded by Add or Update.
		if (!b) return null;
		return a;
	}
}
