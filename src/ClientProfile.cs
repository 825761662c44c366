using System;

namespace WelsaTo
{
    /// <summary>
    /// One game client the launcher can install. Its package on the server is
    /// <c>client/&lt;FolderName&gt;.zip</c> and holds the client's folder at its top.
    /// </summary>
    internal sealed class ClientProfile
    {
        public string Key;
        public string Label;
        public string ShortDesc;
        public string Badge;
        public string DownloadSizeLabel;

        /// <summary>The client's folder under the base folder, and the package's name.</summary>
        public string FolderName;

        /// <summary>The executable, relative to the client's folder.</summary>
        public string ExeRelPath;
    }

    /// <summary>
    /// The two clients the chooser offers.
    /// </summary>
    internal static class Profiles
    {
        public static readonly ClientProfile Otc = new ClientProfile
        {
            Key = "otc",
            Label = "ITC 15.25",
            ShortDesc = "Cliente leve e personalizável, com os módulos do servidor.",
            Badge = "ITC",
            DownloadSizeLabel = "~100 MB",
            FolderName = "OTClient_WelvotroGlobal",
            ExeRelPath = "otclient.exe"
        };

        public static readonly ClientProfile Official = new ClientProfile
        {
            Key = "official",
            Label = "Cliente Oficial",
            ShortDesc = "Cliente oficial 15.25, com a interface original.",
            Badge = "OFICIAL",
            DownloadSizeLabel = "~100 MB",
            FolderName = "Client1525",
            ExeRelPath = "bin/client.exe"
        };

        /// <summary>
        /// Returns the profile for a key, ignoring case, or null when the key is unknown.
        /// </summary>
        public static ClientProfile ByKey(string key)
        {
            if (string.Equals(key, Otc.Key, StringComparison.OrdinalIgnoreCase)) return Otc;
            if (string.Equals(key, Official.Key, StringComparison.OrdinalIgnoreCase)) return Official;
            return null;
        }
    }
}
