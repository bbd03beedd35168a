/*
 * Wraps WebClient so that every request carries a user-agent built from the assembly version and,
 * when the system reports one, goes through the configured HTTP proxy. Setup happens once, in the
 * constructor, and failures in proxy detection are logged rather than thrown.
 */
using System;
using System.Net;
using System.Reflection;
using log4net;

namespace Torritix.Updater.Core
{
    public class TorritixUpdateWebClient : WebClient
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public TorritixUpdateWebClient()
        {
            Version clientVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string userAgent = String.Format("TorritixUpdate/{0}", clientVersion);
            Headers.Add("user-agent", userAgent);
            bool usingProxy = EnableProxy();
            Log.DebugFormat("DU Web Client instantiated with user-agent header \"{0}\"; Using Proxy: {1}", userAgent, usingProxy);
        }

        /// <summary>
        /// Returns true only when a proxy is enabled and its address is not null. On any error it
        /// logs and keeps WebClient's default proxy.
        /// </summary>
        private bool EnableProxy()
        {
            if (NetworkUtils.IsProxyEnabled())
            {
                try
                {
                    Uri uri = NetworkUtils.GetProxyHTTPAddress();
                    if (uri != null)
                    {
                        // The true argument makes local addresses bypass the proxy.
                        WebProxy proxy = new WebProxy(uri, true);
                        this.Proxy = proxy;
                        Log.InfoFormat("Using proxy server: {0}", uri);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Not using proxy due to error: {0}", ex.Message);
                    return false;
                }
            }

            return false;
        }
    }
}
