/*
 * Builds the launcher window and runs its whole session on the UI thread. The constructor lays out
 * the controls. OnShown starts Start, which reads the channel, fills the tagline, notice, news
 * list and rotating hero, and gives Program.SelfUpdate the chance to hand over to a newer
 * launcher. The go button then installs or updates through Updater.Run on the thread pool, and
 * plays once Updater.UpToDate holds. The channel, headliners and heroAt fields are shared state
 * between these steps; channel stays null until a read succeeds. The cts token is cancelled when
 * the form closes, and every download and wait is handed that token. With Program.ShotPath set,
 * the window takes a screenshot of itself and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorteNo.Patching;

namespace TorteNo.Launcher
{
    /// <summary>The launcher's window: what the channel offers, its news, the settings, and the
    /// one button that installs, updates or plays.</summary>
    sealed class MainForm : Form
    {
        readonly string gameDir;
        readonly Updater updater;
        readonly LauncherSettings settings;
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Every size passes through Ui.Px when these field initializers run, so Ui.Setup must have
        /// set the scale and fonts before a MainForm is constructed.
        /// </summary>
        readonly Label tagline = Line(Ui.Body, Ui.Muted, 26), notice = Line(Ui.Strong, Ui.Fore, 40),
            heroTitle = Line(Ui.Heading, Ui.Accent, 44), heroBody = Line(Ui.Body, Ui.Fore, 0),
            offer = Line(Ui.Strong, Ui.Fore, 26), status = Line(Ui.Body, Ui.Muted, 26);
        readonly Panel hero = new Panel { Dock = DockStyle.Top, Height = Ui.Px(130), BackColor = Ui.Panel };
        readonly FlowLayoutPanel news = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        };
        readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Height = Ui.Px(14), Maximum = 1000 };
        readonly Button go = new Button
        {
            Dock = DockStyle.Right, Width = Ui.Px(190), Text = "...", Font = Ui.Heading,
            BackColor = Ui.Accent, ForeColor = Ui.Back, FlatStyle = FlatStyle.Flat,
        };
        /// <summary>
        /// Rotates the hero banner every 7 seconds by advancing heroAt; ShowChannel decides whether
        /// it runs.
        /// </summary>
        readonly System.Windows.Forms.Timer heroTimer = new System.Windows.Forms.Timer { Interval = 7000 };
        Channel channel;
        List<NewsItem> headliners = new List<NewsItem>();
        /// <summary>
        /// Index of the headliner in the hero. It may grow without bound or be set from
        /// Program.ShotHero; ShowHero wraps it into range.
        /// </summary>
        int heroAt;

        public MainForm(string gameDir)
        {
            this.gameDir = gameDir;
            settings = LauncherSettings.Load(Program.SettingsPath(gameDir));
            updater = new Updater(Program.Source, gameDir) { LimitMb = settings.LimitMb };
            // Updater.Run raises these events on a thread-pool thread, so they are marshalled back
            // to the UI thread. They only fire from work started in Start or OnGo, after the
            // window is shown, when the handle BeginInvoke needs exists. Progress runs from 0 to 1
            // and is scaled to the bar's 0–1000 range.
            updater.Status += m => BeginInvoke((Action)(() => status.Text = m));
            updater.Progress += p => BeginInvoke((Action)(() => bar.Value = (int)(p * bar.Maximum)));

            Text = "TorteNo";
            // Scaling is done by hand through Ui.Px and the pixel-sized fonts of Ui, so WinForms'
            // own scaling is switched off so that nothing is scaled twice.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(Ui.Px(900), Ui.Px(600));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Back;
            ForeColor = Ui.Fore;
            Font = Ui.Body;

            var tabs = new TabControl { Dock = DockStyle.Fill, Font = Ui.Body };
            tabs.TabPages.Add(new TabPage("News") { BackColor = Ui.Back });
            tabs.TabPages[0].Controls.Add(news);
            tabs.TabPages.Add(new TabPage("Settings") { BackColor = Ui.Back, Padding = new Padding(Ui.Px(16)) });
            tabs.TabPages[1].Controls.Add(SettingsPanel());
            // Lets --shot-tab pick the open tab by its caption, in any case: "settings" selects
            // the Settings page.
            foreach (TabPage page in tabs.TabPages)
                if (string.Equals(page.Text, Program.ShotTab, StringComparison.OrdinalIgnoreCase)) tabs.SelectedTab = page;

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(110), Padding = new Padding(Ui.Px(16)) };
            go.Click += OnGo;
            bottom.Controls.AddRange(new Control[] { bar, status, offer, go });
            hero.Controls.AddRange(new Control[] { heroBody, heroTitle });
            heroTimer.Tick += (s, e) => { heroAt++; ShowHero(); };
            var version = Line(Ui.Small, Ui.Muted, 20);
            version.Dock = DockStyle.Bottom;
            version.Text = "Launcher " + Program.Version;
            var title = Line(Ui.Title, Ui.Fore, 54);
            title.Text = "TorteNo";
            // Docking takes the last added first: the title goes on top, the tabs fill what is left.
            Controls.AddRange(new Control[] { tabs, bottom, version, hero, notice, tagline, title });
            notice.Visible = hero.Visible = false;
        }

        /// <summary>
        /// Creates a padded, ellipsised label docked to the top at the given height. A height of 0
        /// docks it to fill instead; heroBody uses this to take the rest of the hero below its
        /// title.
        /// </summary>
        static Label Line(Font font, Color color, int height) => new Label
        {
            Dock = height == 0 ? DockStyle.Fill : DockStyle.Top, Height = Ui.Px(height), Font = font, ForeColor = color,
            Padding = new Padding(Ui.Px(16), 0, Ui.Px(16), 0), AutoEllipsis = true,
        };

        /// <summary>
        /// Builds the Settings tab. Each control saves the settings file as soon as it changes;
        /// there is no apply button.
        /// </summary>
        Control SettingsPanel()
        {
            var limit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(160) };
            foreach (var mb in LauncherSettings.LimitChoices) limit.Items.Add(mb == 0 ? "Unlimited" : mb + " MB/s");
            // If the saved limit is not one of LimitChoices, IndexOf gives -1 and the first choice
            // is shown. Both the index and the checkbox state are set before their handlers are
            // attached, so filling the form does not save the settings.
            limit.SelectedIndex = Math.Max(0, Array.IndexOf(LauncherSettings.LimitChoices, settings.LimitMb));
            limit.SelectedIndexChanged += (s, e) =>
            {
                // Updater.Run reads LimitMb before each downloaded chunk, so a new limit also
                // takes effect on an update that is already running.
                updater.LimitMb = settings.LimitMb = LauncherSettings.LimitChoices[limit.SelectedIndex];
                settings.Save(Program.SettingsPath(gameDir));
            };
            var keep = new CheckBox { Text = "Keep the launcher open", Checked = settings.KeepOpen, AutoSize = true };
            keep.CheckedChanged += (s, e) => { settings.KeepOpen = keep.Checked; settings.Save(Program.SettingsPath(gameDir)); };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(new Control[] { new Label { Text = "Download limit", AutoSize = true }, limit, keep });
            return panel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Start();
        }

        /// <summary>
        /// Cancelling here makes pending downloads and the throttle delays in Updater and
        /// Program.SelfUpdate throw, instead of running on after the window is gone.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            cts.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>Reads the channel, shows it, and lets a newer launcher take over.</summary>
        async void Start()
        {
            // The button stays off until the channel is read, so OnGo cannot run with a half-shown
            // channel.
            go.Enabled = false;
            try
            {
                channel = await updater.Channel(cts.Token);
                ShowChannel();
                string failed = null;
                try
                {
                    // A failed self-update is kept apart from a failed channel read. The launcher
                    // still offers the game with its current version, and the error is shown only
                    // after Ready, which would otherwise overwrite it in status.
                    if (await Program.SelfUpdate(channel.Launcher, m => status.Text = m, cts.Token))
                    {
                        Close(); // the new launcher is already running
                        return;
                    }
                }
                catch (Exception x) { failed = x.Message; }
                Ready();
                if (failed != null) status.Text = failed;
            }
            catch (Exception x)
            {
                // A failed channel read leaves channel null, so the next click of "Try again"
                // makes OnGo call Start again.
                status.Text = x.Message;
                go.Text = "Try again";
            }
            go.Enabled = true;
            // Runs on every path, so a --shot run also captures the error state.
            Shot();
        }

        void ShowChannel()
        {
            tagline.Text = channel.Tagline;
            notice.Visible = channel.Notice != null;
            if (channel.Notice != null)
            {
                notice.Text = channel.Notice.Title + "   " + channel.Notice.Body;
                // Only the level "error" gets the error colour; any other level, including a
                // missing one, gets the warning colour.
                notice.BackColor = channel.Notice.Level == "error" ? Ui.Error : Ui.Warn;
            }
            offer.Text = "Version " + channel.Version + "   " + Updater.Mb(channel.Size);

            news.Controls.Clear();
            var all = channel.News ?? new List<NewsItem>();
            Label first = null;
            foreach (var n in all)
            {
                // Headliners are shown bold in the accent colour, fixes muted, and all other items
                // in the normal text colour.
                var item = Item(Describe(n), n.Headliner ? Ui.Strong : Ui.Body,
                    n.Headliner ? Ui.Accent : n.Fix ? Ui.Muted : Ui.Fore);
                news.Controls.Add(item);
                if (n.Updates == null) continue;
                // A rolled-up update opens on a click to list the updates it holds.
                var list = Item(string.Join("\n\n", n.Updates.Select(Describe)), Ui.Small, Ui.Muted);
                list.Margin = new Padding(Ui.Px(40), 0, 0, Ui.Px(12));
                list.Visible = false;
                item.Text = "▸ " + item.Text;
                item.Cursor = Cursors.Hand;
                item.Click += (s, e) => list.Visible = !list.Visible;
                news.Controls.Add(list);
                if (first == null) first = list;
            }
            // --shot-open unfolds only the first rolled-up update, so the screenshot shows what a
            // click would show.
            if (Program.ShotOpen && first != null) first.Visible = true;

            headliners = all.Where(n => n.Headliner).ToList();
            hero.Visible = headliners.Count > 0;
            // Sets the banner to the --shot-hero index. ShowHero wraps it, so any number is safe
            // here.
            heroAt = Program.ShotHero;
            ShowHero();
            // The banner only rotates when there is more than one headliner to rotate through. It
            // is held still for --shot so the saved image is predictable.
            heroTimer.Enabled = headliners.Count > 1 && Program.ShotPath == null;
        }

        /// <summary>
        /// A title of "Patch" with version "1.0.1" gives "date   Patch   (1.0.1)" and then the
        /// body. With no title the result is "date   Update 1.0.1", without a repeated version.
        /// </summary>
        static string Describe(NewsItem n) =>
            n.Date + "   " + (n.Title ?? "Update " + n.Version)
            + (n.Title != null && n.Version != null ? "   (" + n.Version + ")" : "") + "\n" + n.Body;

        /// <summary>
        /// With AutoSize on, a MaximumSize height of 0 leaves the height unlimited, so long text
        /// wraps at 840 scaled pixels and the label grows downwards.
        /// </summary>
        Label Item(string text, Font font, Color color) => new Label
        {
            Text = text, Font = font, ForeColor = color, AutoSize = true,
            MaximumSize = new Size(Ui.Px(840), 0), Margin = new Padding(Ui.Px(12), Ui.Px(12), 0, 0),
        };

        void ShowHero()
        {
            if (headliners.Count == 0) return;
            // Wraps heroAt into range even when it is negative: with 3 headliners, heroAt -1 gives
            // (-1 + 3) % 3 = 2, the last one, and heroAt 7 gives 1.
            var n = headliners[(heroAt % headliners.Count + headliners.Count) % headliners.Count];
            heroTitle.Text = n.Title;
            heroBody.Text = n.Date + "\n" + n.Body;
        }

        /// <summary>
        /// Sets the button from the installed manifest: Play when its version matches the channel,
        /// Install when there is no manifest, Update otherwise. OnGo calls it again after a
        /// finished run, which turns the button into Play.
        /// </summary>
        void Ready()
        {
            var upToDate = updater.UpToDate(channel);
            go.Text = upToDate ? "Play" : updater.Installed() == null ? "Install" : "Update";
            status.Text = upToDate ? "Ready to play." : "Version " + channel.Version + " is ready to download.";
            if (upToDate && Program.AutoPlay) Play();
        }

        /// <summary>
        /// One handler covers all three uses of the button: retrying a failed channel read,
        /// playing, or installing. Which one runs depends on the state at the time of the click.
        /// </summary>
        async void OnGo(object sender, EventArgs e)
        {
            if (channel == null)
            {
                Start();
                return;
            }
            if (updater.UpToDate(channel))
            {
                Play();
                return;
            }
            go.Enabled = false;
            try
            {
                // Runs the update on the thread pool so the window keeps painting. Progress and
                // status come back through the BeginInvoke handlers set up in the constructor. A
                // repair is never requested here.
                await Task.Run(() => updater.Run(channel, false, cts.Token));
                Ready();
            }
            catch (Exception x) { status.Text = x.Message; }
            go.Enabled = true;
        }

        void Play()
        {
            try
            {
                // Starts the executable named in the installed manifest, relative to the game
                // folder, and runs it from that folder.
                Process.Start(new ProcessStartInfo(Path.Combine(gameDir, updater.Installed().Exe))
                    { WorkingDirectory = gameDir, UseShellExecute = false });
            }
            catch (Exception x)
            {
                status.Text = "The game couldn't start: " + x.Message;
                return;
            }
            // The launcher stays open if the game fails to start, so the error remains readable,
            // and also when the Keep open setting is on.
            if (!settings.KeepOpen) Close();
        }

        /// <summary>--shot: once the window is painted, saves what the screen shows of it and
        /// closes. DrawToBitmap paints only a form's background under Mono.</summary>
        void Shot()
        {
            if (Program.ShotPath == null) return;
            // A --shot-progress value of 0.5 fills the bar to 500 of 1000.
            if (Program.ShotProgress >= 0) bar.Value = (int)(Program.ShotProgress * bar.Maximum);
            // Lays the news list out first, so the scroll offset below has content to move over.
            news.PerformLayout();
            // Scrolls as far as that many mouse-wheel notches would: each notch moves the system's
            // scroll lines times the body font's height.
            news.AutoScrollPosition = new Point(0,
                Program.ShotWheel * SystemInformation.MouseWheelScrollLines * Ui.Body.Height);
            // Waits 800 ms so the scroll and the bar are painted before the screen is copied.
            var wait = new System.Windows.Forms.Timer { Interval = 800 };
            wait.Tick += (s, e) =>
            {
                wait.Dispose();
                using (var b = new Bitmap(Width, Height))
                {
                    using (var g = Graphics.FromImage(b)) g.CopyFromScreen(Location, Point.Empty, Size);
                    b.Save(Program.ShotPath, ImageFormat.Png);
                }
                Close();
            };
            wait.Start();
        }
    }
}
