/*
 * Data contract carrying the four values parsed from the remote update configuration: offered
 * version, installer URL, installer hash and polling interval.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.Updater.Core
{
    [DataContract]
    public class AppConfig
    {
        [DataMember]
        public Version AvailableVersion { get; set; }

        [DataMember]
        public string AppUrl { get; set; }

        [DataMember]
        public string AppHash { get; set; }

        [DataMember]
        public int PollingIntervalMin { get; set; }
    }
}
