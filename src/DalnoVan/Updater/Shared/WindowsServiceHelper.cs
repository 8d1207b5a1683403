/*
 * Finds, stops, kills and starts Windows services by name. StopService asks a service to stop and
 * waits, reporting a timeout as false. TerminateService kills the service's process instead.
 */
using System;
using System.ServiceProcess;

namespace DalnoVan.Updater.Shared
{
    public static class WindowsServiceHelper
    {
        public static ServiceController GetService(string serviceName)
        {
            foreach (var service in ServiceController.GetServices())
            {
                if (string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return service;
                }
            }

            return null;
        }

        public static bool StopService(ServiceController service, string serviceName, TimeSpan timeout)
        {
            // A service that is already stopped is not asked again, and the wait then returns at
            // once.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
            }

            try
            {
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                return true;
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// The service runs as serviceName.exe, so its process carries the service's name.
        /// </summary>
        public static bool TerminateService(string serviceName, TimeSpan timeout)
        {
            // GetProcess returns null when no such process runs; using accepts null, and
            // TerminateProcess then returns false.
            using (var process = ProcessHelper.GetProcess(serviceName))
            {
                return ProcessHelper.TerminateProcess(process, timeout);
            }
        }

        public static void StartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                service.Start();
            }
        }
    }
}
