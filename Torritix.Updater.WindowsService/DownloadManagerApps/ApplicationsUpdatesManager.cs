/*
 * Works out which catalog applications need installing or updating, either for this machine or for
 * a caller's request. GetAllAppUpdates reads the machine's product name through WMI and folds it
 * into a line-of-business key. It then loads the merged catalog from ApplicationsUpdatesRepository
 * and keeps entries whose installed copy, found in the registry, is older than the catalog
 * version. The CheckFor methods take the product name from the caller instead, load the same
 * catalog and narrow it by application ID, region, OS and a version rule. Every product name
 * passes through ValidateFixProductName and is lowercased before the repository sees it.
 */
using Torritix.Updater.Core;
using System;
using System.Management;
using System.Linq;
using log4net;



namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    public class ApplicationsUpdatesManager
    {


        internal static readonly ILog Log = Logging.GetWinServiceLogger();

        public ApplicationsUpdatesManager()
        {

        }


        /// <summary>
        /// Returns an empty manifest, not null, when no catalog loads. Applications that are not
        /// installed are left out, because checkAppNeedsUpdate returns false when no uninstall
        /// entry has the same display name.
        /// </summary>
        public ApplicationManifestContract GetAllAppUpdates()
        {
            ApplicationManifestContract managedApplications = new ApplicationManifestContract();
            // A failed WMI lookup gives an empty key here, so the repository is then asked for an
            // empty line of business.
            string lineOfBusiness = ValidateFixProductName(GetTorritixLob()).ToLower();
            ApplicationManifestContract productCatalog = ApplicationsUpdatesRepository.GetProductUpdates(lineOfBusiness);
            if (productCatalog == null) return managedApplications;
            foreach (var item in productCatalog.Applications)
            {
                // An installed entry whose DisplayVersion lacks a dot makes AppsVersion throw
                // inside this call, and nothing here catches it.
                if (ApplicationsUpdatesRepository.checkAppNeedsUpdate( item.ApplicationName, item.ApplicationVersion))
                    managedApplications.Applications.Add(item);
            }


            return managedApplications;
        }
    
        /// <summary>
        /// Check for updates to this categorized collection of applications
        /// </summary>
        /// <param name="productName"></param>
        /// <returns></returns>
        public ApplicationManifestContract CheckForAllUpdates(string productName)
        {

            // Normalizing first makes "Inspiron 15" and "INSPIRON" load the same catalog. A null
            // from the repository, returned when loading fails, is passed on unchanged.
            productName = ValidateFixProductName(productName).ToLower();
            return ApplicationsUpdatesRepository.GetProductUpdates(productName);
        }



        /// <summary>
        /// Throws ArgumentNullException if any argument is null or empty. Keeps entries whose
        /// ApplicationId matches ignoring case and whose Region and OS attributes contain the given
        /// values as substrings ignoring case, so region "ca" matches "US,CA". The version must
        /// also equal appVersionString. The result may be null or hold an empty list.
        /// </summary>
        public ApplicationManifestContract CheckForUpdates(string productName, string region, string appId, string appVersionString, string osVersion)
        {
            if (string.IsNullOrEmpty(productName))
                throw new ArgumentNullException("CheckForUpdates - Expected product name");

            if (string.IsNullOrEmpty(appId))
                throw new ArgumentNullException("CheckForUpdates - Expected application ID");

            if (string.IsNullOrEmpty(region))
                throw new ArgumentNullException("CheckForUpdates - Expected region");

            if (string.IsNullOrEmpty(osVersion))
                throw new ArgumentNullException("CheckForUpdates - Expected osVersion");

            if (string.IsNullOrEmpty(appVersionString))
                throw new ArgumentNullException("CheckForUpdates - Expected appVersionString");

            ApplicationManifestContract manifestContract = CheckForAllUpdates(productName);

            if (manifestContract == null) Log.WarnFormat("No manifest returned for Product({0}) for Region({1}) for AppId({2}) for Version({3}) for OS({4})", productName, region, appId, appVersionString, osVersion);

            if (manifestContract != null)
            {
                // The tests short-circuit, so a dot-less appVersionString such as "5" only throws
                // from AppsVersion once an entry has passed the ID, region and OS tests.
                manifestContract.Applications = manifestContract.Applications.Where(pu =>

                    String.Equals(appId, pu.ApplicationId, System.StringComparison.InvariantCultureIgnoreCase) &&
                    pu.Region.ToUpper().Contains(region.ToUpper()) &&
                    pu.OsVersions.ToUpper().Contains(osVersion.ToUpper()) &&
                    new AppsVersion(appVersionString).IsEqual(pu.ApplicationVersion)
                ).ToList();

                Log.DebugFormat("Found {0} application updates for Product({1}) for Region({2}) for AppId({3}) for Version({4}) for OS({5})",
                    manifestContract.Applications.Count.ToString(), productName, region, appId, appVersionString, osVersion);
            }


            return manifestContract;
        }

        /// <summary>
        /// Works like CheckForUpdates but keeps only entries newer than currentVersionString, and
        /// returns null rather than an empty manifest when none remain. Arguments are not checked:
        /// a null region or osVersion throws NullReferenceException once an entry with a matching
        /// ID is reached.
        /// </summary>
        public ApplicationManifestContract CheckForNewUpdates(string productName, string region, string appId, string currentVersionString, string osVersion)
        {

            ApplicationManifestContract manifestContract = CheckForAllUpdates(productName);

            if (manifestContract == null) Log.WarnFormat("No manifest returned for Product({0}) for Region({1}) for AppId({2}) for Version({3}) for OS({4})", productName, region, appId, currentVersionString, osVersion);

            if (manifestContract != null)
            {
                manifestContract.Applications = manifestContract.Applications.Where(pu =>

                    String.Equals(appId, pu.ApplicationId, System.StringComparison.InvariantCultureIgnoreCase) &&
                    pu.Region.ToUpper().Contains(region.ToUpper()) &&
                    pu.OsVersions.ToUpper().Contains(osVersion.ToUpper()) &&
                    new AppsVersion(currentVersionString).IsLessThan(pu.ApplicationVersion)
                ).ToList();

                Log.DebugFormat("Found {0} new application updates for Product({1}) for Region({2}) for AppId({3}) for Version({4}) for OS({5})",
                    manifestContract.Applications.Count.ToString(), productName, region, appId, currentVersionString, osVersion);
            }

            if (manifestContract != null && manifestContract.Applications.Count > 0)
            {
                return manifestContract;
            }
            return null;

        }

        /// <summary>
        /// True exactly when CheckForNewUpdates returns a manifest, since it only returns one that
        /// holds at least one entry.
        /// </summary>
        public bool AnyNewUpdates(string productName, string region, string appId, string currentVersionString, string osVersion)
        {


            ApplicationManifestContract manifestContract = CheckForNewUpdates( productName,  region,  appId,  currentVersionString,  osVersion);
            Log.DebugFormat("Found {0} new application updates for Product({1}) for Region({2}) for AppId({3}) for Version({4}) for OS({5})",
                manifestContract == null ? "0" : manifestContract.Applications.Count.ToString(), productName, region, appId, currentVersionString, osVersion);
            return (manifestContract != null && manifestContract.Applications.Count > 0);
        }

        /// <summary>
        /// Any name containing XPS, VENUE or INSPIRON, tested in that order ignoring case, becomes
        /// that fixed key. Other names are just uppercased, and null becomes empty. For example,
        /// "Venue 11" gives "VENUEPRO" and "Model 7010" gives "MODEL 7010".
        /// </summary>
        private string ValidateFixProductName(string productName)
        {
            Log.DebugFormat("productName: {0}", productName);

            string newProductName = (productName ?? string.Empty).ToUpper();
            if (newProductName.Contains("XPS")) newProductName = "XPS";
            else if (newProductName.Contains("VENUE")) newProductName = "VENUEPRO";
            else if (newProductName.Contains("INSPIRON")) newProductName = "INSPIRON";

            return String.IsNullOrEmpty(newProductName) ? string.Empty : newProductName;
        }

        /// <summary>
        /// Using System.Management to get the computer system product name if present.
        /// </summary>
        /// <returns></returns>
        private string GetTorritixLob()
        {
            // Stays empty if WMI fails, finds no instance, or the first instance has no Name,
            // because ToString on a null Name throws into the catch.
            string ProductName = String.Empty;

            try
            {
                using (ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct"))
                using (ManagementObjectCollection moc = mc.GetInstances())
                foreach (ManagementObject mo in moc)
                {
                    ProductName = mo["Name"].ToString();
                    mo.Dispose();
                    break;
                }
            }
            catch (Exception e)
            {
                Log.Debug(e.Message);
                Log.Debug(e.StackTrace);
            }
            return ProductName;
        }

    }
}
