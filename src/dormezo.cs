/*
 * Runs the support-queue side of a remote-desktop helper. QueueApi calls a certificate-pinned
 * HTTPS queue server and returns typed records such as Ticket and Login. QueueAlerts turns each
 * polled ticket list into tray balloons, a sound and window flashing for tickets that have newly
 * reached the waiting state. QueueEngine claims a session-local mutex keyed by Data.UserSid(),
 * prepares a per-attempt directory and profile, writes client settings through QueueConfig and
 * launches the bundled executable under a Job. Start must run before GetId, Files or Reconnect,
 * and Dispose undoes Start in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Net;
using System.Media;
using System.Windows.Forms;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace DormeZo {
/// <summary>
/// Reports each waiting ticket id once for as long as it stays waiting. An id that leaves the
/// waiting set is forgotten, so it is reported again if it later returns.
/// </summary>
public sealed class WaitingTracker {
    readonly HashSet<string> seen = new HashSet<string>();
    public Ticket[] Observe(IEnumerable<Ticket> tickets) {
        var waiting = tickets.Where(t => t.state == "waiting").ToArray();
        var active = new HashSet<string>(waiting.Select(t => t.id));
        // Dropping ids that are no longer waiting keeps seen no larger than the current waiting
        // set.
        seen.IntersectWith(active);
        // HashSet.Add returns true only for ids not yet present. With seen {a} and waiting {a,b},
        // this returns only b and seen becomes {a,b}. If an id appears twice in one batch, only
        // its first ticket is returned.
        return waiting.Where(t => seen.Add(t.id)).ToArray();
    }
    public void Reset() { seen.Clear(); }
}
/// <summary>
/// Owns a tray icon and a WaitingTracker for one form. Observe is called with each fresh ticket
/// list and alerts only for newly waiting tickets.
/// </summary>
public sealed class QueueAlerts : IDisposable {
    readonly Form owner;
    readonly NotifyIcon tray;
    readonly WaitingTracker tracker = new WaitingTracker();
    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO { public uint size; public IntPtr hwnd; public uint flags; public uint count; public uint timeout; }
    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FLASHWINFO info);
    public bool Sound = true;
    public QueueAlerts(Form form) {
        owner = form;
        // The icon stays hidden until the first Observe call.
        tray = new NotifyIcon { Icon = VisualTheme.AppIcon, Text = "DORMEZO · 상담원 대기", Visible = false };
        tray.BalloonTipClicked += (s, e) => Show();
        tray.DoubleClick += (s, e) => Show();
    }
    void Show() {
        // Tray events can arrive after the form is disposed, and Show or Activate would then throw
        // ObjectDisposedException.
        if (owner.IsDisposed) return;
        owner.Show();
        owner.WindowState = FormWindowState.Normal;
        owner.Activate();
    }
    public void Observe(Ticket[] tickets, int seat) {
        tray.Visible = true;
        var newWaiting = tracker.Observe(tickets);
        // The tooltip counts every waiting ticket, not just the new ones.
        tray.Text = "DORMEZO · 상담원 " + seat + " · 대기 " + tickets.Count(t => t.state == "waiting") + "명";
        if (newWaiting.Length == 0) return;
        // One new ticket names the customer. Several new tickets give only a count.
        var message = newWaiting.Length == 1 ? newWaiting[0].name + " 님이 상담원 " + seat + "번을 기다리고 있습니다." : newWaiting.Length + "명의 새 고객이 상담원 " + seat + "번을 기다리고 있습니다.";
        tray.ShowBalloonTip(6000, "DORMEZO · 새 상담 접수", message, ToolTipIcon.Info);
        if (Sound) SystemSounds.Asterisk.Play();
        // size must equal the marshalled struct size for the call to work. The flags combine
        // FLASHW_CAPTION and FLASHW_TRAY, and count 3 with timeout 0 flashes three times at the
        // default rate.
        var info = new FLASHWINFO { size = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = owner.Handle, flags = 0x00000002 | 0x00000001, count = 3, timeout = 0 };
        FlashWindowEx(ref info);
    }
    /// <summary>
    /// The icon is hidden before disposal so it does not linger in the tray, and resetting the
    /// tracker forgets every reported id.
    /// </summary>
    public void Dispose() {
        tray.Visible = false;
        tray.Dispose();
        tracker.Reset();
    }
}
public sealed class QueuePublic {
    public string Url;
    public string CertificateSha256;
    public string Expires;
}
public sealed class Ticket {
    public string id;
    public int seat;
    public string name;
    public string state;
    public string customerToken;
    public string claimToken;
    public string peer;
    public string secret;
    public int leaseSeconds;
    public long created;
    public long expires;
    public bool privacy;
    public bool reboot;
    public bool restartPending;
    /// <summary>
    /// Only "ended" and "expired" count as finished. Every other state, including "waiting", is
    /// treated as live.
    /// </summary>
    public bool Ended { get { return state == "ended" || state == "expired"; } }
}
public sealed class Login {
    public string token;
    public string name;
    public int seat;
    public long expires;
}
public sealed class QueueList {
    public Ticket[] requests;
}
public sealed class QueueApi {
    readonly QueuePublic config;
    public QueueApi() {
        var s = new System.Web.Script.Serialization.JavaScriptSerializer();
        config = s.Deserialize<QueuePublic>(Encoding.UTF8.GetString(Data.Resource("queue-public.json")));
        if (!config.Url.StartsWith("https://") || config.CertificateSha256.Length != 64) throw new InvalidDataException("접수 서버 설정 오류");
    }
    /// <summary>
    /// Milliseconds since the Unix epoch in UTC.
    /// </summary>
    public static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; } }
    /// <summary>
    /// 32 random bytes become 44 Base64 characters, the last of which is '='. Trimming leaves 43
    /// URL-safe characters, and the "S" prefix then matches ^S[A-Za-z0-9_-]{43}$, the pattern
    /// checked by QueueConfig.Write and QueueEngine.Start.
    /// </summary>
    public static string Secret() {
        var b = new byte[32];
        using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
        return "S" + Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    /// <summary>
    /// Returns null when the certificate is acceptable, otherwise the first failing code in the
    /// order missing, pin, date. The pin comparison ignores case, so upper- and lower-case hex both
    /// match.
    /// </summary>
    internal static string CertificateProblem(X509Certificate2 cert, string expectedHash, DateTime utcNow) {
        if (cert == null) return "DBR-CERT-MISSING";
        if (!string.Equals(Data.Hash(cert.RawData), expectedHash, StringComparison.OrdinalIgnoreCase)) return "DBR-CERT-PIN";
        if (utcNow < cert.NotBefore.ToUniversalTime() || utcNow > cert.NotAfter.ToUniversalTime()) return "DBR-CERT-DATE";
        return null;
    }
    /// <summary>
    /// A certificate problem takes precedence over the WebException status, because a rejected
    /// certificate surfaces only as a generic TLS failure. The date message shows local time so the
    /// user can compare it with the real time.
    /// </summary>
    internal static string ConnectionMessage(WebExceptionStatus status, string certificateProblem, DateTime localNow) {
        if (certificateProblem == "DBR-CERT-DATE")
            return "[DBR-CERT-DATE] PC 날짜·시간을 확인해 주세요. 현재 " + localNow.ToString("yyyy-MM-dd HH:mm") + "입니다. 시간이 맞는데도 계속되면 상담원에게 알려주세요.";
        if (certificateProblem != null)
            return "[" + certificateProblem + "] 접수 서버의 보안 인증을 확인하지 못했습니다. 상담원에게 알려주세요.";
        if (status == WebExceptionStatus.NameResolutionFailure || status == WebExceptionStatus.ProxyNameResolutionFailure)
            return "[DBR-DNS] 접수 서버 주소를 찾지 못했습니다. 네트워크 연결을 확인해 주세요.";
        if (status == WebExceptionStatus.ConnectFailure)
            return "[DBR-CONNECT] 접수 서버에 연결하지 못했습니다. 상담원에게 서버 및 접수 포트 연결 확인을 요청해 주세요.";
        if (status == WebExceptionStatus.Timeout)
            return "[DBR-TIMEOUT] 접수 서버의 응답 시간이 초과되었습니다. 잠시 후 다시 시도해 주세요.";
        if (status == WebExceptionStatus.SecureChannelFailure || status == WebExceptionStatus.TrustFailure)
            return "[DBR-TLS] 보안 연결을 시작하지 못했습니다. PC 날짜·시간을 확인하고 상담원에게 알려주세요.";
        return "[DBR-NETWORK] 접수 서버와 통신하지 못했습니다. 잠시 후 다시 시도하거나 상담원에게 알려주세요.";
    }
    /// <summary>
    /// Sends a GET request when payload is null and a POST with a JSON body otherwise. Redirects
    /// and proxies are disabled, and both timeouts are 8 seconds. Every WebException is rethrown as
    /// an IOException carrying user-facing text.
    /// </summary>
    public T Call<T>(string path, string token, object payload = null, string claim = null) {
        var req = (HttpWebRequest)WebRequest.Create(config.Url + path);
        req.Method = payload == null ? "GET" : "POST";
        req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.AllowAutoRedirect = false; req.Proxy = null;
        string certificateProblem = null;
        // Server trust rests on CertificateProblem alone; chain and errors are not consulted. The
        // captured certificateProblem lets the catch block explain why the handshake failed.
        req.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
            if (cert == null) { certificateProblem = "DBR-CERT-MISSING"; return false; }
            using (var x = new X509Certificate2(cert)) { certificateProblem = CertificateProblem(x, config.CertificateSha256, DateTime.UtcNow); return certificateProblem == null; }
        };
        if (!string.IsNullOrEmpty(token)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        if (!string.IsNullOrEmpty(claim)) req.Headers["X-DB-Claim"] = claim;
        try {
            if (payload != null) {
                var s = new System.Web.Script.Serialization.JavaScriptSerializer();
                var body = Encoding.UTF8.GetBytes(s.Serialize(payload));
                req.ContentType = "application/json"; req.ContentLength = body.Length;
                using (var o = req.GetRequestStream()) o.Write(body, 0, body.Length);
            }
            using (var response = req.GetResponse()) using (var r = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<T>(r.ReadToEnd());
        } catch (WebException x) {
            // A server body of the form {"error": "..."} is rethrown as is. A body that is not a
            // string dictionary makes the deserializer throw ArgumentException or
            // InvalidOperationException; that is ignored, and the generic message follows, for
            // example "[DBR-HTTP-409]".
            if (x.Response != null) {
                using (var response = x.Response)
                using (var r = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    string serverMessage = null;
                    var body = r.ReadToEnd();
                    try {
                        var error = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(body);
                        if (error != null) error.TryGetValue("error", out serverMessage);
                    } catch (ArgumentException) {
                    } catch (InvalidOperationException) { }
                    if (!string.IsNullOrEmpty(serverMessage)) throw new IOException(serverMessage);
                    var http = response as HttpWebResponse;
                    throw new IOException("[DBR-HTTP" + (http == null ? "" : "-" + ((int)http.StatusCode)) + "] 접수 요청을 처리하지 못했습니다. 상담원에게 알려주세요.");
                }
            }
            // When no response arrived, the message comes from the transport status and any
            // captured certificate problem.
            throw new IOException(ConnectionMessage(x.Status, certificateProblem, DateTime.Now));
        }
    }
    /// <summary>
    /// Runs Call on the thread pool. Its IOException surfaces when the Task is awaited or its
    /// result is read.
    /// </summary>
    public System.Threading.Tasks.Task<T> Async<T>(string path, string token, object payload = null, string claim = null) {
        return System.Threading.Tasks.Task.Run(delegate { return Call<T>(path, token, payload, claim); });
    }
}
public static class QueueConfig {
    /// <summary>
    /// Each Replace changes the text only when the exact original line is present; if it is
    /// missing, the setting silently stays unchanged. The final line is appended unconditionally.
    /// </summary>
    public static string Text(bool privacy, bool reboot) {
        return LocalManagementOnly(Data.ConfigText(true, true))
            .Replace("approve-mode = 'click'", "approve-mode = 'password'")
            .Replace("verification-method = 'use-temporary-password'", "verification-method = 'use-permanent-password'")
            .Replace("allow-only-conn-window-open = 'Y'", "allow-only-conn-window-open = 'N'")
            .Replace("enable-privacy-mode = 'N'", "enable-privacy-mode = '" + (privacy ? "Y" : "N") + "'")
            .Replace("enable-remote-restart = 'N'", "enable-remote-restart = '" + (reboot ? "Y" : "N") + "'")
            + "allow-remove-wallpaper = 'N'\n";
    }
    /// <summary>
    /// Only an empty api-server value is rewritten, so a value that is already set passes through
    /// untouched.
    /// </summary>
    public static string LocalManagementOnly(string text) { return text.Replace("api-server = ''", "api-server = 'https://127.0.0.1:9'"); }
    public static void Write(string profile, string secret, bool privacy, bool reboot) {
        // The secret is embedded in a single-quoted value, and the pattern admits no quote or
        // newline characters.
        if (!System.Text.RegularExpressions.Regex.IsMatch(secret, "^S[A-Za-z0-9_-]{43}$")) throw new InvalidDataException("상담 접속 정보 오류");
        var cfg = Path.Combine(profile, "config"); Directory.CreateDirectory(cfg);
        // Both files are written as UTF-8 without a BOM. The second file gets a fresh random salt
        // on every write.
        File.WriteAllText(Path.Combine(cfg, "RustDesk2.toml"), Text(privacy, reboot), new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(cfg, "RustDesk.toml"), "password = '" + secret + "'\nsalt = '" + Guid.NewGuid().ToString("N") + "'\n", new UTF8Encoding(false));
    }
    public static string ReadId(string exe) {
        var info = new ProcessStartInfo(exe, "--get-id") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(info)) {
            // A process still running after 5 seconds is killed and reported as not ready yet, the
            // same as malformed output.
            if (!p.WaitForExit(5000)) { p.Kill(); throw new IOException("고객 연결 정보를 준비 중입니다."); }
            var id = p.StandardOutput.ReadToEnd().Trim();
            // Only 6 to 16 digits are accepted, the same range that Start requires for a peer.
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^\\d{6,16}$")) throw new IOException("고객 연결 정보를 준비 중입니다.");
            return id;
        }
    }
}
/// <summary>
/// Holds one remote session: either a customer running the server, or an operator connecting to
/// Peer. Start either completes or disposes its partial state and rethrows.
/// </summary>
public sealed class QueueEngine : IDisposable {
    /// <summary>
    /// held records whether this instance owns the mutex, so Dispose releases it only when it was
    /// acquired.
    /// </summary>
    Mutex mutex; bool held; Job job; ProfileTransaction tx; string root; string exe; string receiverId; public string Peer; public string Secret;
    public void Start(bool customer, string peer, string secret, bool privacy = false) {
        // Only the operator side needs a peer id; customer mode ignores peer.
        if (!customer && !System.Text.RegularExpressions.Regex.IsMatch(peer ?? "", "^\\d{6,16}$")) throw new IOException("잘못된 고객 연결 정보");
        if (!System.Text.RegularExpressions.Regex.IsMatch(secret ?? "", "^S[A-Za-z0-9_-]{43}$")) throw new IOException("잘못된 상담 접속 정보");
        // 같은 Windows 세션 전체에서 하나의 DORMEZO 프로필만 점유한다.
        mutex = new Mutex(false, "Local\\DORMEZO_Profile_" + Data.UserSid());
        // AbandonedMutexException means an earlier owner exited without releasing, yet ownership
        // still passes to this thread, so it counts as held.
        try { held = mutex.WaitOne(0); } catch (AbandonedMutexException) { held = true; }
        if (!held) throw new IOException("다른 DORMEZO 창을 먼저 종료하세요.");
        try {
            ProfileTransaction.CheckIdle();
            var appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORMEZO");
            Data.PrivateDirectory(appRoot);
            tx = new ProfileTransaction(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appRoot);
            // Recover is called here before Begin and again in Dispose.
            tx.Recover();
            // A fresh GUID gives each attempt its own session directory under Sessions.
            var attempt = Guid.NewGuid().ToString("N");
            root = Path.Combine(appRoot, "Sessions", attempt);
            Data.PrivateDirectory(root);
            Data.Extract(root);
            tx.Begin(attempt, customer, true);
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk");
            // The customer gets a full configuration carrying the secret. The operator side only
            // rewrites an existing RustDesk2.toml, and if that file is absent the read throws and
            // Start disposes.
            if (customer) QueueConfig.Write(profile, secret, privacy, false);
            else { var f = Path.Combine(profile, "config", "RustDesk2.toml"); File.WriteAllText(f, QueueConfig.LocalManagementOnly(File.ReadAllText(f)), new UTF8Encoding(false)); }
            exe = Path.Combine(root, "rustdesk.exe");
            job = new Job();
            Peer = peer; Secret = secret;
            // The customer runs as a server. The operator connects to peer with the shared secret.
            job.Start(exe, customer ? "--server" : "--no-server --connect " + peer + " --password " + secret);
        } catch {
            Dispose();
            throw;
        }
    }
    public string GetId() {
        // The id is read once and cached until Dispose. Start must already have set exe.
        if (receiverId == null) receiverId = QueueConfig.ReadId(exe);
        return receiverId;
    }
    public void Files() { job.Start(exe, "--no-server --file-transfer " + Peer + " --password " + Secret); }
    public void Reconnect() { job.Start(exe, "--no-server --connect " + Peer + " --password " + Secret); }
    public bool Running { get { return job != null && job.Active != 0; } }
    public void Dispose() {
        try {
            if (job != null) {
                // Only processes whose executable path matches this session's exe are asked to
                // close. Processes that cannot be inspected are skipped.
                foreach (var p in Process.GetProcessesByName("rustdesk")) using (p) { try { if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) p.CloseMainWindow(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
                // Waits at most 15 × 100 ms = 1.5 s for a graceful exit before Job.Stop.
                for (int i = 0; i < 15 && job.Active > 0; i++) Thread.Sleep(100);
                job.Stop(); job.Dispose(); job = null;
            }
            if (tx != null) { tx.Recover(); tx = null; }
            // The Sessions parent is passed along with root, so the deletion is bounded to that
            // tree.
            if (root != null) { Data.DeleteOwnedTree(Path.GetDirectoryName(root), root); root = null; }
            Secret = null;
            receiverId = null;
        } finally {
            // Because this runs in finally, the mutex is released and disposed even when cleanup
            // throws.
            if (held) { mutex.ReleaseMutex(); held = false; }
            if (mutex != null) { mutex.Dispose(); mutex = null; }
        }
    }
}
}
