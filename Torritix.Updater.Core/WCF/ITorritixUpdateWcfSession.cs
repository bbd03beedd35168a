using System.Collections.Generic;
using System.ServiceModel;

namespace Torritix.Updater.Core.WCF
{
    /// The tray app's requests to the service.
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ITorritixUpdateWcfSessionCallbacks))]
    public interface ITorritixUpdateWcfSession
    {
        [OperationContract(IsOneWay = true)]
        void Initialize(int processId, string key);

        [OperationContract(IsOneWay = true, Name = "SetStringAppSetting")]
        void SetAppSetting(string settingName, string settingValue);

        [OperationContract(IsOneWay = true, Name = "SetIntAppSetting")]
        void SetAppSetting(string settingName, int settingValue);

        [OperationContract(IsOneWay = true)]
        void PollForUpdates();

        [OperationContract(IsOneWay = true)]
        void CancelDownloads();

        [OperationContract(IsOneWay = true)]
        void RequestState();

        [OperationContract(IsOneWay = true)]
        void RebootMachine();

        [OperationContract(IsOneWay = true)]
        void Install(List<Update> updates);

        [OperationContract(IsOneWay = true)]
        void Download(List<Update> updates);

        [OperationContract]
        string PingService(string pingStr);

        [OperationContract(IsOneWay = true)]
        void SetCriticalityFilter(CriticalityFilter criticalityLevel);

        [OperationContract(IsOneWay = true)]
        void PauseAllOperations();

        [OperationContract(IsOneWay = true)]
        void ResumeAllOperations();
    }

    /// The service's calls to the tray app.
    public interface ITorritixUpdateWcfSessionCallbacks
    {
        [OperationContract(IsOneWay = true)]
        void SetAppStateData(AppStateData appStateData);

        [OperationContract(IsOneWay = true)]
        void ServiceShuttingDown();

        [OperationContract]
        bool PingTrayApp(string pingStr);

        [OperationContract(IsOneWay = true)]
        void InitializeComplete(string supported);

        [OperationContract(IsOneWay = true)]
        void AboutToUpgrade();
    }
}
