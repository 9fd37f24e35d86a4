using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorteNo.Patching {
    // manifests/VERSION.json: the whole game's file/chunk layout (stored gzipped).
    // Serialised by DataContractJsonSerializer.
    [DataContract]
    public sealed class ChunkRef {
        [DataMember(Name = "h")] public string Hash;    // lowercase hex SHA-256 of the chunk bytes
        [DataMember(Name = "s")] public int    Size;    // chunk bytes  (4 MiB max → int)
    }

    [DataContract]
    public sealed class FileEntry {
        [DataMember(Name = "path")]   public string       Path;        // forward slashes, relative
        [DataMember(Name = "size")]   public long         Size;        // file bytes (not the .gz)
        [DataMember(Name = "sha256")] public string       Sha256;      // whole-file SHA-256
        /// <summary>
        /// The initializer runs only for objects built in code. DataContractJsonSerializer skips
        /// constructors when reading, so an absent key leaves this null.
        /// </summary>
        [DataMember(Name = "chunks")] public List<ChunkRef> Chunks = new List<ChunkRef>();
    }

    [DataContract]
    public sealed class Manifest {
        [DataMember(Name = "version")] public string         Version;
        [DataMember(Name = "created")] public string         Created;        // ISO-8601
        [DataMember(Name = "exe")]     public string         Exe = "TorteNo.exe";
        [DataMember(Name = "files")]   public List<FileEntry> Files = new List<FileEntry>();

        /// <summary>
        /// Sums the uncompressed sizes, giving 0 when Files is empty.
        /// </summary>
        public long TotalBytes { get { long t = 0; foreach (var f in Files) t += f.Size; return t; } }
    }
}
