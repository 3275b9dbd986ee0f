/*
 * Checks a signed release manifest from the update server, keeps verified client builds in a
 * per-user cache, and starts a newer verified build in place of the running one. ClientUpdateForm
 * runs Check on a background thread and passes its result to Launch. Check calls Manifest, then
 * Verify, then Download, which uses Request, VerifyFile and ReadCached. Each cache folder holds
 * one executable and the signed manifest that names it, so a cached build can be checked again
 * later. NoLinks guards every cache path before it is used. DesktopRefresh is a separate helper
 * that redraws the desktop and shell windows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace DormeZo {
    public static class ClientUpdates {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError=true)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
            string name, uint access, uint sharing, IntPtr security,
            uint creation, uint flags, IntPtr template);

        /// <summary>
        /// Set by ClientUpdateForm to the message from Check, or to a fallback text when applying
        /// the update throws.
        /// </summary>
        public static string StartupNotice;
        static readonly Regex VersionPattern = new Regex(
            @"^(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})\.(0|[1-9]\d{0,3})$");
        /// <summary>
        /// Only lowercase hex is accepted, because VerifyStream compares against a lowercased
        /// digest with plain string equality.
        /// </summary>
        static readonly Regex HashPattern = new Regex("^[a-f0-9]{64}$");
        public static string Role { get { return "customer"; } }
        public static string RoleLabel { get { return Role == "agent" ? "상담원" : "고객"; } }
        static string FileName { get { return Role == "agent" ? "DORMEZO.exe" : "DORMEZO_Customer.exe"; } }
        static string ManifestName { get { return Role + ".json"; } }
        public static Version CurrentVersion { get {
            return typeof(ClientUpdates).Assembly.GetName().Version; } }
        /// <summary>
        /// When the process runs as SYSTEM in the customer role, it uses the InstalledSupport
        /// location instead of the per-user local application data folder.
        /// </summary>
        static string Cache {
            get {
                if (WindowsIdentity.GetCurrent().IsSystem && Role == "customer")
                    return InstalledSupport.Cache;
                var cache = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "DORMEZO", "Updates");
                return Role == "agent" ? Path.Combine(cache, "Agent") : cache;
            }
        }
        /// <summary>
        /// Updates are put off while consultation recovery still needs preparation or any process
        /// named "rustdesk" is running; Check and Launch both test this again before starting a new
        /// build.
        /// </summary>
        public static bool Deferred() {
            return ConsultationRecovery.NeedsPreparation() ||
                Process.GetProcessesByName("rustdesk").Length > 0;
        }
        /// <summary>
        /// Throws InvalidDataException on any failed check and returns the release only when the
        /// envelope, signature and payload fields all pass; now is compared with published and
        /// expires.
        /// </summary>
        public static ClientRelease Verify(string json, long now)
        {
            if (String.IsNullOrEmpty(json) || json.Length > 16384)
                throw new InvalidDataException("업데이트 안내 크기가 올바르지 않습니다.");
            var root = Data.Json.Deserialize<Dictionary<string, object>>(json);
            // The outer object must hold exactly the keys payload and signature, so an envelope
            // with extra fields is rejected before it is parsed into UpdateEnvelope.
            if (root.Count != 2 || !root.ContainsKey("payload") ||
                !root.ContainsKey("signature"))
                throw new InvalidDataException("업데이트 형식 오류");
            var envelope = Data.Json.Deserialize<UpdateEnvelope>(json);
            if (envelope.payload == null || envelope.signature == null ||
                envelope.payload.Length > 12000 || envelope.signature.Length > 2048)
                throw new InvalidDataException("업데이트 형식 오류");
            byte[] payload = Convert.FromBase64String(envelope.payload);
            byte[] signature = Convert.FromBase64String(envelope.signature);
            // Encoding the decoded bytes again must give back the same text, which rejects base64
            // that decodes but is not in canonical form, such as text with whitespace or extra
            // padding.
            if (Convert.ToBase64String(payload) != envelope.payload ||
                Convert.ToBase64String(signature) != envelope.signature)
                throw new InvalidDataException("업데이트 인코딩 오류");
            // The public key comes from the embedded update-public.xml resource and is not kept in
            // the key container after disposal.
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(Encoding.UTF8.GetString(
                    Data.Resource("update-public.xml")));
                // Keys under 3072 bits are refused even when the signature itself is valid.
                if (rsa.KeySize < 3072 || !rsa.VerifyData(payload,
                    CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("업데이트 서명을 확인하지 못했습니다.");
            }
            // The decoder is set to throw on invalid UTF-8, so a payload with malformed bytes
            // fails here and does not parse with replacement characters.
            var release = Data.Json.Deserialize<ClientRelease>(new UTF8Encoding(false, true)
                .GetString(payload));
            // A payload may be dated at most 600000 ahead of now, must not have expired yet, and
            // may be valid for at most 366 days in milliseconds (31,622,400,000).
            if (release == null || release.product != "DORMEZO" ||
                release.role != Role || release.platform != "windows-x64" ||
                !VersionPattern.IsMatch(release.version ?? "") ||
                !HashPattern.IsMatch(release.sha256 ?? "") ||
                !HashPattern.IsMatch(release.sourceSha256 ?? "") ||
                release.length < 1 || release.length > 80L * 1024 * 1024 ||
                release.sourceLength < 1 || release.sourceLength > 120L * 1024 * 1024 ||
                release.published < 0 || release.published > now + 600000 ||
                release.expires <= now || release.expires <= release.published ||
                release.expires - release.published > 366L * 24 * 60 * 60 * 1000)
                throw new InvalidDataException("업데이트 역할, 버전 또는 유효 기간 오류");
            return release;
        }
        /// <summary>
        /// Throws if the path or any existing parent folder up to the root is a reparse point such
        /// as a symbolic link or junction; parts that do not exist are skipped.
        /// </summary>
        internal static void NoLinks(string path)
        {
            for (string item = Path.GetFullPath(path); !String.IsNullOrEmpty(item);
                item = Path.GetDirectoryName(item))
                if ((Directory.Exists(item) || File.Exists(item)) &&
                    (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("연결된 업데이트 경로는 사용하지 않습니다.");
        }
        /// <summary>
        /// Cache folders are named version-sha256, so ReadCached can check that a manifest sits in
        /// the folder for that exact release.
        /// </summary>
        static string DirectoryFor(ClientRelease r)
        {
            return Data.Within(Cache, r.version + "-" + r.sha256);
        }
        static string Executable(string directory)
        {
            return Path.Combine(directory, FileName);
        }
        /// <summary>
        /// The file must match the manifest's length and SHA-256 hash, and its FileVersion resource
        /// must equal release.version exactly.
        /// </summary>
        public static bool VerifyFile(string file, ClientRelease release)
        {
            NoLinks(file);
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                return VerifyStream(stream, release) &&
                    FileVersionInfo.GetVersionInfo(file).FileVersion == release.version;
        }
        /// <summary>
        /// Checks the length first, so a file of the wrong size is rejected without being hashed.
        /// </summary>
        static bool VerifyStream(Stream stream, ClientRelease r)
        {
            if (stream.Length != r.length) return false;
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant() == r.sha256;
        }
        /// <summary>
        /// Returns null when no manifest exists, when it is larger than 16384 bytes, when the
        /// folder name does not match, or when the executable fails verification; a bad signature
        /// or expired manifest throws from Verify.
        /// </summary>
        static ClientRelease ReadCached(string directory)
        {
            NoLinks(directory); string manifestFile = Path.Combine(directory, ManifestName); NoLinks(manifestFile);
            if (!File.Exists(manifestFile) || new FileInfo(manifestFile).Length > 16384) return null;
            var release = Verify(File.ReadAllText(manifestFile), QueueApi.Now);
            // Matching the folder name stops a valid manifest that was copied into another folder
            // from vouching for a different executable.
            return String.Equals(DirectoryFor(release), directory,
                    StringComparison.OrdinalIgnoreCase) &&
                VerifyFile(Executable(directory), release) ? release : null;
        }
        /// <summary>
        /// Returns the highest verified cached release, or null when none is found; folders that
        /// throw while being read are skipped.
        /// </summary>
        static ClientRelease NewestCached()
        {
            if (!Directory.Exists(Cache)) return null;
            ClientRelease best = null;
            // Names are sorted as ordinal strings only to limit the scan to 64 folders; the best
            // release is then chosen by ParsedVersion.
            foreach (string directory in Directory.GetDirectories(Cache)
                .OrderByDescending(x => x, StringComparer.Ordinal).Take(64)) {
                try {
                    var release = ReadCached(directory);
                    if (release != null && (best == null ||
                        release.ParsedVersion > best.ParsedVersion)) best = release;
                } catch (Exception) {}
            }
            return best;
        }
        /// <summary>
        /// Builds a GET request under the base URL in the embedded queue-public.json; the base must
        /// be an absolute https URL at the root path with no user info and no query.
        /// </summary>
        static HttpWebRequest Request(string path)
        {
            var config = Data.Json.Deserialize<QueuePublic>(Encoding.UTF8.GetString(
                Data.Resource("queue-public.json")));
            Uri baseUrl;
            if (!Uri.TryCreate(config.Url, UriKind.Absolute, out baseUrl) ||
                baseUrl.Scheme != "https" || baseUrl.AbsolutePath != "/" ||
                !String.IsNullOrEmpty(baseUrl.UserInfo) || !String.IsNullOrEmpty(baseUrl.Query))
                throw new InvalidDataException("업데이트 서버 설정 오류");
            var request = (HttpWebRequest)WebRequest.Create(
                config.Url.TrimEnd('/') + path);
            request.Method = "GET";
            request.Timeout = 10000; request.ReadWriteTimeout = 15000;
            // Redirects, proxies and automatic decompression are turned off, so the response comes
            // straight from the configured host in the form it was sent.
            request.AllowAutoRedirect = false; request.Proxy = null;
            request.AutomaticDecompression = DecompressionMethods.None;
            // The server certificate is accepted only when QueueApi.CertificateProblem finds no
            // problem with it against the configured CertificateSha256.
            request.ServerCertificateValidationCallback = delegate(object sender,
                X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
                if (certificate == null) return false;
                using (var server = new X509Certificate2(certificate))
                    return QueueApi.CertificateProblem(server, config.CertificateSha256,
                        DateTime.UtcNow) == null; };
            return request;
        }
        /// <summary>
        /// Returns the manifest text for this role, read with a hard limit of 16384 bytes.
        /// </summary>
        static string Manifest()
        {
            var req=Request("/updates/" + ManifestName);
            // Timeout and ReadWriteTimeout each cover only a single wait, so this timer aborts the
            // whole request after 15 seconds overall.
            var stop=new System.Threading.Timer(delegate{req.Abort();},null,15000,Timeout.Infinite);
            try {
            using (var response = (HttpWebResponse)req.GetResponse())
            {
                // ContentLength is -1 when the server sends no length, so the read loop below also
                // enforces the limit.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.ContentLength > 16384)
                    throw new InvalidDataException("업데이트 응답 오류");
                using (var stream = response.GetResponseStream())
                using (var output = new MemoryStream()) {
                    var buffer = new byte[4096]; int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        if (output.Length + n > 16384)
                            throw new InvalidDataException("업데이트 응답이 너무 큽니다.");
                        output.Write(buffer, 0, n);
                    }
                    return new UTF8Encoding(false, true).GetString(output.ToArray());
                }
            }
            }finally{stop.Dispose();}
        }
        /// <summary>
        /// Returns the executable path in the release folder, reusing a cached copy that still
        /// verifies; otherwise it downloads into a private pending folder and moves that folder
        /// into place only after verification.
        /// </summary>
        static string Download(ClientRelease r, string manifest, Action<string> progress)
        {
            string directory = DirectoryFor(r), executable = Executable(directory);
            // A folder that exists but fails ReadCached is renamed with an .invalid- suffix and a
            // random GUID, which frees the name for the new download.
            if (Directory.Exists(directory)) {
                try { if (ReadCached(directory) != null) return executable; }
                catch (Exception) {}
                NoLinks(directory);
                Directory.Move(directory, Data.Within(Cache,
                    Path.GetFileName(directory) + ".invalid-" + Guid.NewGuid().ToString("N")));
            }
            // A fresh GUID keeps concurrent or leftover pending folders from colliding.
            string pending = Data.Within(Cache, "pending-" + Guid.NewGuid().ToString("N"));
            Data.PrivateDirectory(pending);
            try {
            var req=Request("/updates/" + Role + "/" + r.version + "/" + r.sha256 + "/" + FileName);
            var stop=new System.Threading.Timer(delegate{req.Abort();},null,140000,Timeout.Infinite);
            try {
            using (var response = (HttpWebResponse)req.GetResponse())
            {
                // The declared length must equal the manifest length exactly; the loop below still
                // counts the bytes actually received.
                if (response.StatusCode != HttpStatusCode.OK ||
                    response.ContentLength != r.length)
                    throw new InvalidDataException("업데이트 파일 크기를 확인하지 못했습니다.");
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(Executable(pending), FileMode.CreateNew,
                    FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[65536]; int n, last = -1; long total = 0;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                        total += n; if (total > r.length) throw new InvalidDataException("업데이트 파일 크기 초과");
                        output.Write(buffer, 0, n);
                        // Progress is reported only when the whole percentage changes: 40 MiB
                        // received of an 80 MiB release gives 50.
                        int v = (int)(total * 100 / r.length);
                        if (v != last) { last = v; progress("새 " + RoleLabel + " 프로그램을 받고 있습니다 · " + v + "%"); }
                    }
                    if (total != r.length) throw new IOException("업데이트 다운로드가 완료되지 않았습니다.");
                }
            }
            } finally { stop.Dispose(); }
            // The file is checked again on disk, including its FileVersion, before the manifest is
            // written beside it.
            if (!VerifyFile(Executable(pending), r)) throw new InvalidDataException("업데이트 파일 검증 실패");
            File.WriteAllText(Path.Combine(pending, ManifestName), manifest, new UTF8Encoding(false));
            // The manifest is written and the zone marker added before the move, so the final
            // folder only ever appears complete.
            MarkDownloaded(Executable(pending)); Directory.Move(pending, directory);
            return executable;
            } finally {
                // After a successful move the pending folder no longer exists, so cleanup runs
                // only when a failure left it behind; cleanup errors are ignored.
                if (Directory.Exists(pending)) {
                    try { Data.DeleteOwnedTree(Cache, pending); }
                    catch (Exception) {}
                }
            }
        }
        /// <summary>
        /// Writes a ZoneTransfer marker into the file's Zone.Identifier alternate data stream,
        /// which Windows reads as the file's download origin.
        /// </summary>
        static void MarkDownloaded(string file)
        {
            NoLinks(file);
            using (var handle = CreateFile(file + ":Zone.Identifier", 0x40000000,
                1, IntPtr.Zero, 2, 0x80, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                using (var stream = new FileStream(handle, FileAccess.Write)) {
                    var marker = Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                    stream.Write(marker, 0, marker.Length); stream.Flush();
                }
            }
        }
        /// <summary>
        /// Returns a result holding either a verified executable to launch, a request to exit, or
        /// only a status message; failures after the cache scan fall back to a newer cached build
        /// or to the current version.
        /// </summary>
        public static UpdateResult  Check(Action<string> progress)
        {
            if (Deferred())
                return new UpdateResult{Message="진행 중인 상담과 재부팅 대기를 먼저 확인합니다."};
            // The mutex is named per role and per user SID in the local session, so only one
            // window per user checks for updates at a time.
            Mutex mutex = new Mutex(false, "Local\\DORMEZO_" +
                (Role=="agent"?"Agent":"Customer") + "_Update_" +
                Data.UserSid());
            bool locked = false;
            try
            {
                // WaitOne(0) does not block; an abandoned mutex means its last owner ended without
                // releasing it, and this thread now owns it.
                try { locked = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) return new UpdateResult{Exit=true, Message="다른 창에서 업데이트를 확인하고 있습니다."};
                NoLinks(Cache); Data.PrivateDirectory(Cache);
                var cached = NewestCached();
                try {
                    progress("최신 " + RoleLabel + " 프로그램을 확인하고 있습니다.");
                    string manifest = Manifest();
                    ClientRelease release = Verify(manifest, QueueApi.Now);
                    Version target = cached != null && cached.ParsedVersion >
                        CurrentVersion ? cached.ParsedVersion : CurrentVersion;
                    if (release.ParsedVersion < target)
                        throw new InvalidDataException("이전 버전으로 되돌리는 업데이트를 거부했습니다.");
                    if (release.ParsedVersion > CurrentVersion) {
                        string file = Download(release, manifest, progress);
                        // The download can take minutes, so deferral is checked again; the
                        // verified build stays in the cache for a later start.
                        if (Deferred())
                            return new UpdateResult{Message="상담이 진행 중이므로 새 버전은 다음 실행부터 사용합니다."};
                        return new UpdateResult{Path=file, Message="최신 버전으로 시작합니다."};
                    }
                    return new UpdateResult{Message="최신 " + RoleLabel + " 프로그램입니다 · " +
                        CurrentVersion};
                } catch (Exception) {
                    // The cached build was verified by NewestCached during this call, and Launch
                    // verifies it again before starting it.
                    if (cached != null && cached.ParsedVersion > CurrentVersion && !Deferred())
                        return new UpdateResult{Path=Executable(DirectoryFor(cached)),Message="서버 확인이 되지 않아 검증된 저장 버전으로 시작합니다."};
                    return new UpdateResult{Message="업데이트 확인을 완료하지 못해 현재 버전으로 진행합니다."};
                }
            }
            finally { if (locked) mutex.ReleaseMutex(); mutex.Dispose(); }
        }
        /// <summary>
        /// Starts a cached build only when it verifies again, is newer than the running version,
        /// and path is exactly the executable that its folder should hold; otherwise it throws.
        /// </summary>
        public static void Launch(string path)
        {
            string directory = Path.GetDirectoryName(path);
            var release = ReadCached(directory);
            if (release == null || release.ParsedVersion <= CurrentVersion ||
                !String.Equals(path, Executable(directory), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("검증된 최신 " + RoleLabel + " 파일이 아닙니다.");
            if (Deferred())
                throw new InvalidOperationException("상담이 진행 중이므로 다음 실행 때 업데이트합니다.");
            CarryBranding(directory);
            // The file stays open with read-only sharing while it is hashed and started, which
            // blocks other writers between the check and the start.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!VerifyStream(file, release))
                    throw new InvalidDataException("업데이트 실행 전 검증 실패");
                Process.Start(new ProcessStartInfo(path) {
                    UseShellExecute = true, WorkingDirectory = directory });
            }
        }
        /// <summary>
        /// Copies the current branding overrides into the destination folder; when there are none,
        /// it uses branding.json from the highest-version verified cache folder.
        /// </summary>
        static void CarryBranding(string destination)
        {
            Branding overrides = Branding.LoadOverrides();
            if (overrides == null && Directory.Exists(Cache)) {
                ClientRelease source = null;
                // Folders are read in directory order and capped at 64; an equal or lower version
                // never replaces the source already chosen, and files over 5,000,000 bytes are
                // skipped.
                foreach (string dir in Directory.GetDirectories(Cache).Take(64)) {
                    try {
                        var release = ReadCached(dir);
                        string file = Path.Combine(dir, "branding.json");
                        if (release == null || !File.Exists(file) ||
                            new FileInfo(file).Length > 5000000 ||
                            (source != null && release.ParsedVersion <= source.ParsedVersion))
                            continue;
                        NoLinks(file);
                        overrides = Branding.Parse(File.ReadAllText(file)); source = release;
                    } catch (Exception) {}
                }
            }
            if (overrides != null) {
                string target = Path.Combine(destination, "branding.json"); NoLinks(target);
                overrides.Save(target);
            }
        }
    }
    /// <summary>
    /// Shows progress while ClientUpdates.Check runs and then closes itself; HandedOff tells the
    /// caller whether another process or window now takes over.
    /// </summary>
    public sealed class ClientUpdateForm : Form
    {
        readonly Label status=new Label();
        bool finished;
        public bool HandedOff;
        public ClientUpdateForm()
        {
            Text="DORMEZO · 업데이트 확인"; Icon=VisualTheme.AppIcon;
            ClientSize=new Size(560,180); BackColor=Color.White;
            StartPosition=FormStartPosition.CenterScreen;
            FormBorderStyle=FormBorderStyle.FixedDialog;
            MaximizeBox=false; MinimizeBox=false;
            Controls.Add(new PictureBox{Image=VisualTheme.Symbol,
                Bounds=new Rectangle(22,32,90,90),SizeMode=PictureBoxSizeMode.Zoom});
            status.Bounds=new Rectangle(132,44,400,95); status.Font=new Font("맑은 고딕",11);
            status.Text="최신 " + ClientUpdates.RoleLabel + " 프로그램을 확인하고 있습니다.";
            Controls.Add(status);
            // Closing is refused until the check finishes, so the user cannot skip past the update
            // step.
            FormClosing += delegate(object s,FormClosingEventArgs e){if(!finished){e.Cancel=true;status.Text="확인이 끝나면 접수 화면이 열립니다.";}};
            Shown += async (s,e) => {
                try {
                    // Check runs on the thread pool; progress messages are sent back to the UI
                    // thread with BeginInvoke and are dropped once the form is disposed.
                    UpdateResult result = await Task.Run(() => ClientUpdates.Check(delegate(string message){
                        if(!IsDisposed) BeginInvoke(new Action(()=>status.Text=message));}));
                    ClientUpdates.StartupNotice = result.Message;
                    // HandedOff is set only after Launch returns without throwing; an Exit result
                    // means another window holds the update mutex.
                    if (result.Path != null) { ClientUpdates.Launch(result.Path); HandedOff=true; }
                    else HandedOff = result.Exit;
                } catch (Exception) { ClientUpdates.StartupNotice="업데이트를 적용하지 못해 현재 버전으로 진행합니다.";}
                finished=true; Close();
            };
        }
    }
    /// <summary>
    /// Asks Windows to redraw the desktop window, the shell window, and every top-level WorkerW
    /// window.
    /// </summary>
    public static class DesktopRefresh
    {
        [DllImport("user32.dll")] static extern IntPtr GetDesktopWindow();
        [DllImport("user32.dll")] static extern IntPtr GetShellWindow();
        [DllImport("user32.dll", CharSet=CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")]
        static extern bool RedrawWindow(IntPtr window, IntPtr rect, IntPtr region, uint flags);
        public static void Repaint() {
            RedrawWindow(GetDesktopWindow(), IntPtr.Zero, IntPtr.Zero, 0x145);
            var shell = GetShellWindow();
            if (shell != IntPtr.Zero)
                RedrawWindow(shell, IntPtr.Zero, IntPtr.Zero, 0x185);
            var after = IntPtr.Zero;
            // FindWindowEx continues after the previous match, so the loop visits each top-level
            // WorkerW window once until it returns zero.
            while ((after = FindWindowEx(IntPtr.Zero, after, "WorkerW", null))
                != IntPtr.Zero)
                RedrawWindow(after, IntPtr.Zero, IntPtr.Zero, 0x185);
        }
    }
}
