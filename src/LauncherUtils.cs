using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace WelsaTo
{
    /// <summary>
    /// Shared helpers: the server address, the base folder, the log, the saved client choice,
    /// file handling and the client's processes.
    /// </summary>
    internal static class LauncherUtils
    {
        /// <summary>
        /// The game server's base address, without a trailing slash. The environment variable
        /// WELMEDOR_SERVER overrides it.
        /// </summary>
        public static readonly string ServerUrl = (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WELMEDOR_SERVER"))
            ? "http://203.0.113.10" : Environment.GetEnvironmentVariable("WELMEDOR_SERVER").Trim()).TrimEnd('/');

        private const string PreferredClientFile = "preferred_client.txt";
        private static readonly object LogLock = new object();

        public static string GetDefaultBaseDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelmeDorLauncher");
        }

        /// <summary>
        /// Appends a timestamped line to launcher.log in the base folder. Never throws.
        /// </summary>
        public static void AppendLog(string message)
        {
            try
            {
                lock (LogLock)
                {
                    string dir = GetDefaultBaseDir();
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "launcher.log"),
                        "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the saved client key, or null when nothing, or no known key, was saved.
        /// </summary>
        public static string LoadPreferredClient(string dir)
        {
            try
            {
                string path = Path.Combine(dir, PreferredClientFile);
                if (!File.Exists(path)) return null;
                ClientProfile p = Profiles.ByKey(File.ReadAllText(path, Encoding.UTF8).Trim());
                return p != null ? p.Key : null;
            }
            catch (Exception ex)
            {
                AppendLog("LoadPreferredClient warning: " + ex.Message);
                return null;
            }
        }

        public static void SavePreferredClient(string dir, string clientKey)
        {
            AtomicWriteAllText(Path.Combine(dir, PreferredClientFile), clientKey);
        }

        /// <summary>
        /// Deletes a folder and everything in it, read-only files included. A failure is logged,
        /// not thrown.
        /// </summary>
        public static void SafeDeleteDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path)) return;
                foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(f, FileAttributes.Normal);
                }
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                AppendLog("SafeDeleteDirectory(" + path + ") warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to a temp file beside the target first, so a crash never leaves half a file.
        /// Creates the folder when it is missing.
        /// </summary>
        public static void AtomicWriteAllText(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static string FormatBytes(long bytes)
        {
            if (bytes < 0) return "tamanho desconhecido";
            string[] units = { "B", "KB", "MB", "GB" };
            double v = bytes;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1)
            {
                v /= 1024;
                u++;
            }
            return u == 0 ? bytes + " B" : v.ToString("0.0") + " " + units[u];
        }

        public static bool IsClientRunningIn(string clientDir, ClientProfile profile)
        {
            return FindClientProcesses(clientDir, profile, false);
        }

        public static void KillClientIn(string clientDir, ClientProfile profile)
        {
            FindClientProcesses(clientDir, profile, true);
        }

        /// <summary>
        /// Looks for processes named after the profile's exe whose executable lies in clientDir,
        /// and kills them when asked. Returns whether any was found.
        /// </summary>
        private static bool FindClientProcesses(string clientDir, ClientProfile profile, bool kill)
        {
            bool found = false;
            string dir = Path.GetFullPath(clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(profile.ExeRelPath)))
            {
                try
                {
                    string exe = p.MainModule.FileName;
                    if (exe == null || !Path.GetFullPath(exe).StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                    found = true;
                    if (kill)
                    {
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
                catch (Exception ex)
                {
                    // Another user's process, or one that just exited.
                    AppendLog("Client process check warning: " + ex.Message);
                }
                finally
                {
                    p.Dispose();
                }
            }
            return found;
        }
    }
}
