using System;
using System.Collections.Generic;
using System.IO;

namespace TorteNo.Patching {
    // Gear content-defined chunking: each byte shifts into a rolling 64-bit
    // "gear" hash, and a cut is made whenever the hash's low 20 bits are zero.
    // That gives an average chunk of about 1 MiB, bounded to [256 KiB, 4 MiB].
    // Boundaries depend only on nearby content. A one-byte edit therefore
    // re-chunks only the chunks it touches, and everything downstream lines up
    // again.
    public static class Chunker {
        /// <summary>
        /// Chunks found by hashing are always longer than Min; only the last chunk of a stream can
        /// be Min bytes or fewer.
        /// </summary>
        public const int Min = 256 * 1024;
        public const int Max = 4 * 1024 * 1024;
        const ulong Mask = (1UL << 20) - 1;             // 20 ones → 1 in 2^20 bytes

        // SplitMix64 fills the gear table. It is fixed and platform-independent,
        // so every client chunks identical bytes to identical boundaries (and
        // identical chunk hashes). Never change this: doing so would invalidate
        // every chunk already cached on players' machines.
        static readonly ulong[] Gear = MakeGear();
        static ulong[] MakeGear() {
            var g = new ulong[256];
            ulong s = 0x4F4C462D50415443UL;
            // Each entry is one SplitMix64 step: advance the state, then mix it.
            for (int i = 0; i < 256; i++) {
                s += 0x9E3779B97F4A7C15UL;
                ulong z = s;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                g[i] = z ^ (z >> 31);
            }
            return g;
        }

        // Length of the chunk starting at `start` (`count` = bytes remaining).
        // At or below Min it's forced to `count`, including at end-of-data, so a
        // file smaller than Min is a single chunk.
        public static int Cut(byte[] buf, int start, int count) {
            if (count <= Min) return count;
            int end = start + Math.Min(count, Max);
            ulong h = 0;
            // Hashing starts at Min, so the earliest possible cut gives a chunk of Min + 1 bytes.
            for (int i = start + Min; i < end; i++) {
                // The left shift pushes each byte's contribution out after 64 steps, so a boundary
                // depends only on the last 64 bytes.
                h = (h << 1) + Gear[buf[i]];
                // The cut is inclusive: a zero hash at i = start + 300000 gives a chunk of 300001
                // bytes.
                if ((h & Mask) == 0) return i - start + 1;
            }
            // No boundary was found, so the chunk ends at Max or at the end of the data.
            return end - start;
        }

        // Streams (chunkBuffer, offset, length, fileOffset). The cut decision
        // needs Max bytes of lookahead. Unconsumed bytes carry over to the front
        // of the buffer before it is refilled. Offsets are tracked by counting
        // the sequentially produced chunks, never with Stream.Position. The
        // caller must fully consume each yielded chunk before advancing the
        // enumerator, because the buffer is reused.
        public static IEnumerable<(byte[] buf, int off, int len, long fileOff)> Split(Stream s) {
            // Two Max blocks: after sliding and refilling, at least Max bytes of lookahead remain
            // whenever the stream still has them.
            var buf = new byte[Max + Max];
            int have = 0, at = 0;
            long offset = 0;
            bool eof = false;
            while (true) {
                if (!eof && have - at < Max) {           // fewer than Max bytes of lookahead
                    if (at > 0) {                        // slide the leftover to the front
                        Buffer.BlockCopy(buf, at, buf, 0, have - at);
                        have -= at; at = 0;
                    }
                    while (have < buf.Length) {          // fill the block
                        int got = s.Read(buf, have, buf.Length - have);
                        if (got <= 0) { eof = true; break; }
                        have += got;
                    }
                }
                // An empty stream yields no chunks at all.
                if (have - at == 0) yield break;
                int len = eof && have - at <= Max ? Cut(buf, at, have - at)
                                                  : Cut(buf, at, Math.Min(have - at, Max));
                yield return (buf, at, len, offset);
                at += len; offset += len;
            }
        }
    }
}
