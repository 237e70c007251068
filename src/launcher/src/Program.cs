/*
 * Entry point: it fixes the TLS setting, parses the options, directs logging, and then either runs
 * the headless self-test and returns its exit code or tidies a previous launcher and runs
 * MainForm.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace QuareVik
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Force TLS 1.2 unless the runtime leaves the protocol choice to the system.
            if (ServicePointManager.SecurityProtocol != 0)
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Options options;
            try
            {
                options = Options.Parse(args);
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(ex.Message, "Pokémon Rendarex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }

            // Set before either branch, so the self-test and the cleanup both log to the chosen
            // file.
            Log.PathName = options.LogPath;

            if (options.SelfTest)
                return SelfTest.Run(options);

            // Only the windowed path gets here; SelfTest runs CleanUp synchronously itself.
            SelfUpdate.CleanUpInBackground();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(options));
            return 0;
        }
    }
}
