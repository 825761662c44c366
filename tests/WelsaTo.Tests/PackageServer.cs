/*
 * Serves one zip over loopback HTTP for the update tests. Every request, whatever its path, gets
 * the current Package bytes with Content-Length and Last-Modified headers; HEAD requests get only
 * the headers. Tests swap Package and LastModified between calls to make the package look changed,
 * and Zip builds small archives in memory for the server to send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WelsaTo.Tests
{
    /// <summary>
    /// A loopback HTTP server for one package. Like a plain static server it sends Content-Length
    /// and Last-Modified, and no ETag.
    /// </summary>
    internal sealed class PackageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Tests replace this array whole. Each request reads it once, so a single response never
        /// mixes two packages.
        /// </summary>
        public byte[] Package;
        public DateTime LastModified = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public readonly string Url;

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free loopback port; the probe is then stopped
            // so the caller can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public PackageServer()
        {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port + "/client/package.zip";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Thread t = new Thread(Serve);
            // A background thread does not keep the process alive, so a test run can end while
            // this thread still waits for a request.
            t.IsBackground = true;
            t.Start();
        }

        private void Serve()
        {
            // Ends once Dispose closes the listener: GetContext then throws, the exception is
            // swallowed, and IsListening reads false.
            while (_listener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = _listener.GetContext();
                    byte[] data = Package;
                    // The "R" format writes the time as an RFC 1123 date in GMT, the form HTTP
                    // uses for this header.
                    ctx.Response.Headers["Last-Modified"] = LastModified.ToString("R");
                    ctx.Response.ContentLength64 = data.Length;
                    if (ctx.Request.HttpMethod != "HEAD") ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A zip whose entries hold their own names as text.
        /// </summary>
        public static byte[] Zip(params string[] entries)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The archive leaves the stream open, so the central directory it writes on
                // disposal stays in ms for ToArray.
                using (ZipArchive za = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (string name in entries)
                    {
                        using (StreamWriter w = new StreamWriter(za.CreateEntry(name).Open(), Encoding.UTF8))
                        {
                            w.Write(name);
                        }
                    }
                }
                return ms.ToArray();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
