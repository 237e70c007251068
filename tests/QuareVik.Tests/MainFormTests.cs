/*
 * Drives the real MainForm through the Window helper, which queues each form to one shared STA
 * thread. The test thread reads the form only through Invoke. It polls the accept button's text
 * and the text of every control, and clicks through PerformClick. Each test closes its window so
 * that the shared thread can run the next one.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuareVik.Tests
{
    // The real MainForm against local releases, run under xvfb-run.
    public class MainFormTests
    {
        [Fact]
        public void InstallsThenPlays()
        {
            string dir = Site.NewFolder();
            string game = Path.Combine(dir, "game");
            // The constructor returns only once the form has been shown.
            Window window = new Window(Site.MakeRelease(Path.Combine(dir, "site"), "1.0.0", ""), game);

            // An empty text matches any window content, so only the button action is awaited.
            window.WaitFor("Installer", "");
            window.Click();
            window.WaitFor("Jouer", "");
            Assert.Equal("1.0.0", InstalledGame.Read(game).Version);

            window.Click();
            // Play closes the launcher after starting the game.
            Assert.True(window.Closed());
            // Game.exe runs on its own and records its start in its working folder. The test polls
            // for up to 100 × 100 ms = 10 s for that file inside the install folder.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(game, "game-started.txt")); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(game, "game-started.txt")));
        }

        [Fact]
        public void OffersTheInstallAgainAfterABadDownload()
        {
            string dir = Site.NewFolder();
            string manifest = Site.MakeRelease(Path.Combine(dir, "site"), "1.0.0", "");
            // The digest no longer matches the zip, so the download is rejected.
            Site.EditManifest(manifest, "\"sha256\": \"\\w+\"", "\"sha256\": \"" + new string('0', 64) + "\"");
            Window window = new Window(manifest, Path.Combine(dir, "game"));

            window.WaitFor("Installer", "");
            window.Click();
            // After the failed install, Install is offered again and the error is on screen.
            window.WaitFor("Installer", "empreinte ne correspond pas");
            window.Close();
        }

        [Fact]
        public void SendsToTheNewLauncherWhenThisOneIsTooOld()
        {
            string dir = Site.NewFolder();
            // The release requires launcher 9.0, which the test expects to be newer than this
            // launcher.
            Window window = new Window(Site.MakeRelease(Path.Combine(dir, "site"), "1.0.0", "--launcher-min 9.0"), Path.Combine(dir, "game"));

            window.WaitFor("Télécharger le nouveau launcher", "trop ancien");
            window.Close();
        }

        // MainForm run by Application.Run on one STA thread for all the tests:
        // Mono's WindowsFormsSynchronizationContext posts to the first UI thread.
        private sealed class Window
        {
            /// <summary>
            /// Static and drained by the single thread below, so windows run one after another. A
            /// new Window waits for the previous one to close, and fails after 30 s if it does not.
            /// </summary>
            private static readonly BlockingCollection<Window> queue = new BlockingCollection<Window>();
            private readonly ManualResetEvent shown = new ManualResetEvent(false);
            private readonly ManualResetEvent closed = new ManualResetEvent(false);
            private readonly string[] args;
            private MainForm form;

            static Window()
            {
                Thread thread = new Thread(delegate()
                {
                    // Application.Run blocks until the form closes; only then is closed set and
                    // the next queued window taken.
                    foreach (Window window in queue.GetConsumingEnumerable())
                    {
                        window.form = new MainForm(Options.Parse(window.args));
                        window.form.Shown += delegate { window.shown.Set(); };
                        Application.Run(window.form);
                        window.closed.Set();
                    }
                });
                // A background thread does not keep the test process alive after the tests end.
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }

            public Window(string manifest, string installDir)
            {
                args = new[] { "--manifest", manifest, "--install-dir", installDir };
                queue.Add(this);
                // Fails the test if the form is not shown within 30 s.
                Assert.True(shown.WaitOne(30000));
            }

            // Until the main button offers that action and the window shows that text.
            public void WaitFor(string action, string text)
            {
                // Holds the last snapshot, so that a failure message shows what the window
                // displayed.
                string shown = "";
                // Up to 300 polls of 100 ms, about 30 s.
                for (int i = 0; i < 300; i++)
                {
                    form.Invoke((MethodInvoker)delegate
                    {
                        Control button = (Control)form.AcceptButton;
                        // The snapshot is the button text, or nothing when the button is disabled,
                        // then a newline and the text of every control. A disabled "Installer"
                        // therefore does not count as offered.
                        shown = (button.Enabled ? button.Text : "") + "\n" + TextOf(form);
                    });
                    // The button text must equal the action exactly, not merely begin with it.
                    if (shown.StartsWith(action + "\n") && shown.Contains(text))
                        return;
                    Thread.Sleep(100);
                }
                // The window is closed before failing so that the shared thread is free for the
                // next test.
                Close();
                Assert.Fail("no " + action + " with " + text + " in: " + shown);
            }

            public void Click()
            {
                form.Invoke((MethodInvoker)delegate { ((Button)form.AcceptButton).PerformClick(); });
            }

            public void Close()
            {
                form.Invoke((MethodInvoker)delegate { form.Close(); });
                Assert.True(Closed());
            }

            public bool Closed()
            {
                return closed.WaitOne(30000);
            }

            private static string TextOf(Control control)
            {
                // Walks the control tree depth first, one line per control.
                string text = control.Text + "\n";
                foreach (Control child in control.Controls)
                    text += TextOf(child);
                return text;
            }
        }
    }
}
