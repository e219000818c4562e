/*
 * Wraps Windows service control for named services: existence checks, a running check, and
 * blocking start, stop and restart. Every operation first scans the installed services with
 * CheckServiceExists and does nothing (or returns false) when the name is absent. Start and Stop
 * wait up to five minutes for the target status, so callers block until the change completes.
 */
using System;
using System.ServiceProcess;

namespace EsWeb
{
    public class Service
    {
        public const string cstServiceName="ES_Server";
        public const string cstSMCServiceName = "ES_SMCServer";
        public const string cstIMService = "ES_Im_Server";
        public const string cstNFSService = "ES_NFS_Service";
        /// <summary>
        /// Scans every installed service and compares names with exact, case-sensitive string
        /// equality.
        /// </summary>
        public static bool CheckServiceExists(string serviceName="ES_Server")
        {
            foreach (ServiceController sc in ServiceController.GetServices())
            {
                if (sc.ServiceName == serviceName)
                {
                    return true;
                }
            }
            return false;
        }
        public static bool CheckServiceRunning(string serviceName = "ES_Server")
        {
            try
            {
                // Any exception raised while checking or reading the status also yields false
                // rather than propagating.
                if (!CheckServiceExists(serviceName))
                {
                    return false;
                }
                ServiceController serviceController = new(serviceName);
                return serviceController.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            {   return false;
            }
        }
        public static void Restart(string serviceName)
        {
            ServiceController serviceController = new(serviceName);
            // Order matters: Start acts only on a Stopped service, and Stop returns only once the
            // service has stopped or its wait has thrown.
            Stop(serviceName);
            Start(serviceName);

        }
        public static void Stop(string serviceName)
        {
            if (!CheckServiceExists(serviceName))
            {
                return;
            }
            ServiceController serviceController = new(serviceName);
            // A service that cannot stop or is not Running is silently left as is.
            if (serviceController.CanStop &&
                serviceController.Status==ServiceControllerStatus.Running)
            {   
                serviceController.Stop();
                // Blocks up to five minutes and throws on timeout, so Close is then skipped.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(5));
                serviceController.Close();
                return;
            }
        }
        public static void Start(string serviceName)
        {
            if (!CheckServiceExists(serviceName))
            {
                return;
            }
            ServiceController serviceController = new(serviceName);
            // Services that are Paused or in a pending state are not started.
            if (serviceController.Status== ServiceControllerStatus.Stopped)
            {
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(5));
                serviceController.Close() ;
                return;
            }
        }
    }
}
