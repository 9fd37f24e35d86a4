using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TorteNo.Patching {
    // channels/windows-alpha.json: the live release channel. Its key is
    // Patch.ChannelKey (Patch.cs).
    //
    // JSON field shapes (serialised via DataContractJsonSerializer):
    // {
    //   "version":   "1.2.0",                  // current published build
    //   "manifest":  "1.2.0",                  // key: manifests/<v>.json.gz
    //   "manifestSha256": "…",
    //   "size":      1234567,                  // total bytes
    //   "launcher":  { "version":"1.1.0", "url":"…", "sha256":"…" },      // or null
    //   "notice":    { "level":"warn|error", "title":"…", "body":"…" }    // omitted when null
    //   "news": [ { "date":"2026-10-25", "title":"…", "body":"…" } ],
    //   "tagline": "<optional>"
    // }
    [DataContract]
    public sealed class NewsItem {
        /// <summary>
        /// Date, Title and Body together form the duplicate key in Patch.MergeNews; Version, Tier
        /// and Updates do not.
        /// </summary>
        [DataMember(Name = "date")]  public string Date;
        [DataMember(Name = "title")] public string Title;
        [DataMember(Name = "body")]  public string Body;
        // Optional: the build this item announces.
        [DataMember(Name = "version", EmitDefaultValue = false)] public string Version;
        // Present on rolled-up update items only:
        // { "version":"1.6.0", "date":"…", "body":"…", "updates":[ {…}, … ] }
        [DataMember(Name = "updates", EmitDefaultValue = false)] public List<NewsItem> Updates;
        // "headliner" | "patch" | "fix"
        [DataMember(Name = "tier", EmitDefaultValue = false)] public string Tier;

        /// <summary>
        /// The match is exact and case-sensitive, so a null or "patch" tier makes both properties
        /// false.
        /// </summary>
        public bool Headliner { get { return Tier == "headliner"; } }
        public bool Fix       { get { return Tier == "fix"; } }
    }

    [DataContract]
    public sealed class Notice {
        [DataMember(Name = "level")] public string Level;   // warn | error
        [DataMember(Name = "title")] public string Title;
        [DataMember(Name = "body")]  public string Body;
    }

    [DataContract]
    public sealed class LauncherInfo {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "url")]     public string Url;
        [DataMember(Name = "sha256")]  public string Sha256;
    }

    [DataContract]
    public sealed class Channel {
        [DataMember(Name = "version")]        public string         Version;
        [DataMember(Name = "manifest")]       public string         Manifest;
        [DataMember(Name = "manifestSha256")] public string         ManifestSha256;
        /// <summary>
        /// This is a long because the total of all file sizes can pass the int range.
        /// </summary>
        [DataMember(Name = "size")]           public long           Size;
        /// <summary>
        /// Without EmitDefaultValue = false, a null launcher is written as "launcher": null rather
        /// than omitted.
        /// </summary>
        [DataMember(Name = "launcher")]       public LauncherInfo   Launcher;
        [DataMember(Name = "notice", EmitDefaultValue = false)] public Notice Notice;
        /// <summary>
        /// As with Manifest.Files, the initializer is skipped on deserialization, so a channel
        /// without "news" reads back null.
        /// </summary>
        [DataMember(Name = "news")]           public List<NewsItem> News = new List<NewsItem>();
        [DataMember(Name = "tagline", EmitDefaultValue = false)] public string Tagline;
    }
}
