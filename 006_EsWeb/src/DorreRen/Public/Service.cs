namespace DorreRen.Public
{
    using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Controls Linux services through systemctl run by bash. Outcomes are judged by matching text
    /// in the command's standard output and standard error.
    /// </summary>
    public static class Service
    {
        #region Variables
        
        /// <summary>
        /// 服务名
        /// </summary>
        public const string cstServiceName = "ES_Server";
        /// <summary>
        /// 服务名
        /// </summary>
        public const string cstSMCServiceName = "ES_SMCServer";
        /// <summary>
        /// IM通信服务名
        /// </summary>
        public const string cstIMService = "ES_Im_Server";
        /// <summary>
        /// nfs文件系统服务
        /// </summary>
        public const string cstNFSService = "ES_NFS_Server";
        /// <summary>
        /// 共享文档服务
        /// </summary>
        public const string cstShareDocService = "ES_ShareDoc_Server";
        /// <summary>
        /// 人工智能服务
        /// </summary>
        public const string cstAisService = "ES_AIServer";
        /// <summary>
        /// aim消息服务
        /// </summary>
        public const string cstAimService = "ES_AIMsgServer";
        /// <summary>
        /// nginx负载均衡服务
        /// </summary>
        public const string cstNginxService = "ES_nginx";
        /// <summary>
        /// 同步中心服务
        /// </summary>
        public const string cstSyncService = "ES_Sync_Server";
        /// <summary>
        /// esweb服务
        /// </summary>
        public const string cstESWebService = "ESWeb";
        /// <summary>
        /// scale-up-应用层服务
        /// </summary>
        public const string cstESBIService = "ESBI";

        #endregion
        /// <summary>
        /// Empty output, or output containing "not be found", counts as not existing.
        /// </summary>
        public static bool CheckServiceExists(string serviceName = Service.cstServiceName)
        {
            if (!IsSafeServiceName(serviceName))
                return false;
            string serviceStatus = ExecuteBashCommand($"systemctl status {serviceName}");
            return !string.IsNullOrEmpty(serviceStatus) && (serviceStatus.IndexOf("not be found")==-1);
        }
        /// <summary>
        /// Running only when the status text contains "(running)". Any exception reads as not
        /// running.
        /// </summary>
        public static bool CheckServiceRunning(string serviceName = Service.cstServiceName)
        {
            try
            {
                if (!IsSafeServiceName(serviceName))
                    return false;
                string serviceStatus = ExecuteBashCommand($"systemctl status {serviceName}");

                return !string.IsNullOrEmpty(serviceStatus) && (serviceStatus.IndexOf("(running)") > -1);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Restarts only a service that is not currently running.
        /// </summary>
        public static void RestartWithCheckRunning(string serviceName)
        {
            if(!Service.CheckServiceRunning(serviceName))
            {
                Service.Restart(serviceName);
            }
        }
        /// <summary>
        /// 重启服务
        /// </summary>
        public static bool Restart( string serviceName)
        {
            // Success means the output contains none of "failed", "not found" or "not loaded", in
            // any case. Empty output counts as success.
            if (!IsSafeServiceName(serviceName))
                return false;
            string serviceStatus = ExecuteBashCommand($"sudo systemctl restart {serviceName}");

            return serviceStatus.ToLower().IndexOf("failed") == -1
                && serviceStatus.ToLower().IndexOf("not found") == -1
                && serviceStatus.ToLower().IndexOf("not loaded") == -1;
        }

        /// <summary>
        /// 停止服务  
        /// </summary>
        public static bool Stop(string serviceName)
        {
            // The name check happens inside CheckServiceRunning. A rejected name reads as not
            // running, so Stop returns true without doing anything.
            if (CheckServiceRunning(serviceName))
            {
                string serviceStatus = ExecuteBashCommand($"sudo systemctl stop {serviceName}");

                return serviceStatus.ToLower().IndexOf("failed") == -1
                    && serviceStatus.ToLower().IndexOf("not loaded") == -1;
            }
            else
            {
                return true;
            }
        }


        /// <summary>
        /// 启动服务
        /// </summary>
        public static bool Start(string serviceName, bool WaitForStatus = true)
        {
            if (!IsSafeServiceName(serviceName))
                return false;
            string serviceStatus = ExecuteBashCommand($"sudo systemctl start {serviceName}");

            return serviceStatus.ToLower().IndexOf("failed") == -1
                && serviceStatus.ToLower().IndexOf("not found") == -1;
        }

        /// <summary>
        /// Allows only letters, digits and _ . @ -, so the name adds no spaces, quotes or other
        /// shell syntax to the bash command line.
        /// </summary>
        private static bool IsSafeServiceName(string serviceName)
        {
            return !string.IsNullOrEmpty(serviceName) && Regex.IsMatch(serviceName, @"^[A-Za-z0-9_.@-]+$");
        }
        

        #region Command Function

        /// <summary>
        /// 执行bash命令
        /// </summary>
        public static string ExecuteBashCommand(string command)
        {
            // The command is wrapped in double quotes as the -c argument, so it must not contain
            // double quotes itself. Standard output is returned, followed by standard error. Both are read to the end
            // before WaitForExit, so the child never blocks on a full pipe.
            using (Process process = new Process())
            {
                // 使用bash执行命令
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    // 参数通过bash的-c选项执行
                    Arguments = $"-c \"{command}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // 启动进程
                process.Start();
                // 读取输出
                var errorTask = process.StandardError.ReadToEndAsync();
                string result = process.StandardOutput.ReadToEnd();
                // 等待进程结束
                process.WaitForExit();
                result += errorTask.Result;
                process.Close();

                return result;
            }
        }


        #endregion
    }
}
