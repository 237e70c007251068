/*
 * Runs the same update flow as the window without any UI: fetch the manifest, replace the launcher
 * if one is offered, stop for --check-only, compare with the installed version, install, and
 * re-read version.ini to confirm the result. Each message goes to both stdout and the log through
 * Say, and any exception becomes exit code 1.
 */
using System;
using System.IO;
using System.Text;

namespace QuareVik
{
    // Headless check for CI and for testing against a local HTTP server :
    //   QuareVik.exe --selftest --manifest http://127.0.0.1:8765/latest.json
    // Exit code 0 on success, 1 on failure.
    internal static class SelfTest
    {
        public static int Run(Options options)
        {
            // Standard output is rewrapped as UTF-8 without a BOM and with AutoFlush, so accented
            // messages appear at once and intact in captured CI output.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            try
            {
                Say("manifeste : " + (options.ManifestUrl ?? "(aucun)"));
                if (options.ManifestUrl == null)
                    throw new InvalidOperationException("aucun manifeste configuré, passer --manifest");

                // GetAwaiter().GetResult() blocks and rethrows the original exception rather than
                // an AggregateException, so the catch below reports the real type and message.
                Manifest manifest = Updater.FetchManifestAsync(options.ManifestUrl, options.ManifestFromArgs).GetAwaiter().GetResult();
                Say("annoncé : version " + manifest.Version + ", " + manifest.Size + " octets");

                SelfUpdate.CleanUp();
                // The new launcher is not restarted; the rest of the test continues in this
                // process.
                if (!options.NoSelfUpdate && SelfUpdate.Offered(manifest))
                {
                    Say("launcher annoncé : " + manifest.LauncherVersion + ", celui-ci : " + LauncherConfig.LauncherVersion);
                    SelfUpdate.ReplaceAsync(manifest, options.ManifestFromArgs, new LogProgress()).GetAwaiter().GetResult();
                    Say("launcher remplacé : " + SelfUpdate.ExePath);
                }

                if (options.CheckOnly)
                    return 0;

                InstalledGame before = InstalledGame.Read(options.InstallDir);
                Say("installé : " + (before == null ? "rien" : before.Version));

                // A missing or unreadable installation always leads to an install; an existing one
                // is installed over only when the manifest version is newer.
                if (before != null && !Updater.IsNewer(manifest.Version, before.Version))
                {
                    Say("à jour, rien à faire");
                    return 0;
                }

                Updater.InstallAsync(manifest, options.InstallDir, options.ManifestFromArgs, new LogProgress()).GetAwaiter().GetResult();

                InstalledGame after = InstalledGame.Read(options.InstallDir);
                // Confirms that the installer actually wrote the announced version, not merely
                // that it finished without an exception.
                if (after == null || after.Version != manifest.Version)
                    throw new InvalidOperationException("après installation, version.ini ne dit pas " + manifest.Version);
                Say("OK : version " + after.Version + " installée dans " + options.InstallDir);
                return 0;
            }
            catch (Exception ex)
            {
                Say("ÉCHEC : " + ex.GetType().Name + " : " + ex.Message);
                return 1;
            }
        }

        private static void Say(string text)
        {
            Console.WriteLine(text);
            Log.Write("[selftest] " + text);
        }

        /// <summary>
        /// Throttles progress so the console and the log do not get one line per percent.
        /// </summary>
        private sealed class LogProgress : IProgress<Step>
        {
            private string lastText;
            private int lastTenth = -1;

            public void Report(Step step)
            {
                // Only report a change of text or of tenth.
                string key = step.Text.Split('…')[0];
                int tenth = step.Percent < 0 ? -1 : step.Percent / 10;
                if (key == lastText && tenth == lastTenth)
                    return;
                lastText = key;
                lastTenth = tenth;
                Say("  " + step.Text);
            }
        }
    }
}
