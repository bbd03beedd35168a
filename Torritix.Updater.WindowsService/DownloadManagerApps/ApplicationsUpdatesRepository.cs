/*
 * Builds the list of installable applications for a product and checks installed versions against
 * it. GetProductUpdates fetches the product's XML catalog and then the "Default" one, and turns
 * each into a manifest with AdaptIntoAppManifest. It appends the default entries to the product
 * ones, keeps entries that list the current OS, and reduces them to one entry per ApplicationId
 * with the highest version; any exception on that path yields null. checkAppNeedsUpdate looks an
 * application up by display name in the uninstall registry keys, and the private converters turn
 * attribute text into numbers, dates and flags.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Xml;
using Torritix.Updater.Core;
using log4net;



namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    public static class ApplicationsUpdatesRepository
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Reads the product and default catalogs over http, filters them by OS and keeps the newest version of each application.
        /// </summary>
        /// <param name="productLineOfBusiness"></param>
        /// <returns></returns>
        public static ApplicationManifestContract GetProductUpdates(string productLineOfBusiness)
        { 
            ApplicationManifestContract manifest = null;
            ApplicationManifestContract defaultManifest = null;
            try { 
            using (TorritixUpdateWebClient httpClient = new TorritixUpdateWebClient())
            {
                Stream rawDataStream = null;
                
                // Read the catalog for the product line of business, then the generic Default catalog,
                // and merge both.
                    string catalogURL = String.Format(ApplicationsConstants.File.CatalogUri, productLineOfBusiness);
                    Log.InfoFormat("Attempting to read product catalog: {0}", catalogURL);
                    // The catalog is downloaded by FileUtils.DownloadToTempFile, and the location
                    // it returns is opened through the client. A failure on the product catalog
                    // goes straight to the catch, so the Default catalog is not tried.
                    rawDataStream = httpClient.OpenRead(FileUtils.DownloadToTempFile(catalogURL));
                    
                    XmlDocument xml = new XmlDocument();
                    // A null resolver stops the parser from fetching external DTDs or entities
                    // named in the catalog.
                    xml.XmlResolver = null;
                    xml.Load(rawDataStream);
                    rawDataStream.Close();
                    manifest = AdaptIntoAppManifest(xml);

                 catalogURL = String.Format(ApplicationsConstants.File.CatalogUri, "Default");
                    Log.InfoFormat("Attempting to read product catalog: {0}", catalogURL);
                    rawDataStream = httpClient.OpenRead(FileUtils.DownloadToTempFile(catalogURL));
                   
                    xml = new XmlDocument();
                    xml.XmlResolver = null;
                    xml.Load(rawDataStream);
                    rawDataStream.Close();
                    defaultManifest = AdaptIntoAppManifest(xml);


                    // If the product catalog has no Product root, the Default entries still go
                    // through by starting from an empty manifest. If both catalogs lack one, null
                    // is returned.
                    if (manifest == null && defaultManifest != null ) manifest = new ApplicationManifestContract();
                    else if (manifest == null && defaultManifest == null) return null;

                //merge manifests
                    if (defaultManifest != null)
                    foreach (ApplicationContract item in  defaultManifest.Applications)
                        {
                            // Default entries follow the product entries, so in the de-duplication
                            // below, where a tie keeps the earlier entry, the product entry wins.
                            manifest.Applications.Add(item);
                        }

                    string os_version = MiscUtils.GetTorritixOsVersion();
                 
                    //filter os_version
                    var osFilterResult = new List<ApplicationContract>();
                    foreach (var apps in manifest.Applications)
                    {
                        // Each comma-separated part must equal the current OS string, ignoring
                        // case but without trimming. So an OS attribute "10,11" matches "11" while
                        // "10, 11" does not, and the break adds each entry only once.
                        var osList = apps.OsVersions.Split(',');
                        foreach(var os in osList)
                        {
                            if(os_version.ToLower() == os.ToLower())
                            {
                                osFilterResult.Add(apps);
                                break;
                            } 
                        }
                    } 
                    manifest.Applications = osFilterResult;


                    if (manifest.Applications.Count > 1)
                    {
                        var mergedManifest = new List<ApplicationContract>();
                        //merge manifest to remove duplicates 
                        var listA = new List<ApplicationContract>();
                        var listB = new List<ApplicationContract>();
                        var listD = new List<ApplicationContract>();
                        ApplicationContract tempContract = new ApplicationContract();
                        // listB is the same object as manifest.Applications, so the Clear below
                        // empties that list too; the assignment after the loop replaces it with
                        // mergedManifest.
                        listB = manifest.Applications;
                        // Each pass takes the first remaining entry, keeps the highest version
                        // among entries with the same ApplicationId (compared case-sensitively),
                        // and moves entries with other IDs to listD for the next pass. If 1.2
                        // compares greater than 1.0, then [A 1.0, B 2.0, A 1.2] yields A 1.2 with
                        // listD [B 2.0] on the first pass, then B 2.0. The result is [A 1.2, B
                        // 2.0], in order of first appearance.
                        while(listB.Count > 0)
                        {
                            tempContract = listB[0];
                            for(int i = 1; i < listB.Count; i++)
                            {
                                if(tempContract.ApplicationId == listB[i].ApplicationId)
                                {
                                    // A version with no dot makes this constructor throw, and the
                                    // outer catch then turns the whole result into null.
                                    AppsVersion version1 = new AppsVersion(tempContract.ApplicationVersion);

                                    if (version1.IsLessThan(listB[i].ApplicationVersion))
                                    {
                                        tempContract = listB[i];
                                    }
                                }
                                else { listD.Add(listB[i]); }
                            }
                            mergedManifest.Add(tempContract);
                            listB.Clear();
                            foreach(var tempAppcontract in listD)
                            {
                                listB.Add(tempAppcontract);
                            }
                            listD.Clear();


                          }
                        manifest.Applications = mergedManifest;
                    }



                }
            }
            catch (Exception e)
            {
                // Failures in downloading, parsing, filtering or merging all end here and make the
                // method return null.
                Log.ErrorFormat("Error with catalog of platform catalogs: {0}", e.Message);
                manifest = null;
            }
            return manifest;
        }
        #region Torritix Universal Client Applications Specific
        /// <summary>
        ///  Adapts a catalog xml document into an application manifest.
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        private static ApplicationManifestContract AdaptIntoAppManifest(XmlDocument xmlDoc)
        {
            ApplicationManifestContract manifest = null;

            // The root element must be named Product; otherwise the catalog counts as absent and
            // null is returned.
            XmlNode productNode = xmlDoc.SelectSingleNode("Product");
            if (productNode == null)
                return null;

            manifest = new ApplicationManifestContract();
            // ID, Name, Image and PublishDate are required. A missing attribute gives null, and
            // the resulting NullReferenceException is not caught here but in GetProductUpdates,
            // which then returns null.
            manifest.ApplicationProductId = productNode.Attributes["ID"].Value;
            manifest.ProductPlatformId = productNode.Attributes["Name"].Value;
            manifest.SessionId = Guid.NewGuid().ToString();
            manifest.ImageUrl = productNode.Attributes["Image"].Value;
            manifest.PublishDate = CDateNull(productNode.Attributes["PublishDate"].Value);


            Log.DebugFormat("Product ID({0}) Name({1}) Published({2})", manifest.ApplicationProductId, manifest.ProductPlatformId, manifest.PublishDate.ToString());

            XmlNodeList applicationCategoryNodes = productNode.SelectNodes("Applications/Application");
            if (applicationCategoryNodes == null)
                Log.Warn("No applications found");

            Log.DebugFormat(" {0} application node(s) found", applicationCategoryNodes.Count.ToString());

            foreach (XmlNode appNode in applicationCategoryNodes)
            {
                List<ApplicationContract> appList = new List<ApplicationContract>();
                XmlNodeList fileNodes = appNode.SelectNodes("File");

                // Each application is parsed in its own try, so one missing an attribute, on
                // itself or on any File node, is logged and skipped while the rest are kept. It is
                // added only after all its files parse, so no half-built entry reaches the
                // manifest.
                try
                {

                    ApplicationContract app = new ApplicationContract()
                    {
                        ApplicationCategory = appNode.Attributes["Category"].Value,
                        ApplicationDescription = appNode.Attributes["Description"].Value,
                        ApplicationId = appNode.Attributes["AppID"].Value,
                        ApplicationName = appNode.Attributes["Title"].Value,
                        ApplicationVersion = appNode.Attributes["Version"].Value,
                        Files = new List<ApplicationFileContract>(),
                        Importance = appNode.Attributes["Importance"].Value,
                        GlobalID = appNode.Attributes["ID"].Value,
                        IsNotificationRequired = CBoolYesNoTrueFalse(appNode.Attributes["IsNotificationRequired"].Value),
                        IsSilentInstall = CBoolYesNoTrueFalse(appNode.Attributes["SilentInstall"].Value),
                        MarketingMessage = appNode.Attributes["MarketingMessage"].Value,
                        OsVersions = appNode.Attributes["OS"].Value,
                        Region = appNode.Attributes["Region"].Value
                    };


                    Log.DebugFormat("App {0} has {1} file nodes, SilentInstall '{2}'", app.GlobalID, fileNodes.Count.ToString(), app.IsSilentInstall);

                    foreach (XmlNode fileNode in fileNodes)
                    {
                        // Each file's silent-install flag comes from the parent Application's
                        // SilentInstall attribute, not from the File node.
                        ApplicationFileContract fileContract = new ApplicationFileContract()
                        {
                            ParentApplicationGlobalID = app.GlobalID,
                            ChecksumMD5 = fileNode.Attributes["Checksum"].Value,
                            FileFormat = fileNode.Attributes["FileFormat"].Value,
                            FileId = fileNode.Attributes["ID"].Value,
                            FileSizeInKB = CLngNull(fileNode.Attributes["SizeInKB"].Value),
                            SourceFilenameRelative = fileNode.Attributes["FileName"].Value,
                            IsSilentInstall = CBoolYesNoTrueFalse(appNode.Attributes["SilentInstall"].Value)
                        };

                        Log.DebugFormat(" App({0}) FileId({1}) SourceFilenameRelative({2})", app.GlobalID, fileContract.FileId, fileContract.SourceFilenameRelative);


                        app.Files.Add(fileContract);
                    }
                    appList.Add(app);
                    manifest.Applications.AddRange(appList);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat(" Error({0}) Stack({1})", ex.Message, ex.StackTrace);
                }

            }
            return manifest;

        }

        /// <summary>
        /// Searches the key named by uninstall64RegKey, then the one named by uninstall32RegKey,
        /// for a subkey whose DisplayName (or else _DisplayName) equals ApplicationName ignoring
        /// case and whose DisplayVersion is lower than ApplicationVersion. Returns false when no
        /// such entry exists, including when the application is not installed or neither key opens.
        /// </summary>
        public static bool checkAppNeedsUpdate(string ApplicationName, string ApplicationVersion)
        {
            RegistryKey key = null;
            RegistryKey uninstallKey32 = null;
            RegistryKey uninstallKey64 = null;

                // Open failures are ignored; a key left null is skipped by the loop.
                try { uninstallKey64 = Registry.LocalMachine.OpenSubKey(ApplicationsConstants.ConfigKey.uninstall64RegKey); } catch { }
                try { uninstallKey32 = Registry.LocalMachine.OpenSubKey(ApplicationsConstants.ConfigKey.uninstall32RegKey); } catch { }

                for (int i = 0; i < 2; i++)
                {
                    key = i == 0 ? uninstallKey64 : uninstallKey32;
                
                        if (key == null)
                            continue;
                    Log.DebugFormat("Checking app: {0}", ApplicationName);
                    foreach (string subKeystr in key.GetSubKeyNames())
                    {

                        RegistryKey subKey = key.OpenSubKey(subKeystr);
                        string DisplayName = (string)subKey.GetValue("DisplayName");
                        if (DisplayName == null)
                            DisplayName = (string)subKey.GetValue("_DisplayName");

                        if (DisplayName == null)
                        {
                            subKey.Close();
                            continue;
                        }

                        // A match that is not older does not end the search, so a later entry with
                        // the same name can still report an update.
                        if (DisplayName.ToLower() == ApplicationName.ToLower())
                        {
                            string displayVersion = (string)subKey.GetValue("DisplayVersion");

                            // A matching entry with no DisplayVersion, or one without a dot, makes
                            // this constructor throw, and the exception leaves this method.
                            AppsVersion AppVersion = new AppsVersion(displayVersion);

                            if (AppVersion.IsLessThan(ApplicationVersion))
                            {
                                Log.InfoFormat("Found update needed for app: {0} from version {1} to version {2} ", ApplicationName, displayVersion, ApplicationVersion);
                                subKey.Close();
                                if (uninstallKey64 != null) uninstallKey64.Close();
                                if (uninstallKey32 != null) uninstallKey32.Close();
                                return true;
                            }

                        }

                        subKey.Close();
                    }
                    key.Close();
                }
                return false;
            
        }
       
        #endregion

        #region Data Adapter Helpers
        /// <summary>
        /// Missing or non-numeric text gives 0: "12" gives 12, and "12KB" gives 0.
        /// </summary>
        private static long CLngNull(string candidate)
        {
            long result = 0;
            return String.IsNullOrEmpty(candidate) ? 0 :
                (long.TryParse(candidate, out result) ? result : 0);
        }

        /// <summary>
        /// Missing or unparsable text gives the current time, and parsing follows the current
        /// culture.
        /// </summary>
        private static DateTime CDateNull(string candidate)
        {
            DateTime result = new DateTime();
            return String.IsNullOrEmpty(candidate) ? DateTime.Now :
                (DateTime.TryParse(candidate, out result) ? result : DateTime.Now);
        }

        /// <summary>
        /// Only the first character counts, ignoring case: "Yes", "true" and "T" give true, while
        /// "No", "1", empty and null give false.
        /// </summary>
        private static bool CBoolYesNoTrueFalse(string candidate)
        {
            if (string.IsNullOrEmpty(candidate)) return false;
            return (string.Equals(candidate[0].ToString(), "y", StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(candidate[0].ToString(), "t", StringComparison.InvariantCultureIgnoreCase));
        }
        #endregion

        #region BIOS raw information retrieval for SystemID and Platform detection.
        /// <summary>
        /// Strips leading '0' characters, so "000123" becomes "123". An all-zero string ends in an
        /// out-of-range index whose exception is swallowed, so it returns "", and null comes back
        /// as null.
        /// </summary>
        private static string stripLeadingZeros(string rawSystemID)
        {
            try
            {
                while (rawSystemID[0] == '0')
                    rawSystemID = rawSystemID.Substring(1);
            }
            catch { }
            return rawSystemID;
        }
        #endregion
    }


}
