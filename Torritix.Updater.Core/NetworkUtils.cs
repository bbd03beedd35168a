using System;
using System.Linq;
using System.Net.NetworkInformation;
using log4net;
using Microsoft.Win32;

namespace Torritix.Updater.Core
{
    public static class NetworkUtils
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();
        private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        public static string GetStringFromUrl(string url)
        {
            try
            {
                using (TorritixUpdateWebClient wc = new TorritixUpdateWebClient())
                {
                    return wc.DownloadString(url);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error reading {0}: {1}", url, ex.Message);
                return string.Empty;
            }
        }

        public static bool IsProxyEnabled()
        {
            return Convert.ToInt32(GetInternetSetting("ProxyEnable") ?? 0) == 1;
        }

        /// ProxyServer is either "host:port" or a list such as "http=host:port;https=host:port".
        public static Uri GetProxyHTTPAddress()
        {
            string proxyServer = GetInternetSetting("ProxyServer") as string;
            if (string.IsNullOrEmpty(proxyServer))
                return null;
            string address = proxyServer.Split(';').Select(p => p.Trim())
                .FirstOrDefault(p => !p.Contains("=") || p.StartsWith("http=", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(address))
                return null;
            if (address.Contains("="))
                address = address.Substring(address.IndexOf('=') + 1);
            return new Uri(address.Contains("://") ? address : "http://" + address);
        }

        /// The HTTP proxy as BITS takes it in a proxy list: "host:port"; empty when there is none.
        public static string GetBitsFormatedProxyServer()
        {
            Uri proxy = GetProxyHTTPAddress();
            return proxy == null ? "" : proxy.Authority;
        }

        public static bool NetworkConnectionIsWwan()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up &&
                (n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || n.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2));
        }

        private static object GetInternetSetting(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }
    }
}
