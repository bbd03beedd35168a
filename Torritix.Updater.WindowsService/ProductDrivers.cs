/*
 * Runs one update check: it scans installed drivers, picks the catalog product for this platform,
 * loads that product's device and driver catalogs, and compares them with the scan through the
 * inherited MapScannedDrivers and MapScannedApps. Each catalog step feeds the next, so an empty
 * product ID or a null catalog list stops the check and returns null.
 */
using System.Management;
using System.Collections.Generic;
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ServiceModel;
using Torritix.Updater.Core;
using Torritix.Updater.WindowsService.Scanning;
using static Torritix.Updater.Core.Drivers.Models.DeviceDrivers;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace Torritix.Updater.WindowsService
{
    public class ProductDrivers : AbstractProductDrivers
    {
        private static readonly log4net.ILog Log = Torritix.Updater.Core.Logging.GetWinServiceLogger();

        public  List<PnpDevice> GetDriversByScan()
        {
            Log.Info("Scanning system for drivers.");
            var scan = DeviceDriversScanner.GetDeviceDrivers();

            Log.InfoFormat("Found {0} drivers on the system.", scan.pnpDevices.Count);

            var productAdapter = new ProductDevicesDataAdapter();
            // The scanned BIOS product name is used only for name scoring, when the platform ID
            // does not pick exactly one product.
            var productName = productAdapter.GetProductCandidate(scan.systemInformation.productName);
            Log.InfoFormat("Product Name: {0}", scan.systemInformation.productName);

            if (productName == "")
            {
                Log.ErrorFormat("No catalog found for this platform: {0}", scan.systemInformation.productName);
                return null;
            }

            // The same product ID selects both catalogs, and the device list is what links driver
            // packages to hardware identifiers.
            var remoteDevices = productAdapter.GetDevicesForProduct(productName);
            if (remoteDevices == null)
                return null;
            Log.InfoFormat("Found {0} devices in the catalog.", remoteDevices.Count);

            Log.Info("Parsing catalog xml file for drivers.");
            var remoteDeviceDrivers = productAdapter.GetDevicesFromCatalog(productName, remoteDevices);
            if (remoteDeviceDrivers == null)
                return null;
            Log.InfoFormat("Found {0} drivers in the catalog.", remoteDeviceDrivers.Count);

            Log.Info("Searching for drivers to be updated.");
            var outOfDate = MapScannedDrivers(scan, remoteDeviceDrivers);
            Log.InfoFormat("Found {0} drivers that need to be updated.", outOfDate.Count);


            Log.Info("Searching for apps to be updated.");
            var outOfDateApp = MapScannedApps(remoteDeviceDrivers);

            // App updates are appended after driver updates, so drivers come first in the returned
            // list.
            if (outOfDateApp != null && outOfDateApp.Count > 0)
            {
                if (outOfDate == null)
                    outOfDate = new List<PnpDevice>();

                foreach(var app in outOfDateApp)
                {
                    Log.InfoFormat("Found App {0} needs to be updated to version: {1}", app.display, app.driverVersion);
                    outOfDate.Add(app);
                }
            }



            return outOfDate;

        }
    }
}
