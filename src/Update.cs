/*
 * Declares plain data shapes for updates: a signed payload envelope, a release description with
 * hashes, lengths and timestamps, and an update outcome.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace DormeZo {
    public sealed class UpdateEnvelope { public string payload,signature; }
    public sealed class ClientRelease {
        public string product,role,platform,version,sha256,sourceSha256;
        public long length,sourceLength,published,expires;
        /// <summary>
        /// Builds a new Version on each read, so a malformed or null version string throws here.
        /// </summary>
        public Version ParsedVersion { get { return new Version(version); } }
    }
    public sealed class UpdateResult { public string Path,Message; public bool Exit; }
}
