/*
 * Calls the launcher's classes directly instead of running the process. It covers argument
 * parsing, manifest parsing, reading an installed game, version comparison, address checks, and
 * zip extraction through Updater.InstallAsync. For extraction it uses a manifest built by hand
 * from a local zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

namespace QuareVik.Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void OptionsRefuseAnUnknownArgumentAndAMissingValue()
        {
            // The error message names the misspelled option.
            Assert.Contains("--instal-dir", Assert.Throws<ArgumentException>(delegate { Options.Parse(new[] { "--instal-dir", "x" }); }).Message);
            // --log given last, with no value after it, is refused.
            Assert.Contains("--log", Assert.Throws<ArgumentException>(delegate { Options.Parse(new[] { "--selftest", "--log" }); }).Message);
        }

        [Fact]
        public void ManifestRefusesUnreadableEmptyOrIncompleteText()
        {
            // Text that is not JSON, the JSON value null, a manifest without size, and a version
            // that is not numeric are each refused.
            Assert.Throws<InvalidDataException>(delegate { Manifest.Parse("{ pas du json"); });
            Assert.Throws<InvalidDataException>(delegate { Manifest.Parse("null"); });
            Assert.Throws<InvalidDataException>(delegate { Manifest.Parse("{\"version\": \"1.0\", \"url\": \"file:///z.zip\", \"sha256\": \"ab\"}"); });
            Assert.Throws<InvalidDataException>(delegate { Manifest.Parse("{\"version\": \"v1\", \"url\": \"file:///z.zip\", \"size\": 3, \"sha256\": \"ab\"}"); });
        }

        [Fact]
        public void InstalledGameNeedsGameExeAndAVersion()
        {
            string dir = Site.NewFolder();
            // The file holds a comment line and other keys, with spaces around '=', but there is
            // no Game.exe yet, so nothing counts as installed.
            File.WriteAllText(Path.Combine(dir, "version.ini"), "# build\nchannel=stable\nversion = 1.2.3\n");
            Assert.Null(InstalledGame.Read(dir));
            File.WriteAllText(Path.Combine(dir, "Game.exe"), "");
            Assert.Equal("1.2.3", InstalledGame.Read(dir).Version);
            // A version that is not numeric makes the folder count as not installed.
            File.WriteAllText(Path.Combine(dir, "version.ini"), "version=bêta\n");
            Assert.Null(InstalledGame.Read(dir));
        }

        [Fact]
        public void IsNewerComparesVersionsAndTakesNothingAsOlder()
        {
            // Compared part by part as numbers: 10 beats 9, although the string "1.10.0" sorts
            // before "1.9.0".
            Assert.True(Updater.IsNewer("1.10.0", "1.9.0"));
            Assert.False(Updater.IsNewer("1.0.0", "1.0.0"));
            // A null candidate is never newer, and anything is newer than null.
            Assert.False(Updater.IsNewer(null, LauncherConfig.LauncherVersion));
            Assert.True(Updater.IsNewer("1.0.0", null));
        }

        [Fact]
        public void CheckUrlAcceptsTheGameSiteInHttpsAndFilesOnlyWhenAllowed()
        {
            // With file addresses disallowed, only https on the game site's host is accepted;
            // another host, http and file are refused.
            Assert.Equal("game-portal.example", Updater.CheckUrl(LauncherConfig.ManifestUrl, false).Host);
            Assert.Equal("game-portal.example", Updater.CheckUrl(LauncherConfig.LauncherDownloadUrl, false).Host);
            Assert.Throws<InvalidDataException>(delegate { Updater.CheckUrl("https://elsewhere.example/releases/latest.json", false); });
            Assert.Throws<InvalidDataException>(delegate { Updater.CheckUrl("http://game-portal.example/releases/latest.json", false); });
            Assert.Throws<InvalidDataException>(delegate { Updater.CheckUrl("file:///tmp/latest.json", false); });
            Assert.Equal(Uri.UriSchemeFile, Updater.CheckUrl("file:///tmp/latest.json", true).Scheme);
        }

        [Fact]
        public void ExtractionTakesAZipWithoutTopFolderAndRefusesAnEntryLeavingTheFolder()
        {
            string dir = Site.NewFolder();
            string game = Path.Combine(dir, "game");
            // Entries sit at the zip's root. Every entry holds "version=2.0.0", so version.ini
            // reads 2.0.0.
            Install(Zip(Path.Combine(dir, "flat.zip"), "Game.exe", "version.ini"), game);
            Assert.Equal("2.0.0", InstalledGame.Read(game).Version);

            // An entry named "../escaped.txt" would land next to the game folder.
            string escaping = Zip(Path.Combine(dir, "escaping.zip"), "Game.exe", "version.ini", "../escaped.txt");
            Assert.Throws<InvalidDataException>(delegate { Install(escaping, game); });
            // The refused archive wrote nothing outside the folder and left the earlier install in
            // place.
            Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
            Assert.Equal("2.0.0", InstalledGame.Read(game).Version);
        }

        private static string Zip(string path, params string[] entries)
        {
            using (ZipArchive archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                        writer.Write("version=2.0.0\n");
                }
            }
            return path;
        }

        private static void Install(string zip, string game)
        {
            Manifest manifest = new Manifest();
            manifest.Version = "2.0.0";
            manifest.Url = new Uri(zip).AbsoluteUri;
            manifest.Size = new FileInfo(zip).Length;
            using (SHA256 sha = SHA256.Create())
                manifest.Sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
            // Blocks on the task so that extraction errors surface as exceptions in the test.
            Updater.InstallAsync(manifest, game, true, new Progress<Step>()).GetAwaiter().GetResult();
        }
    }
}
