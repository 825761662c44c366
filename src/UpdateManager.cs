using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Web.Script.Serialization;

namespace WelsaTo
{
    /// <summary>
    /// Checks, downloads and installs one client's package. The client lives in
    /// BaseDir/FolderName; the install state, temp and backup folders sit beside it, one set per
    /// profile, since both profiles share the base folder.
    /// </summary>
    internal sealed class UpdateManager
    {
        private readonly string _zipUrl;

        public ClientProfile Profile { get; private set; }
        public string BaseDir { get; private set; }
        public string ClientDir { get; private set; }
        public string TempDir { get; private set; }
        public string BackupDir { get; private set; }

        /// <summary>Set from the UI thread when the launcher closes; the download stops.</summary>
        public volatile bool CancelRequested;

        private string StatePath
        {
            get { return Path.Combine(BaseDir, Profile.FolderName + ".state.json"); }
        }

        /// <summary>
        /// A null zipUrl means the profile's package on the game server.
        /// </summary>
        public UpdateManager(ClientProfile profile, string baseDir, string zipUrl)
        {
            Profile = profile;
            BaseDir = baseDir;
            _zipUrl = zipUrl ?? (LauncherUtils.ServerUrl + "/client/" + profile.FolderName + ".zip");
            ClientDir = Path.Combine(baseDir, profile.FolderName);
            TempDir = Path.Combine(baseDir, "_temp_" + profile.FolderName);
            BackupDir = Path.Combine(baseDir, "_backup_" + profile.FolderName);
        }

        private HttpWebRequest CreateRequest(string method)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_zipUrl);
            req.Method = method;
            req.UserAgent = "WelmeDorLauncher/3.2";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            return req;
        }

        /// <summary>
        /// HEAD of the package. Throws when the server can't be reached.
        /// </summary>
        public RemoteMetadata FetchRemoteMetadata()
        {
            using (HttpWebResponse resp = (HttpWebResponse)CreateRequest("HEAD").GetResponse())
            {
                return new RemoteMetadata
                {
                    ETag = resp.Headers["ETag"],
                    LastModified = resp.Headers["Last-Modified"],
                    ContentLength = resp.ContentLength
                };
            }
        }

        /// <summary>
        /// The saved install state (etag, last_modified, content_length, updated_at); empty when
        /// there is none.
        /// </summary>
        public Dictionary<string, string> LoadState()
        {
            try
            {
                if (File.Exists(StatePath))
                {
                    Dictionary<string, string> state = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(StatePath));
                    if (state != null) return state;
                }
            }
            catch (Exception ex)
            {
                LauncherUtils.AppendLog("LoadState warning (" + Profile.Key + "): " + ex.Message);
            }
            return new Dictionary<string, string>();
        }

        private void SaveState(RemoteMetadata meta)
        {
            Dictionary<string, string> state = new Dictionary<string, string>
            {
                { "etag", meta.ETag ?? "" },
                { "last_modified", meta.LastModified ?? "" },
                { "content_length", meta.ContentLength.ToString() },
                { "updated_at", DateTime.Now.ToString("dd/MM/yyyy HH:mm") }
            };
            LauncherUtils.AtomicWriteAllText(StatePath, new JavaScriptSerializer().Serialize(state));
        }

        /// <summary>
        /// True when the client is not installed, has no state, or the server's ETag,
        /// Last-Modified or size differ from the state.
        /// </summary>
        public bool NeedsUpdate(RemoteMetadata meta)
        {
            if (!IsClientInstalled()) return true;
            Dictionary<string, string> state = LoadState();
            string etag, lastModified, length;
            if (!state.TryGetValue("etag", out etag) || !state.TryGetValue("last_modified", out lastModified) || !state.TryGetValue("content_length", out length))
            {
                return true;
            }
            return etag != (meta.ETag ?? "") || lastModified != (meta.LastModified ?? "") || length != meta.ContentLength.ToString();
        }

        public void EnsureDirs()
        {
            Directory.CreateDirectory(BaseDir);
            Directory.CreateDirectory(TempDir);
        }

        /// <summary>
        /// Downloads the package into TempDir and returns its path. Reports a percent and an
        /// "x MB / y MB" detail. Throws OperationCanceledException once CancelRequested is set, and
        /// fails when a known expected length is not what arrived.
        /// </summary>
        public string DownloadZip(long expectedLength, Action<double, string> progress)
        {
            Directory.CreateDirectory(TempDir);
            string zipPath = Path.Combine(TempDir, Profile.FolderName + ".zip");
            long total = 0;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)CreateRequest("GET").GetResponse())
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    long length = expectedLength > 0 ? expectedLength : resp.ContentLength;
                    byte[] buffer = new byte[81920];
                    int read;
                    int lastPct = -1;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (CancelRequested) throw new OperationCanceledException("Download cancelado.");
                        output.Write(buffer, 0, read);
                        total += read;
                        // The download fills the bar up to 90%; extracting and swapping take the rest.
                        int pct = length > 0 ? (int)(total * 90 / length) : 0;
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            progress(pct, string.Format("{0:0.0} MB / {1:0.0} MB", total / 1048576.0, length / 1048576.0));
                        }
                    }
                }
                if (expectedLength > 0 && total != expectedLength)
                {
                    throw new IOException(string.Format("Download incompleto: recebidos {0} de {1} bytes.", total, expectedLength));
                }
                return zipPath;
            }
            catch
            {
                LauncherUtils.SafeDeleteDirectory(TempDir);
                throw;
            }
        }

        /// <summary>
        /// Swaps the package's top folder in for ClientDir, keeping the old one in BackupDir until
        /// the swap is done, then saves the state. Refuses with "CLIENT_RUNNING:" while the client
        /// runs from ClientDir.
        /// </summary>
        public void InstallZipCleanly(string zipPath, RemoteMetadata meta, Action<double, string> progress)
        {
            if (LauncherUtils.IsClientRunningIn(ClientDir, Profile))
            {
                throw new InvalidOperationException("CLIENT_RUNNING:Feche o " + Profile.Label + " antes de atualizar.");
            }

            try
            {
                string extractDir = Path.Combine(TempDir, "extract");
                LauncherUtils.SafeDeleteDirectory(extractDir);
                progress(92, "Extraindo arquivos...");
                ZipFile.ExtractToDirectory(zipPath, extractDir);

                string[] top = Directory.GetDirectories(extractDir);
                string newDir = top.Length == 1 && Directory.GetFiles(extractDir).Length == 0 ? top[0] : extractDir;
                if (!File.Exists(Path.Combine(newDir, Profile.ExeRelPath)))
                {
                    throw new InvalidDataException("Pacote inválido: " + Profile.ExeRelPath + " não encontrado.");
                }

                progress(97, "Substituindo a pasta do cliente...");
                LauncherUtils.SafeDeleteDirectory(BackupDir);
                if (Directory.Exists(ClientDir)) Directory.Move(ClientDir, BackupDir);
                try
                {
                    Directory.Move(newDir, ClientDir);
                }
                catch
                {
                    if (Directory.Exists(BackupDir) && !Directory.Exists(ClientDir)) Directory.Move(BackupDir, ClientDir);
                    throw;
                }

                LauncherUtils.SafeDeleteDirectory(BackupDir);
                SaveState(meta);
            }
            finally
            {
                LauncherUtils.SafeDeleteDirectory(TempDir);
            }
            progress(100, "Instalação concluída.");
        }

        public bool IsClientInstalled()
        {
            return File.Exists(GetExecutablePath());
        }

        public string GetExecutablePath()
        {
            return Path.Combine(ClientDir, Profile.ExeRelPath);
        }
    }
}
