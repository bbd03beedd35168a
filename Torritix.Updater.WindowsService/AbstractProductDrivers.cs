/*
 * Matches a catalog of driver and app packages against what is installed on this machine and
 * returns the packages to install. MapScannedApps checks APP entries against the current OS code
 * and the registry's uninstall entries. MapScannedDrivers filters the other entries by OS code and
 * pairs each scanned device's PnP IDs with catalog IDs, scoring each pair by how many ID parts
 * agree; GetUpdate and CheckIfUpdateNeeded then pick the best newer package by version or, failing
 * that, by release date. Both methods drop packages whose file neither download host serves or
 * that are recorded as already installed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Xml.Serialization;
using Torritix.Updater.Core.Drivers.Models;
using Torritix.Updater.WindowsService.Scanning;
using System.IO;
using Microsoft.Win32;
using Torritix.Updater.Core;
using log4net;
using Torritix.Updater.WindowsService.DownloadManagerApps;
using PnpDevice = Torritix.Updater.Core.Drivers.Models.DeviceDrivers.PnpDevice;
using SystemInformation = Torritix.Updater.Core.Drivers.Models.DeviceDrivers.SystemInformation;
using Version = Torritix.Updater.WindowsService.Scanning.Version;

namespace Torritix.Updater.WindowsService
{
    /// <summary>
    /// Holds the matching logic as protected and private members; it keeps no instance state, only
    /// the static logger.
    /// </summary>
    public abstract class AbstractProductDrivers
    {
        static readonly ILog Log = Logging.GetWinServiceLogger();

        /// <summary>
        /// Returns the APP entries (compared case-insensitively) whose OS list fits the current OS
        /// code and for which some PciInfo names an installed app with an older version. Each entry
        /// is added at most once, because the inner loop breaks after the first qualifying PciInfo.
        /// DownloadUrl is written onto the catalog entry itself, even when the entry is not kept.
        /// </summary>
        protected List<PnpDevice> MapScannedApps(List<PnpDevice> catalogApps)
        {
            List<PnpDevice> updateApps = new List<PnpDevice>();
            string torritixOSVersion;

            foreach (PnpDevice pnpApp in catalogApps)
            {
                if (pnpApp.ComponentType.ToUpper() == "APP")
                {
                    torritixOSVersion = MiscUtils.GetTorritixOsVersion();
                    List<ApplicationContract> catalogRequirements = new List<ApplicationContract>();
                    bool foundOSMatch = false;
                    foreach (SystemInformation.OSIdentification validOS in pnpApp.OSInfo)
                    {
                        // Substring rather than equality: an OSCode that contains the current code
                        // anywhere counts as a match.
                        if (validOS.OSCode.Contains(torritixOSVersion))
                        {
                            foundOSMatch = true;
                            break;
                        }
                    }

                    if (foundOSMatch)
                    {
                        foreach (PnpDevice.PciInfo pnpPciId in pnpApp.pciInfo)
                        {
                            // For apps the PciInfo fields carry other data: vendorId is the
                            // uninstall subkey name looked up in the registry, and driverVersion
                            // is the required version.
                            if (checkAppNeedsUpdate(pnpPciId.vendorId, pnpPciId.driverVersion))
                            {
                                pnpApp.DownloadUrl = GetAbsoluteDupFileLocation(pnpApp.RemoteFilePath);
                                // An empty string means neither download host had the file, so
                                // this PciInfo is passed over and the next one is tried.
                                if (pnpApp.DownloadUrl != "")
                                {
                                    // Packages whose relative path is in the stored list of
                                    // successful installs are not offered again.
                                    if (!DUPAlreadyInstalled(pnpApp.RemoteFilePath))
                                    {
                                        Log.InfoFormat("Found update needed for app: {0}", pnpApp.display);
                                        updateApps.Add(pnpApp);
                                        break;
                                         }
                                    else
                                        Log.InfoFormat("Already attempted to install app: {0}  from file: {1}", pnpApp.display, pnpApp.RemoteFilePath);

                                }
                            }
                        }

                    }
                    else
                    {
                        Log.InfoFormat("App: {0} not valid for this OS Version: {1}", pnpApp.display, torritixOSVersion);
                    }
                }
                
            }

            return updateApps;

        }

        /// <summary>
        /// Finds the OS entry whose architecture (compared case-insensitively) and major and minor
        /// version equal the scan's. With no such entry, or one with an empty OSCode, the result is
        /// empty. Otherwise each scanned device is matched against every OS-compatible catalog
        /// driver, the best newer package for each device is chosen, and a package chosen for two
        /// devices is kept once.
        /// </summary>
        protected List<PnpDevice> MapScannedDrivers(DeviceDrivers scannedDrivers, List<PnpDevice> allCatalogDrivers)
        {

            List<PnpDevice> possibleUpdates = new List<PnpDevice>();
            List<PnpDevice> updateDrivers = new List<PnpDevice>();
            // Holds the matches for one scanned device only; it is cleared at the end of each
            // device's pass and before each early continue.
            List<ProductDevice> pnpMatches = new List<ProductDevice>();

            var validOs = OperatingSystemsMap.OperatingSystems.FirstOrDefault(os => os.Architecture.ToLower() == scannedDrivers.systemInformation.osIdentification.architecture.ToLower() 
                && os.MajorVersion == scannedDrivers.systemInformation.osIdentification.majorVersion && 
                os.MinorVersion == scannedDrivers.systemInformation.osIdentification.minorVersion);

            if (validOs != null)
            {

                if (!String.IsNullOrEmpty(validOs.OSCode))
                {
                    Log.InfoFormat("Searching for drivers matching OS version: {0}", validOs.OSCode);

                    foreach (PnpDevice catalogDriver in allCatalogDrivers)
                    {
                        // APP entries are MapScannedApps' concern, and BIOS entries are left out
                        // of driver matching altogether.
                        if (catalogDriver.ComponentType.ToUpper() == "APP")
                        {
                            continue;
                        }

                        if (catalogDriver.ComponentType.ToUpper() == "BIOS")
                        {
                            continue;
                        }

                        bool isMatchFound = false;
                        //match os
                        foreach (SystemInformation.OSIdentification validOS in catalogDriver.OSInfo)
                        {
                            // The same substring rule as for apps applies: the first
                            // OSIdentification whose code contains the OS code adds the driver
                            // once and ends the search.
                            if (validOS.OSCode.Contains(validOs.OSCode))
                            {
                                possibleUpdates.Add(catalogDriver);
                                isMatchFound = true;
                                break;
                            }
                        }

                        if (!isMatchFound) Log.InfoFormat("Unable to find correct OS version for driver {0}", catalogDriver.display);

                    }
                    // No catalog driver fits this OS, so no device can match; this early return
                    // also skips the ordering step.
                    if (possibleUpdates.Count == 0) return updateDrivers;

                    //match devices
                    foreach (PnpDevice scannedPnpDevice in scannedDrivers.pnpDevices)
                    {
                        // Every PciInfo of the device is compared with every PciInfo of every
                        // OS-compatible catalog driver, so one device can collect many matches.
                        foreach (PnpDevice catalogUpdate in possibleUpdates)
                        {

                            foreach (PnpDevice.PciInfo catalogPciInfo in catalogUpdate.pciInfo)
                            {

                                // Any exception while comparing one catalog PciInfo with the
                                // device's IDs abandons only that catalog PciInfo, and the loop
                                // moves on to the next.
                                try
                                {

                                    foreach (PnpDevice.PciInfo scannedPciInfo in scannedPnpDevice.pciInfo)
                                    {
                                        // Scanned IDs without a vendorId are skipped before
                                        // vendorId[0] is read.
                                        if (String.IsNullOrEmpty(scannedPciInfo.vendorId)) continue;
                                        // IDs that start with '*' or ACPI (compared
                                        // case-insensitively) are compared whole when both sides
                                        // have that form; if only one side does, the part-by-part
                                        // comparison below is used.
                                        if ((scannedPciInfo.vendorId[0] == '*' || scannedPciInfo.vendorId.ToUpper().StartsWith("ACPI")) &&
                                            (catalogPciInfo.vendorId[0] == '*' || catalogPciInfo.vendorId.ToUpper().StartsWith("ACPI")))
                                        {

                                            // An exact, case-insensitive match of the whole ID
                                            // scores 4, the top tier in GetUpdate.
                                            if (catalogPciInfo.vendorId.ToUpper() == scannedPciInfo.vendorId.ToUpper())
                                            {
                                                ProductDevice pnpMatch = new ProductDevice()
                                                {
                                                    numPnpIdPartMatches = 4,
                                                    PnpDevice = new PnpDevice(catalogUpdate),
                                                    scannedVersion = scannedPnpDevice.driverVersion,
                                                    ScannedPnpDevice = scannedPnpDevice

                                                };
                                                // The match's PnpDevice takes the version of the
                                                // PciInfo that matched, and that is the version
                                                // CheckIfUpdateNeeded compares.
                                                pnpMatch.PnpDevice.driverVersion = catalogPciInfo.driverVersion;
                                                Log.InfoFormat("Found matching PnPIDs: {0}  for driver: {1}", scannedPciInfo.vendorId, scannedPnpDevice.display);
                                                pnpMatches.Add(pnpMatch);
                                            }

                                        }
                                        else
                                        {
                                            // An empty scanned deviceId passes this check, and
                                            // Contains with an empty string is true, so it matches
                                            // any catalog deviceId.
                                            if (scannedPciInfo.deviceId == null || scannedPciInfo.vendorId == null) continue;
                                            // Contains, not equality: the catalog's deviceId and
                                            // vendorId need only contain the scanned values. A
                                            // match on both scores 2, and a matching subDeviceId
                                            // and subVendorId add 1 each, giving 3 or 4, so a full
                                            // four-part match ranks with an exact whole-ID match.
                                            if (catalogPciInfo.deviceId.Contains(scannedPciInfo.deviceId) && catalogPciInfo.vendorId.Contains(scannedPciInfo.vendorId))
                                            {

                                                ProductDevice pnpMatch = new ProductDevice()
                                                {
                                                    numPnpIdPartMatches = 2,
                                                    PnpDevice = new PnpDevice(catalogUpdate),
                                                    scannedVersion = scannedPnpDevice.driverVersion,
                                                    ScannedPnpDevice = scannedPnpDevice

                                                };
                                                pnpMatch.PnpDevice.driverVersion = catalogPciInfo.driverVersion;
                                                try
                                                {
                                                    // If the catalog's subDeviceId is null this throws,
                                                    // and the empty catch leaves the score unchanged;
                                                    // the subVendorId check below works the same way.
                                                    if (scannedPciInfo.subDeviceId != null)
                                                    {
                                                        if (catalogPciInfo.subDeviceId.Contains(scannedPciInfo.subDeviceId)) pnpMatch.numPnpIdPartMatches += 1;
                                                    }
                                                }
                                                catch { }
                                                try
                                                {
                                                    if (scannedPciInfo.subVendorId != null)
                                                    {
                                                        if (catalogPciInfo.subVendorId.Contains(scannedPciInfo.subVendorId)) pnpMatch.numPnpIdPartMatches += 1;
                                                    }
                                                }
                                                catch { }
                                                pnpMatches.Add(pnpMatch);

                                                Log.DebugFormat("Matched PnPIds for {0}", pnpMatch.PnpDevice.display);
                                                Log.DebugFormat("   Catalog PnPID: {0} {1} {2} {3}", catalogPciInfo.vendorId, catalogPciInfo.deviceId, catalogPciInfo.subDeviceId, catalogPciInfo.subVendorId);
                                                Log.DebugFormat("   Scanned PnPID: {0} {1} {2} {3}", scannedPciInfo.vendorId, scannedPciInfo.deviceId, scannedPciInfo.subDeviceId, scannedPciInfo.subVendorId);
                                            }
                                        }
                                    }
                                }
                                catch { }

                            } //end for each
                        }

                        // No catalog ID matched this device, so there is nothing to choose from.
                        if (pnpMatches.Count == 0) continue;
                        // Null when the best-scoring matches hold nothing newer than the installed
                        // driver.
                        PnpDevice update = GetUpdate(pnpMatches);

                        if (update != null)
                        {
                            bool sameUpdateInList = false;
                            foreach (PnpDevice updateDrv in updateDrivers)
                            {
                                // Compares by packageID against packages chosen for earlier
                                // devices.
                                if (updateDrv.packageID == update.packageID)
                                    sameUpdateInList = true;
                            }
                            if (!sameUpdateInList)
                            {

                                update.DownloadUrl = GetAbsoluteDupFileLocation(update.RemoteFilePath);

                                // Neither host has the file, so the device gets no update; the
                                // list is cleared here because the continue skips the Clear at the
                                // end of the loop.
                                if (update.DownloadUrl == "")
                                {
                                    pnpMatches.Clear();
                                    continue;
                                }

                                if (DUPAlreadyInstalled(update.RemoteFilePath))
                                {
                                    pnpMatches.Clear();
                                    continue;
                                }
                                // Built from the device's first PciInfo only, with the parts
                                // joined by dots; a null part shows as empty, so vendor V, device
                                // D and no sub IDs give "V.D..".
                                update.pnpIdString = scannedPnpDevice.pciInfo[0].vendorId + "." + scannedPnpDevice.pciInfo[0].deviceId + "." + scannedPnpDevice.pciInfo[0].subDeviceId + "." + scannedPnpDevice.pciInfo[0].subVendorId;
                                updateDrivers.Add(update);
                                Log.InfoFormat("{0} driver needs to be updated.", update.display);
                                Log.InfoFormat("   Scanned driver version: {0}", scannedPnpDevice.driverVersion);
                                Log.InfoFormat("   Catalog driver version: {0}", update.driverVersion);
                                Log.InfoFormat("   PackageID: {0}", update.packageID);
                                Log.InfoFormat("   Remote Path (relative): {0}", update.RemoteFilePath);
                                Log.InfoFormat("   Scanned PnPID: {0} {1} {2} {3}", scannedPnpDevice.pciInfo[0].vendorId, scannedPnpDevice.pciInfo[0].deviceId, scannedPnpDevice.pciInfo[0].subDeviceId, scannedPnpDevice.pciInfo[0].subVendorId);
                                Log.InfoFormat("   PnpDevice size: {0}", update.size);
                                Log.InfoFormat("   Hash: {0}", update.hash);
                                Log.InfoFormat("   ComponentType: {0}", update.ComponentType);
                                Log.InfoFormat("   Criticality: {0}", update.Criticality);
                                Log.InfoFormat("   DateTime: {0}", update.dateTime);
                                Log.InfoFormat("   Scanned ReleaseDate: {0}", scannedPnpDevice.releaseDate);
                                Log.InfoFormat("   Catalog ReleaseDate: {0}", update.releaseDate);
                                Log.InfoFormat("   TorritixVersion: {0}", update.torritixVersion);
                                Log.InfoFormat("   PackageType: {0}", update.packageType);
                                Log.InfoFormat("   SilentInstall: {0}", update.SilentInstall);
                            }

                        }
                        // Cleared so that GetUpdate sees only the next device's matches.
                        pnpMatches.Clear();
                    } //end for each


                }
            }
               

            // Runs on every path except the early return above; an empty list comes back as it is.
            updateDrivers = arrangeDriversInCatalogPosition(updateDrivers);

            return updateDrivers;
        }

        /// <summary>
        /// Picks from the highest score tier present: all 4-part matches if there are any, else
        /// 3-part, else 2-part. Only that tier is judged: if CheckIfUpdateNeeded rejects it, lower
        /// tiers are not tried and the result is null. One list serves all the tiers, and it is
        /// still empty whenever a later tier is collected, because a non-empty tier returns.
        /// </summary>
        private PnpDevice GetUpdate(List<ProductDevice> matches)
        {
            ProductDevice selectedUpdate = new ProductDevice();
            List<ProductDevice> pnpFourPart = new List<ProductDevice>();
            foreach (ProductDevice catProdDriver in matches)
            {
                if (catProdDriver.numPnpIdPartMatches == 4)
                {
                    pnpFourPart.Add(catProdDriver);
                }
            }

            if (pnpFourPart.Count > 0)
            {
                selectedUpdate = CheckIfUpdateNeeded(pnpFourPart);
                if (selectedUpdate != null) return selectedUpdate.PnpDevice;
                return null;
            }

            foreach (ProductDevice catProdDriver in matches)
            {
                if (catProdDriver.numPnpIdPartMatches == 3)
                {
                    pnpFourPart.Add(catProdDriver);
                }
            }

            if (pnpFourPart.Count > 0)
            {
                selectedUpdate = CheckIfUpdateNeeded(pnpFourPart);
                if (selectedUpdate != null) return selectedUpdate.PnpDevice;
                return null;
            }

            foreach (ProductDevice catProdDriver in matches)
            {
                if (catProdDriver.numPnpIdPartMatches == 2)
                {
                    pnpFourPart.Add(catProdDriver);
                }
            }

            if (pnpFourPart.Count > 0)
            {
                selectedUpdate = CheckIfUpdateNeeded(pnpFourPart);
                if (selectedUpdate != null) return selectedUpdate.PnpDevice;
                return null;
            }

            return null;
        }

        /// <summary>
        /// Builds the absolute URL on the first host and opens it to check that it exists. If that
        /// throws for any reason, it does the same on the second host. If both fail, it returns an
        /// empty string, which callers treat as no file.
        /// </summary>
        private string GetAbsoluteDupFileLocation(string remoteUrlRelative)
        {
            Stream strm;
            using (TorritixUpdateWebClient Client = new TorritixUpdateWebClient())
            {
                try
                {
                    string result = @"https://updates-cdn.example/Downloads/" + remoteUrlRelative;
                    Log.InfoFormat("Attempting to verify DUP: {0}", result);
                    strm = Client.OpenRead(result);
                    strm.Close();
                    Log.InfoFormat("Setting DUP location: {0}", result);
                    return result;
                }
                catch
                {

                    try
                    {
                        Log.Info(@"	file NOT found; defaulting to downloads.example");
                        string result = @"https://downloads.example/" + remoteUrlRelative;
                        strm = Client.OpenRead(result);
                        strm.Close();
                        Log.InfoFormat("Setting DUP location: {0}", result);
                        return result;
                    }
                    catch
                    {
                        Log.InfoFormat("Unable to find DUP: {0}", @"https://downloads.example/" + remoteUrlRelative);
                        //no dup file; return empty string
                        return string.Empty;
                    }

                }
            }

        }

        /// <summary>
        /// Searches the stored list of successful installs for an exact, case-sensitive match of
        /// the relative path; a null list counts as nothing installed.
        /// </summary>
        private bool DUPAlreadyInstalled(string remoteUrlRelative)
        {
            if (State.Default.SuccessfulDUPInstalls != null)
            {
                foreach (string s in State.Default.SuccessfulDUPInstalls)
                {
                    Log.InfoFormat("Checking if successfully installed DUP: {0}", remoteUrlRelative);
                    if (s == remoteUrlRelative)
                    {
                        Log.InfoFormat("Already successfully installed DUP: {0}", remoteUrlRelative);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Among the matches of one tier, takes the highest valid catalog version and returns it
        /// only if the scanned version is older or matches the default-driver list. If no catalog
        /// version is valid, or the chosen match's scanned version isn't, release dates decide
        /// instead. Null means the installed driver is kept.
        /// </summary>
        private ProductDevice CheckIfUpdateNeeded(List<ProductDevice> devices)
        {
            bool checkReleaseDate = false;
            ProductDevice latestDriver = null;
            Version latestVersion = new Version("0.0.0.0");
            foreach (ProductDevice dev in devices)
            {
                string catVer = MiscUtils.removeCharactersInRev(dev.PnpDevice.driverVersion);
                if (!MiscUtils.ValidateDriverVersion(catVer))
                {
                    Log.InfoFormat("Found bad catalog rev number: {0}", catVer);
                    continue;
                }
                Version catalogVersion = new Version(catVer);

                if (latestVersion.CompareTo(catalogVersion) < 0)
                {
                    latestVersion = catalogVersion;
                    latestDriver = dev;
                }

            }
            // With no valid catalog version, the first match is taken so that the log in the
            // date-failure catch below has an entry to show.
            if (latestDriver == null) latestDriver = devices[0];
            if (latestVersion.CompareTo(new Version("0.0.0.0")) == 0)
            {
                checkReleaseDate = true;
            }
            else
            {
                string scannedVer = MiscUtils.removeCharactersInRev(latestDriver.scannedVersion);

                if (!MiscUtils.ValidateDriverVersion(scannedVer))
                {
                    Log.InfoFormat("Found bad scanned rev number: {0}", scannedVer);
                    checkReleaseDate = true;
                }

            }
            if (!checkReleaseDate)
            {
                Version scannedVersion = new Version(latestDriver.scannedVersion);
                // Any scanned version that contains one of the listed strings is replaced by the
                // catalog package, whatever the numbers say.
                if (IsMSDefaultDriver(latestDriver.scannedVersion)) return latestDriver; //always update MS drivers
                Log.InfoFormat("Checking scanned rev number: {0} against catalog rev number: {1} for driver: {2}", latestDriver.scannedVersion, latestVersion, latestDriver.PnpDevice.display);
                var versionCheck = scannedVersion.CompareTo(latestVersion);
                if (versionCheck < 0) return latestDriver; //scanned revision is older than catalog revision
                return null;

            }
            else
            {
                try
                {
                    // Only release dates later than this fixed cutoff can select a match; a date
                    // at or before it never becomes the latest.
                    DateTime latestDateTime = Convert.ToDateTime("6/21/2010 12:00:00 AM", CultureInfo.InvariantCulture);
                    ProductDevice latestDateTimeUpdate = null;
                    foreach (ProductDevice dev in devices)
                    {
                        // Catalog dates are parsed as invariant-culture text, while the scanned
                        // date below is parsed as a DMTF datetime string; a parse failure on any
                        // match drops into the catch and ends in null.
                        DateTime catDate = Convert.ToDateTime(dev.PnpDevice.releaseDate, CultureInfo.InvariantCulture);
                        if (catDate > latestDateTime)
                        {
                            latestDateTime = catDate;
                            latestDateTimeUpdate = dev;
                        }
                    }
                    if (latestDateTimeUpdate != null)
                    {

                        DateTime scanDate = ManagementDateTimeConverter.ToDateTime(latestDateTimeUpdate.ScannedPnpDevice.releaseDate);
                        DateTime catDate = Convert.ToDateTime(latestDateTimeUpdate.PnpDevice.releaseDate, CultureInfo.InvariantCulture);

                        Log.InfoFormat("Possible problem with rev numbers - scanned rev: {0}, catalog rev: {1}", latestDateTimeUpdate.scannedVersion, latestDateTimeUpdate.PnpDevice.driverVersion);
                        Log.InfoFormat("   Checking release dates - scanned rel date: {0}, catalog rel date: {1}", scanDate.ToLongDateString(), catDate.ToLongDateString());

                        // Do not compare too old date; let it update
                        var latestDefaultWindowsDate = Convert.ToDateTime("6/21/2010 12:00:00 AM", CultureInfo.InvariantCulture);
                        // If either date is at or before the cutoff, this branch returns nothing
                        // and the method ends with null.
                        if (scanDate > latestDefaultWindowsDate && catDate > latestDefaultWindowsDate)
                        {
                            if (catDate > scanDate) return latestDateTimeUpdate; //scanned release date is older than catalog release date
                        }
                    }
                }
                catch
                {
                    Log.InfoFormat("Failure checking release dates - scanned rel date: {0}, catalog rel date: {1}", latestDriver.ScannedPnpDevice.releaseDate, latestDriver.PnpDevice.releaseDate);
                }

            }
            // Also reached when the dates tie or the catalog date is not the later one.
            return null; //not found; assume scanned version is latest

        }

        /// <summary>
        /// Substring test: a scanned version counts if it contains any listed string anywhere, for
        /// example one that begins with a listed string and has a fourth part after it.
        /// </summary>
        private bool IsMSDefaultDriver(string scannedVersion)
        {
            String[] defaultMSDrivers = { "6.3.9600", "6.2.9200", "6.1.7600", "6.1.7601" };  //WhiteList of default Windows Drivers
            foreach (string version in defaultMSDrivers)
            {
                if (scannedVersion.Contains(version))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sorts by ascending catalogPosition by taking the largest remaining position and
        /// inserting it at the front, which empties the input list as it goes. Example: positions
        /// 3, 1, 2 give [3], then [2,3], then [1,2,3]. Equal positions come out in the reverse of
        /// their input order.
        /// </summary>
        private List<PnpDevice> arrangeDriversInCatalogPosition(List<PnpDevice> driverList)
        {
            List<PnpDevice> catalogPositonDrivers = new List<PnpDevice>();

            try
            {
                while (driverList.Count > 0)
                {

                    PnpDevice maxCatalogPositionDriver = driverList[0];
                    foreach (PnpDevice driver in driverList)
                    {
                        if (driver.catalogPosition > maxCatalogPositionDriver.catalogPosition) maxCatalogPositionDriver = driver;
                    }

                    catalogPositonDrivers.Insert(0, maxCatalogPositionDriver);
                    driverList.Remove(maxCatalogPositionDriver);
                }

                // For an empty input, the same empty list is returned.
                if (catalogPositonDrivers.Count > 0) driverList = catalogPositonDrivers;
            }
            catch
            {
                //maintained order to original catalog
            }

            return driverList;
        }

        /// <summary>
        /// Looks for a subkey named exactly ApplicationCode under the uninstall key in the 64-bit
        /// registry view, then in the 32-bit view, and returns true once its DisplayVersion is
        /// lower than ApplicationVersion. An entry that is found but not older ends the search in
        /// that view, and the other view is still checked. A key that fails to open is skipped.
        /// </summary>
        private static bool checkAppNeedsUpdate(string ApplicationCode, string ApplicationVersion)
        {
            RegistryKey uninstallKeyRegular = null;
            RegistryKey uninstallKeyWow6432 = null;
            RegistryKey uninstallKey = null;

            try
            {
                uninstallKeyRegular = RegistryWow64.GetKeyFromKeyName("HKEY_LOCAL_MACHINE\\software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", RegistryView.Registry64, false);

            }
            catch
            {

            }

            try
            {
                uninstallKeyWow6432 = RegistryWow64.GetKeyFromKeyName("HKEY_LOCAL_MACHINE\\software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", RegistryView.Registry32, false);

            }
            catch
            {

            }

            // Two passes, one for each registry view; a view whose key could not be opened is
            // skipped.
            for (int i = 0; i < 2; i++)
            {
                uninstallKey = null;
                if (i == 0)
                {
                    if (uninstallKeyRegular != null) uninstallKey = uninstallKeyRegular;
                }
                else
                {
                    if (uninstallKeyWow6432 != null) uninstallKey = uninstallKeyWow6432;
                }

                if (uninstallKey == null) continue;
                Log.DebugFormat("Checking app code: {0} ", ApplicationCode);
                foreach (string installedApp in uninstallKey.GetSubKeyNames())
                {

                    // The comparison with the subkey name is exact and case-sensitive.
                    if (ApplicationCode == installedApp)
                    {
                        RegistryKey instAppDate = uninstallKey.OpenSubKey(installedApp);
                        var appKeyVersion = (string)instAppDate.GetValue("DisplayVersion");
                        AppsVersion installed = new AppsVersion(appKeyVersion);
                        if (installed.IsLessThan(ApplicationVersion))
                        {
                            Log.InfoFormat("Found update needed for app code: {0} from version {1} to version {2} ", ApplicationCode, appKeyVersion, ApplicationVersion);
                            instAppDate.Close();
                            if (uninstallKeyRegular != null) uninstallKeyRegular.Close();
                            if (uninstallKeyWow6432 != null) uninstallKeyWow6432.Close();
                            return true;
                        }
                        instAppDate.Close();
                        // Subkey names are unique within a key, so the search of this view stops
                        // at the first hit.
                        break;
                    }

                }

                // Closes this view's key after its pass; the early return above closes both keys
                // itself.
                uninstallKey.Close();

            }


            return false;


        }


    }
}
