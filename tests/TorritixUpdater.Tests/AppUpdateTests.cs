/*
 * Tests the application-update path against catalogs served by the shared TestServer. A product
 * catalog and a default catalog are merged into one manifest for the running OS, new updates are
 * picked by comparing against a caller's version, installed apps are looked up in the uninstall
 * registry keys, and AppsVersion compares dotted versions. xUnit builds a new instance for each
 * test, so the constructor serves both catalogs again before every test. Catalog and App build the
 * XML that the repository reads.
 */
using System.Linq;
using Microsoft.Win32;
using Torritix.Updater.WindowsService;
using Torritix.Updater.WindowsService.DownloadManagerApps;
using Xunit;

namespace Torritix.Updater.Tests
{
    public class AppUpdateTests
    {
        private const string Catalogs = "http://updates.example/Applications/catalogs/";

        public AppUpdateTests()
        {
            ServeCatalogs();
        }

        internal static void ServeCatalogs()
        {
            // W764 plus the code that MiscUtils gives for the running OS, so that these apps fit
            // whatever machine runs the tests.
            string os = "W764," + MiscUtils.GetTorritixOsVersion();
            // OLD targets only WXPH and is expected to be dropped. TOOL appears here at 1.2 and in
            // Default.xml at 1.5.
            TestServer.Instance.Add(Catalogs + "xps.xml", Catalog(App("TOOL", "Torritix Tool", "1.2", os) + App("OLD", "Old Tool", "9.0", "WXPH")));
            TestServer.Instance.Add(Catalogs + "Default.xml", Catalog(App("TOOL", "Torritix Tool", "1.5", os) + App("HELPER", "Helper", "1.0", os)));
        }

        [Fact]
        public void ProductAndDefaultCatalogsMergeToTheNewestAppsForThisOs()
        {
            ApplicationManifestContract manifest = ApplicationsUpdatesRepository.GetProductUpdates("xps");

            // TOOL comes from Default.xml at 1.5 rather than from the product's 1.2, and HELPER
            // comes only from Default.xml. The expected order is part of the check.
            Assert.Equal(new[] { "TOOL 1.5", "HELPER 1.0" }, manifest.Applications.Select(a => a.ApplicationId + " " + a.ApplicationVersion));
            // The path is the FileName that App writes, and SilentInstall="Y" becomes
            // IsSilentInstall.
            Assert.Equal("tool/TOOL_1.5.exe", manifest.Applications[0].Files.Single().SourceFilenameRelative);
            Assert.True(manifest.Applications[0].IsSilentInstall);
        }

        [Fact]
        public void AMissingDefaultCatalogFailsTheCheckAndOneWithoutAProductLeavesTheProductsApps()
        {
            try
            {
                lock (TestServer.Instance.Files)
                    TestServer.Instance.Files.Remove(Catalogs + "Default.xml");
                // Without Default.xml the whole check gives null, not the product's own apps. A
                // Default.xml with no Product element leaves only the product catalog's TOOL 1.2.
                Assert.Null(ApplicationsUpdatesRepository.GetProductUpdates("xps"));

                TestServer.Instance.Add(Catalogs + "Default.xml", "<Catalog />");
                Assert.Equal(new[] { "TOOL 1.2" }, ApplicationsUpdatesRepository.GetProductUpdates("xps").Applications.Select(a => a.ApplicationId + " " + a.ApplicationVersion));
            }
            finally
            {
                ServeCatalogs();
            }
        }

        [Fact]
        public void NewUpdatesAreThoseNewerThanTheCallersVersion()
        {
            var manager = new ApplicationsUpdatesManager();

            // The caller reports tool at 1.0, so the merged 1.5 counts as new. At 1.5 nothing is
            // newer and the result is null.
            ApplicationManifestContract newer = manager.CheckForNewUpdates("XPS 13 9343", "us", "tool", "1.0", "W764");

            Assert.Equal("1.5", newer.Applications.Single().ApplicationVersion);
            Assert.Null(manager.CheckForNewUpdates("XPS 13 9343", "us", "tool", "1.5", "W764"));
        }

        [Fact]
        public void AnInstalledAppNeedsTheUpdateOnlyWhenItsVersionIsOlder()
        {
            // One entry goes under the 64-bit uninstall key and one under the 32-bit key, so both
            // are searched. The finally block deletes both.
            string key = ApplicationsConstants.ConfigKey.uninstall64RegKey + @"\torritixtooltest", key32 = ApplicationsConstants.ConfigKey.uninstall32RegKey + @"\torritixhelpertest";
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", "Torritix Tool");
                entry.SetValue("DisplayVersion", "1.2");
            }
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(key32))
            {
                entry.SetValue("DisplayName", "Torritix Helper");
                entry.SetValue("DisplayVersion", "1.0");
            }
            try
            {
                Assert.True(ApplicationsUpdatesRepository.checkAppNeedsUpdate("Torritix Tool", "1.5"));
                Assert.True(ApplicationsUpdatesRepository.checkAppNeedsUpdate("Torritix Helper", "2.0"));
                Assert.False(ApplicationsUpdatesRepository.checkAppNeedsUpdate("Torritix Tool", "1.2.0.0"));
                Assert.False(ApplicationsUpdatesRepository.checkAppNeedsUpdate("Not Installed", "1.5"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key);
                Registry.LocalMachine.DeleteSubKeyTree(key32);
            }
        }

        [Fact]
        public void AppsVersionsCompareByNumberPartByPart()
        {
            Assert.True(new AppsVersion("1.9").IsLessThan("1.10"));
            Assert.True(new AppsVersion("2.0.1").IsGreaterThan("2.0.0.9"));
            Assert.True(new AppsVersion("3.1").IsEqual("3.1.0.0"));
            Assert.True(new AppsVersion("1.0").IsLessThan("2"));
            Assert.True(new AppsVersion("1.2").IsLessThan("1.3b"));
        }

        private static string Catalog(string applications)
        {
            return "<Product ID=\"P1\" Name=\"XPS\" Image=\"xps.png\" PublishDate=\"1/2/2026\"><Applications>" + applications + "</Applications></Product>";
        }

        private static string App(string id, string title, string version, string os)
        {
            // {0} is the id, reused in ID, the file ID and the file name; {1} is the title and
            // description; {2} is the version; {3} is the comma-separated OS codes. For example,
            // TOOL at 1.5 gives ID TOOL-1.5 and file tool/TOOL_1.5.exe.
            return string.Format("<Application Category=\"Utility\" Description=\"{1}\" AppID=\"{0}\" Title=\"{1}\" Version=\"{2}\" Importance=\"Urgent\" ID=\"{0}-{2}\" " +
                "IsNotificationRequired=\"N\" SilentInstall=\"Y\" MarketingMessage=\"\" OS=\"{3}\" Region=\"US,EU\">" +
                "<File Checksum=\"0123\" FileFormat=\"exe\" ID=\"F-{0}\" SizeInKB=\"10\" FileName=\"tool/{0}_{2}.exe\" /></Application>", id, title, version, os);
        }
    }
}
