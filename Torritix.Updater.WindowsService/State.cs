/*
 * Persists the service's download queue, found updates, last app state and settings as user-scoped
 * application settings through one shared instance. Every typed property reads and writes through
 * the locked indexer, and Save takes the same lock, so a save never interleaves with another
 * thread's read or write.
 */
using System.Collections.Specialized;
using System.Configuration;
using Torritix.Updater.Core.Drivers.Models;
using Torritix.Updater.Core.WCF;
using Torritix.Updater.WindowsService.DownloadManagerImpl;

namespace Torritix.Updater.WindowsService
{
    /// The service's saved state, kept across restarts.
    public sealed class State : ApplicationSettingsBase
    {
        private static readonly object Sync = new object();
        private static readonly State DefaultInstance = (State)Synchronized(new State());

        public static State Default
        {
            get { return DefaultInstance; }
        }

        /// The service's threads read and save the state at once: one at a time.
        public override object this[string propertyName]
        {
            get { lock (Sync) return base[propertyName]; }
            // A write changes only the value held in memory; nothing reaches the config file until
            // Save runs.
            set { lock (Sync) base[propertyName] = value; }
        }

        /// <summary>
        /// Holding Sync here keeps a setter on another thread from changing a value while the
        /// user-scoped values are being written out.
        /// </summary>
        public override void Save()
        {
            lock (Sync)
                base.Save();
        }

        /// <summary>
        /// Because this setting is serialized as XML, its type must be XML-serializable, which
        /// means public with a parameterless constructor.
        /// </summary>
        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public DownloadListWrapper Downloads
        {
            get { return (DownloadListWrapper)this["Downloads"]; }
            set { this["Downloads"] = value; }
        }

        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public PnpDeviceList DriverUpdatesFound
        {
            get { return (PnpDeviceList)this["DriverUpdatesFound"]; }
            set { this["DriverUpdatesFound"] = value; }
        }

        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public AppStateData LastAppState
        {
            get { return (AppStateData)this["LastAppState"]; }
            set { this["LastAppState"] = value; }
        }

        /// Defaults to AppConstants.ConfigDefault.PollingIntervalMinutes.
        [UserScopedSetting, DefaultSettingValue("14400")]
        public int PollingIntervalMin
        {
            get { return (int)this["PollingIntervalMin"]; }
            set { this["PollingIntervalMin"] = value; }
        }

        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public StringCollection SuccessfulDUPInstalls
        {
            get { return (StringCollection)this["SuccessfulDUPInstalls"]; }
            set { this["SuccessfulDUPInstalls"] = value; }
        }
    }
}
