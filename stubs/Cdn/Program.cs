// Stand-in for the game's CDN and for the maker's publishing step: `publish` lays a game folder
// out as Patch.cs describes, with the Patching library; `serve` serves that folder over HTTP on
// 127.0.0.1.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TorteNo.Patching;

static class Cdn
{
    static int Main(string[] args)
    {
        if (args.Length >= 4 && args[0] == "publish") Publish(args[1], args[2], args[3], args.Length > 4 ? args[4] : null);
        else if (args.Length == 3 && args[0] == "serve") Serve(args[1], int.Parse(args[2]));
        else
        {
            Console.Error.WriteLine("usage: Cdn publish GAMEDIR OUTDIR VERSION [CHANNEL.json] | Cdn serve OUTDIR PORT");
            return 2;
        }
        return 0;
    }

    static void Write(string outDir, string key, byte[] bytes)
    {
        var path = Path.Combine(outDir, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    static void Publish(string gameDir, string outDir, string version, string channelJson)
    {
        var manifest = new Manifest { Version = version, Created = DateTime.UtcNow.ToString("o") };
        var root = Path.GetFullPath(gameDir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var entry = new FileEntry
            {
                Path = file.Substring(root.Length).Replace('\\', '/'),
                Size = new FileInfo(file).Length,
                Sha256 = Patch.Sha256File(file),
            };
            using (var s = File.OpenRead(file))
                foreach (var c in Chunker.Split(s))
                {
                    var hash = Patch.Sha256(c.buf, c.off, c.len);
                    // Chunks are shared by every build, so one already published is kept.
                    if (!File.Exists(Path.Combine(outDir, Patch.ChunkKey(hash))))
                        Write(outDir, Patch.ChunkKey(hash), Patch.Gzip(c.buf, c.off, c.len));
                    entry.Chunks.Add(new ChunkRef { Hash = hash, Size = c.len });
                }
            manifest.Files.Add(entry);
        }
        var json = Patch.ToJson(manifest);
        var packed = Patch.Gzip(json, 0, json.Length);
        Write(outDir, Patch.ManifestKey(version), packed);

        var channelPath = Path.Combine(outDir, Patch.ChannelKey);
        var live = File.Exists(channelPath) ? Patch.FromJson<Channel>(File.ReadAllBytes(channelPath)) : null;
        var channel = channelJson != null ? Patch.FromJson<Channel>(File.ReadAllBytes(channelJson)) : live ?? new Channel();
        channel.Version = channel.Manifest = version;
        channel.ManifestSha256 = Patch.Sha256(packed, 0, packed.Length);
        channel.Size = manifest.TotalBytes;
        channel.News = Patch.MergeNews(channel.News, live?.News);
        if (channel.Launcher?.Url != null && File.Exists(Path.Combine(outDir, channel.Launcher.Url)))
            channel.Launcher.Sha256 = Patch.Sha256File(Path.Combine(outDir, channel.Launcher.Url));
        Write(outDir, Patch.ChannelKey, Patch.ToJson(channel));
        Console.WriteLine($"published {version}: {manifest.Files.Count} files, {manifest.TotalBytes} bytes");
    }

    static void Serve(string outDir, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("serving " + outDir + " on http://127.0.0.1:" + port + "/");
        while (true)
        {
            var context = listener.GetContext();
            Task.Run(() =>
            {
                var path = Path.Combine(outDir, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    var bytes = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            });
        }
    }
}
