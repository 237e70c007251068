/*
 * Holds the launcher's fixed settings and works out its web addresses and local folders. Web
 * addresses are built by joining the site root with fixed paths. Data, install, log and save
 * locations come from per-user system folders.
 */
using System;
using System.IO;

namespace QuareVik
{
    internal static class LauncherConfig
    {
        // Current release.
        public const string LauncherVersion = "1.0.1";
        // ── Public site ───────────────────────────────────────────────────
        public const string SiteUrl = "https://game-portal.example";
        public const string FeedbackPath = "/feedback";
        public const string SuggestionPath = "/suggestion";
        public const string BugPath = "/bug";
        public const string PatchnotesPath = "/patchnotes";
        public const string ManifestPath = "/releases/latest.json";
        public const string LauncherPath = "/releases/QuareVik.exe";

        // Manifest URL composed from the site (null when SiteUrl unset).
        public static string ManifestUrl { get { return SitePage(ManifestPath); } }
        public static string LauncherDownloadUrl { get { return SitePage(LauncherPath); } }

        // Compose a full URL for one of the site paths above; null
        // when the site isn't configured.
        public static string SitePage(string path)
        {
            // Trailing slashes are trimmed so a root ending in / plus /bug yields one slash, not
            // two; an empty root gives null, which ManifestUrl and LauncherDownloadUrl pass on.
            return string.IsNullOrEmpty(SiteUrl) ? null : SiteUrl.TrimEnd('/') + path;
        }
        public static string DataDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "PokemonRendarex");
            }
        }
        /// <summary>
        /// Install and log paths both sit under DataDir, inside the local (non-roaming)
        /// application-data folder.
        /// </summary>
        public static string DefaultInstallDir { get { return Path.Combine(DataDir, "Game"); } }
        public static string DefaultLogPath { get { return Path.Combine(DataDir, "launcher.log"); } }
        public const string SaveFolderName = "Pokémon Rendarex";
        /// <summary>
        /// Saves go under the roaming ApplicationData folder, apart from the install and log under
        /// DataDir.
        /// </summary>
        public static string SaveDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), SaveFolderName);
            }
        }
    }
}
