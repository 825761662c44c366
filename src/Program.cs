/*
 * Dispatches on command-line flags before the launcher window starts. A --self-test flag with a
 * directory runs the network self-test and returns its exit code, and --render-preview with a path
 * renders a preview from a LauncherForm and exits with 0. Otherwise it registers a UI-thread
 * exception handler, then runs LauncherForm. A startup exception is logged and shown, and the
 * process exits with 1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WelsaTo
{
    internal static class Program
    {
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int dwProcessId);

        [STAThread]
        public static int Main(string[] args)
        {
            // Adds TLS 1.0, 1.1 and 1.2 to the enabled protocols so later HTTPS requests can
            // negotiate them; any failure while setting this is ignored.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12; } catch { }

            // CLI self-test (isolated, no UI): WelsaTo.exe --self-test <dir>
            for (int i = 0; i < args.Length; i++)
            {
                // The first matching flag wins. A flag given as the last argument has no value, so
                // it is skipped and the normal UI start follows.
                if (string.Equals(args[i], "--self-test", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // kernel32 is missing under Mono, where the console is already attached.
                    try { AttachConsole(-1); } catch { }
                    return SelfTestRunner.Run(args[i + 1]);
                }
                if (string.Equals(args[i], "--render-preview", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Default preview index is 3, kept when the third argument does not parse.
                    int pIdx = 3;
                    int parsedIdx;
                    if (i + 2 < args.Length && int.TryParse(args[i + 2], out parsedIdx)) pIdx = parsedIdx;
                    using (LauncherForm f = new LauncherForm())
                    {
                        f.RenderPreviewTo(args[i + 1], pIdx);
                    }
                    return 0;
                }
            }

            // Registered before Application.Run so that exceptions on the UI thread are logged and
            // shown in a dialog instead of ending the process.
            Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e)
            {
                LauncherUtils.AppendLog("UI ThreadException: " + e.Exception);
                MessageBox.Show("Ocorreu um erro inesperado no Launcher:\n" + e.Exception.Message +
                    "\n\nDetalhes salvos em: " + Path.Combine(LauncherUtils.GetDefaultBaseDir(), "launcher.log"),
                    "WelmeDor Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherForm());
                return 0;
            }
            catch (Exception ex)
            {
                LauncherUtils.AppendLog("Fatal startup error: " + ex);
                MessageBox.Show("Não foi possível iniciar o Launcher:\n" + ex.Message +
                    "\n\nDetalhes salvos em: " + Path.Combine(LauncherUtils.GetDefaultBaseDir(), "launcher.log"),
                    "WelmeDor Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
