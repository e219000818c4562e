/*
 * Loads, saves and deletes notice templates (one row per rule RtId and application AppId, holding
 * a filter expression Expr, its compiled form Spec and notice settings) and keeps the generated
 * ES_Notice rows in step with them. Save compiles the expression through _GetSpec when it is new
 * or changed, then, inside one transaction, writes the template and its ES_Tmp flag, records data
 * references through m_oDataRef and regenerates notices. Delete follows the same transactional
 * pattern. Notice generation runs the SQL built by _NoticeSql against ES_RepCase and then
 * _RefreshNoticeByRepCase, which rebuilds ES_Notice from each case's NoticeState. The internal
 * SetNoticeState_ overloads drive this for a list of rules, for one case, or for every template
 * across target databases. m_oDataRef is joined to the repo's accessor after every connect or
 * join, so its writes share the repo's transaction.
 */
using System;

using CLDBCommon;

public class ESTmpNoticeRepo : BOSet
{
    // within transaction
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        // After the base connect, m_oDataRef is attached to the accessor just opened; without
        // this, the data-reference rows written in Save would not share the template's
        // transaction.
        base.Connect(st, otherDB, localDbKey);
        m_oDataRef.JoinTrans(this.m_oDba);
    }

    // within transaction
    public new void Connect(IDBAccessor dba)
    {
        base.Connect(dba);

        m_oDataRef.JoinTrans(this.m_oDba);
    }

    // 在本地库中建立 BOSet
    public void ConnectLocal(string key = "", string fileName = "")
    {
        base.ConnectLocal(key, fileName);

        m_oDataRef.JoinTrans(this.m_oDba);
    }

    // 加入已有的事务处理, within main transaction
    public void JoinTrans(IDBAccessor dba)
    {
        // The base join replaces m_oDba, and m_oDataRef is then pointed at that same accessor.
        base.JoinTrans(dba);

        m_oDataRef.JoinTrans(this.m_oDba);
    }

    // 加入已有的事务处理, within main transaction
    public void JoinTrans(BaseDBOperator x)
    {
        // Here m_oDataRef joins the operator passed in rather than this.m_oDba.
        base.JoinTrans(x);

        m_oDataRef.JoinTrans(x);
    }

    // 以下成员变量及函数应是本类专有的
    private ESDataRef m_oDataRef = new ESDataRef();

    public ESTmpNoticeRepo()
    {
        // The table layout must be registered before any filter, value or query call touches
        // MainTable or the sub tables.
        Init_();
    }

    // 载入表结构
    protected override void Init_()
    {
        // The main table lives in the ESSystem database, which is why the hand-written SQL below
        // addresses ESSystem..ES_TmpNotice and ESSystem..ES_Notice.
        SetMainTable("ES_TmpNotice", "ES_v_TmpNotice", "", "", "", "ESSystem");
        // RtId and AppId are the only main fields passed true in the sixth argument, matching the
        // RtId plus AppId pair that GetOne, CheckUnique and every filter here use to identify a
        // template.
        AddFldInMain("RtId", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("AppId", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("Expr", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 1500, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("Spec", ESDataTypes.String, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 2000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("ExpHasDate", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("HasEndTime", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("ValidDays", ESDataTypes.Integer, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false, false, false);
        AddFldInMain("Db", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, true, "", "", 0, false, true, "", false, false, false);

        // Generated notices; Delete removes rows of this table directly, and
        // _RefreshNoticeByRepCase rebuilds them by SQL.
        AddSubTable("ES_Notice", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "ESSystem");
        AddFldInSub("ES_Notice", "Id", ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Notice", "AppId", ESDataTypes.Integer, "", "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Notice", "RcId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Notice", "RtId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Notice", "Title", ESDataTypes.String, "", "", 200, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Notice", "Content", ESDataTypes.String, "", "", 2000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Notice", "NoticeType", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Notice", "ValidDays", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Notice", "CreTime", ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        // Notices are linked to the template by the pair AppId, RtId.
        AddFk("ES_Notice", "AppId,RtId", "AppId,RtId", Enum_DelAction.none, Enum_DelAction.none);

        // Cases whose NoticeState and SetNStateInServer columns drive which notices exist; only
        // updated by filter in this class.
        AddSubTable("ES_RepCase", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "");
        AddFldInSub("ES_RepCase", "RcId", ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_RepCase", "RtId", ESDataTypes.String, "", "", 20, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_RepCase", "NoticeState", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_RepCase", "SetNStateInServer", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        // Per-rule row whose HasNoticeExp flag says whether a notice expression exists and whose
        // RtName supplies the display name in _GetBO.
        AddSubTable("ES_Tmp", "", "", "", true, Enum_SaveAction.none, Enum_RelaType.One2Many, "");
        AddFldInSub("ES_Tmp", "RtId", ESDataTypes.String, "", "", 20, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Tmp", "HasNoticeExp", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Tmp", "RtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_Tmp", "UpdTime", ESDataTypes.Date, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFk("ES_Tmp", "RtId", "RtId", Enum_DelAction.none, Enum_DelAction.none);

        AddSubTable("ES_v_TmpNotice", "", "", "", false, Enum_SaveAction.none, Enum_RelaType.One2Many, "");
        AddFldInSub("ES_v_TmpNotice", "AppId", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_TmpNotice", "RtId", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_TmpNotice", "Expr", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_TmpNotice", "Spec", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_TmpNotice", "ExpHasDate", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_TmpNotice", "HasEndTime", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_TmpNotice", "ValIdDays", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_TmpNotice", "RtName", ESDataTypes.String, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_v_TmpNotice", "ObjId", ESDataTypes.Integer, "", "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
    }

    // 取得单个BO _GetBO_(索引)
    private ESTmpNotice _GetBO(int index = 0)
    {
        ESTmpNotice x = new ESTmpNotice();
        // With no loaded row an empty notice is returned, with ExistsInDB left as constructed, so
        // Save will treat it per its own default.
        if (MainTable.RecordNum == 0)
        {
            return x;
        }
        x.ExistsInDB = true;

        x.RtId = MainTable.GetFldValue<string>("RtId", index);
        x.AppId = MainTable.GetFldValue<int>("AppId", index);
        x.Expr = MainTable.GetFldValue<string>("Expr", index);
        // Expr_0 keeps the loaded expression so Save can tell whether Expr changed and the Spec
        // must be recompiled.
        x.Expr_0 = x.Expr;
        x.Spec = MainTable.GetFldValue<string>("Spec", index);
        // Stored flags are integers: any non-zero value reads as true, matching the 1 or 0 written
        // by _SetBO.
        x.ExpHasSysDate = MainTable.GetFldValue<int>("ExpHasDate", index) != 0;
        x.HasEndTime = MainTable.GetFldValue<int>("HasEndTime", index) != 0;
        x.ValidDays = MainTable.GetFldValue<int>("ValidDays", index);
        x.Db = MainTable.GetFldValue<string>("Db", index);

        BOTable bt = SubTable("ES_Tmp");
        // Linear search of the loaded ES_Tmp rows; the first matching RtId wins and RtName stays
        // unset when none matches.
        for (int i = 0; i < bt.RecordNum; i++)
        {
            if (bt.GetFldValue<string>("RtId", i) == x.RtId)
            {
                x.RtName = bt.GetFldValue<string>("RtName", i);
                break;
            }
        }

        return x;
    }

    // 设定单个BO
    private void _SetBO(ESTmpNotice x)
    {
        // Clearing first leaves row 0 as the only row, so Add2DB and Update2DB in Save act on this
        // one template.
        ClearValues();
        
        int row = 0;
        // Db is not written here, so Save leaves that column to whatever the table layer supplies.
        MainTable.SetFldValue("RtId", x.RtId, x.RtId, row);
        MainTable.SetFldValue("AppId", x.AppId, x.AppId, row);
        MainTable.SetFldValue("Expr", x.Expr, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("Spec", x.Spec, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("ExpHasDate", x.ExpHasSysDate ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("HasEndTime", x.HasEndTime ? 1 : 0, row, false, null, Enum_FldValueState.normal, true, false, true);
        MainTable.SetFldValue("ValidDays", x.ValidDays, row, false, null, Enum_FldValueState.normal, true, false, true);

        BOTable bt = SubTable("ES_Tmp");
        bt.SetFldValue("RtId", x.RtId, x.RtId, row);
        // Saving a template always marks its ES_Tmp row as having a notice expression; Delete sets
        // it back to 0.
        bt.SetFldValue("HasNoticeExp", 1, row, false, null, Enum_FldValueState.normal, true, false, true);
    }

    public ESTmpNotice GetOne(string rtId)
    {
        // Old values and filters are dropped so the lookup uses only RtId and the logged-in
        // application.
        ClearValuesAndFilter();

        MainTable.SetFilter("RtId", rtId);
        MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
        // On failure the error stays in the repo's error info for the caller to read.
        if (!GetOne())
        {
            // error
            return null;
        }

        return _GetBO();
    }

    /// <summary>
    /// rtIds is a comma-separated list, used with SetFilterIn on every table touched.
    /// </summary>
    public bool Delete(string rtIds)
    {
        bool bStarted = false;
        try
        {
            ClearValuesAndFilter();
            MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
            MainTable.SetFilterIn("RtId", rtIds);

            // Everything after this point runs in one transaction; EndTrans in finally runs on
            // every exit, including the early false return and exceptions.
            BeginTrans(ref bStarted);

            if (!Delete())
            {
                // error
                return false;
            }


            // 删除子表ES_Notice数据
            BOTable bt = SubTable("ES_Notice");
            bt.SetFilter("AppId", m_oConnState.loginInfo.appId);
            bt.SetFilterIn("RtId", rtIds);
            // Only time-related notices of these rules are deleted directly; the others are
            // handled through the case states reset in _GenNoticeAfterDelete.
            bt.SetFilter("NoticeType", (int)Enum_NoticeType.TimeRelated);

            if (!bt.Delete())
            {
                ThrowError(bt.ErrInfo);
            }

            BOTable bt2 = SubTable("ES_Tmp");
            bt2.ClearValuesAndFilter();
            bt2.SetFilterIn("RtId", rtIds);
            // The value is set on row 0 and applied by UpdateByFilter to every ES_Tmp row matching
            // the filter, touching only HasNoticeExp.
            bt2.SetFldValue("HasNoticeExp", 0, 0, false, null, Enum_FldValueState.normal, true, false, true);
            if (!bt2.UpdateByFilter("HasNoticeExp"))
            {
                ThrowError(bt2.ErrInfo);
            }

            // Runs inside the open transaction, so the case reset and notice refresh commit or
            // fail together with the deletes.
            _GenNoticeAfterDelete(rtIds);

            bool bRet = CommitTrans(ref bStarted);
            if (bRet)
            {
                LogAction(41507, GetErrMsg(41507));
            }

            return bRet;
        }
        catch (Exception ex)
        {
            SetErr(41506, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bStarted);
        }
    }
    

    public bool Save(ref ESTmpNotice x)
    {
        // ExistsInDB decides between insert and update; a new template is always bound to the
        // logged-in application.
        bool bIsAdd = !x.ExistsInDB;
        if (bIsAdd)
        {
            x.AppId = m_oConnState.loginInfo.appId;
        }

        bool bStarted = false;
        try
        {
            // relation for data reference
            ESType_RuleRelation relation = new ESType_RuleRelation();

            // Spec is recompiled only for a new template or when Expr differs from the value
            // loaded into Expr_0; otherwise the stored Spec, time flag and data references are
            // kept.
            bool bNeedSpec = bIsAdd || x.Expr != x.Expr_0;
            if (bNeedSpec)
            {
                // This runs before the transaction starts; a compile error throws and is reported
                // through the catch with bStarted still false.
                _GetSpec(ref x, ref relation);
            }

            _SetBO(x);

            BeginTrans(ref bStarted);
            if (bIsAdd)
            {
                if (!MainTable.Add2DB())
                {
                    ThrowError(MainTable.ErrInfo);
                }
            }
            else
            {
                if (!MainTable.Update2DB())
                {
                    ThrowError(MainTable.ErrInfo);
                }
            }

            BOTable bt = SubTable("ES_Tmp");
            // Only the HasNoticeExp column of the ES_Tmp row prepared by _SetBO is written.
            if (!bt.Update2DB(-1, "", "HasNoticeExp"))
            {
                ThrowError(bt.ErrInfo);
            }

            // Records which types, fields and tables the condition uses. The references are kept
            // as they are when Spec was not recompiled.
            if (bNeedSpec && !m_oDataRef.SetDataRef(Enum_DataRef_RefType.eRefInNoticeExp, x.RtId, relation.RelaRtts, relation.RelaRtfs, relation.RelaDataTables, relation.RelaDataFields))
            {
                ThrowError(m_oDataRef.ErrInfo);
            }

            // Notices are regenerated only when the Spec changed, since the generated set depends
            // only on Spec, the rule and the case states.
            if (bNeedSpec)
            {
                _GenNoticeAfterSave(x);
            }

            bool bRet = CommitTrans(ref bStarted);
            if (bRet)
            {
                // AfterSave_ runs only after a successful commit, so a rolled-back save leaves x
                // marked as it was.
                x.AfterSave_();

                LogAction(bIsAdd ? 41503 : 41505);
            }

            return bRet;
        }
        catch (Exception ex)
        {
            SetErr(bIsAdd ? 41502 : 41504, ex.Message);
            return false;
        }
        finally
        {
            EndTrans(bStarted);
        }
    }

    // common class call this for spec
    // 调用非该类提供的方法得到Spec 
    private string _GetSpec(string rtId, ref string expr, ref bool expHasDate, ref ESType_RuleRelation rela, string replaceDtName = "", string replaceFldNames = "")
    {
        // The expression is compiled as a notice WHERE condition for the given rule, without
        // IsNull handling.
        cRuleChgFormState owner = new cRuleChgFormState();
        owner.Usage = Enum_esExpUseFor.esNoticeWhere;
        owner.RtId = rtId;
        owner.FilterCond = expr;
        owner.UseIsNull = false;

        string spec = owner.GetSpec_(m_oConnState, replaceDtName, replaceFldNames);
        // An empty spec is treated as a compile failure and thrown with the compiler's error info.
        if (string.IsNullOrEmpty(spec))
        {
            ThrowError(owner.ErrInfo);
        }

        // When a table or field rename is passed, the compiler rewrites the expression too, and
        // the rewritten text is handed back through expr so the stored Expr stays consistent with
        // the new Spec.
        if (!string.IsNullOrEmpty(replaceDtName) || !string.IsNullOrEmpty(replaceFldNames))
        {
            expr = owner.FilterCond;
        }
        // expHasDate and rela are always overwritten, so callers receive the time flag and the
        // referenced objects of this compile.
        expHasDate = owner.TimeRelated;
        rela = owner.Rela;

        return spec;
    }

    private void _GetSpec(ref ESTmpNotice x, ref ESType_RuleRelation rela, string replaceDtName = "", string replaceFldNames = "")
    {
        // x.Expr and x.ExpHasSysDate are passed by reference, so a rename rewrite and the time
        // flag land directly on the notice object.
        string spec = _GetSpec(x.RtId, ref x.Expr, ref x.ExpHasSysDate, ref rela, replaceDtName, replaceFldNames);

        x.Spec = spec;
    }

    /// <summary>
    /// Recompiles the stored expressions of the listed rules after a table or field rename, inside
    /// whatever transaction the caller has open.
    /// </summary>
    internal void RefreshSpec_(string rtIds, string replaceDtName, string replaceFldName)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("AppId", m_oConnState.loginInfo.appId);
        MainTable.SetFilterIn("RtId", rtIds);
        if (!MainTable.GetList(false))
        {
            ThrowError(MainTable.ErrInfo);
        }

        string rtId = "";
        string expr = "";
        string spec = "";
        bool expHasDate = false;
        ESType_RuleRelation relation = new ESType_RuleRelation();
        // Each row is recompiled with the rename applied and its Expr and Spec are written back
        // into the same loaded row.
        for(int row=0; row< MainTable.RecordNum; ++row)
        {
            rtId = MainTable.GetFldValue<string>("RtId", row);
            expr = MainTable.GetFldValue<string>("Expr", row);
            spec = MainTable.GetFldValue<string>("Spec", row);

            spec = _GetSpec(rtId, ref expr, ref expHasDate, ref relation, replaceDtName, replaceFldName);
            MainTable.SetFldValue("Expr", expr, row, false, null, Enum_FldValueState.normal, true, false, true);
            MainTable.SetFldValue("Spec", spec, row, false, null, Enum_FldValueState.normal, true, false, true);
        }

        // A single update writes only the Expr and Spec columns of all loaded rows; a failure is
        // thrown to the caller.
        if (!MainTable.Update2DB(-1, "", "Expr,Spec"))
        {
            ThrowError(MainTable.ErrInfo);
        }
    }

    private void _GenNoticeAfterSave(ESTmpNotice x)
    {
        // x.ExistsInDB still holds its state from before the save, because AfterSave_ runs only
        // after commit, so case states are reset only when an existing template changed.
        if (x.ExistsInDB)
        {
            _ClearRcStateAuto(x.RtId);
        }

        // idIsRt true restricts the compiled SQL to this rule's cases; scenario 0 appends no extra
        // state condition.
        string sql = _NoticeSql(x.Spec, x.RtId, true);
        cESParams oParams = new cESParams();
        m_oDba.ExecSql(ref sql, oParams);

        if (x.ExpHasSysDate)
        {
            _MarkNoticeTimeRelated(x.RtId, true);
        }

        // An empty rtId makes the refresh cover every rule of the application.
        _RefreshNoticeByRepCase(x.AppId, "");
    }

    /// <summary>
    /// Regenerates the notice state of one case after the case itself was saved.
    /// </summary>
    private void _GenNoticeAfterCaseSave(string rcId, string spec,bool timeRelated, int appId = 0)
    {
        BOTable bt = SubTable("ES_RepCase");
        bt.ClearValuesAndFilter();
        // Only a case currently in the Created state is reset to NotCreated and NotSet before the
        // condition is re-evaluated.
        bt.SetFilter("NoticeState", (int)Enum_RepCaseNoticeState.Created);
        bt.SetFilter("RcId", rcId);
        bt.SetFldValue("NoticeState", (int)Enum_RepCaseNoticeState.NotCreated, 0, false, null, Enum_FldValueState.normal, true, false, true);
        bt.SetFldValue("SetNStateInServer", (int)Enum_RepCaseNoticeSetState.NotSet, 0, false, null, Enum_FldValueState.normal, true, false, true);
        if (!bt.UpdateByFilter("NoticeState,SetNStateInServer"))
        {
            ThrowError("Error in ESTmpNotice._GenNoticeAfterCaseSave: " + bt.ErrDescription);
        }

        // The _Lower scenario limits the SQL to cases whose NoticeState is neither 2 nor 4.
        string sql = _NoticeSql(spec, rcId, false, (int)Enum_timeRelaStacks._Lower);
        cESParams oParams = new cESParams();
        m_oDba.ExecSql(ref sql, oParams);

        if (timeRelated)
        {
            _MarkNoticeTimeRelated(rcId, false);
        }

        _RefreshNoticeByRepCase(appId, "");
    }

    /// <summary>
    /// ids is a single id or a comma-separated list, matched against RtId or RcId.
    /// </summary>
    private void _MarkNoticeTimeRelated(string ids, bool idIsRtId = false)
    {
        BOTable bt = SubTable("ES_RepCase");
        bt.ClearValuesAndFilter();

        string field = idIsRtId ? "RtId" : "RcId";
        // A single id uses an equality filter and a comma list an IN filter.
        if (ids.IndexOf(',') < 0)
        {
            bt.SetFilter(field, ids);
        }
        else
        {
            bt.SetFilterIn(field, ids);
        }
        // Only cases still NotCreated and NotSet are flagged AutoOnServer, leaving cases in any
        // other state untouched.
        bt.SetFilter("NoticeState", (int)Enum_RepCaseNoticeState.NotCreated);
        bt.SetFilter("SetNStateInServer", (int)Enum_RepCaseNoticeSetState.NotSet);
        bt.SetFldValue("SetNStateInServer", (int)Enum_RepCaseNoticeSetState.AutoOnServer, 0, false, null, Enum_FldValueState.normal, true, false, true);
        if (!bt.UpdateByFilter("SetNStateInServer"))
        {
            ThrowError(bt.ErrInfo);
        }
    }

    private void _GenNoticeURule(ESTmpNotice x)
    {
        // With before true, only NoticeState of the rule's UseRule cases is reset; their
        // SetNStateInServer flag stays set while the SQL below runs, because the Regular scenario
        // selects by SetNStateInServer.
        _ClearRcStateURule(x.RtId);
        // 在租户库上，已生成这些ES_RepCase
        string sql = _NoticeSql(x.Spec, x.RtId, true, (int)Enum_timeRelaStacks.Regular);
        cESParams oParams = new cESParams();
        m_oDba.ExecSql(ref sql, oParams);

        // After the SQL, the UseRule flag is cleared to NotSet on the same rows, touching only
        // that column.
        _ClearRcStateURule(x.RtId, false);

        if (x.ExpHasSysDate)
        {
            _MarkNoticeTimeRelated(x.RtId, true);
        }

        // The refresh is limited to this rule's notices.
        _RefreshNoticeByRepCase(x.AppId, x.RtId);
    }

    private void _GenNoticeOnServer(ESTmpNotice x)
    {
        // The Upper scenario appends NoticeState=0 and SetNStateInServer=1, so only cases in that
        // pair of states are evaluated.
        string sql = _NoticeSql(x.Spec, x.RtId, true, (int)Enum_timeRelaStacks.Upper);
        cESParams oParams = new cESParams();
        m_oDba.ExecSql(ref sql, oParams);

        _RefreshNoticeByRepCase(x.AppId, x.RtId);
    }

    /// <summary>
    /// RcId在RepCase表，RtId在ES_Notice表
    /// </summary>
    private string _NoticeSql(string spec, string ids, bool idIsRt = false, int scenario = 0)
    {
        // The rule agent joins this repo's accessor so the final SQL is built within the current
        // transaction.
        cRuleAgent owner = new cRuleAgent();
        owner.JoinTrans(m_oDba);

        string sql = owner.getFinalSql_(spec);

        // Single quotes are doubled before the ids are embedded as SQL literals.
        ids = ids.Replace("'", "''");
        bool bOneId = ids.IndexOf(',') < 0;
        if (!bOneId)
        {
            // A list is quoted per item, e.g. ids "R1,R2" becomes "'R1','R2'"; a single id is
            // quoted later in the replacement.
            ids = "'" + ids.Replace(",", "','") + "'";
        }
        if (idIsRt)
        {
            // The compiled SQL's ".RcId=@rcId" placeholder is swapped for a literal condition,
            // e.g. idIsRt with "R1,R2" gives ".RtId in ('R1','R2')", and a single "R1" gives
            // ".RtId='R1'".
            if (bOneId)
            {
                sql = sql.Replace(".RcId=@rcId", ".RtId='" + ids + "'");
            }
            else
            {
                sql = sql.Replace(".RcId=@rcId", ".RtId in (" + ids + ")");
            }
        }
        else
        {
            if (bOneId)
            {
                sql = sql.Replace(".RcId=@rcId", ".RcId='" + ids + "'");
            }
            else
            {
                sql = sql.Replace(".RcId=@rcId", ".RcId in (" + ids + ")");
            }
        }

        switch (scenario)
        {
            case (int)Enum_timeRelaStacks.Upper:
                // Each scenario appends a state condition with {0} as the case alias, and
                // string.Format then fills every {0} in the whole SQL with t_sysVar_Case.
                sql += " and {0}.NoticeState=0 and {0}.SetNStateInServer=1";
                sql = string.Format(sql, "t_sysVar_Case");
                break;
            case (int)Enum_timeRelaStacks._Lower:
                // 不恒成立
                sql += " and {0}.NoticeState<>2 and {0}.NoticeState<>4";
                sql = string.Format(sql, "t_sysVar_Case");
                break;
            case (int)Enum_timeRelaStacks.Regular:
                // 由退回规则调用实现
                sql += " and {0}.SetNStateInServer=2";
                sql = string.Format(sql, "t_sysVar_Case");
                break;
            // With scenario 0 no condition is appended and string.Format is not applied.
            default:
                break;
        }
        return sql;
    }

    private string _InterpretIds(string ids, ref bool bOneId, bool idIsRt = false)
    {
        bOneId = ids.IndexOf(',') < 0;
        string sIds = ids;
        if (!bOneId)
        {
            sIds = "'" + sIds.Replace(",", "','") + "'";
        }

        return "";
    }

    // 执行时事务已启动
    private void _GenNoticeAfterDelete(string rtIds)
    {
        // Resets the cases of the deleted rules so that the refresh below removes their notices.
        _ClearRcStateAuto(rtIds);
        // The refresh uses the logged-in application and covers all of its rules.
        _RefreshNoticeByRepCase(m_oConnState.loginInfo.appId);
    }

    // 事务已启动
    private void _GetNoticeSAfterURule(string rtIds)
    {
        _ClearRcStateURule(rtIds);
    }

    private void _ClearRcStateAuto(string rtIds)
    {
        BOTable bt = SubTable("ES_RepCase");
        bt.ClearFilter();
        bt.SetFilterIn("RtId", rtIds);
        // Cases with NoticeState 2 are left as they are; all others for these rules go back to
        // NotCreated and NotSet.
        bt.SetFilter("NoticeState", 2, "<>");
        bt.SetFldValue("NoticeState", (int)Enum_RepCaseNoticeState.NotCreated, 0, false, null, Enum_FldValueState.normal, true, false, true);
        bt.SetFldValue("SetNStateInServer", (int)Enum_RepCaseNoticeSetState.NotSet, 0, false, null, Enum_FldValueState.normal, true, false, true);
        bt.UpdateByFilter("NoticeState,SetNStateInServer");
    }

    private void _ClearRcStateURule(string rtIds, bool before = true)
    {
        BOTable bt = SubTable("ES_RepCase");
        bt.ClearFilter();
        bt.SetFilterIn("RtId", rtIds);
        bt.SetFilter("SetNStateInServer", (int)Enum_RepCaseNoticeSetState.UseRule);
        bt.SetFldValue("NoticeState", (int)Enum_RepCaseNoticeState.NotCreated, 0, false, null, Enum_FldValueState.normal, true, false, true);
        bt.SetFldValue("SetNStateInServer", (int)Enum_RepCaseNoticeSetState.NotSet, 0, false, null, Enum_FldValueState.normal, true, false, true);
        if (before)
        {
            // 事先将部分设置还原为非时间相关
            bt.UpdateByFilter("NoticeState");
        }
        else
        {
            bt.UpdateByFilter("SetNStateInServer");
        }
    }

    /// <summary>
    /// Rebuilds ES_Notice from ES_RepCase for one application, or for one rule when rtId is given:
    /// first deletes notices whose case has NoticeState 0, then inserts a notice for each Created
    /// case that has none yet.
    /// </summary>
    private void _RefreshNoticeByRepCase(int appId, string rtId = "")
    {
        cESParams oParams = new cESParams();
        string sql = "";
        if (string.IsNullOrEmpty(rtId))
        {
            // For SQL Server, the delete names the alias n, as in "delete n from ..."; for other
            // DBMS types the slot is left empty.
            sql = "delete {1} from ESSystem..ES_Notice n  where exists (select 1 from ES_RepCase rc where n.AppId={0} and rc.NoticeState=0 and n.RcId=rc.RcId)";
            // oracle
            sql = string.Format(sql, appId, (m_oDba.DBMSType == DBMSTypes.SQLSERVER ? "n" : ""));
        }
        else
        {
            sql = "delete {2} from ESSystem..ES_Notice n  where exists (select 1 from ES_RepCase rc where n.AppId={0} and n.RtId='{1}' and rc.NoticeState=0 and n.RcId=rc.RcId)";
            // oracle
            sql = string.Format(sql, appId, rtId.Replace("'", "''"), (m_oDba.DBMSType == DBMSTypes.SQLSERVER ? "n" : ""));
        }
        // Other DBMS types address the system table as ESSystem.ES_Notice instead of SQL Server's
        // database..table form.
        if (m_oDba.DBMSType != DBMSTypes.SQLSERVER)
        {
            sql = sql.Replace("ESSystem..", "ESSystem.");
        }
        m_oDba.ExecSql(ref sql, oParams);

        // Each new notice takes RcId as its Id, RcDesc as title and content, the template's
        // ValidDays, the database's current time and type TimeRelated; the not-exists check keeps
        // a case from getting a second notice for the same application.
        sql = "insert into ESSystem..ES_Notice (Id,Title,Content,NoticeType,RcId,RtId,ValidDays,CreTime,AppId) select RcId,RcDesc,RcDesc,{0},RcId,rc.RtId,x.ValidDays,{1},{2} from ES_RepCase rc, ESSystem..ES_TmpNotice x where x.AppId={2} and x.RtId=rc.RtId and rc.NoticeState={3} and not exists(select 1 from ESSystem..ES_Notice where RcId=rc.RcId and AppId={2})";
        sql = string.Format(sql, (int)Enum_NoticeType.TimeRelated, SqlHelper.dbFuncSpec(CESEnum_dbFunc.dbfSysDateTime, m_oDba.DBMSType), appId, (int)Enum_RepCaseNoticeState.Created);
        if (m_oDba.DBMSType != DBMSTypes.SQLSERVER)
        {
            sql = sql.Replace("ESSystem..", "ESSystem.");
        }
        m_oDba.ExecSql(ref sql, oParams);
    }

    public bool CheckUnique(string rtId)
    {
        // Only values are cleared, and RtId plus AppId of the logged-in application are the pair
        // checked for uniqueness.
        ClearValues();
        MainTable.SetFldValue("RtId", rtId);
        MainTable.SetFldValue("AppId", m_oConnState.loginInfo.appId);

        bool bRet = MainTable.CheckUnique();
        if (!bRet)
        {
            SetErr(MainTable.ErrInfo);
        }

        return bRet;
    }

    // 在目标库上执行
    internal void SetNoticeState_(string rtIds)
    {
        // An empty list returns at once without touching the database.
        if (string.IsNullOrEmpty(rtIds))
        {
            return;
        }

        // 可直接使用ESSystem的队数据的
        ESTmpNotices x = _GetAll(rtIds);
        if (x == null)
        {
            ThrowError(ErrInfo);
        }

        if (x.Count == 0)
        {
            return;
        }

        // Each template is regenerated through the UseRule path, in the caller's transaction; any
        // failure throws to the caller.
        foreach (ESTmpNotice y in x)
        {
            // 会生成ES_Notice，所以需要ES_Message
            _GenNoticeURule(y);
        }
    }

    internal bool SetNoticeState_()
    {
        try
        {
            // Loads every template with no RtId, AppId or Db filter.
            ESTmpNotices x = _GetAll();
            if (x == null)
            {
                return false;
            }

            if (x.Count == 0)
            {
                return true;
            }

            string curDb = "";
            CESTypeConnState connState = st;
            foreach (ESTmpNotice y in x)
            {
                // The loop commits and reconnects whenever Db changes, e.g. Db values A, A, B give
                // one transaction on A for two rules and one on B; rows for the same database
                // should arrive together, otherwise a database is visited more than once.
                if (y.Db != curDb)
                {
                    if (curDb != "")
                    {
                        m_oDba.CommitTrans();
                    }

                    curDb = y.Db;
                    connState.db = y.Db;
                    // This Connect overload also re-joins m_oDataRef to the new accessor.
                    Connect(connState);
                    m_oDba.BeginTrans();
                }

                _GenNoticeOnServer(y);
            }

            m_oDba.CommitTrans();

            return true;
        }
        catch (Exception ex)
        {
            // Databases already committed before the failure stay committed; only the open
            // transaction is rolled back.
            SetErr(ex);
            if (m_oDba.inTrans)
            {
                m_oDba.RollbackTrans();
            }
        }

        return false;
    }

    internal void SetNoticeState_(string rtId, string rcId)
    {
        ESTmpNotice x = GetOne(rtId);
        if (x == null)
        {
            ThrowError(this.ErrInfo);
        }

        // A template without a compiled Spec produces no notices for the case.
        if (string.IsNullOrEmpty(x.Spec))
        {
            return;
        }

        _GenNoticeAfterCaseSave(rcId, x.Spec, x.ExpHasSysDate, m_oConnState.loginInfo.appId);
    }

    private ESTmpNotices _GetAll(string rtIds = "")
    {
        ClearValuesAndFilter();
        // With no rtIds, every template is loaded and "Db" is passed to GetList; with rtIds, the
        // rows are limited to the current database.
        bool bAll = string.IsNullOrEmpty(rtIds);
        if (!bAll)
        {
            MainTable.SetFilterIn("RtId", rtIds);
            MainTable.SetFilter("Db", m_oConnState.db);
        }
        // null signals a load failure, with the error left in the repo's error info; an empty list
        // means no match.
        if (!GetList(true, false, bAll ? "Db" : "", bAll))
        {
            return null;
        }

        ESTmpNotices x = new ESTmpNotices();
        ESTmpNotice y = null;
        for (int row = 0; row < MainTable.RecordNum; ++row)
        {
            // Each item is built from its own row and marked ExistsInDB.
            y = _GetBO(row);
            x.Add(y);
        }

        return x;
    }
    

    //20161125
    public ESTmpNotices GetAllForDesigner(int userId)
    {
        cESParams myParams = new cESParams();
        string sql = "";

        // Query values are bound as parameters, not spliced into the text.
        sql = "select * from ES_v_TmpNotice where appId=?";
        DBHelper.SetCol(ref myParams, "appId", m_oConnState.loginInfo.appId, ESDataTypes.Integer, false);

        // userId 0 returns all templates of the application; any other value keeps only those
        // whose objId the user has in ES_DesignAcl.
        if (userId != 0)
        {
            sql += " and objId in (select objId from ES_DesignAcl where userId=?)";
            DBHelper.SetCol(ref myParams, "userId", userId, ESDataTypes.Integer, false);
        }

        IESRecordset rs = null;
        try
        {
            rs = m_oDba.ExecQuery(sql, myParams);
            ESTmpNotices tmpNotices = new ESTmpNotices();
            ESTmpNotice tmpNotice = null;
            while (!rs.eof)
            {
                // Unlike _GetBO, neither ExistsInDB nor Expr_0 is set on these objects.
                tmpNotice = new ESTmpNotice();

                tmpNotice.RtId = rs.get_fieldsText("rtId");
                tmpNotice.RtName = rs.get_fieldsText("rtName");
                tmpNotice.AppId = rs.get_fieldsInt("appId");

                tmpNotice.Expr = rs.get_fieldsText("expr");
                tmpNotice.Spec = rs.get_fieldsText("spec");
                tmpNotice.ExpHasSysDate = rs.get_fieldsInt("expHasDate") != 0;
                tmpNotice.HasEndTime = rs.get_fieldsInt("hasEndTime") != 0;
                tmpNotice.ValidDays = rs.get_fieldsInt("validDays");

                // Items are added keyed by RtId.
                tmpNotices.Add(tmpNotice.RtId, tmpNotice);

                rs.MoveNext();
            }

            return tmpNotices;
        }
        catch (Exception ex)
        {
            SetErr(41508, ex.Message);
            return null;
        }
        finally
        {
            // The using block disposes rs on every exit; if ExecQuery threw, rs is still null and
            // Dispose is skipped.
            using (rs)
            { }
        }
    }



}
