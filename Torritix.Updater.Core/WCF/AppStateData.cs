using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Torritix.Updater.Core.WCF
{
    /// The service's state as the tray app sees it; every change raises PropertyChanged.
    [DataContract]
    public class AppStateData : INotifyPropertyChanged
    {
        private AppState _appState;
        private List<Update> _updates = new List<Update>();
        private DateTime _lastPollingTime;
        private int _downloadsCompleted;
        private int _installationsCompleted;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public AppState AppState { get { return _appState; } set { Set(ref _appState, value); } }

        [DataMember]
        public List<Update> Updates { get { return _updates; } set { Set(ref _updates, value); } }

        [DataMember]
        public DateTime LastPollingTime { get { return _lastPollingTime; } set { Set(ref _lastPollingTime, value); } }

        [DataMember]
        public int DownloadsCompleted { get { return _downloadsCompleted; } set { Set(ref _downloadsCompleted, value); } }

        [DataMember]
        public int InstallationsCompleted { get { return _installationsCompleted; } set { Set(ref _installationsCompleted, value); } }

        /// A new scan: no updates, counters at 0.
        public void Reset()
        {
            Updates = new List<Update>();
            DownloadsCompleted = 0;
            InstallationsCompleted = 0;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1} updates)", AppState, Updates == null ? 0 : Updates.Count);
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
