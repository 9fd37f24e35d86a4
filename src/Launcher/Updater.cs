/*
 * Installs and updates the game folder from a source URL. Channel reads what the source offers,
 * and Installed reads installed.json, the record of the last finished install. Run fetches the
 * gzipped manifest and checks it against the channel's hash. It then picks the files that differ
 * and rebuilds each one chunk by chunk: chunks the old file already holds are copied from it, and
 * the rest are downloaded, gunzipped, hash-checked and throttled. Status and Progress report each
 * step. Downloaded accumulates the compressed bytes fetched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TorteNo.Patching;

namespace TorteNo.Launcher
{
    /// <summary>Brings a game folder to the build a channel offers, chunk by chunk, from the
    /// object layout that Patch.cs describes.</summary>
    sealed class Updater
    {
        // Kept in the game folder: the manifest of the last finished install.
        const string Record = "installed.json";
        /// <summary>
        /// A single shared client serves every request of every Updater.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        readonly string source, dir;

        public event Action<string> Status;
        public event Action<float> Progress;
        /// <summary>
        /// Counts gzipped bytes as they come over the wire, not the unpacked size; the rate limit
        /// and the headless "downloaded" figure are based on it.
        /// </summary>
        public long Downloaded { get; private set; }
        // Megabytes a second; 0 = unlimited.
        public int LimitMb { get; set; }

        public Updater(string source, string dir)
        {
            this.source = source.TrimEnd('/') + "/";
            this.dir = dir;
        }

        /// <summary>
        /// Uses the invariant culture so the decimal point is always a dot: 1572864 bytes gives
        /// "1.5 MB".
        /// </summary>
        public static string Mb(long bytes) =>
            (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

        /// <summary>
        /// Fetches a URL completely into memory. Error statuses and transport failures both come
        /// out as an IOException naming the URL, while cancellation passes through unchanged.
        /// </summary>
        public static async Task<byte[]> Get(string url, CancellationToken ct)
        {
            try
            {
                using (var r = await Http.GetAsync(url, ct))
                {
                    r.EnsureSuccessStatusCode();
                    return await r.Content.ReadAsByteArrayAsync();
                }
            }
            catch (HttpRequestException e)
            {
                // Uses the inner exception's message, such as a refused connection, in preference
                // to the generic outer message.
                throw new IOException("Couldn't download " + url + ": " + (e.InnerException ?? e).Message, e);
            }
        }

        void Say(string message) => Status?.Invoke(message);

        public async Task<Channel> Channel(CancellationToken ct)
        {
            Say("Checking for updates...");
            return Patch.FromJson<Channel>(await Get(source + Patch.ChannelKey, ct));
        }

        /// <summary>The manifest of the last finished install, or null.</summary>
        public Manifest Installed()
        {
            // A missing, unreadable or malformed record all give null, so such a folder counts as
            // never installed.
            try { return Patch.FromJson<Manifest>(File.ReadAllBytes(Path.Combine(dir, Record))); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// With no record, null never equals the channel's version, so the folder is never taken as
        /// up to date.
        /// </summary>
        public bool UpToDate(Channel channel) => Installed()?.Version == channel.Version;

        /// <summary>
        /// In repair mode, installed.json is not trusted, and every file whose size matches is
        /// hashed from disk. Otherwise, a file counts as unchanged only when its size matches and
        /// the recorded hash equals the new one. Returns the manifest it wrote to installed.json.
        /// </summary>
        public async Task<Manifest> Run(Channel channel, bool repair, CancellationToken ct)
        {
            Say("Getting the file list for " + channel.Version + "...");
            var gz = await Get(source + Patch.ManifestKey(channel.Manifest), ct);
            // The hash is taken over the gzipped bytes as downloaded, so any damage in transit is
            // caught before they are unpacked.
            if (Patch.Sha256(gz, 0, gz.Length) != channel.ManifestSha256)
                throw new InvalidDataException("The file list came through damaged. Try again.");
            var manifest = Patch.FromJson<Manifest>(Patch.Gunzip(gz));

            var known = new Dictionary<string, string>();
            if (!repair)
                foreach (var f in Installed()?.Files ?? new List<FileEntry>()) known[f.Path] = f.Sha256;
            var work = new List<FileEntry>();
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = manifest.Files[i];
                Say($"Checking files ({i + 1}/{manifest.Files.Count})");
                var path = Path.Combine(dir, f.Path);
                // Without repair, a file that exists at the right size but is missing from the
                // record is never hashed; it is rebuilt, although its chunks are still copied
                // locally. In repair mode, known is empty, so the other branch always runs, and a
                // damaged file of unchanged size is caught by its hash.
                bool same = File.Exists(path) && new FileInfo(path).Length == f.Size
                    && (known.TryGetValue(f.Path, out var sha) ? sha == f.Sha256
                        : repair && Patch.Sha256File(path) == f.Sha256);
                if (!same) work.Add(f);
            }

            // total covers only the files that need work, so progress reaches 1 when they are
            // done. done counts both copied and downloaded chunk bytes, in unpacked size.
            long total = work.Sum(f => f.Size), done = 0;
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < work.Count; i++)
            {
                var f = work[i];
                Say($"Installing ({i + 1}/{work.Count}) {f.Path}");
                var path = Path.Combine(dir, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The chunks the old file already holds, by hash: offset in the old file.
                var have = new Dictionary<string, long>();
                // Indexes the chunks of the current file by hash, so chunks that are the same in
                // both versions are read back from disk instead of downloaded. If a hash occurs
                // twice, its last offset is kept.
                if (File.Exists(path))
                    using (var s = File.OpenRead(path))
                        foreach (var c in Chunker.Split(s))
                            have[Patch.Sha256(c.buf, c.off, c.len)] = c.fileOff;

                // Builds the new file next to the old one. If the build fails, the old file is
                // left as it was.
                var next = path + ".new";
                using (var old = have.Count > 0 ? File.OpenRead(path) : null)
                using (var output = File.Create(next))
                    foreach (var c in f.Chunks)
                    {
                        ct.ThrowIfCancellationRequested();
                        byte[] bytes;
                        // The have index is only filled when the old file exists, and old is only
                        // opened when the index has entries, so old is open whenever this branch
                        // is taken.
                        if (have.TryGetValue(c.Hash, out var at))
                        {
                            bytes = new byte[c.Size];
                            old.Position = at;
                            for (int n = 0; n < c.Size;) n += old.Read(bytes, n, c.Size - n);
                        }
                        else
                        {
                            Say($"Downloading {f.Path}: {Mb(done)} of {Mb(total)}");
                            var packed = await Get(source + Patch.ChunkKey(c.Hash), ct);
                            Downloaded += packed.Length;
                            // A truncated or corrupt gzip becomes an empty array, so it fails the
                            // same hash check below and gives the same "came through damaged"
                            // message.
                            try { bytes = Patch.Gunzip(packed); }
                            catch (InvalidDataException) { bytes = Array.Empty<byte>(); }
                            if (Patch.Sha256(bytes, 0, bytes.Length) != c.Hash)
                                throw new InvalidDataException(f.Path + " came through damaged. Try again.");
                            // Holds the pace to the limit: LimitMb megabytes for every second so far.
                            if (LimitMb > 0)
                            {
                                // The time the bytes fetched so far should have taken, minus the
                                // time that has actually passed. For example, with a limit of 2
                                // and 6 MB fetched, the due time is 3 s; after 1 s, the loop waits
                                // 2 s.
                                var due = TimeSpan.FromSeconds(Downloaded / (LimitMb * 1048576.0)) - clock.Elapsed;
                                if (due > TimeSpan.Zero) await Task.Delay(due, ct);
                            }
                            // Program.TestPauseMs adds a fixed pause after each downloaded chunk;
                            // copied chunks never wait.
                            if (Program.TestPauseMs > 0) await Task.Delay(Program.TestPauseMs, ct);
                        }
                        output.Write(bytes, 0, bytes.Length);
                        done += bytes.Length;
                        // With nothing to fetch, total is 0 and progress reports 1 instead of
                        // dividing by zero.
                        Progress?.Invoke(total == 0 ? 1f : (float)done / total);
                    }
                // Checks the whole rebuilt file as well, so chunks that each passed their own
                // check but were assembled wrong are still caught.
                if (Patch.Sha256File(next) != f.Sha256)
                    throw new InvalidDataException(f.Path + " came out damaged. Try again.");
                // Deletes the old file before the move, since File.Move will not overwrite an
                // existing file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(next, path);
            }
            // Written last, so an interrupted update is redone from the start.
            File.WriteAllBytes(Path.Combine(dir, Record), Patch.ToJson(manifest));
            return manifest;
        }
    }
}
