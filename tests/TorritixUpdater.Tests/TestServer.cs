/*
 * Fakes the network for the tests: one shared TestServer listens on a loopback port as an HTTP
 * proxy and answers each request from an in-memory map of full URLs to bytes, with a 404 for
 * anything missing. For CONNECT it performs the TLS handshake itself so it can read the inner
 * request and rebuild its https URL. Tests fill the map with Add or AddGzip and may hold one URL
 * prefix behind Gate; Helpers supplies temp folders, the installer bytes, log reads and polling.
 * Test parallelization is off for the assembly, since all tests share this server, the proxy
 * setting and static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Updater.Tests
{
    /// The hosts the code names, served by a proxy on 127.0.0.1 from a map of URLs; the system proxy
    /// setting (and the default web proxy) point at it. CONNECT is answered with TLS (Data/proxy.pfx).
    public sealed class TestServer
    {
        public static readonly TestServer Instance = new TestServer();

        /// <summary>
        /// Keys are full URLs compared without regard to case; every read and write locks the
        /// dictionary, since Serve runs on pool threads.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// While closed, a request for a URL that starts with HeldUrl waits before it is answered.
        public readonly ManualResetEvent Gate = new ManualResetEvent(true);
        /// <summary>
        /// Matched as a prefix of the request URL; null holds nothing.
        /// </summary>
        public string HeldUrl;
        private readonly X509Certificate2 _certificate;
        public readonly int Port;

        private TestServer()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _certificate = new X509Certificate2(Path.Combine(dir, "Data", "proxy.pfx"), "test");
            // Port 0 lets the OS pick a free loopback port, which is read back into Port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The accept loop runs on a background thread so it doesn't keep the test process
            // alive; each connection is served on the thread pool, one request per connection.
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }) { IsBackground = true }.Start();

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                key.SetValue("ProxyEnable", 1);
                key.SetValue("ProxyServer", "127.0.0.1:" + Port);
            }
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
            // Every server certificate is accepted in this process, since the proxy answers all
            // HTTPS hosts with the one certificate from proxy.pfx.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
        }

        public void Add(string url, string text)
        {
            lock (Files) Files[url] = Encoding.UTF8.GetBytes(text);
        }

        public void Add(string url, byte[] data)
        {
            lock (Files) Files[url] = data;
        }

        /// <summary>
        /// The compressed bytes are stored and sent as they are, with no Content-Encoding header.
        /// </summary>
        public void AddGzip(string url, string text)
        {
            var buffer = new MemoryStream();
            using (var gz = new GZipStream(buffer, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gz.Write(bytes, 0, bytes.Length);
            }
            Add(url, buffer.ToArray());
        }

        private void Serve(TcpClient client)
        {
            // Any failure, such as a dropped connection or a failed handshake, ends only this
            // connection; the exception is discarded.
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    // The request line splits into method, target and version; for CONNECT the
                    // target is host:port, otherwise it is the full URL a proxy receives.
                    string[] request = ReadHeader(stream).Split(' ');
                    string url = request[1];
                    if (request[0] == "CONNECT")
                    {
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_certificate);
                        stream = ssl;
                        url = "https://" + url.Split(':')[0] + ReadHeader(stream).Split(' ')[1];
                    }
                    // A held request waits with the connection open, so the client gets no headers
                    // until the gate opens.
                    if (HeldUrl != null && url.StartsWith(HeldUrl))
                        Gate.WaitOne();
                    byte[] body;
                    lock (Files) Files.TryGetValue(url, out body);
                    // Every answer closes the connection after one response; a 404 carries
                    // Content-Length 0.
                    Write(stream, string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n",
                        body == null ? "404 Not Found" : "200 OK", body == null ? 0 : body.Length));
                    // HEAD gets the headers, including the real length, but no body.
                    if (body != null && request[0] != "HEAD")
                        stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
            }
            catch (Exception)
            {
            }
        }

        private static string ReadHeader(Stream stream)
        {
            var header = new StringBuilder();
            // Reads one byte at a time up to the blank line that ends the headers, so no TLS or
            // body bytes after it are consumed; end of stream stops early.
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) break;
                header.Append((char)b);
            }
            // Returns only the request line; the other headers are dropped.
            return header.ToString().Split('\r')[0];
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    public static class Helpers
    {
        public static string NewTempDir()
        {
            // A GUID under a shared torritix-tests folder gives each call a new empty directory;
            // nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "torritix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// This test assembly: run as an installer, it exits with the number in its file name.
        public static byte[] Installer()
        {
            return File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
        }

        public static string LogSince(string log, long start)
        {
            // Opened with ReadWrite and Delete sharing, so the log can be read while another
            // process still holds it open for writing.
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Position = start;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 50 ms for up to 60 seconds of wall-clock time, then throws a
            // TimeoutException naming what was awaited; a condition that is already true returns
            // at once.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
