/*
 * Runs scheduled automatic tasks from the ES_TaskSche table, one pending row at a time. getFstSch
 * calls getNextSch to load the earliest pending row (State 0) from the system database and every
 * application database into m_oSche. Exec then marks that row, runs the task its type selects,
 * writes the outcome back, logs it and calls NewSche to queue the task's next occurrence. m_oSche,
 * m_oESWb and the base class connection are shared across calls. getFstSch must run before Exec,
 * because Exec does nothing while m_oSche is null.
 */
using System;
using System.Text;

using CLDBCommon;
using CESEnum_TaskCycle = CESEnum_TimeUnit;
using EsWeb.Utility;

class ESTaskScheRepo : BaseDBOperator
{
   /// <summary>
   /// One pending schedule row as read by getNextSch: schedule number, task id, task type, planned
   /// time, database name and application id.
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
   /// Set by getNextSch; null when no pending row was found or the query threw.
   /// </summary>
   sche m_oSche;
   /// <summary>
   /// Created on first use by the branches that need it, then reused by later Exec calls on this
   /// instance.
   /// </summary>
   ESWebBook m_oESWb;
   /// <summary>
   /// The planned time of the loaded row as an OLE Automation date, or 0 when nothing is loaded.
   /// </summary>
   public double pTime { get { if (m_oSche == null) return 0; else return m_oSche.m_dpTime.ToOADate(); ;} }
   public string DB { get { if (m_oSche == null) return ""; else return m_oSche.m_sDB; } }

   /// <summary>
   /// On the first call the search starts at today's midnight with schedule number 0. On later
   /// calls it starts at the loaded row's planned time and excludes that row's SchNo, so rows
   /// planned at the same time are still found. Returns the number of rows the query returned.
   /// </summary>
   public int getFstSch(bool isFstCall)
   {
      ClearErr();
      if ((!isFstCall) && m_oSche != null)
         return getNextSch(m_oSche.m_dpTime, m_oSche.m_lSchNo);
      else
         return getNextSch(DateTime.Today, 0);
   }

   /// <summary>
   /// Runs the loaded task and returns true only if no step reported failure. It returns true at
   /// once when nothing is loaded. hasAutoRmd is always left at 0. Messages for the server from
   /// new-case calls are appended to wiMsgToServer.
   /// </summary>
   public bool Exec(ref int hasAutoRmd,ref string wiMsgToServer)
   {
      ClearErr();
      wiMsgToServer = "";
      hasAutoRmd = 0;
      bool bRet = true;
      DateTime now = DateTime.Now;
      int taskCreId=0;
      try
      {
         if (m_oSche == null) return true;
         var oPrms = new cESParams();
         // Before the task runs, the row is updated with State 2, a resource message and ETime,
         // and committed. A crash mid-task therefore leaves the row non-pending, and getNextSchRs,
         // which reads only State 0, will not pick it up again.
         oPrms.SetInt(0, "SchNo", m_oSche.m_lSchNo, false, "=");
         var oPrms1 = new cESParams();
         oPrms1.SetInt(0, "State", 2, false, "=");
         oPrms1.SetText(1, "Msg", ResourceExternal.LoadResString(54618, ""), false, false, "=");
         oPrms1.SetDate(2, "ETime", DateTime.Now, false, "=");
         m_oDba.UpdateTable("ES_TaskSche", oPrms1, oPrms, "", "", 1, 0);
         m_oDba.CommitTrans();
         //执行任务
         bool ok = false;
         // The next occurrence is computed from the later of the clock and the planned time. For
         // example, a row planned for 10:00 that runs at 09:59 computes from 10:00, not 09:59.
         if (m_oSche.m_dpTime > now)
         {
            now = m_oSche.m_dpTime;
         }
         string resultMsg = "";
         string pTaskType = "";
         string pTaskName = "";
         if (m_oSche.m_itType == CESEnum_AutoTaskType.esATBackup)
         {
            pTaskType = ResourceExternal.LoadResString(54613, "");
            ESBKPlanRepo oBkPlanRepo = new ESBKPlanRepo();
            oBkPlanRepo.Connect(m_oConnState, "", "");
            var oP = oBkPlanRepo.GetOne(m_oSche.m_ltId);
            if (oP == null)
            {
               {
                  resultMsg += " error:(" + oBkPlanRepo.ErrNumber + ")" + oBkPlanRepo.ErrDescription;
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
            }
            else
            {
               taskCreId = 1;
               ok=oBkPlanRepo.Exec(oP);
               if (!ok)
               {
                  resultMsg += oP.TaskName + ": error:(" + oBkPlanRepo.ErrNumber + ")" + oBkPlanRepo.ErrDescription;
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
               else resultMsg += oP.TaskName + ": succeeded.";
            }
            // Skipped when oP is null in the branch above.
            if (oP != null) now = oP.Schedule.GetNextTime(now);
         }
         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esATNewCaseNotify)
         {
            pTaskType = ResourceExternal.LoadResString(54614, "");
            // The notify, query, remind, LDAP, resave, init and repair branches all skip work when
            // feature is 0 or less. They only add a resource message, so ok stays false and the
            // row is stored with State 2.
            if (m_oConnState.loginInfo.feature <= 0)
            {
               resultMsg += ResourceExternal.LoadResString(54619, "");
            }
            else
            {
               var oESAP = new ESAFPlanRepo();
               oESAP.Connect(m_oConnState, m_oSche.m_sDB, "");
               var oP = oESAP.GetOnePlan(m_oSche.m_ltId);
               if (oP == null)
               {
                  {
                     resultMsg += " GetOne error:(" + oESAP.ErrNumber + ")" + oESAP.ErrDescription;
                     bRet = false;
                     m_err.SetError(resultMsg);
                  }
               }
               else
               {
                  if (m_oESWb == null)
                  {
                     m_oESWb = new ESWebBook();
                     m_oESWb.conn(m_oConnState);
                  }
                  // taskCreId is the user passed to NotifyTaskExecErr in finally. Most branches
                  // use 1, and these branches take the plan's or query's creator.
                  taskCreId = oP.CreatorId;
                  // Plans whose name starts with tmp_dgn_fill go to the per-user path below. All
                  // others create one case per id in RtIds.
                  if (oP.Name.StartsWith("tmp_dgn_fill")==false)
                  {
                     var wiMsgToServer2 = "";
                     // RtIds is comma separated, so "3,7" gives two NewCase calls. Each failure
                     // adds to resultMsg and clears bRet, but ok keeps only the last call's
                     // outcome.
                     var aRtId = oP.RtIds.Split(',');
                     for (int i = 0; i < aRtId.Length; i++)
                     {
                        ok = m_oESWb.NewCase(m_oSche.m_sDB, aRtId[i], oP.UserId, ref wiMsgToServer2, "", m_oSche.m_lAppId,
                           oP.ValidNotNull, oP.TempSave, false);

                        if (ok)
                           resultMsg += oP.Name + ": new case " + aRtId[i] + " succeeded. \n";
                        else
                        {
                           resultMsg += oP.Name + ": new case " + aRtId[i] + " error:(" + m_oESWb.errNumber() + ")" + m_oESWb.errDesc() + "\n";
                           bRet = false;
                           m_err.SetError(resultMsg);
                        }
                        // Each call's server message is appended to the caller's list with the
                        // separator "|||||".
                        Pubfunc.f_appItemToList(wiMsgToServer2, ref wiMsgToServer, "|||||", false);
                     }
                  }
                  else
                  {
                     // When the plan names no users, they are looked up by template authority. The
                     // connection state is first switched to the schedule's database and
                     // application with user id 1.
                     if (string.IsNullOrWhiteSpace(oP.UserIds))
                     {
                        var oCR = new cTmpRepo();
                        var oCS = m_oConnState;
                        oCS.db = m_oSche.m_sDB;
                        oCS.loginInfo.appId = m_oSche.m_lAppId;
                        oCS.loginInfo.userId = 1;
                        oCR.Connect(oCS);
                        oP.UserIds = oCR.GetAllByUserAuth(oP.RtIds);
                     }
                     if (!string.IsNullOrWhiteSpace(oP.UserIds))
                     {
                        var wiMsgToServer2 = "";
                        // Smart-notify fill makes one NewCaseNotify call for the whole plan. Other
                        // fill types create a case for each user id.
                        if (oP.FillType == (int)CESEnum_TmpFillType.esTFTSmartNotify)
                        {
                           var oESM = new cESM();
                           var oCS = m_oConnState;
                           oCS.db = m_oSche.m_sDB;
                           oCS.loginInfo.appId = m_oSche.m_lAppId;
                           oCS.loginInfo.userId = 1;
                           oESM.Connect(oCS);
                           if (!oESM.NewCaseNotify(oP))
                           {
                              ok = false;
                              bRet = false;
                              m_err.SetError(oESM.ErrInfo);
                              resultMsg += oP.Name + ": error:(" + oESM.ErrNumber + ")" + oESM.ErrDescription;
                           }
                           else
                           {
                              ok = true;
                              resultMsg += oP.Name + ": succeeded.";
                           }
                        }
                        else
                        {
                           // Each user id goes through Convert.ToInt32. A non-numeric entry
                           // throws, which the outer catch records.
                           foreach (var u in oP.UserIds.Split(','))
                           {
                              ok = m_oESWb.NewCase(m_oSche.m_sDB, oP.RtIds, Convert.ToInt32(u), ref wiMsgToServer2, "", m_oSche.m_lAppId,
                                 oP.ValidNotNull, false, false);
                              if (ok)
                                 resultMsg += oP.Name + ": new case " + oP.RtIds + " succeeded. \n";
                              else
                              {
                                 resultMsg += oP.Name + ": new case " + oP.RtIds + " error:(" + m_oESWb.errNumber() + ")" + m_oESWb.errDesc() + "\n";
                                 bRet = false;
                                 m_err.SetError(resultMsg);
                              }
                              Pubfunc.f_appItemToList(wiMsgToServer2, ref wiMsgToServer, "|||||", false);
                           }
                        }
                     }
                  }
               }
               // Runs whether or not any case was created, as long as the plan was loaded.
               if (oP != null) now = oP.Schedule.GetNextTime(now);
            }
         }
         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esATQryNotify)
         {
            pTaskType = ResourceExternal.LoadResString(54615, "");
            if (m_oConnState.loginInfo.feature <= 0)
            {
               resultMsg += ResourceExternal.LoadResString(54619, "");
            }
            else
            {
               var oESAQ = new ESQryRepo();
               var oCurQ = (cESQry)null;
               var oCS = m_oConnState;
               oCS.db = m_oSche.m_sDB;
               oCS.loginInfo.appId = m_oSche.m_lAppId;
               oCS.loginInfo.userId = 1;
               oESAQ.Connect(oCS);
               ok = oESAQ.QrySchedule(m_oSche.m_ltId,ref hasAutoRmd, ref oCurQ);
               // Whatever QrySchedule returned through hasAutoRmd is discarded, so the caller
               // always gets 0.
               hasAutoRmd = 0;
               taskCreId = oCurQ.CreUid;
               if (!ok)
               {
                  resultMsg += oCurQ.Name + ": error:(" + oESAQ.ErrNumber + ")" + oESAQ.ErrDescription;
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
               else resultMsg += oCurQ.Name + ": succeeded.";
               now = oCurQ.Schedule.GetNextTime(now);
            }
         }
         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esATDelTask)
         {
            pTaskType = ResourceExternal.LoadResString(54616, "");
            ESDelTaskRepo esDT = new ESDelTaskRepo();
            ESDelTask oCurDel = null;
            // Unlike the neighbouring branches, this one does not set userId to 1 before
            // connecting.
            var oCS = m_oConnState;
            oCS.db = m_oSche.m_sDB;
            oCS.loginInfo.appId = m_oSche.m_lAppId;
            esDT.Connect(oCS);
            ok = esDT.Execute(m_oSche.m_ltId, out oCurDel);

            taskCreId = 1;
            if (!ok)
            {
               resultMsg += oCurDel.Name + ": error:(" + esDT.ErrNumber + ")" + esDT.ErrDescription;
               bRet = false;
               m_err.SetError(resultMsg);
            }
            else resultMsg += oCurDel.Name + ": succeeded.";
            now = oCurDel.Schedule.GetNextTime(now);
         }
         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esATTmpRemind)
         {
            pTaskType = "Tmp-Smart-Remind";
            if (m_oConnState.loginInfo.feature <= 0)
            {
               resultMsg += ResourceExternal.LoadResString(54619, "");
            }
            else
            {
               var oQR = new cTmpRmdRepo();
               cTmpRmd oCurQ = null;
               var oCS = m_oConnState;
               oCS.db = m_oSche.m_sDB;
               oCS.loginInfo.appId = m_oSche.m_lAppId;
               oCS.loginInfo.userId = 1;
               oQR.Connect(oCS);
               ok = oQR.QrySchedule(m_oSche.m_ltId, ref hasAutoRmd, out oCurQ);
               hasAutoRmd = 0;
               taskCreId = oCurQ.CreUid;
               if (!ok)
               {
                  resultMsg += pTaskName + ": error:(" + oQR.ErrNumber + ")" + oQR.ErrDescription;
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
               else resultMsg += oCurQ.RmdName + ": succeeded.";
               now = oCurQ.Schedule.GetNextTime(now);
            }
         }
         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esATSyncLdap ||
            m_oSche.m_itType == CESEnum_AutoTaskType.esAT3SyncLdap)
         {
            pTaskType = ResourceExternal.LoadResString(54617, "");
            if (m_oConnState.loginInfo.feature <= 0)
            {
               resultMsg += ResourceExternal.LoadResString(54619, "");
            }
            else
            {
               ESSyncLdap oSLD = null;
               var oSLDR = new ESSyncLdapRepo();
               var oCS = m_oConnState;
               oCS.db = m_oSche.m_sDB;
               oCS.loginInfo.appId = m_oSche.m_lAppId;
               oCS.loginInfo.userId = 1;
               oSLDR.Connect(oCS);
               ok = oSLDR.LdapTimingSync(m_oSche.m_ltId, out oSLD);
               taskCreId = 1;
               if (!ok)
               {
                  resultMsg += pTaskType + ": error:(" + oSLDR.ErrNumber + ")" + oSLDR.ErrDescription;
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
               else resultMsg += pTaskType + ": succeeded.";
               now = oSLD.Schedule.GetNextTime(now);
            }
         }
         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esATResaveData)
         {
            pTaskType = ResourceExternal.LoadResString("R54620", "定时重存表单");
            if (m_oConnState.loginInfo.feature <= 0)
            {
               resultMsg += ResourceExternal.LoadResString(54619, "");
            }
            else
            {
               var sRcIds = "";
               var oResave = new ESResaveTaskRepo();
               var oCS = m_oConnState;
               oCS.db = m_oSche.m_sDB;
               oCS.loginInfo.appId = m_oSche.m_lAppId;
               oResave.Connect(oCS);
               var oRTask = (ESResaveTask)null;
               // Fetches the task and the record ids to resave. An empty id string with ok true
               // skips ReSave and adds nothing to resultMsg.
               ok = oResave.GetResaveRcIds(m_oSche.m_ltId, out oRTask,out sRcIds);
               if (!ok)
               {
                  resultMsg += (pTaskType + "," + oRTask.Name + ": error:(" + oResave.ErrNumber + ")" + oResave.ErrDescription);
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
               else if (!string.IsNullOrEmpty(sRcIds))
               {
                  if (m_oESWb == null)
                  {
                     m_oESWb = new ESWebBook();
                     m_oESWb.conn(m_oConnState);
                  }
                  // Resaves the listed records in the schedule's database, passing 1 in the same
                  // position other ESWebBook calls take the user id.
                  ok = m_oESWb.ReSave(m_oSche.m_sDB, sRcIds, 1, m_oSche.m_lAppId);
                  if (ok)
                     resultMsg += (pTaskType + "," + oRTask.Name + ": succeeded.");
                  else
                  {
                     resultMsg += (pTaskType + "," + oRTask.Name + ": error:(" + m_oESWb.errNumber() + ")" + m_oESWb.errDesc());
                     bRet = false;
                     m_err.SetError(resultMsg);
                  }
               }
               now = oRTask.Schedule.GetNextTime(now);
            }
         }
         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esATInitData)
         {
            pTaskType = ResourceExternal.LoadResString("R54621", "定时初始化数据");
            if (m_oConnState.loginInfo.feature <= 0)
            {
               resultMsg += ResourceExternal.LoadResString(54619, "");
            }
            else
            {
               var oInit = new ESInitDataTaskRepo();
               oInit.Connect(m_oConnState, m_oSche.m_sDB, "");
               // The init-data task is read through a repository connected to the schedule's
               // database. Its RtId and XmlData feed InitData.
               var oInitTask = oInit.GetOne(m_oSche.m_ltId);
               if (m_oESWb == null)
               {
                  m_oESWb = new ESWebBook();
                  m_oESWb.conn(m_oConnState);
               }
               ok = m_oESWb.InitData(m_oSche.m_sDB, 1, oInitTask.RtId, oInitTask.XmlData, m_oSche.m_lAppId,false);
               if (ok)
                  resultMsg += (pTaskType + "," + oInitTask.Name + ": succeeded.");
               else
               {
                  resultMsg += (pTaskType + "," + oInitTask.Name + ": error:(" + m_oESWb.errNumber() + ")" + m_oESWb.errDesc());
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
               now = oInitTask.Schedule.GetNextTime(now);
            }
         }

         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esATRepairData)
         {
            pTaskType = ResourceExternal.LoadResString("R54622", "定时修复数据");
            if (m_oConnState.loginInfo.feature <= 0)
            {
               resultMsg += ResourceExternal.LoadResString(54619, "");
            }
            else
            {
               var oATask = new ESRepairDataTaskRepo();
               var oRTask = (ESRepairDataTask)null;
               var oCS = m_oConnState;
               oCS.db = m_oSche.m_sDB;
               oCS.loginInfo.appId = m_oSche.m_lAppId;
               oATask.Connect(oCS);
               ok = oATask.Execute(m_oSche.m_ltId, out oRTask);
               if (ok)
                  resultMsg += (pTaskType + "," + oRTask.Name + ": succeeded.");
               else
               {
                  resultMsg += (pTaskType + "," + oRTask.Name + ": error:(" + oATask.ErrNumber + ")" + oATask.ErrDescription);
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
               now = oRTask.Schedule.GetNextTime(now);
            }
         }
         else if (m_oSche.m_itType == CESEnum_AutoTaskType.esLogBackup)
         {
            pTaskType = ResourceExternal.LoadResString("R54623", "定时日志备份");
            ESLogBKPlanRepo oLglan = new ESLogBKPlanRepo();
            oLglan.Connect(m_oConnState);
            var oP = oLglan.GetOne(m_oSche.m_ltId);
            if (oP == null)
            {
               {
                  resultMsg += " error:(" + oLglan.ErrNumber + ")" + oLglan.ErrDescription;
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
            }
            else
            {
               taskCreId = 1;
               ok = oLglan.Exec(oP);
               if (!ok)
               {
                  resultMsg += oP.TaskName + ": error:(" + oLglan.ErrNumber + ")" + oLglan.ErrDescription;
                  bRet = false;
                  m_err.SetError(resultMsg);
               }
               else resultMsg += oP.TaskName + ": succeeded.";
            }
            // Skipped when oP is null in the branch above.
            if (oP != null) now = oP.Schedule.GetNextTime(now);
         }
         // The parameter lists are cleared and rebuilt, because ETime is not written again on this
         // second update.
         oPrms.Clear();
         oPrms1.Clear();
         oPrms.SetInt(0, "SchNo", m_oSche.m_lSchNo, false, "=");
         // State follows ok, not bRet. In the loop branches ok is the last call's result, so an
         // earlier failed case can still end with State 1 when the last one succeeds.
         oPrms1.SetInt(0, "State", ok? 1: 2, false, "=");
         // The message is cut to 1000 characters before it is stored.
         oPrms1.SetText(1, "Msg", resultMsg.Length >1000? resultMsg.Substring(0, 1000): resultMsg, false, false, "=");
         m_oDba.UpdateTable("ES_TaskSche", oPrms1, oPrms, "", "", 1, 0);
         m_oDba.CommitTrans();
         var oSL = new ESSysLogRepo();
         oSL.Connect(m_oConnState, m_oSche.m_sDB, "");
         // The system log gets at most 470 characters of the result followed by " next: " and the
         // time the next occurrence is computed from.
         oSL.Add(new ESLogItem(pTaskType, (resultMsg.Length > 470 ? resultMsg.Substring(0, 470) : resultMsg) + " next: " + now.ToString(),
             CESEnum_AppNo.esAppES, CESEnum_LogType.esLTOperation, ""));
         // The finally block still runs after this return, so the next occurrence is queued on
         // success too.
         return bRet;
      }
      catch (Exception ep)
      {
         // An exception skips the final row update, so the row keeps State 2 from the first
         // update.
         m_err.SetError(ep);
      }
      finally
      {
         // Runs after success, failure and exceptions alike. The next occurrence is queued at now,
         // which still holds the max of clock and planned time if the branch never advanced it.
         if (m_oSche != null)
         {
            try
            {
               // Uses m_oDba, so the insert shares the transaction committed on the next line.
               NewSche(m_oSche.m_sDB,m_oSche.m_ltId, now,m_oDba);
               m_oDba.CommitTrans();
            }
            catch (Exception ep)
            {
               m_err.SetError(ep);
            }
            // Any error recorded during Exec or NewSche, including one set inside a branch,
            // triggers a failure notice with the task id, type, database, taskCreId and error
            // text.
            if (m_err.ErrNumber != 0)
            {
               var oESM = new cESM();
               oESM.Connect(m_oConnState, "", "");
               oESM.NotifyTaskExecErr(m_oSche.m_ltId, m_oSche.m_itType, m_oSche.m_sDB, taskCreId, m_err.ErrDescription);
            }
         }
      }
      // Reached only after the catch above, so an exception always yields false.
      return false;
   }

   /// <summary>
   /// Inserts the pending row for task tId in database db at pTime, unless one exists or the task
   /// should not run again.
   /// </summary>
   void NewSche(string db, int tId, DateTime pTime,IDBAccessor dba)
   {
      // The new schedule number is taken before the checks below, so an early return still
      // consumes one id.
      var lSchNo = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.esSIDTaskSche, 1);
      var oPm = new cESParams();
      oPm.SetInt(0, "TaskId", tId, false, "=");
      oPm.SetDate(1, "PTime", pTime, false, "=");
      oPm.SetText(2, "Db", db, false, false, "=");
      // Guards against duplicates. A row with the same TaskId, PTime and Db means this occurrence
      // is already queued.
      var oRs =  dba.SelectTable("ES_TaskSche", "SchNo", oPm, "", "", "", false);
      if (!oRs.eof) return;
      // The task table lives in database db. It is addressed as db.dbo.ES_AutoTask on SQL Server
      // and as db.ES_AutoTask on other database systems.
      var sSql = "select Enable,Cycle,CustomInterval from {0}.dbo.ES_AutoTask where TaskId =?"; ;
      if (dba.DBMSType != DBMSTypes.eESMSTMssql)
         sSql = "select Enable,Cycle,CustomInterval from {0}.ES_AutoTask where TaskId =?";
      var oPmTask = new cESParams();
      oPmTask.SetInt(0, "TaskId", tId, false, "=");
      oRs= dba.ExecQuery(string.Format(sSql, db),oPmTask);
      // Nothing is queued if the task row is missing or disabled.
      if (oRs.eof) return;
      if (oRs.get_fieldsInt("Enable") == 0) return;
      // Nothing is queued for a custom cycle with interval 0, since no next time can follow from
      // it.
      if (oRs.get_fieldsInt("Cycle") == (int)CESEnum_TaskCycle.esTCCustom
         && oRs.get_fieldsInt("CustomInterval") == 0)
         return;
      var oPrms = new cESParams();
      oPrms.SetInt(0, "SchNo", lSchNo, false, "=");
      oPrms.SetInt(1, "TaskId", tId, false, "=");
      oPrms.SetDate(2, "PTime", pTime, false, "=");
      oPrms.SetText(3, "Db", db, false, false, "=");
      // Only SchNo, TaskId, PTime and Db are written. State is not set here, yet getNextSchRs
      // reads only rows with State 0.
      dba.InsertTable("ES_TaskSche", oPrms);
   }

   /// <summary>
   /// Builds one query over the system tasks and each application's tasks, joined with their
   /// ES_TaskSche rows. It returns the pending rows with PTime at or after baseTime, excluding
   /// SchNo schno, earliest first.
   /// </summary>
   IESRecordset getNextSchRs(DateTime baseTime, int schno)
   {
      // System tasks are tagged with DB 'ESSystem' and AppId 0 so that Exec can tell them from
      // application rows.
      string unionSql1 = @"select ts.SchNo,ts.TaskId,ts.PTime,at.TaskType,'ESSystem' as DB,0 as AppId
            from ES_AutoTask at join ES_TaskSche ts on at.TaskId=ts.TaskId and ts.Db='ESSystem'
            where PTime>= ? and State=0 and Schno<>? ";
      // {0} is the application's database name and {1} its AppId. Both are inserted into the SQL
      // text itself, while PTime and Schno stay positional parameters.
      string unionSql2 = @"select ts.SchNo,ts.TaskId,ts.PTime,at.TaskType,'{0}' as DB,{1} as AppId
            from {0}.dbo.ES_AutoTask at join ES_TaskSche ts on at.TaskId=ts.TaskId and ts.Db='{0}'
            where PTime>= ? and State=0 and Schno<>? ";
      string t = "select AppId,Db from ES_Application";

      if (m_oDba.DBMSType != DBMSTypes.eESMSTMssql)
      {
         unionSql2 = @"select ts.SchNo,ts.TaskId,ts.PTime,at.TaskType,'{0}' as DB,{1} as AppId
               from {0}.ES_AutoTask at join ES_TaskSche ts on at.TaskId=ts.TaskId and ts.Db='{0}'
               where PTime>= ? and State=0 and Schno<>? ";
      }
      var oPm = new cESParams();
      oPm.SetDate(0, "PTime", baseTime, false, "=");
      oPm.SetInt(1, "Schno", schno, false, "=");
      var sb = new StringBuilder();
      sb.AppendLine(unionSql1);
      var oRs = m_oDba.ExecQuery(t, null);
      while (!oRs.eof)
      {
         sb.AppendLine(" union all ");
         sb.AppendLine(string.Format(unionSql2, oRs.get_fieldsText("Db"), oRs.get_fieldsInt("AppId")));
         // Each part of the union has two positional placeholders, so the pair of parameters is
         // appended again in the same order. With two applications there are three parts and six
         // parameters.
         oPm.SetDate(oPm.count, "PTime", baseTime, false, "=");
         oPm.SetInt(oPm.count, "Schno", schno, false, "=");
         oRs.MoveNext();
      }
      oRs.Dispose();
      // Wrapping the union lets the whole set be ordered by PTime, so the first row is the
      // earliest pending one.
      t = string.Format("select * from ({0}) t1 order by PTime", sb.ToString());

      oRs = m_oDba.ExecQuery(t, oPm);
      return oRs;
   }

   /// <summary>
   /// Loads the first returned row into m_oSche, or sets it to null when there are none. Returns
   /// the number of rows found, or 0 after an exception, which is recorded in m_err.
   /// </summary>
   int getNextSch(DateTime baseTime, int schno)
   {
      try
      {
         var oRs = getNextSchRs(baseTime, schno);
         if (!oRs.eof)
            m_oSche = new sche
            {
               m_lSchNo = oRs.get_fieldsInt("SchNo"),
               m_ltId = oRs.get_fieldsInt("TaskId"),
               m_itType = ((CESEnum_AutoTaskType)oRs.get_fieldsInt("TaskType")),
               m_dpTime = oRs.get_fieldsDate("PTime"),
               m_sDB = oRs.get_fieldsText("DB",""),
               m_lAppId=oRs.get_fieldsInt("AppId",0),
            };
         else
            m_oSche = null;
         return oRs.rowCount;
      }
      catch (Exception ep)
      {
         m_err.SetError(ep);
      }
      m_oSche = null;
      return 0;
   }
}
