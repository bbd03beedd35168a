/*
 * Tests the self-upgrade and the admin tool. AppConfigUtil reads a four-line config from the test
 * server and decides whether an upgrade is due. UpgradeClient downloads an installer and refuses
 * it when the hash or signature check fails. The admin executable is started as a real process to
 * check how it moves the stored OOBE date.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Torritix.Updater.Core;
using Xunit;

namespace Torritix.Updater.Tests
{
    public class SelfUpgradeTests
    {
        private const string ConfigUrl = "http://updates.example/noauth/torritix_update_appconfig_v1.txt";
        private const string InstallerUrl = "http://updates.example/Downloads/TorritixUpdate.msi";
        private readonly TestServer _server = TestServer.Instance;

        [Fact]
        public void GetAppConfigReadsTheFourLines()
        {
            // In order, the lines are: available version, installer URL, 32-character hex hash,
            // and polling interval in minutes.
            _server.Add(ConfigUrl, "2.1.0.0\n" + InstallerUrl + "\n0123456789abcdef0123456789abcdef\n1440");

            AppConfig config = AppConfigUtil.GetAppConfig();

            Assert.Equal(new Version(2, 1, 0, 0), config.AvailableVersion);
            Assert.Equal(InstallerUrl, config.AppUrl);
            Assert.Equal("0123456789abcdef0123456789abcdef", config.AppHash);
            Assert.Equal(1440, config.PollingIntervalMin);
            Assert.True(AppConfigUtil.UpgradeIsRequired(config));
            config.AvailableVersion = typeof(AppConfigUtil).Assembly.GetName().Version;
            Assert.False(AppConfigUtil.UpgradeIsRequired(config));
        }

        /// <summary>
        /// Each case breaks one line: a version that does not parse, an https installer URL, a hash
        /// that is not 32 characters, an interval that is not a number, and a config cut to two
        /// lines. Every case must yield null.
        /// </summary>
        [Theory]
        [InlineData("two\n" + InstallerUrl + "\n0123456789abcdef0123456789abcdef\n1440")]
        [InlineData("2.1\nhttps://updates.example/Downloads/TorritixUpdate.msi\n0123456789abcdef0123456789abcdef\n1440")]
        [InlineData("2.1\n" + InstallerUrl + "\nshort\n1440")]
        [InlineData("2.1\n" + InstallerUrl + "\n0123456789abcdef0123456789abcdef\nsoon")]
        [InlineData("2.1\n" + InstallerUrl)]
        public void GetAppConfigRefusesABadLine(string config)
        {
            _server.Add(ConfigUrl, config);
            Assert.Null(AppConfigUtil.GetAppConfig());
        }

        [Theory]
        [InlineData(false, "Invalid hash for client upgrade.")]
        [InlineData(true, "Client upgrade is not torritix-signed.")]
        public void UpgradeClientRefusesAWrongOrUnsignedInstaller(bool hashMatches, string refusal)
        {
            byte[] installer = { 1, 2, 3, 4 };
            _server.Add(InstallerUrl, installer);
            // The right hash is the MD5 as 32 uppercase hex digits: BitConverter gives 01-02-…,
            // and the dashes are dropped. The wrong hash is 32 zeros, so only its content differs,
            // not its length.
            string hash = hashMatches ? BitConverter.ToString(MD5.Create().ComputeHash(installer)).Replace("-", "") : new string('0', 32);
            // Relative (to the test's folder): under Mono the installer path check refuses an absolute Linux path.
            string downloads = AppConstants.File.DownloadsPath = "upgrade-" + Guid.NewGuid().ToString("N");
            string log = Path.Combine(AppConstants.File.LogPath, "Service.log");
            // The log length before the call, so that LogSince reads only what this upgrade
            // writes.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            try
            {
                // These four bytes pass the hash check when it matches but are no signed
                // installer, so each case stops at one of the two checks and leaves no file
                // behind.
                bool started = AppConfigUtil.UpgradeClient(new AppConfig { AvailableVersion = new Version(9, 0), AppUrl = InstallerUrl, AppHash = hash });

                Assert.False(started);
                string text = Helpers.LogSince(log, start);
                Assert.Contains("Download complete.", text);
                Assert.Contains(refusal, text);
                Assert.Empty(Directory.GetFiles(downloads, "*", SearchOption.AllDirectories));
            }
            finally
            {
                Directory.Delete(downloads, true);
            }
        }
    }

    public class AdminTests
    {
        [Fact]
        public void AdminMovesARecentOobeDateBack()
        {
            // Two days ago, so the stored date counts as recent.
            RegistryHelper.SaveSetting(AppConstants.ConfigKey.OobeDate, DateTime.Now.AddDays(-2));
            string exe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), AppConstants.File.WinSvcAdminExe);

            using (Process admin = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }))
                Assert.True(admin.WaitForExit(60000));

            DateTime oobeDate = RegistryHelper.GetSetting(AppConstants.ConfigKey.OobeDate, DateTime.Now);
            // The admin tool is expected to set the date to about 14 days back. The range allows
            // 0.1 day (2.4 hours) either side.
            Assert.InRange(oobeDate, DateTime.Now.AddDays(-14.1), DateTime.Now.AddDays(-13.9));
        }
    }
}
