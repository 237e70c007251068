/*
 * Shows the installed game and launcher versions, fetches the release manifest and turns the two
 * into the action of one main button. Offer stores that action in mainAction, and the single Click
 * handler runs whatever was offered last. CheckAsync runs the checks in a fixed order once the
 * window is shown: installed game, manifest, launcher self-replacement, launcher minimum, and
 * finally OfferForState. Progress from the updater and every status message go through the same
 * Progress<Step> into ShowStep, which updates the label and bar and writes the log.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace QuareVik
{
    // The launcher window: what is installed, what the site offers, and one
    // main button whose action (install, update, play, get a newer launcher)
    // follows from the two.
    internal sealed class MainForm : Form
    {
        private readonly Options options;
        private readonly Label versionLabel = new Label();
        private readonly TextBox notesBox = new TextBox();
        private readonly Label statusLabel = new Label();
        /// <summary>
        /// Its Percent is set from each step in ShowStep.
        /// </summary>
        private readonly ThinBar bar = new ThinBar(Color.Gainsboro, Color.FromArgb(200, 48, 48));
        private readonly Button mainButton = new Button();
        private readonly FlowLayoutPanel links = new FlowLayoutPanel();
        /// <summary>
        /// Built in the constructor with ShowStep as its handler, and passed to the updater so that
        /// progress reports land in ShowStep.
        /// </summary>
        private readonly Progress<Step> progress;
        /// <summary>
        /// Null until the first Offer; until then the button also stays disabled.
        /// </summary>
        private EventHandler mainAction;
        /// <summary>
        /// The part of the last step's text before '…', so that ShowStep can log a repeated step
        /// only once.
        /// </summary>
        private string lastStepKey;
        /// <summary>
        /// Null when InstalledGame.Read finds no usable game in the install folder.
        /// </summary>
        private InstalledGame installed;
        /// <summary>
        /// Set only after a successful fetch in CheckAsync; OfferForState and Install rely on it,
        /// and both are reached only after that point.
        /// </summary>
        private Manifest manifest;

        public MainForm(Options options)
        {
            this.options = options;
            progress = new Progress<Step>(ShowStep);

            Text = "Pokémon Rendarex";
            ClientSize = new Size(520, 340);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(12);

            notesBox.Dock = DockStyle.Fill;
            notesBox.Multiline = true;
            notesBox.ReadOnly = true;
            notesBox.ScrollBars = ScrollBars.Vertical;
            statusLabel.Dock = DockStyle.Bottom;
            statusLabel.Height = 28;
            statusLabel.TextAlign = ContentAlignment.BottomLeft;
            bar.Dock = DockStyle.Bottom;
            bar.Height = 4;
            mainButton.Dock = DockStyle.Bottom;
            mainButton.Height = 40;
            // Stays disabled until Offer has given it an action.
            mainButton.Enabled = false;
            mainButton.Text = "Installer";
            // The delegate reads mainAction at click time, so re-offering never needs to
            // re-subscribe.
            mainButton.Click += delegate(object sender, EventArgs e)
            {
                if (mainAction != null)
                    mainAction(sender, e);
            };
            links.Dock = DockStyle.Bottom;
            links.Height = 28;
            versionLabel.Dock = DockStyle.Top;
            versionLabel.Height = 24;

            // AddLink drops any link whose target is null.
            AddLink("Notes de version", LauncherConfig.SitePage(LauncherConfig.PatchnotesPath));
            AddLink("Avis", LauncherConfig.SitePage(LauncherConfig.FeedbackPath));
            AddLink("Suggestion", LauncherConfig.SitePage(LauncherConfig.SuggestionPath));
            AddLink("Signaler un bug", LauncherConfig.SitePage(LauncherConfig.BugPath));
            AddLink("Sauvegardes", LauncherConfig.SaveDir);

            // Docking is laid out from the last control added to the first.
            Controls.Add(notesBox);
            Controls.Add(statusLabel);
            Controls.Add(bar);
            Controls.Add(mainButton);
            Controls.Add(links);
            Controls.Add(versionLabel);
            // Enter presses the main button; the tests also find the button through AcceptButton.
            AcceptButton = mainButton;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The check starts only once the window is visible, so its messages have somewhere to
            // appear.
            CheckAsync();
        }

        private async void CheckAsync()
        {
            installed = InstalledGame.Read(options.InstallDir);
            ShowVersions();
            if (installed != null)
                Offer("Jouer", Play);

            if (options.ManifestUrl == null)
            {
                Say("Aucun manifeste configuré.");
                return;
            }
            try
            {
                ShowStep(new Step("Recherche des mises à jour…", -1));
                manifest = await Updater.FetchManifestAsync(options.ManifestUrl, options.ManifestFromArgs);
            }
            catch (Exception ex)
            {
                // Returning here leaves the earlier Play offer, or a disabled button if nothing is
                // installed.
                Say("Impossible de lire les mises à jour : " + ex.Message);
                return;
            }
            // The notes field may be null; it is shown as an empty box.
            notesBox.Text = manifest.Notes ?? "";
            Say("Dernière version : " + manifest.Version + ".");

            // Launcher replacement comes first: if it succeeds, this instance restarts and closes,
            // and nothing else is offered.
            if (!options.NoSelfUpdate && SelfUpdate.Offered(manifest))
            {
                try
                {
                    // Disabled so that no other action can start while the launcher file is being
                    // replaced.
                    mainButton.Enabled = false;
                    await SelfUpdate.ReplaceAsync(manifest, options.ManifestFromArgs, progress);
                    SelfUpdate.Restart(options.RawArgs);
                    Close();
                    return;
                }
                catch (Exception ex)
                {
                    // On failure, the code falls through to the usual checks with the current
                    // launcher.
                    Say("Mise à jour du launcher impossible : " + ex.Message);
                }
            }

            // True when the required minimum is newer than this launcher; a null LauncherMin
            // counts as older, so it never blocks.
            if (Updater.IsNewer(manifest.LauncherMin, LauncherConfig.LauncherVersion))
            {
                Say("Ce launcher (" + LauncherConfig.LauncherVersion + ") est trop ancien pour la version "
                    + manifest.Version + " : il faut le launcher " + manifest.LauncherMin + ".");
                Offer("Télécharger le nouveau launcher", delegate { Open(LauncherConfig.LauncherDownloadUrl); });
                return;
            }
            OfferForState();
        }

        private void OfferForState()
        {
            // With nothing installed the button installs. If the manifest is newer, for example
            // 1.1.0 over an installed 1.0.0, the same Install handler updates. Otherwise the
            // button plays.
            if (installed == null)
                Offer("Installer", Install);
            else if (Updater.IsNewer(manifest.Version, installed.Version))
                Offer("Mettre à jour", Install);
            else
                Offer("Jouer", Play);
        }

        private async void Install(object sender, EventArgs e)
        {
            // OfferForState re-enables the button, after success and after failure alike.
            mainButton.Enabled = false;
            try
            {
                await Updater.InstallAsync(manifest, options.InstallDir, options.ManifestFromArgs, progress);
                // Re-read from disk so that the label and the next offer reflect what was actually
                // installed; after a failure, installed keeps its previous value.
                installed = InstalledGame.Read(options.InstallDir);
                ShowVersions();
            }
            catch (Exception ex)
            {
                Say("Échec de l'installation : " + ex.Message);
            }
            OfferForState();
        }

        private void Play(object sender, EventArgs e)
        {
            try
            {
                Updater.Launch(options.InstallDir);
                Log.Write("Jeu lancé depuis " + options.InstallDir);
                // The launcher closes only once the game has started; a failure keeps the window
                // open with the error.
                Close();
            }
            catch (Exception ex)
            {
                Say("Impossible de lancer le jeu : " + ex.Message);
            }
        }

        private void AddLink(string text, string target)
        {
            if (target == null)
                return;
            LinkLabel link = new LinkLabel();
            link.Text = text;
            link.AutoSize = true;
            // The delegate captures this call's target, so each link opens its own address.
            link.LinkClicked += delegate { Open(target); };
            links.Controls.Add(link);
        }

        // A web page in the browser, a folder in the file browser.
        private void Open(string target)
        {
            try
            {
                Process.Start(target);
            }
            catch (Exception ex)
            {
                // Errors are shown in the status line rather than thrown to the link's click
                // handler.
                Say("Impossible d'ouvrir " + target + " : " + ex.Message);
            }
        }

        private void Offer(string text, EventHandler action)
        {
            mainButton.Text = text;
            mainAction = action;
            mainButton.Enabled = true;
        }

        private void ShowVersions()
        {
            versionLabel.Text = "Jeu installé : " + (installed == null ? "aucun" : installed.Version)
                + "    Launcher " + LauncherConfig.LauncherVersion;
        }

        private void ShowStep(Step step)
        {
            statusLabel.Text = step.Text;
            bar.Percent = step.Percent;
            // Log each message, and each step once rather than every percent of it.
            string key = step.Text.Split('…')[0];
            // Example: "Recherche des mises à jour…" gives the key "Recherche des mises à jour".
            // It is logged only if the previous key differed.
            if (key != lastStepKey || key == step.Text)
                Log.Write(step.Text);
            lastStepKey = key;
        }

        // Through the queue of the progress reports, so that none of them,
        // posted earlier, is shown after it.
        private void Say(string text)
        {
            ((IProgress<Step>)progress).Report(new Step(text, 0));
        }
    }
}
