/*
 * Handles part of the workflow's work-item lifecycle. It fills placeholder masks in save prompts,
 * resolves user names, emails to-do users, and computes deadlines and reminder times. It also
 * sends deadline reminder mails and advances each item's next reminder, releases locked work
 * items, and force-stops cases. cProcInstRepo's helpers share its database handles (m_oDba,
 * m_oDba2Server, m_oDba2Local), the commit-info holder and a per-app messenger cache. cWfLink and
 * cWfLinks carry workflow links keyed by shape name and round-trip them through XML, keeping
 * removed routes in a separate dictionary.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using CLDBCommon;

    public partial class cProcInstRepo : BOSet1
    {
        #region message

        /// <summary>
        /// Replaces the masks in wi.SavePrompt in a fixed order: {vLastMask} with the previous
        /// tasks, {vCurMask} with the current task name, then {vNextMask} and {vNextUser} from the
        /// caller's next-task and next-user strings. Masks that do not occur in the prompt are left
        /// alone. Any exception in the next-task stage is caught, so the caller gets the prompt as
        /// it stood after the {vCurMask} step.
        /// </summary>
        private string _GetSavePrompt(cWorkItem wi, string nextTaskNames, string nextUserIds)
        {
            string sPrompt = wi.SavePrompt;

            if (sPrompt.IndexOf("{vLastMask}") >= 0)
            {
                sPrompt = sPrompt.Replace("{vLastMask}",
                    m_oWiRepo.getLastTasks_(wi.WiId));
            }

            if (sPrompt.IndexOf("{vCurMask}") >= 0)
            {
                sPrompt = sPrompt.Replace("{vCurMask}",
                    wi.TName);
            }

            // Only the next-task stage is guarded; a failure here leaves sPrompt with the last and
            // current masks already replaced.
            try
            {
                if (sPrompt.IndexOf("{vNextMask}") >= 0)
                {
                    if (sPrompt.IndexOf("{vNextUser}") >= 0)
                    {
                        string sTemp = "";
                        // Task names are comma-separated while user groups are pipe-separated, one
                        // group per task; for example "A,B" with "1,2|3" gives tasks A and B with
                        // users "1,2" and "3".
                        string [] nmasks = nextTaskNames.Split(',');
                        string[] ids = nextUserIds.Split('|');

                        // With several next tasks, the whole prompt is repeated once per task, and
                        // ids[i] must exist for every task index. If there are fewer user groups
                        // than tasks, the out-of-range index is caught below and the unmodified
                        // prompt is returned.
                        if (nmasks.Length > 1)
                        {
                            for (int i = 0; i < nmasks.Length; ++i)
                            {
                                // Each copy of the prompt gets its own task name and that task's
                                // user names. For "Next {vNextMask}: {vNextUser}" with the example
                                // above, this yields "Next A: <names of 1,2>" and "Next B: <name
                                // of 3>", appended to sTemp with CRLF as the separator.
                                Pubfunc.f_appItemToList(sPrompt.Replace("{vNextMask}",
                                                        nmasks[i]).Replace("{vNextUser}",
                                                        _getUserNames(ids[i])),
                                                        ref sTemp, "\r\n");
                            }

                            sPrompt = sTemp;
                        }
                        else
                        {
                            // With a single task, the user string is passed as it is, so it must
                            // be a plain comma list for _getUserNames' pattern to accept it.
                            sPrompt = sPrompt.Replace("{vNextMask}",
                                    nextTaskNames);
                            sPrompt = sPrompt.Replace("{vNextUser}",
                                _getUserNames(nextUserIds));
                        }
                    }
                    else
                    {
                        sPrompt = sPrompt.Replace("{vNextMask}",
                            nextTaskNames);
                    }
                }
                else
                {
                    // Without {vNextMask}, all user groups are merged into one comma list by
                    // turning "|" into ",", so "1,2|3" becomes "1,2,3".
                    if (sPrompt.IndexOf("{vNextUser}") >=0 &&
                        !string.IsNullOrEmpty(nextUserIds))
                    {
                        sPrompt = sPrompt.Replace("{vNextUser}",
                            _getUserNames(nextUserIds.Replace("|",",")));
                    }
                }
            }
            catch (Exception e)
            {
                //do nothing   
            }

            return sPrompt;
        }

        /// <summary>
        /// Returns the comma-joined names of the given users whose AccState is below 2, read
        /// through m_oDba2Server. The result is empty for null or empty input and for any input
        /// that is not a list of integers.
        /// </summary>
        private string _getUserNames(string userIds)
        {
            if (string.IsNullOrEmpty(userIds)) { return ""; }

            // Only comma-separated, optionally negative integers with surrounding whitespace pass,
            // e.g. " 5, -1,12". Anything else, including "|" separators, returns an empty string
            // before any SQL is built.
            if (!Regex.IsMatch(userIds, @"^\s*-?\d+\s*(,\s*-?\d+\s*)*$")) { return ""; }

            string sSql = "select UserName from ES_User where UserId in ({0}) and AccState < 2";

            // The id list is spliced directly into the IN clause, which is why the pattern check
            // above must run first.
            sSql = string.Format(sSql, userIds);

            cESParams prms = new cESParams();

            using (IESRecordset rs = m_oDba2Server.ExecQuery(sSql, prms, ""))
            {
                // Column 0 of every returned row is joined with commas.
                return DBHelper.LinkFldValue(rs, 0, ",");
            }
        }

        /// <summary>
        /// Same rules as _getUserNames but returns the ids themselves, which filters the input list
        /// down to users whose AccState is below 2.
        /// </summary>
        private string _getUserRemoveStop(string userIds)
        {
            if (string.IsNullOrEmpty(userIds)) { return ""; }

            if (!Regex.IsMatch(userIds, @"^\s*-?\d+\s*(,\s*-?\d+\s*)*$")) { return ""; }

            string sSql = "select UserId from ES_User where UserId in ({0}) and AccState < 2";

            sSql = string.Format(sSql, userIds);

            cESParams prms = new cESParams();

            using (IESRecordset rs = m_oDba2Server.ExecQuery(sSql, prms, ""))
            {
                return DBHelper.LinkFldValue(rs, 0, ",");
            }
        }

        /// <summary>
        /// Notifies the other to-do users of a work item. It collects their ids and contact info,
        /// loads case variables into a cRuleAgent, and, when the task sends email with a befill
        /// notice, queues one notice mail addressed to all of their non-empty addresses. It returns
        /// early when there are no such users or no addresses.
        /// </summary>
        private void _makeEmailToWitodo(CESType_Operator opUser, cWfTask wft, cWorkItem wi, string kk, string rcDesc)
        {
            string sSql;
            string strIDs = "";
            ESUsers users;
            ESUserRepo oUserRepo;
            string strUsers;

            // The acting operator (opUser) is excluded, and only users with accState below 2 are
            // kept.
            sSql = "select a.* from ES_Witodo a,ES_User b " +
                " where a.WiId = ? and b.userId = a.userId and b.accState < 2" +
                " and a.userId <> ? order by a.wiId,a.userId";

            cESParams prms = new cESParams();

            prms.SetText(0, "WiId", wi.WiId, false, false,"=");
            prms.SetInt(1, "userId", opUser.UserId, false, "=");

            IESRecordset uRs = m_oDba.ExecQuery(sSql, prms);

            // No recipients means no contact lookup and no mail.
            if (uRs.rowCount == 0) { return; }

            for (int i = 0; i < uRs.rowCount; ++i)
            {
                int iTId;

                iTId = uRs.get_fieldsInt("userId");

                // Builds a comma list of user ids for GetContactInfo_.
                Pubfunc.f_appItemToList(iTId.ToString(), ref strIDs);

                uRs.MoveNext();
            }

            oUserRepo = new ESUserRepo();

            oUserRepo.Connect(m_oDba);

            users = oUserRepo.GetContactInfo_(strIDs);

            // A null result is reported through ThrowError with the repository's error info.
            if (users == null)
            {
                ThrowError(oUserRepo.ErrInfo);
            }

            if (users.Count == 0) { return; }

            strUsers = "";

            foreach (ESUser user in users)
            {
                Pubfunc.f_appItemToList(user.Name, ref strUsers);
            }

            // The rule agent resolves the notice templates; the variables added below are the
            // values those templates can reference.
            cRuleAgent oCra = new cRuleAgent();

            oCra.Connect(m_oConnState, "", m_sLocalDbKey);
            oCra.InitForApp(wft.RtId, opUser.UserId, wi.RcId, kk, wft.TName, null,null,true);
            oCra.CurrentWiInfo_.Clear();
            oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_tmpName, wft.RtName);
            oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_currentTask, wft.TName);
            oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_caseDesc, rcDesc);
            oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_CreBy, wi.CreByName);
            // Dates on or before 1900-01-01 count as "no deadline" and are replaced by resource
            // message 35543.
            oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_DlDate, wi.DlDate > new DateTime(1900, 1, 1) ?
                                    wi.DlDate.ToString() : GetErrMsg(35543));
            oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_userTodo, strUsers);
            oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_ComBy, opUser.UserName);

            string strM2CNo, strBodyNo, sSubj, sBody;

            strM2CNo = "";
            strBodyNo = "";

            sSubj = "";
            sBody = "";

            if (wft.IfSendEmail)
            {
                // Mail is built only when the task has a befill notice configured.
                if (wft.Notices.ContainsId((int)CESEnum_wftNoticeType.befill))
                {
                    string strEmail = "";

                    foreach (ESUser user in users)
                    {
                        if (!string.IsNullOrEmpty(user.Email))
                        {
                            Pubfunc.f_appItemToList(user.Email, ref strEmail);
                        }
                    }

                    // Users without an email address are skipped; if none remain, nothing is
                    // queued.
                    if (string.IsNullOrEmpty(strEmail)) { return; }

                    // Gets the subject and body spec numbers; GetIndexSpec_ falls back to resource
                    // messages 35554 and 35553, formatted with the task name, as the defaults.
                    wft.Notices.GetSpec_(CESEnum_wftNoticeType.befill, ref strM2CNo, ref strBodyNo);
                    sBody = oCra.GetIndexSpec_(strBodyNo, ResourceExternal.ErrMsg(35553, wft.TName));
                    sSubj = oCra.GetIndexSpec_(strM2CNo, ResourceExternal.ErrMsg(35554, wft.TName));

                    _CreateWi_Notice_Mail(wi.WiId, strEmail, sSubj, sBody, wi.RcId);
                }
            }
        }

        /// <summary>
        /// Computes a task's deadline into dlDate and, when reminders are on, the reminder time
        /// into rmdTime. Both are ref parameters and are left untouched on early returns. kk is
        /// passed through to the local field lookup for field-based deadlines.
        /// </summary>
        void _CalcDeadLine(cWfTask wft, ref DateTime dlDate, ref DateTime rmdTime, string kk = "")
        {
            // No deadline type means neither value is changed.
            if (wft.DLType.IfDeadLine == CESEnum_wfdlType.none) { return; }

            if (wft.DLType.IfDeadLine == CESEnum_wfdlType.fldtime)
            {
                Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                ESRtTableRepo oTableRepo = new ESRtTableRepo();

                // For field-based deadlines, the deadline is read from the case's local data. The
                // value comes from column "F" + DlRtfId; for example, DlRtfId 7 reads "F7".
                oTableRepo.GetLocalData_(wft.RtId, Convert.ToString(wft.DLType.DlRtfId),kk,
                                                ref row, false, m_oDba2Local);

                string strrtfField = "F" + wft.DLType.DlRtfId;

                // A missing or null field returns early, so no reminder time is computed either. A
                // non-date value makes Convert.ToDateTime throw.
                if (!row.ContainsKey(strrtfField) ||
                    row[strrtfField] == null)
                {
                    return;
                }

                if (row.ContainsKey(strrtfField))
                {
                    dlDate = Convert.ToDateTime(row[strrtfField]);
                }
            }
            else if (wft.DLType.IfDeadLine == CESEnum_wfdlType.timePoint)
            {
                // A fixed point in time is used as it is.
                dlDate = wft.DLType.DlTime;
            }
            else
            {
                // Relative deadlines use the database's dates. Interval counts from dtSysDate;
                // other types count from dtOld and then take the time of day from DlTime.
                DateTime dtOld = new DateTime();
                DateTime dtSysDate = DateTime.Now;

                DBHelper.GetSysDate(m_oDba, ref dtOld, ref dtSysDate);
                DateTime dtStart = (wft.DLType.IfDeadLine == CESEnum_wfdlType.Interval ? dtSysDate : dtOld);
                DateTime dtEnd = dtSysDate;

                // Example: Interval, tuHour, TdNum 3, with a system date of 10:00 gives a deadline
                // of 13:00. An unmatched unit leaves dtEnd at the system date.
                switch (wft.DLType.TdUnit)
                {
                    case CESEnum_wftimeUnit.tuMinute:
                        dtEnd = dtStart.AddMinutes(wft.DLType.TdNum);
                        break;
                    case CESEnum_wftimeUnit.tuHour:
                        dtEnd = dtStart.AddHours(wft.DLType.TdNum);
                        break;
                    case CESEnum_wftimeUnit.tuDay:
                        dtEnd = dtStart.AddDays(wft.DLType.TdNum);
                        break;
                    case CESEnum_wftimeUnit.tuWeek:
                        dtEnd = dtStart.AddDays(wft.DLType.TdNum * 7);
                        break;
                    case CESEnum_wftimeUnit.tuMonth:
                        dtEnd = dtStart.AddMonths(wft.DLType.TdNum);
                        break;
                    default:
                        break;
                }

                if (wft.DLType.IfDeadLine == CESEnum_wfdlType.Interval)
                {
                    dlDate = dtEnd;
                }
                else
                {
                    // For non-interval types, only the date part of dtEnd is kept and the clock
                    // time comes from DlTime. For example, 3 days later at DlTime 17:30 gives that
                    // day at 17:30.
                    dlDate = new DateTime(dtEnd.Year, dtEnd.Month, dtEnd.Day,
                                        wft.DLType.DlTime.Hour, wft.DLType.DlTime.Minute, wft.DLType.DlTime.Second);
                }
            }

            // The reminder is the deadline minus RmdNum units. An unmatched unit leaves rmdTime as
            // the caller passed it.
            if (wft.DLType.IfRemind != CESEnum_wfrmdManner.none) //计算提醒时间
            {
                switch (wft.DLType.RmdUnit)
                {
                    case CESEnum_wftimeUnit.tuMinute:
                        rmdTime = dlDate.AddMinutes(-1 * wft.DLType.RmdNum);
                        break;
                    case CESEnum_wftimeUnit.tuHour:
                        rmdTime = dlDate.AddHours(-1 * wft.DLType.RmdNum);
                        break;
                    case CESEnum_wftimeUnit.tuDay:
                        rmdTime = dlDate.AddDays(-1 * wft.DLType.RmdNum);
                        break;
                    case CESEnum_wftimeUnit.tuWeek:
                        rmdTime = dlDate.AddDays(-1* wft.DLType.RmdNum * 7);
                        break;
                    case CESEnum_wftimeUnit.tuMonth:
                        rmdTime = dlDate.AddMonths(-1 * wft.DLType.RmdNum);
                        break;
                }

                // A reminder already in the past is moved to the current local time, not the
                // database time.
                if (rmdTime < DateTime.Now) { rmdTime = DateTime.Now; }

                // When a reminder window is set, the time is moved into it on the same day. With a
                // 09:00–18:00 window, 07:15 becomes 09:00 and 20:30 becomes 09:00 the next day.
                if (wft.DLType.IfRmdTime)
                {
                    DateTime startTime = new DateTime(rmdTime.Year, rmdTime.Month, rmdTime.Day,
                                                        wft.DLType.RmdStartTime.Hour, 
                                                        wft.DLType.RmdStartTime.Minute, 
                                                        wft.DLType.RmdStartTime.Second);

                    DateTime endTime = new DateTime(rmdTime.Year, rmdTime.Month, rmdTime.Day,
                                                        wft.DLType.RmdEndTime.Hour, 
                                                        wft.DLType.RmdEndTime.Minute, 
                                                        wft.DLType.RmdEndTime.Second);

                    if (rmdTime.CompareTo(startTime) < 0) { rmdTime = startTime; }
                    else if(rmdTime.CompareTo(endTime) > 0) { rmdTime = startTime.AddDays(1); }
                }
            }
        }

        /// <summary>
        /// Resets every field of the shared m_oCommitInfo to an empty string before a new commit
        /// gathers its data.
        /// </summary>
        void _InitCommitInfo()
        {
            m_oCommitInfo.lastTaskName = "";
            m_oCommitInfo.nextTaskNames = "";
            m_oCommitInfo.nextUserIds = "";
            m_oCommitInfo.openIds = "";
            m_oCommitInfo.nextUserIdsGroup = "";
        }

        #region autoCommit
        /// <summary>
        /// 取出按工作流规则自动提交的记录,服务端或者客户端的
        /// </summary>
        /// <param name="autoCommitOnServer">按工作流规则触发,true: 服务端 false:客户端</param>
        /// <returns></returns>
        internal BOTable GetWisCommitByURule_(bool autoCommitOnServer)
        {
            // Reuses the shared ES_v_WiAutoCommit sub-table. The returned object is that same
            // instance, so a later call clears the rows the caller holds.
            BOTable boWiAutCommit = (BOTable)SubTable("ES_v_WiAutoCommit");

            boWiAutCommit.ClearValuesAndFilter();

            // Server mode selects rows whose AutoCommitType equals manual, ordered by RtId, WiId
            // and OrdNum.
            if (autoCommitOnServer)
            {
                boWiAutCommit.SetFilter("AutoCommitType", (int)CESEnum_wfOccupyRefreshType.manual, "=", null);

                if (!boWiAutCommit.GetList(false, "", "RtId, WiId, OrdNum", false, 0))
                {
                    ThrowError(boWiAutCommit.ErrInfo);
                }
            }
            else
            {
                // Client mode selects every other AutoCommitType, ordered by RtId and WiId only.
                boWiAutCommit.SetFilter("AutoCommitType", (int)CESEnum_wfOccupyRefreshType.manual, "<>", null);

                if (!boWiAutCommit.GetList(false, "", "RtId, WiId", false, 0))
                {
                    ThrowError(boWiAutCommit.ErrInfo);
                }

                // After reading the client list, CommitByDataWriter flags 1 and 2 are reset to 0,
                // each in its own committed statement.
                string strSql = "update ES_RepCase set CommitByDataWriter = 0 where CommitByDataWriter = 1";
                m_oDba.ExecSql(ref strSql);
                m_oDba.CommitTrans();

                strSql = "update ES_RepCase set CommitByDataWriter = 0 where CommitByDataWriter = 2";
                m_oDba.ExecSql(ref strSql);
                m_oDba.CommitTrans();
            }


            return boWiAutCommit;
        }
        #endregion autoCommit

        #region addMask

        /// <summary>
        /// Holds the ids, key, to-do users and description of a form being added for a task; all
        /// strings default to empty.
        /// </summary>
        private class cNewFormInfo
        {
            public int wftId;
            public string kk = "";
            public string wiId = "";
            public string rcId = "";
            public string todoUserIds = "";
            public string rcDesc = "";
        }
        #endregion addMask

        /// <summary>
        /// Names and ids gathered while committing a work item. The pipe-separated next user groups
        /// used by _GetSavePrompt come from nextUserIds.
        /// </summary>
        private class cCommitInfo
        {
            public string lastTaskName = "";
            public string nextTaskNames = "";
            public string nextUserIds = "";
            public string openIds = "";
            public string nextUserIdsGroup = "";
        }
        #endregion message

        internal class TestTask
        {
            public int starter;
            public string coms = "";
            public string val = "";
        }

        internal cWorkItem GetWi(string wiId)
        {
            return m_oWiRepo._GetOne(wiId);
        }

        /// <summary>
        /// Unlocks a work item inside a transaction. It copies the case data back into the item's
        /// tables, clears the lock state and the commit-by fields, refreshes the case state, and
        /// logs the action. It returns the commit result, or false after any exception, with the
        /// error stored through SetErr.
        /// </summary>
        internal bool ReleaseWorkItem_(string wiId)
        {
            // Tracks whether BeginTrans opened its own connection; RollbackTrans, CommitTrans and
            // EndTrans all use it so an outer transaction is not ended here.
            bool isSelfConnexion = false;

            try
            {
                // The lookup runs before BeginTrans. If it throws, the catch still calls
                // RollbackTrans, with isSelfConnexion still false.
                cWorkItem wi = GetWi(wiId);
                ESRtTables rtts;


                rtts = this._GetRtts(wi.RtId);

                BeginTrans(ref isSelfConnexion);

                // 从rtt中解析新的数据并返回Witem数据
                foreach (ESRtTable rt in rtts)
                {
                    // Only tables that have been created receive the case-to-work-item data copy.
                    if (rt.Created)
                    {
                        _DealData_Rc2Wi(rt, wi.RcId, wi.WiId);
                    }
                }

                BOTable boWi = (BOTable)SubTable("ES_WorkItem");

                boWi.ClearValuesAndFilter();
                boWi.SetFilter("WiId", wi.WiId, "=", null);
                // The lock state goes back to noLock, and both commit-by ids and names are
                // cleared, so the item can be opened again.
                boWi.SetFldValue("State1", (int)CESEnum_wfLockState.noLock);
                boWi.SetFldValue("ComBy", 0);
                boWi.SetFldValue("ComByName", "");
                boWi.SetFldValue("ComBy_A", 0);
                boWi.SetFldValue("ComByName_A", "");

                if (
                    !boWi.UpdateByFilter("State1,ComBy,ComByName,ComBy_A,ComByName_A", -1)
                    )
                {
                    ThrowError(boWi.ErrInfo);
                }

                // Refreshes the case state after the unlock so it reflects the released item.
                _RefreshRcState(wi.RcId, wi.WiId);

                DBHelper.LogAction(m_oDba,m_oConnState,
                    GetErrMsg(35535),
                    GetErrMsg(35536, wiId),
                    "", "", wiId, CESEnum_LogType.UserOperation);

                //不在外面提交，可能单独调用的
                return CommitTrans(ref isSelfConnexion);
            }
            catch (Exception e)
            {
                SetErr("Error in cProcInstRepo.ReleaseWorkitem: " + e.Message, CESEnum_ErrType.Customed, "");
                RollbackTrans(ref isSelfConnexion);

                return false;
            }
            finally
            {
                EndTrans(isSelfConnexion);
            }
        }

        /// <summary>
        /// Sends deadline reminder mails for the given work items. It loads their tasks and
        /// templates in bulk, queues one mail per item that has a MailTo address, and advances each
        /// item's RmdTime. It always returns true; failures surface as exceptions.
        /// </summary>
        internal bool MakeReminderMails(cWorkItems wis)
        {
            string sTIds = "";

            // Task ids are collected first so all tasks are fetched in one GetTasksByTids call.
            foreach (cWorkItem wi in wis)
            {
                Pubfunc.f_appItemToList(wi.TId.ToString(), ref sTIds);
            }

            cWorkflowRepo oWfRepo = new cWorkflowRepo();

            oWfRepo.Connect(st);

            cWfTasks wfts = oWfRepo.GetTasksByTids(sTIds);

            cTmpRepo oTRepo = new cTmpRepo();

            oTRepo.Connect(st);

            cTmps tmps = oTRepo.GetAll("", 0);

            ESRtTableRepo oTableRepo = new ESRtTableRepo();

            oTableRepo.Connect(st);

            cRuleAgent oCra = new cRuleAgent();

            oCra.Connect(m_oConnState);

            string strM2CNo, strBodyNo, sSubj, sBody;

            strM2CNo = "";
            strBodyNo = "";

            sSubj = "";
            sBody = "";

            foreach (cWorkItem wi in wis)
            {
                // Items without a recipient get neither a mail nor a RmdTime update.
                if (!string.IsNullOrEmpty(wi.MailTo))
                {
                    cWfTask wft = wfts.ItemById(wi.TId);

                    ESRtTables rtts = oTableRepo.GetRtTablesOnRt(wft.RtId, false);

                    // The case creator is passed as the acting user, and the case's tables are
                    // passed so templates can read case data.
                    oCra.InitForApp(wft.RtId, wi.CreBy, wi.RcId, "", wft.TName, rtts);

                    oCra.CurrentWiInfo_.Clear();
                    // The template name comes from the task's RtId in the full template list. A
                    // task whose RtId is not in that list fails here.
                    oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_tmpName, tmps.Item(wft.RtId).RtName);
                    oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_currentTask, wft.TName);
                    oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_caseDesc, wi.Desc);
                    oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_CreBy, wi.CreByName);
                    oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_DlDate,
                                            wi.DlDate > new DateTime(1900, 1, 1) ? wi.DlDate.ToString() : GetErrMsg(35543));
                    oCra.CurrentWiInfo_.Add(RulePubFunc.cst_SysVar_userTodo, wi.TodoUsers);

                    // Uses the deadLine notice spec; the defaults when a spec is empty are
                    // resource messages 35557 and 35556 with the task name.
                    wft.Notices.GetSpec_(CESEnum_wftNoticeType.deadLine, ref strM2CNo, ref strBodyNo);

                    sBody = oCra.GetIndexSpec_(strBodyNo, ResourceExternal.ErrMsg(35556, wft.TName));
                    sSubj = oCra.GetIndexSpec_(strM2CNo, ResourceExternal.ErrMsg(35557, wft.TName));

                    _CreateWi_Notice_Mail(wi.WiId, wi.MailTo, sSubj, sBody, wi.RcId);

                    // Advances the reminder right after queuing the mail, so the same item is not
                    // reminded again until its next RmdTime.
                    UpdReminderTime(wi, wft);
                }
            }

            // One commit covers all mails and RmdTime updates made in the loop.
            m_oDba.CommitTrans();

            return true;
        }

        /// <summary>
        /// Writes the next reminder time of a work item. A once reminder sets RmdTime to null; a
        /// repeatedly reminder adds ReNum units to the current RmdTime and fits the result into the
        /// reminder window.
        /// </summary>
        private void UpdReminderTime(cWorkItem wi, cWfTask wft)
        {
            BOTable boWi = (BOTable)SubTable("ES_WorkItem");

            boWi.ClearValuesAndFilter();
            boWi.SetFilter("WiId", wi.WiId, "=", null);

            if (wft.DLType.IfRemind == CESEnum_wfrmdManner.once) { // 如果只需提醒一次，设为空
                boWi.SetFldValue("RmdTime", null, 0, false, null, Enum_FldValueState.isNull);
            }
            else if (wft.DLType.IfRemind == CESEnum_wfrmdManner.repeatedly)
            {
                // Counts from the stored reminder time, not from now. For example, RmdTime 17:00
                // plus ReNum 2 hours is 19:00, and unlike _CalcDeadLine the result is not raised
                // to the current time.
                DateTime dtDeadLine = wi.RmdTime;
                DateTime dtChanged = DateTime.Now;

                switch (wft.DLType.ReUnit)
                {
                    case CESEnum_wftimeUnit.tuMinute:
                        dtChanged = dtDeadLine.AddMinutes(wft.DLType.ReNum);
                        break;
                    case CESEnum_wftimeUnit.tuHour:
                        dtChanged = dtDeadLine.AddHours(wft.DLType.ReNum);
                        break;
                    case CESEnum_wftimeUnit.tuDay:
                        dtChanged = dtDeadLine.AddDays(wft.DLType.ReNum);
                        break;
                    case CESEnum_wftimeUnit.tuWeek:
                        dtChanged = dtDeadLine.AddDays(wft.DLType.ReNum * 7);
                        break;
                    case CESEnum_wftimeUnit.tuMonth:
                        dtChanged = dtDeadLine.AddMonths(wft.DLType.ReNum);
                        break;
                    default:
                        // Repeating reminders need a known unit; any other value is reported
                        // through ThrowError.
                        ThrowError("unknown ReUnit " + ((int)wft.DLType.ReUnit));
                        break;
                }


                // Same window rule as _CalcDeadLine. With 09:00–18:00, the 19:00 from the example
                // becomes 09:00 the next day.
                if (wft.DLType.IfRmdTime)
                {
                    DateTime startTime = new DateTime(dtChanged.Year, dtChanged.Month, dtChanged.Day, 
                                                        wft.DLType.RmdStartTime.Hour,
                                                        wft.DLType.RmdStartTime.Minute,
                                                        wft.DLType.RmdStartTime.Second);

                    DateTime endTime = new DateTime(dtChanged.Year, dtChanged.Month, dtChanged.Day, 
                                                        wft.DLType.RmdEndTime.Hour,
                                                        wft.DLType.RmdEndTime.Minute,
                                                        wft.DLType.RmdEndTime.Second);

                    if (dtChanged.CompareTo(startTime) < 0) { dtChanged = startTime; }
                    else if(dtChanged.CompareTo(endTime) > 0) { dtChanged = startTime.AddDays(1); }
                }

                boWi.SetFldValue("RmdTime", dtChanged);

            }

            // Updates only RmdTime for the single work item chosen by the WiId filter.
            if (!boWi.UpdateByFilter("RmdTime", -1))
            {
                ThrowError(boWi.ErrInfo);
            }
        }

        #region stop

        /// <param name="rcIds">用逗号分割的一组rcId</param>
        /// <param name="wiIds">返回所有生成的todo wiId</param>
        public bool StopProc(string rcIds, ref string wiIds)
        {
            // Force-stops the given cases. It removes their queued messages and copies data into
            // each open to-do item. It then archives and deletes the to-do rows, marks open work
            // items done by the current user, completes virtual items and closes the workflow
            // cases. It always returns true, and the ids of the stopped to-do items are appended
            // to wiIds.
            cESParams prms = new cESParams();

            string sSql = "";

            // Turns the comma list into quoted SQL literals with single quotes doubled; for
            // example, a,b becomes 'a','b'.
            string sRcIds = "'" + rcIds.Replace("'", "''").Replace(",", "','") + "'";

            // Deletes queued messages whose SourceId is a work item of these cases, limited to the
            // current appId.
            sSql = "delete from ESSystem..ES_ImQ";
            sSql += " where exists(select 1 from ES_WorkItem where ESSystem..ES_ImQ.SourceId = ES_WorkItem.wiId"
                + " and rcId in (" + sRcIds + "))";

            sSql += " and AppId=" + st.loginInfo.appId;

            // SQL Server uses the "ESSystem.." prefix; other database systems use a single dot.
            if (m_oDba.DBMSType != DBMSTypes.wh_sqlserver)
            {
                sSql = sSql.Replace("ESSystem..", "ESSystem.");
            }

            m_oDba.ExecSql(ref sSql, prms, null);

            // Unknown case ids are skipped without error.
            foreach (string id in rcIds.Split(','))
            {
                cRepCase oRc = m_oRcRepo.GetOne(id);

                if (oRc != null)
                {
                    string rtId = oRc.RtId;
                    string sWiTodo = m_oWiRepo.GetTodoWiId(id);

                    if (!string.IsNullOrEmpty(sWiTodo))
                    {
                        string[] wiOne = sWiTodo.Split(',');

                        foreach (string idWi in wiOne)
                        {
                            // Each open to-do item receives a copy of the data from the case's
                            // latest finished item.
                            _DealData_StopProcInsertWi(rtId, idWi);
                        }

                        // The case's last filler becomes the current user, and its WiId becomes
                        // the last id in the to-do list; for "w1,w2" that is w2.
                        sSql = "update ES_RepCase set lstFiller=?, lstFillerName=?, lstFillDate=?, WiId=? where rcId='{0}'";
                        sSql = string.Format(sSql, id.Replace("'", "''"));

                        prms.Clear();
                        DBHelper.SetCol(ref prms, "lstFiller", m_oConnState.loginInfo.userId, ESDataTypes.Int);
                        DBHelper.SetCol(ref prms, "lstFillerName", m_oConnState.loginInfo.userName, ESDataTypes.VarChar);
                        DBHelper.SetCol(ref prms, "lstFillDate", DateTime.Now, ESDataTypes.DateTime);
                        DBHelper.SetCol(ref prms, "WiId", wiOne[wiOne.Length - 1], ESDataTypes.VarChar);

                        m_oDba.ExecSql(ref sSql, prms, null);

                        Pubfunc.f_appItemToList(sWiTodo.ToString(), ref wiIds);
                    }
                }
            }

            // Copies the to-do rows to ES_Witodo_Done before the delete below, so the assignments
            // are kept.
            sSql = "insert into ES_Witodo_Done (WiId,UserId) select WiId,UserId "
                    + " from ES_Witodo where exists(select 1 from ES_WorkItem where ES_Witodo.wiId = ES_WorkItem.wiId"
                    + " and rcId in (" + sRcIds + ") and state between 0 and 1)";

            m_oDba.ExecSql(ref sSql, prms, null);

            // Must run before the work-item update below. Both statements select items with state
            // 0 or 1, which that update changes to 2.
            sSql = "delete from ES_Witodo where exists(select 1 from ES_WorkItem where ES_Witodo.wiId = ES_WorkItem.wiId"
                    + " and rcId in (" + sRcIds + ") and state between 0 and 1)";

            m_oDba.ExecSql(ref sSql, prms, null);

            // Open items become state 2 with the lock cleared. The closer's name is the current
            // user's name with resource name 35549 in parentheses.
            sSql = "update ES_WorkItem set state=2, state1=0, ComBy=?, ComByName=?, ComDate=? where rcId in ("
                    + sRcIds + ") and state between 0 and 1";

            prms.Clear();
            DBHelper.SetCol(ref prms, "ComBy", m_oConnState.loginInfo.userId, ESDataTypes.Int);
            DBHelper.SetCol(ref prms, "ComByName", m_oConnState.loginInfo.userName + "(" + ResourceExternal.Name(35549) + ")",
                                                                                        ESDataTypes.VarChar);
            DBHelper.SetCol(ref prms, "ComDate", DateTime.Now, ESDataTypes.DateTime);

            m_oDba.ExecSql(ref sSql, prms, null);

            // Virtual items of type WfToWiImportant are marked complete by setting SubWiComp equal
            // to SubWiNum.
            sSql = "update ES_VirtualWi set state=2, SubWiComp=SubWiNum from ES_WorkItem where rcId in ("
                    + sRcIds + ") and ES_VirtualWi.wiId = ES_WorkItem.wiId and ES_WorkItem.wiType="
                    + (int)CESEnum_wiType.WfToWiImportant;

            m_oDba.ExecSql(ref sSql, prms, null);

            // Only workflow cases still in State 0 are moved to State 2.
            sSql = "update ES_WfCase set State=2 where State=0 and exists(select 1 from ES_WorkItem where PiId=ES_WfCase.PiId and rcId in ("
                + sRcIds + "))";

            m_oDba.ExecSql(ref sSql, prms, null);

            return true;
        }

        /// <summary>
        /// Copies the table rows of the case's most recent finished work item to wiId, for each
        /// created table. A table that already has rows for wiId is skipped, so repeated calls do
        /// not duplicate data.
        /// </summary>
        private void _DealData_StopProcInsertWi(string rtId, string wiId)
        {
            ESRtTables rtts = this._GetRtts(rtId);
            string lastWiId;
            string sWiId = wiId.Replace("'", "''");
            cESParams prms = new cESParams();

            string strSql = "";
            // Placeholders: {0} is the target wiId, {1} is the DONE state, and {2} and {3} are
            // "top 1" for databases other than MySQL or "limit 1" for MySQL.
            strSql = "select {2} a.wiId from ES_WorkItem a, ES_WorkItem b";
            strSql += " where a.RcId = b.RcId and b.WiId = '{0}' and a.state = {1}";
            strSql += " order by a.ComDate desc {3}"; //排序把最后一个找出来

            strSql = string.Format(strSql, sWiId, (int)CESEnum_wiState.DONE,
                                    (m_oDba.DBMSType != DBMSTypes.wh_mysql?"top 1":""),
                                    (m_oDba.DBMSType == DBMSTypes.wh_mysql?"limit 1":""));

            using (IESRecordset rs = m_oDba.ExecQuery(strSql, prms))
            {
                // Without a finished item in the same case there is nothing to copy.
                if (rs.eof) { return; }
                lastWiId = rs.get_fieldsText("wiId");
            }

            foreach (ESRtTable rt in rtts)
            {
                if (rt.Created)
                {
                    string realNames = rt.FldRealNames_(true);
                    // The data table for work items is the template table's real name with "_wi"
                    // appended, bracketed for the database type.
                    string tble = SqlHelper.AddSquareBrackets(rt.RealName + "_wi", m_oDba.DBMSType);

                    strSql = string.Format("select 1 from {0} where ExcelServerWiId='{1}'", tble, sWiId);
                    using (IESRecordset rsExists = m_oDba.ExecQuery(strSql, prms))
                    {
                        if(!rsExists.eof){ continue; }
                    }

                    // Every column is copied except ExcelServerWiId, which is rewritten to the
                    // target wiId; rows are read from the last finished item.
                    strSql = "insert into {0}({1},ExcelServerRtId,ExcelServerRcId,ExcelServerWiId,ExcelServerRn,ExcelServerCn)"
                            + " select {1},ExcelServerRtId,ExcelServerRcId,'{2}',ExcelServerRn,ExcelServerCn from {0} where ExcelServerWiId='{3}'";

                    strSql = string.Format(strSql, tble, realNames, sWiId, lastWiId.Replace("'", "''"));
                    m_oDba.ExecSql(ref strSql, prms, null);
                }
            }
        }

        #endregion stop

        #region wx

        /// <summary>
        /// Reports whether the current app has any messenger app configured, caching the answer per
        /// appId in m_oWxDDApp. Apps below the enterprise feature level always get false and are
        /// never cached. Once cached, later configuration changes are not seen through this map.
        /// </summary>
        private bool CheckExistsWxApp()
        {
            int iFeature = st.loginInfo.feature;
            int appId = st.loginInfo.appId;

            if (iFeature < (int)CESEnum_AppFeature.enterprise)
            {
                return false;
            }

            if(m_oWxDDApp.ContainsKey(appId)) { return m_oWxDDApp[appId]; }

            List<WxApp_> wxApps = null;
            List<DingApp_> ddApps = null;
            List<FsApp_> fsApps = null;

            // Repositories are queried in order, and the next one only when the previous list is
            // empty, so at most the first non-empty source is loaded.
            wxApps = m_oWxAppRepo.GetAll(appId);

            if (wxApps.Count == 0)
            {
                ddApps = m_oDDAppRepo.GetAll(appId);

                if (ddApps.Count == 0)
                {
                    fsApps = m_oFsAppRepo.GetAll(appId);
                }
            }

            // Stores true when any loaded list has items; lists that were never loaded stay null
            // and count as empty.
            m_oWxDDApp.Add(appId,(wxApps != null && wxApps.Count > 0) || (ddApps != null && ddApps.Count > 0) ||
                                    (fsApps != null && fsApps.Count > 0)); 

            return m_oWxDDApp[appId];
        }

        #endregion wx

        /// <summary>
        /// Returns the CreByName of the case's workflow starter from ES_v_WfStarterByRc, or an
        /// empty string when no row is found or any exception occurs.
        /// </summary>
        internal string GetRcStarter(string rcId)
        {
            try
            {
                ClearValuesAndFilter();

                BOTable boViewFileloader = (BOTable)SubTable("ES_v_WfStarterByRc");

                boViewFileloader.SetFilter("RcId", rcId, "=", null);

                if (!boViewFileloader.GetOne("", false))
                {
                    return "";
                }

                if (boViewFileloader.RecordNum == 0) { return ""; }

                return boViewFileloader.GetFldValue<string>("CreByName", 0);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// A link between two workflow tasks, identified in collections by ShapeName. Its routing,
    /// condition and join settings are partly stored in XML.
    /// </summary>
    public class cWfLink
    {
        public int PId;
        public int TId;
        public int TTId;
        public int RouteId { get; internal set; }
        public int RouteId_0 { get; internal set; }
        public string ShapeName = "";
        public string FromTaskName = "";
        public string ToTaskName = "";
        public bool HasExp;
        public string ExpDesc = "";
        public string ExpSpec = "";
        internal string Rtfs = "";
        public string LinkDesc = "";

        public bool Exist;
        public CESEnum_wfJointType JointType;
        public int JointNum;
        public CESEnum_wfJointNumType JointNumType;
        internal string RtId = "";  // 没有保存到 db

        /// <summary>
        /// Writes only the condition flag and description, the join settings, the task names, the
        /// shape name and the link description as attributes. Ids, RouteId, ExpSpec, Rtfs, Exist
        /// and RtId are not included. The flag is written as "1" or "0" and the enums as their
        /// integer values.
        /// </summary>
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {
                XmlElement oRT = oXml.CreateElement("Link");

                oRT.SetAttribute("hasExp", (HasExp ? "1" : "0"));
                oRT.SetAttribute("expDesc", ExpDesc);
                oRT.SetAttribute("JointType", ((int)JointType).ToString());
                oRT.SetAttribute("JointNum", JointNum.ToString());
                oRT.SetAttribute("JointNumType", ((int)JointNumType).ToString());

                oRT.SetAttribute("FromTaskName", FromTaskName);
                oRT.SetAttribute("ToTaskName", ToTaskName);
                oRT.SetAttribute("shapeName", ShapeName);
                oRT.SetAttribute("LinkDesc", LinkDesc);

                return oRT;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads back the nine attributes written by ToXml_; any missing attribute falls back to 0
        /// or an empty string. Fields not in the XML keep their current values.
        /// </summary>
        internal void FromXml_(XmlElement linkNode)
        {
           
            this.HasExp = (Pubfunc.getNodeAttr(linkNode, "hasExp", 0) != 0);
            this.ExpDesc = Pubfunc.getNodeAttr(linkNode, "expDesc", "");
            this.JointType = (CESEnum_wfJointType)Pubfunc.getNodeAttr(linkNode, "JointType", 0);
            this.JointNum = Pubfunc.getNodeAttr(linkNode, "JointNum", 0);
            this.JointNumType = (CESEnum_wfJointNumType)Pubfunc.getNodeAttr(linkNode, "JointNumType", 0);
            this.FromTaskName = Pubfunc.getNodeAttr(linkNode, "FromTaskName", "");
            this.ToTaskName = Pubfunc.getNodeAttr(linkNode, "ToTaskName", "");
            this.ShapeName = Pubfunc.getNodeAttr(linkNode, "shapeName", "");
            this.LinkDesc = Pubfunc.getNodeAttr(linkNode, "LinkDesc", "");

            return;
        }
    }

    /// <summary>
    /// Links keyed by ShapeName. Removed routes are kept apart in m_oDel under a "TId,TTId" key.
    /// </summary>
    public class cWfLinks : BOList<cWfLink>
    {
        public Dictionary<string, cWfLink> Deleted
        {
            get { return m_oDel; }
        }

        /// <summary>
        /// Keys the item by its ShapeName and passes its RouteId along, so ShapeName should be set
        /// before adding.
        /// </summary>
        public void Add(cWfLink item)
        {
            this.Add(item.ShapeName, item, item.RouteId);
        }

        public int DelCount()
        {
            return m_oDel.Count;
        }

        /// <summary>
        /// Dictionary.Remove does nothing when the key is absent.
        /// </summary>
        public void RemoveDel(string key)
        {
            m_oDel.Remove(key);
        }

        /// <summary>
        /// Returns null when no removed route has this key.
        /// </summary>
        public cWfLink DelItem(string key)
        {
            cWfLink res = null;

            if (m_oDel.ContainsKey(key))
            {
                res = m_oDel[key];
            }

            return res;
        }

        /// <summary>
        /// Builds the key from the source and target task ids; for example, TId 12 and TTId 15 give
        /// "12,15". Dictionary.Add throws ArgumentException if that pair was already added.
        /// </summary>
        public bool AddDelRoute(cWfLink r)
        {
            string key = r.TId.ToString() + "," + r.TTId.ToString();
            m_oDel.Add(key, r);

            return true;
        }

        /// <summary>
        /// Wraps every link's element in one "Links" element, in the collection's enumeration
        /// order.
        /// </summary>
        internal XmlElement ToXml_(XmlDocument oXml)
        {
            try
            {
                XmlElement oRTs = oXml.CreateElement("Links");
                
                foreach (cWfLink item in this)
                {
                    oRTs.AppendChild(item.ToXml_(oXml));
                }

                return oRTs;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Merges links from XML into the collection and then drops any link whose shape name has
        /// no Link element under root. Every child of root must be an element, because the loop
        /// casts each child node to XmlElement.
        /// </summary>
        internal void FromXml_(XmlElement root)
        {
            string sShapeName = "";
            cWfLink wfLk = null;

            foreach (XmlElement eTask in root.ChildNodes)
            {
                sShapeName = Pubfunc.getNodeAttr(eTask, "shapeName", "");

                // An existing link is reused, so fields missing from the XML, such as TId and
                // RouteId, survive. It is removed and re-added under the same key with its
                // refreshed data.
                if (this.ContainsKey(sShapeName))
                {
                    wfLk = this.Item(sShapeName);
                    this.Remove(sShapeName);
                }
                else
                {
                    wfLk = new cWfLink();
                }

                wfLk.FromXml_(eTask);
                this.Add(wfLk);
            }

            // Names are gathered first and removed afterwards, because removing during the foreach
            // would change the collection being enumerated.
            List<string> li = new List<string>();

            foreach (cWfLink link in this)
            {
                if (root.SelectSingleNode(string.Format("Link[@shapeName='{0}']",link.ShapeName)) == null) {
                    li.Add(link.ShapeName);
                }
            }

            foreach (string task in li) {
                Remove(task);
            }
        }

        /// <summary>
        /// Removed routes, filled only through AddDelRoute and read through Deleted, DelItem and
        /// DelCount.
        /// </summary>
        private Dictionary<string, cWfLink> m_oDel = new Dictionary<string,cWfLink> ();
    }
