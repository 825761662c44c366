/*
 * Checks UpdateManager's install rules directly against a PackageServer, without a window. Each
 * test gets its own base folder, its own server and a manager for the Otc profile pointed at that
 * server's package URL. Install runs the same sequence a real update uses: fetch metadata, create
 * folders, download with the reported length, then install. Tests can therefore change the served
 * package between runs and watch how the installed client reacts. Entries in the served zips hold
 * their own names as text, which lets a test tell which package a file came from.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WelsaTo.Tests
{
    /// <summary>
    /// The install rules that the self-test does not reach, against a loopback package server.
    /// </summary>
    [Collection("launcher")]
    public class UpdateRulesTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test instance, so tests never see each other's installs.
        /// </summary>
        private readonly string _baseDir = Path.Combine(Path.GetTempPath(), "welsato_rules_" + Guid.NewGuid().ToString("N"));
        private readonly PackageServer _server = new PackageServer();
        private readonly UpdateManager _mgr;

        public UpdateRulesTests()
        {
            // A package with both files installs cleanly; tests later replace it to provoke each
            // rule.
            _server.Package = PackageServer.Zip("OTClient_WelvotroGlobal/otclient.exe", "OTClient_WelvotroGlobal/init.lua");
            _mgr = new UpdateManager(Profiles.Otc, _baseDir, _server.Url);
        }

        public void Dispose()
        {
            _server.Dispose();
            LauncherUtils.SafeDeleteDirectory(_baseDir);
        }

        private RemoteMetadata Install()
        {
            RemoteMetadata meta = _mgr.FetchRemoteMetadata();
            _mgr.EnsureDirs();
            // The download is checked against the length from the metadata; the progress callbacks
            // are ignored.
            string zip = _mgr.DownloadZip(meta.ContentLength, delegate { });
            _mgr.InstallZipCleanly(zip, meta, delegate { });
            return meta;
        }

        [Fact]
        public void PackageWithoutExeLeavesInstalledClientAsItWas()
        {
            Install();
            // The new package lacks the executable and its date moves a day forward, so it reads
            // as an update that must be refused.
            _server.Package = PackageServer.Zip("OTClient_WelvotroGlobal/init.lua", "OTClient_WelvotroGlobal/new.txt");
            _server.LastModified = _server.LastModified.AddDays(1);

            Assert.Throws<InvalidDataException>(() => Install());

            // The executable still holds its own entry name as Zip wrote it, which proves it came
            // from the first package.
            Assert.Equal("OTClient_WelvotroGlobal/otclient.exe", File.ReadAllText(_mgr.GetExecutablePath()));
            Assert.False(File.Exists(Path.Combine(_mgr.ClientDir, "new.txt")));
            Assert.False(Directory.Exists(_mgr.TempDir));
            Assert.False(Directory.Exists(_mgr.BackupDir));
        }

        [Fact]
        public void DownloadFailsOnWrongSizeAndStopsWhenCanceled()
        {
            long size = _mgr.FetchRemoteMetadata().ContentLength;
            // Expecting one byte more than the server sends must make the download fail with
            // IOException.
            Assert.Throws<IOException>(() => _mgr.DownloadZip(size + 1, delegate { }));

            // With cancellation already requested, the download stops with
            // OperationCanceledException and removes its temporary folder.
            _mgr.CancelRequested = true;
            Assert.Throws<OperationCanceledException>(() => _mgr.DownloadZip(size, delegate { }));
            Assert.False(Directory.Exists(_mgr.TempDir));
        }

        [Fact]
        public void ChangeSeenOnlyInLastModifiedOrSizeNeedsUpdate()
        {
            RemoteMetadata meta = Install();
            // The server sends no ETag, so the checks below rely only on Last-Modified and
            // Content-Length.
            Assert.Null(meta.ETag);
            Assert.False(_mgr.NeedsUpdate(_mgr.FetchRemoteMetadata()));

            _server.LastModified = _server.LastModified.AddMinutes(1);
            Assert.True(_mgr.NeedsUpdate(_mgr.FetchRemoteMetadata()));

            // Moving the date back to the installed value while adding a third entry changes only
            // the size, which must still count as an update.
            _server.LastModified = _server.LastModified.AddMinutes(-1);
            _server.Package = PackageServer.Zip("OTClient_WelvotroGlobal/otclient.exe", "OTClient_WelvotroGlobal/init.lua", "OTClient_WelvotroGlobal/x");
            Assert.True(_mgr.NeedsUpdate(_mgr.FetchRemoteMetadata()));
        }

        [Fact]
        public void InstallRefusesWhileClientRunsFromItsFolder()
        {
            Install();
            // A native program under the client's exe name stands for the running game.
            File.Copy("/bin/sleep", _mgr.GetExecutablePath(), true);
            // The copy must be made executable before it can start; the argument 30 keeps it alive
            // well past the install attempt.
            Process.Start("chmod", "+x " + _mgr.GetExecutablePath()).WaitForExit();
            using (Process client = Process.Start(_mgr.GetExecutablePath(), "30"))
            {
                RemoteMetadata meta = _mgr.FetchRemoteMetadata();
                _mgr.EnsureDirs();
                string zip = _mgr.DownloadZip(meta.ContentLength, delegate { });
                InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => _mgr.InstallZipCleanly(zip, meta, delegate { }));
                Assert.StartsWith("CLIENT_RUNNING:", ex.Message);

                // KillClientIn must end the process running from the client's folder within five
                // seconds, after which IsClientRunningIn finds nothing.
                LauncherUtils.KillClientIn(_mgr.ClientDir, _mgr.Profile);
                Assert.True(client.WaitForExit(5000));
                Assert.False(LauncherUtils.IsClientRunningIn(_mgr.ClientDir, _mgr.Profile));
            }
        }

        [Fact]
        public void UnknownSavedClientKeyReadsAsNull()
        {
            // A known key reads back in lower case, so "OFFICIAL" becomes "official", while an
            // unknown key such as "tibia" reads as null.
            LauncherUtils.SavePreferredClient(_baseDir, "OFFICIAL");
            Assert.Equal("official", LauncherUtils.LoadPreferredClient(_baseDir));
            LauncherUtils.SavePreferredClient(_baseDir, "tibia");
            Assert.Null(LauncherUtils.LoadPreferredClient(_baseDir));
        }
    }
}
