/*
 * Builds the launcher settings from the command line, starting from the LauncherConfig defaults
 * and overriding them flag by flag. Program calls Parse once and turns its ArgumentException into
 * an error box and exit code 2.
 */
using System;
using System.IO;

namespace QuareVik
{
    // Unknown arguments are an error, so a mistyped option does not cause
    // a silent installation.
    internal sealed class Options
    {
        public string[] RawArgs;
        public string ManifestUrl;
        /// <summary>
        /// Set only by --manifest; SelfTest passes it on to the Updater calls and to
        /// SelfUpdate.ReplaceAsync, where it becomes the allowFile argument of Updater.CheckUrl.
        /// </summary>
        public bool ManifestFromArgs;
        public string InstallDir;
        public string LogPath;
        public bool SelfTest;
        public bool CheckOnly;
        public bool NoSelfUpdate;

        public static Options Parse(string[] args)
        {
            Options options = new Options();
            options.RawArgs = args;
            // The configured manifest URL can be null; SelfTest refuses to run without one.
            options.ManifestUrl = LauncherConfig.ManifestUrl;
            options.InstallDir = LauncherConfig.DefaultInstallDir;
            options.LogPath = LauncherConfig.DefaultLogPath;

            // A repeated option simply overwrites the earlier value, so the last one wins.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "--selftest")
                    options.SelfTest = true;
                else if (arg == "--check-only")
                    options.CheckOnly = true;
                else if (arg == SelfUpdate.NoSelfUpdateArg)
                    options.NoSelfUpdate = true;
                else if (arg == "--manifest")
                {
                    options.ManifestUrl = Next(args, ref i);
                    options.ManifestFromArgs = true;
                }
                else if (arg == "--install-dir")
                    options.InstallDir = Path.GetFullPath(Next(args, ref i));
                else if (arg == "--log")
                    options.LogPath = Path.GetFullPath(Next(args, ref i));
                else
                    throw new ArgumentException("Argument inconnu : " + arg);
            }
            return options;
        }

        /// <summary>
        /// Consumes the value that follows an option and moves i onto it so the loop skips it: with
        /// {"--log", "a.txt"}, at i = 0 it returns "a.txt" and leaves i at 1, and a trailing
        /// "--log" throws.
        /// </summary>
        private static string Next(string[] args, ref int i)
        {
            if (i + 1 >= args.Length)
                throw new ArgumentException("Valeur manquante après " + args[i]);
            return args[++i];
        }
    }
}
