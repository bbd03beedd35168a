/*
 * Each UI client connection gets its own instance of this class as a per-session WCF service
 * object. The constructor adds the instance to a static list shared by all sessions. Each inbound
 * operation is passed to a static handler delegate that the host assigns. The static outbound
 * methods walk that list under one lock and call back only sessions whose stored id equals the
 * given id; ServiceShuttingDown is the exception and calls every session. Dispose drops the
 * callback channel and removes the session from the list, and it runs when the Initialize handler
 * rejects the client or when a callback throws.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using log4net;

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
	/// Create a WCF session with the UI
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	sealed class UiTorritixUpdateAppsWcfSession : ITorritixUpdateAppsWcfSession, IDisposable
	{
		private static readonly ILog Log = Torritix.Updater.Core.Logging.GetWinServiceLogger();

		/// <summary>
		/// Taken from the current OperationContext in the constructor and set to null by Dispose;
		/// every outbound method skips sessions where it is null.
		/// </summary>
		private ITorritixUpdateAppsWcfSessionCallbacks _callbackChanel;
		/// <summary>
		/// Set by Initialize and compared by the outbound methods with their uniqueID argument to
		/// pick recipients; it stays null until Initialize runs.
		/// </summary>
		private string uniqueId;

		// Payload Delegates
		public delegate bool InitializeDelegate(string uniqueID, string key);
		public delegate void CheckForAllUpdatesDelegate(string uniqueID, string productId);
		public delegate void CheckForNewUpdatesDelegate(string uniqueID, string productId, string region, string applicationId, string appVersion, string osVersion);
		public delegate void DownloadUpdatesAsyncDelegate(string uniqueID, ApplicationManifestContract applicationsToDownload);
		public delegate void InstallUpdatesAsyncDelegate(string uniqueID, ApplicationManifestContract applicationsToInstall);
		public delegate void SetAutoAppUpdateDelegate(string uniqueID, bool turnOnAutoAppUpdate);
		public delegate void GetAllDownloadJobsDelegate(string uniqueID);
		public delegate void CancelDownloadJobsDelegate(string uniqueID, List<ApplicationDownloadJobContract> jobsToCancel);
		public delegate void PauseDownloadJobsDelegate(string uniqueID, List<ApplicationDownloadJobContract> jobsToPause);
		public delegate void ResumeDownloadJobsDelegate(string uniqueID, List<ApplicationDownloadJobContract> jobsToResume);
		public delegate void AcknowledgeCompletedJobsDelegate(string uniqueID);

		/// <summary>
		/// Static, so one handler serves every session; a false result disposes the calling
		/// session, and when it is null Initialize only records the id.
		/// </summary>
		public static InitializeDelegate OnInitialize;

		/// <summary>
		/// When any of these static handlers is null, the matching inbound operation does nothing.
		/// </summary>
		public static CheckForAllUpdatesDelegate OnCheckForAllUpdates;
		public static CheckForNewUpdatesDelegate OnCheckForNewUpdates;

		public static DownloadUpdatesAsyncDelegate OnDownloadUpdatesAsync;
		public static InstallUpdatesAsyncDelegate OnInstallUpdatesAsync;

		public static SetAutoAppUpdateDelegate OnSetAutoAppUpdate;

		public static GetAllDownloadJobsDelegate OnGetAllDownloadJobs;
		public static CancelDownloadJobsDelegate OnCancelDownloadJobs;
		public static PauseDownloadJobsDelegate OnPauseDownloadJobs;
		public static ResumeDownloadJobsDelegate OnResumeDownloadJobs;

		public static AcknowledgeCompletedJobsDelegate OnAcknowledgeCompletedJobs;


		/// Keep a list of all connected clients.
		private static readonly object ClientsSync = new object();
		/// <summary>
		/// Guarded by ClientsSync in every access; entries are added in the constructor and removed
		/// only by Dispose.
		/// </summary>
		private static readonly List<UiTorritixUpdateAppsWcfSession> Clients = new List<UiTorritixUpdateAppsWcfSession>();

		/// <summary>
		/// Reads OperationContext.Current, so it must run inside a WCF operation; with PerSession
		/// it runs once per client session.
		/// </summary>
		public UiTorritixUpdateAppsWcfSession()
		{
			Log.DebugFormat("UI App {0} connected", GetHashCode());
			lock (ClientsSync)
			{
				Clients.Add(this);
			}

			// Get a callback channel to the client
			_callbackChanel = OperationContext.Current.GetCallbackChannel<ITorritixUpdateAppsWcfSessionCallbacks>();
			// These handlers only log the count; a faulted or closed session stays in Clients
			// until something calls Dispose.
			OperationContext.Current.InstanceContext.Faulted += InstanceContextOnFaulted;
			OperationContext.Current.Channel.Faulted += ChannelOnFaulted;
			OperationContext.Current.Channel.Closed += Channel_Closed;

		}

		/// <summary>
		/// Static, so the same method is attached for every session; the count is read under the
		/// lock and logged outside it.
		/// </summary>
		static private void Channel_Closed(object sender, EventArgs e)
		{
			int count;
			lock (ClientsSync)
			{
				count = Clients.Count;
			}
			Log.InfoFormat("Communication channel closed.  {0} clients now connected.", count);
		}

		void InstanceContextOnFaulted(object sender, EventArgs eventArgs)
		{
			int count;
			lock (ClientsSync)
			{
				count = Clients.Count;
			}
			Log.ErrorFormat("Channel Instance Faulted; {0} clients connected.  (not disposing.)", count);
		}
		void ChannelOnFaulted(object sender, EventArgs eventArgs)
		{
			int count;
			lock (ClientsSync)
			{
				count = Clients.Count;
			}
			Log.ErrorFormat("Channel faulted; {0} clients connected. (not disposing.)", count);
		}


		#region Torritix Dup Client Methods
		/// <summary>
		/// The id is stored before the handler runs, so an InitializeComplete the handler sends
		/// synchronously with the same id already matches this session.
		/// </summary>
		public void Initialize(string uniqueID, string key)
		{
			uniqueId = uniqueID;
			if (OnInitialize != null)
				if (!OnInitialize(uniqueID, key))
				{
					// Removes the session from Clients and clears its channel; the WCF session
					// itself is not closed here.
					Dispose();
				}
		}

		/// <summary>
		/// This and the methods below pass on the caller-supplied uniqueID, not the stored uniqueId
		/// field.
		/// </summary>
		public void CheckForAllUpdates(string uniqueID, string productId)
		{
			if (OnCheckForAllUpdates != null)
				OnCheckForAllUpdates(uniqueID, productId);
		}
		public void CheckForNewUpdates(string uniqueID, string productId, string region, string applicationId, string appVersion, string osVersion)
		{
			if (OnCheckForNewUpdates != null)
				OnCheckForNewUpdates(uniqueID, productId, region, applicationId, appVersion, osVersion);
		}
		public void DownloadUpdatesAsync(string uniqueID, ApplicationManifestContract applicationsToDownload)
		{
			if (OnDownloadUpdatesAsync != null)
				OnDownloadUpdatesAsync(uniqueID, applicationsToDownload);
		}
		public void InstallUpdatesAsync(string uniqueID, ApplicationManifestContract applicationsToInstall)
		{
			if (OnInstallUpdatesAsync != null)
				OnInstallUpdatesAsync(uniqueID, applicationsToInstall);
		}
		public void SetAutoAppUpdate(string uniqueID, bool turnOnAutoAppUpdate)
		{
			if (OnSetAutoAppUpdate != null)
				OnSetAutoAppUpdate(uniqueID, turnOnAutoAppUpdate);
		}
		public void GetAllDownloadJobs(string uniqueID)
		{
			if (OnGetAllDownloadJobs != null)
				OnGetAllDownloadJobs(uniqueID);
		}
		public void CancelDownloadJobs(string uniqueID, List<ApplicationDownloadJobContract> jobsToCancel)
		{
			if (OnCancelDownloadJobs != null)
				OnCancelDownloadJobs(uniqueID, jobsToCancel);
		}
		public void PauseDownloadJobs(string uniqueID, List<ApplicationDownloadJobContract> jobsToPause)
		{
			if (OnPauseDownloadJobs != null)
				OnPauseDownloadJobs(uniqueID, jobsToPause);
		}
		public void ResumeDownloadJobs(string uniqueID, List<ApplicationDownloadJobContract> jobsToResume)
		{
			if (OnResumeDownloadJobs != null)
				OnResumeDownloadJobs(uniqueID, jobsToResume);
		}
		public void AcknowledgeCompletedJobs(string uniqueID)
		{
			if (OnAcknowledgeCompletedJobs != null)
				OnAcknowledgeCompletedJobs(uniqueID);
		}
		#endregion


		#region Outbound Callbacks
		/// Send a message to each client.  Take care to note communication exceptions and remove those clients.
		public static void ServiceShuttingDown()
		{
			// The lock is reentrant, so the Dispose call in the catch can take ClientsSync again
			// on the same thread without deadlocking.
			lock (ClientsSync)
			{
				// Iterates a copy because Dispose removes from Clients; removing from the live
				// list during foreach would throw InvalidOperationException on the next step.
				foreach (UiTorritixUpdateAppsWcfSession client in Clients.ToArray())
				{
					if (client._callbackChanel == null)
						continue;

					try
					{
						// Sent to every session with a channel, whatever its uniqueId.
						client._callbackChanel.ServiceShuttingDown();
					}
					catch (Exception e)
					{
						Log.Error("Error in client callback (ServiceShuttingDown); disposing of client reference.", e);
						client.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Delivers the full manifest only to sessions whose stored uniqueId equals uniqueID.
		/// </summary>
		public static void AllAppUpdates(string uniqueID, ApplicationManifestContract AppUpdates)
		{
			Log.Debug("starting AllAppUpdates");
			lock (ClientsSync)
			{
				// Iterates the live list, which is why the catch must break after Dispose changes
				// it.
				foreach (UiTorritixUpdateAppsWcfSession client in Clients)
				{
					if (client._callbackChanel == null)
						continue;
					// String comparison by value; a null argument matches only sessions that have
					// not yet called Initialize.
					if (uniqueID != client.uniqueId)
						continue;

					try
					{
						Log.Debug("calling AllAppUpdates");

						client._callbackChanel.AllAppUpdates(AppUpdates);
					}
					catch (Exception e)
					{
						Log.Error("Error in client callback (AllAppUpdates); disposing of client reference.", e);
						client.Dispose();
						// Leaving the loop ends this broadcast, so sessions later in the list do
						// not receive this callback.
						break;
					}
				}
			}
		}
		/// <summary>
		/// Same filter and failure handling as AllAppUpdates, sending the NewAppUpdates callback.
		/// </summary>
		public static void NewAppUpdates(string uniqueID, ApplicationManifestContract AppUpdates)
		{
			Log.Debug("starting NewAppUpdates");
			lock (ClientsSync)
			{
				foreach (UiTorritixUpdateAppsWcfSession client in Clients)
				{
					if (client._callbackChanel == null)
						continue;
					if (uniqueID != client.uniqueId)
						continue;

					try
					{
						Log.Debug("calling AllAppUpdates");

						client._callbackChanel.NewAppUpdates(AppUpdates);
					}
					catch (Exception e)
					{
						Log.Error("Error in client callback (NewAppUpdates); disposing of client reference.", e);
						client.Dispose();
						break;
					}
				}
			}
		}
		/// <summary>
		/// Sends the download job list to matching sessions; the first callback failure disposes
		/// that session and stops the loop.
		/// </summary>
		public static void DownloadUpdatesStatus(string uniqueID, List<ApplicationDownloadJobContract> AppUpdates)
		{
			Log.Debug("starting DownloadUpdatesDone");
			lock (ClientsSync)
			{
				foreach (UiTorritixUpdateAppsWcfSession client in Clients)
				{
					if (client._callbackChanel == null)
						continue;
					if (uniqueID != client.uniqueId)
						continue;

					try
					{
						Log.Debug("calling DownloadUpdatesDone");

						client._callbackChanel.DownloadUpdatesStatus(AppUpdates);
					}
					catch (Exception e)
					{
						Log.Error("Error in client callback (DownloadUpdatesDone); disposing of client reference.", e);
						client.Dispose();
						break;
					}
				}
			}
		}
		/// <summary>
		/// Same pattern, reporting installation results to sessions with the matching id.
		/// </summary>
		public static void InstallUpdatesDone(string uniqueID, ApplicationManifestContract AppUpdates)
		{
			Log.Debug("starting InstallUpdatesDone");
			lock (ClientsSync)
			{
				foreach (UiTorritixUpdateAppsWcfSession client in Clients)
				{
					if (client._callbackChanel == null)
						continue;
					if (uniqueID != client.uniqueId)
						continue;

					try
					{
						Log.Debug("calling InstallUpdatesDone");

						client._callbackChanel.InstallUpdatesDone(AppUpdates);
					}
					catch (Exception e)
					{
						Log.Error("Error in client callback (InstallUpdatesDone); disposing of client reference.", e);
						client.Dispose();
						break;
					}
				}
			}
		}

		/// <summary>
		/// Answers a session's Initialize with the result; a session rejected by OnInitialize has
		/// already been removed and gets no callback.
		/// </summary>
		public static void InitializeComplete(string uniqueID, bool successful)
		{
			Log.InfoFormat("Setting InitializeComplete to '{0}'.", successful);
			lock (ClientsSync)
			{
				foreach (UiTorritixUpdateAppsWcfSession client in Clients)
				{
					if (client._callbackChanel == null)
						continue;
					if (uniqueID != client.uniqueId)
						continue;

					try
					{
						client._callbackChanel.InitializeComplete(successful);
					}
					catch (Exception e)
					{
						Log.Error("Error in client callback (InitializeComplete); disposing of client reference.", e);
						client.Dispose();
						break;
					}
				}
			}
		}

		#endregion


		/// <summary>
		/// Calling it twice does nothing more, since List.Remove returns false for an absent item
		/// and the channel is already null.
		/// </summary>
		public void Dispose()
		{
			_callbackChanel = null;
			lock (ClientsSync)
			{
				Clients.Remove(this);
			}
		}
	}
}
