namespace Torritix.Updater.WindowsService
{
    using System;
    using System.ServiceProcess;
    using System.Threading;
    using Core;
    using log4net;

    /// The Windows service: starts the Controller and stops it.
    public class UpdateService : ServiceBase
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public UpdateService()
        {
            ServiceName = AppConstants.WinSvcName;
        }

        public static void Main()
        {
            Run(new UpdateService());
        }

        /// Called by the Controller on each idle cycle.
        public static void Heartbeat()
        {
            RegistryHelper.SaveSetting(AppConstants.ConfigKey.LastPingDate, DateTime.Now);
        }

        /// Controller.Initialize waits for the app config, so it runs off the service-control thread.
        protected override void OnStart(string[] args)
        {
            Log.Info("Service starting.");
            new Thread(() =>
            {
                if (!Controller.Instance.Initialize())
                {
                    Log.Fatal("Controller did not initialize; stopping the service.");
                    Stop();
                }
            }).Start();
        }

        protected override void OnStop()
        {
            Controller.Instance.ShutDownService();
        }
    }
}
