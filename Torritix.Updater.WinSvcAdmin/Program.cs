/*
 * Console entry point that runs two separately guarded steps. It first moves the stored OobeDate
 * setting back so the dormant period counts as elapsed, then logs the service's status, starts the
 * service and logs the status again. A failure in the first step is logged and does not stop the
 * second.
 */
namespace Torritix.Updater.WinSvcAdmin
{
    using System;
    using log4net;
    using Torritix.Updater.Core;
    using System.ServiceProcess;

    internal class Program
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        private static void Main(string[] args)
        {
            Log.Debug("WinSvcAdmin: Windows Service Admin started.");

            try
            {
                // Check if we can start service in 14 days.
                DateTime oobeDate = RegistryHelper.GetSetting(AppConstants.ConfigKey.OobeDate, DateTime.Now);
                TimeSpan oobeEligiblity = DateTime.Now.Subtract(oobeDate);

                // Example: with NumDormantDays at 14 and a stored date 3 days old, Days is 3, so
                // the date is rewritten to now minus 14 days; a missing setting defaults to now,
                // giving 0 and the same rewrite.
                if(oobeEligiblity.Days < AppConstants.ConfigDefault.NumDormantDays)
                {
                    var newOobeDate = DateTime.Now.Subtract(TimeSpan.FromDays(AppConstants.ConfigDefault.NumDormantDays));
                    Log.InfoFormat("WinSvcAdmin: Manually setting {0} to {1}.", AppConstants.ConfigKey.OobeDate, newOobeDate);
                    RegistryHelper.SaveSetting(AppConstants.ConfigKey.OobeDate, newOobeDate);
                }

            }
            catch(Exception ex)
            {
                Log.Error("WinSvcAdmin: Error checking or resetting RunCount value.", ex);
            }

            // Check service status.
            try
            {
                var serviceStatus = WinServiceUtils.GetServiceStatus(AppConstants.WinSvcName);

                Log.DebugFormat("WinSvcAdmin: Windows Service status is '{0}'.", serviceStatus);

                Log.Info("Attempting to start windows service.");
                // Start the service.
                WinServiceUtils.StartService(AppConstants.WinSvcName);

                // Check if started.
                serviceStatus = WinServiceUtils.GetServiceStatus(AppConstants.WinSvcName);
                Log.DebugFormat("WinSvcAdmin: Windows Service status is now '{0}'.", serviceStatus);
            }
            catch(Exception ex)
            {
                Log.Error("WinSvcAdmin: Error starting Windows Service", ex);
            }

        }
    }
}
