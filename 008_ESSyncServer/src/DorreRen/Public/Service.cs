/*
 * Controls systemd services on Linux. Each public method builds a systemctl command, runs it
 * through bash and decides the outcome by searching the captured text for fixed phrases. Every
 * service name first goes through SafeServiceName, so only word characters, dots, at signs and
 * hyphens reach the command line. The status checks read standard output alone. Restart, Stop and
 * Start append 2>&1 so that error messages land in the text they search.
 */
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace DorreRen.Public
{
    public static class Service
    {
        public const string cstServiceName = "ES_Server";
        public const string cstSMCServiceName = "ES_SMCServer";

        public const string cstIMService = "ES_Im_Server";

        public const string cstNFSService = "ES_NFS_Server";

        public const string cstShareDocService = "ES_ShareDoc_Server";

        public const string cstAisService = "ES_AIServer";

        public const string cstAimService = "ES_AIMsgServer";

        public const string cstNginxService = "ES_nginx";

        public const string cstSyncService = "ES_Sync_Server";

        public const string cstESWebService = "ESWeb";

        public const string cstESBIService = "ESBI";

        /// <summary>
        /// 查看服务是否存在
        /// </summary>
        /// <param name="serviceName">服务名</param>
        public static bool CheckServiceExists(string serviceName = cstServiceName)
        {
            // Only standard output is searched here, and empty output counts as not existing.
            string result = ExecuteBashCommand("systemctl status " + SafeServiceName(serviceName));
            return (!string.IsNullOrEmpty(result) && result.IndexOf("not be found") == -1);
        }

        /// <summary>
        /// 查看服务是否运行中
        /// </summary>
        /// <param name="serviceName">服务名</param>
        public static bool CheckServiceRunning(string serviceName = cstServiceName)
        {
            // Any exception from starting bash reports the service as not running.
            try
            {
                string result = ExecuteBashCommand("systemctl status " + SafeServiceName(serviceName));
                return !string.IsNullOrEmpty(result) && result.IndexOf("(running)") > -1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 重新开启 ES 服务(过滤检查是否已开启)
        /// </summary>
        public static void RestartWithCheckRunning(string serviceName)
        {
            if (!CheckServiceRunning(serviceName))
                Restart(serviceName);
        }

        /// <summary>
        /// 重新开启
        /// </summary>
        /// <param name="serviceName">服务名</param>
        public static bool Restart(string serviceName)
        {
            // Case is ignored. For example, "Failed to restart x.service: Unit x.service not
            // found." gives false, and no output at all gives true.
            string returnMsg = ExecuteBashCommand("sudo systemctl restart " + SafeServiceName(serviceName) + " 2>&1");
            return (returnMsg.ToLower().IndexOf("failed") == -1 && returnMsg.ToLower().IndexOf("not found") == -1
                    && returnMsg.ToLower().IndexOf("not loaded") == -1);
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        /// <param name="serviceName">服务名</param>
        public static bool Stop(string serviceName)
        {
            // A service that is not running counts as stopped, and no stop command is sent.
            if (CheckServiceRunning(serviceName))
            {
                string returnMsg = ExecuteBashCommand("sudo systemctl stop " + SafeServiceName(serviceName) + " 2>&1");
                return (returnMsg.ToLower().IndexOf("failed") == -1 && returnMsg.ToLower().IndexOf("not loaded") == -1);
            }
            return true;
        }

        public static bool Start(string serviceName, bool WaitForStatus = true)
        {
            string returnMsg = ExecuteBashCommand("sudo systemctl start " + SafeServiceName(serviceName) + " 2>&1");
            return (returnMsg.ToLower().IndexOf("failed") == -1 && returnMsg.ToLower().IndexOf("not found") == -1);
        }

        private static string SafeServiceName(string serviceName)
        {
            // Removes every other character, so "a b;c" becomes "abc" and null becomes empty. This
            // also keeps double quotes out of the bash -c argument.
            return Regex.Replace(serviceName ?? string.Empty, @"[^\w.@-]", string.Empty);
        }

        #region LINUX CMD


            public static string ExecuteBashCommand(string command)
            {
                using (var proc = new System.Diagnostics.Process())
                {
                    proc.StartInfo = new System.Diagnostics.ProcessStartInfo {
                        FileName = "/bin/bash",
                        Arguments = "-c \"" + command + "\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    proc.Start();

                    // Standard output is read to its end before WaitForExit, so a child that fills
                    // the pipe cannot block on a reader that is itself waiting for exit. Standard
                    // error is not returned.
                    string returnValue = proc.StandardOutput.ReadToEnd();

                    proc.WaitForExit();
                    proc.Close();

                    return returnValue;
                }
            }

        #endregion
    }
}
