/*
 * Maps an insert-detail rule object to two sub-tables: a one-to-one detail row and one-to-many
 * field-fill rows, both linked by RuleId. Reads set a filter on the main table and load rows, then
 * _GetBO copies the rows matching each rule into a cRuleInsDT. Writes go the other way through
 * _SetBO inside a transaction, log the action, and call AfterSave_ only after a successful commit.
 * RefreshSpec_ and FromXml_ save through Update and Add, so every save path recomputes RuleSpec
 * and the system user field first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

public class cRuleInsDTRepo : cRuleBaseRepo
{
    public cRuleInsDTRepo() { }

    /// <summary>
    /// Registers the sub-table schema after the base class has registered its own tables.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();

        //ES_RuleInsDT
        AddSubTable("ES_RuleInsDT", "ES_v_RuleInsDt", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2One);

        AddFldInSub("ES_RuleInsDT", "RuleId", ESDataTypes.cdeString, "", "", 20, true);
        AddFldInSub("ES_RuleInsDT", "DtIdDest", ESDataTypes.cdeInteger);
        AddFldInSub("ES_RuleInsDT", "SDts", ESDataTypes.cdeString, "", "", 500);
        AddFldInSub("ES_RuleInsDT", "JoinCond", ESDataTypes.cdeString, "", "", 1000);
        AddFldInSub("ES_RuleInsDT", "AttRtfIds", ESDataTypes.cdeString, "", "", 200);
        AddFldInSub("ES_RuleInsDT", "AttForm", ESDataTypes.cdeInteger);
        AddFldInSub("ES_RuleInsDT", "AttPdf", ESDataTypes.cdeInteger);
        AddFldInSub("ES_RuleInsDT", "AttShowRtfIds", ESDataTypes.cdeString, "", "", 2000);
        AddFldInSub("ES_RuleInsDT", "MsgTarget", ESDataTypes.cdeString, "", "", 20);
        AddFldInSub("ES_RuleInsDT", "UpdWhenExists", ESDataTypes.cdeInteger);
        AddFldInSub("ES_RuleInsDT", "DistinctFromSelf", ESDataTypes.cdeInteger);
        AddFldInSub("ES_RuleInsDT", "UpdTime", ESDataTypes.DateTime);
        //从属性
        AddFldInSub("ES_RuleInsDT", "DtName", ESDataTypes.cdeString, "", "", 0, false, CESEnum_SysId.none, true);

        // Deleting a rule cascades to its detail row through this RuleId key.
        AddFk("ES_RuleInsDT", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
        //ES_URuleFill
        AddSubTable("ES_URuleFill", "ES_v_URuleFill", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many);

        AddFldInSub("ES_URuleFill", "RuleId", ESDataTypes.cdeString, "", "", 20, true);
        AddFldInSub("ES_URuleFill", "FldIdDest", ESDataTypes.cdeInteger, "", "", 0, true);
        AddFldInSub("ES_URuleFill", "Expr", ESDataTypes.cdeString, "", "", 3000);
        AddFldInSub("ES_URuleFill", "IsUnique", ESDataTypes.cdeInteger);
        AddFldInSub("ES_URuleFill", "Ord", ESDataTypes.cdeInteger);
        //从属性
        AddFldInSub("ES_URuleFill", "FldName", ESDataTypes.cdeString, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFill", "BaseType", ESDataTypes.cdeInteger, "", "", 0, false, CESEnum_SysId.none, true);
        AddFldInSub("ES_URuleFill", "UpdTime", ESDataTypes.DateTime);


        // Fill rows are cascade-deleted with their rule as well.
        AddFk("ES_URuleFill", "RuleId", "RuleId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }
    //从外部SUB表 装入BO的内存
    protected override void GetBO_()
    {
        // Delegates to the base class.
        base.GetBO_();
    }

    //从内部 装入BO
    private cRuleInsDT _GetBO(int index = 0)
    {
        //外部 BO数据
        cRuleInsDT x = new cRuleInsDT() { ExistsInDB = true };
        cRuleBase o = (cRuleBase)x;
        // Loads the common rule fields through the base-class view. The loops below compare rows
        // against x.RuleId, which is set only by this call.
        _GetBO0(ref o, index);

        BOTable pTab = null;
        //ES_RuleInsDT
        pTab = SubTable("ES_RuleInsDT");
        // GetList can load rows for many rules into the sub-table, so rows are scanned for this
        // rule's RuleId. The first match wins. If no row matches, the detail fields keep their
        // defaults.
        for (int i = 0; i < pTab.RecordNum; i++)
        {
            // oldValue: true reads the value as loaded rather than any pending edit.
            if (pTab.GetFldValue<string>("RuleId", i, oldValue: true) != x.RuleId) continue;
            x.DtIdDest = pTab.GetFldValue<int>("DtIdDest", i, oldValue: true);
            x.Dts = pTab.GetFldValue<string>("SDts", i, oldValue: true);
            x.JoinCond = pTab.GetFldValue<string>("JoinCond", i, oldValue: true);
            x.AttRtfIds = pTab.GetFldValue<string>("AttRtfIds", i, oldValue: true);
            // Flags are stored as integers, and any value other than 1 reads as false.
            x.AttForm = pTab.GetFldValue<int>("AttForm", i, oldValue: true) == 1;
            x.AttPdf = pTab.GetFldValue<int>("AttPdf", i, oldValue: true) == 1;
            x.AttShowRtfIds = pTab.GetFldValue<string>("AttShowRtfIds", i, oldValue: true);
            x.DistinctFromSelf = pTab.GetFldValue<int>("DistinctFromSelf", i, oldValue: true) == 1;
            // User rules get a fixed localized table name instead of the joined DtName column.
            if (x.RuleType == Enum_RuleType.eRuleUser)
            {
                x.DtNameDest = ResourceExternal.LoadResString("35870", "用户表");
            }
            else
            {
                x.DtNameDest = pTab.GetFldValue<string>("DtName", i, oldValue: true);
            }
            x.MsgTarget = pTab.GetFldValue<string>("MsgTarget", i, oldValue: true);
            x.UpdWhenExists = pTab.GetFldValue<int>("UpdWhenExists", i, oldValue: true) == 1;
            break;
        }
        //SetManner
        _GetBO_SetManner(ref x);
        return x;
    }

    /// <summary>
    /// Rebuilds x.SetManner from the fill rows that belong to x.RuleId.
    /// </summary>
    private void _GetBO_SetManner(ref cRuleInsDT x)
    {
        //***fk取值
        ESDBTable pTableDest = null;
        // For user rules, field names and base types come from a table built in memory. For other
        // rules pTableDest stays null and is never used.
        if (x.RuleType == Enum_RuleType.eRuleUser)
        {
            pTableDest = x.MakeRuleUserTable();
        }

        BOTable pTab = null;
        //ES_URuleFill 表数据
        pTab = SubTable("ES_URuleFill");
        CESType_URuleFill pFillM = null;
        // Clearing first keeps a reload from adding entries twice.
        x.SetManner.Clear();
        for (int i = 0; i < pTab.RecordNum; i++)
        {
            if (pTab.GetFldValue<string>("RuleId", i, oldValue: true) != x.RuleId) continue;

            pFillM = new CESType_URuleFill();
            pFillM.FldIdDest = pTab.GetFldValue<int>("FldIdDest", i, oldValue: true);
            pFillM.Expr = pTab.GetFldValue<string>("Expr", i, false);
            pFillM.IsUnique = pTab.GetFldValue<int>("IsUnique", i, oldValue: true) == 1;
            // Ord is stored as an integer and cast back to CESEnum_OrdType.
            pFillM.Ord = (CESEnum_OrdType)(int)pTab.GetFldValue<int>("Ord", i, oldValue: true);
            if (x.RuleType == Enum_RuleType.eRuleUser)
            {
                //只有customed用户定义规则，类型包含控制字段/共享字段/自定义字段
                pFillM.FldName = pTableDest.Fields.ItemById(pFillM.FldIdDest).Name;
                pFillM.BaseType = pTableDest.Fields.ItemById(pFillM.FldIdDest).BaseType;
            }
            else
            {
                pFillM.BaseType = (CESEnum_BaseType)(int)pTab.GetFldValue<int>("BaseType", i, oldValue: true);
                pFillM.FldName = pTab.GetFldValue<string>("FldName", i, oldValue: true);
            }
            // Entries are keyed by field name, and the field id is passed as the third argument.
            x.SetManner.Add(pFillM.FldName, pFillM, pFillM.FldIdDest);
        }
    }

    //赋值到SUB表 用于保存数据
    protected override void SetBO_()
    {
        // Delegates to the base class.
        base.SetBO_();
    }
    //赋值到SUB表 用于保存数据
    private void _SetBO(cRuleInsDT x)
    {
        // Clears loaded values so rows from an earlier read do not end up in the save.
        ClearValues();

        _SetBO0(x);
        // The detail table always gets exactly one row, at index 0.
        int nRow = 0;
        //ES_RuleInsDT
        BOTable pMyT = SubTable("ES_RuleInsDT");

        pMyT.SetFldValue("RuleId", x.RuleId, x.RuleId_0, nRow);
        // Booleans are written as 1/0 so that _GetBO's "== 1" checks read them back correctly.
        pMyT.SetFldValue("DtIdDest", x.DtIdDest, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("SDts", x.Dts, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("JoinCond", x.JoinCond, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("AttRtfIds", x.AttRtfIds, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("AttForm", x.AttForm ? 1 : 0, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("AttPdf", x.AttPdf ? 1 : 0, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("AttShowRtfIds", x.AttShowRtfIds, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("MsgTarget", x.MsgTarget, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("UpdWhenExists", x.UpdWhenExists ? 1 : 0, nRow, false, null, Enum_FldValueState.normal, true, false, true);
        pMyT.SetFldValue("DistinctFromSelf", x.DistinctFromSelf ? 1 : 0, nRow, false, null, Enum_FldValueState.normal, true, false, true);


        //SetManner
        CESType_URuleFill pFillM = null;
        // Each fill entry becomes the row at the same index in ES_URuleFill. Only RuleId,
        // FldIdDest, Expr, IsUnique and Ord are written.
        for (int i = 0; i < x.SetManner.Count; ++i)
        {
            pFillM = x.SetManner.Item(i);
            BOTable pSubT = SubTable("ES_URuleFill");
            pSubT.SetFldValue("RuleId", x.RuleId, x.RuleId_0, i);
            pSubT.SetFldValue("FldIdDest", pFillM.FldIdDest, i, false, null, Enum_FldValueState.normal, true, false, true);
            pSubT.SetFldValue("Expr", pFillM.Expr, i, false, null, Enum_FldValueState.normal, true, false, true);
            pSubT.SetFldValue("IsUnique", pFillM.IsUnique ? 1 : 0, i, false, null, Enum_FldValueState.normal, true, false, true);
            pSubT.SetFldValue("Ord", (int)pFillM.Ord, i, false, null, Enum_FldValueState.normal, true, false, true);
        }
    }

    /// <summary>
    /// 是否存在相同名称的规则
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool CheckUnique(cRuleInsDT x, ref string msg)
    {
        // The name-uniqueness check is done entirely by the base class.
        return base.CheckUnique(x, ref msg);
    }
    /// <summary>
    /// 添加
    /// </summary>
    /// <param name="x">IN&OUT:如果类型包含按索引查询规则，需要创建约束性索引</param>
    public bool Add(ref cRuleInsDT x, IDBAccessor dba = null)
    {
        bool bRet = false;
        try
        {
            // Joining the caller's accessor lets this save take part in the caller's transaction.
            if (dba != null)
            {
                JoinTrans(dba);
            }
            // Resets the error state so the check below sees only errors raised during this save's
            // preparation.
            x.ErrInfo.Reset();
            //保存前处理
            cRuleBase rule = x;
            PrepareSave_(ref rule);
            x.SysUserFld = GetSysUserFld();
            x.RuleSpec = x.GetSpec_(m_oConnState);
            // Errors from PrepareSave_ and GetSpec_ stop the save before any table values are set
            // or a transaction begins.
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }
            // Table values are filled before the transaction starts, so only the write itself runs
            // inside it.
            _SetBO(x);

            // bRet is shared by BeginTrans, CommitTrans and the EndTrans in finally. Every exit,
            // including the early returns and exceptions, therefore passes through EndTrans.
            BeginTrans(ref bRet);

            if (!this.Add(false, "", true)) return false;
            //日志
            LogAction(35837, GetErrMsg(35838, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool o = CommitTrans(ref bRet);
            //BO后处理
            if (o == true)
            {
                // AfterSave_ runs only when the commit succeeded.
                x.AfterSave_();
            }

            return o;
        }
        catch (Exception e)
        {
            // Exceptions are recorded as a customed error, and the method returns false instead of
            // rethrowing.
            SetErr("Error in RuleInsDetail.Add: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bRet);
        }
    }

    private string GetSysUserFld()
    {
        // Looks up the full name of the username column in ES_v_User1. The quoting characters
        // around the column name come from the connection's DBMS type.
        var strSql = "select FldFullName from ES_v_DataField where TabRealName='ES_v_User1' and FldRealName='{0}username{1}'";
        strSql = string.Format(strSql, SqlHelper.LeftSquareBrackets(m_oDba.DBMSType), SqlHelper.RightSquareBrackets(m_oDba.DBMSType));
        var rs = m_oDba.ExecQuery(strSql);
        if (rs.eof)
        {
            // When no row is found, an empty string is returned as the system user field.
            return "";
        }
        using (rs)
        {
            // Only the first row's FldFullName is returned.
            return rs.get_fieldsText("FldFullName");
        }
    }

    /// <summary>
    /// 读取一个规则详细信息
    /// 注意：肯能成分不是很全，只有RTId RuleName Op DtNameDest对应的RuleSpec。
    /// 如果想获得比较完整的信息，请使用 GetList()
    /// </summary>
    /// <param name="id">规则ID</param>
    /// <param name="getMoreInfo2Export">是否读取附件字段名称</param>
    /// <returns></returns>
    public cRuleInsDT GetOne(string id, bool getMoreInfo2Export = false)
    {
        // Clears both values and filter so that no condition from an earlier query narrows this
        // lookup.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleId", id);

        if (!GetOne())
        {
            // null means no rule with this id was found.
            return null;
        }

        var x = _GetBO();
        // For export, attachment field ids are turned into "Table.Field" names. FromXml_ turns
        // such names back into ids through GetRtfIdsByRtfNames_.
        if (getMoreInfo2Export)
        {
            if (!string.IsNullOrEmpty(x.AttRtfIds) || !string.IsNullOrEmpty(x.AttShowRtfIds))
            {
                // A separate field repository is created on the same connection only when at least
                // one id list is non-empty.
                ESRtFieldRepo ds = new ESRtFieldRepo();
                ds.Connect(m_oDba);
                if (!string.IsNullOrEmpty(x.AttRtfIds))
                {
                    var listattrtf = ds.GetAll_(x.AttRtfIds);
                    foreach (var item in listattrtf)
                    {
                        Pubfunc.f_appItemToList($"{item.DtName}.{item.Name}", ref x.AttNames);
                    }
                }
                if (!string.IsNullOrEmpty(x.AttShowRtfIds))
                {
                    var listattrtf = ds.GetAll_(x.AttShowRtfIds);
                    foreach (var item in listattrtf)
                    {
                        Pubfunc.f_appItemToList($"{item.DtName}.{item.Name}", ref x.AttShowRtfNames);
                    }
                }
            }
        }
        return x;
    }
    /// <summary>
    /// 读取一个规则详细信息
    /// 注意：肯能成分不是很全，只有RTId RuleName Op DtNameDest对应的RuleSpec。
    /// 如果想获得比较完整的信息，请使用 GetList()
    /// </summary>
    /// <param name="name">规则中文名</param>
    /// <param name="rtId">数据类型ID</param>
    /// <returns></returns>
    public cRuleInsDT GetOne(string name, string rtId)
    {
        // Looks up by rule name within one data type and does not fill the export names.
        ClearValuesAndFilter();
        MainTable.SetFilter("RuleName", name);
        MainTable.SetFilter("RtId", rtId);

        if (!GetOne())
        {
            return null;
        }

        return _GetBO();
    }


    public cRuleInsDTs GetList(string ids, bool containDisabled = false)
    {
        try
        {
            ClearValuesAndFilter();
            // Disabled rules are excluded in the query by a "not like" match on Op against the
            // disabled code, unless containDisabled is set.
            MainTable.SetFilterIn("RuleId", ids);
            if (!containDisabled)
            {
                MainTable.SetFilter("Op", ((int)ERuleOp.eop_ruleDisabled).ToString(), "not like");
            }
            if (!GetList())
            {
                return null;
            }
            // Each loaded main-table row becomes one rule object, added without a key.
            cRuleInsDTs cs = new cRuleInsDTs();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                cs.Add(_GetBO(i));
            }
            return cs;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleInsDTRepo.GetList:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// 读取规则详细信息
    /// 注意：每个规则可能信息不全，只有RuleId RTId RuleName Op DtNameDest  RuleSpec。
    /// 如果想获得比较完整的信息，请使用 GetOne()
    /// </summary>
    /// <param name="filter">过滤条件</param>
    /// <returns></returns>
    public cRuleInsDTs GetList(CESType_FilterRule filter)
    {
        // Only values are cleared here; AssignFilter_ sets the filter and reports through first
        // whether any condition was added.
        ClearValues();

        bool first = true;
        AssignFilter_(filter, ref first);

        if (!GetList(first))
        {
            return null;
        }

        cRuleInsDTs cs = new cRuleInsDTs();
        cRuleInsDT x = null;
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            x = _GetBO(i);
            // Here disabled rules are dropped in memory by checking whether the disabled code is
            // one of Op's items. The other GetList overload does this in the query instead.
            if (!filter.ContainDisabled && Pubfunc.f_itemExists(((int)ERuleOp.eop_ruleDisabled).ToString(), x.Op))
            {
                continue;
            }
            // This overload keys the result by RuleId.
            cs.Add(x.RuleId, x);
        }
        return cs;
    }

    #region delete方法

    public bool Delete(string ruleId)
    {
        bool bRet = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("RuleId", ruleId);

            BeginTrans(ref bRet);
            // Both sub-tables were registered with cascade delete on RuleId, so the rule's detail
            // and fill rows are covered.
            if (!this.Delete(true, false, true)) return false;

            //日志
            LogAction(35839, GetErrMsg(35840, ruleId), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);

            return CommitTrans(ref bRet);
        }
        catch (Exception e)
        {
            // Exceptions are recorded as an error, and the finally block still ends the
            // transaction.
            SetErr("Error in cRuleQry.Delete: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bRet);
        }
    }
    #endregion
    #region update方法

    /// <summary>
    /// Follows the same sequence as Add. The replacement names are passed only to GetSpec_, so they
    /// affect the recomputed RuleSpec.
    /// </summary>
    public bool Update(ref cRuleInsDT x, IDBAccessor dba = null, string replaceDtName = "", string replaceFldNames = "")
    {
        bool bRet = false;
        try
        {
            if (dba != null)
            {
                JoinTrans(dba);
            }
            x.ErrInfo.Reset();
            //保存前处理
            cRuleBase rule = x;
            PrepareSave_(ref rule);
            x.SysUserFld = GetSysUserFld();
            x.RuleSpec = x.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
            if (x.ErrInfo.HasError())
            {
                SetErr(x.ErrInfo);
                return false;
            }

            _SetBO(x);

            BeginTrans(ref bRet);

            // On failure, the early return still reaches EndTrans in finally.
            if (!this.Update()) return false;
            //日志
            LogAction(35841, GetErrMsg(35842, x.RuleName), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            bool o = CommitTrans(ref bRet);
            //BO后处理
            if (o == true)
            {
                x.AfterSave_();
            }
            return o;
        }
        catch (Exception e)
        {
            SetErr("Error in cRuleInsDetail.Update: " + e.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(bRet);
        }
    }
    #endregion
    /// <summary>
    /// Recomputes and saves RuleSpec for a comma-separated list of rule ids, limited to rule types
    /// 6, 11, 5 and 15. An empty list returns true without doing anything.
    /// </summary>
    internal bool RefreshSpec_(string ruleIds, string replaceDtName = "", string replaceFldNames = "")
    {
        if (string.IsNullOrEmpty(ruleIds)) return true;
        try
        {
            ClearValuesAndFilter();
            var ids = ruleIds.Split(',');
            // The first id opens an "in" filter and the rest are appended to it; "a,b,c" gives
            // RuleId in (a, b, c).
            MainTable.SetFilter("RuleId", ids[0], "in");
            for (int i = 1; i < ids.Length; i++)
            {
                MainTable.AddValue2Filter("RuleId", ids[i]);
            }
            MainTable.SetFilter("RuleType", 6, "in");
            MainTable.AddValue2Filter("RuleType", 11);
            MainTable.AddValue2Filter("RuleType", 5);
            MainTable.AddValue2Filter("RuleType", 15);
            if (!GetList())
            {
                return false;
            }
            cRuleInsDT x = null;
            // All rules are loaded before any update because Update calls _SetBO, and _SetBO
            // clears the table values. Building objects from MainTable inside the update loop
            // would read cleared rows.
            List<cRuleInsDT> rules = new List<cRuleInsDT>();
            for (int i = 0; i < MainTable.RecordNum; i++)
            {
                x = _GetBO(i);
                rules.Add(x);
            }

            for (int i = 0; i < rules.Count; i++)
            {
                x = rules[i];
                // Stops at the first failed rule. Each Update runs its own BeginTrans/CommitTrans
                // here, so rules saved before the failure are not undone by this method.
                if (!Update(ref x, null, replaceDtName, replaceFldNames))
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            SetErr("Error in cRuleUpd.RefreshSpec_: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
    }

    /// <summary>
    /// Builds a rule from an XML rule node and saves it. With a ruleId, the stored rule is loaded
    /// and then overwritten from the attributes. In that case its stored RtId replaces the rtId
    /// argument.
    /// </summary>
    internal cRuleBase FromXml_(XmlElement ruleNode, string rtId, string ruleId = "")
    {
        cRuleInsDT rule = new cRuleInsDT();
        rule.RtId = rtId;
        if (!string.IsNullOrEmpty(ruleId))
        {
            rule = GetOne(ruleId);
            if (rule == null) return null;
        }
        rule.RuleName = Pubfunc.getNodeAttr(ruleNode, "RuleName");
        rule.RuleType = (Enum_RuleType)Pubfunc.getNodeAttr(ruleNode, "RuleType", 0);
        rule.FilterCond = Pubfunc.getNodeAttr(ruleNode, "FilterCond");
        rule.Op = Pubfunc.getNodeAttr(ruleNode, "Op");
        rule.AppOrder = Pubfunc.getNodeAttr(ruleNode, "AppOrder", 0);
        rule.DbType = (DBMSTypes)Pubfunc.getNodeAttr(ruleNode, "DBType", 0);
        rule.AppHide = Pubfunc.getNodeAttr(ruleNode, "AppHide", 0) != 0;
        rule.AppMenu = Pubfunc.getNodeAttr(ruleNode, "AppMenu", 0) != 0;
        rule.AppVBA = Pubfunc.getNodeAttr(ruleNode, "AppVBA", 0) != 0;
        rule.UseIsNull = Pubfunc.getNodeAttr(ruleNode, "UseIsNull", 0) != 0;
        // DistinctFromSelf defaults to true when the attribute is missing, while the other flags
        // default to false.
        rule.DistinctFromSelf = Pubfunc.getNodeAttr(ruleNode, "DistinctFromSelf", 1) != 0;

        rule.RuleRemark = Pubfunc.getNodeAttr(ruleNode, "RuleRemark");

        rule.ExecCond = Pubfunc.getNodeAttr(ruleNode, "ExecCond");

        rule.DtNameDest = Pubfunc.getNodeAttr(ruleNode, "DtNameDest");
        ESDBTableRepo tr = new ESDBTableRepo();
        tr.Connect(m_oDba);
        ESDBTable tableDest = null;
        // User rules build their destination table in memory; other rules look it up by the
        // DtNameDest name read from the XML.
        if (rule.RuleType == Enum_RuleType.eRuleUser)
        {
            tableDest = rule.MakeRuleUserTable();
        }
        else
        {
            tableDest = tr.GetOne(rule.DtNameDest);
        }
        if (tableDest == null)
        {
            SetErr(tr.ErrInfo);
            return null;
        }
        // DtIdDest comes from the resolved table, not from the XML.
        rule.DtIdDest = tableDest.Id;
        rule.JoinCond = Pubfunc.getNodeAttr(ruleNode, "JoinCond");
        rule.Dts = Pubfunc.getNodeAttr(ruleNode, "DTs");
        rule.AttForm = Pubfunc.getNodeAttr(ruleNode, "AttForm", 0) != 0;
        rule.AttPdf = Pubfunc.getNodeAttr(ruleNode, "AttPdf", 0) != 0;

        rule.AttNames = Pubfunc.getNodeAttr(ruleNode, "AttRtfNames");
        rule.AttShowRtfNames = Pubfunc.getNodeAttr(ruleNode, "AttShowRtfNames");
        rule.MsgTarget = Pubfunc.getNodeAttr(ruleNode, "MsgTarget");
        rule.UpdWhenExists = Pubfunc.getNodeAttr(ruleNode, "UpdWhenExists", 0) != 0;
        ESRtFieldRepo frep = new ESRtFieldRepo();
        frep.Connect(m_oDba);
        //生成 RTFids 字符串
        frep.GetRtfIdsByRtfNames_(rule.RtId, rule.AttNames, ref rule.AttRtfIds);
        frep.GetRtfIdsByRtfNames_(rule.RtId, rule.AttShowRtfNames, ref rule.AttShowRtfIds);
        XmlElement xeManners = (XmlElement)ruleNode.SelectSingleNode("Manners");
        // The Manners child is read against the destination table's fields.
        rule.SetManner.FromXml_(xeManners, tableDest.Fields);

        // The description is rebuilt before saving so it reflects the fill settings just read.
        rule.MakeDesc();

        bool bRet = false;
        // Rules loaded by GetOne come from _GetBO with ExistsInDB set to true, so they are updated
        // rather than added.
        if (rule.ExistsInDB)
        {
            bRet = Update(ref rule);
        }
        else
        {
            bRet = Add(ref rule);
        }
        if (!bRet)
        {
            // A failed save returns null, and the error is left in the repository's error state.
            return null;
        }

        return rule;
    }
}
