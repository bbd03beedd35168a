/*
 * Turns the machine's platform identity into a list of driver packages by reading three
 * gzip-compressed XML catalogs. GetProductCandidate reads the product catalog and picks a product
 * ID. It first matches the platform ID against each product's underscore-separated BiosSysID list.
 * If that gives no unique match, it scores product names against the BIOS product name.
 * GetDevicesForProduct reads that product's devices catalog into flat Device records, each holding
 * one hardware or software identifier. GetDevicesFromCatalog reads the drivers catalog, keeps
 * packages that pass the criticality setting and have a usable file, and attaches the identifiers
 * of the Device records whose ID equals the package ID.
 */
using System.Management;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System;
using System.Xml;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ServiceModel;
using Torritix.Updater.Core;
using Torritix.Updater.WindowsService.Scanning;
using static Torritix.Updater.Core.Drivers.Models.DeviceDrivers;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace Torritix.Updater.WindowsService
{
    /// <summary>
    /// Provide Catalog Data Access for the updater
    /// </summary>
    public class ProductDevicesDataAdapter
    {

        private static readonly log4net.ILog Log = Torritix.Updater.Core.Logging.GetWinServiceLogger();

        /// <summary>
        /// Returns the catalog product ID for this machine. biosName is consulted only when the
        /// platform ID matches zero or several products. Returns "" after any exception inside the
        /// try, including a null or empty biosName reaching the name scoring, and null when the
        /// product query yields no node list.
        /// </summary>
        public string GetProductCandidate(String biosName)
        {
            // s is assigned on every branch inside the using block and closed a second time after
            // the block.
            Stream s;
            var localCatalog = "";
            try
            {

                var catalog = new XmlDocument();

                // The catalog is first downloaded to a temp file, and OpenRead is then given that
                // local path rather than the remote URI.
                using (var wClient = new TorritixUpdateWebClient())
                {
                    // When the UseDevServer registry setting exists, the test catalog is tried
                    // first, and any exception from downloading or opening it falls through to the
                    // production catalog. A failure there reaches the outer catch, so the method
                    // returns "".
                    if (RegistryHelper.SettingExists("UseDevServer"))
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read DEV SERVER product catalog: {0}", AppConstants.File.CatalogTestUri);
                            localCatalog = FileUtils.DownloadToTempFile(AppConstants.File.CatalogTestUri);
                            s = wClient.OpenRead(localCatalog);
                        }
                        catch
                        {
                            Log.InfoFormat("Attempting to read product catalog: {0}", AppConstants.File.CatalogUri);
                            localCatalog = FileUtils.DownloadToTempFile(AppConstants.File.CatalogUri);
                            s = wClient.OpenRead(localCatalog);
                        }
                    }
                    else
                    {
                        Log.InfoFormat("Attempting to read product catalog: {0}", AppConstants.File.CatalogUri);
                        localCatalog = FileUtils.DownloadToTempFile(AppConstants.File.CatalogUri);
                        s = wClient.OpenRead(localCatalog);
                    }
                    // Disposing the GZipStream closes s by default, so the later Close is a repeat
                    // whose errors are ignored.
                    using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
                        catalog.Load(gz);
                }
                try
                {
                    s.Close();
                }
                catch (Exception)
                {
                    //Who cares if the file doesn't close
                }


                // allProducts collects every Product that has attributes, so name scoring can fall
                // back to all of them when the platform ID matches nothing.
                var productHits = new List<XmlNode>();
                var allProducts = new List<XmlNode>();
                var foundIdName = "";


                // Product entries must be direct children of a root Catalog element; any other
                // layout gives an empty list, so no ID matches and scoring finds nothing.
                var productNodes = catalog.SelectNodes("Catalog/Product");

                if (productNodes == null)
                {
                    return null;
                }

                // Both sides of the comparison have leading zeros removed and are compared
                // case-insensitively, so a platform ID "0A5D" matches a BiosSysID entry "a5d".
                var systemID = stripLeadingZeros(WMIUtils.GetPlatformId());

                Log.InfoFormat("Searching Products catalog for systemID: {0}", systemID);

                foreach (XmlNode product in productNodes)
                {
                    // A Product lacking BiosSysID or ID throws here and aborts the whole search
                    // through the outer catch, so the result is "".
                    if (product.Attributes != null)
                    {
                        allProducts.Add(product);
                        string biosSysID = product.Attributes["BiosSysID"].Value;
                        // BiosSysID holds several IDs joined by underscores; for example,
                        // "0A5D_0A5E" yields "0A5D" and "0A5E". The inner break stops at the first
                        // matching entry, so each product enters productHits at most once while
                        // the outer loop keeps scanning.
                        string[] systemIDList = biosSysID.Split('_');
                        foreach (String systemNameID in systemIDList)
                        {
                            var sysId = stripLeadingZeros(systemNameID);

                            if (sysId.ToUpper() == systemID.ToUpper())
                            {
                                foundIdName = product.Attributes["ID"].Value;
                                productHits.Add(product);
                                Log.InfoFormat("Found match in Products catalog for systemID: {0} {1}", sysId, foundIdName);
                                break;
                            }
                        }
                    }
                }
                // foundIdName holds the ID of the last matching product. With exactly one hit it
                // is returned as is, and name scoring is skipped.
                if (foundIdName == "")
                    Log.InfoFormat("Unable to find catalog for systemID: {0}", systemID);
                
                // Name scoring runs on zero hits, searching every product, or on several hits,
                // searching only those. A product must score strictly above the starting threshold
                // of 4 to replace foundIdName. With several hits and no winner, the last hit's ID
                // is kept; with no hits, the result stays "".
                if (productHits.Count != 1)
                {
                    String[] biosStrings;
                    var weight = 4;
                    //Find the most likely names
                    var modelNumber = "";
                    // Upper-cased names starting with M or containing AURORA are split at the
                    // first R into two pieces, so "MX12R2" gives "MX12" and "R2". Other names
                    // split on spaces, so "ALPHA 5570" gives "ALPHA" and "5570", and a double
                    // space adds an empty piece. An empty biosName throws on [0] and ends in the
                    // outer catch.
                    if ((biosName.ToUpper()[0] == 'M' || biosName.ToUpper().Contains("AURORA")) && biosName.ToUpper().IndexOf('R') >= 0)
                    {
                        biosStrings = new string[2];
                        biosStrings[0] = biosName.ToUpper().Substring(0, biosName.ToUpper().IndexOf('R'));
                        biosStrings[1] = biosName.ToUpper().Substring(biosName.ToUpper().IndexOf('R'));
                    }
                    else
                    {
                        biosStrings = biosName.ToUpper().Split(' ');
                    }

                    //Find the model number
                    foreach(String biosStr in biosStrings)
                    {
                        // The model number is the first piece whose first run of digits is at
                        // least three long. Only the first run in each piece is tested, so
                        // "X1-500" is passed over because its first run is "1".
                        Regex rgx = new Regex(@"\d+");
                        Match match = rgx.Match(biosStr);
                        if (match.Success && match.Length > 2)
                        {
                            modelNumber = biosStr;
                            break;
                        }
                    }

                    
                    // With several platform-ID hits only those products are scored; with none,
                    // every product that has attributes is.
                    var hitsToSearch = allProducts;
                    if (productHits.Count > 1)
                        hitsToSearch = productHits;
                    
                    foreach (XmlNode product in hitsToSearch)
                    {
                        if (product.Attributes != null)
                        {
                            var name = product.Attributes["Name"].Value.ToUpper();                            
                            var idName = product.Attributes["ID"].Value;



                             // The score is 4 if the name contains the model number, plus 1 for
                             // each piece the name contains, and an empty piece counts for every
                             // name. The model piece counts again, so a model match alone scores
                             // 5. For example, pieces "ALPHA" and "5570" against the name "ALPHA
                             // 5570 LAPTOP" score 4+1+1 = 6, which beats the threshold.
                             var foundWeight = 0;

                            //Weight the Model Number
                            if (modelNumber != "" && name.Contains(modelNumber))
                                foundWeight = 4;

                            //Weight any other relevant text
                            foreach (String biosStr in biosStrings)
                            {
                                if (name.Contains(biosStr))
                                    foundWeight++;
                            }

                            // The strict comparison keeps the earliest product on ties. Raising
                            // weight means each later product must beat the best score so far.
                            if (foundWeight > weight)
                            {
                                weight = foundWeight;
                                foundIdName = idName;                                
                            }
                        }
                    }
                }
                Log.InfoFormat("Using catalog file name: {0}", foundIdName);
                return foundIdName;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error with catalog of platform catalogs: {0}", ex.Message);
            }
            // Reached only after an exception has been logged.
            return "";
        }

        /// <summary>
        /// Downloads the devices catalog for productCode and flattens it into Device records, each
        /// with a single identifier in PnP. Four node kinds are read in order:
        /// Product/Devices/Device, then Packages/PnP, Packages/FMWR and Packages/InstalledMsi. The
        /// same DriverID can appear in several records. Entries missing a needed attribute are
        /// skipped silently.
        /// </summary>
        public List<Device> GetDevicesForProduct(String productCode)
        {
            // Both URIs are built by formatting productCode into templates before the try. A
            // template or code that fails to format or parse therefore throws to the caller
            // instead of producing null.
            var productDevicesFeedUri = new Uri(String.Format(AppConstants.File.DevicesUri, productCode));
            var DevServerProductDevicesFeedUri = new Uri(String.Format(AppConstants.File.DevicesTestUri, productCode));

            try
            {
                var ProductDevices = new List<Device>();
                String localCatalog = String.Empty;
                var doc = new XmlDocument();
                Stream s;
                using (var wClient = new TorritixUpdateWebClient())
                {


                    // Source order: the dev server with fallback to the production feed, then a
                    // .gz file named after productCode in a fixed local folder when UseLocalDrive
                    // exists, then the production feed through a temp download.
                    if (RegistryHelper.SettingExists("UseDevServer"))
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read DEV SERVER devices catalog: {0}", DevServerProductDevicesFeedUri);
                            localCatalog = FileUtils.DownloadToTempFile(DevServerProductDevicesFeedUri);
                            s = wClient.OpenRead(localCatalog);
                        }
                        catch
                        {
                            Log.InfoFormat("Attempting to read devices catalog: {0}", productDevicesFeedUri);
                            localCatalog = FileUtils.DownloadToTempFile(productDevicesFeedUri);
                            s = wClient.OpenRead(localCatalog);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        s = wClient.OpenRead(@"c:\catalog\devices\" + productCode + ".gz");
                    }
                    else
                    {

               
                        Log.InfoFormat("Attempting to read devices catalog: {0}", productDevicesFeedUri);
                        localCatalog = FileUtils.DownloadToTempFile(productDevicesFeedUri);

                        s = wClient.OpenRead(localCatalog);
                    }


                    using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
                        doc.Load(gz);
                }
                try
                {
                    s.Close();
                }
                catch
                {
                    //Who cares if the file doesn't close
                }

                // Catalog version, release date and time are logged for the root Product element
                // only; missing attributes just skip the log line.
                var productNodes = doc.SelectNodes("Product");
                if (productNodes != null)
                {
                    foreach (XmlNode productNode in productNodes)
                    {
                        try
                        {
                            Log.InfoFormat("Device Catalog Info for {0}: Version: {1} Release Date: {2} {3}",
                                productCode,
                                productNode.Attributes["CatalogVersion"].Value,
                                productNode.Attributes["CatalogReleaseDate"].Value,
                                productNode.Attributes["CatalogReleaseTime"].Value);
                        }
                        catch
                        {
                        }
                    }
                }


                // Each Device node yields one record, with its PnP attribute as the identifier and
                // Version as VendorVersion.
                XmlNodeList xmlNodeList = doc.SelectNodes("Product/Devices/Device");
 
                if (xmlNodeList != null)
                {
                    foreach(XmlNode xmlNode in xmlNodeList){
                        try {
                            var deviceItem = new Device();
                            deviceItem.ID = xmlNode.Attributes["DriverID"].Value;
                            deviceItem.VendorVersion = xmlNode.Attributes["Version"].Value;
                            deviceItem.PnP = new List<string>();
                            deviceItem.PnP.Add(xmlNode.Attributes["PnP"].Value);
                            ProductDevices.Add(deviceItem);
                        } catch { }

                    }
                    
                    // These package sections are read only when the Device query returned a list.
                    // PnP and InstalledMsi packages carry their identifier in the Code attribute.
                    xmlNodeList = doc.SelectNodes("Product/Packages/PnP");

                    if (xmlNodeList != null)
                    {
                        foreach (XmlNode xmlNode in xmlNodeList)
                        {
                            try
                            {
                                var deviceItem = new Device();
                                deviceItem.ID = xmlNode.Attributes["DriverID"].Value;
                                deviceItem.VendorVersion = xmlNode.Attributes["Version"].Value;
                                deviceItem.PnP = new List<string>();
                                deviceItem.PnP.Add(xmlNode.Attributes["Code"].Value);
                                ProductDevices.Add(deviceItem);
                            }
                            catch { }

                        }
                    }

                    // Firmware entries join productID, vendorID and PackratID with spaces and set
                    // no VendorVersion. GetDevicesFromCatalog splits this string back on spaces
                    // for FRMW packages, so "0A1B 1028 12" becomes deviceId "0A1B", vendorId
                    // "1028" and version "12.0".
                    xmlNodeList = doc.SelectNodes("Product/Packages/FMWR");

                    if (xmlNodeList != null)
                    {
                        foreach (XmlNode xmlNode in xmlNodeList)
                        {
                            try
                            {
                                var deviceItem = new Device();
                                deviceItem.ID = xmlNode.Attributes["DriverID"].Value;
                                deviceItem.PnP = new List<string>();
                                deviceItem.PnP.Add(xmlNode.Attributes["productID"].Value + " " + xmlNode.Attributes["vendorID"].Value + " " + xmlNode.Attributes["PackratID"].Value);
                                ProductDevices.Add(deviceItem);
                            }
                            catch { }

                        }
                    }

                    xmlNodeList = doc.SelectNodes("Product/Packages/InstalledMsi");

                    if (xmlNodeList != null)
                    {
                        foreach (XmlNode xmlNode in xmlNodeList)
                        {
                            try
                            {
                                var deviceItem = new Device();
                                deviceItem.ID = xmlNode.Attributes["DriverID"].Value;
                                deviceItem.VendorVersion = xmlNode.Attributes["Version"].Value;
                                deviceItem.PnP = new List<string>();
                                deviceItem.PnP.Add(xmlNode.Attributes["Code"].Value);
                                ProductDevices.Add(deviceItem);
                            }
                            catch { }

                        }
                    }

                }



                return ProductDevices;
            }
            catch (System.Exception ex)
            {
                Log.ErrorFormat("Error getting devices from product code: {0}", ex.Message);
            }
            // null signals a failed download or parse, while an empty list means the catalog
            // loaded but held no usable entries.
            return null;
        }

        /// <summary>
        /// Reads the drivers catalog for productCode and returns the packages to consider, in feed
        /// order. A package is kept only if some entry of catalogDevices has an ID equal to its ID
        /// attribute and yields at least one identifier. BIOS packages are the exception and are
        /// kept without a match. Returns null if the download or load fails; a null catalogDevices
        /// makes every package fail in the per-node catch.
        /// </summary>
        public List<PnpDevice> GetDevicesFromCatalog(String productCode, List<Device> catalogDevices)
        {
            var productDevicesDriverFeedUri = new Uri(String.Format(AppConstants.File.DriversUri, productCode));
            var DevServerProductDevicesDriverFeedUri = new Uri(String.Format(AppConstants.File.DriversTestUri, productCode));
            try
            {
                var ProductDeviceItems = new List<PnpDevice>();
                var doc = new XmlDocument();
                String localCatalog = String.Empty;
                Stream s;
                using (var wClient = new TorritixUpdateWebClient())
                {


                    // Uses the same source selection as GetDevicesForProduct, with the local-drive
                    // option reading from a drivers folder instead.
                    if (RegistryHelper.SettingExists("UseDevServer"))
                    {
                        try
                        {
                            Log.InfoFormat("Attempting to read DEV SERVER drivers catalog: {0}", DevServerProductDevicesDriverFeedUri);
                            localCatalog = FileUtils.DownloadToTempFile(DevServerProductDevicesDriverFeedUri);
                            s = wClient.OpenRead(localCatalog);
                        }
                        catch
                        {
                            Log.InfoFormat("Attempting to read drivers catalog: {0}", productDevicesDriverFeedUri);
                            localCatalog = FileUtils.DownloadToTempFile(productDevicesDriverFeedUri);

                            s = wClient.OpenRead(localCatalog);
                        }
                    }
                    else if (RegistryHelper.SettingExists("UseLocalDrive"))
                    {
                        s = wClient.OpenRead(@"c:\catalog\drivers\" + productCode + ".gz");
                    }
                    else
                    {
                        Log.InfoFormat("Attempting to read drivers catalog: {0}", productDevicesDriverFeedUri);
                        localCatalog = FileUtils.DownloadToTempFile(productDevicesDriverFeedUri);

                        s = wClient.OpenRead(localCatalog);
                    }
                        
                        


				using (var gz = new GZipStream(s, CompressionMode.Decompress))
					doc.Load(gz);
				}
                try
                {
                    s.Close();
                }
                catch (Exception)
                {
                    //Who cares if the file doesn't close
                }
                var productNodes = doc.SelectNodes("Product");
                if (productNodes != null)
                {
                    foreach (XmlNode productNode in productNodes)
                    {
                        try
                        {
                            Log.InfoFormat("Driver Catalog Info for {0}: Version: {1} Release Date: {2} {3}",
                                productCode,
                                productNode.Attributes["CatalogVersion"].Value,
                                productNode.Attributes["CatalogReleaseDate"].Value,
                                productNode.Attributes["CatalogReleaseTime"].Value);
                        }
                        catch
                        {
                        }
                    }
                }

                // driverFeedPosition advances only when a package is added, so catalogPosition
                // counts 1, 2, 3 among kept packages, not among feed nodes.
                XmlNodeList xmlNodeList = doc.SelectNodes("Product/Drivers/Driver");
                long driverFeedPosition = 1;
                if (xmlNodeList != null)
                {
                    foreach(XmlNode xmlNode in xmlNodeList){
                        try
                        {

                            // A Driver node missing Title, ID, Version, Type or Importance throws
                            // and lands in the per-node catch, which logs the error and moves on
                            // to the next node.
                            PnpDevice deviceItem = new PnpDevice();
                            deviceItem.pciInfo = new List<PnpDevice.PciInfo>();
                            deviceItem.OSInfo = new List<Core.Drivers.Models.DeviceDrivers.SystemInformation.OSIdentification>();
                            if (xmlNode.Attributes == null) { continue; }
                            var random = new Random();
                            deviceItem.display = xmlNode.Attributes["Title"].Value;
                            deviceItem.packageID = xmlNode.Attributes["ID"].Value;
                            deviceItem.driverVersion = xmlNode.Attributes["Version"].Value;
                            // hash starts as a random eight-digit string. It is overwritten by the
                            // Checksum of a kept File node, or set to "" when that File has none.
                            deviceItem.hash = random.Next(10000000, 99999999).ToString();
                            deviceItem.dateTime = System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToLongTimeString();
                            // torritixVersion keeps the catalog Version even when FRMW parsing
                            // later replaces driverVersion.
                            deviceItem.torritixVersion = xmlNode.Attributes["Version"].Value;
                            deviceItem.packageType = xmlNode.Attributes["Type"].Value;
                            deviceItem.ComponentType = xmlNode.Attributes["Type"].Value;
                            deviceItem.Criticality = xmlNode.Attributes["Importance"].Value;

                            try
                            {
                                // Only "Y", in any case, sets reboot; a missing attribute means
                                // false.
                                deviceItem.reboot = xmlNode.Attributes["Reboot"].Value.ToUpper() == "Y";
                            }
                            catch
                            {
                                deviceItem.reboot = false;
                            }

                            try
                            {
                                deviceItem.releaseDate = xmlNode.Attributes["Released"].Value;
                            }
                            catch
                            {
                                // A fixed default date string is used when Released is missing.
                                deviceItem.releaseDate = "5/19/2006";
                            }

                            // The criticality setting comes from the registry and defaults to 2.
                            // Level 1 keeps only urgent packages, and any other level keeps urgent
                            // and recommended ones. Both are compared case-insensitively, and
                            // every other importance is skipped.
                            var userLevel = RegistryHelper.GetSetting(AppConstants.ConfigKey.Criticality, 2);

                            if (userLevel == 1)
                            {
                                if (deviceItem.Criticality.ToLower() != "urgent")
                                {
                                    Log.InfoFormat("Skipping {0}", deviceItem.packageID);
                                    continue;
                                }
                            }
                            else
                            {
                                if (deviceItem.Criticality.ToLower() != "urgent" && deviceItem.Criticality.ToLower() != "recommended")
                                {
                                    Log.InfoFormat("Skipping {0}", deviceItem.packageID);
                                    continue;
                                }
                            }

                            try
                            {

                                // Each File child gives a path from Folder plus File or, failing
                                // that, FileName. Names ending in _zpe.exe or .zip, and
                                // 11-character names starting with r, are passed over. Each
                                // surviving File overwrites RemoteFilePath, hash, size and
                                // SilentInstall, so the last survivor wins, with backslashes
                                // turned into forward slashes.
                                var ll = xmlNode.SelectNodes("File");
                                foreach (XmlNode ii in ll)
                                {
                                    var fileName = "";
                                    try
                                    {
                                        fileName = ii.Attributes["Folder"].Value + @"\" + ii.Attributes["File"].Value;
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            fileName = ii.Attributes["FileName"].Value;
                                        }
                                        catch
                                        {
                                            continue;
                                        }
                                    }

                                    if (fileName.ToLower().EndsWith("_zpe.exe"))
                                    {
                                        continue;
                                    }
                                    if (fileName.ToLower().EndsWith(".zip")){
                                        continue;
                                    }
                                    if (fileName.Length == 11 && fileName.ToLower().StartsWith("r"))
                                    {
                                        continue;
                                    }

                                    deviceItem.RemoteFilePath = fileName.Replace(@"\", "/");

                                    try
                                    {
                                        deviceItem.hash = ii.Attributes["Checksum"].Value;
                                    }
                                    catch
                                    {
                                        deviceItem.hash = "";
                                    }
                                    try
                                    {
                                        deviceItem.size = ii.Attributes["Size"].Value;
                                    }
                                    catch
                                    {
                                        // A missing Size becomes a random eight-digit string.
                                        deviceItem.size = random.Next(10000000, 99999999).ToString();
                                    }
                                    try
                                    {
                                        deviceItem.SilentInstall = ii.Attributes["SilentInstall"].Value;
                                    }
                                    catch
                                    {
                                        // A missing SilentInstall defaults to "Y".
                                        deviceItem.SilentInstall = "Y";
                                    }

                                }
                                // A package with no surviving File is skipped. Exceptions from the
                                // File loop are swallowed by the empty catch below, and processing
                                // continues with whatever was already set.
                                if (String.IsNullOrEmpty(deviceItem.RemoteFilePath))
                                {
                        
                                    Log.InfoFormat("No valid DUP file found for {0}",  deviceItem.packageID);
                                    continue;
                                }
                            }
                            catch { }




                            //Get the actual device IDs from the product catalog

                            var deviceID = xmlNode.Attributes["ID"].Value;
                            // Every catalogDevices entry with this ID contributes, and each of its
                            // identifiers becomes at most one PciInfo.
                            var found = false;
                            foreach (Device device in catalogDevices)
                            {
                                if (device.ID == deviceID)
                                {
                                    found = true;
                                    foreach (String pnpID in device.PnP)
                                    {
                                        PnpDevice.PciInfo pciItem = null;

                                        // Identifiers starting with * or ACPI, and every
                                        // identifier of an APP package, are stored whole as
                                        // vendorId. An empty identifier throws on [0] and drops
                                        // the whole package through the per-node catch.
                                        if (pnpID[0] == '*' || pnpID.ToUpper().StartsWith("ACPI") || deviceItem.ComponentType.ToUpper() == "APP")  // Software Inventory
                                        {
                                            pciItem = new PnpDevice.PciInfo();
                                            pciItem.vendorId = pnpID;
                                        }
                                        else if (deviceItem.ComponentType.ToUpper() == "FRMW")  // Standard Firmware Update
                                        {
                                            // For FRMW packages the identifier must read "deviceId
                                            // vendorId version"; with fewer than three parts only
                                            // this identifier is skipped. The firmware version
                                            // plus ".0" also replaces the package's driverVersion.
                                            pciItem = new PnpDevice.PciInfo();
                                            String[] pnpStrings = pnpID.Split(' ');
                                            try
                                            {
                                                pciItem.deviceId = pnpStrings[0];
                                                pciItem.vendorId = pnpStrings[1];
                                                pciItem.driverVersion = pnpStrings[2] + ".0";
                                                deviceItem.driverVersion = pnpStrings[2] + ".0";
                                            }
                                            catch
                                            {
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            // Other identifiers are treated as hardware IDs. The
                                            // text after the first backslash is split on &, and
                                            // each part keeps the text after its first underscore.
                                            // For example, "PCI\VEN_1111&DEV_2222&SUBSYS_33334444"
                                            // gives vendorId "1111", deviceId "2222", subDeviceId
                                            // "3333" and subVendorId "4444". Fewer than two parts
                                            // skips the identifier, and a third part shorter than
                                            // eight characters leaves the sub IDs unset.
                                            String pnpIDStr;
                                            if (pnpID.Contains(@"\"))
                                                pnpIDStr = pnpID.Split('\\')[1];
                                            else
                                                pnpIDStr = pnpID;


                                            var pnpValues = pnpIDStr.Split('&');

                                            if (pnpValues.Length < 2)
                                            {
                                                continue;
                                            }

                                            pciItem = new PnpDevice.PciInfo();
                                            if (pnpValues.Length > 0)
                                                pciItem.vendorId = pnpValues[0].Contains("_") ? pnpValues[0].Split('_')[1] : pnpValues[0];
                                            if (pnpValues.Length > 1)
                                                pciItem.deviceId = pnpValues[1].Contains("_") ? pnpValues[1].Split('_')[1] : pnpValues[1];
                                            if (pnpValues.Length > 2)
                                                try
                                                {
                                                    pciItem.subDeviceId = pnpValues[2].Contains("_") ? pnpValues[2].Split('_')[1].Substring(0, 4) : pnpValues[2].Substring(0, 4);
                                                    pciItem.subVendorId = pnpValues[2].Contains("_") ? pnpValues[2].Split('_')[1].Substring(4, 4) : pnpValues[2].Substring(4, 4);
                                                }
                                                catch { }

                                        }

                                        // The Device record's VendorVersion wins when non-empty.
                                        // Otherwise the package version is used, which for FRMW is
                                        // the firmware version just set.
                                        if (device.VendorVersion != null && device.VendorVersion != "")
                                            pciItem.driverVersion = device.VendorVersion;
                                        else
                                            pciItem.driverVersion = deviceItem.driverVersion;

                                        // Duplicates are judged on the four ID fields only, so a
                                        // later identifier with the same IDs but a different
                                        // version is dropped and the first version kept.
                                        bool foundDevice = false;
                                        foreach (PnpDevice.PciInfo pciInfo in deviceItem.pciInfo)
                                        {
                                            //Make sure there is no duplication
                                            if (pciInfo.vendorId == pciItem.vendorId
                                                && pciInfo.deviceId == pciItem.deviceId
                                                && pciInfo.subDeviceId == pciItem.subDeviceId
                                                && pciInfo.subVendorId == pciItem.subVendorId)
                                                foundDevice = true;
                                        }

                                        if (!foundDevice)
                                            deviceItem.pciInfo.Add(pciItem);
                                        }
                                }
                            }

                            // Non-BIOS packages with no matching Device are skipped. Matched ones
                            // are added only if they produced an identifier, and BIOS packages are
                            // added even without one.
                            if (!found && deviceItem.ComponentType.ToUpper() != "BIOS")
                            {
                                Log.InfoFormat("Unable to find SWB {0} for driver {1} in devices catalog.)", deviceItem.packageID, deviceItem.display);
                                continue;
                            }

                            else if (deviceItem.pciInfo.Count > 0 || deviceItem.ComponentType.ToUpper() == "BIOS")
                            {
                                deviceItem.catalogPosition = driverFeedPosition++;
                                ProductDeviceItems.Add(deviceItem);
                                Log.InfoFormat("Catalog contains Driver for this system: {0} {1} ({2})",deviceItem.packageID,deviceItem.display, deviceItem.driverVersion);
                                Log.InfoFormat("   Driver Rev: {0}", deviceItem.driverVersion);
                            }
                            
                            
                            // OS codes are split from the comma-separated OS attribute and filled
                            // in after the package has been added. A missing OS attribute ends in
                            // the per-node catch but leaves the already-added package in the
                            // result.
                            var oss = xmlNode.Attributes["OS"].Value;
                            var osList = oss.Split(',');
                            foreach (var os in osList)
                            {
                                var osIdentity = new Core.Drivers.Models.DeviceDrivers.SystemInformation.OSIdentification();
                                osIdentity.OSCode = os;
                                deviceItem.OSInfo.Add(osIdentity);
                            }

                        }
                        catch
                        {
                            Log.InfoFormat("Error reading catalog data for Driver for: {0})",xmlNode.Name);
                        }
                    }
                }
                Log.Info("Done Parsing.");
                return ProductDeviceItems;
            }
            catch (System.Exception ex)
            {
                Log.InfoFormat("Exception attempting to parse: {0}\n{1}", AppConstants.File.DevicesUri, ex);
            }
            // Reached only when the download or load throws outside the per-node handling.
            return null;
        }

        /// <summary>
        /// Removes leading '0' characters one at a time. An all-zero ID such as "000" ends empty,
        /// the next index throws and is caught, and "" is returned; null input is returned as null
        /// the same way.
        /// </summary>
        private String stripLeadingZeros(String rawSystemID)
        {
            try
            {
                while (rawSystemID[0] == '0')
                    rawSystemID = rawSystemID.Substring(1);
            }
            catch
            {
            }
            return rawSystemID;
        }
    }
}
