/*
 * Gives read access, one property per key, to the appSettings entries of the application's
 * configuration file. Each property looks its key up again on every read, so nothing is cached.
 */
using System.Configuration;

namespace ChipCardApplication
{
    /// <summary>
    /// The settings of App.config's appSettings, by name.
    /// </summary>
    public static class AppSettings
    {
        /// <summary>
        /// ConfigurationManager.AppSettings gives null for a key that the file lacks, so any of
        /// these properties can be null.
        /// </summary>
        public static string RemSigRegistry => ConfigurationManager.AppSettings["RemSigRegistry"];
        public static string RemSigEndpoint => ConfigurationManager.AppSettings["RemSigEndpoint"];
        public static string RemSigSecretToken => ConfigurationManager.AppSettings["RemSigSecretToken"];
        public static string VersionUrl => ConfigurationManager.AppSettings["VersionUrl"];
        public static string VersionFilePath => ConfigurationManager.AppSettings["VersionFilePath"];
        public static string RemSigDownloadUrl => ConfigurationManager.AppSettings["RemSigDownloadUrl"];
        public static string OidcAuthority => ConfigurationManager.AppSettings["OidcAuthority"];
        public static string MiniDriverRegistry => ConfigurationManager.AppSettings["MiniDriverRegistry"];
        public static string MiniDriverRegistryValue => ConfigurationManager.AppSettings["MiniDriverRegistryValue"];
    }
}
