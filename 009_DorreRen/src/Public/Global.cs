/*
 * Holds process-wide static state: the parsed server.ini, the edition, the database connection
 * state, the loaded settings objects and the main window, plus small string and number helpers.
 * InitGlobal reads the ini, sets the edition and stores the version. ReadIniCheckDb then copies
 * ini values into g_connState, including g_sVersion, so it should run after InitGlobal.
 * GetSysOption connects the shared m_oESSysSettingRepo with that state; GetSmtpSetting,
 * GetImSetting and GetDBManageTool reuse this repo without connecting it themselves.
 */
using System.Text;

namespace DorreRen.Public
{
    public static class Global
    {
        #region 定义常量
        public const int cstVbObjectError = -2147221504;
        public const string cstServiceName = "ES_Server";
        public const string cstSMCServiceName = "ES_SMCServer";
        public const string cstNFSService = "ES_NFS_Server";
        public const string cstIMServiceName = "ES_Im_Server";
        public const string cstSyncService = "ES_Sync_Server";

        #endregion

        #region 定义变量

        /// <summary>
        /// Set by InitGlobal; copied into g_connState.clientInfo by ReadIniCheckDb.
        /// </summary>
        public static string g_sVersion { get; set; }
        public static bool g_bOnServer { get; set; } = true;

        /// <summary>
        /// True when the ini's database server is this machine; set in ReadIniCheckDb and read by
        /// NeedChooseLocalPath.
        /// </summary>
        public static bool g_bOnDBServer { get; set; }
        public static ServerIni g_oIni = new ServerIni();

        /// <summary>
        /// Written only by LogSysPwd, which stores the MD5 of the new password rather than the
        /// password itself.
        /// </summary>
        public static string g_sSysPwdMD5;
        public static bool g_bNFSLoginOk;


        /// <summary>
        /// Starts as cn and is overwritten by GetEdition during InitGlobal.
        /// </summary>
        public static CESEnum_edition g_iEdition = CESEnum_edition.cn;
        public static CESTypeConnState g_connState = new CESTypeConnState();

        public static int g_un;
        public static cESSysSetting m_oSysSetting;
        /// <summary>
        /// UseImServer reads this without a null check, so it must be assigned before that call;
        /// the share-doc and AI settings are null-checked instead.
        /// </summary>
        public static ESImSetting g_oImSetting;
        public static ESShareDocSetting g_oShareDocSetting;
        public static ESAiSetting g_oAiSetting;
        public static ESSysSettingRepo m_oESSysSettingRepo = new ESSysSettingRepo();
        public static Avalonia.Controls.Window MainWnd;
        #endregion

        #region 初始化配置和权限对象

        public static void InitGlobal()
        {
            // The ini is read from the application's base directory, not the working directory.
            g_oIni.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));
            GetEdition();
            g_sVersion = Pubfunc.GetESVersion();
        }

        private static void GetEdition()
        {
            // The edition comes from resource string 1000, compared in lower case: "EN" gives en,
            // "zh-TW" gives tw, and any other value gives cn.
            switch (ResourceControl.LoadResString("1000").ToLower())
            {
                case "en":
                    g_iEdition = CESEnum_edition.en;
                    break;
                case "zh-tw":
                    g_iEdition = CESEnum_edition.tw;
                    break;
                default:
                    g_iEdition = CESEnum_edition.cn;
                    break;
            }
        }
        #endregion

        #region ReadIniCheckDb方法
        /// <summary>
        /// Rereads server.ini, so later edits to the file are picked up, and rebuilds g_connState
        /// for the ESSystem database. The session id and token are cleared, which leaves the state
        /// not logged in.
        /// </summary>
        public static void ReadIniCheckDb()
        {
            g_oIni.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.ini"));
            g_connState.loginInfo.sesId = "";
            g_connState.loginInfo.loginType = CESEnum_LoginType.login2022;
            g_connState.db = "ESSystem";
            g_connState.isLocal = 1;
            g_connState.assigned = 1;
            g_connState.dbServer = g_oIni.dbServer;
            g_connState.dbPort = g_oIni.dbPort;
            g_connState.uid = g_oIni.dbUid;
            g_connState.pwd = g_oIni.dbPwd;
            g_connState.pwdPlain = (int)CESEnum_Boolean.esFalse;
            g_connState.dbmsType = g_oIni.dbmsType;
            g_connState.server = g_oIni.server;
            g_connState.port = g_oIni.port;
            g_connState.token = "";
            g_connState.dbDriverType = (CLDBCommon.EnumDriverType)g_oIni.driverType;

            // Decides from the ini's database host whether this machine is the database server.
            g_bOnDBServer = ComputerHelper.IsLocalHost(g_oIni.dbServer);
            g_connState.clientInfo.version = g_sVersion;
        }
        #endregion


        #region 读取系统设置
        /// <summary>
        /// Must run before the other repo-based getters, because it is the only place that connects
        /// m_oESSysSettingRepo. A null result is turned into an exception carrying the repo's error
        /// text.
        /// </summary>
        public static void GetSysOption()
        {
            m_oESSysSettingRepo.Connect(g_connState);
            m_oSysSetting = m_oESSysSettingRepo.GetOption();
            if (m_oSysSetting == null)
            {
                throw new Exception(m_oESSysSettingRepo.ErrDescription);
            }
        }

        #endregion

        #region 读取Smtp，即时通讯设置
        /// <summary>
        /// Failure is detected by a non-zero ErrNumber on the shared repo rather than by a null
        /// result.
        /// </summary>
        public static ESSmtpSetting GetSmtpSetting()
        {
            ESSmtpSetting otbSmtpSetting = m_oESSysSettingRepo.GetSmtp();
            if (m_oESSysSettingRepo.ErrNumber != 0)
            {
                throw new Exception(m_oESSysSettingRepo.ErrDescription);
            }
            return otbSmtpSetting;
        }

        public static ESImSetting GetImSetting()
        {
            ESImSetting otbImSetting = m_oESSysSettingRepo.GetIm();
            if (m_oESSysSettingRepo.ErrNumber != 0)
            {
                throw new Exception(m_oESSysSettingRepo.ErrDescription);
            }
            return otbImSetting;
        }


        /// <summary>
        /// Unlike the SMTP and IM getters, this one creates and connects its own repository on
        /// every call.
        /// </summary>
        public static cRenteRelSetting GetSmsSetting()
        {
            var oSmsSettingRepo = new RenteRelSettingRepo();
            oSmsSettingRepo.Connect(g_connState);
            cRenteRelSetting otbSmsSetting = oSmsSettingRepo.GetOne();
            if (oSmsSettingRepo.ErrNumber != 0)
            {
                throw new Exception(oSmsSettingRepo.ErrDescription);
            }
            return otbSmsSetting;
        }

        #endregion

        #region 读取数据管理工具
        public static string GetDBManageTool()
        {
            string sRet = m_oESSysSettingRepo.GetDBManageTool();
            if (m_oESSysSettingRepo.ErrNumber != 0)
            {
                throw new Exception(m_oESSysSettingRepo.ErrDescription);
            }
            return sRet;
        }
        #endregion

        #region 判断数字

        /// <summary>
        /// The digit pool that RandCode draws from.
        /// </summary>
        private static readonly string[] numbers = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

        /// <summary>
        /// Accepts only text that parses as a 32-bit int: "1.5", "" and values beyond int range all
        /// give false.
        /// </summary>
        public static bool IsNumeric(string value)
        {
            return int.TryParse(value, out _);
        }

        /// <summary>
        /// Parses with the current culture's date rules, so the same text can be accepted on one
        /// machine and rejected on another.
        /// </summary>
        public static bool IsDate(string value)
        {
            return DateTime.TryParse(value, out _);
        }
        #endregion

        /// <summary>
        /// True when running on the database server or when the DBMS is MySQL or PostgreSQL.
        /// </summary>
        public static bool NeedChooseLocalPath()
        {
            bool b = Global.g_bOnDBServer || Global.g_connState.dbmsType == CLDBCommon.DBMSTypes.DBMS_MYSQL
                || Global.g_connState.dbmsType == CLDBCommon.DBMSTypes.DBMS_PGSQL;
            return b;
        }

        public static void LogSysPwd(string newPwd)
        {
            g_sSysPwdMD5 = Pubfunc.MD5_Str(newPwd);
            g_bNFSLoginOk = false;
        }

        public static bool UseImServer()
        {
            return g_oImSetting.UseIm;
        }

        public static bool UseShareDocServer()
        {
            return g_oShareDocSetting != null && g_oShareDocSetting.UseShareDoc;
        }

        public static bool UseAIServer()
        {
            return g_oAiSetting != null && g_oAiSetting.UseAi;
        }

        /// <summary>
        /// Trims the ends first, then swaps each CR and LF for a NUL character, so length is kept:
        /// " a\r\nb " becomes "a\0\0b".
        /// </summary>
        public static string ClearSpecChar(string s)
        {
            s = s.Trim();
            s = s.Replace('\r', '\0');
            s = s.Replace('\n', '\0');
            return s;
        }

        /// <summary>
        /// Each position is an independent draw from the cryptographic generator; GetInt32's upper
        /// bound is exclusive, so indexes run 0 to 9. The default gives six digits and may start
        /// with zero, e.g. "048213"; a length of 0 or less returns "".
        /// </summary>
        public static string RandCode(int length = 6)
        {
            List<string> lstRandCode = new List<string>();
            lstRandCode.AddRange(numbers);
            StringBuilder sbRandCode = new StringBuilder();
            for (int i = 0; i < length; i++)//指定的位数
            {
                int rndValue = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, lstRandCode.Count);
                sbRandCode.Append(lstRandCode[rndValue]);
            }
            return sbRandCode.ToString();
        }
    }
}
