using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace QuareVik.Tests
{
    // Local releases made by the game site's stand-in (stubs/make_release.py),
    // and the built QuareVik.exe run as a process, as users run it.
    internal static class Site
    {
        public static string NewFolder()
        {
            // A fresh folder on each call ("N" gives 32 hex digits with no dashes); it is not
            // deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "quarevik-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Returns the file:// address of the release's latest.json.
        public static string MakeRelease(string dir, string version, string extra)
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a folder holding "stubs" is found.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            string output;
            string script = Path.Combine(stubs, "stubs", "make_release.py");
            Assert.Equal(0, Run("python3", script + " " + dir + " " + version + " " + extra, out output));
            return output.Trim();
        }

        public static void EditManifest(string url, string pattern, string replacement)
        {
            string path = new Uri(url).LocalPath;
            // Every match of the pattern is replaced.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), pattern, replacement));
        }

        // A copy of the built launcher in a folder of its own.
        public static string CopyLauncher()
        {
            string exe = Path.Combine(NewFolder(), "QuareVik.exe");
            // The type's assembly is the built QuareVik.exe. The copy lets self-update replace it
            // and leave a .old without touching the build.
            File.Copy(typeof(Options).Assembly.Location, exe);
            return exe;
        }

        public static int SelfTest(string exe, string manifest, string installDir, string extra, out string output)
        {
            return Run(exe, "--selftest --manifest " + manifest + " --install-dir " + installDir
                + " --log " + installDir + ".log " + extra, out output);
        }

        private static int Run(string file, string arguments, out string output)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            using (Process process = Process.Start(info))
            {
                // A launcher waiting on an error box is stopped.
                if (!process.WaitForExit(60000))
                    process.Kill();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
