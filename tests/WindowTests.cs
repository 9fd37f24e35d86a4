/*
 * UI tests that run the launcher's Program.Main in this process against a Site and act on the
 * window as a player would. RunMain queues each run on one shared STA thread. A 200 ms timer there
 * hands the first open form to the test's tick, and the test thread waits until Main returns.
 * Tests find controls by type, taking the first in depth-first order, and check effects through
 * the played.log that the game stub writes and the launcher's files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorteNo.Launcher;
using Xunit;

/// <summary>The window, through Program.Main in this process, driven as a player would: a timer
/// on the window's thread looks at it and clicks.</summary>
public class WindowTests
{
    // Mono's WinForms marshals await continuations to the first thread that ran a window, so
    // every window of these tests runs on one thread.
    static readonly BlockingCollection<Action> Windows = new BlockingCollection<Action>();

    static WindowTests()
    {
        // The background thread does not keep the test process alive, and it runs queued windows
        // one at a time in queue order.
        var thread = new Thread(() => { foreach (var run in Windows.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    static void RunMain(Action<Form> tick, params string[] args)
    {
        // failed is set on the window thread and read by the test thread only after done is
        // signalled.
        Exception failed = null;
        var done = new ManualResetEventSlim();
        Windows.Add(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Ticks before Main shows its form, or after it closes, do nothing.
                if (Application.OpenForms.Count == 0) return;
                // An exception closes the form so Main returns; RunMain then rethrows it on the
                // test thread.
                try { tick(Application.OpenForms[0]); }
                catch (Exception x) { failed = x; Application.OpenForms[0].Close(); }
            };
            timer.Start();
            // Program's options are static: a run without a pause of its own gets none.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args.Concat(new[] { "--test-pause", "0" }).ToArray() });
            // Main returns only when its window closes; disposing the timer keeps it from firing
            // into the next queued run.
            timer.Dispose();
            done.Set();
        });
        Assert.True(done.Wait(60000), "the window did not close");
        if (failed != null) throw failed;
    }

    /// <summary>
    /// Depth-first listing that puts each control before its descendants.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// Returns the first match in that order, so Find&lt;Button&gt; is the window's main action
    /// button throughout.
    /// </summary>
    static T Find<T>(Form form) where T : Control => All(form).OfType<T>().First();

    /// <summary>
    /// Counts the plays by the "args:" entries in the log; a missing log counts as zero.
    /// </summary>
    static int Plays(string log) => File.Exists(log) ? File.ReadAllText(log).Split(new[] { "args:" }, 0).Length - 1 : 0;

    [Fact]
    public void TheWindowShowsWhatTheChannelOffers()
    {
        using (var site = new Site(Path.Combine(Site.Repo, "stubs/sample/channel.json")))
        {
            var texts = new List<string>();
            RunMain(form =>
            {
                // A button reading "..." means the window is still loading, so the tick waits.
                if (Find<Button>(form).Text == "...") return;
                texts.AddRange(All(form).Where(c => c.Visible).Select(c => c.Text));
                form.Close();
            }, "--portable", "--dir", site.Dir("g"), "--source", site.Url, "--shot-hero", "1");
            foreach (var text in new[] { "A festival that never ends", "The Night Market", "▸ 2026-11-15   Update 1.1.0\nThree updates rolled up.",
                "Version 1.0.0   2.9 MB", "Launcher " + Program.Version, "Install" })
                Assert.Contains(text, texts);
            Assert.Contains(texts, t => t.StartsWith("Servers restart at 18:00 UTC"));
            Assert.DoesNotContain(texts, t => t.Contains("Crowds"));
        }
    }

    [Fact]
    public void InstallThenPlayClosesTheWindowUnlessKeepOpenIsSaved()
    {
        using (var site = new Site())
        {
            var played = site.Dir("g/played.log");
            var args = new[] { "--portable", "--dir", site.Dir("g"), "--source", site.Url };
            RunMain(form =>
            {
                var go = Find<Button>(form);
                // Clicks Install, then Play once installed. By default playing closes the window,
                // which ends Main; the log must then name the game folder.
                if (go.Enabled && (go.Text == "Install" || go.Text == "Play")) go.PerformClick();
            }, args);
            Assert.Contains("folder: " + site.Dir("g"), Site.WaitFor(played));

            var stayed = false;
            RunMain(form =>
            {
                var go = Find<Button>(form);
                // On the first tick with Play ready, it ticks keep-open, picks the third limit and
                // plays. The window then stays open, so later ticks see the box checked and wait
                // for the second play.
                if (go.Text != "Play") return;
                var keep = Find<CheckBox>(form);
                if (!keep.Checked)
                {
                    keep.Checked = true;
                    Find<ComboBox>(form).SelectedIndex = 2;
                    go.PerformClick();
                }
                else if (Plays(played) == 2)
                {
                    stayed = true;
                    form.Close();
                }
            }, args);
            Assert.True(stayed);
            // The settings file sits beside the game folder, named after it.
            var saved = LauncherSettings.Load(site.Dir("g.settings.json"));
            Assert.True(saved.KeepOpen);
            Assert.Equal(LauncherSettings.LimitChoices[2], saved.LimitMb);

            // The settings load at start; --autoplay plays once the game is up to date.
            RunMain(form =>
            {
                // The saved choice loads at start. --autoplay adds a third play with no click, and
                // keep-open leaves the window up until the test closes it.
                Assert.True(Find<CheckBox>(form).Checked);
                if (Plays(played) == 3) form.Close();
            }, args.Concat(new[] { "--autoplay" }).ToArray());
        }
    }

    [Fact]
    public void ClosingTheWindowCancelsTheUpdate()
    {
        using (var site = new Site())
        {
            RunMain(form =>
            {
                var go = Find<Button>(form);
                // Clicks Install once it is enabled. Later ticks find it disabled while the update
                // runs and close the window in mid-update; --test-pause 500 is passed so the
                // update is still running then.
                if (go.Text != "Install") return;
                if (go.Enabled) go.PerformClick();
                else form.Close();
            }, "--portable", "--dir", site.Dir("g"), "--source", site.Url, "--test-pause", "500");
            // Long enough for an update that went on to write every chunk.
            Thread.Sleep(5000);
            // No installed.json means the cancelled update never completed.
            Assert.False(File.Exists(site.Dir("g/installed.json")));
        }
    }
}
