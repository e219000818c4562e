/*
 * Manages systemd services by building systemctl command strings, running each through /bin/bash
 * -c, and judging the outcome by searching the captured standard output text. Every command first
 * passes the service name through SafeServiceName, which strips all characters except letters,
 * digits and _-.@: before the name is joined into the command. Status checks look for "(running)"
 * or "not be found". Stop and RestartWithCheckRunning call CheckServiceRunning before acting.
 * Restart and Start append 2>&1 so that error phrases written to stderr also appear in the text
 * being searched.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using DorreRen;

namespace DorreRen.Public
{
    public static class Service
    {
        #region consts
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
        #endregion
        public static bool CheckServiceExists(string serviceName = cstServiceName)
        {
            // Empty output counts as not existing; otherwise the unit exists unless the text
            // contains "not be found".
            var result = ExecuteBashCommand("systemctl status " + SafeServiceName(serviceName));
            return !string.IsNullOrEmpty(result) && result.IndexOf("not be found") == -1;
        }

        public static bool CheckServiceRunning(string serviceName = cstServiceName)
        {
            try
            {
                var result = ExecuteBashCommand("systemctl status " + SafeServiceName(serviceName));
                // The match is case-sensitive on "(running)", the marker systemctl prints on its
                // Active line for a running unit.
                return !string.IsNullOrEmpty(result) && result.IndexOf("(running)") > -1;
            }
            catch (Exception ex)
            {
                // Any exception from starting bash or reading its output is reported as not
                // running.
                return false;
            }
        }

        public static void RestartWithCheckRunning(string serviceName)
        {
            // A service whose status shows "(running)" is left alone; any other status, including
            // a failed check, leads to a restart.
            if (!CheckServiceRunning(serviceName))
            {
                Restart(serviceName);
            }
        }

        /// <summary>
        /// Success means none of the failure phrases appear in the output, compared in lower case;
        /// stderr is merged into stdout so error text is seen here.
        /// </summary>
        public static bool Restart(string serviceName)
        {
            var result = ExecuteBashCommand("sudo systemctl restart " + SafeServiceName(serviceName) + " 2>&1");
            return result.ToLower().IndexOf("failed") == -1 && result.ToLower().IndexOf("not found") == -1 && result.ToLower().IndexOf("not loaded") == -1;
        }

        public static bool Stop(string serviceName)
        {
            // When the service is not running, including when the status check threw, Stop returns
            // true without calling systemctl stop.
            if (CheckServiceRunning(serviceName))
            {
                var result = (ExecuteBashCommand("sudo systemctl stop " + SafeServiceName(serviceName)));
                // Without 2>&1 here, only stdout is searched for "failed" or "not loaded",
                // lower-cased.
                return result.ToLower().IndexOf("failed") == -1 && result.ToLower().IndexOf("not loaded") == -1;
            }
            else
            {
                return true;
            }
        }

        public static bool Start(string serviceName, bool WaitForStatus = true)
        {
            var result = (ExecuteBashCommand("sudo systemctl start " + SafeServiceName(serviceName) + " 2>&1"));
            // Success means neither "failed" nor "not found" appears in the lower-cased merged
            // output.
            return result.ToLower().IndexOf("failed") == -1 && result.ToLower().IndexOf("not found") == -1;
        }

        private static string SafeServiceName(string serviceName)
        {
            // Example: "ES_Server;rm x" becomes "ES_Serverrmx", and a null name becomes an empty
            // string.
            return new string((serviceName ?? "").Where(c => char.IsLetterOrDigit(c) || "_-.@:".IndexOf(c) >= 0).ToArray());
        }

        public static string ExecuteBashCommand(string command)
        {
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{command}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                process.Start();

                // Stdout is read to the end before WaitForExit, so the call blocks until bash
                // closes its output. Stderr is redirected but is not part of the returned text.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                process.Close();
                return result;
            }
        }

    }
}
