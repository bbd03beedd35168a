/*
 * Tests the driver scan. ProductDevicesDataAdapter picks a product from the BIOS name and reads
 * its gzip catalogs from the test server. The Drivers subclass exposes AbstractProductDrivers'
 * matching, which pairs scanned PCI devices with catalog drivers and offers only those that are
 * newer, fit the scanned OS and are not installed yet. Scan, Scanned and Catalog build entries by
 * hand, so each matching rule is tested alone. Before each test the constructor serves the
 * catalogs and package files, then resets the install history and the criticality setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Torritix.Updater.Core;
using Torritix.Updater.Core.Drivers.Models;
using Torritix.Updater.WindowsService;
using Torritix.Updater.WindowsService.DownloadManagerApps;
using Xunit;
using OSIdentification = Torritix.Updater.Core.Drivers.Models.DeviceDrivers.SystemInformation.OSIdentification;
using PnpDevice = Torritix.Updater.Core.Drivers.Models.DeviceDrivers.PnpDevice;

namespace Torritix.Updater.Tests
{
    public class ScanTests
    {
        private const string Dups = "https://updates-cdn.example/Downloads/";
        private readonly TestServer _server = TestServer.Instance;

        /// ProductDrivers' own matching, as GetDriversByScan runs it after the device scan.
        private class Drivers : AbstractProductDrivers
        {
            public List<PnpDevice> Map(DeviceDrivers scan, List<PnpDevice> catalog) { return MapScannedDrivers(scan, catalog); }
            public List<PnpDevice> Apps(List<PnpDevice> catalog) { return MapScannedApps(catalog); }
        }

        public ScanTests()
        {
            _server.AddGzip("http://updates.example/Catalog/Products.gz", @"<Catalog>
  <Product ID=""INSP5558"" Name=""Inspiron 5558"" BiosSysID=""0624_0625"" />
  <Product ID=""XPS9343"" Name=""XPS 13 9343"" BiosSysID=""0665"" />
</Catalog>");
            // AUD01's PnP string carries vendor, device and subsystem. NET01 appears only as a
            // package code, with vendor and device and an empty version.
            _server.AddGzip("http://updates.example/Catalog/Devices/XPS9343.gz", @"<Product CatalogVersion=""3"" CatalogReleaseDate=""1/2/2026"" CatalogReleaseTime=""10:00"">
  <Devices><Device DriverID=""AUD01"" Version=""10.1.0.0"" PnP=""PCI\VEN_8086&amp;DEV_1234&amp;SUBSYS_56781028"" /></Devices>
  <Packages><PnP DriverID=""NET01"" Version="""" Code=""PCI\VEN_10EC&amp;DEV_8168"" /></Packages>
</Product>");
            // AUD01 names its file by Folder and File, while OPT01 and NET01 use one FileName
            // path. AUD01 is Urgent, NET01 Recommended and OPT01 Optional.
            _server.AddGzip("http://updates.example/Catalog/Drivers/XPS9343.gz", @"<Product CatalogVersion=""3"" CatalogReleaseDate=""1/2/2026"" CatalogReleaseTime=""10:00""><Drivers>
  <Driver ID=""AUD01"" Title=""Audio"" Version=""10.1.0.0"" Type=""DRVR"" Importance=""Urgent"" OS=""W764,W864"" Released=""1/2/2026"">
    <File Folder=""FOLDER1"" File=""Audio_AUD01.exe"" Checksum=""0123"" Size=""1000"" SilentInstall=""Y"" /></Driver>
  <Driver ID=""OPT01"" Title=""Optional tool"" Version=""1.0"" Type=""DRVR"" Importance=""Optional"" OS=""W764""><File FileName=""FOLDER1/OPT01.exe"" /></Driver>
  <Driver ID=""NET01"" Title=""Network"" Version=""2.0"" Type=""DRVR"" Importance=""Recommended"" OS=""W764""><File FileName=""FOLDER2/Network_NET01.exe"" /></Driver>
</Drivers></Product>");
            _server.Add(Dups + "FOLDER1/Audio_AUD01.exe", "audio");
            _server.Add("https://downloads.example/FOLDER2/Network_NET01.exe", "network");
            // An empty history means no driver counts as installed. Criticality 2 keeps Urgent and
            // Recommended drivers, as the catalog test shows before it lowers the setting to 1.
            State.Default.SuccessfulDUPInstalls = new StringCollection();
            RegistryHelper.SaveSetting(AppConstants.ConfigKey.Criticality, 2);
        }

        [Fact]
        public void ProductIsPickedByTheBiosNameOrNotAtAll()
        {
            var adapter = new ProductDevicesDataAdapter();
            Assert.Equal("XPS9343", adapter.GetProductCandidate("XPS 13 9343"));
            // A name matching no product gives an empty string, not null. A name that shares only
            // the number 9343 still picks XPS9343.
            Assert.Equal("", adapter.GetProductCandidate("Unknown Box"));
            Assert.Equal("XPS9343", adapter.GetProductCandidate("Mini 9343"));
        }

        [Fact]
        public void CatalogsGiveTheDriversInCatalogOrderAndTheScanMatchesThem()
        {
            var adapter = new ProductDevicesDataAdapter();
            List<DeviceDrivers.Device> devices = adapter.GetDevicesForProduct("XPS9343");
            List<PnpDevice> drivers = adapter.GetDevicesFromCatalog("XPS9343", devices);

            // OPT01, which no device entry names, is left out, and the rest keep catalog order.
            Assert.Equal(new[] { "AUD01", "NET01" }, drivers.Select(d => d.packageID));
            Assert.Equal("FOLDER1/Audio_AUD01.exe", drivers[0].RemoteFilePath);
            PnpDevice.PciInfo pci = drivers[0].pciInfo.Single();
            // The subsystem 56781028 from SUBSYS_56781028 splits into sub-device 5678 and
            // sub-vendor 1028.
            Assert.Equal(new[] { "8086", "1234", "5678", "1028" }, new[] { pci.vendorId, pci.deviceId, pci.subDeviceId, pci.subVendorId });

            DeviceDrivers scan = Scan("W764", Scanned("10EC", "8168", null, null, "1.5"), Scanned("8086", "1234", "5678", "1028", "9.0.0.0"));
            List<PnpDevice> updates = new Drivers().Map(scan, drivers);

            Assert.Equal(new[] { "AUD01", "NET01" }, updates.Select(d => d.packageID));
            // The base URL follows how the catalog names the file: AUD01's Folder and File go
            // under the Dups base, and NET01's FileName goes under downloads.example.
            Assert.Equal(Dups + "FOLDER1/Audio_AUD01.exe", updates[0].DownloadUrl);
            Assert.Equal("https://downloads.example/FOLDER2/Network_NET01.exe", updates[1].DownloadUrl);
            Assert.Equal("8086.1234.5678.1028", updates[0].pnpIdString);

            RegistryHelper.SaveSetting(AppConstants.ConfigKey.Criticality, 1);
            // At criticality 1 only the Urgent AUD01 is left, because NET01 is Recommended.
            Assert.Equal(new[] { "AUD01" }, adapter.GetDevicesFromCatalog("XPS9343", devices).Select(d => d.packageID));

            drivers.ForEach(d => d.catalogPosition = 0);
            List<PnpDevice> atPositionZero = null;
            // The mapping runs on a background thread, so Join can bound it and the test fails
            // rather than waits if ordering entries that all have position 0 does not end.
            var map = new Thread(() => atPositionZero = new Drivers().Map(scan, drivers)) { IsBackground = true };
            map.Start();
            Assert.True(map.Join(60000), "the drivers at catalog position 0 are put in order");
            Assert.Equal(2, atPositionZero.Count);
        }

        [Theory]
        [InlineData("W764", "9.0.0.0", false, true)]
        [InlineData("W764", "10.1.0.0", false, false)]
        [InlineData("W764", "11.0", false, false)]
        [InlineData("W864", "9.0.0.0", false, false)]
        [InlineData("W764", "9.0.0.0", true, false)]
        public void ADriverIsOfferedOnlyWhenNewerForThisOsAndNotInstalledYet(string osCode, string scannedVersion, bool installedBefore, bool offered)
        {
            // A driver counts as installed once its RemoteFilePath is in SuccessfulDUPInstalls.
            if (installedBefore)
                State.Default.SuccessfulDUPInstalls.Add("FOLDER1/Audio_AUD01.exe");
            PnpDevice audio = Catalog("AUD01", "10.1.0.0", osCode, "FOLDER1/Audio_AUD01.exe", new PnpDevice.PciInfo { vendorId = "8086", deviceId = "1234", subDeviceId = "5678", subVendorId = "1028", driverVersion = "10.1.0.0" });

            List<PnpDevice> updates = new Drivers().Map(Scan("W764", Scanned("8086", "1234", "5678", "1028", scannedVersion)), new List<PnpDevice> { audio });

            Assert.Equal(offered ? new[] { "AUD01" } : new string[0], updates.Select(d => d.packageID));
        }

        /// Without a valid catalog version the release dates are compared: a catalog date older than
        /// the cut-off, or a scanned date that is not a WMI date (the scan's default), offers nothing.
        [Theory]
        [InlineData("1/1/2009")]
        [InlineData("1/2/2026")]
        public void ADriverWithoutAVersionIsNotOfferedWhenTheReleaseDatesCannotBeCompared(string released)
        {
            PnpDevice audio = Catalog("AUD01", "", "W764", "FOLDER1/Audio_AUD01.exe", new PnpDevice.PciInfo { vendorId = "8086", deviceId = "1234", subDeviceId = "5678", subVendorId = "1028", driverVersion = "" });
            audio.releaseDate = released;
            PnpDevice scanned = Scanned("8086", "1234", "5678", "1028", "9.0.0.0");
            // Replaces the WMI date that Scanned sets, so the scanned side carries a date in
            // another form.
            scanned.releaseDate = "5/19/2011";

            Assert.Empty(new Drivers().Map(Scan("W764", scanned), new List<PnpDevice> { audio }));
        }

        [Fact]
        public void AFourPartMatchWinsOverANewerTwoPartMatch()
        {
            PnpDevice exact = Catalog("AUD01", "10.1.0.0", "W764", "FOLDER1/Audio_AUD01.exe", new PnpDevice.PciInfo { vendorId = "8086", deviceId = "1234", subDeviceId = "5678", subVendorId = "1028", driverVersion = "10.1.0.0" });
            PnpDevice generic = Catalog("GEN01", "12.0", "W764", "FOLDER1/Audio_AUD01.exe", new PnpDevice.PciInfo { vendorId = "8086", deviceId = "1234", subDeviceId = "0000", subVendorId = "0000", driverVersion = "12.0" });

            // The generic entry has zero subsystem ids, the newer 12.0, and comes first, yet only
            // the exact four-id match AUD01 is offered.
            List<PnpDevice> updates = new Drivers().Map(Scan("W764", Scanned("8086", "1234", "5678", "1028", "9.0")), new List<PnpDevice> { generic, exact });

            Assert.Equal(new[] { "AUD01" }, updates.Select(d => d.packageID));
        }

        [Fact]
        public void AnAppInADriverCatalogIsOfferedWhenItsInstalledVersionIsOlder()
        {
            const string uninstall = @"software\Microsoft\Windows\CurrentVersion\Uninstall";
            // The installed version is 1.0.0, under a subkey named like the catalog entry's
            // vendorId.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(uninstall + @"\{torritix-test-app}"))
                key.SetValue("DisplayVersion", "1.0.0");
            _server.Add(Dups + "APPS/app.exe", "app");
            try
            {
                // For this APP entry, vendorId carries the uninstall subkey name, the only link to
                // the registry entry above. Its OS list includes the running OS's code.
                PnpDevice app = Catalog("APP01", "2.0", "W764," + MiscUtils.GetTorritixOsVersion(), "APPS/app.exe", new PnpDevice.PciInfo { vendorId = "{torritix-test-app}", driverVersion = "2.0" });
                app.ComponentType = "APP";

                // The installed 1.0.0 is older than 2.0, so the app is offered.
                Assert.Equal(new[] { "APP01" }, new Drivers().Apps(new List<PnpDevice> { app }).Select(d => d.packageID));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(uninstall + @"\{torritix-test-app}");
            }
        }

        private static DeviceDrivers Scan(string osCode, params PnpDevice[] devices)
        {
            // Single requires exactly one OS entry for the code. The scan then carries that OS's
            // architecture and version numbers rather than the code itself.
            var os = OperatingSystemsMap.OperatingSystems.Single(o => o.OSCode == osCode);
            return new DeviceDrivers
            {
                systemInformation = new DeviceDrivers.SystemInformation { productName = "XPS 13 9343",
                    osIdentification = new OSIdentification { architecture = os.Architecture, majorVersion = os.MajorVersion, minorVersion = os.MinorVersion } },
                pnpDevices = devices.ToList()
            };
        }

        private static PnpDevice Scanned(string vendor, string device, string subDevice, string subVendor, string version)
        {
            // WMI datetime form: yyyyMMddHHmmss.ffffff followed by a UTC offset.
            return new PnpDevice { display = "Scanned " + device, driverVersion = version, releaseDate = "20100101000000.000000-000",
                pciInfo = new List<PnpDevice.PciInfo> { new PnpDevice.PciInfo { vendorId = vendor, deviceId = device, subDeviceId = subDevice, subVendorId = subVendor } } };
        }

        /// A catalog driver as GetDevicesFromCatalog makes it (catalog positions count from 1).
        private static PnpDevice Catalog(string id, string version, string osCodes, string file, PnpDevice.PciInfo pci)
        {
            // Each comma-separated code becomes one OSIdentification holding only that code, so
            // "W764,W864" gives two.
            return new PnpDevice { packageID = id, catalogPosition = 1, display = id, driverVersion = version, ComponentType = "DRVR", Criticality = "Urgent", RemoteFilePath = file,
                releaseDate = "1/2/2026", pciInfo = new List<PnpDevice.PciInfo> { pci },
                OSInfo = osCodes.Split(',').Select(c => new OSIdentification { OSCode = c }).ToList() };
        }
    }
}
