/*
 * Process-wide static state for the server: run flags, the server config object, the shared
 * connection state used for system-password checks, and the IM settings read by UseImServer.
 */
using System;

namespace EsWeb
{
    //系统级的公共变量、类型及方法
    public static class Global
    {
        public static bool g_bOnServer { get; set; }
        public static string g_sVersion
        {
            get
            {
                return Pubfunc.GetESVersion();
            }
        }
        public static bool g_bOnDBServer { get; set; }
        /// <summary>
        /// 配置文件,主要保存服务器IP地址和端口号，客户端可以用此配置文件连接服务器
        /// </summary>
        public static ServerIni g_oIni = new ServerIni();

        /// <summary>
        /// True only for text that int.TryParse accepts. For example, "12.5" and "3000000000"
        /// (beyond Int32) both give false.
        /// </summary>
        public static bool IsNumeric(string value)
        {
            return int.TryParse(value, out _);
        }

        public static bool IsDate(string value)
        {
            return DateTime.TryParse(value, out _);
        }

        public static string g_sSysPwdMD5;
        public static bool g_bNFSLoginOk;
        public static int g_un;
        public const Int32 cstVbObjectError = -2147221504; //VB默认的错误代码
        public const string cstServiceName = "ES_Server";
        public const string cstSMCServiceName = "ES_SMCServer";
        public const string cstNFSService = "ES_NFS_Service";
        public const string cstIMServiceName = "ES_Im_Server";
        public const string cstSyncService = "ES_Sync_Server";

        /// <summary>
        /// An empty or omitted pwd is rejected before any repository work. Otherwise the check runs
        /// against g_connState, so that state must be set up first.
        /// </summary>
        public static bool CheckSysAdminPwd(string pwd = "")
        {
            if (string.IsNullOrEmpty(pwd))
            {
                return false;
            }

            var repo = new ESSysSettingRepo();
            repo.Connect(g_connState);
            if (!repo.CheckPwd(pwd))
            {
                return false;
            }

            return true;
        }

        public static void LogSysPwd(string newPwd)
        {
            // Keeps only the Pubfunc.MD5_Str form of the new password, and clears g_bNFSLoginOk.
            g_sSysPwdMD5 = Pubfunc.MD5_Str(newPwd);
            g_bNFSLoginOk = false;
        }

        public static cESSysSetting m_oSysSetting;
        public static CESTypeConnState g_connState = new CESTypeConnState();
        public static ESImSetting g_oImSetting;
        public static bool UseImServer()
        {
            // g_oImSetting has no initializer, so it must be assigned before this is called.
            return g_oImSetting.UseIm;
        }
    }
}
