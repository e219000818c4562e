/*
 * Runs the scheduled database sync jobs. ExecSche checks the licensed feature level, resets errors
 * and calls Exec. Exec loads the due schedules and the sync settings, then runs Import and then
 * Export for each enabled setting. A failed step is reported through a message and a task-error
 * notification without stopping the loop, and each schedule is saved with a success or fail state,
 * its log and its next run time. Import and Export each put a new queue repository, connected to
 * the setting's database, in m_oQueueRepo. The public methods at the end pass calls to the
 * settings repository and copy its error into m_err on failure.
 */
using System;


namespace ESSync
{
    public partial class ESSync
    {
        #region 任务调度
        // 执行定时任务
        public bool ExecSche()
        {
            // feature is filled by GetFeature during construction; below 7 the method refuses to
            // run any sync.
            if (m_stateSystem.loginInfo.feature < 7)
            {
                PushErr_(-1, "Can't use sync server.");
                return false;
            }
            try
            {
                // Errors must be cleared first because Exec's finally block sends a notification
                // whenever m_err holds a nonzero number, so a stale error from an earlier call
                // would be reported again.
                ResetError();
                if (!Exec())
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                PushErr_(-1, e.Message);
                return false;
            }
            return true;
        }

        // 执行同步
        private bool Exec()
        {
            // This connection sends the task-error notifications, both for each schedule and in
            // the finally block for errors recorded in m_err.
            cESM modESM = new cESM();
            modESM.Connect(m_stateSystem);
            try
            {
                ESSyncSches scheList = m_oRepo.GetNeedExecSche();
                // A null list means the repository failed, while an empty list means nothing is
                // due and counts as success.
                if (scheList == null)
                {
                    PushErr_(m_oRepo.ErrInfo);
                    return false;
                }
                if (scheList.Count == 0)
                { 
                    // 没有可用的设置
                    return true;
                }
                // The settings are fetched once with role value -1, and each schedule is matched
                // to its setting by SyncId.
                ESSyncSettings setList = m_oRepo.GetList((CESEnum_SyncRole)(-1));
                if (setList == null)
                {
                    PushErr_(m_oRepo.ErrInfo);
                    return false;
                }
                // 处理实例
                foreach (ESSyncSche sche in scheList)
                {
                    // Clearing the log for each schedule keeps sche.Msg limited to this schedule's
                    // import and export messages.
                    ClearLog();
                    ESSyncSetting set = setList.ItemById(sche.SyncId);
                    // 设置是否可用
                    if (!set.UseSync)
                    {
                        // A disabled setting is skipped without calling CompleteSche, so its
                        // schedule's state and next time are left as they were.
                        continue;
                    }
                    // ETime is set before the import starts and is saved with the schedule through
                    // CompleteSche.
                    sche.ETime = DateTime.Now;
                    // 执行同步
                    string sTmp = "";

                    // 导入
                    bool bImpResult = Import(set, ref sTmp);
                    PushLog_(sTmp);
                    if (!bImpResult)
                    {
                        // An import failure is notified, but export still runs for the same
                        // setting.
                        modESM.NotifyTaskExecErr(sche.SyncId, CESEnum_AutoTaskType.dbSync, set.DB, 1, sTmp);
                    }
                                      

                    // 导出
                    bool bExpResult = Export(set, ref sTmp);
                    // sTmp now holds only the export message, because Export assigns it anew.
                    PushLog_(sTmp);
                    if (!bExpResult)
                    {
                        modESM.NotifyTaskExecErr(sche.SyncId, CESEnum_AutoTaskType.dbSync, set.DB, 1, sTmp);
                    }

                    // 设置定时任务的信息
                    if(bExpResult && bImpResult)
                    {
                        // The schedule counts as succeeded only when both import and export
                        // succeeded; its next time is computed from the moment it completes.
                        sche.State = CESEnum_SyncScheState.succ;
                    }
                    else
                    {
                        sche.State = CESEnum_SyncScheState.fail; 
                    }
                    // Log begins with a newline because PushLog_ prepends one, so two steps give
                    // newline, import message, newline, export message.
                    sche.Msg = Log;
                    // 更新定时任务
                    m_oRepo.CompleteSche(sche, set.Schedule.GetNextTime(DateTime.Now));
                }

                return true;
            }
            catch (Exception e)
            {
                // An exception ends the loop, so later schedules are not processed; it is recorded
                // in m_err so the finally block reports it.
                PushErr_(-1, e.Message);
                return false;
            }
            finally
            {
                if (m_err.ErrNumber != 0)
                {
                    // Repository errors and exceptions recorded in m_err are sent once, with sync
                    // id 0 and no database, apart from the per-setting notifications.
                    modESM.NotifyTaskExecErr(0, CESEnum_AutoTaskType.dbSync, "", 1, m_err.ErrDescription);
                }
            }
        }
        #endregion
        #region 子方法
        // 导入
        private bool Import(ESSyncSetting s, ref string msg)
        {
            string sDB = s.DB;
            // The queue repository connects with the system connection's settings, with db
            // switched to the setting's database.
            CESTypeConnState conn = m_stateSystem;
            conn.db = sDB;

            m_oQueueRepo = new ESSyncQueueRepo();
            m_oQueueRepo.Connect(conn);
            

            try
            {
                // 如果是全量同步，则需要更新相关的系统表信息
                if (s.SyncRole == CESEnum_SyncRole.sub)
                {
                    // A sub-role setting must refresh its sync info and import the system tables
                    // before any data is read, and either failure ends the import.
                    if (!m_oRepo.RefreshSyncInfo_(s))
                    {
                        msg = "更新数据库[" + sDB + "]的同步信息失败：" + m_oRepo.ErrDescription + "。";
                        return false;
                    }
                    if (!m_oRepo.ImportSysTab(s))
                    {
                        msg = "导入数据库[" + sDB + "]的系统表数据失败：" + m_oRepo.ErrDescription + "。";
                        return false;
                    }
                }

                // 从xml解析，得到导出信息
                if (!m_oQueueRepo.ReadSyncDataFile(s))
                {
                    // The data file has to parse before ImportDataTab runs on the same queue
                    // repository.
                    msg = "解析数据库[" + sDB + "]的数据文件失败：" + m_oQueueRepo.ErrDescription + "。";
                    return false;
                }
                // 导入数据
                if (!m_oQueueRepo.ImportDataTab(s))
                {
                    msg = "导入数据库[" + sDB + "]失败：" + m_oQueueRepo.ErrDescription + "。";
                    return false;
                }
                msg = "导入数据库[" + sDB + "]成功。";
                return true;
            }
            catch (Exception e)
            {
                // An exception becomes a message in the same form, so Exec treats it like any
                // failed step.
                msg = "导入数据库[" + sDB + "]失败：" + e.Message + "。";
                return false;
            }
        }

        // 导出
        private bool Export(ESSyncSetting s, ref string msg)
        {
            string sDB = s.DB;
            CESTypeConnState conn = m_stateSystem;
            conn.db = sDB;

            // Import already left a repository in m_oQueueRepo; it is replaced by one connected to
            // this setting's database.
            m_oQueueRepo = new ESSyncQueueRepo();
            m_oQueueRepo.Connect(conn);            
            try
            {
                // 如果没有可用的子服务器则不需要导出全量信息
                if (s.SyncRole == CESEnum_SyncRole.root && s.SubServers.Count == 0)
                {
                    // A root setting with no sub servers calls ToBak for the export queue and
                    // Delete_d_ on the database, then reports success without exporting anything.
                    m_oQueueRepo.ToBak(sDB, CESEnum_SyncQueueType.export);
                    m_oRepo.Delete_d_(sDB);
                    msg = "数据库[" + sDB + "]没有待同步的子服务器，无需导出。";
                    return true;
                }
                // 如果是增量，则需要导出系统表信息
                if (s.SyncRole == CESEnum_SyncRole.root)
                {                   
                    // 获取上次成功执行的时间
                    DateTime dt = m_oRepo.GetLstSuccScheETime(s.SyncId);
                    // GetLstSuccScheETime returns no success flag, so its error number is checked;
                    // the thrown exception is caught below and becomes the failure message.
                    if (m_oRepo.ErrNumber != 0)
                    {
                        throw new Exception(m_oRepo.ErrDescription);
                    }
                    // ExportSysTab receives that last successful time along with the setting.
                    if (!m_oRepo.ExportSysTab(s, dt))
                    {
                        msg = "导出数据库[" + sDB + "]系统表数据失败：" + m_oRepo.ErrDescription + "。";
                        return false;
                    }
                }
                // 操作数据（数据中不包含子服务器信息，是一份标准的数据同步文件）
                if (!m_oQueueRepo.ExportDataTab(s)) 
                {
                    // Every setting that reaches this point exports its data tables through
                    // ExportDataTab.
                    msg = "生成数据库[" + sDB + "]数据表的数据文件失败：" + m_oQueueRepo.ErrDescription + "。";
                    return false;
                }
                msg = "导出数据库[" + sDB + "]成功。";
                return true;
            }
            catch (Exception e)
            {
                msg = "导出数据库[" + sDB + "]失败：" + e.Message + "。";
                return false;
            }
        }

        // 获取监听端口
        public int GetListenPort()
        {
            return m_oRepo.GetListenPort();
        }

        // 是否使用数据同步       
        public bool UseSync()
        {
            return m_oRepo.UseSync();
        }

        // 根据数据库名称获取分发服务器信息
        public void GetDistServerMsg(string db, ref string distServerName, ref string distServerIp, ref int distServerPort, ref string winLogin, ref string winPwd, ref string rootPath)
        {
            // The result of GetOne is used directly, and six distribution server fields are copied
            // out through the ref parameters.
            ESSyncSetting s = m_oRepo.GetOne(db);
            distServerName = s.DistServer.DistServerName;
            distServerIp = s.DistServer.DistServerIp;
            distServerPort = s.DistServer.DistServerPort;
            winLogin = s.DistServer.WinLogin;
            winPwd = s.DistServer.WinPwd;
            rootPath = s.DistServer.RootPath;
        }
        #endregion
        /// <summary>
        /// Registers a sub server name for a database through the settings repository, copying the
        /// repository error into m_err on failure.
        /// </summary>
        public bool RegistSubServer(string subServerName, string db)
        {
            if (!m_oRepo.RegistSubServer(subServerName, db))
            {
                PushErr_(m_oRepo.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calls the settings repository's RefreshSyncInfo; on failure its error is copied into
        /// m_err.
        /// </summary>
        public bool RefreshSyncInfo()
        {
            if (!m_oRepo.RefreshSyncInfo())
            {
                PushErr_(m_oRepo.ErrInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Renames a sub server identified by its number, copying the repository error into m_err
        /// on failure.
        /// </summary>
        public bool ChangeServerName(string subServerName, string subServerNo)
        {
            if (!m_oRepo.ChangeServerName(subServerName, subServerNo))
            {
                PushErr_(m_oRepo.ErrInfo);
                return false;
            }
            return true;
        }
    }
}
