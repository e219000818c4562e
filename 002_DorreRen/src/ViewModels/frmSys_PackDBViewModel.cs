/*
 * Runs a database pack/upgrade and reports its progress either to a window or, in quiet mode, to
 * the console. The constructor stores the version, upgrade flag and database names in static
 * fields. OnWindowOpened or RunSilent then calls deal, which first runs beforeDeal to read
 * server.ini, connect to ESSystem and fill in database names. deal then upgrades ESSystem, each
 * application database and, optionally, ESUpg, calling ShowMessage at each step to advance a
 * percentage set by InitProgress. SaveLog collects messages per database in a static dictionary,
 * and WriteLog writes them to files under the target directory's dblog folder from deal's finally
 * block.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using System.Reflection.Metadata;
using DorreRen.Views;
using Avalonia.Controls;
namespace DorreRen.ViewModels
{
    /// <summary>
    /// 打包DB视图模型类
    /// </summary>
    partial class frmSys_PackDBViewModel : ViewModelBase
    {
        #region 私有字段

        // 项目版本
        private static string m_sVersion = "";
        // 升级数据库（250模块）参数
        private static int m_iUpg = 0;
        // 升级数据库的数据库名
        private static string m_sAppDbNames = "";
        // 被升级数据库的连接参数
        private static string m_sDbPwd;
        /// <summary>
        /// Connection settings: ReadIni_ fills them from server.ini, then beforeDeal forces
        /// ESSystem as the database before the accessor and IDBM are built from them.
        /// </summary>
        private static CESTypeConnState m_oSt = new CESTypeConnState();
        // 升级数据库（250模块）时写日志文件
        private static Dictionary<string, List<string>> m_oLogInfo = new Dictionary<string, List<string>>();
        // 升级时查看的根目录
        public static string? m_sTargetDir;
        private static ServerIni? m_oServerIni = null;
        private static CLDBCommon.IDBAccessor? m_oDba = null;
        private static IDBM20 m_oIDBM = null;
        /// <summary>
        /// Key of the log bucket that receives every message; it also names the only log file when
        /// no database names were known when InitLog ran.
        /// </summary>
        private const string cstAll = "all";
        private frm_Base _window;

        [ObservableProperty]
        private string? _lblStepText;
        [ObservableProperty]
        private int _progressValue;

        /// <summary>
        /// Percentage added per ShowMessage call; InitProgress replaces this default.
        /// </summary>
        private int _step = 10;

        #endregion

        /// <summary>
        /// Writes its arguments into static fields, so a later instance overwrites the values an
        /// earlier instance's deal would read.
        /// </summary>
        public frmSys_PackDBViewModel(string version, int upg, string appNames, frm_Base window)
        {

            modMain.SetMainVm(this);

            // 执行参数处理
            m_sVersion =version;
            m_iUpg = upg;
            m_sAppDbNames = appNames;
            _window = window;

        }


        /// <summary>
        /// 显示后
        /// </summary>
        internal async void OnWindowOpened()
        {
            bool ans = false;
            // The waiting form wraps the whole run, and the application shuts down once deal
            // finishes, whether it returned true or false.
            await ExecuteWaitingMethod(async () =>
            {
                ans = await deal();
                return ans;
            }, "等待");
            App.LifetimeService.Shutdown();
        }

        /// <summary>
        /// 静默运行（命令行）
        /// </summary>
        /// <returns></returns>
        internal int RunSilent()
        {
            try
            {
                // Blocks the caller until deal completes; the result maps to a process exit code,
                // 0 on success and 1 on a false result or an escaping exception.
                bool ok = deal().GetAwaiter().GetResult();
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                SilentConsole.WriteError(ex.ToString());
                return 1;
            }
        }

        /// <summary>
        ///	显示输出信息
        /// </summary>
        /// <param name="txt">需要显示的文本</param>
        public void ShowProgressMessage(string txt, bool endProgress = false)
        {
            // In quiet mode, text goes only to the console and the progress bar is left untouched.
            if (SilentConsole.IsQuiet)
            {
                SilentConsole.WriteMessage(txt);
                return;
            }
            LblStepText = txt;
            RefreshProgress(endProgress);
        }

        /// <summary>
        /// Same as ShowProgressMessage without the option to finish the bar; each call in window
        /// mode advances the progress by one step.
        /// </summary>
        public void ShowMessage(string txt)
        {
            if (SilentConsole.IsQuiet)
            {
                SilentConsole.WriteMessage(txt);
                return;
            }
            LblStepText = txt;
            RefreshProgress();
        }



        /// <summary>
        /// 上报错误信息
        /// </summary>
        /// <param name="sText"></param>
        private void ReportError(string sText)
        {
            // Errors go to the console in quiet mode and to an error dialog otherwise.
            if (SilentConsole.IsQuiet)
            {
                SilentConsole.WriteError(sText);
                return;
            }
            ShowErrorMessage(sText);
        }

        /// <summary>
        /// 初始化进度条
        /// </summary>
        public void InitProgress(int maxStep)
        {
            // Uses integer division: with three application databases and m_iUpg = 1, deal passes
            // 5 steps, giving 20 per step. Split returns at least one element, so deal passes at
            // least 2 and maxStep is not zero from there.
            _step = 100 / maxStep;
        }

        /// <summary>
        /// 刷新百分比
        /// </summary>
        private void RefreshProgress(bool endProgress = false)
        {
            if (endProgress)
            {
                ProgressValue = 100;
                return;
            }
            // The bar is held at 99 until endProgress is requested; with a step of 20, five
            // ShowMessage calls give 20, 40, 60, 80 and then 99, since 80 + 20 reaches 100.
            if (ProgressValue + _step >= 100)
            {
                ProgressValue = 99;
                return;
            }
            ProgressValue += _step;
        }

        #region 私有方法
        /// <summary>
        /// 主程序运行之前的一些预处理
        /// </summary>
        private void beforeDeal()
        {
            // 初始化日志数据
            InitLog(m_sAppDbNames);
            // The target directory must be set before the dblog folder and ReadIni_, because both
            // build their paths from it.
            m_sTargetDir = modPackFunc.GetTargetPath_();
            

            // Creates the dblog folder that WriteLog later writes into.
            string dblogPath = m_sTargetDir + Path.DirectorySeparatorChar + "dblog";
            if (!Directory.Exists(dblogPath))
                Directory.CreateDirectory(dblogPath);

            // With no database name, this message goes to every log bucket.
            SaveLog("PackDB begin");
            string logfile = dblogPath + Path.DirectorySeparatorChar + "ESPackDB_xxx_" + m_sVersion + ".log";
            // ReadIni_ copies the connection fields from server.ini and marks the password as
            // plain; the three assignments below then replace the locality, database and assigned
            // values, so the database read from the ini is not used here.
            ReadIni_();

            m_oSt.isLocal = 1;//本地
            m_oSt.db = "ESSystem";
            m_oSt.assigned = 1;

            m_oIDBM = IDBMFactory.CreateIDBM(m_oSt.dbmsType, m_oSt);

            m_oDba = DBHelper.CreateDba(m_oSt);
            
            // After a successful ReadIni_, pwdPlain is 1 and the already-decrypted password is
            // used as is; otherwise the password is decrypted here.
            if (m_oSt.pwdPlain == 1)
            {
                m_sDbPwd = m_oSt.pwd;
            }
            else
            {
                m_sDbPwd = DBHelper.DecryptDbPwd_(m_oSt.pwd);
            }

            // Empty names are replaced by the list GetAppDBs_ returns. InitLog already ran with
            // the empty value, so only the all bucket exists and per-database messages later land
            // only there.
            if (string.IsNullOrEmpty(m_sAppDbNames))
            {
                m_sAppDbNames = modPackDB.GetAppDBs_(m_oDba);
            }
        }

        private async Task<bool> deal()
        {
            string sAlertMsg = ""; // 错误表
            bool bFailed = false;
        	try
        	{
                // 主程序运行之前的一些预处理
                beforeDeal();
                

                // One step per application database, one for ESSystem and one more when ESUpg is
                // upgraded, which matches the ShowMessage calls below.
                InitProgress(m_sAppDbNames.Split(',').Length + 1 + (m_iUpg == 1 ? 1 : 0));
                string sVer = "";
				long lVer = 0; // 数据库版本
				// The version is read only for SQL Server; for other systems lVer stays 0.
				if (m_oSt.dbmsType == CLDBCommon.DBMSTypes.dbmsSQLSvr)
				{
					m_oIDBM.GetVersion(ref sVer, ref lVer);
				}
				// 处理ESSystem库表脚本
				ShowMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(41105, "升级 @ 数据库 ......"), new string[] { "ESSystem" }));
                string sMsg = "";
				// 是否记录了错误信息
                bool bHasErrorInLog = false;
				// 是否记录升级时的错误消息，该标志从2022.06.16开始增加，用于250升级区分显示升级中出现的错误。2022.06.17
				bool bShowErrorOnUpgradeDB = modPackDB.ShowErrorOnUpgradeDB(m_oDba);

                // sMsg and bHasErrorInLog are filled by reference, and the same flag is then
                // passed to each application-database upgrade.
                modPackDB.UpgESSystem_(m_sVersion, m_oDba, m_oIDBM, m_oSt.uid, m_sDbPwd, ref sMsg,
                    ref bHasErrorInLog,
                    lVer);
                SaveLog(sMsg);

                // 处理各个应用数据库的脚本
                // packdb打包的ini路径
                //2022.03.28添加
                string sPackIniPath = "";
                // The folder holding PackAppDB.ini depends on the database system; for a type not
                // listed here, the path stays empty.
                if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.dbmsKingbaseES)
                {
                    // 用于金仓版本打包的ini文件路径获取；
                    sPackIniPath = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "KingbaseES";
                }
                else if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.dbmsDM)
                {
                    // 用于达梦版本打包的ini文件路径获取；
                    sPackIniPath = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "DM";
                }
                else if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.dbmsSQLSvr)
                {
                    sPackIniPath = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "MsSql";
                }
                else if (m_oDba.DBMSType == CLDBCommon.DBMSTypes.dbmsOpenGauss)
                {
                    sPackIniPath = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "openGauss";
                }
                // 处理各个应用数据库的脚本，读取配置文件将要处理的表存放在字符串中
                string sIniFile = sPackIniPath + Path.DirectorySeparatorChar + "PackAppDB.ini";
                string sIniList = "";
                string sErr = "";
                // A failed read or an empty list ends the run with false. These early returns skip
                // the commit, the connection close and the ESUpg step, while the finally block
                // still writes the logs.
                if (!modPackDB.ReadIni2Str(sIniFile, ref sIniList, ref sErr))
                {
                    SaveLog("error in opening ini file [" + sIniFile + "], cannot upgrade application database. " + sErr);
                    return false;
                }
                else if (string.IsNullOrEmpty(sIniList))
                {
                    SaveLog("the file [" + sIniFile + "] is empty.");
                    return false;
                }
                if (m_oSt.dbmsType == CLDBCommon.DBMSTypes.dbmsSQLSvr)
                {
                    // Reported versions above 8 pick the 2005 list and others the 2000 list, both
                    // read directly from the startup path. The extra list is appended after a
                    // comma only when it was read and is non-empty; a failed read here does not
                    // stop the run.
                    if (lVer > 8)
                    {
                        //SQL server 2005以及更高版本
                        sIniFile = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "PackAppDB_2005.ini";
                    }
                    else
                    {
                        //SQL server 2000以及更低版本
                        sIniFile = modInitDBFunc.StartupPath() + Path.DirectorySeparatorChar + "PackAppDB_2000.ini";
                    }
                    string sIniList2 = "";
                    if (modPackDB.ReadIni2Str(sIniFile, ref sIniList2, ref sErr))
                    {
                        if (!string.IsNullOrEmpty(sIniList2))
                        {
                            sIniList = sIniList + "," + sIniList2;
                        }
                    }

                }

                // 处理各个应用数据库的脚本
                string[] arrAppDb = m_sAppDbNames.Split(',');
                // sMsg is cleared once before the loop, not once per database.
                sMsg = "";
                for (int i = 0; i < arrAppDb.Length; i++)
                {
                    ShowMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(41105, "升级 @ 数据库 ......"), new string[] { arrAppDb[i] }));
                    // Each database is upgraded with the combined table list; its messages go to
                    // the all bucket and, when it exists, to that database's own bucket.
                    modPackDB.UpgAppDB_(m_sVersion, arrAppDb[i], m_oDba, m_oIDBM,
                        m_oSt.uid, m_sDbPwd, sIniList,
                      ref sMsg,
                      ref bHasErrorInLog);
                    SaveLog(sMsg, arrAppDb[i]);
                }

                // 2022.07.15升级时收集修号机构及人员经SM4加密的信息
                m_oDba.CommitTrans();
                if (!string.IsNullOrEmpty(modPackDBResaveDataWithSM4.AlertMsg))
                {
                    Pubfunc.f_appItemToList(modPackDBResaveDataWithSM4.AlertMsg, ref sAlertMsg, "\r\n", false);
                }
                m_oDba.CloseConn();

                // 处理ESUpg
                if (m_iUpg == 1)
                {
                    // Runs only when the upgrade flag is 1, using the extra progress step counted
                    // by InitProgress.
                    ShowMessage(ResourceControl.GetErrMsg(ResourceControl.LoadResString(41105, "升级 @ 数据库 ......"), new string[] { "ESUpg" }));
                    string sESUpgPath = "";
                    bool bNewDb = false;//不会使用这个，创建esupg必须满足所有高版本数据库的部署。2025.03.12
                    modInitDBFunc.CreateESUpg_(m_oSt, sESUpgPath, ref bNewDb, m_sVersion);
                    SaveLog(ResourceControl.GetErrMsg(ResourceControl.LoadResString(41108, "已升级数据库 @"), new string[] { "ESUpg" }));
                }
                // 25111 显示错误信息
                if (bHasErrorInLog && bShowErrorOnUpgradeDB)
                {
                    // The notice needs both an error recorded during the upgrades and the setting
                    // read by ShowErrorOnUpgradeDB; the log path it shows is built from the target
                    // directory and the version.
                    string sLogPath = m_sTargetDir + Path.DirectorySeparatorChar + "dblog";
                    string logfile = sLogPath + Path.DirectorySeparatorChar + "ESPackDB_xxx_" + m_sVersion + ".log";
                    ReportError("250 升级过程中有错，找开发检查一下日志文件 " + logfile + "。\n   注：此消息仅 250 升级时能看见，由 ESSystem..ES_HomeInfo.ShowErrorOnUpgradeDB 字段值为1决定，客户不会看见，因为客户执行升级时，出现的报错应该都是可以忽略的，所以仅在这里给出提示，以免漏过真正错误，2022.06.17");
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the run as failed; it is printed, logged and reported, and
                // the code after the try block still runs.
                Console.WriteLine(ex.ToString());
                SaveLog("PackDB Error:" + ex.Message);
                bFailed = true;
                ReportError(ex.Message);
            }
            finally
            {
                string err = "";
                // Log files are written in every case; err holds the message of the last file that
                // failed, if any.
                WriteLog(ref err);
                if (!string.IsNullOrEmpty(err))
                {
                    ReportError(err);
                }
            }
            // Alert text gathered after the commit is shown through ShowMessage, which in window
            // mode also advances the progress bar.
            if (!string.IsNullOrEmpty(sAlertMsg))
            {
                ShowMessage(sAlertMsg);
            }
            // The ini checks return false early; otherwise the result is false only if an
            // exception was caught.
            return !bFailed;
        }

        /// <summary>
        /// 初始化日志数据
        /// </summary>
        /// <param name="dbs">数据库名，如果有多个数据库，则逗号分隔</param>
        private static void InitLog(string dbs)
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so a duplicated name, a
            // database named all, or a second call on the never-cleared static dictionary raises
            // it.
            m_oLogInfo.Add(cstAll, new List<string>());
            if (string.IsNullOrEmpty(dbs)) return;
            string[] arrDbs = dbs.Split(',');
            foreach (string s in arrDbs)
            {
                m_oLogInfo.Add(s, new List<string>());
            }
        }

        /// <summary>
        /// 保存日志
        /// </summary>
        /// <param name="s"></param>
        /// <param name="db">数据库名</param>
        private static void SaveLog(string s, string db = "")
        {
            // A message for a named database goes to the all bucket plus that database's bucket,
            // if one exists; a message with no name goes to every bucket.
            if (!string.IsNullOrEmpty(db))
            {
                m_oLogInfo[cstAll].Add(s);
                if (m_oLogInfo.ContainsKey(db))
                    m_oLogInfo[db].Add(s);
            }
            else
            {
                foreach (var sKey in m_oLogInfo.Keys)
                {
                    m_oLogInfo[sKey].Add(s);
                }
            }
        }

        /// <summary>
        /// 写日志文件
        /// </summary>
        /// <param name="err"></param>
        private static void WriteLog(ref string err)
        {
            if (m_oLogInfo == null || m_oLogInfo.Count == 0) return;
            StreamWriter sr = null;
            string dblogPath = m_sTargetDir + Path.DirectorySeparatorChar + "dblog";
            string strLogFile =dblogPath + Path.DirectorySeparatorChar + "ESPackDB_{0}_" + m_sVersion + ".log";
            foreach (string s in m_oLogInfo.Keys)
            {
                // The all bucket is written only when it is the sole bucket; otherwise each
                // database gets its own file and the combined list is skipped.
                if (s == cstAll && m_oLogInfo.Count > 1)
                {
                    continue;
                }
                try
                {
                    // File names follow ESPackDB_{bucket}_{version}.log, and CreateText overwrites
                    // an existing file. A failure on one file is recorded in err and the loop
                    // moves on to the next.
                    sr = File.CreateText(string.Format(strLogFile, s));
                    foreach (string s2 in m_oLogInfo[s])
                    {
                        sr.WriteLine(s2);
                    }
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                finally
                {
                    if (sr != null) sr.Close();
                }
            }
        }


        /// <summary>
        /// 读取 server.ini 的配置信息
        /// </summary>
        private static bool ReadIni_()
        {
            try
            {
                m_oServerIni = new ServerIni();
                // Reads server.ini from the target directory, so m_sTargetDir must be set first.
                m_oServerIni.Read(m_sTargetDir + "/server.ini");
                m_oSt.server = m_oServerIni.server;
                m_oSt.port = m_oServerIni.port;
                m_oSt.dtcHost = m_oServerIni.dtcHost;
                m_oSt.dbmsType = m_oServerIni.dbmsType;
                m_oSt.dbServer = m_oServerIni.dbServer;
                m_oSt.dbPort = m_oServerIni.dbPort;

                m_oSt.db = m_oServerIni.db;
                m_oSt.uid = m_oServerIni.dbUid;
                // The stored password is decrypted here and pwdPlain is set to 1, which tells
                // beforeDeal to use it without decrypting again.
                m_oSt.pwd = DBHelper.DecryptDbPwd_(m_oServerIni.dbPwd);
                m_oSt.pwdPlain = 1;
            }
            catch (Exception ex)
            {
                // On failure the error is printed and false is returned; fields already copied
                // into m_oSt keep their new values.
                Console.WriteLine("read server.ini error:" + ex.ToString());
                return false;
            }
            return true;
        }
        #endregion


    }

}
