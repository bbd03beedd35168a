using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using log4net;
using Torritix.Updater.Core.Drivers.Models;

namespace Torritix.Updater.Core
{
    public static class FileUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public static string DownloadToTempFile(string url)
        {
            return DownloadToTempFile(new Uri(url));
        }

        public static string DownloadToTempFile(Uri url)
        {
            string tempFile = Path.GetTempFileName();
            using (TorritixUpdateWebClient wc = new TorritixUpdateWebClient())
            {
                wc.DownloadFile(url, tempFile);
            }
            Log.DebugFormat("Downloaded {0} to {1}", url, tempFile);
            return tempFile;
        }

        public static string CleanDirNameForInvalidChars(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        public static bool FileExistsAndIsValid(DeviceDrivers.PnpDevice pnpDevice)
        {
            string file = pnpDevice.LocalDestinationFile;
            return File.Exists(file) && EncryptionUtils.CompareHashValues(pnpDevice.hash, EncryptionUtils.ComputeHashString(file));
        }

        /// True when the file's Authenticode signer is AppConstants.ManufacturerName.
        public static bool IsSignedByTorritix(string fileName)
        {
            try
            {
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(fileName));
                return certificate.GetNameInfo(X509NameType.SimpleName, false) == AppConstants.ManufacturerName;
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Could not read the signature of {0}: {1}", fileName, ex.Message);
                return false;
            }
        }
    }
}
