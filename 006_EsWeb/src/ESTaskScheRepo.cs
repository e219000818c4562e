/*
 * Finds and runs scheduled automated tasks kept as ES_TaskSche rows, covering the system database
 * and every database listed in ES_Application. getFstSch or getSchByTaskId loads one pending
 * schedule, the earliest by PTime, into m_oSche, and pTime and DB expose it. Exec then runs that
 * schedule's task according to its type and writes the state and message back to ES_TaskSche. It
 * also adds a system log entry, queues the task's next occurrence through NewSche, and notifies
 * the task's creator when an error was recorded. A schedule must be loaded before Exec is called;
 * with none loaded, Exec does nothing and returns true.
 */
using DorreRen.Public;
using EsWeb;
using EsWeb.Utility;
using System;
using CESEnum_AutoSche = CESEnum_TimeUnit;

public class ESTaskScheRepo : BaseDBOperator
{
    #region property

    /// <summary>
    /// Gives the loaded schedule's planned time as an OLE Automation date, a day count where the
    /// fraction is the time of day (noon adds 0.5). Gives 0 when no schedule is loaded.
    /// </summary>
    public double pTime
    {
        get
        {
            if (this.m_oSche == null)                
                return 0;
            
            return this.m_oSche.m_dpTime.ToOADate();
        }
    }

    /// <summary>
    /// Gives the database the loaded schedule belongs to, which is 'ESSystem' for system tasks in
    /// the search query. Gives an empty string when nothing is loaded.
    /// </summary>
    public String DB
    {
        get
        {
            if (this.m_oSche == null)
                return "";

            return this.m_oSche.m_sDB;
        }
    }

    #endregion

    #region function

    /// <summary>
    /// Returns the number of pending rows the search matched, not a schedule number, and loads the
    /// earliest of them into m_oSche. It returns 0 with m_oSche null when nothing matches or the
    /// query throws.
    /// </summary>
    public int getFstSch(bool isFstCall)
    {
        this.ClearErr();
        // A first call, or a call with nothing loaded, searches from midnight today. Later calls
        // search from the loaded PTime and exclude only that SchNo, so another row with the same
        // PTime can still be picked.
        if (isFstCall || this.m_oSche == null)
            return this.getNextSch(DateTime.Today, 0);
        else
            return this.getNextSch(this.m_oSche.m_dpTime, this.m_oSche.m_lSchNo);
    }

    /// <summary>
    /// Returns true when no schedule is loaded, when every step succeeded, and also when the
    /// feature check skips a task type. Returns false after a recorded failure or an exception.
    /// hasAutoRmd comes back as 0, and wiMsgToServer is rebuilt from the NewCase calls.
    /// </summary>
    public bool Exec(ref int hasAutoRmd, ref string wiMsgToServer)
    {
        this.ClearErr();
        wiMsgToServer = "";
        hasAutoRmd = 0;
        bool bSuccess = true;
        // Starts at the current time. This is the base passed to GetNextTime and becomes the PTime
        // of the row NewSche queues in finally.
        DateTime oNextTime = DateTime.Now;
        // User who is notified on failure. It stays 0 when the failure happens before a branch
        // sets it. Branches set it to 1 or to the plan's or query's creator.
        int creUID = 0;
        // Returning here, before the try, skips the finally block, so no next schedule is queued
        // and no notice is sent.
        if (this.m_oSche == null)
            return true;
        try
        {
            // mCmd holds the key (SchNo) and oArg holds the values for UpdateTable. Both are
            // cleared and refilled for the result update after the task runs.
            CLDBCommon.cESParams mCmd = new CLDBCommon.cESParams();
            mCmd.SetInt(0, "SchNo", this.m_oSche.m_lSchNo, false);

            CLDBCommon.cESParams oArg = new CLDBCommon.cESParams();
            oArg.SetInt(0, "State", (int)CESEnum_TaskScheState.excuting, false);
            oArg.SetText(1, "Msg", ResourceExternal.LoadResString(54618, ""), false);
            oArg.SetDate(2, "ETime", System.DateTime.Now, false);
            m_oDba.UpdateTable("ES_TaskSche", oArg, mCmd);
            // Committed before the task runs, so the executing state, its message and ETime stay
            // stored even if the task throws. The result update and NewSche each commit separately
            // later.
            m_oDba.CommitTrans();

            bool ret = false;
            // The next run is based on the later of now and the planned time. Example: a row
            // planned for 08:00 and run at 10:30 after downtime gets its next time from 10:30, not
            // 08:00.
            if (this.m_oSche.m_dpTime > oNextTime)
                oNextTime = this.m_oSche.m_dpTime;
            string msg = "";
            string strFlag = "";
            string exeType = "";
            // Each branch sets strFlag (the log category), msg, ret and creUID. On failure it
            // clears bSuccess and records the error in m_err, which makes finally send a notice. A
            // type that matches no branch leaves ret false and msg empty.
            if (this.m_oSche.m_itType == CESEnum_AutoTaskType.bkPlan) //备份计划
            {
                strFlag = ResourceExternal.LoadResString(54613, "");
                ESBKPlanRepo oESBkPlanRp = new ESBKPlanRepo();
                oESBkPlanRp.Connect(m_oConnState);
                cESBKPlan oESBKPlan = oESBkPlanRp.GetOne(this.m_oSche.m_ltId);
                // When the plan cannot be loaded, no schedule advances oNextTime, so NewSche is
                // given the base time.
                if (oESBKPlan == null)
                {
                    msg = " error:(" + oESBkPlanRp.ErrNumber.ToString() + ")" + oESBkPlanRp.ErrDescription;
                    bSuccess = false;
                    m_err.SetError(msg);
                }
                else
                {
                    creUID = 1;
                    ret = oESBkPlanRp.Exec(oESBKPlan);
                    if (!ret)
                    {
                        msg = oESBKPlan.TaskName + ": error:(" + oESBkPlanRp.ErrNumber.ToString() + ")" + oESBkPlanRp.ErrDescription;
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    else
                    {
                        msg = oESBKPlan.TaskName + ": succeeded.";
                    }
                }
                if (oESBKPlan != null) oNextTime = oESBKPlan.Schedule.GetNextTime(oNextTime); //防止停电、软件关闭等造成的记录残留
            }
            else if (this.m_oSche.m_itType == CESEnum_AutoTaskType.arPlan)
            {
                strFlag = ResourceExternal.LoadResString(54614, "");
                // Editions at or below estd skip the task. msg gets the resource text, ret stays
                // false and bSuccess stays true, so no notice is sent and oNextTime keeps its base
                // value. The reminder, smart-reminder, org-sync, re-save, init and repair branches
                // use the same check.
                if (m_oConnState.loginInfo.feature <= (int)CESEnum_Feature.estd)
                {
                    msg = ResourceExternal.LoadResString(54619, "");
                }
                else
                {
                    ESAFPlanRepo oAFPRepo = new ESAFPlanRepo();
                    // The plan is read from the task's own database, not from the system database.
                    oAFPRepo.Connect(this.m_oConnState, this.m_oSche.m_sDB, "");
                    ESAFPlan oAFP = oAFPRepo.GetOnePlan(this.m_oSche.m_ltId);

                    if (oAFP == null)
                    {
                        msg = " GetOne error:(" + oAFPRepo.ErrNumber.ToString() + ")" + oAFPRepo.ErrDescription;
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    else
                    {
                        // Created on first need and kept in the field for later Exec calls. The
                        // reSave and initTask branches reuse the same instance.
                        if (this.m_oESWb == null)
                        {
                            this.m_oESWb = new ESWebBook();
                            this.m_oESWb.conn(m_oConnState);
                        }
                        creUID = oAFP.CreatorId;
                        // Plans whose Name begins with "tmp_dgn_fill" take the fill-report path.
                        // All other plans create one case per id in RtIds for the plan's UserId.
                        if (!oAFP.Name.StartsWith("tmp_dgn_fill"))
                        {
                            string wiEncStrNoAtt = "";
                            // Example: RtIds "12,15" gives two NewCase calls, one for "12" and one
                            // for "15", and each adds a line to msg. A failure on one id does not
                            // stop the next, but ret keeps only the last call's result, and ret
                            // decides the final State.
                            string[] idItems = oAFP.RtIds.Split(',');
                            for (int j = 0; j < idItems.Length; j++)
                            {
                                ret = m_oESWb.NewCase(this.m_oSche.m_sDB, idItems[j], oAFP.UserId, ref wiEncStrNoAtt, "", this.m_oSche.m_lAppId, oAFP.ValidNotNull, oAFP.TempSave, false, 0);
                                if (ret)
                                {
                                    msg += oAFP.Name + ": new case " + idItems[j] + " succeeded. \n";
                                }
                                else
                                {
                                    msg += oAFP.Name + ": new case " + idItems[j] + " error:(" + m_oESWb.errNumber().ToString() + ")" + m_oESWb.errDesc() + "\n";
                                    bSuccess = false;
                                    m_err.SetError(msg);
                                }

                                // The encoded text NewCase writes into wiEncStrNoAtt is passed
                                // with the "|||||" separator and the caller's wiMsgToServer to
                                // Pubfunc.f_appItemToList.
                                Pubfunc.f_appItemToList(wiEncStrNoAtt, ref wiMsgToServer, "|||||",false);
                            }
                        }
                        else //dgn数据填报报表
                        {
                            // With no UserIds stored, recipients come from GetAllByUserAuth over
                            // the plan's RtIds. The connection used points at the task's database
                            // and app as user 1. The result is stored on oAFP.UserIds for the
                            // steps below.
                            if (string.IsNullOrWhiteSpace(oAFP.UserIds))
                            {
                                cTmpRepo oTmpR = new cTmpRepo();
                                CESTypeConnState oCo = m_oConnState;

                                oCo.db = this.m_oSche.m_sDB;
                                oCo.loginInfo.appId = this.m_oSche.m_lAppId;
                                oCo.loginInfo.userId = 1; // 因为是自动提醒，所以默认为超级管理员


                                oTmpR.Connect(oCo);

                                oAFP.UserIds = oTmpR.GetAllByUserAuth(oAFP.RtIds);
                            }

                            // If the lookup still yields no users, nothing is created: ret stays
                            // false and msg stays empty.
                            if (!string.IsNullOrWhiteSpace(oAFP.UserIds))
                            {
                                string wiEncStrNoAtt = "";
                                // FillType 1 sends a workflow notification through NewCaseNotify
                                // instead of creating cases.
                                if(oAFP.FillType == 1)//流程提醒
                                {
                                    cESM oESMRepo = new cESM();
                                    CESTypeConnState oCo = m_oConnState;
                                    oCo.db = this.m_oSche.m_sDB;
                                    oCo.loginInfo.appId = this.m_oSche.m_lAppId;
                                    oCo.loginInfo.userId = 1; // 因为是自动提醒，所以默认为超级管理员
                                    oESMRepo.Connect(oCo);
                                    if (!oESMRepo.NewCaseNotify(oAFP))
                                    {
                                        ret = false;
                                        bSuccess = false;
                                        m_err.SetError(oESMRepo.ErrInfo);
                                        msg = oAFP.Name + ": error:(" + oESMRepo.ErrNumber + ")" + oESMRepo.ErrDescription;
                                    }
                                    else
                                    {
                                        ret = true;
                                        msg = oAFP.Name + ": succeeded.";
                                    }

                                }
                                else
                                {
                                    // Each comma-separated user id gets a case for the whole RtIds
                                    // string, with TempSave passed as false. Convert.ToInt32
                                    // throws on a non-numeric id, which ends the loop and goes to
                                    // the outer catch.
                                    foreach (var stUid in oAFP.UserIds.Split(','))
                                    {
                                        ret = m_oESWb.NewCase(this.m_oSche.m_sDB, oAFP.RtIds, Convert.ToInt32(stUid), ref wiEncStrNoAtt, "", this.m_oSche.m_lAppId, oAFP.ValidNotNull, false, false, 0);
                                        if (ret)
                                        {
                                            msg += oAFP.Name + ": new case " + oAFP.RtIds + " succeeded. \n";

                                        }
                                        else
                                        {
                                            msg += oAFP.Name + ": new case " + oAFP.RtIds + " error:(" + m_oESWb.errNumber().ToString() + ")" + m_oESWb.errDesc() + "\n";
                                            bSuccess = false;
                                            m_err.SetError(msg);
                                        }
                                        Pubfunc.f_appItemToList(wiEncStrNoAtt, ref wiMsgToServer, "|||||");
                                    }
                                }
                                
                            }
                        }
                    }
                    // The next time comes from the plan's schedule only when the plan was loaded.
                    // Otherwise oNextTime keeps its base value.
                    if (oAFP != null) oNextTime = oAFP.Schedule.GetNextTime(oNextTime); //防止停电、软件关闭等造成的记录残留
                }
            }
            else if (this.m_oSche.m_itType == CESEnum_AutoTaskType.reminder)
            {
                strFlag = ResourceExternal.LoadResString(54615, "");
                if (m_oConnState.loginInfo.feature <= (int)CESEnum_Feature.estd)
                {
                    msg = ResourceExternal.LoadResString(54619, "");
                }
                else
                {
                    ESQryRepo oQRRepo = new ESQryRepo();
                    cESQry oQRRp = null;
                    CESTypeConnState oCO = m_oConnState;
                    oCO.db = this.m_oSche.m_sDB;
                    oCO.loginInfo.appId = this.m_oSche.m_lAppId;
                    oCO.loginInfo.userId = 1;

                    oQRRepo.Connect(oCO);

                    // QrySchedule fills oQRRp, whose name, creator and schedule are read on both
                    // outcomes. The hasAutoRmd value it writes is overwritten with 0 on the next
                    // line, so the caller never receives it.
                    ret = oQRRepo.QrySchedule(this.m_oSche.m_ltId, ref hasAutoRmd, ref oQRRp);
                    hasAutoRmd = 0;
                    creUID = oQRRp.CreUid;
                    if (!ret)
                    {
                        msg = oQRRp.Name + ": error:(" + oQRRepo.ErrNumber + ")" + oQRRepo.ErrDescription;
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    else
                        msg = oQRRp.Name + ": succeeded.";
                    oNextTime = oQRRp.Schedule.GetNextTime(oNextTime); //防止停电、软件关闭等造成的记录残留
                }
            }
            else if (this.m_oSche.m_itType == CESEnum_AutoTaskType.delTask)
            {
                strFlag = ResourceExternal.LoadResString(54616, "");
                ESDelTaskRepo oESDTRp = new ESDelTaskRepo();
                ESDelTask oESDT = null;

                CESTypeConnState oCO = m_oConnState;
                oCO.db = this.m_oSche.m_sDB;
                oCO.loginInfo.appId = this.m_oSche.m_lAppId;

                oESDTRp.Connect(oCO);

                // Execute fills oESDT, which supplies the name for msg and the schedule for the
                // next time, whether the call succeeds or fails.
                ret = oESDTRp.Execute(this.m_oSche.m_ltId, ref oESDT);
                creUID = 1;
                if (!ret)
                {
                    msg = oESDT.Name + ": error:(" + oESDTRp.ErrNumber + ")" + oESDTRp.ErrDescription;
                    bSuccess = false;
                    m_err.SetError(msg);
                }
                else
                    msg = oESDT.Name + ": succeeded.";

                oNextTime = oESDT.Schedule.GetNextTime(oNextTime); //防止停电、软件关闭等造成的记录残留
            }

            else if (this.m_oSche.m_itType == CESEnum_AutoTaskType.smtTempReminder)
            {
                // 只有专业版才有
                strFlag = "Tmp-Smart-Remind";/*智能提醒*/
                if (m_oConnState.loginInfo.feature <= (int)CESEnum_Feature.estd)
                {
                    msg = ResourceExternal.LoadResString(54619, "");
                }
                else
                {
                    cTmpRmdRepo oTmpRmdRepo = new cTmpRmdRepo();
                    cTmpRmd oTmpRmd = null;
                    CESTypeConnState oCO = m_oConnState;
                    oCO.db = this.m_oSche.m_sDB;
                    oCO.loginInfo.appId = this.m_oSche.m_lAppId;
                    oCO.loginInfo.userId = 1;

                    oTmpRmdRepo.Connect(oCO);

                    // Works like the reminder branch: hasAutoRmd is reset to 0 right after the
                    // call, and oTmpRmd supplies the creator, the name and the next time.
                    ret = oTmpRmdRepo.QrySchedule(this.m_oSche.m_ltId, ref hasAutoRmd, ref oTmpRmd);
                    hasAutoRmd = 0;
                    creUID = oTmpRmd.CreUid;
                    if (!ret)
                    {
                        msg = exeType + ": error:(" + oTmpRmdRepo.ErrNumber + ")" + oTmpRmdRepo.ErrDescription;
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    else
                        msg = oTmpRmd.RmdName + ": succeeded.";

                    oNextTime = oTmpRmd.Schedule.GetNextTime(oNextTime); //防止停电、软件关闭等造成的记录残留
                }

            }
            else if (this.m_oSche.m_itType == CESEnum_AutoTaskType.syncOrg || this.m_oSche.m_itType == CESEnum_AutoTaskType.syncOrgERP) //同步组织机构
            {
                // syncOrg and syncOrgERP both run LdapTimingSync. Their messages use strFlag
                // rather than a record name.
                strFlag = ResourceExternal.LoadResString(54617, "");
                if (m_oConnState.loginInfo.feature <= (int)CESEnum_Feature.estd)
                {
                    msg = ResourceExternal.LoadResString(54619, "");
                }
                else
                {
                    ESSyncLdap oESSLdap = null;

                    ESSyncLdapRepo oESSLdapRepo = new ESSyncLdapRepo();
                    CESTypeConnState oCO = m_oConnState;
                    oCO.db = this.m_oSche.m_sDB;
                    oCO.loginInfo.appId = this.m_oSche.m_lAppId;
                    oCO.loginInfo.userId = 1; // 因为是自动提醒，所以默认为超级管理员

                    oESSLdapRepo.Connect(oCO);

                    ret = oESSLdapRepo.LdapTimingSync(this.m_oSche.m_ltId, ref oESSLdap);
                    creUID = 1;

                    if (!ret)
                    {
                        msg = strFlag + ": error:(" + oESSLdapRepo.ErrNumber + ")" + oESSLdapRepo.ErrDescription;
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    else
                        msg = strFlag + ": succeeded.";

                    oNextTime = oESSLdap.Schedule.GetNextTime(oNextTime); //防止停电、软件关闭等造成的记录残留
                }
            }


            else if (this.m_oSche.m_itType == CESEnum_AutoTaskType.reSave)//定时重存
            {
                strFlag = ResourceExternal.LoadResString("R54620", "定时重存表单");
                if (m_oConnState.loginInfo.feature <= (int)CESEnum_Feature.estd)
                {
                    msg = ResourceExternal.LoadResString(54619, "");
                }
                else
                {

                    var rcids = string.Empty;
                    var oreData = new ESResaveTaskRepo();
                    CESTypeConnState oCO = this.m_oConnState;
                    oCO.db = this.m_oSche.m_sDB;
                    oCO.loginInfo.appId = this.m_oSche.m_lAppId;
                    oreData.Connect(oCO);
                    ESResaveTask oESRS = null;
                    // GetResaveRcIds returns the record ids to re-save in rcids. An empty list
                    // counts as success with no re-save, leaving msg empty and ret true.
                    ret = oreData.GetResaveRcIds(this.m_oSche.m_ltId, ref oESRS, ref rcids);
                    if (!ret)
                    {
                        msg = strFlag + "," + oESRS.Name + ": error:(" +
                              oreData.ErrNumber + ")" + oreData.ErrDescription;
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(rcids))
                        {
                            if (this.m_oESWb == null)
                            {
                                this.m_oESWb = new ESWebBook();
                                this.m_oESWb.conn(this.m_oConnState);
                            }
                            ret = this.m_oESWb.ReSave(m_oSche.m_sDB, rcids, 1, this.m_oSche.m_lAppId);
                            if (ret)
                            {
                                msg = strFlag + "," + oESRS.Name + ": succeeded.";
                            }
                            else
                            {
                                msg = strFlag + "," + oESRS.Name + ": error:(" +
                                      this.m_oESWb.errNumber().ToString() + ")" + this.m_oESWb.errDesc();
                                bSuccess = false;
                                m_err.SetError(msg);
                            }
                        }
                    }
                    oNextTime = oESRS.Schedule.GetNextTime(oNextTime);//防止停电、软件关闭等造成的记录残留
                }

            }
            else if (this.m_oSche.m_itType == CESEnum_AutoTaskType.initTask)//定时初始化
            {
                strFlag = ResourceExternal.LoadResString("R54621", "定时初始化数据");
                if (m_oConnState.loginInfo.feature <= (int)CESEnum_Feature.estd)
                {
                    msg = ResourceExternal.LoadResString(54619, "");
                }
                else
                {

                    var oinitData = new ESInitDataTaskRepo();
                    oinitData.Connect(this.m_oConnState, this.m_oSche.m_sDB, "");
                    // The task record is read from the task's database. It supplies RtId and
                    // XmlData to InitData, plus the name and the schedule used below.
                    ESInitDataTask oinit = oinitData.GetOne(this.m_oSche.m_ltId);

                    if (this.m_oESWb == null)
                    {
                        this.m_oESWb = new ESWebBook();
                        this.m_oESWb.conn(this.m_oConnState);
                    }
                    ret = this.m_oESWb.InitData(this.m_oSche.m_sDB, 1, oinit.RtId, oinit.XmlData, this.m_oSche.m_lAppId);
                    if (ret)
                    {
                        msg = strFlag + "," + oinit.Name + ": succeeded.";
                    }
                    else
                    {
                        msg = strFlag + "," + oinit.Name + ": error:(" +
                              this.m_oESWb.errNumber().ToString() + ")" + this.m_oESWb.errDesc();
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    oNextTime = oinit.Schedule.GetNextTime(oNextTime);//防止停电、软件关闭等造成的记录残留
                }

            }
            else if (m_oSche.m_itType == CESEnum_AutoTaskType.repair)
            {
                strFlag = ResourceExternal.LoadResString("R54622", "定时修复数据");
                if (m_oConnState.loginInfo.feature <= (int)CESEnum_Feature.estd)
                {
                    msg = ResourceExternal.LoadResString(54619, "");
                }
                else
                {
                    ESRepairDataTaskRepo repairData = new ESRepairDataTaskRepo();
                    ESRepairDataTask oRepair = null;

                    CESTypeConnState oCO = m_oConnState;
                    oCO.db = this.m_oSche.m_sDB;
                    oCO.loginInfo.appId = this.m_oSche.m_lAppId;

                    repairData.Connect(oCO);

                    // Execute fills oRepair, which supplies the name for msg and the schedule for
                    // the next time.
                    ret = repairData.Execute(this.m_oSche.m_ltId, ref oRepair);
                    if (ret)
                    {
                        msg = strFlag + "," + oRepair.Name + ": succeeded.";
                    }
                    else
                    {
                        msg = strFlag + "," + oRepair.Name + ": error:(" + repairData.ErrNumber.ToString() + ")" + repairData.ErrDescription;
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    oNextTime = oRepair.Schedule.GetNextTime(oNextTime);//防止停电、软件关闭等造成的记录残留
                }
            }
            else if (this.m_oSche.m_itType == CESEnum_AutoTaskType.trunkLog)  //日志备份
            {
                strFlag = ResourceExternal.LoadResString("R54623", "定时日志备份");
                // Works like the backup plan branch, but uses the repository's own connection
                // rather than one pointed at the task's database. A plan that fails to load leaves
                // oNextTime at its base value.
                ESLogBKPlanRepo oLogBKPRepo = new ESLogBKPlanRepo();
                oLogBKPRepo.Connect(this.m_oConnState);
                ESLogBKPlan oLogBKPlan = oLogBKPRepo.GetOne(this.m_oSche.m_ltId);
                if (oLogBKPlan == null)
                {
                    msg = " error:(" + oLogBKPRepo.ErrNumber.ToString() + ")" + oLogBKPRepo.ErrDescription;
                    bSuccess = false;
                    m_err.SetError(msg);
                }
                else
                {
                    creUID = 1;
                    ret = oLogBKPRepo.Exec(oLogBKPlan);
                    if (!ret)
                    {
                        msg = oLogBKPlan.TaskName + ": error:(" + oLogBKPRepo.ErrNumber.ToString() + ")" + oLogBKPRepo.ErrDescription;
                        bSuccess = false;
                        m_err.SetError(msg);
                    }
                    else
                    {
                        msg = oLogBKPlan.TaskName + ": succeeded.";
                    }
                }
                if (oLogBKPlan != null) oNextTime = oLogBKPlan.Schedule.GetNextTime(oNextTime); //防止停电、软件关闭等造成的记录残留
            }

            //-----------------------保存当前执行记录-----------------------
            mCmd.Clear();
            oArg.Clear();
            mCmd.SetInt(0, "SchNo", this.m_oSche.m_lSchNo, false);

            // State becomes excuted only when ret is true. Branches that skip work, such as the
            // edition check or a user lookup that finds nobody, leave the row in the excuting
            // state.
            oArg.SetInt(0, "State", ret ? (int)CESEnum_TaskScheState.excuted : (int)CESEnum_TaskScheState.excuting, false);
            // The stored Msg is cut to 1000 characters. The log text below is cut to 470
            // characters before " next: " and the time are appended.
            oArg.SetText(1, "Msg", msg.Length > 1000 ? msg.Substring(0, 1000) : msg, false);
            m_oDba.UpdateTable("ES_TaskSche", oArg, mCmd);
            m_oDba.CommitTrans();

            ESSysLogRepo oSys_Rpo = new ESSysLogRepo();
            // The log entry goes to the task's own database, with strFlag as its category.
            oSys_Rpo.Connect(this.m_oConnState, this.m_oSche.m_sDB, "");
            oSys_Rpo.Add(new ESLogItem(strFlag, (msg.Length > 470 ? msg.Substring(0, 470) : msg) + " next: " + oNextTime.ToString(), CESEnum_AppNo.APP_TASK, CESEnum_LogType.LOG_INFO, ""));
            // The finally block still runs after this return, so the next schedule is queued and
            // any failure is notified before the caller gets the value.
            return bSuccess;
        }
        catch (Exception e)
        {
            // The exception is recorded with code -1, which makes the notice below fire. The
            // method then ends by returning false.
            m_err.SetError(e, -1);
        }
        finally
        {
            try
            {
                // On the exception path, oNextTime may still hold its base value because no
                // schedule advanced it. A failure here is recorded but does not prevent the
                // notice.
                this.NewSche(this.m_oSche.m_sDB, this.m_oSche.m_ltId, oNextTime, m_oDba);
                m_oDba.CommitTrans();
            }
            catch (Exception e)
            {
                m_err.SetError(e, -1);
            }

            //如果执行失败，需要发送信息给创建者
            if (this.m_err.ErrNumber != 0)
            {
                // Fires for any recorded error: a failed branch, a failed update or log write, or
                // a NewSche failure. creUID is 0 when the error came before a branch set it.
                cESM oEsM = new cESM();
                oEsM.Connect(this.m_oConnState, "");
                oEsM.NotifyTaskExecErr(this.m_oSche.m_ltId, this.m_oSche.m_itType, this.m_oSche.m_sDB, creUID, this.m_err.ErrDescription);
            }
        }
        // Reached only when the try block threw.
        return false;
    }

    /// <summary>
    /// 创建下一个任务调度计划
    /// </summary>
    private void NewSche(string db, int tId, DateTime pTime, CLDBCommon.IDBAccessor dba)
    {
        // The SchNo for the new row is drawn before the checks below.
        int schNo = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.ES_TaskSche);
        CLDBCommon.cESParams oArg = new CLDBCommon.cESParams();

        oArg.SetInt(0, "TaskId", tId, false);
        oArg.SetDate(1, "PTime", pTime, false);
        oArg.SetText(2, "Db", db, false);


        //------如果已经有了，这个数据就不用再产生了---
        CLDBCommon.IESRecordset oRds = dba.SelectTable("ES_TaskSche", "SchNo", oArg);
        if (!oRds.eof)
            return;

        // SQL Server needs the dbo schema between the database and table names; other systems use
        // database.table. The database name and task id are formatted straight into the SQL text.
        String sqlTask = "select Enable,Cycle,CustomInterval from {0}.dbo.ES_AutoTask where TaskId ={1}";
        if (dba.DBMSType != CLDBCommon.DBMSTypes.SQLSERVER)
        {
            sqlTask = "select Enable,Cycle,CustomInterval from {0}.ES_AutoTask where TaskId ={1}";
        }
            
        // No row is queued if the task definition is missing from the target database.
        oRds = dba.ExecQuery(string.Format(sqlTask, db, tId), null);
        if (oRds.eof)
            return;

        if (oRds.get_fieldsInt("Enable") == (int)CESEnum_AutoTaskState.close)
            return;

        // CESEnum_AutoSche is an alias for CESEnum_TimeUnit. A custom cycle with a zero interval
        // has no next run, so no row is added.
        if (oRds.get_fieldsInt("Cycle") == (int)CESEnum_AutoSche.custum && oRds.get_fieldsInt("CustomInterval") == 0)
            return;

        CLDBCommon.cESParams oCmd = new CLDBCommon.cESParams();
        oCmd.SetInt(0, "SchNo", schNo, false);
        oCmd.SetInt(1, "TaskId", tId, false);
        oCmd.SetDate(2, "PTime", pTime, false);
        oCmd.SetText(3, "Db", db, false);
        // The new row sets only SchNo, TaskId, PTime and Db. The caller commits it.
        dba.InsertTable("ES_TaskSche", oCmd);
    }

    /// <summary>
    /// Builds one UNION ALL query: one branch for system tasks plus one branch per ES_Application
    /// row. Each branch returns only pending rows (State=0) at or after baseTime whose SchNo
    /// differs from schno.
    /// </summary>
    private CLDBCommon.IESRecordset getNextSchRs(DateTime baseTime, int schno)
    {
        // System rows are matched by Db='ESSystem' and joined to ES_AutoTask with no database
        // prefix. They are labelled with DB 'ESSystem' and AppId 0.
        string sqlTask = "select ts.SchNo,ts.TaskId,ts.PTime,at.TaskType,'ESSystem' as DB,0 as AppId"
            + "\r\n            from ES_AutoTask at join ES_TaskSche ts on at.TaskId=ts.TaskId and ts.Db='ESSystem'"
            + "\r\n            where PTime>= ? and State=0 and Schno<>? ";
        // {0} is replaced by the application's database name, which both prefixes ES_AutoTask and
        // filters ts.Db. {1} is replaced by its AppId.
        string sqlTemp = "select ts.SchNo,ts.TaskId,ts.PTime,at.TaskType,'{0}' as DB,{1} as AppId"
            + "\r\n            from {0}.dbo.ES_AutoTask at join ES_TaskSche ts on at.TaskId=ts.TaskId and ts.Db='{0}'"
            + "\r\n            where PTime>= ? and State=0 and Schno<>? ";
        if (m_oDba.DBMSType != CLDBCommon.DBMSTypes.SQLSERVER)
            sqlTemp = "select ts.SchNo,ts.TaskId,ts.PTime,at.TaskType,'{0}' as DB,{1} as AppId"
                + "\r\n                from {0}.ES_AutoTask at join ES_TaskSche ts on at.TaskId=ts.TaskId and ts.Db='{0}'"
                + "\r\n                where PTime>= ? and State=0 and Schno<>? ";


        string sql = "select AppId,Db from ES_Application";

        // Each branch has two positional placeholders, PTime then Schno, and args gets one such
        // pair per branch in the same order. Example: with two applications there are three
        // branches and six parameters.
        CLDBCommon.cESParams args = new CLDBCommon.cESParams();
        args.SetDate(0, "PTime", baseTime, false);
        args.SetInt(1, "Schno", schno, false);

        System.Text.StringBuilder oSB = new System.Text.StringBuilder();
        oSB.AppendLine(sqlTask);

        CLDBCommon.IESRecordset oDbRds = m_oDba.ExecQuery(sql, null);
        while (!oDbRds.eof)
        {
            oSB.AppendLine(" union all ");
            oSB.AppendLine(string.Format(sqlTemp, oDbRds.get_fieldsText("Db"), oDbRds.get_fieldsInt("AppId")));
            args.SetDate(args.count, "PTime", baseTime, false);
            args.SetInt(args.count, "Schno", schno, false);
            oDbRds.MoveNext();
        }
        oDbRds.Dispose();

        // Sorting the whole union by PTime puts the earliest pending schedule across all databases
        // in the first row.
        sql = string.Format("select * from ({0}) t1 order by PTime", oSB.ToString());
        oDbRds = m_oDba.ExecQuery(sql, args);
        return oDbRds;
    }

    /// <summary>
    /// 收录系统库、所有应用库的定时任务，按时间顺序只取一个
    /// </summary>
    private int getNextSch(DateTime baseTime, int schno)
    {
        try
        {
            // Only the first row of the ordered result is read. Its columns fill a new sche.
            CLDBCommon.IESRecordset oDbRds = getNextSchRs(baseTime, schno);
            if (!oDbRds.eof)
            {
                //----执行一个任务，以最先时间为第一执行----
                this.m_oSche = new sche();
                this.m_oSche.m_lSchNo = oDbRds.get_fieldsInt("SchNo");
                this.m_oSche.m_ltId = oDbRds.get_fieldsInt("TaskId");
                this.m_oSche.m_itType = (CESEnum_AutoTaskType)oDbRds.get_fieldsInt("TaskType");
                this.m_oSche.m_dpTime = oDbRds.get_fieldsDate("PTime");
                this.m_oSche.m_sDB = oDbRds.get_fieldsText("DB", "");
                this.m_oSche.m_lAppId = oDbRds.get_fieldsInt("AppId", 0);
            }
            else
                this.m_oSche = null;

            // Returns the number of matching rows, so a value above 1 means more pending schedules
            // follow the loaded one.
            return oDbRds.rowCount;

        }
        catch (Exception e)
        {
            m_err.SetError(e, -1);
        }
        // Reached only after an exception, which clears the loaded schedule.
        this.m_oSche = null;
        return 0;
    }

    /// <summary>
    /// 按任务Id及数据库名查时间
    /// </summary>
    public int getSchByTaskId(int taskId, string db)
    {
        try
        {
            // Loads the earliest pending row of one task in one database with no time limit. It
            // returns the row count, or 0 with m_oSche null when nothing matches or the query
            // throws.
            string sqlTemp = "select s.SchNo,s.TaskId,s.PTime,t.TaskType,'{0}' as DB, a.AppId";

            // Oracle and DM drop the dbo schema. Every other database type keeps it in this query.
            if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.ORACLE || m_oDba.DBMSType == CLDBCommon.DBMSTypes.DM)
            { sqlTemp += " from {0}.ES_AutoTask t "; }
            else { sqlTemp += " from {0}.dbo.ES_AutoTask t "; }

            sqlTemp += " join ES_TaskSche s on t.TaskId=s.TaskId and s.Db='{0}'";
            // The outer join keeps rows for a database with no ES_Application entry. AppId is then
            // read with the default value 0.
            sqlTemp += " left outer join ES_Application a on a.Db='{0}'";
            sqlTemp += " where State=0 and t.TaskId={1}";
            sqlTemp += " order by s.PTime";

            string sql = string.Format(sqlTemp, db, taskId);
            CLDBCommon.IESRecordset oDbRds = m_oDba.ExecQuery(sql, null);

            if (!oDbRds.eof)
            {
                //----执行一个任务，以最先时间为第一执行----
                this.m_oSche = new sche();
                this.m_oSche.m_lSchNo = oDbRds.get_fieldsInt("SchNo");
                this.m_oSche.m_ltId = oDbRds.get_fieldsInt("TaskId");
                this.m_oSche.m_itType = (CESEnum_AutoTaskType)oDbRds.get_fieldsInt("TaskType");
                this.m_oSche.m_dpTime = oDbRds.get_fieldsDate("PTime");
                this.m_oSche.m_sDB = oDbRds.get_fieldsText("DB", "");
                this.m_oSche.m_lAppId = oDbRds.get_fieldsInt("AppId", 0);
            }
            else
                this.m_oSche = null;

            return oDbRds.rowCount;
        }
        catch (Exception oE)
        {
            m_err.SetError(oE, -1);
        }
        this.m_oSche = null;
        return 0;
    }

    #endregion

    #region private member
    /// <summary>
    /// Holds one ES_TaskSche row together with its task type, owning database and application id.
    /// </summary>
    class sche
    {
        public int m_lSchNo;
        public int m_ltId;
        public CESEnum_AutoTaskType m_itType;
        public DateTime m_dpTime;
        public string m_sDB;
        public int m_lAppId;
    }
    /// <summary>
    /// Set by getFstSch and getSchByTaskId, and left null when nothing is found or a query fails.
    /// Read by Exec, pTime and DB.
    /// </summary>
    sche m_oSche;
    /// <summary>
    /// Created lazily in Exec and reused for the rest of this object's life.
    /// </summary>
    private ESWebBook m_oESWb;
    #endregion
}
