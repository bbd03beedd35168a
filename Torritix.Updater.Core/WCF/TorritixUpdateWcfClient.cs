using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using log4net;

namespace Torritix.Updater.Core.WCF
{
    /// The tray app's duplex connection to the service; the service's callbacks raise the static events.
    public class TorritixUpdateWcfClient
    {
        private static readonly ILog Log = Logging.GetClientLogger();

        private static ITorritixUpdateWcfSession _channel;

        public static event Action OnServiceShuttingDown;
        public static event Func<string, bool> OnPingTrayApp;
        public static event Action<AppStateData> OnSetAppStateData;
        public static event Action<string> OnInitializeComplete;
        public static event Action OnAboutToUpgrade;

        public static AppStateData AppStateData = new AppStateData();
        public static AppStateData PrevAppStateData = new AppStateData();

        public TorritixUpdateWcfClient()
        {
            try
            {
                var reliable = new ReliableSessionBindingElement { Ordered = true, InactivityTimeout = TimeSpan.MaxValue };
                var binding = new CustomBinding(reliable, new NamedPipeTransportBindingElement()) { ReceiveTimeout = TimeSpan.MaxValue };
                var address = new EndpointAddress(string.Format("{0}{1}/{2}", AppConstants.WinSvcPipeBaseUri, AppConstants.WinSvcPipeName, AppConstants.WinSvcEndpointName));
                var factory = new DuplexChannelFactory<ITorritixUpdateWcfSession>(new InstanceContext(new Callbacks()), binding, address);
                _channel = factory.CreateChannel();
                ((ICommunicationObject)_channel).Open();
            }
            catch (Exception ex)
            {
                Log.Error("Error opening the connection to the service.", ex);
            }
        }

        public static CommunicationState CommChannelState
        {
            get { return _channel == null ? CommunicationState.Closed : ((ICommunicationObject)_channel).State; }
        }

        public void Initialize()
        {
            _channel.Initialize(Process.GetCurrentProcess().Id, AppConstants.WcfAuthKey);
        }

        public static bool ConnectionIsOpen()
        {
            return CommChannelState == CommunicationState.Opened;
        }

        public static void CloseConnection()
        {
            ((ICommunicationObject)_channel).Close();
        }

        public static void RequestState() { _channel.RequestState(); }

        public static void PollForUpdates() { _channel.PollForUpdates(); }

        public static void Download(List<Update> updates) { _channel.Download(updates); }

        public static void Install(List<Update> updates) { _channel.Install(updates); }

        public static void CancelDownloads() { _channel.CancelDownloads(); }

        public static void SetAppSetting(string settingName, int settingValue) { _channel.SetAppSetting(settingName, settingValue); }

        public static void RebootMachine() { _channel.RebootMachine(); }

        private class Callbacks : ITorritixUpdateWcfSessionCallbacks
        {
            public void SetAppStateData(AppStateData appStateData)
            {
                PrevAppStateData = AppStateData;
                AppStateData = appStateData;
                if (OnSetAppStateData != null)
                    OnSetAppStateData(appStateData);
            }

            public void ServiceShuttingDown()
            {
                if (OnServiceShuttingDown != null)
                    OnServiceShuttingDown();
            }

            public bool PingTrayApp(string pingStr)
            {
                return OnPingTrayApp != null && OnPingTrayApp(pingStr);
            }

            public void InitializeComplete(string supported)
            {
                if (OnInitializeComplete != null)
                    OnInitializeComplete(supported);
            }

            public void AboutToUpgrade()
            {
                if (OnAboutToUpgrade != null)
                    OnAboutToUpgrade();
            }
        }
    }
}
