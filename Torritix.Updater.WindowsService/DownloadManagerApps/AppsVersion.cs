/*
 * Holds a version as four integers parsed from dotted text and compares it with other version
 * strings. The constructor fills Major, Minor, Revision and Build and rebuilds VersionString in a
 * fixed four-part form. The comparison methods then pass that normalized string and the raw other
 * string to Scanning.Version, so only this side is normalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Updater.Core;
using System.Management;
using log4net;

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    class AppsVersion
    {
        private static readonly ILog Log = Torritix.Updater.Core.Logging.GetWinServiceLogger();

        private int _major;
        private int _minor;
        private int _revision;
        private int _build;
        private string _versionString;

        // raw version string is split into 4 populated properties
        // comparision or equality is made off of the 4 properties
        public AppsVersion(string versionString)
        {
            // Throws ArgumentNullException for null, empty or dot-less text, so callers such as
            // the catalog filters must pass at least Major.Minor.
            ParseVersionString(versionString);
        }

        /// <summary>
        /// The setters change only the number. VersionString, which every comparison uses, keeps
        /// the value built at construction.
        /// </summary>
        public int Major
        {
            get { return _major; }
            set { _major = value; }
        }

        public int Minor
        {
            get { return _minor; }
            set { _minor = value; }
        }

        public int Revision
        {
            get { return _revision; }
            set { _revision = value; }
        }

        public int Build
        {
            get { return _build; }
            set { _build = value; }
        }

        public string VersionString
        {
            get
            {
                return _versionString;
            }
            protected set
            {
                _versionString = value;
            }
        }

        protected void ParseVersionString(string versionString)
        {
            //  assume default case that it is possible to come into this function without
            //  a version.
            SetToVersionZero();
            if (string.IsNullOrEmpty(versionString)) throw new ArgumentNullException("Version string was not in Major.Minor.Revision.Build format");
            
            int temporaryNumber = 0; 

            List<string> versionSplit = versionString.Split('.').ToList();
            versionSplit.ForEach(vt => vt.Trim());
            // Text with no dot, such as "5", is rejected. Two to four parts are read and any
            // beyond the fourth are ignored, so "1.2.3.4.5" becomes 1.2.3.4.
            if (versionSplit.Count < 2) throw new ArgumentNullException("Version string was not in Major.Minor.Revision.Build format");

            // A part that is not an integer becomes 0 instead of failing, so "2.x" parses as
            // 2.0.0.0.
            Major = int.TryParse(versionSplit[0], out temporaryNumber) ? temporaryNumber : 0;
            Minor = int.TryParse(versionSplit[1], out temporaryNumber) ? temporaryNumber : 0;
            if (versionSplit.Count > 2)
                Revision = int.TryParse(versionSplit[2], out temporaryNumber) ? temporaryNumber : 0;
            if (versionSplit.Count > 3)
                Build = int.TryParse(versionSplit[3], out temporaryNumber) ? temporaryNumber : 0;

            VersionString = Major + "." + Minor + "." + Revision + "." + Build;
            Log.DebugFormat(" {0} parsed into Major({1}) Minor({2}) Revision({3}) Build({4})", versionString, Major.ToString(), Minor.ToString(), Revision.ToString(), Build.ToString());
        }

        protected void SetToVersionZero()
        {
            VersionString = "0.0.0.0";
            Major = 0;
            Minor = 0;
            Revision = 0;
            Build = 0;
        }

        public bool IsEqual(string versionStringToCompareAgainst)
        {
            return this.CompareVersionStrings(this.VersionString, versionStringToCompareAgainst).Equals(0);
        }
        /// <summary>
        /// This version is greater than the value that is passed.
        /// </summary>
        /// <param name="versionStringToCompareAgainst"></param>
        /// <returns></returns>
        public bool IsGreaterThan(string versionStringToCompareAgainst)
        {
            // This tests for exactly 1, as IsLessThan tests for exactly -1, so both depend on
            // Scanning.Version.CompareTo returning those values; Compare returns the raw result.
            return this.CompareVersionStrings(this.VersionString, versionStringToCompareAgainst).Equals(1);
        }

        /// <summary>
        /// This version is Less Than the value that is passed.
        /// </summary>
        /// <param name="versionStringToCompareAgainst"></param>
        /// <returns></returns>
        public bool IsLessThan(string versionStringToCompareAgainst)
        {
            return this.CompareVersionStrings(this.VersionString, versionStringToCompareAgainst).Equals(-1);
        }

        public int Compare(string versionStringToCompareAgainst)
        {
            return this.CompareVersionStrings(this.VersionString, versionStringToCompareAgainst);
        }

        private int CompareVersionStrings(string versionString1, string versionString2)
        {
            // A null or empty argument compares as 0.0.0.0. The left side is VersionString, which
            // is never empty after construction.
            if (string.IsNullOrEmpty(versionString1)) versionString1 = "0.0.0.0";
            if (string.IsNullOrEmpty(versionString2)) versionString2 = "0.0.0.0";

            Scanning.Version thisPluginVersion = new Scanning.Version(versionString1);
            Scanning.Version foundPluginVersion = new Scanning.Version(versionString2);
            int result = thisPluginVersion.CompareTo(foundPluginVersion);
            Log.DebugFormat(" Version String {0} compared to {1} = compare value({2})", versionString1, versionString2, result.ToString());
            return result;
        }
    }
}
