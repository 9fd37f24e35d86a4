/*
 * Unit tests for the patching library: content-defined chunking, version ordering, news merging,
 * and the hash, storage key, gzip and JSON formats. The Chunks helper splits a byte array and
 * checks that the chunks tile the input in order. It returns one hash per chunk, so a test can
 * compare two splits by set difference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TorteNo.Patching;
using Xunit;

public class PatchingTests
{
    /// <summary>
    /// Each chunk's fileOff must equal the bytes joined so far, so chunks come in order with no gap
    /// or overlap; the joined bytes must equal the input at the end. When sizes is given, each
    /// chunk length is also added to it.
    /// </summary>
    static List<string> Chunks(byte[] data, List<int> sizes = null)
    {
        var hashes = new List<string>();
        var joined = new MemoryStream();
        foreach (var c in Chunker.Split(new MemoryStream(data)))
        {
            Assert.Equal(joined.Length, c.fileOff);
            joined.Write(c.buf, c.off, c.len);
            hashes.Add(Patch.Sha256(c.buf, c.off, c.len));
            sizes?.Add(c.len);
        }
        Assert.Equal(data, joined.ToArray());
        return hashes;
    }

    [Fact]
    public void ChunkerCutsByContentSoAnEditTouchesOneChunk()
    {
        // A fixed seed makes the 9,000,000 bytes and their split the same on every run.
        var data = new byte[9_000_000];
        new Random(1).NextBytes(data);
        var sizes = new List<int>();
        var before = Chunks(data, sizes);
        Assert.True(sizes.Count > 3);
        // Every chunk but the last must be longer than Min and no longer than Max; the last one
        // may be short.
        Assert.All(sizes.Take(sizes.Count - 1), s => Assert.InRange(s, Chunker.Min + 1, Chunker.Max));

        // Cuts depend on nearby content, so flipping one byte changes only the chunk that holds
        // it: the count stays the same and exactly one hash is new.
        data[4_500_000] ^= 0xFF;
        var after = Chunks(data);
        Assert.Equal(before.Count, after.Count);
        Assert.Single(after.Except(before));

        // No boundary in uniform data: cuts fall at Max; a short tail is one chunk.
        var zeros = new List<int>();
        // Zeros give no content boundary, so Max * 2 + 10 bytes split into Max, Max and a 10-byte
        // tail.
        Chunks(new byte[Chunker.Max * 2 + 10], zeros);
        Assert.Equal(new[] { Chunker.Max, Chunker.Max, 10 }, zeros);
        // On a 1000-byte range, Cut returns the full length 1000.
        Assert.Equal(1000, Chunker.Cut(data, 0, 1000));
        // Empty input yields no chunks at all.
        Assert.Empty(Chunks(new byte[0]));
    }

    [Fact]
    public void CompareVersionsComparesNumbersThenSuffix()
    {
        // Parts are compared as numbers, so 10 beats 9, and a missing part counts as zero. A
        // suffixed version sorts before its plain release, suffixes compare as text, and null
        // sorts before any version.
        Assert.True(Patch.CompareVersions("1.10.0", "1.9.9") > 0);
        Assert.Equal(0, Patch.CompareVersions("1.2", "1.2.0"));
        Assert.True(Patch.CompareVersions("1.2.0", "1.2.0-beta") < 0);
        Assert.True(Patch.CompareVersions("1.2.0-alpha", "1.2.0-beta") < 0);
        Assert.True(Patch.CompareVersions(null, "0.0.1") < 0);
    }

    [Fact]
    public void MergeNewsPutsAddedFirstDropsRepeatsAndCaps()
    {
        NewsItem N(int i) => new NewsItem { Date = "2026-01-01", Title = "t" + i, Body = "b" };
        // The first list comes first, and repeats are dropped, including those within one list:
        // {t1, t1} and {t0, t1} give t1, t0.
        var merged = Patch.MergeNews(new List<NewsItem> { N(1), N(1) }, new List<NewsItem> { N(0), N(1) });
        Assert.Equal(new[] { "t1", "t0" }, merged.Select(n => n.Title));
        // With no added items, 100 items are capped at MaxNews and keep their order, starting with
        // t0.
        var many = Patch.MergeNews(null, Enumerable.Range(0, 100).Select(N).ToList());
        Assert.Equal(Patch.MaxNews, many.Count);
        Assert.Equal("t0", many[0].Title);
    }

    [Fact]
    public void PatchFormatsRoundTrip()
    {
        var abc = Encoding.ASCII.GetBytes("abc");
        // A fixed expected digest pins the output as lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Patch.Sha256(abc, 0, 3));
        // Chunk keys go under a folder named by the hash's first two characters.
        Assert.Equal("chunks/ba/ba7816.gz", Patch.ChunkKey("ba7816"));
        Assert.Equal("manifests/1.2.0.json.gz", Patch.ManifestKey("1.2.0"));
        Assert.Equal(abc, Patch.Gunzip(Patch.Gzip(abc, 0, 3)));

        // On reading, the Tier text "headliner" sets Headliner. A null Notice is left out of the
        // JSON and is still null after the round trip.
        var json = Patch.ToJson(new Channel { Version = "1.2.0", News = { new NewsItem { Tier = "headliner" } } });
        Assert.DoesNotContain("notice", Encoding.UTF8.GetString(json));
        var channel = Patch.FromJson<Channel>(json);
        Assert.True(channel.News[0].Headliner);
        Assert.Null(channel.Notice);

        // TotalBytes holds sums past the int range: 3 + 4,000,000,000 = 4,000,000,003.
        var manifest = new Manifest { Files = { new FileEntry { Size = 3 }, new FileEntry { Size = 4_000_000_000 } } };
        Assert.Equal(4_000_000_003, Patch.FromJson<Manifest>(Patch.ToJson(manifest)).TotalBytes);
    }
}
