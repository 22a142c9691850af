/*
 * Settable classes describing a manifest: a version plus a list of patch entries, each holding a
 * file name, URL, two hash strings and destination folder settings.
 */
using System.Collections.Generic;

namespace NorraNor.Models
{
    public sealed class PatchInfo
    {
        public string File { get; set; } = "";
        public string Url { get; set; } = "";
        public string Md5 { get; set; } = "";
        public string Sha256 { get; set; } = "";
        /// <summary>
        /// An entry that never sets these reads as "patch" and "Data".
        /// </summary>
        public string Type { get; set; } = "patch";
        public string TargetFolder { get; set; } = "Data";
        public string AddonFolder { get; set; } = "";
        public string Version { get; set; } = "";
    }

    public sealed class PatchManifest
    {
        public string Version { get; set; } = "";
        public List<PatchInfo> Patches { get; set; } = new();
    }
}
