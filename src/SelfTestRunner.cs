/*
 * Runs an end-to-end check of the update pipeline inside a throwaway directory and reports the
 * result as an exit code. It checks that the preferred client setting persists and probes the live
 * remote ZIPs and the config endpoint. It then builds small ZIPs, serves them from a loopback
 * HttpListener, and drives UpdateManager through a fresh install, a no-op recheck and an
 * ETag-triggered update for both profiles. Every check goes through Assert, which throws, so the
 * first failure jumps to the catch in Run. Output is echoed to the console and written to a
 * temp-directory log whether the run passes or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Runtime network self-test for WelmeDor Global OTClient Launcher.
// Does NOT replace the game client. Runs isolated via:  --self-test <dir>
namespace WelsaTo
{
    internal static class SelfTestRunner
    {
        /// <summary>
        /// Returns 0 when every check passes and 1 on the first exception. The directory is passed
        /// to SafeDeleteDirectory and then recreated before any check runs.
        /// </summary>
        public static int Run(string testDir)
        {
            string root = Path.GetFullPath(testDir);
            StringBuilder log = new StringBuilder();
            // Each message is kept in the StringBuilder for the final log file and also printed to
            // the console that Program attached.
            Action<string> say = delegate (string msg) { log.AppendLine(msg); Console.WriteLine(msg); };
            try
            {
                say("[SELF-TEST] Isolated dir: " + root);
                LauncherUtils.SafeDeleteDirectory(root);
                Directory.CreateDirectory(root);
                string installDir = Path.Combine(root, "install");

                // ---- preferred client config roundtrip (no stale OTC default)
                Assert(LauncherUtils.LoadPreferredClient(installDir) == null, "Fresh config must return null");
                // Saving a second, different value afterwards checks that a later save replaces
                // the earlier one.
                LauncherUtils.SavePreferredClient(installDir, "official");
                Assert(LauncherUtils.LoadPreferredClient(installDir) == "official", "Official save failed");
                LauncherUtils.SavePreferredClient(installDir, "otc");
                Assert(LauncherUtils.LoadPreferredClient(installDir) == "otc", "OTC save failed");

                // ---- HEAD metadata against real VPS ZIPs
                foreach (ClientProfile p in new ClientProfile[] { Profiles.Otc, Profiles.Official })
                {
                    // Each profile gets its own live_ directory and a null URL. TestProfileInstall
                    // passes the mock URL instead.
                    UpdateManager mgr = new UpdateManager(p, Path.Combine(root, "live_" + p.Key), null);
                    RemoteMetadata meta = mgr.FetchRemoteMetadata();
                    say(string.Format("[SELF-TEST] VPS HEAD ({0}) -> ETag={1}, Length={2}", p.Key, meta.ETag, meta.ContentLength));
                    // Only a ContentLength above 100,000,000 bytes passes, so a small or zero
                    // length reported by the server fails the run.
                    Assert(meta.ContentLength > 100000000L, "Unexpected VPS ZIP size for " + p.Key);
                }

                // ---- launcher_config.php JSON endpoint still reachable
                {
                    // The timeout is 8000 ms. A non-success status makes GetResponse throw, which
                    // reaches the outer catch and fails the run.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LauncherUtils.ServerUrl + "/client/launcher_config.php");
                    req.UserAgent = "WelmeDorLauncher/3.2"; req.Timeout = 8000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string body = sr.ReadToEnd();
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        // The "as" cast yields null when the JSON top level is not an object; the
                        // null check in the next assert catches that case.
                        Dictionary<string, object> c = js.DeserializeObject(body) as Dictionary<string, object>;
                        Assert(c != null && c.ContainsKey("packs"), "LauncherConfigUrl missing packs");
                        // "backgroundHash" is optional, as in the launcher; an absent one logs empty.
                        say("[SELF-TEST] VPS launcher_config.php OK -> hash=" + (c.ContainsKey("backgroundHash") ? Convert.ToString(c["backgroundHash"]) : ""));
                    }
                }

                // ---- build mock ZIPs and serve over loopback
                string serverDir = Path.Combine(root, "mock_server");
                Directory.CreateDirectory(serverDir);

                string zipOtc = Path.Combine(serverDir, "OTClient_WelvotroGlobal.zip");
                // Each entry sits under a top-level folder. The file contents are short marker
                // strings that TestProfileInstall later compares with the installed executable.
                CreateMockZip(zipOtc, new Dictionary<string, string>
                {
                    { "OTClient_WelvotroGlobal/otclient.exe", "MZ_OTC_NEW" },
                    { "OTClient_WelvotroGlobal/init.lua", "-- otc init\n" }
                });
                string zipOff = Path.Combine(serverDir, "Client1525.zip");
                CreateMockZip(zipOff, new Dictionary<string, string>
                {
                    { "Client1525/bin/client.exe", "MZ_OFFICIAL_NEW" },
                    { "Client1525/assets/catalog-content.json", "{}" }
                });

                // Binding to port 0 lets the OS pick a free loopback port. The probe is stopped so
                // that HttpListener can bind the same number.
                int port = 0;
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                try
                {
                    probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port;
                }
                finally
                {
                    probe.Stop();
                }
                using (HttpListener listener = new HttpListener())
                {
                    string pfx = "http://127.0.0.1:" + port + "/";
                    listener.Prefixes.Add(pfx);
                    listener.Start();
                    bool stop = false;
                    // Maps the URL path onto serverDir and answers 404 for files that do not
                    // exist. Otherwise it sends an ETag built from the byte length (a 300-byte
                    // file gives "mock-300" in quotes), Last-Modified in RFC1123 form, and the
                    // body for any method except HEAD.
                    Thread srvThr = new Thread(delegate ()
                    {
                        // The loop ends when stop is set or the listener stops. Any exception is
                        // swallowed and the loop continues, unless stop is already set, in which
                        // case the catch breaks out.
                        while (!stop && listener.IsListening)
                        {
                            try
                            {
                                HttpListenerContext ctx = listener.GetContext();
                                string path = ctx.Request.Url.AbsolutePath.TrimStart('/');
                                string p = Path.Combine(serverDir, path);
                                if (!File.Exists(p)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
                                byte[] data = File.ReadAllBytes(p);
                                ctx.Response.Headers["ETag"] = "\"mock-" + data.Length + "\"";
                                ctx.Response.Headers["Last-Modified"] = File.GetLastWriteTimeUtc(p).ToString("R");
                                ctx.Response.ContentLength64 = data.Length;
                                if (!string.Equals(ctx.Request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase))
                                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                                ctx.Response.Close();
                            }
                            catch { if (stop) break; }
                        }
                    });
                    // Marked as background so that a thread blocked in GetContext cannot keep the
                    // process alive.
                    srvThr.IsBackground = true; srvThr.Start();

                    try
                    {
                        TestProfileInstall(Profiles.Otc, pfx + "OTClient_WelvotroGlobal.zip", "MZ_OTC_NEW", installDir);
                        TestProfileInstall(Profiles.Official, pfx + "Client1525.zip", "MZ_OFFICIAL_NEW", installDir);
                    }
                    finally
                    {
                        // The flag is set before listener.Stop. The exception this raises in the
                        // blocked GetContext is then seen with stop true, and the loop breaks.
                        stop = true;
                        listener.Stop();
                    }
                }

                // ---- cleanup
                LauncherUtils.SafeDeleteDirectory(root);
                say("[SELF-TEST] ALL CHECKS PASSED SUCCESSFULLY!");
                // The log goes to the temp directory because root has just been removed.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "welvotro_launcher_selftest.log"), log.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                say("[SELF-TEST] FAILED: " + ex);
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "welvotro_launcher_selftest.log"), log.ToString(), Encoding.UTF8); } catch { }
                return 1;
            }
        }

        /// <summary>
        /// Order matters here: NeedsUpdate must run on an empty client directory, and the stale
        /// file must exist before the install. The checks confirm a clean install: the stale file
        /// and the backup and temp directories are gone, and the executable holds the marker.
        /// Rechecking with the same metadata must report no update.
        /// </summary>
        private static void TestProfileInstall(ClientProfile profile, string url, string expectedExe, string baseDir)
        {
            UpdateManager mgr = new UpdateManager(profile, baseDir, url);
            RemoteMetadata meta = mgr.FetchRemoteMetadata();
            Assert(mgr.NeedsUpdate(meta), profile.Key + ": fresh install must trigger update");

            // create stale file to prove clean install removes it
            Directory.CreateDirectory(mgr.ClientDir);
            string stale = Path.Combine(mgr.ClientDir, "OLD_STALE.txt");
            File.WriteAllText(stale, "stale");

            // Progress callbacks are no-ops. The download is given the length taken from the HEAD
            // metadata.
            string zip = mgr.DownloadZip(meta.ContentLength, delegate (double p, string s) { });
            mgr.InstallZipCleanly(zip, meta, delegate (double p, string s) { });

            Assert(mgr.IsClientInstalled(), profile.Key + ": installed check failed");
            Assert(!File.Exists(stale), profile.Key + ": stale file survived");
            Assert(File.ReadAllText(mgr.GetExecutablePath()) == expectedExe, profile.Key + ": exe bytes mismatch");
            Assert(!Directory.Exists(mgr.BackupDir), profile.Key + ": backup dir left behind");
            Assert(!Directory.Exists(mgr.TempDir), profile.Key + ": temp dir left behind");
            Assert(!mgr.NeedsUpdate(meta), profile.Key + ": second check must not update");

            // simulate VPS change -> due update
            RemoteMetadata changed = new RemoteMetadata { ETag = "\"changed-999\"", LastModified = meta.LastModified, ContentLength = meta.ContentLength };
            Assert(mgr.NeedsUpdate(changed), profile.Key + ": ETag change must trigger update");
        }

        /// <summary>
        /// The existing file is deleted first because ZipArchiveMode.Create creates a new file and
        /// fails if one already exists. Each value is written as UTF-8 bytes under its entry name.
        /// </summary>
        private static void CreateMockZip(string zipPath, Dictionary<string, string> entries)
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using (ZipArchive za = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, string> kv in entries)
                {
                    ZipArchiveEntry e = za.CreateEntry(kv.Key);
                    using (Stream s = e.Open())
                    {
                        byte[] b = Encoding.UTF8.GetBytes(kv.Value);
                        s.Write(b, 0, b.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException, so a failed check ends up in Run's catch, where the
        /// message and stack trace are logged.
        /// </summary>
        private static void Assert(bool cond, string msg)
        {
            if (!cond) throw new InvalidOperationException("Assertion failed: " + msg);
        }
    }
}
