/*
 * Runs a copy of the built launcher as a separate process in --selftest mode against releases
 * generated in temporary folders. Each test checks the exit code, the console output and the log
 * written next to the install folder. It also reads the installed version back with
 * InstalledGame.Read.
 */
using System.IO;
using Xunit;

namespace QuareVik.Tests
{
    // QuareVik.exe --selftest against local releases.
    public class HeadlessJobTests
    {
        [Fact]
        public void InstallsThenIsUpToDateThenUpdates()
        {
            string dir = Site.NewFolder();
            string game = Path.Combine(dir, "game");
            string exe = Site.CopyLauncher();
            string output;
            string first = Site.MakeRelease(Path.Combine(dir, "site1"), "1.0.0", "");

            // Exit code 0 is success; SelfTest passes --log so the log lands in game + ".log".
            Assert.Equal(0, Site.SelfTest(exe, first, game, "", out output));
            Assert.Contains("OK : version 1.0.0 installée dans " + game, output);
            Assert.Equal("1.0.0", InstalledGame.Read(game).Version);
            Assert.Contains("[selftest] OK : version 1.0.0", File.ReadAllText(game + ".log"));

            // Running again against the same release must change nothing.
            Assert.Equal(0, Site.SelfTest(exe, first, game, "", out output));
            Assert.Contains("à jour, rien à faire", output);

            // A newer release at a new address makes the same install folder update.
            string second = Site.MakeRelease(Path.Combine(dir, "site2"), "1.1.0", "");
            Assert.Equal(0, Site.SelfTest(exe, second, game, "", out output));
            Assert.Equal("1.1.0", InstalledGame.Read(game).Version);
        }

        [Fact]
        public void ADownloadThatDoesNotMatchTheManifestFailsAndKeepsTheInstalledGame()
        {
            string dir = Site.NewFolder();
            string game = Path.Combine(dir, "game");
            string exe = Site.CopyLauncher();
            string output;
            Assert.Equal(0, Site.SelfTest(exe, Site.MakeRelease(Path.Combine(dir, "site1"), "1.0.0", ""), game, "", out output));
            string next = Site.MakeRelease(Path.Combine(dir, "site2"), "1.1.0", "");

            // Replaces the digest in the manifest so that the downloaded zip no longer matches it.
            Site.EditManifest(next, "\"sha256\": \"\\w+\"", "\"sha256\": \"" + new string('0', 64) + "\"");
            // Exit code 1 marks a failed job.
            Assert.Equal(1, Site.SelfTest(exe, next, game, "", out output));
            Assert.Contains("empreinte ne correspond pas", output);
            // The wrong digest is still in place, yet the failure reported is the size one.
            Site.EditManifest(next, "\"size\": \\d+", "\"size\": 1");
            Assert.Equal(1, Site.SelfTest(exe, next, game, "", out output));
            Assert.Contains("incomplet", output);

            // Neither failed download touched the version already installed.
            Assert.Equal("1.0.0", InstalledGame.Read(game).Version);
        }

        [Fact]
        public void ReplacesTheLauncherWithTheAnnouncedOneUnlessToldNot()
        {
            string dir = Site.NewFolder();
            string game = Path.Combine(dir, "game");
            string exe = Site.CopyLauncher();
            string announced = Path.Combine(dir, "announced.exe");
            File.WriteAllText(announced, "QuareVik 1.0.2");
            string manifest = Site.MakeRelease(Path.Combine(dir, "site"), "1.0.0",
                "--launcher " + announced + " --launcher-version 1.0.2");
            string output;

            // A launcher left aside by an earlier update is removed on the next start.
            File.WriteAllText(exe + ".old", "QuareVik 1.0.0");
            Assert.Equal(0, Site.SelfTest(exe, manifest, game, "--check-only --no-self-update", out output));
            Assert.False(File.Exists(exe + ".old"));
            // With --no-self-update the launcher file is left as it was.
            Assert.NotEqual("QuareVik 1.0.2", File.ReadAllText(exe));

            // Without that option the launcher is swapped for the announced file, the previous one
            // is kept as .old, and --check-only leaves the game folder uncreated.
            Assert.Equal(0, Site.SelfTest(exe, manifest, game, "--check-only", out output));
            Assert.Contains("launcher remplacé", output);
            Assert.Equal("QuareVik 1.0.2", File.ReadAllText(exe));
            Assert.True(File.Exists(exe + ".old"));
            Assert.False(Directory.Exists(game));
        }
    }
}
