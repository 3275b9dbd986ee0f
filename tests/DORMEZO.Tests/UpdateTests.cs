/*
 * Tests ClientUpdates against the running build, signed release notices, and checks on downloaded
 * files. Release builds a valid notice body with times relative to QueueApi.Now. Sign serializes
 * that body with Data.Json, signs the UTF-8 bytes using RSA with SHA-256 and a key file from the
 * repository's queue-server stubs, and wraps the base64 payload and signature in a JSON envelope.
 * Each bad notice alters one field or the envelope, and Verify must throw InvalidDataException for
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DormeZo;
using Xunit;

[Collection("server")]
public class UpdateTests {
    [Fact]
    public void CheckAgainstTheRunningVersionSaysItIsCurrent() {
        var seen = new List<string>();
        // Check reports progress through the callback. At the running version it returns a message
        // and a null Path.
        var result = ClientUpdates.Check(seen.Add);
        Assert.Equal("최신 고객 프로그램입니다 · 0.3.11.0", result.Message);
        Assert.Null(result.Path);
        Assert.Contains("최신 고객 프로그램을 확인하고 있습니다.", seen);
    }

    static long Now { get { return QueueApi.Now; } }
    static Dictionary<string, object> Release() {
        return new Dictionary<string, object> {
            { "product", "DORMEZO" }, { "role", "customer" }, { "platform", "windows-x64" }, { "version", "0.3.12.0" },
            { "sha256", new string('a', 64) }, { "sourceSha256", new string('b', 64) }, { "length", 1000L }, { "sourceLength", 2000L },
            { "published", Now - 1000 }, { "expires", Now + 86400000L } };
    }
    /// <summary>
    /// When keyFile is null, the provider keeps its freshly generated 3072-bit key, giving a
    /// well-formed signature from an unknown key. payloadText lets a case alter the base64 payload
    /// after signing.
    /// </summary>
    static string Sign(Dictionary<string, object> release, string keyFile = "update-private.xml", Func<string, string> payloadText = null) {
        byte[] payload = Encoding.UTF8.GetBytes(Data.Json.Serialize(release));
        using (var rsa = new RSACryptoServiceProvider(3072)) {
            if (keyFile != null) rsa.FromXmlString(File.ReadAllText(Path.Combine(Sandbox.Repo, "stubs", "queue-server", keyFile)));
            string p = Convert.ToBase64String(payload), s = Convert.ToBase64String(rsa.SignData(payload, "SHA256"));
            return "{\"payload\":\"" + (payloadText == null ? p : payloadText(p)) + "\",\"signature\":\"" + s + "\"}";
        }
    }

    public static IEnumerable<object[]> BadNotices() {
        Func<string, object, string> with = (k, v) => { var r = Release(); r[k] = v; return Sign(r); };
        // The tampered case decodes the payload, changes the version and re-encodes it without
        // re-signing. The non-canonical case inserts a JSON escape into the base64 text, and the
        // extra key case adds a field to the envelope.
        yield return new object[] { "tampered", Sign(Release(), payloadText: p => Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(p)).Replace("0.3.12.0", "0.3.13.0")))) };
        yield return new object[] { "other key", Sign(Release(), keyFile: null) };
        yield return new object[] { "non-canonical", Sign(Release(), payloadText: p => p.Substring(0, 8) + "\\n" + p.Substring(8)) };
        yield return new object[] { "extra key", Sign(Release()).TrimEnd('}') + ",\"note\":\"x\"}" };
        yield return new object[] { "role", with("role", "agent") };
        yield return new object[] { "platform", with("platform", "windows-arm64") };
        // Times are in milliseconds: expired one millisecond ago, published 700000 ms ahead, and a
        // lifetime of 367 days.
        yield return new object[] { "expired", with("expires", Now - 1) };
        yield return new object[] { "published in the future", with("published", Now + 700000) };
        yield return new object[] { "too long", with("expires", Now + 367L * 24 * 60 * 60 * 1000) };
    }
    [Theory, MemberData(nameof(BadNotices))]
    public void VerifyRefusesABadNotice(string why, string notice) {
        Assert.Throws<InvalidDataException>(() => ClientUpdates.Verify(notice, Now));
    }

    [Fact]
    public void VerifyFileChecksLengthHashAndFileVersion() {
        byte[] bytes = File.ReadAllBytes(Sandbox.Exe);
        // A release describing the test executable with its true version, length and hash must
        // pass. Changing any one of the version, hash or length must fail.
        var release = new ClientRelease { version = "0.3.11.0", length = bytes.Length, sha256 = Data.Hash(bytes) };
        Assert.True(ClientUpdates.VerifyFile(Sandbox.Exe, release));
        Assert.False(ClientUpdates.VerifyFile(Sandbox.Exe, new ClientRelease { version = "0.3.12.0", length = bytes.Length, sha256 = release.sha256 }));
        Assert.False(ClientUpdates.VerifyFile(Sandbox.Exe, new ClientRelease { version = "0.3.11.0", length = bytes.Length, sha256 = new string('0', 64) }));
        Assert.False(ClientUpdates.VerifyFile(Sandbox.Exe, new ClientRelease { version = "0.3.11.0", length = bytes.Length + 1, sha256 = release.sha256 }));
    }
}
