/*
 * Controls systemd services by running systemctl through bash and judging the outcome by searching
 * the captured text. Each public operation first passes the service name through SafeServiceName,
 * then ExecuteBashCommand runs the command and returns its standard output. The constants are unit
 * names, with ES_Server as the default for the status checks.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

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
        /// 查询服务是否存在
        /// </summary>
        public static bool CheckServiceExists(string serviceName = cstServiceName)
        {
            var result = ExecuteBashCommand("systemctl status " + SafeServiceName(serviceName));
            // Exists means systemctl printed something that lacks "not be found"; empty output
            // counts as not existing.
            return string.IsNullOrEmpty(result) == false && result.IndexOf("not be found") == -1;
        }

        /// <summary>
        /// 查询服务是否运行
        /// </summary>
        public static bool CheckServiceRunning(string serviceName = cstServiceName)
        {
            // Any exception while starting or reading the process yields false instead of
            // propagating.
            try
            {
                var result = ExecuteBashCommand("systemctl status " + SafeServiceName(serviceName));
                return string.IsNullOrEmpty(result) == false && result.IndexOf("(running)") > -1;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        public static void RestartWithCheckRunning(string serviceName)
        {
            // Restarts only a service that is not running; a running one is left alone, and the
            // Restart result is discarded.
            if (CheckServiceRunning(serviceName) == false)
            {
                Restart(serviceName);
                return;
            }
        }

        /// <summary>
        /// 重启服务
        /// </summary>
        public static bool Restart(string serviceName)
        {
            // 2>&1 folds standard error into standard output, the only stream read back, so
            // systemctl's error text reaches the checks below.
            var result = ExecuteBashCommand("sudo systemctl restart " + SafeServiceName(serviceName) + " 2>&1");
            // Success means none of the failure phrases appear in standard output or standard error,
            // compared case-insensitively; empty output counts as success.
            return result.ToLower().IndexOf("failed") == -1 && result.ToLower().IndexOf("not found") == -1 && result.ToLower().IndexOf("not loaded") == -1;
        }

        public static bool Stop(string serviceName)
        {
            // A service that is not running counts as already stopped and reports success without
            // calling systemctl.
            if(CheckServiceRunning(serviceName))
            {
                var result = ExecuteBashCommand("sudo systemctl stop " + SafeServiceName(serviceName));
                return result.ToLower().IndexOf("failed") == -1 && result.ToLower().IndexOf("not loaded") == -1;
            }
            return true;

        }

        public static bool Start(string serviceName, bool WaitForStatus = true)
        {
            var result = ExecuteBashCommand("sudo systemctl start " + SafeServiceName(serviceName) + " 2>&1");
            return result.ToLower().IndexOf("failed") == -1 && result.ToLower().IndexOf("not found") == -1;
        }

        private static string SafeServiceName(string serviceName)
        {
            // Removes every character that is not a word character, '.', '@', ':' or '-' before
            // the name enters the command line; e.g. "ES_Server; ls" becomes "ES_Serverls", and
            // null becomes an empty name.
            return Regex.Replace(serviceName ?? "", @"[^\w.@:-]", "");
        }

        /// <summary>
        /// 执行Bash命令
        /// </summary>
        public static string ExecuteBashCommand(string command)
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = "/bin/bash",
                    Arguments = "-c \"" + command + "\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                process.Start();
                // Output is read to the end before WaitForExit, since waiting first could block
                // once the child fills the pipe buffer; standard error is redirected but not read
                // here.
                var result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
                return result;
            }
        }
    }
}
