/*
 * Stores cRuleNewCase rules in the database and loads them back through the rule base repository.
 * Init_ registers two tables keyed by RuleId, both deleted along with the main rule: a one-to-one
 * ES_RuleNewCase detail table and a one-to-many ES_URuleFillRt fill-manner table. Reads filter the
 * main table and load its records, then _GetBO rebuilds each rule from the main row plus the
 * matching detail rows. Add and Update compile the rule spec first, and only if that reports no
 * error do they copy the object into the tables with _SetBO and save inside a transaction.
 * RefreshSpec_ recompiles stored rules in bulk, and FromXml_ builds or overwrites a rule from an
 * imported XML node and then saves it through Add or Update.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using ClESRule;
using CLDBCommon;

public class cRuleNewCaseRepo : cRuleBaseRepo
{
    public cRuleNewCaseRepo() { }

    protected override void Init_()
    {
        base.Init_();

        // Detail table with at most one row per rule (One2One), saved as add-or-update.
        AddSubTable("ES_RuleNewCase", "ES_v_RuleNewCase", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_RuleNewCase", "RuleId", ESDataTypes.vdtString, "", "", 20, true, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_RuleNewCase", "RtIdDest", ESDataTypes.vdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20);
        AddFldInSub("ES_RuleNewCase", "FillerType", ESDataTypes.vdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_RuleNewCase", "FillerRtfId", ESDataTypes.vdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_RuleNewCase", "IfQuickOpen", ESDataTypes.vdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_RuleNewCase", "AutoCommit", ESDataTypes.vdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_RuleNewCase", "DistinctFromSelf", ESDataTypes.vdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");
        AddFldInSub("ES_RuleNewCase", "IsDistinct", ESDataTypes.vdtInteger, "", "");
        AddFldInSub("ES_RuleNewCase", "UpdTime", ESDataTypes.vdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "");

        // RtNameDest is registered with a different trailing flag from the stored columns, and
        // _SetBO never writes it; it is only read back in _GetBO.
        AddFldInSub("ES_RuleNewCase", "RtNameDest", ESDataTypes.vdtString, "", "", 0, false, CESEnum_SysId.none, true, "");
        // Deleting a main rule row cascades to its detail row through RuleId.
        AddFk("ES_RuleNewCase", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);

        // Fill-manner table: each rule can own many rows, one per destination field that the rule
        // fills.
        AddSubTable("ES_URuleFillRt", "ES_v_URuleFillRt", "", "", true, Enum_SaveAction.add_upd, Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_URuleFillRt", "RuleId", ESDataTypes.vdtString, "", "", 20);
        AddFldInSub("ES_URuleFillRt", "RtfIdDest", ESDataTypes.vdtInteger, "", "", 0, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_URuleFillRt", "Expr", ESDataTypes.vdtString, "", "", 3000, false, CESEnum_SysId.none, false, "");
        AddFldInSub("ES_URuleFillRt", "IfIndex", ESDataTypes.vdtInteger, "", "", 0, false, CESEnum_SysId.none, false, "");
        // FldName, BaseType, RttId and Style are read back by _GetBO, but _SetBO writes only
        // RuleId, RtfIdDest, Expr and IfIndex to this table.
        AddFldInSub("ES_URuleFillRt", "FldName", ESDataTypes.vdtString, "", "", 0, false, CESEnum_SysId.none, true, "");
        AddFldInSub("ES_URuleFillRt", "BaseType", ESDataTypes.vdtInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
        AddFldInSub("ES_URuleFillRt", "RttId", ESDataTypes.vdtInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
        AddFldInSub("ES_URuleFillRt", "Style", ESDataTypes.vdtInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
        AddFldInSub("ES_URuleFillRt", "RtfNo", ESDataTypes.vdtInteger, "", "", 0, false, CESEnum_SysId.none, true, "");
        AddFldInSub("ES_URuleFillRt", "UpdTime", ESDataTypes.vdtDateTime, "", "");
        // Fill-manner rows are deleted with their rule, in the same way as the detail row.
        AddFk("ES_URuleFillRt", "RuleId", "RuleId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    protected override void GetBO_()
    {
        base.GetBO_();
    }

    /// <summary>
    /// Builds the rule at main-table record index, then fills its detail and fill-manner fields
    /// from sub-table rows with the same RuleId. The result is marked ExistsInDB, which FromXml_
    /// uses to choose Update over Add.
    /// </summary>
    private cRuleNewCase _GetBO(int index = 0)
    {
        cRuleNewCase x = new cRuleNewCase();
        x.ExistsInDB = true;
        cRuleBase b = x;
        // The base fields, including RuleId, come from the main row first; both loops below depend
        // on that RuleId to pick their rows.
        _GetBO0(ref b, index);

        BOTable subTable = null;
        subTable = SubTable("ES_RuleNewCase");
        for (int i = 0; i < subTable.RecordNum; i++)
        {
            // After a multi-rule GetList the sub tables hold rows for several rules, so each row
            // is matched against this rule's RuleId.
            if (subTable.GetFldValue<string>("RuleId", i) != x.RuleId) continue;

            x.RtIdDest = subTable.GetFldValue<string>("RtIdDest", i);
            x.FillerType = subTable.GetFldValue<int>("FillerType", i);
            x.FillerRtfId = subTable.GetFldValue<int>("FillerRtfId", i);
            // Flags are stored as integers, and only the value 1 reads as true; for example, 0 or
            // 2 both give false.
            x.IfQuickOpen = subTable.GetFldValue<int>("IfQuickOpen", i) == 1;
            x.AutoCommit = subTable.GetFldValue<int>("AutoCommit", i) == 1;
            x.DistinctFromSelf = subTable.GetFldValue<int>("DistinctFromSelf", i) == 1;
            x.IsDistinct = subTable.GetFldValue<int>("IsDistinct", i) == 1;
            x.RtNameDest = subTable.GetFldValue<string>("RtNameDest", i);
            // Only the first matching detail row is used, which fits the one-to-one relation.
            break;
        }
        subTable = SubTable("ES_URuleFillRt");
        CESType_URuleFillRt urfr = null;
        for (int i = 0; i < subTable.RecordNum; i++)
        {
            if (subTable.GetFldValue<string>("RuleId", i) != x.RuleId) continue;

            urfr = new CESType_URuleFillRt();
            urfr.RtfIdDest = subTable.GetFldValue<int>("RtfIdDest", i);
            urfr.Expr = subTable.GetFldValue<string>("Expr", i);
            urfr.IfIndex = subTable.GetFldValue<int>("IfIndex", i) == 1;
            urfr.FldName = subTable.GetFldValue<string>("FldName", i);
            urfr.BaseType = (CESEnum_BaseType)subTable.GetFldValue<int>("BaseType", i);
            urfr.RttId = subTable.GetFldValue<int>("RttId", i);
            urfr.Style = (CESEnum_TabStyle)subTable.GetFldValue<int>("Style", i);

            // Entries are keyed by the destination field id as a string; for example, RtfIdDest 57
            // is stored under the key "57".
            x.FillManner.Add(urfr.RtfIdDest.ToString(), urfr, urfr.RtfIdDest);
        }

        return x;
    }

    protected override void SetBO_()
    {
        base.SetBO_();
    }

    private void _SetBO(cRuleNewCase x)
    {
        ClearValues();

        // The base writer fills the main table first; the detail row and the fill rows below all
        // use that rule's RuleId.
        _SetBO0(x);
        int idx = 0;

        BOTable subTable;
        subTable = SubTable("ES_RuleNewCase");
        subTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, idx);
        subTable.SetFldValue("RtIdDest", x.RtIdDest, idx, false, null, Enum_FldValueState.normal, true, false, true);
        subTable.SetFldValue("FillerType", x.FillerType, idx, false, null, Enum_FldValueState.normal, true, false, true);
        subTable.SetFldValue("FillerRtfId", x.FillerRtfId, idx, false, null, Enum_FldValueState.normal, true, false, true);
        subTable.SetFldValue("IfQuickOpen", (x.IfQuickOpen ? 1 : 0), idx, false, null, Enum_FldValueState.normal, true, false, true);
        subTable.SetFldValue("AutoCommit", (x.AutoCommit ? 1 : 0), idx, false, null, Enum_FldValueState.normal, true, false, true);
        subTable.SetFldValue("DistinctFromSelf", (x.DistinctFromSelf ? 1 : 0), idx, false, null, Enum_FldValueState.normal, true, false, true);
        subTable.SetFldValue("IsDistinct", (x.IsDistinct ? 1 : 0), idx, false, null, Enum_FldValueState.normal, true, false, true);

        subTable = SubTable("ES_URuleFillRt");
        CESType_URuleFillRt urfr = null;
        // Each fill manner goes to the sub-table row with the same index as its position in
        // FillManner, so three manners give rows 0, 1 and 2.
        for (int i = 0; i < x.FillManner.Count; i++)
        {
            urfr = x.FillManner.Item(i);
            subTable.SetFldValue("RuleId", x.RuleId, x.RuleId_0, i);
            subTable.SetFldValue("RtfIdDest", urfr.RtfIdDest, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("Expr", urfr.Expr, i, false, null, Enum_FldValueState.normal, true, false, true);
            subTable.SetFldValue("IfIndex", (urfr.IfIndex ? 1 : 0), i, false, null, Enum_FldValueState.normal, true, false, true);
        }
    }

    /// <summary>
    /// Saves a new rule. When dba is given, the call joins that accessor's transaction. Returns
    /// false without writing anything if preparation or spec compilation records an error.
    /// </summary>
    public bool Add(ref cRuleNewCase x, IDBAccessor dba = null)
    {
        bool oldTrans = false;

        try
        {
            if (dba != null) JoinTrans(dba);

            // Errors left over from an earlier call are cleared, so that the HasError check below
            // sees only errors raised during this save.
            x.ErrInfo.Reset();
            cRuleBase b = x;
            PrepareSave_(ref b);

            //Prepare the complied sql
            CheckFillEncState(x);
            // The compiled spec is stored on the rule before _SetBO, so the saved row holds the
            // spec that matches the current settings.
            x.RuleSpec = x.GetSpec_(m_oConnState);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            _SetBO(x);
            BeginTrans(ref oldTrans);
            // An early return still reaches the finally block, so EndTrans runs on every path.
            if (!Add()) return false;
            this.LogAction(35843, GetErrMsg(35844, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool result = CommitTrans(ref oldTrans);
            // AfterSave_ is called only when the commit succeeds.
            if (result) x.AfterSave_();
            return result;
        }
        catch (Exception err)
        {
            SetErr("Error in cRuleNewCase.Add: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(oldTrans);
        }
    }

    /// <summary>
    /// Loads one rule by RuleId, or returns null if none is found. With getMoreInfo2Export set, the
    /// rule also gets table and field names resolved from ES_v_Rtfs for export.
    /// </summary>
    public cRuleNewCase GetOne(string id, bool getMoreInfo2Export = false)
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("RuleId", id);

        if (!GetOne()) return null;

        cRuleNewCase x = _GetBO(0);
        if (getMoreInfo2Export) _GetMoreInfo(ref x);

        return x;
    }

    /// <summary>
    /// Looks a rule up by its name within the given RtId. The extra export details are not loaded
    /// here.
    /// </summary>
    public cRuleNewCase GetOne(string name, string rtId)
    {
        ClearValuesAndFilter();

        MainTable.SetFilter("RuleName", name);
        MainTable.SetFilter("RtId", rtId);

        if (!GetOne()) return null;

        cRuleNewCase x = _GetBO(0);

        return x;
    }

    /// <summary>
    /// Deletes the rule with the given RuleId inside a transaction, logs the action, and commits.
    /// Its detail and fill rows go with it through the cascade keys set up in Init_.
    /// </summary>
    public bool Delete(string ruleId)
    {
        bool oldTrans = false;

        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", ruleId);

            BeginTrans(ref oldTrans);
            if (!Delete(true)) return false;
            this.LogAction(35845, GetErrMsg(35846, ruleId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            return CommitTrans(ref oldTrans);
        }
        catch (Exception err)
        {
            SetErr("Error in cRuleNewCase.Delete: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(oldTrans);
        }
    }

    /// <summary>
    /// Works like Add but updates the existing row. replaceDtName and replaceFldNames are passed to
    /// spec compilation, which rewrites names inside the rule's expressions before compiling.
    /// </summary>
    public bool Update(ref cRuleNewCase x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        bool oldTrans = false;

        try
        {
            if (dba != null) JoinTrans(dba);
            x.ErrInfo.Reset();
            cRuleBase b = x;
            PrepareSave_(ref b);

            //Prepare the complied sql
            CheckFillEncState(x);
            x.RuleSpec = x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            _SetBO(x);
            BeginTrans(ref oldTrans);
            if (!Update()) return false;
            this.LogAction(35847, GetErrMsg(35848, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool result = CommitTrans(ref oldTrans);
            if (result) x.AfterSave_();
            return result;
        }
        catch (Exception err)
        {
            SetErr("Error in cRuleNewCase.Update: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(oldTrans);
        }
    }

    /// <summary>
    /// Recompiles and saves every rule whose id is in the comma-separated ruleIds list and whose
    /// type is eRuleCreate. An empty or null list counts as success and does nothing.
    /// </summary>
    internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(ruleIds)) return true;
        try
        {
            ClearValuesAndFilter();
            var lstRuleIds = ruleIds.Split(',');
            // The first id opens an "in" filter and the rest are appended to it; for example,
            // "a,b,c" gives RuleId in (a, b, c).
            MainTable.SetFilter("RuleId", lstRuleIds[0], "in");
            for (int i = 1; i < lstRuleIds.Length; i++) MainTable.AddValue2Filter("RuleId", lstRuleIds[i]);
            MainTable.SetFilter("RuleType", (int)Enum_RuleType.eRuleCreate);
            if (!GetList(true)) return false;

            //Must load all of the rules into memory first, and then update one by one
            cRuleNewCase x = null;
            List<cRuleNewCase> xs = new List<cRuleNewCase>();
            // Every rule is built before any update runs, because Update calls _SetBO, which
            // clears the repository's tables; updating inside this loop would overwrite the
            // records still to be read.
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                xs.Add(x);
            }

            for (int i = 0; i < xs.Count; i++)
            {
                x = xs[i];
                // Stops at the first rule whose Update fails, and returns false. Rules before it
                // have already gone through their own Update call.
                if (!Update(ref x, null, replaceDtName, replaceFldNames)) return false;
            }

            return true;
        }
        catch (Exception err)
        {
            SetErr("Error in cRuleNewCase.RefreshSpec_: " + err.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Returns the rules with the listed ids as a cRuleNewCases collection. The result is empty
    /// when no rows match, and null if loading fails.
    /// </summary>
    public cRuleNewCases GetList(string ruleIds, bool containDisabled = false)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilterIn("RuleId", ruleIds);
            // Unless containDisabled is set, rows whose Op matches the Disable operator code are
            // left out by a "not like" filter.
            if (!containDisabled) MainTable.SetFilter("Op", ((int)CESEnum_Operator.Disable).ToString(), "not like");

            if (!GetList(true)) return null;

            cRuleNewCases xs = new cRuleNewCases();

            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                xs.Add(_GetBO(i));
            }

            return xs;
        }
        catch (Exception err)
        {
            SetErr("Error in cRuleNewCaseRepo.GetList:" + err.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Fills in the export-only names: FillerRtfName and FillerDtName for the filler field, and
    /// DtName for each fill manner. It looks up every referenced field id in ES_v_Rtfs with a
    /// single query.
    /// </summary>
    private void _GetMoreInfo(ref cRuleNewCase x)
    {
        string guids = "";
        // A FillerRtfId of 0 means the rule has no filler field, so it is left out of the id list.
        if (x.FillerRtfId != 0) Pubfunc.f_appItemToList(x.FillerRtfId.ToString(), ref guids);
        foreach (var item in x.FillManner)
        {
            Pubfunc.f_appItemToList(item.RtfIdDest.ToString(), ref guids);
        }

        // With no filler field and no fill manners there is nothing to look up, so no query is
        // run.
        if (string.IsNullOrEmpty(guids)) return;

        BOTable rtfTable = new BOTable();
        rtfTable.Connect(m_oDba);
        rtfTable.SetTableName("ES_v_Rtfs", "");
        rtfTable.AddField("RtfId", ESDataTypes.vdtInteger);
        rtfTable.AddField("DtName", ESDataTypes.vdtString);
        rtfTable.AddField("FldName", ESDataTypes.vdtString);
        rtfTable.SetFilterIn("RtfId", guids);

        // A failed query is reported through ThrowError with the table's error info. An empty
        // result leaves the rule unchanged.
        if (!rtfTable.GetList()) ThrowError(rtfTable.ErrInfo);
        if (rtfTable.RecordNum == 0) return;

        int rtfId = 0;
        string dtName = "";
        string fldName = "";

        for (int i = 0; i < rtfTable.RecordNum; i++)
        {
            rtfId = rtfTable.GetFldValue<int>("RtfId", i);
            dtName = rtfTable.GetFldText("DtName", i);
            fldName = rtfTable.GetFldText("FldName", i);

            // One returned row can fill both the filler names and a fill manner's DtName when the
            // two refer to the same field id.
            if (x.FillerRtfId == rtfId)
            {
                x.FillerRtfName = fldName;
                x.FillerDtName = dtName;
            }

            foreach (var item in x.FillManner)
            {
                // Only the first fill manner with this field id gets the table name.
                if (item.RtfIdDest == rtfId)
                {
                    item.DtName = dtName;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Builds a rule from an imported Rule element and saves it, returning null on any failure.
    /// With a ruleId, the existing rule is loaded and its fields are overwritten; without one, a
    /// new rule is created under rtId.
    /// </summary>
    internal cRuleBase FromXml_(XmlElement ruleNode, string rtId, string ruleId = "")
    {
        cRuleNewCase x = new cRuleNewCase();
        x.RtId = rtId;

        if (!string.IsNullOrEmpty(ruleId))
        {
            // The loaded rule replaces the new object, so the RtId set above is dropped and the
            // stored RtId is kept.
            x = this.GetOne(ruleId);
            if (x == null) return null;
        }

        x.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName", "");
        x.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
        x.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond", "");
        x.Op = Pubfunc.getNodeAttr(ruleNode, "Op", "");
        x.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
        x.DbType = (DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);
        x.AppHide = Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0;
        x.AppMenu = Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0;
        x.AppVBA = Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0;
        x.UseIsNull = Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0;
        x.RtNameDest = Pubfunc.getNodeAttr(ruleNode, "RtNameDest", "");

        var rr = new cTmpRepo();
        rr.Connect(m_oDba);
        // The destination is given in the XML by name and resolved here to its id; the fill
        // manners below are resolved against this id.
        x.RtIdDest = rr.GetRtId_(x.RtNameDest);
        x.FillerType = Pubfunc.getNodeAttr(ruleNode, "FillerType", 0);
        x.IfQuickOpen = Pubfunc.getNodeAttr(ruleNode, "IfQuickOpen", 0) != 0;
        x.AutoCommit = Pubfunc.getNodeAttr(ruleNode, "AutoCommit", 0) != 0;
        x.FillerRtfName = Pubfunc.getNodeAttr(ruleNode, "rtfName", "");
        x.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark", "");
        x.ReSave = Pubfunc.getNodeAttr(ruleNode, "ReSave", 0) != 0;
        x.ExecCond = Pubfunc.getNodeAttr(ruleNode, "ExecCond", "");

        var rtfR = new ESRtFieldRepo();
        rtfR.Connect(m_oDba);
        int rtfId = 0;
        // FillerRtfId is reset so that an XML node without rtfName leaves no filler field, even
        // when an existing rule had one.
        x.FillerRtfId = 0;
        if (!string.IsNullOrEmpty(x.FillerRtfName))
        {
            // The filler field is resolved in the rule's own RtId (rtId), not in the destination.
            rtfId = rtfR._GetrtfId(Pubfunc.getNodeAttr(ruleNode, "DTName", ""), x.FillerRtfName, rtId);
            x.FillerRtfId = rtfId;
        }
        x.DistinctFromSelf = Pubfunc.getNodeAttr(ruleNode, "DistinctFromSelf", 0) != 0;
        x.IsDistinct = Pubfunc.getNodeAttr(ruleNode, "IsDistinct", 0) != 0;

        // The rule node is expected to have a Manners child element holding one element per fill
        // manner.
        XmlElement xe = (XmlElement)ruleNode.SelectSingleNode("Manners");
        string fldName = "";
        x.FillManner.Clear();
        foreach (XmlElement c in xe.ChildNodes)
        {
            fldName = Pubfunc.getNodeAttr(c, "FldName", "");
            // Each manner's DTName and FldName are mapped to a field id in the destination.
            // Manners that resolve to 0 are skipped, so unknown fields are dropped silently.
            rtfId = rtfR._GetrtfId(Pubfunc.getNodeAttr(c, "DTName", ""), fldName, x.RtIdDest);
            if (rtfId != 0)
                x.FillManner.Add(rtfId, fldName, Pubfunc.getNodeAttr(c, "expr", ""), Pubfunc.getNodeAttr(c, "ifIndex", 0) != 0, (CESEnum_BaseType)Pubfunc.getNodeAttr(c, "BaseType", 0));
        }

        // The descriptions are rebuilt from the imported values before saving, so the stored text
        // matches the new settings.
        x.FillManner.MakeDesc();
        x.MakeDesc();

        bool success = false;
        // ExistsInDB is true for rules loaded through GetOne, so an imported rule that already
        // exists is updated rather than added again.
        if (x.ExistsInDB)
        {
            success = this.Update(ref x);
        }
        else
        {
            success = this.Add(ref x);
        }
        if (!success) return null;

        return x;
    }
}
