/*
 * Serves the tray app over a duplex WCF channel, with WCF creating one instance per client
 * session. Each instance adds itself and its callback channel to a shared client list and forwards
 * every incoming call to a static handler, doing nothing while that handler is null. Outgoing
 * messages go through ToEveryClient, which walks a copy of the list under its lock. A session
 * leaves the list when its channel closes or when a callback to it throws; a fault is only logged.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using log4net;
using Torritix.Updater.Core.WCF;

namespace Torritix.Updater.WindowsService
{
	/// Create a WCF session with the tray app
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	sealed class UiTorritixUpdateWcfSession : ITorritixUpdateWcfSession, IDisposable
	{
		private static readonly ILog Log = Torritix.Updater.Core.Logging.GetWinServiceLogger();

		/// <summary>
		/// Set to null on disposal, and ToEveryClient skips any client whose channel is null.
		/// </summary>
		private ITorritixUpdateWcfSessionCallbacks _callbackChanel;

		/// <summary>
		/// These handlers are static, so one handler serves every session. A null handler turns the
		/// matching call into a no-op, and in that case PingService returns null.
		/// </summary>
		public static Action<int, string> OnInitialize;
		public static Action<string, string> OnSetStringAppSetting;
		public static Action<string, int> OnSetIntAppSetting;
		public static Action OnPollForUpdates;
		public static Action OnCancelDownloads;
		public static Action OnRequestState;
		public static Action OnRebootMachine;
		public static Action<List<Update>> OnInstall;
		public static Action<List<Update>> OnDownload;
		public static Func<string, string> OnPingService;
		public static Action<CriticalityFilter> OnSetCriticalityFilter;
		public static Action OnPauseAllOperations;
		public static Action OnResumeAllOperations;

		/// Keep a list of all connected clients.
		private static readonly object ClientsSync = new object();
		private static readonly List<UiTorritixUpdateWcfSession> Clients = new List<UiTorritixUpdateWcfSession>();

		public UiTorritixUpdateWcfSession()
		{
			Log.DebugFormat("UI App {0} connected", GetHashCode());
			lock (ClientsSync)
			{
				Clients.Add(this);
			}

			// OperationContext.Current is set only while WCF is running a call, so this
			// constructor depends on WCF creating the instance as the session's first message
			// arrives.
			_callbackChanel = OperationContext.Current.GetCallbackChannel<ITorritixUpdateWcfSessionCallbacks>();
			OperationContext.Current.InstanceContext.Faulted += (s, e) => LogFault("Channel Instance Faulted");
			OperationContext.Current.Channel.Faulted += (s, e) => LogFault("Channel faulted");
			// Only closing the channel disposes this session; the two Faulted handlers above only
			// log.
			OperationContext.Current.Channel.Closed += (s, e) => Dispose();
		}

		private static void LogFault(string what)
		{
			lock (ClientsSync)
			{
				Log.ErrorFormat("{0}; {1} clients connected. (not disposing.)", what, Clients.Count);
			}
		}

		public void Initialize(int processId, string key) { if (OnInitialize != null) OnInitialize(processId, key); }
		public void SetAppSetting(string settingName, string settingValue) { if (OnSetStringAppSetting != null) OnSetStringAppSetting(settingName, settingValue); }
		public void SetAppSetting(string settingName, int settingValue) { if (OnSetIntAppSetting != null) OnSetIntAppSetting(settingName, settingValue); }
		public void PollForUpdates() { if (OnPollForUpdates != null) OnPollForUpdates(); }
		public void CancelDownloads() { if (OnCancelDownloads != null) OnCancelDownloads(); }
		public void RequestState() { if (OnRequestState != null) OnRequestState(); }
		public void RebootMachine() { if (OnRebootMachine != null) OnRebootMachine(); }
		public void Install(List<Update> updates) { if (OnInstall != null) OnInstall(updates); }
		public void Download(List<Update> updates) { if (OnDownload != null) OnDownload(updates); }
		public string PingService(string pingStr) { return OnPingService != null ? OnPingService(pingStr) : null; }
		public void SetCriticalityFilter(CriticalityFilter criticalityLevel) { if (OnSetCriticalityFilter != null) OnSetCriticalityFilter(criticalityLevel); }
		public void PauseAllOperations() { if (OnPauseAllOperations != null) OnPauseAllOperations(); }
		public void ResumeAllOperations() { if (OnResumeAllOperations != null) OnResumeAllOperations(); }

		public static void SetAppStateData(AppStateData appStateData)
		{
			ToEveryClient("SetAppStateData", c => c.SetAppStateData(appStateData));
		}

		public static void ServiceShuttingDown()
		{
			ToEveryClient("ServiceShuttingDown", c => c.ServiceShuttingDown());
		}

		/// Send a message to each client; a client whose callback fails is disposed of.
		private static void ToEveryClient(string name, Action<ITorritixUpdateWcfSessionCallbacks> call)
		{
			lock (ClientsSync)
			{
				// ToArray lets a failing client be disposed, and so removed from Clients, during
				// the loop. The lock is reentrant for the same thread, so the lock taken inside
				// Dispose does not block here.
				foreach (UiTorritixUpdateWcfSession client in Clients.ToArray())
				{
					if (client._callbackChanel == null)
						continue;
					try
					{
						call(client._callbackChanel);
					}
					catch (Exception e)
					{
						Log.Error(string.Format("Error in client callback ({0}); disposing of client reference.", name), e);
						client.Dispose();
					}
				}
			}
		}

		public void Dispose()
		{
			_callbackChanel = null;
			lock (ClientsSync)
			{
				// Dispose can run twice, from a channel close and from a failed callback; the
				// second call finds nothing to remove because List.Remove returns false.
				Clients.Remove(this);
			}
		}
	}
}
