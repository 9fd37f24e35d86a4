/*
 * A test fixture that builds a small game folder in a fresh temp directory. It publishes the
 * folder as version 1.0.0 with the Cdn stub and runs that stub's serve command on a free loopback
 * port. Tests pass Url to the launcher as its source, reach paths under Root through Dir, and
 * publish later versions with Publish. Dispose stops the server and deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>A game folder published to the CDN stand-in and served on 127.0.0.1, in a folder of
/// its own.</summary>
sealed class Site : IDisposable
{
    public static readonly string Repo = FindRepo();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
    public readonly string Url;
    readonly Process server;

    public Site(string channel = null)
    {
        Directory.CreateDirectory(Dir("game"));
        File.Copy(Stub("Game", "TorteNo.exe"), Dir("game/TorteNo.exe"));
        // 3,000,000 seeded random bytes give data.pak more than one chunk and the same content on
        // every run.
        var data = new byte[3_000_000];
        new Random(2).NextBytes(data);
        File.WriteAllBytes(Dir("game/data.pak"), data);
        Publish("1.0.0", channel);
        // Binding port 0 makes the system pick a free port, which is released at once so the
        // server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        server = Process.Start(Info(Stub("Cdn", "Cdn.exe"), "serve", Dir("cdn"), port.ToString()));
        // Reading the server's first output line waits until it reports serving, so no test sends
        // a request too early.
        Assert.StartsWith("serving", server.StandardOutput.ReadLine());
    }

    public string Dir(string path) => Path.Combine(Root, path);

    public void Publish(string version, string channel = null) =>
        Assert.Equal(0, Run(Stub("Cdn", "Cdn.exe"), "publish", Dir("game"), Dir("cdn"), version, channel).code);

    public void Dispose()
    {
        if (!server.HasExited) server.Kill();
        // Deletion errors are swallowed so that cleanup never fails a test.
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }

    static string FindRepo()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public static string Stub(string project, string exe) =>
        Directory.GetFiles(Path.Combine(Repo, "stubs", project, "bin"), exe, SearchOption.AllDirectories)[0];

    /// <summary>
    /// Null arguments are dropped, so an optional channel can be passed as null.
    /// </summary>
    public static ProcessStartInfo Info(string exe, params string[] args) =>
        new ProcessStartInfo(exe, string.Join(" ", args.Where(a => a != null)))
            { UseShellExecute = false, RedirectStandardOutput = true };

    public static (int code, string output) Run(ProcessStartInfo info)
    {
        using (var p = Process.Start(info))
        {
            // All of standard output is read before waiting, so a full pipe cannot keep the child
            // from exiting.
            var output = info.RedirectStandardOutput ? p.StandardOutput.ReadToEnd() : "";
            Assert.True(p.WaitForExit(60000), info.FileName + " did not exit");
            return (p.ExitCode, output);
        }
    }

    public static (int code, string output) Run(string exe, params string[] args) => Run(Info(exe, args));

    public static string WaitFor(string path)
    {
        // Polls for up to 20 seconds; the 200 ms sleep gives the writer time to finish the file
        // before it is read.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(path), 20000), path + " did not appear");
        Thread.Sleep(200);
        return File.ReadAllText(path);
    }
}
