/*
 * Thin helpers over ServiceController that read a Windows service's status by name or start it,
 * each call opening and disposing its own controller.
 */
using System;
using System.ServiceProcess;

namespace Torritix.Updater.Core
{
    public static class WinServiceUtils
    {
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                return service.Status;
            }
        }

        public static void StartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                service.Start();
                // Waits at most 30 seconds for Running; if that time passes first, WaitForStatus
                // throws System.ServiceProcess.TimeoutException to the caller.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }
}
