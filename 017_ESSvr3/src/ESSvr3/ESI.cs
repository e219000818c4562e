/*
 * Runs periodic server maintenance and schedule execution against a system database, building the
 * connection state on first use. SS1 is called once per cycle. It loads the interval settings
 * once, increments a cycle counter, and runs each job only when the counter is a multiple of that
 * job's interval. After the jobs it always revokes agents and sends notifications. GetFstSch reads
 * the earliest schedule. ExecSche runs the due schedule, opens an application's local database the
 * first time that database appears, and then waits until the next schedule time can be read.
 * Errors accumulate in one CESError whose description grows with each push, and ResetError clears
 * it along with the log and the output strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using ES;
using CLDBCommon;
using System.Xml;

namespace ESSvr3
{
    [ComVisible(true)]
    [Guid("C2E20A49-6A63-4E9B-B6D3-E147A9AEB898")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ESI
    {
        /// <summary>
        /// Hour offset stored in the ES_SysId row whose IdName is 3; SS2 loads it once, with
        /// m_bGetOk as the guard, and then adjusts it.
        /// </summary>
        int m_lShift;
        bool m_bGetOk;
        /// <summary>
        /// Time of the last SS2 call; SS2 measures elapsed hours against it.
        /// </summary>
        DateTime m_dLstTime = DateTime.Now;
        CESTypeConnState m_stateSystem;
        cESSysSetting m_oSetting;
        /// <summary>
        /// Cycle interval for each job: a job runs when m_iCycle is a multiple of its value, and a
        /// value of 0 or less disables it. Stays null until _GetSysSettings succeeds.
        /// </summary>
        Dictionary<CESEnum_SysOpInterval, int> m_hSysOpInteval;
        /// <summary>
        /// Inactivity timeout in minutes, taken from the settings; SS1 clears sessions only when it
        /// is positive.
        /// </summary>
        int m_iTimeOut;
        /// <summary>
        /// Starts at -1, so the first SS1 call raises it to 0; since 0 modulo any positive interval
        /// is 0, every enabled job runs on the first cycle.
        /// </summary>
        long m_iCycle = -1;
        cESM m_oEm;

        //for debug record
        string m_sDebugLog = "";
        /// <summary>
        /// Shared by GetFstSch, _GetFstSch and ExecSche; its ErrNumber after each read decides
        /// whether _GetFstSch retries.
        /// </summary>
        ESTaskScheRepo m_oSche = new ESTaskScheRepo();

        /// <summary>
        /// Filled by the schedule execution in ExecSche and cleared by ResetError.
        /// </summary>
        string m_sWiMsgToServer = "";

        /// <summary>
        /// Comma-separated ids of the sessions terminated by the last timed session clearing.
        /// </summary>
        string m_sDelSessions = "";

        /// <summary>
        /// Accessor for the system database, created in InitConnState and used for direct table
        /// reads, updates and commits.
        /// </summary>
        IDBAccessor m_oDba;
        private CESError m_err = new CESError();

        //connected local dbs
        private string m_sLocalDBConnected = "";

        public int ErrNumber
        {
            get { return m_err.ErrNumber; }
        }

        public string ErrDescription
        {
            get { return m_err.ErrDescription; }
        }

        public string DelSessions
        {
            get
            {
                return m_sDelSessions;
            }
        }

        public string Log
        {
            get
            {
                return m_sDebugLog;
            }
        }

        /// <summary>
        /// get current linux user's name
        /// </summary>
        /// <returns></returns>
        private static string GetCurrentUser()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "whoami",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = System.Diagnostics.Process.Start(startInfo))
                using (var reader = process.StandardOutput)
                {
                    // If whoami prints nothing, ReadLine returns null and Trim throws; the catch
                    // turns that into an empty string.
                    return reader.ReadLine().Trim();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error retrieving current user: " + e.Message);
                return string.Empty;
            }
        }


        public static string g_sVersion
        {
            get
            {
                // Each read of this property starts a whoami process and reads the ini file again.
                string currentUser = GetCurrentUser();
                // For root the path is /root/.config/cynoren/excelserver.ini; for a user such as
                // svc it is /home/svc/.config/cynoren/excelserver.ini.
                string settingFile = currentUser != "root" ? Path.Combine("/home", currentUser, ".config", "cynoren", "excelserver.ini") : Path.Combine("/" + currentUser, ".config", "cynoren", "excelserver.ini");
                if (!File.Exists(settingFile))
                {
                    return "";
                }
                IniParser.FileIniDataParser fileparser = new IniParser.FileIniDataParser();
                fileparser.Parser.Configuration.AssigmentSpacer = "";
                // Case-insensitive parsing lets the section and key lookups below match regardless
                // of letter case.
                fileparser.Parser.Configuration.CaseInsensitive = true;
                using (var reader = new StreamReader(settingFile, new System.Text.UTF8Encoding(false)))
                {
                    var data = fileparser.ReadData(reader);
                    return data["main"]["version"];
                }
            }
        }

        public ESI()
        {

        }

        public string wiMsgToServer
        {
            get { return m_sWiMsgToServer; }
        }

        public void SS2()
        {
            // When the clock has moved past the stored time, the call only records the new time;
            // the adjustment below runs only when the current time is not later than m_dLstTime.
            if (DateTime.Now > m_dLstTime)
            {
                m_dLstTime = DateTime.Now;
                return;
            }

            m_err.Reset();
            try
            {
                InitConnState();
                if (!m_bGetOk)
                {
                    // The stored shift is read from the database once per instance and then kept
                    // in memory.
                    m_lShift = GetShift_();
                    m_bGetOk = true;
                }
                // Elapsed hours, rounded to an int; for example, a stored time 5 hours ahead of
                // now gives diff = -5.
                int diff = Convert.ToInt32((DateTime.Now - m_dLstTime).TotalHours);
                m_dLstTime = DateTime.Now;
                // Jumps of up to 2 hours in either direction leave the shift unchanged.
                if (Math.Abs(diff) <= 2)
                {
                    return;
                }
                // For example, a shift of 0 with diff -5 becomes -5.
                m_lShift += diff;
                cESParams val1 = new CLDBCommon.cESParams();
                cESParams val2 = new CLDBCommon.cESParams();

                // MaxId records the sign, 1 for a negative shift; MaxDate is 1900-01-01 moved back
                // by the shift in hours, so a shift of -5 stores 1900-01-01 05:00, which GetShift_
                // reads back as -5.
                val1.SetInt(0, "MaxId", m_lShift < 0 ? 1 : 0, false, "=");
                val1.SetDate(1, "MaxDate", new DateTime(1900, 1, 1).AddHours(-1 * m_lShift), false, "=");
                // The where clause selects the row whose IdName is 3, the same row GetShift_
                // reads.
                val2.SetInt(0, "IdName", 3, false, "=");

                m_oDba.UpdateTable("ES_SysId", val1, val2, "", "", 1);

                m_oDba.CommitTrans();
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Returns 0 when the row is missing or its MaxId is 0. Otherwise it returns minus the
        /// hours from 1900-01-01 to MaxDate; for example, 1900-01-01 05:00 gives -5.
        /// </summary>
        private int GetShift_()
        {
            int iMaxId = 0;
            int hours;
            int result;
            cESParams val = new CLDBCommon.cESParams();
            val.SetInt(0, "IdName", 3, false, "=");
            IESRecordset rs = m_oDba.SelectTable("ES_SysId", "maxId,maxDate", val, "", "ESSystem", "", false);
            if (rs.eof)
            {
                result = 0;
            }
            else
            {
                iMaxId = rs.get_fieldsInt("MaxId");
                hours = Convert.ToInt32((rs.get_fieldsDate("MaxDate") - new DateTime(1900, 1, 1)).TotalHours);
                if (iMaxId == 0)
                {
                    result = hours - hours;
                }
                else
                {
                    result = -1 * hours;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null both when the state is unassigned and when accessor construction throws, so
        /// callers must check the result for null.
        /// </summary>
        private static IDBAccessor CreateDba(CESTypeConnState st)
        {
            if (st.assigned == 0)
            {
                return null;
            }
            try
            {
                return new cDBAccessorCreator().CreateAccessor(
                    st.server,
                    st.port,
                    st.proxy,
                    st.db,
                    st.token,
                    st.dbmsType,
                    st.dbDriverType,
                    st.isLocal != 0,
                    st.isWeb,
                    st.loginInfo.sesId);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Runs one maintenance cycle and returns the number of sessions cleared in it. Failures
        /// are reported through ErrNumber and ErrDescription instead of being thrown.
        /// </summary>
        public int SS1()
        {
            int result = 0;
            try
            {
                ResetError();
                InitConnState();
                if (m_oSetting == null)
                {
                    // If loading fails, m_oSetting stays null and the next call tries again; the
                    // error check below skips this cycle.
                    _GetSysSettings();
                }
                if (m_err.HasError())
                {
                    return 0;
                }
                // With an interval of 5, a job runs on cycles 0, 5, 10 and so on.
                m_iCycle += 1L;
                if (m_iTimeOut > 0 && m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchClearTimeOutSession] > 0 && m_iCycle % (long)m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchClearTimeOutSession] == 0L)
                {
                    PushLog_("1.clear dead sessions.");
                    // Also fills m_sDelSessions with the ids that were terminated.
                    result = clearDeadSession(m_iTimeOut, ref m_sDelSessions);
                }
                if (m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchSetLocks] > 0 && m_iCycle % (long)m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchSetLocks] == 0L)
                {
                    PushLog_("2.set lock.");
                    // GetESM_ comes before each use of m_oEm because it creates and connects that
                    // object on first use.
                    GetESM_();
                    if (!m_oEm.SetLocks())
                    {
                        PushErr_(m_oEm.ErrInfo);
                    }
                }
                if (m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchAutoCommit] > 0 && m_iCycle % m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchAutoCommit] == 0L)
                {
                    PushLog_("3.autocommit.");
                    GetESM_();
                    if (!m_oEm.AutoCommit())
                    {
                        PushErr_(m_oEm.ErrInfo);
                        // When auto-commit fails, a system action entry made of a resource text
                        // plus the error description is logged and committed.
                        string msg = ResourceExternal.LoadResString(27303, "") + m_oEm.ErrInfo.ErrDescription;
                        DBHelper.LogSysAction(m_oDba, m_stateSystem, ResourceExternal.LoadResString(27304, ""), msg);
                        m_oDba.CommitTrans();
                    }
                }
                // Notices and reminder mail run only when GetFeature has set a positive feature
                // value.
                if (m_stateSystem.loginInfo.feature > 0 && m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchMakeNotice] > 0 && m_iCycle % m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchMakeNotice] == 0L)
                {
                    PushLog_("4.maked notice.");
                    GetESM_();
                    if (!m_oEm.SetNoticeState())
                    {
                        PushErr_(m_oEm.ErrInfo);
                    }
                }
                if (m_stateSystem.loginInfo.feature > 0 && m_oSetting.UseSmtp && m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchSendReminderMail] > 0 && m_iCycle % m_hSysOpInteval[CESEnum_SysOpInterval.ESEtSchSendReminderMail] == 0L)
                {
                    PushLog_("5.1. make reminder mails of workitems.");
                    MakeReminderMails_();
                    PushLog_("5.2. sent mails.");
                    SendMail_();
                }
                // These two steps run on every cycle whatever the intervals are; the result of
                // RevokeAgent is not checked.
                RevokeAgent_();
                GetESM_();
                if (!m_oEm.SendFWNotify())
                {
                    PushErr_(m_oEm.ErrInfo);
                }
            }
            catch (Exception error)
            {
                // An exception's message is appended after any errors already pushed in this
                // cycle.
                PushErr_(-1, error.Message);
            }
            return result;
        }

        /// <summary>
        /// Keeps calling GetFstSch, without clearing errors, until the schedule repository reports
        /// no error, sleeping one minute between tries. Each failed try appends to m_err, and the
        /// loop blocks for as long as the errors persist.
        /// </summary>
        private int _GetFstSch(ref double pTime)
        {
            int r = 0;
            while (true)
            {
                r = GetFstSch(ref pTime, false);
                if (m_oSche.ErrNumber == 0)
                {
                    break;
                }
                Thread.Sleep(60000);
            }
            return r;
        }

        /// <summary>
        /// exec sche that earliest execute time,at least 1 task is processed
        /// db connection will be auto established and released
        /// </summary> 
        /// <param name="pTime">exec time</param>
        /// <returns> 0s success,-1 failed</returns>
        public int GetFstSch(ref double pTime, bool clearError = true)
        {
            try
            {
                if (clearError)
                {
                    ResetError();
                }
                // A pTime of 0 on entry marks an initial read; pTime is then set to 0 and stays
                // there unless a schedule time is returned.
                bool isInit = pTime == 0;
                int r = 0;
                pTime = 0;

                InitConnState();
                // Connects the schedule repository on every call, using the system state.
                m_oSche.Connect(m_stateSystem);

                r = m_oSche.getFstSch(isInit);
                
                if (m_oSche.ErrNumber != 0)
                {
                    PushErr_(m_oSche.ErrInfo);
                    // A repository error returns 0, the same value as finding no schedule.
                    return 0;
                }
                if (r > 0)
                {
                    // pTime is copied only when the repository returns a positive value.
                    pTime = m_oSche.pTime;
                }
                return r;
            }
            catch (Exception error)
            {
                PushErr_(-1, error.Message);
                return 0;
            }
        }

        public void GetTimeOut()
        {
            _GetSysSettings();
        }

        /// <summary>
        /// Runs the due schedule and then returns what _GetFstSch returns, with pTime set to the
        /// next schedule time. It returns 0 and sets pTime to 0 on an exception.
        /// </summary>
        public int ExecSche(ref double pTime, ref int hasAutoRmd)
        {
            ResetError();

            // When the state is already assigned, the schedule repository keeps the connection an
            // earlier GetFstSch made.
            if (m_stateSystem.assigned == 0)
            {
                InitConnState();
                m_oSche.Connect(m_stateSystem);
            }
            try
            {
                // Each schedule database is opened as a local database only once;
                // m_sLocalDBConnected keeps the opened names as a comma-separated list.
                if (!string.IsNullOrEmpty(m_oSche.DB) && !Pubfunc.f_itemExists(m_oSche.DB, m_sLocalDBConnected, ","))
                {
                    CESTypeConnState stateLocal1 = m_stateSystem;
                    stateLocal1.db = m_oSche.DB;
                    GetESM_();
                    m_oEm.Connect(stateLocal1, "", stateLocal1.db);
                    m_oEm.OpenLocalDB();
                    // Reconnects m_oEm to the system state so later maintenance calls run against
                    // ESSystem again.
                    m_oEm.Connect(m_stateSystem);
                    Pubfunc.f_appItemToList(stateLocal1.db, ref m_sLocalDBConnected, ",");
                }
                if (!m_oSche.Exec(ref hasAutoRmd, ref m_sWiMsgToServer))
                {
                    PushErr_(m_oSche.ErrInfo);
                }
                // Can block in _GetFstSch until the next schedule time is read without error.
                return _GetFstSch(ref pTime);
            }
            catch (Exception error)
            {
                pTime = 0;
                PushErr_(-1, error.Message);
            }
            return 0;
        }

        /// <summary>
        /// Collects ESSystem plus every Db listed in ES_Application, then refreshes the schedule of
        /// each enabled auto task in those databases. A failure for one task is pushed and the loop
        /// goes on; the result is true only when no error has accumulated.
        /// </summary>
        public bool RefreshScheTimeOnStartSvr()
        {
            try
            {
                ResetError();
                PushLog_("Refresh the schedules list when starting service.");
                InitConnState();
                GetESM_();
                List<string> lstDBs = new List<string>()
                    {
                        "ESSystem"
                    };

                using (IESRecordset rs = m_oDba.SelectTable("ES_Application", "Db", null, "", "", ""))
                {
                    while (!rs.eof)
                    {
                        lstDBs.Add(rs.get_fieldsText("Db"));
                        rs.MoveNext();
                    }
                }

                ESAutoTaskRepo oAutoTask = new ESAutoTaskRepo();
                foreach (string db in lstDBs)
                {
                    oAutoTask.Connect(m_stateSystem, db);
                    foreach (ESAutoTask autoTask in oAutoTask.GetAll())
                    {
                        if (!autoTask.Enable)
                        {
                            continue;
                        }
                        if (oAutoTask.RefreshSche(autoTask))
                        {
                            continue;
                        }
                        PushErr_(oAutoTask.ErrInfo);
                    }
                }
                return !m_err.HasError();
            }
            catch (Exception error)
            {
                PushErr_(-1, error.Message);
            }
            return false;
        }

        /// <summary>
        /// Intervals load first. If they come back null, the repository error is recorded and
        /// m_oSetting stays null, so SS1 tries again on its next call.
        /// </summary>
        private void _GetSysSettings()
        {
            ESSysSettingRepo oSetting = new ESSysSettingRepo();
            oSetting.Connect(m_stateSystem);
            m_hSysOpInteval = oSetting.GetSysOpInteval();
            if (m_hSysOpInteval == null)
            {
                m_err.SetError(oSetting.ErrInfo);
                return;
            }
            m_oSetting = oSetting.GetOption();
            m_iTimeOut = m_oSetting.TimeOut;
        }

        /// <summary>
        /// Runs only once per instance: after the state is assigned, later calls return at once.
        /// </summary>
        private void InitConnState()
        {
            if (m_stateSystem.assigned != 0)
            {
                return;
            }
            // Always connects to ESSystem on the local host at port 7777.
            m_stateSystem = DBHelper.GetConnBeforeLogin("127.0.0.1", 7777, "ESSystem", "", (CLDBCommon.ProxyInfo)null);
            m_stateSystem.clientInfo.version = g_sVersion;
            m_oDba = DBHelper.CreateDba(m_stateSystem);
            // Fills loginInfo.feature, which gates the notice and mail jobs in SS1.
            GetFeature();
        }

        /// <summary>
        /// Makes up to 33 attempts while the call fails with error 922, waiting 10, 20, 30, 40, 50
        /// and then 60 seconds between attempts. Any other failure or any exception stops the
        /// attempts and leaves feature unchanged.
        /// </summary>
        private void GetFeature()
        {
            cESDBWrapperReg db = new cESDBWrapperReg();
            CESTypeConnState st = m_stateSystem;
            st.db = "";
            int maxTry = 32;
            int tryTimes = 0;
            try
            {
                while (true)
                {
                    ++tryTimes;
                    if (db.B2F8176(
                            st.server,
                            st.port,
                            st.db,
                            st.token,
                            (int)st.dbmsType,
                            (int)st.dbDriverType,
                            1, 0, "",
                            st.clientInfo.version))
                    {
                        string s = st.token + st.db + Convert.ToChar(95) + Convert.ToChar(98);
                        IESRecordset r = new cDBAccessorCreator().CreateAccessor_Local(s, "").SelectTable(Convert.ToChar(116).ToString() + "1", "*", null, "", "", "", false);
                        // Takes the third part of the first field; a failed parse sets feature to
                        // 0, and fewer than three parts throws into the catch below.
                        int.TryParse(r.get_fields(0, "").ToString().Split(new[] { "\n\r\t" }, StringSplitOptions.None)[2], out m_stateSystem.loginInfo.feature);
                        break;
                    }
                    if (db.errNumber != 922 || tryTimes > maxTry)
                    {
                        break;
                    }
                    Thread.Sleep(10000 * (tryTimes > 6 ? 6 : tryTimes));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Entries are joined with no separator; ResetError empties the log.
        /// </summary>
        private void PushLog_(string msg)
        {
            this.m_sDebugLog += msg;
        }

        /// <summary>
        /// A negative timeout returns 0 at once. A positive timeout selects sessions whose last
        /// activity is older than that many minutes; for example, 30 at 10:00 selects those before
        /// 09:30. A timeout of 0 sets no filter, so every listed session is terminated with no
        /// reason text, and the method returns 0 without logging.
        /// </summary>
        private int clearDeadSession(int timeout, ref string delSessions)
        {
            if (timeout < 0)
            {
                return 0;
            }
            int count = 0;
            try
            {
                delSessions = "";
                cESM oEm = new cESM();
                CESTypeConnState stm = m_stateSystem;
                string sesList = "";
                cESParams p = new cESParams();
                if (timeout > 0)
                {
                    DateTime lastActTime = DateTime.Now.AddMinutes(-1 * timeout);
                    p.SetDate(0, "lastActTime", lastActTime, false, "<");
                }
                IESRecordset rs = m_oDba.SelectTable("ES_v_SesLog", "sesId,appId,db,UserName,UserId", p);
                string users = "";
                if (rs.eof)
                {
                    return 0;
                }
                XmlElement rootNode = null;
                // The exception list is XML of the form root/user, where each user element carries
                // appId and userIds attributes.
                if (!string.IsNullOrEmpty(m_oSetting.TimeOutExceptionUsers))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(m_oSetting.TimeOutExceptionUsers);
                    rootNode = (XmlElement)xmlDoc.SelectSingleNode("root");
                }
                string sSuccess = "";
                string sFailed = "";
                int iFailed = 0;
                while (!rs.eof)
                {
                    if (CheckTimeOutExceptionUsers(rootNode, rs.get_fieldsInt("appId", -1), rs.get_fieldsInt("UserId")))
                    {
                        rs.MoveNext();
                        continue;
                    }
                    // The shared connection state is pointed at each session's own app and
                    // database before that session is terminated.
                    stm.loginInfo.appId = rs.get_fieldsInt("appId");
                    stm.db = rs.get_fieldsText("db", "");
                    oEm.Connect(stm);
                    string sid = rs.get_fieldsText("sesId", "");
                    if (oEm.TerminateSession(sid, (timeout > 0 ? ResourceExternal.LoadResString(27305, "中断原因：不活动超时") : "")))
                    {
                        // Ids are built with a leading comma, which the Substring below strips.
                        sesList += "," + sid;
                        ++count;
                        Pubfunc.f_appItemToList(rs.get_fieldsText("UserName", ""), ref users, ",");
                    }
                    else
                    {
                        sFailed += "\n" + oEm.ErrDescription;
                        iFailed++;
                    }
                    rs.MoveNext();
                }
                // The zero-timeout path returns here, skipping the delSessions output and the log
                // entry.
                if (timeout == 0)
                {
                    return 0;
                }
                if (sesList.Length > 0)
                {
                    delSessions = sesList.Substring(1);
                }
                if (count > 0)
                {
                    // The log text is the success count plus user names, then the failure count
                    // and each failure description on its own line.
                    sSuccess = ResourceExternal.ErrMsg(27301, new string[] { count.ToString() }) + ", " + users;
                }
                if (iFailed > 0)
                {
                    sSuccess += ResourceExternal.ErrMsg(27302, new string[] { iFailed.ToString() });
                    sSuccess += sFailed;
                }
                DBHelper.LogSysAction(m_oDba, m_stateSystem, ResourceExternal.LoadResString(27300, ""), sSuccess);
                m_oDba.CommitTrans();
            }
            catch (Exception error)
            {
                PushErr_(-1, error.Message);
            }
            return count;
        }
        /// <summary>
        /// true:is exception user for terminating session in this app
        /// </summary>
        /// <param name="node"></param>
        /// <param name="appId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        private bool CheckTimeOutExceptionUsers(XmlElement node, int appId, int userId)
        {
            if (node == null)
            {
                return false;
            }
            // Only the first user element for the app is consulted; for example, appId="3"
            // userIds="5,7" exempts user 7 in app 3.
            XmlNode e = node.SelectSingleNode(string.Format("user[@appId='{0}']", appId));
            if (e == null)
            {
                return false;
            }
            string ids = ((XmlElement)e).GetAttribute("userIds");
            return Pubfunc.f_itemExists(userId.ToString(), ids, ",");
        }

        /// <summary>
        /// Checks UseSmtp again, so the method does nothing when SMTP is disabled.
        /// </summary>
        private void MakeReminderMails_()
        {
            GetESM_();
            if (!m_oSetting.UseSmtp)
            {
                return;
            }
            if (!m_oEm.MakeReminderMails())
            {
                PushErr_(m_oEm.ErrInfo);
            }
        }

        private void SendMail_()
        {
            // A new queue object is connected on each call.
            ESMailQ oQueue = new ESMailQ();
            oQueue.Connect(m_stateSystem);
            if (!oQueue.SendWaitingEmail())
            {
                PushErr_(oQueue.ErrInfo);
            }
        }

        private void RevokeAgent_()
        {
            GetESM_();
            m_oEm.RevokeAgent();
        }

        /// <summary>
        /// The first call creates and connects m_oEm to the system state; later calls reuse it.
        /// </summary>
        private void GetESM_()
        {
            if (m_oEm != null)
            {
                return;
            }
            m_oEm = new cESM();
            m_oEm.Connect(m_stateSystem);
        }

        /// <summary>
        /// The error number is replaced by the latest one, while descriptions are concatenated with
        /// no separator.
        /// </summary>
        private void PushErr_(CESError err)
        {
            m_err.SetError(err.ErrNumber, m_err.ErrDescription + err.ErrDescription, "", CESEnum_ErrType.ESErrSys);
        }

        private void PushErr_(int errNo, string msg)
        {
            m_err.SetError(errNo, m_err.ErrDescription + msg, "", CESEnum_ErrType.ESErrSys);
        }

        /// <summary>
        /// Clears the error together with the per-call outputs, so those outputs only reflect the
        /// most recent call.
        /// </summary>
        private void ResetError()
        {
            m_err.Reset();
            m_sDebugLog = "";
            m_sDelSessions = "";
            m_sWiMsgToServer = "";
        }
    }
}
