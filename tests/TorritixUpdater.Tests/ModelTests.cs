/*
 * Tests the model types. It covers AppStateData's PropertyChanged events and Reset, and round
 * trips of AppStateData, PnpDevice and DownloadState through DataContractSerializer and
 * XmlSerializer. It also checks how a PnpDevice gets its BigId and local file path.
 * ViaDataContract and ViaXml each write a value and read back a new copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Torritix.Updater.Core;
using Torritix.Updater.Core.WCF;
using Torritix.Updater.WindowsService;
using Torritix.Updater.WindowsService.DownloadManagerImpl;
using Xunit;
using PnpDevice = Torritix.Updater.Core.Drivers.Models.DeviceDrivers.PnpDevice;

namespace Torritix.Updater.Tests
{
    public class ModelTests
    {
        [Fact]
        public void AppStateDataReportsChangesAndResets()
        {
            var data = new AppStateData();
            var changed = new List<string>();
            // Records, in order, the name of each property that raises PropertyChanged.
            data.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            data.AppState = AppState.Scanning;
            data.AppState = AppState.Checking;
            data.DownloadsCompleted = 2;
            data.Updates.Add(new Update());
            data.Reset();

            // Only one of the two AppState assignments raises a notification. Adding to Updates
            // raises "Updates". Reset raises only DownloadsCompleted, yet it still clears Updates.
            Assert.Equal(new[] { "AppState", "DownloadsCompleted", "Updates", "DownloadsCompleted" }, changed);
            Assert.Empty(data.Updates);
            Assert.Equal(0, data.DownloadsCompleted);
        }

        [Fact]
        public void AppStateDataAndPnpDeviceSurviveBothSerializers()
        {
            var data = new AppStateData { AppState = AppState.UpdatesDownloaded, LastPollingTime = new DateTime(2026, 1, 2), InstallationsCompleted = 1 };
            data.Updates.Add(new Update { Name = "Audio", UniqueID = "8086.1234..", Status = UpdateStatus.Complete_RebootRequired, Criticality = Criticality.Urgent });
            var device = new PnpDevice { packageID = "ABC12", status = UpdateStatus.Downloaded, catalogPosition = 3,
                pciInfo = new List<PnpDevice.PciInfo> { new PnpDevice.PciInfo { vendorId = "8086", deviceId = "1234" } } };

            foreach (AppStateData copy in new[] { ViaDataContract(data), ViaXml(data) })
            {
                // UpdatesDownloaded comes back as ReadyToInstall through both serializers, while
                // the other values keep what was written.
                Assert.Equal(AppState.ReadyToInstall, copy.AppState);
                Assert.Equal(data.LastPollingTime, copy.LastPollingTime);
                Assert.Equal(1, copy.InstallationsCompleted);
                Assert.Equal("Audio", copy.Updates[0].Name);
                Assert.Equal(UpdateStatus.Complete_RebootRequired, copy.Updates[0].Status);
            }
            // The nested pciInfo list survives both serializers.
            foreach (PnpDevice copy in new[] { ViaDataContract(device), ViaXml(device) })
            {
                Assert.Equal("ABC12", copy.packageID);
                Assert.Equal(UpdateStatus.Downloaded, copy.status);
                Assert.Equal(3, copy.catalogPosition);
                Assert.Equal("1234", copy.pciInfo[0].deviceId);
            }
        }

        [Fact]
        public void PackagesHaveStableIdsAndLieUnderTheDownloadsFolder()
        {
            // A fixed root, so the expected paths can be built with Path.Combine on any platform.
            AppConstants.File.DownloadsPath = "/downloads";
            var driver = new PnpDevice { packageID = "X7Y2K", RemoteFilePath = "FOLDER01/Audio_Driver_X7Y2K.exe", DownloadUrl = "https://a.example/x" };
            var app = new PnpDevice { packageID = "APP1", Path = "apps", FileName = "setup.exe", RemoteFilePath = "elsewhere/other.exe" };

            // BigId ignores DownloadUrl but changes with packageID.
            Assert.Equal(PnpDevice.GetBigId(driver), PnpDevice.GetBigId(new PnpDevice(driver) { DownloadUrl = "https://b.example/x" }));
            Assert.NotEqual(PnpDevice.GetBigId(driver), PnpDevice.GetBigId(new PnpDevice(driver) { packageID = "OTHER" }));
            // A driver's file goes to a folder named after its package id, with the file name from
            // RemoteFilePath. A package that sets Path and FileName uses those instead and ignores
            // RemoteFilePath.
            Assert.Equal(Path.Combine("/downloads", "X7Y2K", "Audio_Driver_X7Y2K.exe"), driver.LocalDestinationFile);
            Assert.Equal(Path.Combine("/downloads", "apps", "setup.exe"), app.LocalDestinationFile);
        }

        [Fact]
        public void ADownloadStateReadsBackWhatItWritesAndRefusesWhatItCannotRead()
        {
            DownloadState copy = ViaXml(new DownloadState(GenericDownloadState.Transferring, 5, 10));

            Assert.Equal(GenericDownloadState.Transferring, copy.State);
            Assert.Equal(5UL, copy.BytesTransferred);
            Assert.Equal(10UL, copy.BytesTotal);
            // state="Unknown" cannot be read back, and XmlSerializer reports that as
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new XmlSerializer(typeof(DownloadState))
                .Deserialize(new StringReader("<DownloadState><DownloadState state=\"Unknown\" trnsf=\"5\" total=\"10\" /></DownloadState>")));
        }

        private static T ViaDataContract<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            // Rewinds the stream just written, so that ReadObject reads from its start.
            stream.Position = 0;
            return (T)serializer.ReadObject(stream);
        }

        private static T ViaXml<T>(T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            var writer = new StringWriter();
            serializer.Serialize(writer, value);
            return (T)serializer.Deserialize(new StringReader(writer.ToString()));
        }
    }
}
