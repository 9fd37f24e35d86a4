using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using TorteNo.Launcher;
using TorteNo.Patching;
using Xunit;

/// <summary>The launcher run as its users run it, as a program of its own.</summary>
public class LauncherTests
{
    /// <summary>
    /// Taking the path from the Updater type means the tests run the same assembly they compile
    /// against.
    /// </summary>
    static readonly string Launcher = typeof(Updater).Assembly.Location;

    /// <summary>
    /// Installs into site.Dir(dir) from the site's URL; extra options are appended after these.
    /// </summary>
    static (int code, string output) Headless(Site site, string dir, params string[] more) =>
        Site.Run(Launcher, new[] { "--headless", "--dir", site.Dir(dir), "--source", site.Url }.Concat(more).ToArray());

    /// <summary>
    /// Reads the manifest the site published for a version, gunzipped, to find its chunk hashes.
    /// </summary>
    static Manifest Published(Site site, string version) =>
        Patch.FromJson<Manifest>(Patch.Gunzip(File.ReadAllBytes(site.Dir("cdn/" + Patch.ManifestKey(version)))));

    static void AssertInstalled(Site site, string dir)
    {
        foreach (var file in new[] { "TorteNo.exe", "data.pak" })
            Assert.Equal(File.ReadAllBytes(site.Dir("game/" + file)), File.ReadAllBytes(site.Dir(dir + "/" + file)));
    }

    static string CopyLauncher(Site site)
    {
        Directory.CreateDirectory(site.Dir("bin"));
        File.Copy(Launcher, site.Dir("bin/TorteNoLauncher.exe"));
        return site.Dir("bin/TorteNoLauncher.exe");
    }

    [Fact]
    public void HeadlessInstallsThenIsUpToDateThenFetchesOnlyChangedChunks()
    {
        using (var site = new Site())
        {
            var first = Headless(site, "install", "--log", site.Dir("run.log"));
            Assert.Equal(0, first.code);
            Assert.Contains("installed 1.0.0: 2 files, downloaded ", first.output);
            Assert.Equal(first.output, File.ReadAllText(site.Dir("run.log")));
            AssertInstalled(site, "install");
            Assert.Contains("up to date: 1.0.0", Headless(site, "install").output);

            var bytes = File.ReadAllBytes(site.Dir("game/data.pak"));
            // Flips a single byte deep inside data.pak, so the new build differs in only part of
            // the file.
            bytes[1_500_000] ^= 0xFF;
            File.WriteAllBytes(site.Dir("game/data.pak"), bytes);
            site.Publish("1.0.1");
            var had = Published(site, "1.0.0").Files.SelectMany(f => f.Chunks).Select(c => c.Hash).ToList();
            var changed = Published(site, "1.0.1").Files.SelectMany(f => f.Chunks).Where(c => !had.Contains(c.Hash)).ToList();
            // The test requires exactly one chunk hash that the earlier build lacked. The update
            // must then download only that chunk; its gzipped file size is the expected
            // "downloaded" figure, because Downloaded counts compressed bytes.
            Assert.Single(changed);
            var update = Headless(site, "install");
            Assert.Contains($"installed 1.0.1: 2 files, downloaded {Updater.Mb(new FileInfo(site.Dir("cdn/" + Patch.ChunkKey(changed[0].Hash))).Length)} in", update.output);
            AssertInstalled(site, "install");
        }
    }

    [Fact]
    public void HeadlessRepairRestoresDamagedAndMissingFiles()
    {
        using (var site = new Site())
        {
            Assert.Equal(0, Headless(site, "install").code);
            var bytes = File.ReadAllBytes(site.Dir("install/data.pak"));
            bytes[10] ^= 0xFF;
            File.WriteAllBytes(site.Dir("install/data.pak"), bytes);
            File.Delete(site.Dir("install/TorteNo.exe"));
            // --repair hashes every file, so this catches both the byte flipped in data.pak and
            // the deleted executable.
            var repair = Headless(site, "install", "--repair");
            Assert.Equal(0, repair.code);
            Assert.Contains("installed 1.0.0", repair.output);
            AssertInstalled(site, "install");
        }
    }

    [Fact]
    public void HeadlessFailsOnDamagedObjectsAndAStoppedServer()
    {
        using (var site = new Site())
        {
            var manifest = site.Dir("cdn/" + Patch.ManifestKey("1.0.0"));
            var good = File.ReadAllBytes(manifest);
            // One extra byte is enough to break the manifest's hash against the channel.
            File.AppendAllText(manifest, "x");
            Assert.Equal((1, "FAILED: The file list came through damaged. Try again."), LastLine(Headless(site, "a")));
            File.WriteAllBytes(manifest, good);

            // Files are published in ordinal order, and "TorteNo.exe" sorts before "data.pak", so
            // Files[1] is data.pak. Its second chunk is cut to 100 bytes.
            var chunk = site.Dir("cdn/" + Patch.ChunkKey(Published(site, "1.0.0").Files[1].Chunks[1].Hash));
            File.WriteAllBytes(chunk, File.ReadAllBytes(chunk).Take(100).ToArray());
            Assert.Equal((1, "FAILED: data.pak came through damaged. Try again."), LastLine(Headless(site, "b")));
            // installed.json is written only after every file is done, so a failed run leaves no
            // record behind.
            Assert.False(File.Exists(site.Dir("b/installed.json")));

            // Stops the site's server, so the first request, for the channel, fails.
            site.Dispose();
            var down = LastLine(Headless(site, "c"));
            Assert.Equal(1, down.code);
            Assert.StartsWith("FAILED: Couldn't download " + site.Url + Patch.ChannelKey, down.line);
        }
    }

    static (int code, string line) LastLine((int code, string output) run) => (run.code, run.output.Trim().Split('\n').Last());

    [Fact]
    public void LauncherJsonSetsTheSourceAndTheSourceOptionWins()
    {
        using (var site = new Site())
        {
            var exe = CopyLauncher(site);
            // With no --source option, the launcher is expected to take its source from
            // launcher.json next to the copied executable.
            File.WriteAllText(site.Dir("bin/launcher.json"), "{\"source\": \"" + site.Url + "\"}");
            Assert.Contains("installed 1.0.0", Site.Run(exe, "--headless", "--dir", site.Dir("a")).output);
            File.WriteAllText(site.Dir("bin/launcher.json"), "{\"source\": \"" + site.Url + "missing/\"}");
            Assert.Contains("FAILED", Site.Run(exe, "--headless", "--dir", site.Dir("b")).output);
            Assert.Contains("installed 1.0.0", Site.Run(exe, "--headless", "--dir", site.Dir("b"), "--source", site.Url).output);
        }
    }

    [Fact]
    public void TestPauseWaitsAfterEachChunk()
    {
        using (var site = new Site())
        {
            var chunks = Published(site, "1.0.0").Files.Sum(f => f.Chunks.Count);
            var clock = Stopwatch.StartNew();
            Assert.Equal(0, Headless(site, "a", "--test-pause", "600").code);
            // On a fresh install no old file exists, so every chunk is downloaded, and each
            // download adds at least 600 ms.
            Assert.True(clock.ElapsedMilliseconds >= chunks * 600);
        }
    }

    [Fact]
    public void StartedElsewhereItInstallsItselfAndTheInstalledCopyStarts()
    {
        using (var site = new Site())
        {
            var exe = CopyLauncher(site);
            File.WriteAllText(site.Dir("bin/launcher.json"), "{\"source\": \"" + site.Url + "\"}");
            // Setting XDG_DATA_HOME below places the self-install under site/data; the .old file
            // stands for what an earlier update left behind.
            var installed = site.Dir("data/TorteNo/Launcher/");
            Directory.CreateDirectory(installed);
            File.WriteAllText(installed + "TorteNoLauncher.exe.old", "");
            var info = Site.Info(exe);
            info.EnvironmentVariables["XDG_DATA_HOME"] = site.Dir("data");
            info.RedirectStandardOutput = false; // the installed copy keeps running
            try
            {
                Assert.Equal(0, Site.Run(info).code);
                Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(installed + "TorteNoLauncher.exe"));
                Assert.Equal(File.ReadAllText(site.Dir("bin/launcher.json")), File.ReadAllText(installed + "launcher.json"));
                // The installed copy clears what an update left and opens the window.
                Assert.True(SpinWait.SpinUntil(() => !File.Exists(installed + "TorteNoLauncher.exe.old"), 20000));
            }
            finally { Process.Start("pkill", "-f " + installed).WaitForExit(); }
        }
    }

    [Fact]
    public void ANewerLauncherIsSwappedInAndRestartedAndADamagedOneIsReported()
    {
        using (var site = new Site())
        {
            // The game stand-in plays the newer launcher, so the restart is logged.
            Directory.CreateDirectory(site.Dir("cdn/launcher"));
            File.Copy(Site.Stub("Game", "TorteNo.exe"), site.Dir("cdn/launcher/next.exe"));
            File.WriteAllText(site.Dir("channel.json"), "{\"launcher\": {\"version\": \"99.0\", \"url\": \"launcher/next.exe\"}}");
            site.Publish("1.0.1", site.Dir("channel.json"));
            var exe = CopyLauncher(site);
            var args = new[] { "--portable", "--dir", site.Dir("g"), "--source", site.Url, "--shot", site.Dir("shot.png") };

            // A damaged newer launcher must not replace the running one: the run still succeeds,
            // takes its screenshot, and leaves the copied executable byte for byte as it was.
            File.AppendAllText(site.Dir("cdn/launcher/next.exe"), "damage");
            Assert.Equal(0, Site.Run(exe, args).code);
            Assert.True(File.Exists(site.Dir("shot.png")));
            Assert.Equal(File.ReadAllBytes(Launcher), File.ReadAllBytes(exe));

            File.Copy(Site.Stub("Game", "TorteNo.exe"), site.Dir("cdn/launcher/next.exe"), true);
            Assert.Equal(0, Site.Run(exe, args).code);
            // An intact newer launcher is swapped in, and the previous one is kept as .old. The
            // restarted program must receive the original options without the --shot ones.
            Assert.Equal(File.ReadAllBytes(Launcher), File.ReadAllBytes(exe + ".old"));
            Assert.StartsWith("args: --portable --dir " + site.Dir("g") + " --source " + site.Url + "\n",
                Site.WaitFor(site.Dir("bin/played.log")));
        }
    }

    [Fact]
    public void ShotSavesTheWindowAsPng()
    {
        using (var site = new Site(Path.Combine(Site.Repo, "stubs/sample/channel.json")))
        {
            var run = Site.Run(Launcher, "--portable", "--dir", site.Dir("g"), "--source", site.Url, "--shot", site.Dir("shot.png"),
                "--shot-tab", "settings", "--shot-open", "--shot-wheel", "2", "--shot-hero", "1", "--shot-progress", "0.5", "--ui-scale", "1.5");
            Assert.Equal(0, run.code);
            // The client area is 900 px, which at scale 1.5 gives 1350 px; the upper bound leaves
            // room for the window border.
            using (var image = new Bitmap(site.Dir("shot.png"))) Assert.InRange(image.Width, 1350, 1400);
        }
    }
}
