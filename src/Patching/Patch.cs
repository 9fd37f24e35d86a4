using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization.Json;

namespace TorteNo.Patching {
    // Object layout:
    //   manifests/<version>.json.gz     gzipped Manifest JSON
    //   chunks/<aa>/<sha256>.gz          one gzipped chunk per object (deduplicated)
    //   channels/windows-alpha.json      live channel: version + manifest digest + news
    public static class Patch {
        public const string ChannelKey = "channels/windows-alpha.json";
        public const int MaxNews = 60;          // oldest entries fall off the bottom

        /// <summary>
        /// The first two hex characters shard chunks into 256 folders, e.g. "ab12…" gives
        /// chunks/ab/ab12….gz. The hash needs at least two characters.
        /// </summary>
        public static string ChunkKey(string hash)    { return "chunks/" + hash.Substring(0, 2) + "/" + hash + ".gz"; }
        public static string ManifestKey(string version) { return "manifests/" + version + ".json.gz"; }

        public static string Hex(byte[] b) {
            var sb = new StringBuilder(b.Length * 2);
            // Lowercase "x2" matches the lowercase hashes used in manifests and chunk keys.
            foreach (byte v in b) sb.Append(v.ToString("x2"));
            return sb.ToString();
        }
        // SHA256.Create() rather than SHA256Managed, which throws on hosts where
        // the FIPS policy is on.
        public static string Sha256(byte[] buf, int at, int len) {
            using (var h = SHA256.Create()) return Hex(h.ComputeHash(buf, at, len));
        }
        public static string Sha256File(string path) {
            using (var h = SHA256.Create())
            using (var fs = File.OpenRead(path)) return Hex(h.ComputeHash(fs));
        }

        public static byte[] Gzip(byte[] buf, int at, int len) {
            using (var ms = new MemoryStream()) {
                // leaveOpen keeps ms alive. Disposing the GZipStream writes the gzip trailer, so
                // ToArray must come after this using ends.
                using (var z = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                    z.Write(buf, at, len);
                return ms.ToArray();
            }
        }
        public static byte[] Gunzip(byte[] data) {
            using (var z = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var ms = new MemoryStream()) { z.CopyTo(ms); return ms.ToArray(); }
        }

        // UseSimpleDictionaryFormat writes dictionaries as flat JSON objects
        // (no {key,value} array wrapper).
        static DataContractJsonSerializer Ser<T>() {
            return new DataContractJsonSerializer(typeof(T),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }
        public static byte[] ToJson<T>(T value) {
            using (var ms = new MemoryStream()) { Ser<T>().WriteObject(ms, value); return ms.ToArray(); }
        }
        public static T FromJson<T>(byte[] json) {
            using (var ms = new MemoryStream(json)) return (T)Ser<T>().ReadObject(ms);
        }

        // Added entries first, then existing ones. Entries repeating the same
        // (date,title,body) are dropped, and the result is capped at MaxNews.
        public static List<NewsItem> MergeNews(List<NewsItem> added, List<NewsItem> existing) {
            // The first occurrence wins, so an added item hides an equal existing one, and repeats
            // within one list drop too. Once MaxNews items are kept, the rest are skipped.
            var seen = new HashSet<string>();
            var outp = new List<NewsItem>();
            foreach (var src in new[] { added, existing }) {
                if (src == null) continue;
                foreach (var n in src)
                    if (outp.Count < MaxNews && seen.Add(n.Date + "|" + n.Title + "|" + n.Body)) outp.Add(n);
            }
            return outp;
        }

        // "1.2.0" vs "1.1.9": numeric parts are compared first, then the suffix
        // after '-' is compared ordinally.
        public static int CompareVersions(string a, string b) {
            // Null counts as "". Only the text between the first and second '-' is compared as the
            // suffix.
            string[] pa = (a ?? "").Split('-'), pb = (b ?? "").Split('-');
            var va = pa[0].Split('.'); var vb = pb[0].Split('.');
            for (int i = 0; i < Math.Max(va.Length, vb.Length); i++) {
                // Missing or non-numeric parts count as 0, so "1.2" equals "1.2.0".
                int x = i < va.Length && int.TryParse(va[i], out int xi) ? xi : 0;
                int y = i < vb.Length && int.TryParse(vb[i], out int yi) ? yi : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            // A version without a suffix sorts before the same version with one. CompareOrdinal
            // can return any int here, so only the sign is meaningful.
            return string.CompareOrdinal(pa.Length > 1 ? pa[1] : "", pb.Length > 1 ? pb[1] : "");
        }
    }
}
