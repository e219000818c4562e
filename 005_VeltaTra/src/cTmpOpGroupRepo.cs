/*
 * Maps work groups and their ordered rules between the ES_Tmp_OpGroup main table and the
 * ES_Tmp_OpGroupRules child table, and loads, saves, deletes, checks and exports them. Init_
 * declares the schema once at construction. _GetBO and _SetBO copy one main row and its matching
 * child rows to and from a cTmpOpGroup. Every public query first calls ClearValuesAndFilter, sets
 * filters on MainTable and only then reads, so filters from an earlier call never leak in. Public
 * methods catch exceptions, record them through SetErr with a method-name prefix, and report
 * failure as null or false instead of throwing.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;
using System.Xml;

// <summary>代办工作组</summary>
// 物理表：ES_Tmp_OpGroup

public class cTmpOpGroupRepo : BOSet
{
    /// <summary>
    /// The table layout must exist before any filter, read or write, so the constructor declares it
    /// straight away.
    /// </summary>
    public cTmpOpGroupRepo()
    {
        Init_();
    }

    /// <summary>
    /// Only the state argument reaches the base connection; the other two parameters are accepted
    /// but not passed on.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, "", "");
    }

    protected override void Init_()
    {
        // Of all the main fields declared below, OpGroupId is the only one with the sixth argument
        // set to true.
        SetMainTable("ES_Tmp_OpGroup", "ES_Tmp_OpGroup", "", "", "", "");
        AddFldInMain("OpGroupId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("OpGroupName", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("RunType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("FormOp", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 15, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("RtId", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("Hide", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("CreTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("CreUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("CreUName", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("UpdUId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("UpdUName", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);

        // Rules hang off each group as a one-to-many child table with save action add_upd, and
        // OrdNo is passed as the last argument.
        AddSubTable("ES_Tmp_OpGroupRules", "", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "OrdNo");
        AddFldInSub("ES_Tmp_OpGroupRules", "OpGroupId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Tmp_OpGroupRules", "RuleId", ESDataTypes.Str, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Tmp_OpGroupRules", "RuleType", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Tmp_OpGroupRules", "OrdNo", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        AddFldInSub("ES_Tmp_OpGroupRules", "UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false, false);
        // Child rows are tied to their group by OpGroupId on both sides, with cascade as the first
        // delete action, which is what lets Delete remove a group by filtering the main table
        // alone.
        AddFk("ES_Tmp_OpGroupRules", "OpGroupId", "OpGroupId", Enum_DelAction.cascade, Enum_DelAction.none);
    }

    /// <summary>
    /// Left empty: object mapping is done by the private _GetBO and _SetBO below, which take a row
    /// index.
    /// </summary>
    protected override void GetBO_()
    {
    }

    protected override void SetBO_()
    {
    }

    /// <summary>
    /// Builds a group from main-table row index and attaches its rules. Id and name are also copied
    /// into the _0 fields, keeping the loaded values so CheckUnique can tell whether the name
    /// changed. ExistsInDB is set so Save later updates rather than adds.
    /// </summary>
    private cTmpOpGroup _GetBO(int index = 0)
    {
        cTmpOpGroup tmpOpGroup = new cTmpOpGroup();
        tmpOpGroup.OpGroupId = MainTable.GetFldValue<int>("OpGroupId", index, false);
        tmpOpGroup.OpGroupId_0 = tmpOpGroup.OpGroupId;
        tmpOpGroup.ExistsInDB = true;
        tmpOpGroup.OpGroupName = MainTable.GetFldValue<string>("OpGroupName", index, false);
        tmpOpGroup.OpGroupName_0 = tmpOpGroup.OpGroupName;
        tmpOpGroup.RunType = MainTable.GetFldValue<int>("RunType", index, false);
        tmpOpGroup.FormOp = MainTable.GetFldValue<string>("FormOp", index, false);
        tmpOpGroup.RtId = MainTable.GetFldValue<string>("RtId", index, false);
        // Hide is stored as an int; only 1 reads as true, and any other value, including 0, gives
        // false.
        tmpOpGroup.Hide = MainTable.GetFldValue<int>("Hide",index,false) == 1;
        tmpOpGroup.CreTime = MainTable.GetFldValue<DateTime>("CreTime", index, false);
        tmpOpGroup.CreUid = MainTable.GetFldValue<int>("CreUId", index, false);
        tmpOpGroup.CreUName = MainTable.GetFldValue<string>("CreUName", index, false);
        tmpOpGroup.UpdTime = MainTable.GetFldValue<DateTime>("UpdTime", index, false);
        tmpOpGroup.UpdUid = MainTable.GetFldValue<int>("UpdUId", index, false);
        tmpOpGroup.UpdUName = MainTable.GetFldValue<string>("UpdUName", index, false);
        _GetBO_OpGroupRule(ref tmpOpGroup);
        return tmpOpGroup;
    }

    /// <summary>
    /// Scans every loaded child row and keeps only those whose OpGroupId equals this group's id, so
    /// one child table can hold rules of many groups after GetAll. Each rule is keyed by id and
    /// RuleId joined as text, e.g. group 12 with rule "R7" gives "12R7".
    /// </summary>
    private void _GetBO_OpGroupRule(ref cTmpOpGroup tmpOpGroup)
    {
        BOTable subTable = SubTable("ES_Tmp_OpGroupRules");
        for (int i = 0; i < subTable.RecordNum; i++)
        {
            if (subTable.GetFldValue<int>("OpGroupId",i,false) == tmpOpGroup.OpGroupId)
            {
                cTmpOpGroupRule tmpOpGroupRule = new cTmpOpGroupRule();
                tmpOpGroupRule.OpGroupId = subTable.GetFldValue<int>("OpGroupId", i, false);
                tmpOpGroupRule.RuleId = subTable.GetFldValue<string>("RuleId", i, false);
                tmpOpGroupRule.RuleType = subTable.GetFldValue<int>("RuleType", i, false);
                tmpOpGroupRule.OrdNo = subTable.GetFldValue<int>("OrdNo", i, false);
                tmpOpGroupRule.UpdTime = subTable.GetFldValue<DateTime>("UpdTime", i, false);
                tmpOpGroup.Rules.Add(tmpOpGroupRule.OpGroupId.ToString() + tmpOpGroupRule.RuleId, tmpOpGroupRule, 0);
            }
        }
    }

    /// <summary>
    /// Writes the group into main-table row index, then writes rule i into child row i. Each rule's
    /// OpGroupId is overwritten with the group's id first, so on insert the id assigned in Add_
    /// reaches every child row.
    /// </summary>
    private void _SetBO(cTmpOpGroup tmpOpGroup, int index = 0)
    {
        // Unlike the other fields, the id is written with both its current value and the loaded
        // OpGroupId_0.
        MainTable.SetFldValue("OpGroupId", tmpOpGroup.OpGroupId, tmpOpGroup.OpGroupId_0, index, null, Enum_FldValueState.normal, true, false);
        MainTable.SetFldValue("OpGroupName", tmpOpGroup.OpGroupName, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RunType", tmpOpGroup.RunType, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("FormOp", tmpOpGroup.FormOp, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("RtId", tmpOpGroup.RtId, index, false, null, Enum_FldValueState.normal, true, false, true);
        // Mirrors the read in _GetBO: true is stored as 1, false as 0.
        MainTable.SetFldValue("Hide", tmpOpGroup.Hide ? 1 : 0, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreTime", tmpOpGroup.CreTime, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreUId", tmpOpGroup.CreUid, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("CreUName", tmpOpGroup.CreUName, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdTime", tmpOpGroup.UpdTime, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdUId", tmpOpGroup.UpdUid, index, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("UpdUName", tmpOpGroup.UpdUName, index, false, null, Enum_FldValueState.normal, true, false, true);

        for (int i = 0; i < tmpOpGroup.Rules.Count; i++)
        {
            tmpOpGroup.Rules[i].OpGroupId = tmpOpGroup.OpGroupId;
            _SetBO_OpGroupRule(tmpOpGroup.Rules[i], i);
        }
    }

    private void _SetBO_OpGroupRule(cTmpOpGroupRule tmpOpGroupRule, int index = 0)
    {
        var subtab = SubTable("ES_Tmp_OpGroupRules");
        subtab.SetFldValue("OpGroupId", tmpOpGroupRule.OpGroupId, index, false, null, Enum_FldValueState.normal, true, false, true);
        subtab.SetFldValue("RuleId", tmpOpGroupRule.RuleId, index, false, null, Enum_FldValueState.normal, true, false, true);
        subtab.SetFldValue("RuleType", tmpOpGroupRule.RuleType, index, false, null, Enum_FldValueState.normal, true, false, true);
        subtab.SetFldValue("OrdNo", tmpOpGroupRule.OrdNo, index, false, null, Enum_FldValueState.normal, true, false, true);
        subtab.SetFldValue("UpdTime", tmpOpGroupRule.UpdTime, index, false, null, Enum_FldValueState.normal, true, false, true);
    }

    /// <summary>
    /// 获取指定rtId的流程下代办工作组.如果参数wftId不为0，则会排除含有不属于该流程的业务规则的工作组。
    /// </summary>
    /// <param name="rtId">流程Id</param>
    /// <param name="wftId">流程实例Id</param>
    /// <returns>List<cTmpOpGroup>代办工作组集合</returns>
    public List<cTmpOpGroup> GetAll(string rtId, int wftId = 0)
    {
        // Any exception, including load failures, ends in the catch and the caller gets null.
        try
        {
            ClearValuesAndFilter();
            // Only groups whose RtId equals rtId are loaded; their rules come in the same GetList
            // call and are matched per group in _GetBO_OpGroupRule.
            MainTable.SetFilter("RtId", rtId);
            if (!GetList(true, false, "", false))
            {
                ThrowError(ErrInfo);
            }
            List<cTmpOpGroup> tmpOpGroups = new List<cTmpOpGroup>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                tmpOpGroups.Add(_GetBO(i));
            }
            // With a wftId, groups are dropped if any of their rules is missing from the rules
            // returned for this rtId and wftId; a group with no rules is always kept.
            if(wftId != 0)
            {
                cRuleBaseRepo ruleBaseRepo = new cRuleBaseRepo();
                ruleBaseRepo.Connect(dba);
                cRules rules = ruleBaseRepo.GetAll(new CESType_FilterRule() { rtIds = rtId, wftId = wftId });
                // Walks backwards so RemoveAt does not shift groups not yet visited. E.g. with
                // groups A, B, C where B has an unknown rule, i=2 keeps C, i=1 removes B, and i=0
                // still checks A.
                for (int i = tmpOpGroups.Count-1;i>=0;i--)
                {
                    foreach (var item in tmpOpGroups[i].Rules)
                    {
                        if(rules.Find(r=> { return r.RuleId == item.RuleId; }) == null)
                        {
                            tmpOpGroups.RemoveAt(i);
                            // The group is already removed, so checking its remaining rules would
                            // only repeat the removal on a wrong index.
                            break;
                        }
                    }
                }
            }
            return tmpOpGroups;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.GetAll:" + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }

    /// <summary>
    /// Filters by id and maps row 0 into a group with its rules; on a caught error it returns null.
    /// </summary>
    public cTmpOpGroup GetOne(int opGroupId)
    {
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("OpGroupId", opGroupId);
            if (!GetOne(false, "", "", true, false))
            {
                ThrowError(ErrInfo);
            }
            cTmpOpGroup tmpOpGroup = _GetBO(0);
            return tmpOpGroup;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.GetOne:" + ex.Message, CESEnum_ErrType.Customed, "");
            return null;
        }
    }

    /// <summary>
    /// 保存单条记录
    /// </summary>
    /// <param name="tmpOpGroup">cTmpOpGroup对象引用</param>
    /// <returns>true为成功，false为失败</returns>
    public bool Save(ref cTmpOpGroup tmpOpGroup)
    {
        // Tracks whether this call opened a transaction, so the finally block ends exactly what
        // was started.
        bool bBeginTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref bBeginTrans);
            // ExistsInDB decides the path: set by _GetBO for loaded groups, otherwise the group is
            // inserted with a new id.
            if (!tmpOpGroup.ExistsInDB)
            {
                Add_(tmpOpGroup);
            }
            else
            {
                Update_(tmpOpGroup);
            }
            // A failed commit returns false without going through SetErr.
            if (!CommitTrans(ref bBeginTrans))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.Save:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            // Runs on success, on a failed commit and after an exception, so the transaction is
            // always ended.
            EndTrans(bBeginTrans);
        }
    }
    /// <summary>
    /// 增加记录
    /// </summary>
    /// <param name="tmpOpGroup">记录对象</param>
    private void Add_(cTmpOpGroup tmpOpGroup)
    {
        // A fresh id is taken before _SetBO so that the main row and every rule row get the same
        // new OpGroupId.
        var sysId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdOpGroupId, 1);
        tmpOpGroup.OpGroupId = sysId;
        _SetBO(tmpOpGroup);
        if (!Add())
        {
            ThrowError(ErrInfo);
        }
        // Called only after Add succeeds, so the object is marked saved only when the insert
        // worked.
        tmpOpGroup.AfterSave_();
    }
    /// <summary>
    /// 修改记录
    /// </summary>
    /// <param name="tmpOpGroup">记录对象</param>
    private void Update_(cTmpOpGroup tmpOpGroup)
    {
        // Writes into row 0 of the tables cleared by Save and relies on Update to persist it.
        _SetBO(tmpOpGroup);
        if (!Update())
        {
            ThrowError(ErrInfo);
        }
    }

    /// <summary>
    /// A name must be unique only within the same RtId, and only a changed name is checked. E.g.
    /// renaming "A" to "B" in rtId "R1" returns false if another group "B" exists there; keeping
    /// "A" returns true without any query.
    /// </summary>
    public bool CheckUnique(cTmpOpGroup tmpOpGroup)
    {
        try
        {
            if (tmpOpGroup.OpGroupName != tmpOpGroup.OpGroupName_0)
            {
                ClearValuesAndFilter();
                MainTable.SetFilter("OpGroupName", tmpOpGroup.OpGroupName);
                MainTable.SetFilter("RtId", tmpOpGroup.RtId);
                if (!MainTable.GetOne())
                {
                    ThrowError(MainTable.ErrInfo);
                }
                // Any row found with that name and RtId counts as a clash.
                if (MainTable.RecordNum != 0)
                {
                    ThrowError("OpGroupName exist");
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.CheckUnique:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
    }


    /// <summary>
    /// 删除一条记录
    /// </summary>
    /// <param name="opGroupId">工作组Id</param>
    /// <returns></returns>
    public bool Delete(int opGroupId)
    {
        // Works like Save: one transaction around the delete, ended in finally whatever happens.
        bool bBeginTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref bBeginTrans);
            MainTable.SetFilter("OpGroupId", opGroupId);
            // Only the main table is filtered; rule rows go through the cascade foreign key
            // declared in Init_.
            if (!Delete(true, false))
            {
                ThrowError(ErrInfo);
            }
            if (!CommitTrans(ref bBeginTrans))
            {
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpOpGroup.Delete:" + ex.Message, CESEnum_ErrType.Customed, "");
            return false;
        }
        finally
        {
            EndTrans(bBeginTrans);
        }
    }

    /// <summary>
    /// Imports groups under rtId from child elements of opGroupsNode, matching existing groups by
    /// OpGroupName and creating new ones otherwise. Rules are looked up by RuleName among the rules
    /// of this rtId, so XML from ToXml maps back to local RuleIds.
    /// </summary>
    public bool FromXml(XmlElement opGroupsNode, string rtId)
    {
        // An empty rtId would scope both the rule lookup and the group match to nothing, so the
        // import stops at once.
        if (string.IsNullOrEmpty(rtId))
        {
            return false;
        }
        cRuleBaseRepo cRuleBaseRepo = new cRuleBaseRepo();
        cRuleBaseRepo.Connect(st, "", "");
        cRules rules = cRuleBaseRepo.GetAll(new CESType_FilterRule() { rtIds = rtId });
        if (rules == null)
        {
            return false;
        }
        List<cTmpOpGroup> opGroups = GetAll(rtId);
        string sOpGroupName;
        cTmpOpGroup tmpOpGroup;
        // Each group is saved as soon as it is built; if one Save fails the method returns false,
        // and groups saved before it stay saved.
        foreach (XmlElement xmlElement in opGroupsNode.ChildNodes)
        {
            sOpGroupName = Pubfunc.getNodeAttr(xmlElement, "OpGroupName", "");
            tmpOpGroup = opGroups.Find(o => { return o.OpGroupName == sOpGroupName; });
            if (tmpOpGroup == null)
            {
                tmpOpGroup = new cTmpOpGroup();
            }
            // Missing attributes fall back to "" or 0, so an absent Hide gives false.
            tmpOpGroup.OpGroupName = sOpGroupName;
            tmpOpGroup.RunType = Pubfunc.getNodeAttr(xmlElement, "RunType", 0);
            tmpOpGroup.FormOp = Pubfunc.getNodeAttr(xmlElement, "FormOp", "");
            tmpOpGroup.RtId = rtId;
            tmpOpGroup.Hide = Pubfunc.getNodeAttr(xmlElement, "Hide", 0) == 1;
            tmpOpGroup.RefreshDesigner_(st);
            // The rule set is rebuilt from the XML only, replacing the rules loaded for a matched
            // group.
            tmpOpGroup.Rules.Clear();
            string sRuleName;
            cRuleBase rule;
            cTmpOpGroupRule tmpOpGroupRule;
            foreach (XmlElement el in xmlElement.ChildNodes)
            {
                sRuleName = Pubfunc.getNodeAttr(el, "RuleName", "");
                rule = rules.Find(o => { return o.RuleName == sRuleName; });
                // A RuleName with no match in this rtId is skipped without any error.
                if (rule != null)
                {
                    tmpOpGroupRule = new cTmpOpGroupRule();    
                    tmpOpGroupRule.RuleId = rule.RuleId;
                    tmpOpGroupRule.RuleType = Pubfunc.getNodeAttr(el, "RuleType", 0);
                    tmpOpGroupRule.OrdNo = Pubfunc.getNodeAttr(el, "OrdNo", 0);
                    tmpOpGroupRule.UpdTime = DateTime.Now;
                    tmpOpGroup.Rules.Add(tmpOpGroupRule);
                }
            }
            if(!Save(ref tmpOpGroup))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Exports the groups of rtId as an OpGroups element with one OpGroup per group and one Rule
    /// per group rule; returns "" when there are no groups.
    /// </summary>
    public string ToXml(cRules rules, string rtId)
    {
        var groups = GetAll(rtId);
        if (groups.Count == 0)
        {
            return "";
        }
        XmlElement opGroup = null;
        XmlElement rule = null;
        XmlDocument tmpDoc = new XmlDocument();
        XmlElement root = tmpDoc.CreateElement("OpGroups");
        cRuleBase ruleBase;

        foreach (var item in groups)
        {
            opGroup = tmpDoc.CreateElement("OpGroup");
            root.AppendChild(opGroup);
            opGroup.SetAttribute("OpGroupName", item.OpGroupName);
            opGroup.SetAttribute("RunType", item.RunType.ToString());
            opGroup.SetAttribute("FormOp", item.FormOp);
            opGroup.SetAttribute("Hide", item.Hide ? "1" : "0");
            foreach (var item2 in item.Rules)
            {
                // Rules are written by RuleName, not RuleId, which is the key FromXml uses to find
                // them again.
                ruleBase = rules.Item(item2.RuleId);
                rule = tmpDoc.CreateElement("Rule");
                opGroup.AppendChild(rule);
                rule.SetAttribute("RuleName", ruleBase.RuleName);
                rule.SetAttribute("RuleType", item2.RuleType.ToString());
                rule.SetAttribute("OrdNo", item2.OrdNo.ToString());
            }

        }
        return root.OuterXml;
    }
}
