/*
 * Compares a version string downloaded from VersionUrl with the one in the local version file, and
 * provides a handler that opens the download page. NewerVersionExists returns true only when the
 * local file exists and holds a strictly lower version. Network, parse and file errors are logged
 * and give false.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;

namespace ChipCardApplication.Functionality.Versioning
{
    public static class VersioningCheck
    {
        public static string VersionRegistry = "VersionDate";
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static bool NewerVersionExists()
        {
            try
            {
                using var client = new HttpClient();
                // .Result blocks the calling thread until the download finishes.
                Version serverVersion = new Version(client.GetStringAsync(AppSettings.VersionUrl).Result);
                if (File.Exists(AppSettings.VersionFilePath))
                {
                    Version localVersion;
                    using (FileStream fs = new FileStream(AppSettings.VersionFilePath, FileMode.Open, FileAccess.Read))
                    {
                        using (StreamReader reader = new StreamReader(fs))
                        {
                            localVersion = new Version(reader.ReadToEnd());
                        }
                    }
                    // For example, local 1.2 against server 1.10 gives true, because Version
                    // compares each component as a number.
                    if (localVersion.CompareTo(serverVersion) < 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error checking for updates: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The (sender, EventArgs) signature lets this be attached directly to an event such as a
        /// click; it starts xdg-open through the shell with the download URL.
        /// </summary>
        public static void OpenDownloadPage(Object? sender, EventArgs e)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = "xdg-open", Arguments = AppSettings.RemSigDownloadUrl
            };
            Process.Start(processStartInfo);
        }
    }
}
