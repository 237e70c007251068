/*
 * Replaces the running launcher with a downloaded and verified copy. Offered decides from the
 * manifest. ReplaceAsync downloads to a ".new" file beside the exe, renames the exe to ".old",
 * then moves ".new" into its place, undoing the rename if that fails. Restart starts the new exe
 * with the original arguments plus NoSelfUpdateArg, and CleanUp later deletes ".old", retrying
 * while the exiting process still holds it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuareVik
{
    // A .exe cannot overwrite itself, so the running launcher moves itself aside
    // (MoveFile of a running image is allowed) and the new one takes its place.
    internal static class SelfUpdate
    {
        // Appended on restart so the new process does not try to update again.
        public const string NoSelfUpdateArg = "--no-self-update";

        public static string ExePath
        {
            // The ".new" and ".old" names are built from this path, so all three files sit in the
            // launcher's directory.
            get { return Path.GetFullPath(Assembly.GetEntryAssembly().Location); }
        }

        public static bool Offered(Manifest manifest)
        {
            // Offered only when the url, the hash and a positive size are all present and the
            // announced version is newer than this build.
            return manifest.LauncherUrl != null
                && manifest.LauncherSha256 != null
                && manifest.LauncherSize > 0
                && Updater.IsNewer(manifest.LauncherVersion, LauncherConfig.LauncherVersion);
        }

        public static async Task ReplaceAsync(Manifest manifest, bool allowFile, IProgress<Step> progress)
        {
            Uri url = Updater.CheckUrl(manifest.LauncherUrl, allowFile);
            string exe = ExePath;
            string staged = exe + ".new";
            string previous = exe + ".old";

            try
            {
                // The download is checked against size and hash before the exe is touched, so a
                // failed download leaves the current launcher in place.
                await Updater.DownloadVerifiedAsync(url, staged, manifest.LauncherSize, manifest.LauncherSha256, progress);
                // A leftover ".old" from an earlier update is removed first, because File.Move
                // fails when the destination exists.
                if (File.Exists(previous))
                    File.Delete(previous);
                File.Move(exe, previous);
                try
                {
                    File.Move(staged, exe);
                }
                catch
                {
                    // Put the old launcher back rather than leave no launcher at all.
                    File.Move(previous, exe);
                    throw;
                }
            }
            catch
            {
                // Reached on any failure, including after the rollback above, so a half-written or
                // unused ".new" is not left behind.
                Updater.TryDeleteFile(staged);
                throw;
            }
            Log.Write("Launcher " + LauncherConfig.LauncherVersion + " remplacé par " + manifest.LauncherVersion);
        }

        /// <summary>
        /// Only starts the new process; ending this one is left to the caller.
        /// </summary>
        public static void Restart(string[] args)
        {
            StringBuilder line = new StringBuilder();
            foreach (string arg in args)
            {
                // An existing NoSelfUpdateArg is dropped and appended once at the end, so repeated
                // restarts do not accumulate copies.
                if (arg == NoSelfUpdateArg)
                    continue;
                line.Append(Quote(arg)).Append(' ');
            }
            line.Append(NoSelfUpdateArg);

            Process.Start(new ProcessStartInfo(ExePath, line.ToString())
            {
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory
            });
        }

        public static void CleanUpInBackground()
        {
            // Skips the background task entirely when there is nothing to delete.
            if (!File.Exists(ExePath + ".old"))
                return;
            Task.Run(delegate { CleanUp(); });
        }

        // The old image is locked while the previous process is still exiting.
        public static void CleanUp()
        {
            string old = ExePath + ".old";
            // Up to 20 attempts 250 ms apart, about five seconds, for the previous process to
            // release the old image.
            for (int attempt = 0; attempt < 20 && File.Exists(old); attempt++)
            {
                try { File.Delete(old); }
                catch (Exception) { Thread.Sleep(250); continue; }
                return;
            }
            if (File.Exists(old))
                Log.Write("Ancien launcher laissé en place : " + old);
        }

        /// <summary>
        /// Quotes an argument for a Windows command line: text without space, tab or quote passes
        /// unchanged; otherwise it is wrapped in quotes, and backslashes are doubled only before a
        /// quote or the closing quote, so C:\My Dir\ becomes "C:\My Dir\\" and an empty string
        /// becomes "".
        /// </summary>
        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return arg;
            StringBuilder result = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                    backslashes++;
                else
                {
                    if (c == '"')
                        result.Append('\\', backslashes * 2 + 1).Append('"');
                    else
                        result.Append('\\', backslashes).Append(c);
                    backslashes = 0;
                }
            }
            result.Append('\\', backslashes * 2).Append('"');
            return result.ToString();
        }
    }
}
