/*
 * Tests the two download paths. The first is the DownloadManager singleton, which takes PnpDevice
 * packages and reports through DownloadCompleted. The second is ApplicationsDownloadManager, which
 * fetches application files for each client, lists, pauses, resumes and cancels jobs per client,
 * and reports finished jobs to connected AppsClient sessions. The last test saves a download list
 * through State and reloads it, then checks that a job recovered by a fresh MsBitsWrapper is
 * linked back to its package. Files come from the shared TestServer into a fresh temporary folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Torritix.Updater.Core;
using Torritix.Updater.WindowsService;
using Torritix.Updater.WindowsService.DownloadManagerApps;
using Torritix.Updater.WindowsService.DownloadManagerImpl;
using Xunit;
using PnpDevice = Torritix.Updater.Core.Drivers.Models.DeviceDrivers.PnpDevice;

namespace Torritix.Updater.Tests
{
    public class DownloadTests
    {
        private readonly TestServer _server = TestServer.Instance;

        internal static PnpDevice Driver(string packageId, string file)
        {
            return new PnpDevice { packageID = packageId, display = packageId, pnpIdString = "PCI." + packageId, Criticality = "Urgent", ComponentType = "DRVR",
                driverVersion = "1.0", RemoteFilePath = "FOLDER/" + file, DownloadUrl = "http://downloads.example/FOLDER/" + file, SilentInstall = "Y" };
        }

        [Fact]
        public void DownloadManagerDeliversAPackageAfterOneThatFails()
        {
            AppConstants.File.DownloadsPath = Helpers.NewTempDir();
            // Only good's URL is put on the server and missing's never is, so its download fails.
            PnpDevice missing = Driver("MISS1", "missing.exe"), good = Driver("GOOD1", "good.exe");
            _server.Add(good.DownloadUrl, "driver package");
            // Collects what the event reports, so that the test can wait for it with a timeout.
            var completed = new BlockingCollection<IDownloadObject>();
            EventHandler<OnDownloadCompletedEventArgs> handler = (s, e) => completed.Add(e.DownloadObject);
            IDownloadManager manager = DownloadManager.Instance;
            manager.DownloadCompleted += handler;
            try
            {
                manager.Initialize();
                manager.QueueForDownload(missing);
                manager.QueueForDownload(good);
                manager.PingWorkingThread();

                IDownloadObject item;
                Assert.True(completed.TryTake(out item, 60000));
                // The first completion reported is the package queued after the failing one. The
                // failed download does not come through DownloadCompleted first.
                Assert.Equal("GOOD1", item.PId);
                Assert.Equal(GenericDownloadState.Acknowledged, item.State);
                // 14 bytes is the length of "driver package".
                Assert.Equal(14UL, item.BytesTransferred);
                Assert.Equal("driver package", File.ReadAllText(good.LocalDestinationFile));
                // The package whose download failed can be queued again.
                Assert.True(State.Default.Downloads.CanAdd(missing));
            }
            finally
            {
                // The manager is a singleton, so the handler is removed to stop it feeding this
                // collection during later tests.
                manager.DownloadCompleted -= handler;
            }
        }

        [Fact]
        public void ApplicationDownloadsAreListedAndCancelledPerClient()
        {
            ApplicationsConstants.File.DownloadsPath = Helpers.NewTempDir();
            _server.Add("http://updates.example/Applications/downloads/apps/tool.exe", "application");
            var downloads = new ApplicationsDownloadManager();

            var app = App("TOOL", "apps/tool.exe");
            downloads.DownloadApplication("clientA", app);
            // DownloadFilepath is polled until the file appears, and it must lie under the
            // applications downloads folder.
            Helpers.WaitFor(() => File.Exists(app.DownloadFilepath), "the application's file");
            Assert.Equal("application", File.ReadAllText(app.DownloadFilepath));
            Assert.StartsWith(ApplicationsConstants.File.DownloadsPath, app.DownloadFilepath);

            downloads.DownloadApplication("clientA", App("A1", "apps/a1-missing.exe"));
            downloads.DownloadApplication("clientB", App("B1", "apps/b1-missing.exe"));
            List<ApplicationDownloadJobContract> jobsOfA = downloads.GetAllDownloadJobsForWCFClient("clientA");
            // Only A's unfinished job is listed; the finished TOOL job and B's job are not. The
            // Substring drops the server prefix, so only the relative path is compared.
            Assert.Equal(new[] { "apps/a1-missing.exe" }, jobsOfA.Select(j => j.Files[0].SourcePath.Substring(j.Files[0].SourcePath.IndexOf("apps/"))));

            // Cancelling takes the list returned for one client, and afterwards both clients'
            // lists are empty.
            downloads.CancelCurrentJobs(jobsOfA);
            downloads.CancelCurrentJobs(downloads.GetAllDownloadJobsForWCFClient("clientB"));
            Assert.Empty(downloads.GetAllDownloadJobsForWCFClient("clientA"));
            Assert.Empty(downloads.GetAllDownloadJobsForWCFClient("clientB"));

            var outside = App("EVIL", "apps/evil.exe");
            // A destination outside the downloads folder is refused with ArgumentException.
            outside.Files[0].DestinationPath = Path.Combine(Path.GetTempPath(), "evil.exe");
            Assert.Throws<ArgumentException>(() => downloads.DownloadApplication("clientA", outside));
        }

        [Fact]
        public void ApplicationDownloadsAreReportedToEachClientOnceAllHaveTransferred()
        {
            ApplicationsConstants.File.DownloadsPath = Helpers.NewTempDir();
            const string apps = "http://updates.example/Applications/downloads/apps/";
            foreach (string name in new[] { "t1", "t2", "u1" })
                _server.Add(apps + name + ".exe", name);
            var downloads = new ApplicationsDownloadManager();
            AppsClient clientT = new AppsClient(), clientU = new AppsClient();
            var sessions = new[] { clientT.Connect("clientT"), clientU.Connect("clientU") };
            // With the gate reset, requests under apps are held on the server. The wait below sees
            // this as all three jobs in the connecting state.
            _server.HeldUrl = apps;
            _server.Gate.Reset();
            try
            {
                ApplicationContract t1 = App("T1", "apps/t1.exe");
                downloads.DownloadApplication("clientT", t1);
                downloads.DownloadApplication("clientT", App("T2", "apps/t2.exe"));
                downloads.DownloadApplication("clientU", App("U1", "apps/u1.exe"));
                Helpers.WaitFor(() => downloads.GetAllDownloadJobsForWCFClient("clientT").Concat(downloads.GetAllDownloadJobsForWCFClient("clientU"))
                    .Count(j => j.Status == "BG_JOB_STATE_CONNECTING") == 3, "the three requests");
                var t2 = downloads.GetAllDownloadJobsForWCFClient("clientT").Where(j => j.Files[0].SourcePath.EndsWith("t2.exe")).ToList();
                // t2 is paused before the gate opens, so t1 and u1 can finish while t2 waits.
                downloads.PauseCurrentJobs(t2);
                _server.Gate.Set();
                // Waits until u1 has transferred and exactly one of T's jobs, the paused t2, has
                // not.
                Helpers.WaitFor(() => downloads.GetAllDownloadJobsForWCFClient("clientU").All(j => j.Status == "BG_JOB_STATE_TRANSFERRED")
                    && downloads.GetAllDownloadJobsForWCFClient("clientT").Count(j => j.Status != "BG_JOB_STATE_TRANSFERRED") == 1, "t1 and u1");
                downloads.ResumeSuspendedJobs(t2);

                List<ApplicationDownloadJobContract> reportT, reportU;
                // Each client gets one report. T's report holds both t1 and t2, so it is sent only
                // once all of T's jobs are done; U's report holds only u1. OrderBy keeps the check
                // independent of job order.
                Assert.True(clientT.Statuses.TryTake(out reportT, 60000));
                Assert.True(clientU.Statuses.TryTake(out reportU, 60000));
                Assert.Equal(new[] { "t1.exe", "t2.exe" }, reportT.Select(j => Path.GetFileName(j.Files[0].SourcePath)).OrderBy(f => f));
                Assert.Equal(new[] { "u1.exe" }, reportU.Select(j => Path.GetFileName(j.Files[0].SourcePath)));
                Helpers.WaitFor(() => File.Exists(t1.DownloadFilepath), "t1's file");
            }
            finally
            {
                // Releases the hold so that later requests are served, then closes both client
                // sessions.
                _server.HeldUrl = null;
                _server.Gate.Set();
                foreach (var session in sessions)
                    session.Dispose();
            }
        }

        internal static ApplicationContract App(string id, string file)
        {
            // One file per app. Its relative path is joined to the server's Applications/downloads
            // base, so apps/t1.exe is fetched from there.
            return new ApplicationContract { ApplicationId = id, ApplicationName = id, ApplicationVersion = "2.0", GlobalID = id,
                Files = new List<ApplicationFileContract> { new ApplicationFileContract { FileId = id, SourceFilenameRelative = file } } };
        }

        [Fact]
        public void SavedDownloadsLinkTheJobsThatARestartRecovers()
        {
            AppConstants.File.DownloadsPath = Helpers.NewTempDir();
            PnpDevice device = Driver("SAVE1", "saved.exe");
            // DownloadManager also serves as the callback target of the transport.
            var transport = (IDownloadTransportCallbacks)DownloadManager.Instance;
            var bits = new MsBitsWrapper();
            bits.Initialize(transport);
            IDownloadObject job = bits.CreateJob(device, device.LocalDestinationFile);
            var downloads = new DownloadListWrapper();
            downloads.Add(job);
            DownloadListWrapper previous = State.Default.Downloads;
            try
            {
                State.Default.Downloads = downloads;
                State.Default.Save();
                // Save followed by Reload replaces State.Default.Downloads with a new list read
                // back from storage, as NotSame checks.
                State.Default.Reload();

                Assert.NotSame(downloads, State.Default.Downloads);
                // A second wrapper's Initialize returns the jobs it finds. This one is picked by
                // BigId and has no linked device yet.
                IDownloadObject recovered = new MsBitsWrapper().Initialize(transport).Single(d => d.BigId == job.BigId);
                Assert.Null(recovered.LinkedPnpDevice);
                // AddRecoveredItems matches the job against the reloaded list and links back the
                // device, with the package id and URL that were saved.
                State.Default.Downloads.AddRecoveredItems(new List<IDownloadObject> { recovered });
                Assert.Equal("SAVE1", recovered.LinkedPnpDevice.packageID);
                Assert.Equal(device.DownloadUrl, recovered.LinkedPnpDevice.DownloadUrl);

                var serializer = new XmlSerializer(typeof(DownloadListWrapper[]));
                var written = new StringWriter();
                // The same list is written twice as an array and then round-tripped. Each copy
                // must still carry its own _pnpDeviceMap element.
                serializer.Serialize(written, new[] { downloads, downloads });
                var rewritten = new StringWriter();
                serializer.Serialize(rewritten, serializer.Deserialize(new StringReader(written.ToString())));
                Assert.Equal(2, Regex.Matches(rewritten.ToString(), "<_pnpDeviceMap>").Count);
            }
            finally
            {
                // Removes the BITS job and puts back the download list that the other tests use.
                job.Delete();
                State.Default.Downloads = previous;
            }
        }
    }
}
