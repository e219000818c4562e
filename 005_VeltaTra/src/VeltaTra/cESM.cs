/*
 * Handles case deletion, undoing (returning) workflow steps, follow-up locking for update and
 * detail-insert rules, and opening a case for card-style entry or display. The public methods
 * CaseDelete_Word, Undo and CaseOpen each clear the error state and open a transaction with
 * BeginTrans. Each one ends with CommitTrans and, in finally, EndTrans, and any exception caught
 * inside the try becomes SetErr plus a false return. File deletions go through m_oESPic in a
 * separate phase: files are gathered before the commit, and TransSave and CommitTransOfDel_ run
 * only after CommitTrans returns true. CaseOpen checks authority and open state, checks the case
 * out, and then reads the template, field properties and table data into the local store under a
 * random name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CLDBCommon;

using System.IO;
using VeltaTra;

using System.Data.Common;

    public partial class cESM : BaseDBOperator
    {
        #region 删除案件
        /// <summary>
        /// 删除案件，并删除案件在各数据表中的数据
        /// </summary>
        /// <param name="rcIds">要删除的案件Id数组.用","分隔</param>
        /// <param name="rtId">案件的规则Id,用为了获取附属表</param>
        /// <param name="inTrans">调用本函数时是否已开启事务，默认值是False未开启</param>
        /// <returns></returns>
        public bool CaseDelete_Word(string rcIds, string rtId,bool inTrans = false)
        {
            // An empty id list returns true before any transaction or file-deletion phase begins,
            // so nothing is logged.
            if (string.IsNullOrEmpty(rcIds))
            {
                return true;
            }
            // With inTrans true, this method neither begins, gathers, commits nor rolls back the
            // m_oESPic file-deletion phase; each of those steps below is guarded by the same flag.
            if (!inTrans)
            {
                _BeginTransOfDelRc();
            }

            // The table list for rtId is read once and reused for every id. Only tables with
            // Created set have their rows deleted.
            ESRtTables tabs = this._Case_GetTabs_Word(rtId);
            ESRtTableRepo repoTable = new ESRtTableRepo();
            string openState = "";
            bool err = false;
            bool err1 = false;
            int wiId = 0;
            string errFldNames = "";
            string errMsg = "";
            cRepCaseRepo currRepCaseRepo = new cRepCaseRepo();
            // The repo joins this object's transaction, so its deletes are committed or ended
            // together with the table deletes below.
            currRepCaseRepo.JoinTrans(this);
            bool transStarted = false;

            ClearErr();
            try
            {
                // transStarted is passed by ref and later handed to CommitTrans and EndTrans, so
                // those calls see whether this call opened the transaction.
                BeginTrans(ref transStarted);

                cSaveResult result = new cSaveResult();
                // For example, "5,7,5" yields three entries. The second 5 is skipped by the
                // DeletedRcIds check, because the first pass appended it at the end of its
                // iteration.
                string[] rcIdsArray = rcIds.Split(',');
                string rcId = "";
                for (int i = 0; i < rcIdsArray.Length; i++)
                {
                    rcId = rcIdsArray[i];
                    // Ids already in m_oDelStatus.DeletedRcIds are not deleted or logged a second
                    // time.
                    if(Pubfunc.f_itemExists(rcId, m_oDelStatus.DeletedRcIds, ","))
                    {
                        continue;
                    }
                    // The same variable receives several ref outputs (openState twice, err1
                    // twice), so after this call only err, errFldNames and errMsg are read.
                    currRepCaseRepo.CheckState(rcId,ref openState, ref openState, ref err, ref errFldNames, ref errMsg, ref err1, ref err1, ref wiId);
                    if (err)
                    {
                        // A blocking state throws, so the catch records error 53104 and returns
                        // false. CommitTrans is then never reached for any id in the batch.
                        ThrowError(24302, errFldNames);
                    }

                    // The main case record is deleted first, and then the rows for this rcId in
                    // each created table.
                    currRepCaseRepo.Delete_(rcId);
                    foreach (ESRtTable tab in tabs)
                    {
                        if (tab.Created)
                        {
                            repoTable.DeleteData_( tab, m_oDba,rcId, false);
                        }
                    }

                    // One log entry is written per deleted id. The same resource text serves as
                    // the summary and as the prefix of the detail, followed by errMsg from
                    // CheckState.
                    DBHelper.LogAction(m_oDba,m_oConnState, ResourceExternal.Name(53134),
                        ResourceExternal.Name(53134)+ ":" + errMsg, rtId, rcId, "", CESEnum_LogType.UserOperation);
                    // The id is marked as deleted only after its rows and log entry are done.
                    Pubfunc.f_appItemToList(rcId, ref m_oDelStatus.DeletedRcIds, ",", false);
                }



                if (!inTrans)
                {
                    // Files are gathered for the whole rcIds string, including ids that the loop
                    // skipped as already deleted.
                    this.m_oESPic.GetFilesWaitingDel_(rcIds, false);
                }

                // When re is false, the file phase is not committed and finally rolls it back.
                bool re = CommitTrans(ref transStarted);
                if (!inTrans & re)
                {
                    // Files are saved and committed for deletion only after the database commit
                    // has returned true.
                    this.m_oESPic.TransSave();
                    this.m_oESPic.CommitTransOfDel_();

                }
                return re;
            }
            catch (Exception ex)
            {
                SetErr(53104, ex.Message);
                return false;
            }
            finally
            {
                // On every exit, finally calls EndTrans and, when this call owns the file phase,
                // RollbackTransOfDel_. That includes the success path after CommitTransOfDel_.
                this.EndTrans(transStarted);
                if (!inTrans)
                {
                    this.m_oESPic.RollbackTransOfDel_();
                }

            }
        }


        #endregion



        /// <summary>
        /// Merges the rules from all entries of hRules into one cRules keyed by RuleId, so each
        /// rule is processed once; a single entry is passed straight through. For example, entries
        /// {A,B} and {B,C} become {A,B,C}, keeping the first B found.
        /// </summary>
        void _URule_setLock(Dictionary<string, cRules> hRules)
        {
            if (hRules.Count == 0)
            { 
                return;
            }

            if (hRules.Count == 1)
            {
                var item = hRules.First();
                _URule_setLock(item.Value);
                return;
            }


            cRules rules = new cRules();

            foreach (cRules rs in hRules.Values)
            {
                foreach (cRuleBase rule in rs)
                {
                    if (!rules.ContainsKey(rule.RuleId))
                    {
                        rules.Add(rule.RuleId, rule);
                    }
                }
            }
            this._URule_setLock(rules);
        }

        /// <summary>
        /// For each update or insert-detail rule with TriggerCalc_, runs that rule's lock SQL and
        /// its clear-change SQL immediately. The same rule's target rtId lists are also added to
        /// running lists that are applied after the loop, one repository call per kind.
        /// </summary>
        void _URule_setLock(cRules rules)
        {
            if (rules == null)
            { 
                return;
            }
            if (rules.Count == 0)
            {
                return;
            }

            string ruleIdStr = "";
            string sql = "";
            string clrSql = "";
            // No parameters are ever added to oParams; the SQL is built by text substitution of
            // the rtId list.
            cESParams oParams = new cESParams();
            //锁定
            string lockRtIdsStr = "";
            string lockDelRtIdsStr = "";
            string hasNoticeRtIdsStr = "";
            string commitRtIdsAllStr = "";
            string hidRtIdsStr = "";
            string rtIds = "";

            // Only rules with TriggerCalc_ add ids to the running lists, so the calls after the
            // loop see nothing from other rules.
            foreach (cRuleBase rule in rules)
            {
                //只对 写入和更新规则 处理

                if (rule.RuleType == Enum_RuleType.eRuleUpd 
                    || rule.RuleType == Enum_RuleType.eRuleInsDetail)
                {

                    Pubfunc.f_appItemToList(rule.RuleId, ref ruleIdStr, ",", false);

                    //如果规则有计 算触发 需要一次计算后锁定，循环触发的合并到一起进行计算后锁定
                    if (rule.TriggerCalc_)
                    {
                        // Each f_mergeSet adds this rule's comma list to the running list of that
                        // kind, which accumulates across all rules in the loop.
                        Pubfunc.f_mergeSet(rule.RtIdsNeedRelock_, ref lockRtIdsStr, ',');
                        Pubfunc.f_mergeSet(rule.RtIdsNeedRelockDelete_, ref lockDelRtIdsStr, ',');
                        Pubfunc.f_mergeSet(rule.RtIdsHasNoticeExp_, ref hasNoticeRtIdsStr, ',');
                        Pubfunc.f_mergeSet(rule.RtIdNeedCommit_, ref commitRtIdsAllStr, ',');
                        Pubfunc.f_mergeSet(rule.RtIdsNeedReHid_, ref hidRtIdsStr, ',');

                        // rtIds restarts from this rule's relock list on every rule, so each
                        // rule's lock SQL targets only its own ids, unlike the running lists.
                        rtIds = rule.RtIdsNeedRelock_;
                        Pubfunc.f_mergeSet(rule.RtIdsNeedRelockDelete_, ref rtIds,',');
                        Pubfunc.f_mergeSet(rule.RtIdsHasNoticeExp_, ref rtIds, ',');
                        Pubfunc.f_mergeSet(rule.RtIdNeedCommit_, ref rtIds, ',');
                        Pubfunc.f_mergeSet(rule.RtIdsNeedReHid_, ref rtIds, ',');
                        

                        // Quotes each id for an SQL list: "12,15" becomes "'12','15'" and "12"
                        // becomes "'12'".
                        rtIds = "'" + rtIds.Replace(",", "','") + "'";
                        sql = Pubfunc.getNodeAttr(rule.RuleSpec, "sqlForLock", "");
                        clrSql = Pubfunc.getNodeAttr(rule.RuleSpec, "sqlClearChg", "");

                        // After quoting, the string starts with a quote, so a comma at index above
                        // 0 means two or more ids. In that case the "=placeholder" form is
                        // rewritten to " in (placeholder)"; for example, with "'12','15'" the SQL
                        // ends up with " in ('12','15')".
                        if (rtIds.IndexOf(',') > 0)
                        {
                            sql = sql.Replace($"={RulePubFunc.cst_SysVar_RtId}", $" in ({RulePubFunc.cst_SysVar_RtId})");
                        }

                        // This replacement must come after the "in" rewrite, which is built around
                        // the placeholder text.
                        sql = sql.Replace(RulePubFunc.cst_SysVar_RtId, rtIds);

                        //目标表
                        sql = sql.Replace("<destrtid>", rtIds);

                        // The lock SQL runs at once on m_oDba, inside whatever transaction the
                        // caller holds.
                        m_oDba.ExecSql(ref sql, oParams);
                     

                        //清除规则标记
                        clrSql = clrSql.Replace(RulePubFunc.cst_SysVar_RtId, rtIds);
                        // The clear-change SQL gets the same quoted list but no "in" rewrite. It
                        // runs through _ExecClearChg with the rule's destination table name.
                        _ExecClearChg(clrSql, rule.DtNameDest);

                       
                    }
                }

            }

            //对没有计算的锁定处理
            cTmpRepo oTempRepo = new cTmpRepo();
            // The repo joins this transaction, so the lock, delete-lock and hide updates commit
            // together with the lock SQL above.
            oTempRepo.JoinTrans(this);

            // Each step after the loop runs only when at least one TriggerCalc_ rule contributed
            // ids of that kind.
            if (!string.IsNullOrEmpty(lockRtIdsStr))
            {
                oTempRepo.SetLock_URule_(lockRtIdsStr);
            }
            if (!string.IsNullOrEmpty(lockDelRtIdsStr))
            {
                oTempRepo.SetLockDel_URule_(lockDelRtIdsStr);
            }

            //隐藏操作
            if (!string.IsNullOrEmpty(hidRtIdsStr))
            {
                oTempRepo.SetHid_URule_(hidRtIdsStr);
            }

            if (!string.IsNullOrEmpty(hasNoticeRtIdsStr))
            {
                // The notice repository is created only when some rule had notice rtIds, and it
                // joins the same transaction.
                ESTmpNoticeRepo oTempNoticeRepo = new ESTmpNoticeRepo();
                oTempNoticeRepo.JoinTrans(this);
                oTempNoticeRepo.SetNoticeState_(hasNoticeRtIdsStr);
            }
        }


        #region 规则当执行
        /// <summary>
        /// 规则执行，出错抛出异常
        /// </summary>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        /// <param name="wftId"></param>
        /// <param name="callByCaseSave"></param>
        /// <param name="rules">中需要规则回滚的步骤按顺序书写</param>
        void _URuleApply_doRollBack(string rtId, string rcId, int wftId = 0, bool callByCaseSave = false, cRules rules = null, bool useDBData = true)
        {
            // Supplied rules are used as given, in their collection order. A null argument loads
            // the rules to roll back for rtId and step wftId from the database, and a null result
            // raises that repo's error.
            cRules  rulesUsed = rules;
            if (rulesUsed == null)
            {
                cRuleBaseRepo repo = new cRuleBaseRepo();
                repo.Connect(m_oConnState);
                rulesUsed = repo._GetAllRuleInsDet2RollBack(rtId, wftId, callByCaseSave);
                if (rulesUsed == null)
                {
                    this.ThrowError(repo.ErrInfo);
                }

            }

            // An empty set returns before any rule agent is created.
            if (rulesUsed.Count == 0)
            {
                return;
            }


            // The shared m_oRuleAgent is reused when present; otherwise a new agent is connected
            // just for this call.
            cRuleAgent _oRuleAgent = this.m_oRuleAgent;
            if (_oRuleAgent == null)
            {
                _oRuleAgent = new cRuleAgent();
                _oRuleAgent.Connect(m_oConnState, "", this.m_sLocalDbKey);
            }
            foreach (cRuleBase rule in rulesUsed)
            {
                // Every rule spec is rolled back for rcId on m_oDba, so the work shares the
                // caller's transaction; useDBData is passed through unchanged.
                _oRuleAgent.doRollBack_(m_oDba,rule.RuleSpec, rcId, useDBData);
            }


        }

        #endregion
        /// <summary>
        /// 卡片退回
        /// </summary>
        /// <param name="wiId"></param>
        /// <param name="delWiIds">待删除的流程Id</param>
        /// <param name="delRcIds">待删除的案件Id</param>
        /// <param name="saveResult"></param>
        /// <param name="undoAllNextSteps">是否同时退回所有后续步骤</param>
        /// <param name="wiSet">流程集合</param>
        public bool Undo(string wiId,ref string delWiIds , ref string delRcIds, ref cSaveResult saveResult,
            bool undoAllNextSteps = false, cWorkItems wiSet=null)
        {

            bool transStarted = false;
            bool transStarted1 = false;
            this.ClearErr();
            try
            {
                // m_hURules is cleared here and consumed by _URule_setLock before the commit, so
                // only entries added during this call get locked.
                m_oPiRepo.ClearRtts();
                this.m_hURules.Clear();
                this._InitAboutRuleNewCase();
                // transStarted1 records whether this call began the file-deletion phase; only then
                // does Undo commit or roll that phase back.
                transStarted1=this._BeginTransOfDelRc();
          

                BeginTrans(ref transStarted);
                if (undoAllNextSteps)
                {
                    // Both helpers receive wiSet by ref, so the set they build replaces the
                    // caller's argument and is the one searched just below.
                    _UndoWithAllNextSteps(wiId, ref delWiIds, ref delRcIds, ref wiSet, ref saveResult);
                }
                else
                {
                    // The flags are inTrans true and checkUndo true, so a failed CanUndo_ check
                    // throws when wiSet had to be loaded.
                    _Undo(wiId, ref delWiIds, ref delRcIds, ref wiSet, ref saveResult, true, true, false, "");
                }

                cWorkItem wi = wiSet.Item(wiId);
                // The sync queue entry records the undo of wiId together with the undoAllNextSteps
                // flag.
                this.InsertSyncQueue(CESEnum_SyncQueueOp.Undo, st.db, wi.RtId, "", wiId, "", "", undoAllNextSteps);
                DBHelper.LogAction(m_oDba,this.m_oConnState, this.GetErrMsg(35527), this.GetErrMsg(35528, wiId+":"+wi.Desc), wi.RtId, wi.RcId, wiId, CESEnum_LogType.UserOperation);

                //同时待删除的流程Id可释放掉了
                if (!String.IsNullOrEmpty(delWiIds))
                {
                    ESStdAutoIdRepo repo = new ESStdAutoIdRepo();
                    repo.JoinTrans(this);
                    repo.FreeUsed_( m_oDba,"", delWiIds);
                    this._DelSmAndMail(delWiIds,m_oDba);
                }



                // Locks run once, after all undo rules, so rules gathered from every undone step
                // are merged into a single pass.
                _URule_setLock(this.m_hURules);

                // Files for every case id collected in delRcIds are gathered before the commit.
                this.m_oESPic.GetFilesWaitingDel_(delRcIds, false);
                bool re = CommitTrans(ref transStarted);
                if (re)
                {

                    // The file phase is committed only when this call began it.
                    if (transStarted1)
                    {
                        this.m_oESPic.TransSave();
                        this.m_oESPic.CommitTransOfDel_();
                    }

                    // Notifications go out only after a successful commit. For example, with
                    // delWiIds "8,9" and wiId "7", NotifyFW receives "8,9,7".
                    cIMA.SendMsgNotify(st, CESEnum_IMesop.esopDelWi);
                    this.NotifyFW(wiId,"", string.IsNullOrEmpty(delWiIds)? wiId:delWiIds +"," + wiId);
                }
                return re;

            }
            catch (Exception ex)
            {
                // The catch explicitly rolls back both the file phase and the transaction. On
                // success, unlike CaseDelete_Word, no file rollback runs.
                this.SetErr("Error in cESM.Undo: " + ex.Message, CESEnum_ErrType.Customed, "");
                if (transStarted1)
                {
                    this.m_oESPic.RollbackTransOfDel_();
                }
                this.RollbackTrans(ref transStarted);
                return false;
            }
            finally
            {
                EndTrans(transStarted);


            }
        }

        /// <summary>
        /// Undoes one work item. It runs the task-back rules of its step, rolls back rule effects
        /// for that step, and then reverts the item through UndoWorkItem_, which receives delWiIds
        /// and delRcIds by ref. When wiSet is null it is loaded by CanUndo_; with checkUndo false,
        /// a failed check is ignored and the loaded set is still used.
        /// </summary>
        void _Undo(string wiId, ref string delWiIds, ref string delRcIds, ref cWorkItems wiSet, ref  cSaveResult saveResult, bool inTrans=false ,
            bool checkUndo = true,
            bool triggerByRtn=false, string kk = "")
        {
            if (wiSet == null)
            {
                wiSet = new cWorkItems();
                bool re = m_oPiRepo.CanUndo_(wiId, ref wiSet);
                if (checkUndo && !re)
                {
                    ThrowError(m_oPiRepo.ErrInfo);
                }
            }

            // An id that is missing from the set returns silently, with no rules run.
            var wi = wiSet.Item(wiId);
            if (wi == null)
            {
                return;
            }

            var rtId = wi.RtId;
            var rcId = wi.RcId;
            int piId = wi.TId;
            string piName = wi.TName;

            //执行流程退回规则
            var rules = this._GetURulesTobeExecute(rtId, ((int)(Enum_RuleEvType.eRuleExecTaskBack)).ToString(), piId);
            // The back rules run with the current user id, the step id and the step name; kk is
            // passed through unchanged.
            _URuleApply(rules, rtId, rcId, ref delWiIds, ref saveResult, kk, m_oOpUser.UserId, piId, piName, false, true);

            //规则回滚
            _URuleApply_doRollBack(rtId, rcId, piId, false,null, true);

            // A false result raises m_oPiRepo's error, aborting the caller's transaction path.
            if (!m_oPiRepo.UndoWorkItem_(wi, ref wiSet, ref delWiIds, ref delRcIds, triggerByRtn))
            {
                ThrowError(m_oPiRepo.ErrInfo);
            }


        }

        /// <summary>
        /// Returns wiId together with every later step. Work items are gathered for each case in
        /// the chain reached from wiId's case, walking from the last entry back to the first. A
        /// later case that is not parallel to the starting case has its whole process deleted and
        /// its id added to delRcIds. A parallel case is skipped, and the starting case has its
        /// completed steps undone one by one until wiId is reached.
        /// </summary>
        void _UndoWithAllNextSteps(string wiId, ref  string delWiIds,ref string delRcIds,  ref cWorkItems wiSet,  ref cSaveResult saveResult)
        {

            string stepsToDel = "";
            string rcId = "";
             cWorkItem wi = m_oPiRepo.GetWi(wiId);
             rcId = wi.RcId;

            cWorkItemRepo repo = new cWorkItemRepo();
            repo.JoinTrans(this);


            // The list is seeded with the starting case before _GetTrans2RcIds extends it by ref.
            string nextRcIds = rcId;
            repo._GetTrans2RcIds(rcId, ref nextRcIds);


            string parallelRcIds = "";
            repo._GetParalleRcIds(wi.RcId, ref parallelRcIds);

            string[] rcIds = nextRcIds.Split(',');
            // Later entries are handled first; for example, "10,11,12" is processed as 12, then
            // 11, then 10.
            for (int i = rcIds.Length - 1; i >= 0; i--)
            {
                if (rcIds[i] != rcId && Pubfunc.ItemExists(rcIds[i],parallelRcIds, ","))
                {
                    continue;
                }
                // wiSet is rebuilt for each case, so after the loop the caller holds the set of
                // the last case processed.
                wiSet = new cWorkItems();
                // stepsToDel is never reset, so it accumulates across all cases.
                repo._GetAllNext(rcIds[i], ref stepsToDel, ref wiSet);
                if (wiSet.Count == 0)
                {
                    continue;
                }


                if (rcIds[i] != rcId && !Pubfunc.ItemExists(rcIds[i], parallelRcIds, ","))
                {
                    

                    // DeleteProc deletes the later case's process and may extend delWiIds; the
                    // case id is then queued for deletion.
                    this.DeleteProc(rcIds[i], ref delWiIds, ref saveResult);
                    Pubfunc.f_appItemToList(rcIds[i], ref delRcIds, ",");

                    continue;
                }

                // The ids are listed in wiSet index order. The loop below follows that order and
                // stops at wiId, so the set order decides which steps get undone.
                string _stepsToDel = "";
                for (int j = 0; j < wiSet.Count; j++)
                {
                    Pubfunc.f_appItemToList(wiSet.Item(j).WiId, ref _stepsToDel, ",", false);
                }

                string[] _ss = _stepsToDel.Split(',');
                cWorkItem _wi = null;
                //按顺序倒着还原流程

                for (int j = 0; j < _ss.Length; j++)
                {
                    // Steps already in delWiIds were released by an earlier undo and are skipped.
                    if (Pubfunc.f_itemExists(_ss[j], delWiIds, ","))
                    {
                        continue;
                    }

                    // wiSet is passed by ref to _Undo below and may change, so each id is
                    // rechecked against it.
                    if (!wiSet.ContainsKey(_ss[j]))
                    {
                        continue;
                    }

                    _wi = wiSet.Item(_ss[j]);
                    // For a parallel step other than the starting one, steps sharing its PrevWiIds
                    // are added to wiSet. Completed ones are undone recursively with their own
                    // next steps, using a fresh set, and each such step's in-memory State is set
                    // to wait.
                    if (_wi.WiType == CESEnum_wiType.ParallelWi && _wi.WiId != wiId)
                    {
                        //如果步骤是并行后，需要判断整个依赖网络
                        //如果同级依赖，也需要退回
                        cWorkItems _wis = new cWorkItems();
                        repo._GetNextSteps(_wi.PrevWiIds, ref _wis);

                        foreach (cWorkItem _wii in _wis)
                        {
                            // Skips the step itself and any entry whose id equals the whole
                            // PrevWiIds string.
                            if (_wii.WiId == _wi.WiId
                                || _wii.WiId == _wi.PrevWiIds)
                            {
                                continue;
                            }
                            if (!wiSet.ContainsKey(_wii.WiId))
                            {

                                wiSet.Add(_wii.WiId, _wii, 0);

                            }
                            if (_wii.State == CESEnum_wiState.wiState_Com)
                            {

                                cWorkItems dd = new cWorkItems();
                                this._UndoWithAllNextSteps(_wii.WiId, ref delWiIds, ref delRcIds, ref dd, ref saveResult);

                            }
                            _wii.State = CESEnum_wiState.wiState_Wait;
                        }
                    }

                    // A step that is not completed only has its in-memory sub-state reset to
                    // normal; it is not undone.
                    if (_wi.State != CESEnum_wiState.wiState_Com)
                    {
                        _wi.State1 = CESEnum_wiState1.wiState_Normal;
                        continue;
                    }

                    // wiSet is not null here, so _Undo skips the CanUndo_ load and its check and
                    // works on this set.
                    this._Undo(_wi.WiId, ref delWiIds,ref delRcIds,ref wiSet, ref saveResult, true, false, false, "");
                    // Reaching the starting step ends work on this case; later ids in _ss are left
                    // as they are.
                    if (_wi.WiId == wiId)
                    {
                        break;
                    }

                }
            }
        }


        public bool NextStepsHasCom(string wiId)
        {
            // Delegates to m_oPiRepo; the result reports whether any step after wiId is completed.
            return m_oPiRepo.NextStepsHasCom(wiId);
        }

        /// <summary>
        /// Deletes pending queue rows tied to the given work item ids from three tables, each
        /// limited to the login's app id. Short-message rows of type 1 and state 1 are matched by
        /// RelaId, mail rows of type 1 and state 0 by WiId, and IM rows of state 0 by SourceId.
        /// </summary>
        private void _DelSmAndMail(string wiIds, CLDBCommon.IDBAccessor dba)
        {
            string[] aWis = wiIds.Split(',');

            BOTable bo=new BOTable();
            // bo joins this transaction, so every batch delete is committed or ended with the
            // caller's work.
            bo.JoinTrans(this);
            bo.SetTableName("ES_SmQSend", "", "", "","ESSystem");
            bo.AddField("AppId", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("SmType", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("State", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("RelaId", ESDataTypes.ES_BIGINT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.SetFilter("AppId", this.m_oConnState.loginInfo.appId, "=");
            bo.SetFilter("SmType", 1, "=");
            bo.SetFilter("State", 1, "=");
            // Ids go into an "in" filter in batches of at most 2000 per Delete call. For example,
            // 4500 ids trigger deletes after the 2000th, the 4000th and the last id at index 4499.
            int batchCount = 0;
             
            for (int i=0;i< aWis.Length; i ++)
            {
                // The first id of each batch resets the RelaId filter with SetFilter; the
                // following ids are appended with AddValue2Filter.
                if (batchCount == 0)
                {
                    bo.SetFilter("RelaId", aWis[i], "in");
                }
                else
                {
                    bo.AddValue2Filter("RelaId", aWis[i]);
                }


                ++batchCount; 
                if (batchCount == 2000 || i == aWis.Length - 1)
                {
                    // A failed delete throws, so the remaining batches and tables are not
                    // processed.
                    if (!bo.Delete(true))
                    {
                        ThrowError(bo.ErrInfo);
                    }
                    batchCount = 0;
                }
            }

            // The same object is redirected to the mail queue; its State filter is 0 here, versus
            // 1 for short messages.
            bo.SetTableName("ES_MailQ", "", "", "", "ESSystem");
            bo.AddField("AppId", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("EmType", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("State", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("WiId", ESDataTypes.ES_BIGINT, "", "", 0, false, CESEnum_SysId.none,
               false, "", "", 0, false, true, "", 0, "", "", false);
            bo.SetFilter("AppId", this.m_oConnState.loginInfo.appId, "=");
            bo.SetFilter("EmType", 1, "=");
            bo.SetFilter("State", 0, "=");
            batchCount = 0;
            for (int i = 0; i < aWis.Length; i++)
            {
                if (batchCount == 0)
                {
                    bo.SetFilter("WiId", aWis[i], "in");
                }
                else
                {
                    bo.AddValue2Filter("WiId", aWis[i]);
                }


                batchCount++;
                if (batchCount == 2000 || i == aWis.Length - 1)
                {
                    if (!bo.Delete(true))
                    {
                        ThrowError(bo.ErrInfo);
                    }
                    batchCount = 0;
                }
            }


            // The IM queue is filtered only by app id and state; it has no type field.
            bo.SetTableName("ES_ImQ", "", "", "", "ESSystem");
            bo.AddField("AppId", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("State", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("SourceId", ESDataTypes.ES_BIGINT, "", "", 0, false, CESEnum_SysId.none,
               false, "", "", 0, false, true, "", 0, "", "", false);
            bo.SetFilter("AppId", this.m_oConnState.loginInfo.appId, "=");

            bo.SetFilter("State", 0, "=");
            batchCount = 0;
            for (int i = 0; i < aWis.Length; i++)
            {
                if (batchCount == 0)
                {
                    bo.SetFilter("SourceId", aWis[i], "in");
                }
                else
                {
                    bo.AddValue2Filter("SourceId", aWis[i]);
                }


                batchCount++;
                if (batchCount == 2000 || i == aWis.Length - 1)
                {
                    if (!bo.Delete(true))
                    {
                        ThrowError(bo.ErrInfo);
                    }
                    batchCount = 0;
                }
            }
        }

        #region 三个基本打开
        /// <summary>
        /// 用于卡片型录入/显示
        /// </summary>
        /// <param name="result"></param>
        /// <param name="rcId"></param>
        /// <param name="readOnly"></param>
        /// <param name="wiId"></param>
        /// <param name="noCheckAuth"></param>
        /// <returns></returns>
        public bool CaseOpen(ref  cOpenResult result, string rcId, 
            bool readOnly,string wiId = "",  bool noCheckAuth = false, bool noError = false, bool getFile = false
            ,string localPath="", bool onlyShowCompletedFlds = false
            , bool IgnoreNfsErr = false, bool   enableShareDoc=false, bool forExport=false)
        {


            // Per-open state is reset before any check. Unless noCheckAuth is set, a user id of 0
            // is rejected with 53168.
            ClearErr();
            this._InitVariables();

            this._InitAboutRuleNewCase();
            if (!noCheckAuth)
            {
                if (m_oOpUser.UserId == 0)
                {
                    this.ThrowError(53168);
                }
            }

            // m_iKb is handed back to qa_tamp in the finally block. Errors thrown before the try
            // below bypass that finally.
            this.m_iKb = modFile.qa_rdc(ref m_oConnState, m_oConnState.db, "", m_oOpUser.UserId);



            bool isWorkItemWiId = !string.IsNullOrEmpty(wiId);


            cRepCaseRepo currRepCaseRepo = new cRepCaseRepo();
            currRepCaseRepo.JoinTrans(this);
            cRepCase repCase = null;
            cWorkItemRepo wiRepo = null;
            cWorkItem oWorkItem = null;
            // CheckState fills repCase, whose rtId and locked flag are copied into result before
            // any authority check.
            currRepCaseRepo.CheckState(rcId,ref repCase);
            result.rtId = repCase.RtId;
            result.locked = repCase.Locked;
           
            // A case already attached to a work item can be opened for edit only through a wiId.
            // In this branch readOnly is false, so the code is 53112 + 1 = 53113.
            if (!String.IsNullOrEmpty(repCase.WiId) && !isWorkItemWiId && !readOnly)
            {
                this.ThrowError(53112+(!readOnly?1:0));
            }

            string wkRcIds = "";
            bool noRcId = false;
            bool rcAuthChecked = false;
            if (isWorkItemWiId)
            {
                wiRepo = new cWorkItemRepo();
                wiRepo.JoinTrans(this);
                if (!noCheckAuth)
                {
                    // With a wiId, authority is checked on the work item: 53114 is raised when
                    // readOnly is true and 53115 for edit.
                    bool resu = wiRepo.CheckOpenAuth_(wiId, m_oOpUser.UserId, readOnly, ref oWorkItem);
                    if (!resu)
                    {
                        this.ThrowError(53114 +(!readOnly?1:0));
                    }
                }
                else
                {

                    // With noCheckAuth, the work item is loaded without any permission check.
                    oWorkItem = wiRepo._GetOne(wiId);
                }



                result.piId = oWorkItem.PiId;
                result.wftId = oWorkItem.TId;
                result.wftName = oWorkItem.TName;
                result.isFirst = oWorkItem.First;
                result.logoutAfterCommit = oWorkItem.LogoutAfterCommit;
                result.saveRetData = oWorkItem.SaveRetData;
                result.taskReadOnly = oWorkItem.IfReadOnly;

                // noRcId is set when the item is completed, normal and saved, normal and returned
                // with First above 0, or normal with First equal to 1.
                noRcId = oWorkItem.State == CESEnum_wiState.wiState_Com
                || (oWorkItem.State == CESEnum_wiState.wiState_Normal && oWorkItem.State1 == CESEnum_wiState1.wiState_Save)
                || (oWorkItem.State == CESEnum_wiState.wiState_Normal && oWorkItem.State1 == CESEnum_wiState1.wiState_Back && oWorkItem.First > 0)
                || (oWorkItem.State == CESEnum_wiState.wiState_Normal && oWorkItem.State1 == CESEnum_wiState1.wiState_Normal && (oWorkItem.First == 1));

                //如果工作没有卡片，使用了excel清单
                if (noRcId)
                {
                    // Each created simple table's "_wi" table is then searched for rows with this
                    // work item id, and noRcId stays true only if some row exists. If no such
                    // table exists, sql stays empty and the value computed above is kept.
                    ESRtTables tabs = this._Case_GetTabs_(repCase.RtId);
                    string sql = "";
                    // Single quotes are doubled because wiId is embedded in the SQL as a literal.
                    string wiIdSql = wiId.Replace("'", "''");
                    foreach(ESRtTable tab in tabs)
                    {
                        if(tab.Style== CESEnum_TabStyle.simple && tab.Created)
                        {
                            if (sql == "")
                            {
                                sql = string.Format("select ExcelServerRCID from {0} where ExcelServerWiId='{1}'",
                                    SqlHelper.AddSquareBrackets(tab.Name + "_wi",m_oDba.DBMSType), wiIdSql);

                            }
                            else
                            {
                                sql += string.Format(" union all select ExcelServerRCID from {0} where ExcelServerWiId='{1}'",
                                    SqlHelper.AddSquareBrackets(tab.Name + "_wi",this.m_oDba.DBMSType), wiIdSql);
                            }
                        }
                    }
                    if (sql != "")
                    {
                        cESParams oParam = new cESParams();
                        noRcId= !m_oDba.ExecQuery(sql, oParam).eof;
                           
                    }
                }

                // A temp-saved state is reported only for edit opens.
                result.wiIsTempSaved = !readOnly & noRcId;



                

            }
            else if (!noCheckAuth)
            {
                // Without a wiId, case-level authority is checked instead. wkRcIds and
                // rcAuthChecked are then passed to case_getFldsHidden.
                cACMgr oACMgr = new cACMgr();
                oACMgr.Connect(st, "", m_sLocalDbKey, "");
                rcAuthChecked = true;
                wkRcIds = "";
                bool dd = oACMgr.OpenAuthForRcIdByUser_(ref wkRcIds, repCase.RtId, rcId, m_oOpUser.UserId, readOnly);
                if (!dd)
                {
                    this.ThrowError(53112 + (!readOnly ? 1 : 0));
                }
            }

            // An edit open is refused when another user has the case open, unless that user is
            // opening a read-only task. With enableShareDoc, it is refused only when the other
            // opening is editable.
            if (!readOnly && repCase.Opened)
            {
                if (repCase.OpenById != m_oOpUser.UserId)
                {
                    
                    if (!isWorkItemWiId || !oWorkItem.IfReadOnly)
                    {

                        if(!enableShareDoc ||
                            (enableShareDoc && repCase.OpenState==CESEnum_RcOpenState.OpenEditable))
                        {

                        
                            this.ThrowError(53108, repCase.OpenByName);
                        }
                    }
                }
            }



            bool transStarted = false;
            try
            {
                if (!readOnly)
                {
                    // Check-out happens for shared documents, for cases not yet opened, or when
                    // opening through a work item.
                    if (enableShareDoc || !repCase.Opened || (repCase.Opened & isWorkItemWiId))
                    {

                        // A failed check-out returns false without throwing, before the
                        // transaction has begun.
                        if (!this._CheckOut(ref result.openTime, rcId, enableShareDoc, wiId, repCase.RtId))
                        {
                            return false;
                        }
                    }
                }


                BeginTrans(ref transStarted);

                string rtId = repCase.RtId;


                // The random name identifies this open's local data and working directory and is
                // returned as result.kk.
                string kjName2005 = Pubfunc.GetRndName();
                result.kk = kjName2005;
                string workDir = DBHelper.GetKKWkDir(this.m_oConnState, kjName2005);




                //核心数据初始化
                string xlFileExample = "";
                string xlFileExt = "";
                string xlFileName = "";
                cTmpRepo repoTable = new cTmpRepo();
                repoTable.Connect(this.m_oConnState);

  
                // RefreshTmp_ fills in the template file name, the example file and the extension
                // used below.
                repoTable.RefreshTmp_(this.m_oSqliteDB, rtId,ref xlFileName, ref xlFileExample, ref xlFileExt, this.xlFileFormat);


                this.m_oSqliteDB.CreateLocalTable_();

                // Edit opens compute fill properties and locked fields; read-only opens set only
                // rtId and the base64 fields for all columns ("*").
                if (!readOnly)
                {
                    this.caseFillProp(rtId, m_oOpUser.UserId, result.wftId, true);
                    result.lockFlds = this.case_getFldsLocked(rtId, m_oFillProp.fldsHasAuth);
                }
                else
                {

                    m_oFillProp.rtId = rtId;
                    m_oFillProp.fldsBase64 = this.case_getFldsBase64_(rtId, "*");
                    this.case_FillProp2Local_();
                }

                result.hideFlds = case_getFldsHidden(rtId, m_oOpUser.UserId, result.wftId, onlyShowCompletedFlds, wiId, result.taskReadOnly,rcAuthChecked,wkRcIds);

                string xlFilePath;
                string xlFileNewExt;
                // When a download is needed, the file is named kk.ext in workDir. _LoadRCFile may
                // replace that name with the stored case file; otherwise the template is copied
                // under it.
                if (DBHelper.NeedDownLoadXlsFile(this.m_oConnState))
                {
                    xlFileNewExt = kjName2005 + "." + xlFileExt;
                    xlFilePath = workDir + Path.DirectorySeparatorChar + xlFileNewExt;
                    if (_LoadRCFile(rtId, rcId, ref xlFileNewExt, workDir))
                    {
                        xlFilePath = workDir + Path.DirectorySeparatorChar + xlFileNewExt;
                        result.withFile = true;
                    }
                    else
                    {
                        result.withFile = false;
                        System.IO.File.Copy(xlFileName, xlFilePath);
                    }

                    result.fileName = xlFilePath;


                }


                // When noRcId is set, the rows tied to the work item are read; otherwise an empty
                // wiId is passed.
                this._readData2local_rc(kjName2005,rtId, rcId, noRcId? wiId:"");


                //恢复数据初始值
                if (!readOnly)
                {
                    // Initial values are restored only for edit opens in which the user has
                    // authorized fields.
                    if (!string.IsNullOrEmpty(m_oFillProp.fldsHasAuth))
                    {
                        this.case_initData(rtId, kjName2005, m_oOpUser.UserId, m_oFillProp.fldsHasAuth, m_oConnState.loginInfo.sesId,rcId, ref result.changedFlds, wiId);
                    }
                }

                //文本框的初始值

                this.case_initData_formcontrol(result.rtId, result.kk);


                // Picture and link loading failures set result.nfsErr; with IgnoreNfsErr set, the
                // open continues without them.
                try
                {

                    this.m_oESPic.Db2Local_(CESEnum_PicOrLink.ePic, kjName2005, rcId, localPath, "", getFile, result.withFile,false, forExport);
                    this.m_oESPic.Db2Local_(CESEnum_PicOrLink.eLink, kjName2005, rcId, localPath, "", getFile, result.withFile);
                }
                catch (Exception ex)
                {
                    result.nfsErr = true;
                    if (!IgnoreNfsErr)
                    {
                        ThrowError(ex.Message);
                    }
                }

                // Temp pictures are loaded only for app number 2 under a web login.
                if (m_oConnState.loginInfo.appNo == 2 && m_oConnState.loginInfo.loginType == CESEnum_LoginType.logESWeb)
                {
                    repoTable.DB2Local_TmpPic(rtId);

                }
                currRepCaseRepo.case_getFormat2Local_(kjName2005,rcId);

                // The local store has its own commit, separate from the database transaction; a
                // failure throws with its description.
                if (!m_oDba2Local.CommitTrans())
                {
                    this.ThrowError(this.m_oDba2Local.errDescription);
                }


                if (isWorkItemWiId)
                {
                    wiRepo.JoinTrans(this);
                    // The work item is marked as opened by this user inside the transaction.
                    if (!wiRepo.SetWiOpened(wiId, m_oOpUser.UserId))
                    {
                        this.ThrowError(wiRepo.ErrDescription);
                    }
                }

                string log_sqlErrSummart;
                string log_sqlErr;
                log_sqlErrSummart = "";
                log_sqlErr = "";
                log_sqlErrSummart = this.GetErrMsg(53125);
                // The log detail joins the summary, the case description and the read-only or edit
                // text.
                log_sqlErr = log_sqlErrSummart + ", " + repCase.Desc + "," + (readOnly ? this.GetErrMsg(53152) : this.GetErrMsg(53153)) + "";
                DBHelper.LogAction(m_oDba, this.m_oConnState, log_sqlErrSummart, log_sqlErr, rtId, rcId, wiId, CESEnum_LogType.UserOperation);


                // The method's result is the outcome of the database commit.
                return CommitTrans(ref transStarted);
            }
            catch (Exception ex)
            {
                SetErr("Error in cESM.CaseOpen: " + ex.Message, CESEnum_ErrType.Customed, "");
                return false;
            }
            finally
            {
                this.EndTrans(transStarted);
                // The value obtained as m_iKb is returned here, along with result.rtId.
                modFile.qa_tamp(ref m_oConnState, m_oConnState.db, this.m_iKb, "", result.rtId);

            }
        }

        /// <summary>
        /// Returns true only when the local ES_TmpProp holds a row for rtId with SaveFile 1 and
        /// IgnoreFile 0, and m_oESPic then copies the stored case file into filePath, possibly
        /// changing fileName. A failed query throws.
        /// </summary>
        private bool _LoadRCFile(string rtId,string rcId, ref  string fileName, string filePath)
        {
            BOTable bo = new BOTable();
            bo.Connect(m_oDba2Local);
            bo.SetTableName("ES_TmpProp", "", "", "", "");
            bo.AddField("RtId", ESDataTypes.ES_BIGINT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("SaveFile", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
                false, "", "", 0, false, true, "", 0, "", "", false);
            bo.AddField("IgnoreFile", ESDataTypes.ES_INT, "", "", 0, false, CESEnum_SysId.none,
              false, "", "", 0, false, true, "", 0, "", "", false);
            bo.SetFilter("RtId", rtId, "=");
            bo.SetFilter("SaveFile", 1, "=");
            bo.SetFilter("IgnoreFile", 0, "=");
            if (!bo.GetOne("SaveFile"))
            {
                ThrowError(bo.ErrInfo);
            }


            if (bo.RecordNum == 0)
            {
                return false;
            }

            return m_oESPic.GetRcFileToLocal_(rcId, ref fileName, filePath);


        }

        /// <summary>
        /// 将数据库中的数据读取到本地，供操作使用
        /// 2017-11-20 新卡片显示程序改造/卡片显示5
        /// </summary>
        /// <param name="kk"></param>
        /// <param name="rtId"></param>
        /// <param name="rcId"></param>
        /// <param name="fromRcId"></param>
        /// <param name="useDbRn">是否使用数据库的rn，主要用于双击记录后打开 2017-9-23 20181124 增加此注释</param>
        private void _readData2local_rc (string kk, string rtId, string rcId, string wiId="",  bool fromRcId = false, bool useDbRn = false)
        {
            //insert table values


            ESRtTables tabs = this._Case_GetTabs_(rtId);

            // hasNextRow is passed by ref to every multi-row table, so its value carries over from
            // one table to the next.
            bool hasNextRow = false;


            foreach (ESRtTable tab in tabs)
            {


                // An uncreated simple table gets an empty record named after its id unless
                // fromRcId is set; for example, Id 7 gives "T7". Uncreated tables of other styles
                // are skipped.
                if (!tab.Created)
                {
                    if (tab.Style == CESEnum_TabStyle.simple)
                    {
                        if (!fromRcId)
                        {
                            m_oSqliteDB.AddEmptyRecord_($"T{tab.Id}", kk);
                        }
                    }
                   
                    continue;
                }

                // Simple, by-row, by-column and cross tables each have a reader; a table of any
                // other style is read by none.
                switch (tab.Style)
                {
                    case CESEnum_TabStyle.simple:
                        this._readData2Local_t_1(kk, tab, rcId, wiId, fromRcId);
                        break;

                    case CESEnum_TabStyle.byRow:
                    case CESEnum_TabStyle.byCol:
                        this._readData2Local_t_n(kk, tab, ref hasNextRow, rcId, wiId, fromRcId, 0, useDbRn);
                        break;
                    case CESEnum_TabStyle.cross:
                        this._readData2Local_t_x(kk, tab, rcId, wiId, fromRcId);
                        break;
                }


            }
        }

        #endregion
    }
