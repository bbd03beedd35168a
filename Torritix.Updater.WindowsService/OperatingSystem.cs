/*
 * Bundles four strings that only the constructor sets; inside this namespace, OperatingSystem
 * means this class, not System.OperatingSystem.
 */
using System;
using System.Management;

namespace Torritix.Updater.WindowsService
{
    /// <summary>
    /// Windows OS Info
    /// </summary>
    public class OperatingSystem
    {
        /// <summary>
        /// Arguments are stored unchecked, so null or empty values are kept as given.
        /// </summary>
        public OperatingSystem(string osCode, string architecture, string majorVersion, string minorVersion)
        {
            OSCode = osCode;
            Architecture = architecture;
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
        }

        public string OSCode { get; private set; }
        public string Architecture { get; private set; }
        public string MajorVersion { get; private set; }
        public string MinorVersion { get; private set; }
    }
}
