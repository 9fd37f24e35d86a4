/*
 * Starts the launcher. It reads an optional launcher.json beside the executable, then the
 * command-line options, into static properties that the rest of the launcher reads. With
 * --headless it runs one update pass on the console and exits. Otherwise it deletes *.old
 * leftovers from a self-update, copies itself to a fixed per-user location and restarts from
 * there, or opens the main window. SelfUpdate replaces the running executable by renaming it aside
 * and starting the new copy, and the next start cleans up the renamed file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;

namespace TorteNo.Launcher
{
    static class Program
    {
        /// <summary>
        /// Build metadata after '+' is dropped, so "1.2.3+abc" becomes "1.2.3". If the attribute is
        /// missing, the version falls back to "1.0.0".
        /// </summary>
        public static readonly string Version = ((System.Reflection.AssemblyInformationalVersionAttribute)System.Attribute.GetCustomAttribute(typeof(Program).Assembly, typeof(System.Reflection.AssemblyInformationalVersionAttribute)))?.InformationalVersion?.Split('+')[0] ?? "1.0.0";
        public static string Root => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorteNo");
        public static string InstalledExe => Path.Combine(Root, "Launcher", "TorteNoLauncher.exe");
        public static string GameDir => Path.Combine(Root, "Game");
        /// <summary>
        /// Set first from launcher.json and then from --source, so the command line wins.
        /// </summary>
        public static string Source { get; private set; } = DefaultSource;
        // Our usual host, unless the player points the launcher elsewhere (for example, at a
        // local test server).
        public const string DefaultSource = "https://cdn.game.example/";
        public const string WorldsUrl = "https://worlds.game.example/worlds";
        /// <summary>
        /// Set only by --portable. It decides where settings live and whether --dir is honoured for
        /// the window.
        /// </summary>
        static bool Portable;

        public static string ShotPath { get; private set; }
        public static int ShotWheel { get; private set; }
        public static bool ShotOpen { get; private set; }
        public static string ShotTab { get; private set; }
        public static int ShotHero { get; private set; }
        public static float ShotScale { get; private set; }
        public static int TestPauseMs { get; private set; }
        public static bool AutoPlay { get; private set; }
        /// <summary>
        /// -1 means the option was not given. A given value is clamped to the range 0 to 1.
        /// </summary>
        public static float ShotProgress { get; private set; } = -1f;
        public static string Args { get; private set; } = "";

        /// <summary>
        /// When portable, the settings file sits beside the game folder instead of inside it, so
        /// "C:\x\Game\" gives "C:\x\Game.settings.json".
        /// </summary>
        public static string SettingsPath(string gameDir)
        {
            if (!Portable) return Path.Combine(Root, "Launcher", "settings.json");
            return gameDir.TrimEnd('\\', '/') + ".settings.json";
        }

        /// <summary>
        /// Shape of launcher.json. Only its "source" key is read.
        /// </summary>
        [DataContract]
        sealed class LocalConfig
        {
            [DataMember(Name = "source")]
            public string Source;
        }

        /// <summary>
        /// Returns the word after the first match of name. It returns null when the option is
        /// absent or is the last argument, so "--dir" alone yields null.
        /// </summary>
        static string Arg(string[] args, string name)
        {
            var i = Array.IndexOf(args, name);
            if (i < 0 || i + 1 >= args.Length) return null;
            return args[i + 1];
        }

        static bool Flag(string[] args, string name) => args.Contains(name);

        [STAThread]
        static int Main(string[] args)
        {
            var self = typeof(Program).Assembly.Location;
            // Rebuilds the command line for a restart without "--shot" or its value, quoting
            // arguments that contain spaces. For example, "--shot a.png --dir C:\My Game" becomes
            // --dir "C:\My Game".
            Args = string.Join(" ", args
                .Where(a => a != "--shot"
                    && (Array.IndexOf(args, a) <= 0 || args[Array.IndexOf(args, a) - 1] != "--shot"))
                .Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));

            try
            {
                // Read before the options are parsed, so that --source can override it.
                var near = Path.Combine(Path.GetDirectoryName(self), "launcher.json");
                if (File.Exists(near))
                {
                    var cfg = Patching.Patch.FromJson<LocalConfig>(File.ReadAllBytes(near));
                    if (!string.IsNullOrWhiteSpace(cfg.Source)) Source = cfg.Source.Trim();
                }
            }
            catch (Exception) { } // an unreadable config keeps the default source

            var sourceArg = Arg(args, "--source");
            if (sourceArg != null) Source = sourceArg;
            ShotPath = Arg(args, "--shot");
            AutoPlay = Flag(args, "--autoplay");
            if (int.TryParse(Arg(args, "--shot-wheel"), out var wheel)) ShotWheel = wheel;
            ShotTab = Arg(args, "--shot-tab");
            ShotOpen = Flag(args, "--shot-open");
            Portable = Flag(args, "--portable");
            if (int.TryParse(Arg(args, "--test-pause"), out var tp)) TestPauseMs = tp;
            if (int.TryParse(Arg(args, "--shot-hero"), out var hero)) ShotHero = hero;
            // Invariant culture makes "0.5" parse the same under any system locale. A value of 1.7
            // is stored as 1.
            if (float.TryParse(Arg(args, "--shot-progress"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var sp))
                ShotProgress = Math.Max(0f, Math.Min(1f, sp));
            // Values outside 0.5 to 3, or unparsable ones, leave ShotScale at 0.
            if (float.TryParse(Arg(args, "--ui-scale"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var us)
                && us >= 0.5f
                && us <= 3f)
                ShotScale = us;

            // Returns before the cleanup and self-install, so a headless run never copies the
            // launcher or starts another process.
            if (Flag(args, "--headless"))
                return Headless(Arg(args, "--dir") ?? GameDir,
                    Flag(args, "--repair"), Arg(args, "--log"));

            // Clean up after the previous update, if there was one.
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(self), "*.old"))
                try { File.Delete(old); } catch (Exception) { }

            // Install to a fixed place and leave a desktop shortcut, unless running from
            // a source checkout with --portable.
            if (!Flag(args, "--portable")
                && !string.Equals(Path.GetFullPath(self), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
            {
                // The installed copy compares equal to InstalledExe, so it skips this block
                // instead of reinstalling in a loop.
                try
                {
                    Install(self);
                    // Passes the original options on, minus "--shot", as the restart after an update does.
                    Process.Start(InstalledExe, Args);
                    return 0;  // the installed copy takes over
                }
                catch (Exception e)
                {
                    // Failing to install is not fatal. The launcher continues from its current
                    // location.
                    MessageBox.Show("The launcher couldn't install itself: " + e.Message
                        + "\nIt will run from here instead.", "TorteNo");
                }
            }

            // Must run before any window is created to take effect. A failure is ignored.
            try { SetProcessDPIAware(); } catch (Exception) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Ui.Setup();
            // --dir applies to the window only in portable mode. The installed launcher always
            // uses GameDir.
            Application.Run(new MainForm(Portable ? (Arg(args, "--dir") ?? GameDir) : GameDir));
            return 0;
        }

        /// <summary>
        /// launcher.json is copied alongside the executable so the installed copy keeps the same
        /// Source. Shortcuts go to both the desktop and the Start menu Programs folder.
        /// </summary>
        static void Install(string self)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledExe));
            File.Copy(self, InstalledExe, true);
            var cfg = Path.Combine(Path.GetDirectoryName(self), "launcher.json");
            if (File.Exists(cfg))
                File.Copy(cfg, Path.Combine(Path.GetDirectoryName(InstalledExe), "launcher.json"), true);
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "TorteNo.lnk"));
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "TorteNo.lnk"));
        }

        /// <summary>
        /// Every failure is swallowed, so a missing shortcut never aborts Install.
        /// </summary>
        static void Shortcut(string path)
        {
            // Late-bound COM, so no interop assembly needs embedding.
            try
            {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                var shell = Activator.CreateInstance(t);
                var link = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
                link.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { InstalledExe });
                link.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(InstalledExe) });
                link.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "TorteNo: A Festival Life" });
                link.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, Array.Empty<object>());
            }
            catch (Exception) { }
        }

        /// <summary>Checks for and applies a launcher update from the manifest, then asks
        /// the caller to restart. Returns false when there is nothing to do.</summary>
        public static async System.Threading.Tasks.Task<bool> SelfUpdate(
            Patching.LauncherInfo info, Action<string> status, CancellationToken ct)
        {
            // Nothing happens unless the manifest names a file and a version newer than the
            // running one.
            if (info == null || string.IsNullOrEmpty(info.Url)) return false;
            if (Patching.Patch.CompareVersions(info.Version, Version) <= 0) return false;

            var self = typeof(Program).Assembly.Location;
            status("Updating the launcher to " + info.Version + "...");
            // The Url is relative to Source, and a trailing slash on Source is trimmed so the two
            // join with exactly one.
            var bytes = await Updater.Get(Source.TrimEnd('/') + "/" + info.Url, ct);
            // A digest mismatch throws before anything is written to disk.
            if (Patching.Patch.Sha256(bytes, 0, bytes.Length) != info.Sha256)
                throw new InvalidDataException("The launcher update came through damaged. Try again.");

            // The whole download is written to ".new" first, so the running executable is not
            // touched until the bytes are complete.
            var next = self + ".new";
            File.WriteAllBytes(next, bytes);
            var old = self + ".old";
            // File.Move throws if the destination exists, so any stale ".old" file is removed
            // first.
            if (File.Exists(old)) File.Delete(old);

            // Windows will not overwrite a running executable, but it will let you
            // rename one, and the next launch deletes the leftover.
            File.Move(self, old);
            File.Move(next, self);
            // The new copy gets the same options. Returning true tells the caller to exit, since
            // this process still holds the old code.
            Process.Start(self, Args);
            return true;
        }

        /// <summary>One update pass with no window: for CI, and for anyone without
        /// a display. Exit code 0 on success.</summary>
        static int Headless(string dir, bool repair, string log)
        {
            // Every line goes to the console and, when --log was given, is also appended to that
            // file.
            void Line(string line) { Console.WriteLine(line); if (log != null) File.AppendAllText(log, line + Environment.NewLine); }
            // -1 asks Windows to attach to the parent process's console.
            try { AttachConsole(-1); } catch (Exception) { } // join the parent console, so output is visible from a shell
            try
            {
                var u = new Updater(Source, dir);
                string last = null;
                // Drops repeats of the previous message and the per-item progress messages, so a
                // log shows only milestones.
                u.Status += m =>
                {
                    if (m != last && !m.StartsWith("Downloading") && !m.StartsWith("Installing (")
                        && !m.StartsWith("Checking files ("))
                        Line(m);
                    last = m;
                };
                // Blocks on the async calls because this path has no message loop.
                var channel = u.Channel(CancellationToken.None).GetAwaiter().GetResult();
                // --repair skips the up-to-date shortcut and forces a full pass.
                if (!repair && u.UpToDate(channel)) { Line("up to date: " + channel.Version); return 0; }
                var sw = Stopwatch.StartNew();
                var manifest = u.Run(channel, repair, CancellationToken.None).GetAwaiter().GetResult();
                // Reports the installed version, file count, bytes downloaded and elapsed seconds
                // to one decimal.
                Line($"installed {manifest.Version}: {manifest.Files.Count} files, downloaded {Updater.Mb(u.Downloaded)} in {sw.Elapsed.TotalSeconds:0.0} s");
                return 0;
            }
            catch (Exception e)
            {
                // Any exception ends the pass with exit code 1 and its message.
                Line("FAILED: " + e.Message);
                return 1;
            }
        }

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
    }
}
