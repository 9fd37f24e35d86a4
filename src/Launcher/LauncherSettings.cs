using System;
using System.IO;
using System.Runtime.Serialization;
using TorteNo.Patching;

namespace TorteNo.Launcher {
    [DataContract]
    public sealed class LauncherSettings {
        // Choices offered for the download speed limit, in MB/s; 0 = unlimited.
        public static readonly int[] LimitChoices = { 0, 2, 5, 10, 25, 50 };
        [DataMember(Name = "limitMb")]  public int  LimitMb;
        // Keep the launcher open. Off by default.
        [DataMember(Name = "keepOpen")] public bool KeepOpen;

        public static LauncherSettings Load(string path) {
            // A file holding JSON null, or one that fails to parse, also yields defaults, so bad
            // settings reset silently.
            try { if (File.Exists(path)) return Patch.FromJson<LauncherSettings>(File.ReadAllBytes(path)) ?? new LauncherSettings(); }
            catch (Exception) { }                       // unreadable file → default
            return new LauncherSettings();
        }
        public void Save(string path) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to the temp file first means a failed write leaves the existing settings
                // file untouched.
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, Patch.ToJson(this));
                if (File.Exists(path)) File.Delete(path);      // .NET Framework 4.x lacks the overwrite move
                File.Move(tmp, path);
            }
            catch (Exception) { }                       // persistence is best-effort everywhere
        }
    }
}
