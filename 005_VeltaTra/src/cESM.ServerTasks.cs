/*
 * Server-side scheduled jobs and data helpers on cESM. The central path is
 * CommitDataWriterWorkItems: GetWisCommitByURule_ fetches the pending auto-commit work items and
 * groups them by template id. Each item is packed as eight fields joined by "@|#$", and items are
 * joined by "##@@". The commit loop unpacks each item, builds its local data, optionally runs
 * before-save queries, then saves and commits it in its own transaction, remembering failed items
 * so later passes skip them. AutoCommit, MakeReminderMails, SetLocks, RevokeAgent and
 * QryRefreshSch each walk every application, repoint a connection state at that application's
 * database and appId, and gather per-application errors into one message instead of stopping. The
 * remaining methods check in records, end sessions, call stored procedures and functions, and
 * build parameterised lookups of linked records.
 */
using System;
using CLDBCommon;
using System.Xml;
using System.Collections.Generic;
using static DBHelper;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;


public partial class cESM
{
    //重点：除非是UI数据采集，不要调用本函数，因为本函数中，系统会处理自动提交退出时，本数据工作单又被另外的人开启，则又锁住的情况，设计时处理工作单的顺序问题

    /// <summary>
    ///     根据指定的工作单提交设置内容，提交相关连接关系的数据工作单
    /// </summary>
    /// <param name="commitWiIds">out:本次提交的数据工作单，包含新生成的</param>
    /// <returns>是否成功</returns>
    /// <remarks>每次提交数据工作单后，都应该检查，是否有数据工作单是在提交发生出错时锁定的，如果提交生成了数据都一并提交。</remarks>
    public bool CommitDataWriterWorkItems(ref string commitWiIds, bool autoCommitOnServer = false, bool sendMsg = false, DBAgent dbAgent = null)
    {
        // The fetch returns a dictionary keyed by template id (rtId), whose value is that
        // template's "##@@"-joined list of encoded items; autoCommitOnServer selects which set the
        // repository returns.
        ClearErr();
        var wfIAutoCommits = this.GetWisCommitByURule_(m_oOpUser.UserId, autoCommitOnServer); //注意是没有锁的，因为要分批提交出错的数据工作单

        // When nothing is pending the method succeeds at once, leaving commitWiIds exactly as the
        // caller passed it.
        if (wfIAutoCommits.Count == 0) return true;

        string[] wiIds = null;
        string wiId = "";
        string rcId = "";
        int tId = 0;
        int userId = 0;
        string tName = "";
        string sheetName = "";

        // The template repository is created once and refreshed for each rtId inside the loop, so
        // every item is processed against its own template's definition.
        var oTmp = new cTmpRepo();
        oTmp.Connect(this.m_oConnState, "", m_sLocalDbKey);
        var saveResult = new cSaveResult();
        var bTrans = false;
        var initInfo = "";
        // Caches the file extension per rtId, so ES_Tmp is queried at most once per template for
        // the whole call, across all passes.
        var hashFileNameByRtIds = new Dictionary<string, string>();
        var fileExt = "";
        var wiDesc = "";
        // The error text is built from six parts: template name, task name, rcId, wiId, work item
        // description, then the error message.
        var msgFormat = @"({0}-{1}-{2}-{3}-{4}){5}";
        List<string> cases;
        int allCount;
        cRuleQrys ruleQrys;
        bool execReload;
        Enum_AutoCommitType autoCommitType;

        // One rule agent is shared by every item's before-save queries for the whole call.
        cRuleAgent answerAgent = new cRuleAgent();
        answerAgent.Connect(this.st, "", m_sLocalDbKey);

        try
        {
            // Holds the raw encoded strings of items that failed to save or commit. They are
            // skipped in every later pass, and the final return value is true only if this list
            // stays empty.
            cases = new List<string>();
            // Each pass re-reads the pending items at its end, so work items created by a commit
            // are picked up in a later pass. The loop ends only when a fetch returns nothing, or
            // when a pass processes zero items and (with autoCommitOnServer) the fallback fetch
            // holds only items that already failed.
            while (wfIAutoCommits.Count > 0)
            {
                // Each pass opens a transaction. It is replaced after every item and finally
                // committed at the end of the pass, together with the lock rules.
                this.BeginTrans(ref bTrans);

                //每次开启都要清空规则，因为每个数据工作单都是独立的
                this.m_hURules.Clear();
                // The joint-task buffer in m_oPiRepo is cleared along with the rules, so nothing
                // gathered in an earlier pass carries into this one.
                m_oPiRepo._TmpJointTask.Clear();

                // Counts only items actually tried in this pass; items already in cases are not
                // counted. A zero count drives the loop-ending checks after the pass.
                allCount = 0;

                foreach (var rtIdTemp in wfIAutoCommits.Keys)
                {
                    oTmp.RefreshTmp_(m_oSqliteDB, rtIdTemp);

                    // m_oTabs stays set for the whole template group; its first table's RtName
                    // labels every error message for these items.
                    this.m_oTabs = this._Case_GetTabs_(rtIdTemp); //对应的业务数据表

                    wiIds = wfIAutoCommits[rtIdTemp].Split(new[] { "##@@" }, StringSplitOptions.None);

                    for (var i = 0; i < wiIds.Length; i++)
                    {
                        // An item that failed in an earlier pass is never retried within the same
                        // call.
                        if (cases.Contains(wiIds[i])) continue;

                        allCount++;

                        // Field order matches the packing in GetWisCommitByURule_: rcId, wiId,
                        // tId, tName, userId, wiDesc, reload flag, auto-commit type. A non-numeric
                        // tId, userId or type throws from int.Parse, which reaches the outer catch
                        // and ends the whole call with false.
                        var arr = wiIds[i].Split(new[] { "@|#$" }, StringSplitOptions.None);
                        rcId = arr[0];
                        wiId = arr[1];
                        tId = int.Parse(arr[2]);
                        tName = arr[3];
                        userId = int.Parse(arr[4]);
                        wiDesc = arr[5];
                        execReload = arr[6] == "1";
                        autoCommitType = (Enum_AutoCommitType)int.Parse(arr[7]);
                        ruleQrys = GetBeforeSaveRuleQrys(rtIdTemp, tId);
                        // The work item id doubles as the sheet name, both for building local data
                        // and for naming the per-item commit.
                        sheetName = wiId;

                        this.caseFillProp(rtIdTemp, userId, tId);

                        #region 针对UI的数据报表工作单，先保存表的文件

                        var para = new cESParams();
                        DBHelper.SetCol(ref para, "rcId", rcId, ESDataTypes.EsChar);
                        var pendingFileName = "";
                        // A row in ES_RcAdd for this rcId means a saved form file exists. It is
                        // fetched under the name rcId plus extension, so rcId "R1" with an xlsx
                        // template asks for "R1.xlsx". With no row, pendingFileName stays empty.
                        using (var rs = this.m_oDba.ExecQuery("select PhyFileName from ES_RcAdd Where rcId = ?", para))
                        {
                            if (!rs.eof)
                            {
                                //取得报表暂存文件的扩展名
                                if (hashFileNameByRtIds.ContainsKey(rtIdTemp))
                                {
                                    fileExt = hashFileNameByRtIds[rtIdTemp];
                                }
                                else
                                {
                                    para = new cESParams();
                                    DBHelper.SetCol(ref para, "rtId", rtIdTemp, ESDataTypes.EsChar);
                                    using (var rs2 = this.m_oDba.ExecQuery("select FileFormat from ES_Tmp Where rtId = ?", para))
                                    {
                                        // Converts the template's FileFormat into an extension
                                        // through _FileExt and caches it for later items of the
                                        // same template.
                                        fileExt = this._FileExt((CESEnum_fileFormat)rs2.get_fieldsInt("FileFormat"));
                                        hashFileNameByRtIds.Add(rtIdTemp, fileExt);
                                    }
                                }

                                pendingFileName = rcId + "." + fileExt;
                                var formFileRepo = new ESFormFileRepo();
                                formFileRepo.Connect(this.st, "", ""); //这里在数据工作单保存时_GetUserPath()会获取
                                // The name is passed by ref, so GetFormFile may change it;
                                // whatever comes back is what _CaseSave receives.
                                formFileRepo.GetFormFile(rcId, ref pendingFileName, sheetName, this.st.db);
                            }
                        }

                        #endregion

                        //如果是自动提交，则初始化默认信息
                        initInfo = "";
                        // Default field values apply only to the ServerIdentity and SenderIsSelf
                        // types. Every other type builds its local data with an empty initInfo.
                        if (autoCommitType == Enum_AutoCommitType.ServerIdentity || autoCommitType == Enum_AutoCommitType.SenderIsSelf)
                        {
                            //构造临时表和值构成的对, 测试： 01020
                            initInfo = this._case_initDataForAutoCommit(rtIdTemp, tId);
                            if (m_oRuleAgent != null) m_oRuleAgent.ClearUserInfo(); //清除之前的以当前用户所写的规则
                        }

                        //根据UI生成的文件和Excel本机的，取得SheetName对应的本地工作表，得到数据存在本地库中
                        this._CreateLocalData(sheetName, rtIdTemp, rcId, wiId, userId, initInfo);

                        // The flag comes from the ExecRuleQry column; any nonzero value there
                        // becomes "1" in the packed item.
                        if (execReload)
                        {
                            //执行提交前自动执行的数据查询
                            this.ExecBeforeSaveRuleQrys(ruleQrys, rtIdTemp, rcId, tName, userId, sheetName, answerAgent);
                        }

                        try
                        {
                            // When the save fails, the error is recorded and the item is added to
                            // cases. This item's work is then rolled back and a fresh transaction
                            // is opened before moving to the next item. Items committed earlier in
                            // the pass are unaffected.
                            if (!this._CaseSave(sheetName, rtIdTemp, rcId, ref saveResult, false, wiId, tId, tName, false, userId, "",
                                false, false, false, false, false, "", pendingFileName, autoCommitType))
                            {
                                this.SetErr(string.Format(msgFormat, m_oTabs.Item(0).RtName, tName, rcId, wiId, wiDesc, ErrInfo.ErrDescription));
                                if (!cases.Contains(wiIds[i])) cases.Add(wiIds[i]);
                                this.RollbackTrans(ref bTrans);
                                this.BeginTrans(ref bTrans);
                                continue;
                            }
                        }
                        catch (Exception ee)
                        {
                            // The log entry goes through a separately created connection that is
                            // committed and closed at once, so it survives the rollback that
                            // follows.
                            var logDba = DBHelper.CreateDba(this.st, "");
                            DBHelper.LogAction(logDba, this.m_oConnState, this.GetErrMsg(53141), string.Format(msgFormat, m_oTabs.Item(0).RtName, tName, rcId, wiId, wiDesc, ee.Message), rtIdTemp, rcId, wiId
                                , CESEnum_LogType.UserOperation);
                            logDba.CommitTrans();
                            logDba.CloseConn();
                            this.SetErr(string.Format(msgFormat, m_oTabs.Item(0).RtName, tName, rcId, wiId, wiDesc, ee.Message));
                            if (!cases.Contains(wiIds[i])) cases.Add(wiIds[i]);
                            this.RollbackTrans(ref bTrans);
                            this.BeginTrans(ref bTrans);
                            continue;
                        }

                        // Ids are appended after a successful save and before the commit below.
                        // saveResult.newNormalWiIds adds any work items the save itself created.
                        Pubfunc.f_appItemToList(wiId, ref commitWiIds, ",");
                        //还需要添加本方法运行过程中itemToActions别的函数生成的数据工作单ID
                        Pubfunc.f_appItemToList(saveResult.newNormalWiIds, ref commitWiIds, ",");

                        try
                        {
                            // Committing per item means a later failure in the same pass cannot
                            // undo items already saved.
                            if (!this._CommitTrans(ref bTrans, sheetName))
                            {
                                var logDba = DBHelper.CreateDba(this.st, "");
                                DBHelper.LogAction(logDba, this.m_oConnState, this.GetErrMsg(53141), string.Format(msgFormat, m_oTabs.Item(0).RtName, tName, rcId, wiId, wiDesc, ErrInfo.ErrDescription), rtIdTemp, rcId, wiId,
                                    CESEnum_LogType.UserOperation);
                                logDba.CommitTrans();
                                logDba.CloseConn();
                                this.SetErr(string.Format(msgFormat, m_oTabs.Item(0).RtName, tName, rcId, wiId, wiDesc, ErrInfo.ErrDescription));
                                if (!cases.Contains(wiIds[i])) cases.Add(wiIds[i]);
                                this.RollbackTrans(ref bTrans);
                            }
                        }
                        catch (Exception ee)
                        {
                            DBHelper.LogAction(this.m_oDba, this.m_oConnState, this.GetErrMsg(53141), string.Format(msgFormat, m_oTabs.Item(0).RtName, tName, rcId, wiId, wiDesc, ee.Message), rtIdTemp, rcId, wiId
                                , CESEnum_LogType.UserOperation);
                            this.SetErr("Error in cESM.CommitDataWriterWorkItems: " + ee.Message);
                            if (!cases.Contains(wiIds[i])) cases.Add(wiIds[i]);
                            this.RollbackTrans(ref bTrans);
                        }

                        // A new transaction is opened after every item, whatever the outcome, so
                        // the next item, or the lock step after the group, always runs inside one.
                        this.BeginTrans(ref bTrans);
                    }
                }

                // Lock rules collected in m_hURules during this pass's saves are written in the
                // pass-closing transaction.
                this._URule_setLock(this.m_hURules);

                // A failure here ends the whole call with false; the finally block still runs
                // EndTrans.
                if (!this._CommitTrans(ref bTrans, sheetName))
                {
                    return false;
                }

                //提交后重新检查，是否有新的待自动提交的数据工作单
                if (autoCommitOnServer)
                {
                    // With server auto-commit, a pass that tried nothing refetches for the
                    // operator. The loop stops when that fetch is empty or when every item it
                    // returns is already in cases. For example, if the only pending item keeps
                    // failing, the second pass skips it, allCount is 0, and the refetch holds just
                    // that failed item, so the loop breaks.
                    if (allCount == 0)
                    {
                        wfIAutoCommits = this.GetWisCommitByURule_(m_oOpUser.UserId);
                        if (wfIAutoCommits.Count == 0 || wfIAutoCommits.Values.SelectMany(v => v.Split(new[] { "##@@" }, StringSplitOptions.None)).All(cases.Contains)) break;
                    }
                    else
                    {
                        // After a pass that tried items, the fetch runs with user id 0 and the
                        // server flag set, and falls back to the operator's fetch when that comes
                        // back empty.
                        wfIAutoCommits = this.GetWisCommitByURule_(0, true);
                        if (wfIAutoCommits.Count == 0) wfIAutoCommits = this.GetWisCommitByURule_(m_oOpUser.UserId);
                    }
                }
                else
                {
                    // Outside server mode, a pass that tried nothing ends the loop; otherwise
                    // pending items are fetched again for the operator.
                    if (allCount == 0) break;
                    wfIAutoCommits = this.GetWisCommitByURule_(m_oOpUser.UserId);
                }

                // The IM server is notified once per pass whenever m_iNotifyImServer is nonzero.
                if ((int)this.m_iNotifyImServer != 0)
                {
                    cIMA.SendMsgNotify(this.st, this.m_iNotifyImServer);
                }
            }

            // A single message covering every committed id is sent after all passes, and only when
            // the caller asks for it.
            if (sendMsg && !string.IsNullOrEmpty(commitWiIds))
            {
                cSendMessage.Init(this.m_oConnState.server, this.m_oConnState.port, this.m_oConnState.proxy, this.m_oConnState.db);
                cSendMessage.SendESMsg(CESEnum_IMesop.esopSubmitWi, "", "", "", commitWiIds, "", "", 0, "", dbAgent);
            }
        }
        catch (Exception ee)
        {
            // Only server-mode runs write the unexpected error to the action log; every run
            // records it through SetErr.
            if (autoCommitOnServer) DBHelper.LogAction(this.m_oConnState, this.GetErrMsg(53141), ee.Message);
            this.SetErr("Error in cESM.CommitDataWriterWorkItems: " + ee.Message);
            return false;
        }
        finally
        {
            this.EndTrans(bTrans);
        }

        // True only when no item failed. Failed items do not stop the others from being committed.
        return cases.Count == 0;
    }

    /// <summary>
    ///     取得本次待自动提交的数据工作单
    /// </summary>
    /// <param name="currentUserId">当前操作人员 </param>
    /// <returns>由RtId-->WiId组成的groups</returns>
    private Dictionary<string, string> GetWisCommitByURule_(int currentUserId, bool autoCommitOnServer = false)
    {
        // A work item can appear on several rows, one per participant; rows are read in the order
        // the repository returns them.
        var tb = m_oPiRepo.GetWisCommitByURule_(autoCommitOnServer);

        var wfIAutoCommits = new Dictionary<string, string>(); //结果

        if (tb.RecordNum == 0) return wfIAutoCommits;

        var lastRtId = "";
        var rtId = "";
        var wiId = "";
        var tId = "";
        var tName = "";
        var userId = "";
        var rcId = "";
        var wiDesc = "";
        var rValue = "";
        var execReload = false;

        //记录已经检查过的工作单ID
        var wiIds = new Dictionary<string, int>();

        for (var i = 0; i < tb.RecordNum; i++)
        {
            rtId = tb.GetFldText("RtId", i);
            wiId = tb.GetFldText("WiId", i);
            Enum_AutoCommitType ct = (Enum_AutoCommitType)tb.GetFldValue<int>("AutoCommitType", i);

            if (!wiIds.ContainsKey(wiId))
            {
                wiIds.Add(wiId, 0);
                //继续检查需要提交的数据工作单数据是否有指定规则（条件检查）
                userId = "";
                // For the ServerIdentity and SenderIsSelf types, the user is simply the UserId on
                // the first row of the item.
                if (ct == Enum_AutoCommitType.ServerIdentity)
                {
                    userId = tb.GetFldText("UserId", i);
                }
                else if (ct == Enum_AutoCommitType.SenderIsSelf)
                {
                    userId = tb.GetFldText("UserId", i);
                }
                else
                {
                    // For other types, every row of the same wiId is scanned in order, and the
                    // first match wins. A completed row (State1 = 1) gives its ComBy; a row for
                    // the current user gives that user; otherwise the first row's UserId is used.
                    // For example, with rows (user 5, open) and (user 7, open) and current user 7,
                    // the result is "7". If the first row is completed with ComBy 9, the result is
                    // "9".
                    for (var j = 0; j < tb.RecordNum; j++)
                    {
                        if (tb.GetFldText("WiId", j) == wiId)
                        {
                            if (tb.GetFldValue<int>("State1", j) == 1)
                            {
                                //已经完成，则直接用它的处理人
                                userId = tb.GetFldText("ComBy", j);
                                break;
                            }

                            //如果参与者恰好是当前用户，那么获取它（保证恰好是当前用户完成提交）
                            if (tb.GetFldText("UserId", j) == currentUserId.ToString())
                            {
                                userId = currentUserId.ToString();
                                break;
                            }

                            if (string.IsNullOrEmpty(userId)) userId = tb.GetFldText("UserId", j);
                        }
                    }
                }

                rcId = tb.GetFldText("RcId", i);
                tId = tb.GetFldText("TId", i);
                tName = tb.GetFldText("TName", i);
                wiDesc = tb.GetFldText("WiDesc", i);
                execReload = tb.GetFldValue<int>("ExecRuleQry", i) != 0;

                //检查数据工作单是否满足条件
                if (ct == Enum_AutoCommitType.ByCond)
                {
                    this._CreateLocalData(wiId, rtId, rcId, wiId, int.Parse(userId), "");

                    cRuleAgent oAgent = new cRuleAgent();
                    oAgent.Connect(this.m_oConnState, "", m_sLocalDbKey);
                    oAgent.InitForApp(rtId, int.Parse(userId), rcId, wiId, tName, null, null, true);

                    if (!oAgent.AnswerIsTrue(tb.GetFldText("CondSpec", i), rtId, rcId, wiId, tName))
                    {
                        continue;
                    }
                }

                // Groups are closed whenever RtId changes, so each template's rows must arrive
                // next to each other to end up in a single entry.
                if (rtId != lastRtId)
                {
                    if (lastRtId != "") wfIAutoCommits.Add(lastRtId, rValue);
                    rValue = "";
                    lastRtId = rtId;
                }

                // Packs the eight fields in the order the commit loop reads them, then appends the
                // result to the current template's list with the "##@@" separator.
                Pubfunc.f_appItemToList(rcId + "@|#$" + wiId + "@|#$" + tId + "@|#$" + tName + "@|#$" + userId + "@|#$" + wiDesc + "@|#$" + (execReload ? "1" : "0") + "@|#$" + (int)ct,
                    ref rValue, "##@@");
            }
        }

        // Adds the last open group, which the change-of-RtId check above never closes.
        if (rValue != "") wfIAutoCommits.Add(lastRtId, rValue);

        return wfIAutoCommits;
    }

    private string _FileExt(CESEnum_fileFormat fileFormat = CESEnum_fileFormat.xls)
    {
        //保存表格的文件，根据 文件调制式
        var fileExt = "xls";
        switch (fileFormat)
        {
            case CESEnum_fileFormat.xlsx:
                fileExt = "xlsx";
                break;
            case CESEnum_fileFormat.xlsm:
                fileExt = "xlsm";
                break;
            case CESEnum_fileFormat.xlsb:
                fileExt = "xlsb";
                break;
        }

        return fileExt;
    }
    /// <summary>
    ///     准备自动提交的默认信息
    /// </summary>
    /// <returns>如果没有自动提交信息，返回空</returns>
    /// <remarks>该方法是根据表单架构表上的内容给出初始值，为数据工作单的“自动提交”方式使用，例如：“自动提交时为流水号字段给定一个值”</remarks>
    private string _case_initDataForAutoCommit(string rtId, int tId)
    {
        var oWft = new cWorkflowRepo();
        oWft.Connect(this.m_oDba2Local);
        var temFlds = new cWftFlds();
        // Loads the workflow field settings of template rtId for task tId; each field's
        // AutoCommitData is the value to preset when an item is committed automatically.
        oWft.InitWftFlds(rtId, tId, ref temFlds);

        if (temFlds == null || temFlds.Count == 0) return "";

        var xd = new XmlDocument();
        var elemRoot = xd.CreateElement("Datas");
        foreach (CESType_wftFld wftFld in temFlds)
        {
            if (!string.IsNullOrEmpty(wftFld.AutoCommitData))
            {
                var data = xd.CreateElement("Data");
                // Each entry records the field id and its value, for example <Data Id="12"
                // v="abc"/>, inside a <Datas> root.
                data.SetAttribute("Id", wftFld.RtfId.ToString());
                data.SetAttribute("v", wftFld.AutoCommitData);
                elemRoot.AppendChild(data);
            }
        }

        // Fields exist but none carries an auto-commit value, so "" is returned, which callers
        // treat the same as having no defaults.
        if (elemRoot.ChildNodes.Count == 0) return "";

        // Returns the root element's own markup; the XmlDocument serves only as the factory for
        // the elements.
        return elemRoot.OuterXml;
    }
    /// <summary>
    ///     获取当前对象Id所在的模板Id
    /// </summary>
    public string GetRtId(int objId, CESEnum_objType objType)
    {
        this.ClearErr();

        BOTable tab = null;
        var colRtId = "";
        // Each object type maps to its own table and to the column holding the owning id: rtId for
        // templates and Word templates, StdId for queries, CmdId for SMS queries.
        switch (objType)
        {
            case CESEnum_objType.objRt:
                var repTmp = new cTmpRepo();
                tab = repTmp.SubTable("ES_Tmp");
                colRtId = "rtId";
                break;
            case CESEnum_objType.objWord:
                var repTmpWord = new ESTmpWordRepo();
                tab = repTmpWord.MainTable;
                colRtId = "rtId";
                break;
            case CESEnum_objType.objQry:
                var repQry = new ESQryRepo();
                tab = repQry.SubTable("ES_StdQry");
                colRtId = "StdId";
                break;
            case CESEnum_objType.objSmsQry:
                var repCmd = new ESSmCmdQryRepo();
                tab = repCmd.SubTable("ES_SmQry");
                colRtId = "CmdId";
                break;
        }

        tab.Connect(this.m_oDba);

        tab.SetFilter("ObjId", objId);
        // When no row has this ObjId, the table's error is copied into this object's error state
        // and "" is returned.
        if (!tab.GetOne(colRtId, false))
        {
            this.SetErr(tab.ErrInfo);
            return "";
        }

        return tab.GetFldText(colRtId, 0);
    }

    /// <summary>
    ///     发送每日摘要邮件
    /// </summary>
    public bool MakeReminderMails()
    {
        try
        {
            var repApp = new ESApplicationRepo();
            repApp.Connect(this.st, "", "");
            var allApp = repApp.GetAll();
            if (allApp == null)
            {
                this.SetErr(repApp.ErrInfo);
                return false;
            }

            var tempConn = this.st; //存储连接状态
            var errMsg = "";
            foreach (var item in allApp)
            {
                // The same connection state is reused for every application, with only db and
                // appId swapped before each repository connects.
                tempConn.db = item.Db;
                tempConn.loginInfo.appId = item.AppId;

                var repWi = new cWorkItemRepo();
                repWi.Connect(tempConn, "", "");

                // A null result sets the error and records the database name and error number. The
                // loop then moves on, so one failing application does not block the others.
                var wi = repWi.GetAllRemindWithMail();
                if (wi == null)
                {
                    this.SetErr(repWi.ErrInfo);
                    errMsg += "(" + tempConn.db + "," + repWi.ErrNumber + ")" + repWi.ErrDescription + "\n";
                    continue;
                }

                // Applications with no reminder-mail work items are skipped without calling the
                // mail builder.
                if (wi.Count == 0) continue;

                var repIp = new cProcInstRepo();
                repIp.Connect(tempConn, "", "");
                if (!repIp.MakeReminderMails(wi))
                {
                    errMsg += "(" + tempConn.db + "," + repIp.ErrNumber + ")" + repIp.ErrDescription + "\n";
                    continue;
                }
            }

            // Errors from all applications are joined one per line, and any error makes the method
            // return false, even if other applications sent their mails.
            if (errMsg.Length > 0)
            {
                SetErr(errMsg);
                return false;
            }

            return true;
        }
        catch (Exception ee)
        {
            this.SetErr(ee);
            return false;
        }
    }


    /// <summary>
    ///     设置所有超时的工作单，开启自动提交的工作单，开启重新加载数据查询的工作单是自动提交状态,并发送短信，EMail等
    /// </summary>
    public bool AutoCommit()
    {
        var repApp = new ESApplicationRepo();
        repApp.Connect(this.st, "", "");
        var allApp = repApp.GetAll();
        if (allApp == null)
        {
            SetErr(repApp.ErrInfo);
            return false;
        }

        var tempConn = this.st; //存储连接状态
        var errMsg = "";
        string commitWiIds;
        foreach (var item in allApp)
        {
            try
            {
                tempConn.db = item.Db;
                tempConn.loginInfo.appId = item.AppId;

                commitWiIds = "";
                // A separate cESM instance is connected to each application, and its commit pass
                // runs with autoCommitOnServer true.
                var instance = new cESM();
                instance.Connect(tempConn, "", "");
                if (!instance.CommitDataWriterWorkItems(ref commitWiIds, true))
                {
                    // A failed commit pass is both added to the combined error text and reported
                    // through NotifyTaskExecErr for that database.
                    errMsg += "(" + tempConn.db + ")" + instance.ErrDescription + "\n";
                    NotifyTaskExecErr(0, CESEnum_AutoTaskType.WfDeadline, tempConn.db, 1, instance.ErrDescription);
                }

                if (instance.m_oFWSetting == null || !string.IsNullOrEmpty(instance.m_oFWSetting.FWSyscode) && !string.IsNullOrEmpty(instance.m_oFWSetting.FWUrl))
                {
                    instance.NotifyFW(commitWiIds, commitWiIds);
                }

                // IM submit messages go out only when the application actually committed some work
                // items.
                if (commitWiIds.Length > 0)
                {
                    cSendMessage.Init(m_oConnState.server, m_oConnState.port, m_oConnState.proxy, "");
                    cSendMessage.SendESMsg(CESEnum_IMesop.esopSubmitWi, "", "", "", commitWiIds, "", "", 0, "", null);
                }
            }
            catch (Exception ee)
            {
                errMsg += "(" + tempConn.db + ")" + ee.Message + "\n";
            }
        }

        // Reconnects this instance through st after the loop, which repointed the shared
        // connection state's db and appId at each application in turn.
        this.Connect(this.st, "", "");

        if (errMsg.Length > 0)
        {
            this.SetErr(errMsg);
            return false;
        }

        return true;
    }

    /// <summary>
    ///     给锁住的临时表加锁，供外部轮循发现，刷新前台的锁, 本函数独立方法，一次事务做完所有数据库的锁
    /// </summary>
    public bool SetLocks()
    {
        var repApp = new ESApplicationRepo();
        repApp.Connect(this.st, "", "");
        var allApp = repApp.GetAll();
        if (allApp == null)
        {
            this.SetErr(repApp.ErrInfo);
            return false;
        }

        var tempConn = this.st; //存储连接状态
        var errMsg = "";
        foreach (var item in allApp)
        {
            try
            {
                tempConn.db = item.Db;
                tempConn.loginInfo.appId = item.AppId;

                // Each application gets its own connection. The three server lock steps share its
                // transaction, so they are committed together, and the finally block closes the
                // connection even when a step throws.
                var allDba = DBHelper.CreateDba(tempConn, "");
                try
                {
                    var repTmp = new cTmpRepo();
                    repTmp.JoinTrans(allDba);
                    repTmp.SetLock_Server_();
                    repTmp.SetLockDel_Server_();
                    repTmp.SetHid_Server_();

                    allDba.CommitTrans();
                }
                finally
                {
                    allDba.CloseConn();
                }
            }
            catch (Exception ee)
            {
                // An exception in one application is recorded with its database name, and the loop
                // continues with the next application.
                errMsg += "(" + tempConn.db + ")" + ee.Message + "\n";
            }
        }

        if (errMsg.Length > 0)
        {
            this.SetErr(errMsg);
            return false;
        }

        return true;
    }

    /// <summary>
    ///     设置Notice状态
    /// </summary>
    public bool SetNoticeState()
    {
        var repNotice = new ESTmpNoticeRepo();
        repNotice.Connect(this.st, "", "");
        // Runs once on this instance's own connection, not for every application.
        if (!repNotice.SetNoticeState_())
        {
            this.SetErr(repNotice.ErrInfo);
            return false;
        }

        return true;
    }

    /// <summary>
    ///     取消过期的代理设置
    /// </summary>
    public void RevokeAgent()
    {
        var repApp = new ESApplicationRepo();
        repApp.Connect(this.st, "", "");
        var allApp = repApp.GetAll();
        if (allApp == null)
        {
            this.SetErr(repApp.ErrInfo);
            return;
        }

        var tempConn = this.st; //存储连接状态
        var errMsg = "";
        foreach (var item in allApp)
        {
            try
            {
                tempConn.db = item.Db;
                tempConn.loginInfo.appId = item.AppId;

                var repAgentSetting = new ESAgentSetRepo();
                repAgentSetting.Connect(tempConn, "", "");
                // Revoke's result is not checked here, so only exceptions reach errMsg. The method
                // returns nothing, and callers learn of failures through the error state.
                repAgentSetting.Revoke();
            }
            catch (Exception ee)
            {
                errMsg += "(" + tempConn.db + ")" + ee.Message + "\n";
            }
        }

        if (errMsg.Length > 0)
        {
            this.SetErr(errMsg);
        }
    }

    /// <summary>
    ///     针对所有系统，更新所有包含定时刷新的查询器的数据
    /// </summary>
    public void QryRefreshSch()
    {
        this.ClearErr();

        var repApp = new ESApplicationRepo();
        repApp.Connect(this.st, "", "");
        var allApp = repApp.GetAll();
        if (allApp == null)
        {
            this.SetErr(repApp.ErrInfo);
            return;
        }

        var tempConn = this.st; //存储连接状态
        var errMsg = "";
        foreach (var item in allApp)
        {
            try
            {
                tempConn.db = item.Db;
                tempConn.loginInfo.appId = item.AppId;

                var repQry = new ESQryRepo();
                repQry.Connect(tempConn, "", "");

                // Lists the queries for the current application. A null list is recorded as an
                // error and the application is skipped.
                var allQrys = repQry.GetAll(false, "", true);
                if (allQrys == null)
                {
                    errMsg += "(" + tempConn.db + ")" + repQry.ErrDescription + "\n";
                    continue;
                }

                if (allQrys.Count > 0)
                {
                    foreach (var qry in allQrys)
                    {
                        repQry.Connect(this.st, "", "");
                        // Each query is refreshed one at a time through RefreshSch.
                        repQry.RefreshSch(qry);
                    }
                }
            }
            catch (Exception ee)
            {
                errMsg += "(" + tempConn.db + ")" + ee.Message + "\n";
            }
        }

        if (errMsg.Length > 0)
        {
            this.SetErr(errMsg);
        }
    }


    /// <summary>
    /// 强制终止会话，强制终止将自动注销用户的所有子功能权限。服务器会发送消息通知相关用户（IM）
    /// </summary>
    /// <param name="sesId">会话ID</param>
    /// <returns>操作结果</returns>
    public bool TerminateSession(string sesId, string mark = "")
    {
        try
        {
            this.ClearErr();

            //设置最后活动时间为null
            var ses = new ESSessionRepo();
            ses.Connect(this.st);

            //非常重要，在设置时，还设置了处理状态(四个)
            if (!ses.Terminate(sesId, mark)) this.ThrowError(ses.ErrInfo);

            //如果终止一般应自动注销权限
            if (sesId == this.m_oConnState.loginInfo.sesId) this.m_oOpUser.UserId = 0;

            //发消息通知客户端
            try
            {
                // Failure to notify the IM server is swallowed, so the session stays terminated
                // and the method still returns true.
                cIMA.SendTerminateSessionMsg2ESImServer(this.st, sesId);
            }
            catch
            {
                // 如果发送不成功不影响
            }

            return true;
        }
        catch (Exception ee)
        {
            this.SetErr("Error in cESM.TerminateSession:" + ee.Message);
            return false;
        }
    }

    /// <summary>
    ///     检入报表和待办事项记录(审批选项卡)
    /// </summary>
    /// <param name="rcIds">报表ID</param>
    /// <param name="wiIds">待办事项的流程实例ID</param>
    /// <param name="ignoreSesId">忽略会话ID，一般由SysAdmin来做，一般还要考虑处理【流水号】的编号工作</param>
    public bool CheckIn(string rcIds, string wiIds, bool ignoreSesId = false, bool sameSesCheck = true)
    {
        var bTrans = false;

        this.ClearErr();
        try
        {
            // Report check-in, work item check-in and serial-number release all share one
            // transaction, so an exception in any of them rolls back all three.
            this.BeginTrans(ref bTrans);
            if (!string.IsNullOrEmpty(rcIds))
            {
                var rep = new cRepCaseRepo();
                rep.JoinTrans(this);
                //强制检入报表
                rep.CheckIn_(rcIds, ignoreSesId);
            }

            if (!string.IsNullOrEmpty(wiIds))
            {
                //强制检入工作单
                var repWi = new cWorkItemRepo();
                repWi.JoinTrans(this);
                repWi.CheckIn_(wiIds, ignoreSesId);
            }

            //强制释放流水号锁，注意，需要点中查询器
            if (ignoreSesId)
            {
                var repAutoId = new ESStdAutoIdRepo();
                repAutoId.JoinTrans(this);
                if (!repAutoId.FreeOrdered(rcIds, wiIds, this.m_oConnState.loginInfo.sesId, null))
                    this.ThrowError(repAutoId.ErrInfo);
            }

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ee)
        {
            this.SetErr("Error in cESM.CheckIn: " + ee.Message);
            this.RollbackTrans(ref bTrans);
            return false;
        }
        finally
        {
            EndTrans(bTrans);
        }
    }


    /// <summary>
    ///     执行数据库过程
    /// </summary>
    /// <param name="execType">0=exec 1=query</param>
    public bool ExecProcedure(string procName, int execType, ref IESRecordset rs, params object[] args)
    {
        try
        {
            ClearErr();

            // The name may contain only word characters, dots and square brackets. For example
            // "dbo.[MyProc]" passes, while "p; x" fails and the method returns false before any
            // SQL is built.
            if (string.IsNullOrEmpty(procName) || !Regex.IsMatch(procName, @"^[\w\.\[\]]+$"))
            {
                SetErr("Error in ExecProcedure: invalid procedure name.");
                return false;
            }

            var sql = "";
            var para = new cESParams();

            // Each argument becomes a " ?" placeholder bound as text. Two arguments give "exec p
            // ?, ?". A null argument throws in ToString and is reported through the catch.
            sql = "exec " + procName;
            if (args.Length > 0)
                for (var i = 0; i < args.Length; i++)
                {
                    if (i > 0) sql += ",";

                    //如果不是常量，则使用变量的引用
                    sql += " ?";

                    DBHelper.SetCol(ref para, "v" + i, args[i].ToString(), ESDataTypes.EsChar);
                }


            // A type of 0 executes the statement and commits m_oDba at once; any other value runs
            // it as a query and hands the recordset to the caller through rs.
            if (execType == 0)
            {
                m_oDba.ExecSql(ref sql, para, "", false, 1);
                m_oDba.CommitTrans();
            }
            else
            {
                rs = m_oDba.ExecQuery(sql, para);
            }

            return true;
        }
        catch (Exception ee)
        {
            SetErr("Error in ExecProcedure: " + ee.Message);
            return false;
        }
    }

    /// <summary>
    ///     调用数据库中的用户自定义函数，标量函数取得单值，表值函数取得结果集
    /// </summary>
    /// <param name="funcName">函数名</param>
    /// <param name="rs">返回的结果集</param>
    /// <param name="args">函数参数</param>
    public bool getByDBFunction(string funcName, ref IESRecordset rs, params object[] args)
    {
        IESRecordset rsType = null;
        try
        {
            ClearErr();

            var sql = "";
            var para = new cESParams();

            //取得函数的类型
            sql = "Select type from sysobjects where name = ?";
            if (m_oDba.DBMSType == (DBMSTypes)11)
            {
                sql = "select PIPELINED as type from sysobjects,user_procedures where sysobjects.id=user_procedures.object_id and object_type='FUNCTION' and sysobjects.schid=CURRENT_SCHID and object_name=?";
            }
            else if (m_oDba.DBMSType == (DBMSTypes)14 || m_oDba.DBMSType == (DBMSTypes)15)
            {
                sql = "SELECT CASE routine_type WHEN 'FUNCTION' THEN 'NO' ELSE 'YES' END AS type";
                sql += " FROM information_schema.routines r";
                sql += " WHERE specific_schema=CURRENT_SCHEMA AND (routine_type='FUNCTION' OR routine_type IS null) and routine_name=?";
            }

            DBHelper.SetCol(ref para, "name", funcName.ToLower(), ESDataTypes.EsChar);
            rsType = m_oDba.ExecQuery(sql, para);
            // A missing function raises an error, which the catch turns into a false result with
            // that message.
            if (rsType.eof) this.ThrowError(string.Format("There is no user-defined function named {0}.", funcName));

            var funcType = rsType.get_fieldsText("type");
            var funcArgs = "";
            para.Clear();
            // Arguments become a "?" list bound as objects. Two arguments give "(?,?)", and none
            // gives "()".
            if (args.Length > 0)
                for (var i = 0; i < args.Length; i++)
                {
                    if (i > 0) funcArgs += ",";

                    funcArgs += "?";
                    DBHelper.SetColObject(ref para, "v" + i, args[i], ESDataTypes.EsChar);
                }

            funcArgs = "(" + funcArgs + ")";

            // For DBMS type code 0 the name is qualified with the "dbo." schema.
            if (m_oDba.DBMSType == (DBMSTypes)0) funcName = "dbo." + funcName;

            //标量函数与表值函数的调用方式不同
            if (funcType == "FN" || funcType == "NO")
            {
                sql = "select " + funcName + funcArgs;
            }
            else if (m_oDba.DBMSType == (DBMSTypes)11)
            {
                sql = "select * from table(" + funcName + funcArgs + ")";
            }
            else
            {
                sql = "select * from " + funcName + funcArgs;
            }

            rs = m_oDba.ExecQuery(sql, para);
            return true;
        }
        catch (Exception ee)
        {
            SetErr("Error in cESM.getByDBFunction: " + ee.Message);
            return false;
        }
        finally
        {
            // Only the type-lookup recordset is disposed here; the result recordset belongs to the
            // caller.
            rsType?.Dispose();
        }
    }

    /// <summary>
    ///     根据关联条件，取得关联模板上对应的报表记录
    /// </summary>
    /// <param name="linkSql">关联查询语句，有条件时重新生成</param>
    /// <param name="arrPara">关联条件：字段Id、数据类型、值、是否作为条件、是否返回全名、全名</param>
    /// <param name="k">条件的最大序号</param>
    /// <param name="linkRtId">关联的模板Id</param>
    /// <param name="linkMode">关联方式，为2时只生成语句不查询</param>
    public bool GetLinkCaseRcId(ref string linkSql, ref object[,] arrPara, int k, string linkRtId, ref string rcId, ref bool hasWi, ref string wiId, ref int lstFiller, ref bool locked, int linkMode)
    {
        IESRecordset rs = null;
        try
        {
            ClearErr();

            var filter = new CESType_FilterRtTable();
            filter.RtId = linkRtId;
            filter.Style = 1;

            var repRtTable = new ESRtTableRepo();
            repRtTable.Connect(m_oDba);
            var tabs = repRtTable.GetAll(filter, true, false, false, false);
            if (tabs == null) this.ThrowError(repRtTable.ErrInfo);

            var selectList = "ES_RepCase.rcId,ES_RepCase.wiId,ES_RepCase.lockstate,ES_RepCase.lstfiller";
            var fromList = "ES_RepCase";
            var whereList = "";
            var hasCond = false;
            var joinedTabIds = new List<int>();
            var para = new cESParams();

            // The columns of arrPara run from 0 to k inclusive. Rows 0 to 4 are read as field id,
            // base type, value, condition flag and full-name flag, and row 5 receives the full
            // name.
            for (var i = 0; i <= k; i++)
            {
                var fldId = int.Parse(arrPara[0, i].ToString());
                var fld = tabs.FindFld(fldId);
                // A field id missing from the linked template's tables raises an error, so the
                // method returns false.
                if (fld == null) this.ThrowError(string.Format("No field [{0}] defined on template {1}.", fldId, linkRtId));

                var tab = tabs.ItemById(fld.RttId);
                var alias = string.Format("T{0}", tab.Id);
                var fullName = string.Format("{0}.{1}", tab.Name, fld.Name);

                if (int.Parse(arrPara[3, i].ToString()) == 1)
                {
                    hasCond = true;
                    // Each table is joined only once, under the alias T plus its id, matched to
                    // ES_RepCase through ExcelServerRcId. Its conditions then become "Tn.column=?"
                    // clauses joined with " and ".
                    if (!joinedTabIds.Contains(tab.Id))
                    {
                        Pubfunc.f_appItemToList(string.Format("{0} as {1}", tab.RefName, alias), ref fromList, ",");
                        Pubfunc.f_appItemToList(string.Format("ES_RepCase.rcId={0}.ExcelServerRcId", alias), ref whereList, " and ");
                        joinedTabIds.Add(tab.Id);
                    }

                    Pubfunc.f_appItemToList(string.Format("{0}.{1}=?", alias, fld.RealName), ref whereList, " and ");

                    var baseType = (int)arrPara[1, i];
                    var value = arrPara[2, i];
                    var scale = 0;
                    // The decimal scale is the number of digits after the point, so "12.345" gives
                    // scale 3; integers and non-numeric values keep scale 0.
                    if (value != null && Pubfunc.IsNumeric(value.ToString()) && value.ToString().IndexOf('.') > -1)
                    {
                        scale = value.ToString().Substring(value.ToString().IndexOf('.') + 1).Length;
                    }

                    DBHelper.SetColObject(ref para, "p" + i, value, DBHelper.BaseType2DataType((CESEnum_BaseType)baseType, 0, scale));
                }

                // When row 4 of a column is 1, the field's "table.field" name is written back into
                // row 5, whether or not the field is a condition.
                if (int.Parse(arrPara[4, i].ToString()) == 1)
                {
                    arrPara[5, i] = fullName;
                }
            }

            // The statement is rebuilt only when at least one condition is set; otherwise the
            // incoming linkSql is kept as it is.
            if (hasCond)
            {
                linkSql = string.Format("select {0} from {1} where {2}", selectList, fromList, whereList);
            }

            // A link mode of 2 only builds the statement. Other modes run it, and an empty result
            // returns true while leaving rcId, wiId, hasWi, locked and lstFiller unchanged.
            if (linkMode != 2 && !string.IsNullOrEmpty(linkSql))
            {
                rs = m_oDba.ExecQuery(linkSql, para);
                if (rs.eof) return true;

                rcId = rs.get_fieldsText("rcId", "");
                wiId = rs.get_fieldsText("wiId", "");
                hasWi = !string.IsNullOrEmpty(wiId);
                var lockState = rs.get_fieldsInt("lockstate", 0);
                // Only the first returned row is read, and lock states 1 and 2 both count as
                // locked.
                locked = lockState == 1 || lockState == 2;
                lstFiller = rs.get_fieldsInt("lstFiller", 0);
            }

            return true;
        }
        catch (Exception ee)
        {
            SetErr("Error in cESM.GetLinkCaseId: " + ee.Message);
            return false;
        }
    }
}
