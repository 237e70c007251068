/*
 * Downloads, verifies and installs the game described by a manifest, and starts it. Every address
 * goes through CheckUrl first. InstallAsync checks disk space, then DownloadAndSwapAsync downloads
 * to a .part file beside the install folder and checks its size and SHA-256. It then extracts into
 * a sibling .new folder, confirms the extracted version and swaps folders through a sibling .old
 * one. Progress goes to the caller's IProgress<Step>, which must not be null.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace QuareVik
{
    static class Updater
    {
        // ------------------------------------------------------------------
        // Manifeste et version
        // ------------------------------------------------------------------
        public static Version ParseVersion(string text)
        {
            Version version;
            // Null for null, empty or anything Version.TryParse rejects, such as "v1.2".
            if (string.IsNullOrEmpty(text)) return null;
            return Version.TryParse(text, out version) ? version : null;
        }

        /// <summary>
        /// An unparseable candidate is never newer, and a missing or unparseable installed version
        /// loses to any valid one. Components compare numerically, so "1.10" beats "1.9" and
        /// "1.2.0" beats "1.2".
        /// </summary>
        public static bool IsNewer(string candidate, string installed)
        {
            Version a = ParseVersion(candidate);
            if (a == null) return false;
            Version b = ParseVersion(installed);
            return b == null || a > b;
        }

        /// <summary>
        /// Uses 1048576 bytes per unit, one decimal and French formatting, so 1572864 bytes gives
        /// "1,5 Mo".
        /// </summary>
        public static string Megabytes(long bytes)
        {
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.GetCultureInfo("fr-FR")) + " Mo";
        }

        // ------------------------------------------------------------------
        // Adresses
        // ------------------------------------------------------------------
        static string AllowedHost
        {
            // Null when LauncherConfig.SiteUrl is empty or not absolute, which lifts the host
            // check in CheckUrl.
            get
            {
                Uri site;
                if (string.IsNullOrEmpty(LauncherConfig.SiteUrl)) return null;
                return Uri.TryCreate(LauncherConfig.SiteUrl, UriKind.Absolute, out site) ? site.Host : null;
            }
        }

        /// <summary>
        /// Returns the parsed URI or throws InvalidDataException. File URIs pass only with
        /// allowFile and skip the host check, and any other scheme except https is refused. The
        /// host comparison ignores case, and the port and path are not checked.
        /// </summary>
        public static Uri CheckUrl(string url, bool allowFile)
        {
            Uri uri;
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out uri))
                throw new InvalidDataException("Adresse invalide : " + url);
            if (allowFile && uri.Scheme == Uri.UriSchemeFile) return uri;
            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("Adresse refusée, https uniquement : " + url);

            string host = AllowedHost;
            // Sans site configuré, toute adresse https est acceptée.
            if (host != null && !string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Adresse refusée, hors du site du jeu : " + url);
            return uri;
        }

        /// <summary>
        /// A file URI gets a bare client. NoCacheNoStore keeps a cached manifest or archive from
        /// being returned instead of the current one.
        /// </summary>
        static WebClient NewClient(Uri uri)
        {
            WebClient client = new WebClient();
            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                client.Headers[HttpRequestHeader.UserAgent] = "QuareVik/" + LauncherConfig.LauncherVersion;
                client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            }
            return client;
        }

        // ------------------------------------------------------------------
        // Téléchargement du manifeste
        // ------------------------------------------------------------------
        public static async Task<Manifest> FetchManifestAsync(string url, bool allowFile)
        {
            Uri uri = CheckUrl(url, allowFile);
            using (WebClient client = NewClient(uri))
            {
                // The client is disposed once the text is read, and parsing is left to
                // Manifest.Parse.
                client.Encoding = Encoding.UTF8;
                string text = await client.DownloadStringTaskAsync(uri);
                return Manifest.Parse(text);
            }
        }

        public static async Task InstallAsync(Manifest manifest, string installDir, bool allowFile,
                                              IProgress<Step> progress)
        {
            Uri uri = CheckUrl(manifest.Url, allowFile);
            // Example: C:\Games\QV gives C:\Games\download.zip.part, C:\Games\QV.new and
            // C:\Games\QV.old. A drive root has no parent, so Path.Combine would throw.
            installDir = Path.GetFullPath(installDir);
            string parent = Path.GetDirectoryName(installDir);
            string download = Path.Combine(parent, "download.zip.part");
            string staging = installDir + ".new";
            string backup = installDir + ".old";

            Directory.CreateDirectory(parent);
            // Space is checked before downloading, so a full disk fails with nothing to clean up.
            EnsureFreeSpace(parent, manifest.Size);

            try
            {
                // The catch removes only the partial zip and the staging folder, then rethrows. A
                // leftover backup is cleared by FreeBackupPath on a later install.
                await DownloadAndSwapAsync(manifest, uri, installDir, download, staging, backup, progress);
            }
            catch
            {
                // On repart de zéro à la prochaine relance : on ne garde jamais un zip ou un dossier abîmés.
                // Le dossier actuel n'a pas été touché.
                TryDeleteFile(download);
                TryDeleteDirectory(staging);
                throw;
            }
            progress.Report(new Step("Version " + manifest.Version + " installée.", 100));
        }

        static async Task DownloadAndSwapAsync(Manifest manifest, Uri uri, string installDir,
                                               string download, string staging, string backup,
                                               IProgress<Step> progress)
        {
            // The archive is fully verified before staging is cleared. Extraction runs on the
            // thread pool because the ZipFile work is synchronous.
            await DownloadVerifiedAsync(uri, download, manifest.Size, manifest.Sha256, progress);
            DeleteDirectory(staging);
            await Task.Run(delegate { Extract(download, staging, progress); });

            InstalledGame extracted = InstalledGame.Read(staging);
            // Any mismatch, or a null from InstalledGame.Read, aborts before the live folder is
            // touched.
            if (extracted == null || extracted.Version != manifest.Version)
                throw new InvalidDataException("L'archive ne contient pas la version annoncée (" + manifest.Version + ").");

            // L'échange des dossiers se fait en deux renommages, seulement quand l'archive est déjà là et vérifiée.
            // En cas d'échec au milieu, l'ancien dossier est remis en place.
            progress.Report(new Step("Finalisation…", -1));
            // On a first install there is no live folder, so only the second rename happens.
            backup = FreeBackupPath(backup);
            if (Directory.Exists(installDir))
            {
                // Both kinds of rename failure become one IOException asking the player to close
                // the game.
                try { Directory.Move(installDir, backup); }
                catch (IOException) { throw new IOException("Le jeu semble encore ouvert. Ferme-le, puis réessaie."); }
                catch (UnauthorizedAccessException) { throw new IOException("Le jeu semble encore ouvert. Ferme-le, puis réessaie."); }
            }
            try
            {
                Directory.Move(staging, installDir);
            }
            catch
            {
                // Restores the backup only when installDir is still free, and the original
                // exception is rethrown either way.
                if (Directory.Exists(backup) && !Directory.Exists(installDir))
                    Directory.Move(backup, installDir);
                throw;
            }
            // Backup removal is best effort and only logged, but the zip is deleted strictly.
            TryDeleteDirectory(backup);
            DeleteFile(download);
        }

        // ------------------------------------------------------------------
        // Téléchargement vérifié
        // ------------------------------------------------------------------
        public static async Task DownloadVerifiedAsync(Uri uri, string path, long expectedSize, string expectedSha256,
                                                       IProgress<Step> progress)
        {
            DeleteFile(path);
            progress.Report(new Step("Téléchargement…", 0));

            using (WebClient client = NewClient(uri))
            {
                client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                {
                    // Falls back to expectedSize when the server gives no total. Example: 52428800
                    // of 209715200 bytes gives 25. Math.Max avoids division by zero and Math.Min
                    // caps the value at 100.
                    long size = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : expectedSize;
                    int percent = (int)Math.Min(100, e.BytesReceived * 100 / Math.Max(1L, size));
                    progress.Report(new Step("Téléchargement… " + Megabytes(e.BytesReceived) + " sur " + Megabytes(size), percent));
                };
                await client.DownloadFileTaskAsync(uri, path);
            }

            progress.Report(new Step("Vérification du fichier…", -1));
            // Length is checked first, so a truncated file fails without being hashed.
            long got = new FileInfo(path).Length;
            if (got != expectedSize)
                throw new InvalidDataException(
                    "Le téléchargement est incomplet (" + got + " octets reçus sur " + expectedSize + "). Réessaie.");
            string hash = await Task.Run(delegate { return Sha256Of(path); });
            // Sha256Of returns lowercase hex, so case is ignored here. A null expectedSha256
            // always fails the check.
            if (!string.Equals(hash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Le fichier téléchargé est abîmé (son empreinte ne correspond pas). Réessaie.");
        }

        // ------------------------------------------------------------------
        // Lancement du jeu
        // ------------------------------------------------------------------
        public static void Launch(string installDir)
        {
            // Starts Game.exe without the shell and does not wait for it to exit.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(installDir, "Game.exe"));
            info.WorkingDirectory = installDir; // le jeu lit ses fichiers par chemins relatifs
            info.UseShellExecute = false;
            Process.Start(info);
        }

        // ------------------------------------------------------------------
        // Extraction : un dossier racine commun du zip est retiré
        // ------------------------------------------------------------------
        static void Extract(string zipPath, string destination, IProgress<Step> progress)
        {
            // The trailing separator keeps a sibling such as QV.new2 from passing the prefix check
            // below.
            string root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                string top = CommonTopFolder(archive);
                int total = Math.Max(1, archive.Entries.Count);
                int done = 0;
                int lastPercent = -1;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    done++;
                    string relative = entry.FullName.Replace('\\', '/');
                    // Example: with top "game/", game/data/a.bin goes to data/a.bin. The top
                    // folder's own entry becomes empty and is skipped like other directory
                    // entries.
                    if (top != null) relative = relative.Substring(top.Length);
                    if (relative.Length == 0 || relative.EndsWith("/")) continue;
                    // GetFullPath resolves .. segments, so an entry like ../x lands outside root
                    // and is refused.
                    string target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Chemin refusé dans l'archive : " + entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                    int percent = done * 100 / total;
                    // Reports only when the integer percent changes, so at most 101 times. Skipped
                    // entries still advance done.
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress.Report(new Step("Installation… " + percent + " %", percent));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the shared first segment with its slash, such as "game/", only when every entry
        /// starts with it. A root-level file, a leading slash (slash &lt;= 0) or an empty archive
        /// gives null. The comparison is case-sensitive.
        /// </summary>
        static string CommonTopFolder(ZipArchive archive)
        {
            string top = null;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                int slash = name.IndexOf('/');
                if (slash <= 0) return null; // un fichier à la racine du zip : pas de dossier commun
                string folder = name.Substring(0, slash + 1);
                if (top == null) top = folder;
                else if (top != folder) return null;
            }
            return top;
        }

        // ------------------------------------------------------------------
        // Outils
        // ------------------------------------------------------------------
        static string Sha256Of(string path)
        {
            // Hashes the file from a stream and returns 64 lowercase hex characters, two per byte.
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Deletes every sibling directory whose name starts with the backup name, the plain .old
        /// one included, and logs any failure. If the plain name survives, a name suffixed with a
        /// seconds timestamp is returned instead.
        /// </summary>
        static string FreeBackupPath(string backup)
        {
            string parent = Path.GetDirectoryName(backup);
            foreach (string stray in Directory.GetDirectories(parent, Path.GetFileName(backup) + "*"))
                TryDeleteDirectory(stray);
            if (!Directory.Exists(backup)) return backup;
            return backup + "-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Needs 2.5 times the zip size, so a 400 MB zip needs 1000 MB free.
        /// </summary>
        static void EnsureFreeSpace(string folder, long zipSize)
        {
            // Le zip sur disque, son extraction temporaire dans "new", puis le dossier actuel rangé dans "old" le temps
            // de l'échange : il faut voir large.
            long needed = zipSize * 5 / 2;
            DriveInfo drive;
            // If DriveInfo rejects the root, or the drive is not ready, the check is skipped
            // rather than blocking the install.
            try { drive = new DriveInfo(Path.GetPathRoot(folder)); }
            catch (ArgumentException) { return; }
            if (drive.IsReady && drive.AvailableFreeSpace < needed)
                throw new IOException("Pas assez de place sur le disque " + drive.Name + " : il faut "
                    + Megabytes(needed) + " de libre.");
        }

        /// <summary>
        /// Does nothing when the file is absent, and any deletion error propagates.
        /// </summary>
        static void DeleteFile(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        /// <summary>
        /// Failures are logged and swallowed, so cleanup in a catch never replaces the exception
        /// being rethrown.
        /// </summary>
        static void TryDeleteDirectory(string path)
        {
            try { DeleteDirectory(path); }
            catch (Exception e) { Log.Write("Dossier laissé en place (" + path + ") : " + e.Message); }
        }

        /// <summary>
        /// File counterpart of TryDeleteDirectory, visible to the rest of the assembly.
        /// </summary>
        internal static void TryDeleteFile(string path)
        {
            try { DeleteFile(path); }
            catch (Exception e) { Log.Write("Fichier laissé en place (" + path + ") : " + e.Message); }
        }
    }
}
