/*
 * Drives the launcher end to end, one test per job. Some tests call Program.Main directly or in a
 * child mono process; the rest open LauncherForm in this process, work it through Ui and read its
 * private fields to check state. Every test shares the StandInServer fixture of the "launcher"
 * collection, whose environment variables point the launcher at the local server and at a scratch
 * data folder. The constructor wipes _baseDir so each test starts as a first run with no saved
 * client. Tests that need an installed client call OpenInstalled, and Dispose closes whatever
 * window a test left open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WelsaTo.Tests
{
    /// <summary>
    /// One test for each job in JOBS.md, through Program.Main or the launcher's window, against
    /// the stand-in server.
    /// </summary>
    [Collection("launcher")]
    public class JobTests : IDisposable
    {
        private readonly StandInServer _server;
        /// <summary>
        /// Resolved from the environment that StandInServer set before this class was built, so it
        /// lies inside the scratch data folder.
        /// </summary>
        private readonly string _baseDir = LauncherUtils.GetDefaultBaseDir();
        private LauncherForm _form;

        public JobTests(StandInServer server)
        {
            _server = server;
            // xUnit builds a new instance for each test, so every test begins with no saved
            // client, no cache and no installed client.
            LauncherUtils.SafeDeleteDirectory(_baseDir);
        }

        public void Dispose()
        {
            // Job08 expects the window to close or hide itself after JOGAR, so the form may
            // already be disposed here.
            if (_form != null && !_form.IsDisposed) _form.Close();
        }

        private LauncherForm Open()
        {
            _form = new LauncherForm();
            _form.Show();
            return _form;
        }

        private void WaitReady()
        {
            // The JOGAR button appearing signals that start-up or an install has finished; any
            // button text beginning with JOGAR counts.
            Ui.PumpUntil(() => Ui.Find<Button>(_form, "JOGAR") != null);
        }

        /// <summary>Starts the window with that client saved and waits until it is installed.</summary>
        private UpdateManager OpenInstalled(string key)
        {
            // Saving the key before the window opens skips the first-run chooser, so the form goes
            // straight to checking and installing that client.
            LauncherUtils.SavePreferredClient(_baseDir, key);
            Open();
            WaitReady();
            return Ui.Get<UpdateManager>(_form, "_manager");
        }

        private string Status
        {
            // Joins the two private status lines with " | " so one assertion can match both, as in
            // Job05's expected text.
            get { return Ui.Get<string>(_form, "_statusText") + " | " + Ui.Get<string>(_form, "_detailText"); }
        }

        [Fact]
        public void Job01_SelfTestPassesAndFailsWithNoServer()
        {
            string dir = Path.Combine(Path.GetTempPath(), "welsato_selftest");
            // Runs in-process against the running server: exit code 0 means every check passed,
            // and the scratch folder must be gone afterwards.
            Assert.Equal(0, Program.Main(new[] { "--self-test", dir }));
            Assert.False(Directory.Exists(dir));
            Assert.Contains("ALL CHECKS PASSED", File.ReadAllText(Path.Combine(Path.GetTempPath(), "welvotro_launcher_selftest.log")));

            // "backgroundHash" is optional in the server's config.
            string config = Path.Combine(_server.Www, "client", "launcher_config.php");
            string json = File.ReadAllText(config);
            // Renaming the key in the served config proves the self-test still passes when the
            // config has no backgroundHash; the finally block restores the file so later tests see
            // the original.
            File.WriteAllText(config, json.Replace("\"backgroundHash\"", "\"unused\""));
            try
            {
                Assert.Equal(0, Program.Main(new[] { "--self-test", dir }));
            }
            finally
            {
                File.WriteAllText(config, json);
            }

            // A child mono process lets WELMEDOR_SERVER point elsewhere without changing this
            // process's environment, which the other tests still rely on.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --self-test \"" + dir + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // FreePort has just released this port, so nothing should answer there and the
            // self-test must fail to reach the server.
            psi.EnvironmentVariables["WELMEDOR_SERVER"] = "http://127.0.0.1:" + PackageServer.FreePort();
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(1, p.ExitCode);
                Assert.Contains("[SELF-TEST] FAILED", output);
                Assert.DoesNotContain("VPS HEAD", output);
            }
        }

        [Fact]
        public void Job02_RenderPreviewDrawsServerNewsAndCachesConfig()
        {
            string png = Path.Combine(_baseDir, "preview.png");
            Assert.Equal(0, Program.Main(new[] { "--render-preview", png, "x" }));
            using (Bitmap img = new Bitmap(png))
            {
                // The image must have the full window size. Below, the dots sit 14 pixels apart
                // starting at x = 698, so index 3 is read at x = 740 and index 0 at x = 698, both
                // on row 309.
                Assert.Equal(new Size(860, 484), img.Size);
                // The strip's dots: the fourth (index 3) is lit in its pack's colour, the first is grey.
                Assert.Equal(Color.FromArgb(34, 211, 238), img.GetPixel(698 + 3 * 14, 309));
                Assert.Equal(Color.FromArgb(71, 85, 105), img.GetPixel(698, 309));
            }
            // Rendering also fetches the server's config and caches it unchanged as
            // launcher_remote.json in the base folder.
            Assert.Equal(File.ReadAllText(Path.Combine(_server.Www, "client", "launcher_config.php")),
                File.ReadAllText(Path.Combine(_baseDir, "launcher_remote.json")));
        }

        [Fact]
        public void Job03_ServerNewsOnStart()
        {
            Open();
            // Waits for both the cached background hash and the release-notes button, because the
            // assertions below need the cached files and the parsed news together.
            Ui.PumpUntil(() => File.Exists(Path.Combine(_baseDir, "launcher_bg.hash")) && Ui.Find<Button>(_form, "Notas (V 1.2.0)") != null);
            // The cached hash must equal the value from the server's config, and the background
            // image must be saved beside it.
            Assert.Equal("stub-bg-1", File.ReadAllText(Path.Combine(_baseDir, "launcher_bg.hash")));
            Assert.True(File.Exists(Path.Combine(_baseDir, "launcher_bg.jpg")));
            // The title, opening time and pack count are read straight from the form's private
            // fields, as parsed from the server's config.
            Assert.Equal("RUSH DE VERÃO", Ui.Get<string>(_form, "_rushTitle"));
            Assert.Equal(new DateTime(2027, 3, 1, 21, 0, 0), Ui.Get<DateTime>(_form, "_openingUtc"));
            Assert.Equal(4, Ui.Get<Array>(_form, "_activePacks").Length);
        }

        [Fact]
        public void Job04_FirstRunAsksBeforeDownloading()
        {
            Open();
            // One second of pumping gives any early download a chance to start, so the checks
            // below show that nothing is fetched before the user chooses.
            Ui.Pump(1);
            Assert.NotNull(Ui.Find<Label>(_form, "Qual cliente você prefere jogar?"));
            Assert.Null(Ui.Get<UpdateManager>(_form, "_manager"));
            Assert.False(Directory.Exists(Path.Combine(_baseDir, "OTClient_WelvotroGlobal")));
            Assert.False(Directory.Exists(Path.Combine(_baseDir, "Client1525")));

            // Choosing the official client saves its key as "official" and installs it under
            // Client1525.
            Ui.Click(_form, "Usar Cliente Oficial");
            WaitReady();
            Assert.Equal("official", LauncherUtils.LoadPreferredClient(_baseDir));
            Assert.True(File.Exists(Path.Combine(_baseDir, "Client1525", "bin", "client.exe")));
        }

        [Fact]
        public void Job05_CheckThenUpdateWhenThePackageChanges()
        {
            UpdateManager mgr = OpenInstalled("otc");
            // The first check runs against the package just installed, so it must report no
            // change.
            Ui.Click(_form, "Verificar");
            WaitReady();
            Assert.Contains("ITC 15.25 atualizado e pronto! | Nenhuma alteração detectada (96.0 MB • instalado em", Status);

            // This file is not part of the package, so its removal proves that the update replaces
            // the folder instead of unpacking over it.
            string stale = Path.Combine(mgr.ClientDir, "stale.txt");
            File.WriteAllText(stale, "old");
            string package = Path.Combine(_server.Www, "client", "OTClient_WelvotroGlobal.zip");
            // Only the package's modification time changes, moving one minute forward; the check
            // must still treat the package as a new version.
            File.SetLastWriteTimeUtc(package, File.GetLastWriteTimeUtc(package).AddMinutes(1));
            Ui.Click(_form, "Verificar");
            WaitReady();
            Assert.Contains("Versão sincronizada com sucesso", Status);
            Assert.False(File.Exists(stale));
            Assert.True(mgr.IsClientInstalled());
            // A finished update leaves neither the temporary folder nor the backup folder behind.
            Assert.False(Directory.Exists(mgr.TempDir) || Directory.Exists(mgr.BackupDir));
        }

        [Fact]
        public void Job06_ReinstallReplacesTheFolder()
        {
            UpdateManager mgr = OpenInstalled("otc");
            string marker = Path.Combine(mgr.ClientDir, "marker.txt");
            File.WriteAllText(marker, "mine");
            // Started before the click because the confirmation box is modal: PerformClick blocks
            // inside the box's message loop, where the timer then answers Yes.
            Ui.AnswerNextDialog("Yes");
            Ui.Click(_form, "Reinstalar");
            WaitReady();
            Assert.StartsWith("ITC 15.25 atualizado e pronto! | Versão sincronizada", Status);
            // Reinstalling removes the user's own file, which shows that the whole folder is
            // replaced.
            Assert.False(File.Exists(marker));
            Assert.True(mgr.IsClientInstalled());
        }

        [Fact]
        public void Job07_SwitchClientShowsBothCardsAndInstallsTheOther()
        {
            OpenInstalled("otc");
            Ui.Click(_form, "Trocar Cliente");
            // The chooser marks the saved client as current and already installed, and offers the
            // other client as an automatic download.
            Assert.NotNull(Ui.Find<Label>(_form, "ITC 15.25  (Atual)"));
            Assert.NotNull(Ui.Find<Label>(_form, "Já instalado localmente"));
            Assert.NotNull(Ui.Find<Label>(_form, "Download automático"));
            Ui.Click(_form, "Manter cliente atual");
            // Keeping the current client closes the chooser and clears the field that held its
            // panel.
            Assert.Null(Ui.Get<Panel>(_form, "_chooserPanel"));

            Ui.Click(_form, "Trocar Cliente");
            Ui.Click(_form, "Usar Cliente Oficial");
            WaitReady();
            Assert.Equal("official", LauncherUtils.LoadPreferredClient(_baseDir));
            Assert.True(Ui.Get<UpdateManager>(_form, "_manager").IsClientInstalled());
        }

        [Fact]
        public void Job08_PlayStartsTheClientAndCloses()
        {
            UpdateManager mgr = OpenInstalled("official");
            Ui.Click(_form, "JOGAR");
            // JOGAR may either close or hide the form; the test accepts both.
            Ui.PumpUntil(() => _form.IsDisposed || !_form.Visible);
            string log = Path.Combine(Path.GetDirectoryName(mgr.GetExecutablePath()), "started.log");
            // A started.log must appear beside the executable and hold that executable's path,
            // which shows which file was launched.
            Ui.PumpUntil(() => File.Exists(log));
            Assert.Equal(mgr.GetExecutablePath(), File.ReadAllText(log).Trim());
        }

        [Fact]
        public void Job09_ReleaseNotesShowTheServersVersionXml()
        {
            Open();
            Ui.PumpUntil(() => Ui.Find<Button>(_form, "Notas (V 1.2.0)") != null);
            // The dialog timer fills this list while the modal notes box is open, so the list
            // holds the box's texts once Click returns.
            List<string> shown = Ui.AnswerNextDialog("Fechar");
            Ui.Click(_form, "Notas (V 1.2.0)");
            string text = string.Join("\n", shown);
            Assert.Contains("Atualização WelmeDor 15.30 (servidor de teste)", text);
            Assert.Contains("=== V 1.2.0 (10/12/2026) ===", text);
            Assert.Contains("• Ajustes de balanceamento das vocações.", text);
        }

        [Fact]
        public void Job10_PacksStepMinimizeAndTurnByThemselves()
        {
            OpenInstalled("otc");
            // Packs arrive from the server's config after start-up, so the test waits for all four
            // before stepping.
            Ui.PumpUntil(() => Ui.Get<Array>(_form, "_activePacks").Length == 4);
            // Read through reflection on every call, because the form changes _packIndex on its
            // own.
            Func<int> index = () => Ui.Get<int>(_form, "_packIndex");
            int start = index();
            Ui.Click(_form, ">");
            // Stepping wraps around the four packs: with start = 1, ">" gives 2, then two "<" give
            // 0, which is (1 + 3) % 4.
            Assert.Equal((start + 1) % 4, index());
            Ui.Click(_form, "<");
            Ui.Click(_form, "<");
            Assert.Equal((start + 3) % 4, index());

            // Minimizing hides the step arrows and restoring shows them again; button texts are
            // matched by prefix.
            Ui.Click(_form, "-");
            Assert.True(Ui.Get<bool>(_form, "_packMinimized"));
            Assert.False(Ui.Find<Button>(_form, ">").Visible);
            Ui.Click(_form, "+");
            Assert.True(Ui.Find<Button>(_form, ">").Visible);

            // For six seconds after the manual steps the index must stay put. Within five more
            // seconds it must turn exactly once, landing on (start + 3 + 1) % 4 = start.
            Ui.Pump(6);
            Assert.Equal((start + 3) % 4, index());
            Ui.PumpUntil(() => index() != (start + 3) % 4, 5);
            Assert.Equal(start, index());
        }

        [Fact]
        public void Job11_FolderButtonCreatesTheFolderItOpens()
        {
            Open();
            Ui.PumpUntil(() => File.Exists(Path.Combine(_baseDir, "launcher_bg.hash")));
            // Waiting for the hash file lets start-up finish writing the base folder before it is
            // deleted, so only the Pasta button can create it again.
            LauncherUtils.SafeDeleteDirectory(_baseDir);
            List<string> shown = Ui.AnswerNextDialog("OK");
            Ui.Click(_form, "Pasta");
            Assert.True(Directory.Exists(_baseDir));
            Assert.NotEmpty(shown);
        }

        [Fact]
        public void Job12_ServerDownUsesCacheGoesOfflineAndLogs()
        {
            // The first opening, with the server up, installs the client and caches the config and
            // background that the offline run needs.
            UpdateManager mgr = OpenInstalled("otc");
            Ui.PumpUntil(() => File.Exists(Path.Combine(_baseDir, "launcher_bg.hash")));
            _form.Close();
            _server.Stop();
            try
            {
                // With no server the window must still become ready, report offline mode with the
                // installed client, show the four cached packs and log the failed metadata fetch.
                Open();
                WaitReady();
                Assert.StartsWith("Modo offline (ITC 15.25 encontrado)", Status);
                Assert.Equal(4, Ui.Get<Array>(_form, "_activePacks").Length);
                Assert.Contains("FetchRemoteMetadata failed", File.ReadAllText(Path.Combine(_baseDir, "launcher.log")));

                // With no executable and no server nothing can be played or installed, so the play
                // button shows INDISPONÍVEL instead of JOGAR.
                File.Delete(mgr.GetExecutablePath());
                Ui.Click(_form, "Verificar");
                Ui.PumpUntil(() => Ui.Find<Button>(_form, "INDISPONÍVEL") != null);
                Assert.StartsWith("Erro ao conectar ao servidor", Status);
            }
            finally
            {
                // Restarting on the same port keeps the fixture's Url and Www valid for the tests
                // that run after this one.
                _server.Start();
            }
        }
    }
}
