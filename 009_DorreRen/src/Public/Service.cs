using System;
using System.Diagnostics;

namespace DorreRen.Public
{
    /// <summary>
    /// 窗口服务
    /// </summary>
    public static class Service
    {
        #region 常量
        /// <summary>
        /// ES服务
        /// </summary>
        public const string cstServiceName = "ES_Server";

        /// <summary>
        /// SMCServer
        /// </summary>
        public const string cstSMCServiceName = "ES_SMCServer";

        /// <summary>
        /// IMService
        /// </summary>
        public const string cstIMService = "ES_Im_Server";

        /// <summary>
        /// NFSService
        /// </summary>
        public const string cstNFSService = "ES_NFS_Server";

        /// <summary>
        /// Share Doc Service
        /// </summary>
        public const string cstShareDocService = "ES_ShareDoc_Server";

        /// <summary>
        /// AIService
        /// </summary>
        public const string cstAisService = "ES_AIServer";

        /// <summary>
        /// AIMsgService
        /// </summary>
        public const string cstAimService = "ES_AIMsgServer";

        /// <summary>
        /// 代理服务
        /// </summary>
        public const string cstNginxService = "ES_nginx";

        /// <summary>
        /// 同步服务
        /// </summary>
        public const string cstSyncService = "ES_Sync_Server";

        /// <summary>
        /// Es WebService
        /// </summary>
        public const string cstESWebService = "ESWeb";

        /// <summary>
        /// Es BIService
        /// </summary>
        public const string cstESBIService = "ESBI";
        #endregion

        #region 公共方法
        /// <summary>
        /// 检查服务是否存在
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool CheckServiceExists(string serviceName = cstServiceName)
        {
            // Any output counts as existing unless systemctl says the unit could "not be found".
            string ret = ExecuteBashCommand($"systemctl status {SafeServiceName(serviceName)}");
            return !string.IsNullOrEmpty(ret) && ret.IndexOf("not be found") == -1;
        }

        /// <summary>
        /// 检查服务是否在运行
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool CheckServiceRunning(string serviceName = cstServiceName)
        {
            try
            {
                // Decided by the "(running)" marker in systemctl's status output.
                string ret = ExecuteBashCommand($"systemctl status {SafeServiceName(serviceName)}");
                return !string.IsNullOrEmpty(ret) && ret.IndexOf("(running)") > -1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 检测未运行时重启服务器
        /// </summary>
        /// <param name="serviceName"></param>
        public static void RestartWithCheckRunning(string serviceName)
        {
            if (!CheckServiceRunning(serviceName))
            {
                Restart(serviceName);
            }
        }

        /// <summary>
        /// 重启服务
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool Restart(string serviceName)
        {
            // Success is inferred from the output text (stdout and stderr together).
            string ret = ExecuteBashCommand($"sudo systemctl restart {SafeServiceName(serviceName)}");
            return ret.ToLower().IndexOf("failed") == -1 && ret.ToLower().IndexOf("not found") == -1 && ret.ToLower().IndexOf("not loaded") == -1;
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool Stop(string serviceName)
        {
            // A service that is not running counts as stopped successfully.
            if (CheckServiceRunning(serviceName))
            {
                string ret = ExecuteBashCommand($"sudo systemctl stop {SafeServiceName(serviceName)}");
                return ret.ToLower().IndexOf("failed") == -1 && ret.ToLower().IndexOf("not loaded") == -1;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="WaitForStatus"></param>
        /// <returns></returns>
        public static bool Start(string serviceName, bool WaitForStatus = true)
        {
            // WaitForStatus is not used; the result depends only on the command output.
            string ret = ExecuteBashCommand($"sudo systemctl start {SafeServiceName(serviceName)}");
            return ret.ToLower().IndexOf("failed") == -1 && ret.ToLower().IndexOf("not found") == -1;
        }
        #endregion

        /// <summary>
        /// Keeps only characters valid in unit names, so the name cannot close the quoted bash -c
        /// argument.
        /// </summary>
        private static string SafeServiceName(string serviceName)
        {
            return System.Text.RegularExpressions.Regex.Replace(serviceName ?? "", "[^A-Za-z0-9_.@-]", "");
        }

        /// <summary>  
        /// 执行bash命令  
        /// </summary>  
        /// <param name="command">命令</param>  
        /// <returns></returns>  
        public static string ExecuteBashCommand(string command)
        {
            // Runs the command through bash -c in double quotes; a command containing a double
            // quote breaks the quoting. systemctl and sudo print their failures ("Failed to ...",
            // "not found", "could not be found") on stderr, so stderr is joined to the output
            // that the callers search for them.
            using (var process = new System.Diagnostics.Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{command} 2>&1\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                process.Start();
                // Reading stdout to the end before WaitForExit prevents blocking on a full pipe.
                string ret = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
                return ret;
            }
        }

    }
}
