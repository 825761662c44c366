/*
 * Starts the shell script that serves the launcher's server files on a free port, once for the
 * whole "launcher" collection. It points this process at that server through WELMEDOR_SERVER and
 * at a scratch folder through XDG_DATA_HOME. Start blocks until the server answers, Stop kills it,
 * and Dispose also deletes the served folder and the scratch data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace WelsaTo.Tests
{
    /// <summary>
    /// Binds StandInServer to the collection, so xUnit builds one instance for every test class
    /// marked "launcher" and runs those tests one after another.
    /// </summary>
    [CollectionDefinition("launcher")]
    public class LauncherCollection : ICollectionFixture<StandInServer>
    {
    }

    /// <summary>
    /// Runs stubs/start-server.sh on a free port for the whole test run, and points the launcher
    /// at it (WELMEDOR_SERVER) with its base folder in a scratch XDG_DATA_HOME. Set before any
    /// test of the collection touches LauncherUtils.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly string _repo;
        private readonly int _port = PackageServer.FreePort();
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "welsato_xdg_" + Guid.NewGuid().ToString("N"));
        private Process _server;
        public readonly string Url;

        public StandInServer()
        {
            _repo = typeof(StandInServer).Assembly.Location;
            while (!File.Exists(Path.Combine(_repo, "stubs", "start-server.sh"))) _repo = Path.GetDirectoryName(_repo);
            Url = "http://127.0.0.1:" + _port;
            Environment.SetEnvironmentVariable("WELMEDOR_SERVER", Url);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            Start();
        }

        /// <summary>The folder the stand-in serves from.</summary>
        public string Www
        {
            // Named after the port, so a Stop followed by a Start on the same port keeps this path
            // unchanged.
            get { return Path.Combine(_repo, "stubs", ".run", _port.ToString()); }
        }

        public void Start()
        {
            _server = Process.Start(new ProcessStartInfo("bash", Path.Combine(_repo, "stubs", "start-server.sh") + " " + _port)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // Reading stderr asynchronously keeps the script from blocking on a full pipe; with no
            // handler attached, the lines are discarded.
            _server.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try
                {
                    // Any response ends the wait. A WebException, including one raised for an HTTP
                    // error status, triggers a retry every 100 ms, and the wait gives up after
                    // about 600 tries.
                    WebRequest.Create(Url + "/client/version.xml").GetResponse().Close();
                    return;
                }
                catch (WebException)
                {
                    if (i > 600) throw;
                    Thread.Sleep(100);
                }
            }
        }

        public void Stop()
        {
            _server.Kill();
            _server.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            LauncherUtils.SafeDeleteDirectory(Www);
            LauncherUtils.SafeDeleteDirectory(_dataHome);
        }
    }
}
