/*
 * Appends timestamped lines to a file when PathName is set; a null PathName turns logging off and
 * any failure is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace QuareVik
{
    // Journal minimal.
    static class Log
    {
        public static string PathName;

        public static void Write(string text)
        {
            if (PathName == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                // Each line is local time, two spaces, the text and CRLF, written as UTF-8 without
                // a byte-order mark.
                File.AppendAllText(PathName,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n",
                    new UTF8Encoding(false));
            }
            catch (Exception)
            {
                // Le journal n'est jamais la raison d'un échec.
            }
        }
    }
}
