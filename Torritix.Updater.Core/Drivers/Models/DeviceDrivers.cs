using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Torritix.Updater.Core.WCF;

namespace Torritix.Updater.Core.Drivers.Models
{
    /// The result of a device scan: the system and its PnP devices; its nested types are the catalog models too.
    public class DeviceDrivers
    {
        public SystemInformation systemInformation;
        public List<PnpDevice> pnpDevices;

        public class SystemInformation
        {
            public string productName;
            public OSIdentification osIdentification;

            public class OSIdentification
            {
                public string majorVersion;
                public string minorVersion;
                public string name;
                public string spMajorVersion;
                public string spMinorversion;
                public string vendor;
                public string architecture;
                public string locale;
                public string OSCode;
            }
        }

        /// A catalog device entry: its driver id, vendor version and PnP ids.
        public class Device
        {
            public string ID;
            public string VendorVersion;
            public List<string> PnP;
        }

        /// A scanned device, or a driver, firmware or application package from a catalog.
        public class PnpDevice
        {
            public string display;
            public string packageID;
            public string pnpIdString;
            public string driverVersion;
            public string releaseDate;
            public List<PciInfo> pciInfo;
            public List<SystemInformation.OSIdentification> OSInfo;
            public string RemoteFilePath;
            public string DownloadUrl;
            public string Path;
            public string FileName;
            public string hash;
            public string size;
            public string Criticality;
            public string ComponentType;
            public string SilentInstall;
            public string torritixVersion;
            public string packageType;
            public string dateTime;
            public bool reboot;
            public long catalogPosition;
            public UpdateStatus status;
            public bool Installed;

            public PnpDevice()
            {
            }

            public PnpDevice(PnpDevice other)
            {
                foreach (var field in typeof(PnpDevice).GetFields())
                    field.SetValue(this, field.GetValue(other));
            }

            /// Under the downloads folder: Path when FileName is set (applications), else the package id (drivers).
            public string LocalDestinationDirectory
            {
                get { return System.IO.Path.Combine(AppConstants.File.DownloadsPath, (string.IsNullOrEmpty(FileName) ? packageID : Path) ?? ""); }
            }

            public string LocalDestinationFile
            {
                get { return System.IO.Path.Combine(LocalDestinationDirectory, string.IsNullOrEmpty(FileName) ? System.IO.Path.GetFileName(RemoteFilePath ?? "") : FileName); }
            }

            /// The same id for the same package: its package id and file.
            public static Guid GetBigId(PnpDevice pnpDevice)
            {
                if (pnpDevice == null)
                    return Guid.Empty;
                using (MD5 md5 = MD5.Create())
                {
                    string key = pnpDevice.packageID + "|" + (pnpDevice.RemoteFilePath ?? pnpDevice.FileName);
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key)));
                }
            }

            public class PciInfo
            {
                public string vendorId;
                public string deviceId;
                public string subDeviceId;
                public string subVendorId;
                public string driverVersion;
            }
        }
    }
}
