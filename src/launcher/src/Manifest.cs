/*
 * Turns the JSON release manifest into a typed Manifest and reads the installed game's version.ini
 * into an InstalledGame. Parse deserializes into a loose dictionary, copies each string value
 * through Text, converts the two size fields, and then rejects a manifest lacking a parseable
 * version, a url, a sha256 or a positive size. InstalledGame.Read returns null when version.ini or
 * Game.exe is missing, or when its version fails Updater.ParseVersion, so callers can treat null
 * as "nothing installed". Both types report bad data as InvalidDataException or null rather than
 * as partial objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace QuareVik
{
    // A progress message ; a negative Percent means indeterminate.
    internal sealed class Step
    {
        public readonly string Text;
        public readonly int Percent;
        public Step(string text, int percent) { Text = text; Percent = percent; }
    }

    /// <summary>
    /// Fields mirror the JSON keys; the launcher_* fields are optional here and matter only to
    /// SelfUpdate.Offered.
    /// </summary>
    internal sealed class Manifest
    {
        public string Version;
        public string Channel;
        public string FileName;
        public string Url;
        public long Size;
        public string Sha256;
        public string LauncherMin;
        public string Notes;
        public string LauncherVersion;
        public string LauncherUrl;
        public long LauncherSize;
        public string LauncherSha256;

        public static Manifest Parse(string json)
        {
            Dictionary<string, object> data;
            // Any deserializer failure becomes an InvalidDataException carrying the original
            // message, so callers catch a single exception type for a bad manifest.
            try
            {
                data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("latest.json illisible : " + ex.Message);
            }
            // Deserialization can yield null instead of throwing; that is treated as an empty
            // manifest.
            if (data == null)
                throw new InvalidDataException("latest.json est vide.");

            Manifest manifest = new Manifest();
            manifest.Version = Text(data, "version");
            manifest.Channel = Text(data, "channel");
            manifest.FileName = Text(data, "file");
            manifest.Url = Text(data, "url");
            manifest.Sha256 = Text(data, "sha256");
            manifest.LauncherMin = Text(data, "launcher_min");
            manifest.Notes = Text(data, "notes");
            manifest.LauncherVersion = Text(data, "launcher_version");
            manifest.LauncherUrl = Text(data, "launcher_url");
            manifest.LauncherSha256 = Text(data, "launcher_sha256");

            object size;
            // A number or a numeric string is accepted, for example "1048576" becomes 1048576; an
            // absent or null size leaves Size at 0, which the check below rejects.
            if (data.TryGetValue("size", out size) && size != null)
                manifest.Size = Convert.ToInt64(size, CultureInfo.InvariantCulture);
            object launcherSize;
            if (data.TryGetValue("launcher_size", out launcherSize) && launcherSize != null)
                manifest.LauncherSize = Convert.ToInt64(launcherSize, CultureInfo.InvariantCulture);

            // Only version, url, sha256 and size are required; channel, file, notes and every
            // launcher field may stay null.
            if (Updater.ParseVersion(manifest.Version) == null || manifest.Url == null || manifest.Sha256 == null || manifest.Size <= 0)
                throw new InvalidDataException("latest.json est incomplet : il faut version, url, size et sha256.");
            return manifest;
        }

        /// <summary>
        /// Gives the trimmed text form of a value, or null when the key is absent, the value is
        /// null or the text is blank; "  1.2 " gives "1.2", "   " gives null, and the number 3
        /// gives "3".
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || value == null)
                return null;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            return text.Length == 0 ? null : text;
        }
    }

    // version.ini beside Game.exe ; null unless both exist and the version parses.
    internal sealed class InstalledGame
    {
        public string Version;
        public string Channel;
        public string Commit;

        public static InstalledGame Read(string dir)
        {
            string ini = Path.Combine(dir, "version.ini");
            if (!File.Exists(ini) || !File.Exists(Path.Combine(dir, "Game.exe")))
                return null;

            InstalledGame installed = new InstalledGame();
            // Lines are processed in order, so a key that appears twice keeps its last value.
            foreach (string line in File.ReadAllLines(ini, Encoding.UTF8))
            {
                // Removes a leading byte-order mark if one survives decoding, so the first key
                // still matches.
                string trimmed = line.Trim().TrimStart('\uFEFF');
                // Blank lines, lines starting with # and lines without '=' are skipped.
                if (trimmed.Length == 0 || trimmed.StartsWith("#"))
                    continue;
                int equals = trimmed.IndexOf('=');
                if (equals < 0)
                    continue;
                // The split is at the first '=', so "commit=ab=cd" gives key "commit" and value
                // "ab=cd"; keys are case-sensitive and unknown keys are ignored.
                string key = trimmed.Substring(0, equals).Trim();
                string value = trimmed.Substring(equals + 1).Trim();
                if (key == "version") installed.Version = value;
                else if (key == "channel") installed.Channel = value;
                else if (key == "commit") installed.Commit = value;
            }
            // Channel and commit are optional; only a version that parses makes the result
            // non-null.
            return Updater.ParseVersion(installed.Version) == null ? null : installed;
        }
    }

}
