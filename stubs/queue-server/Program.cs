// Stand-in for the DORMEZO queue server, which cannot be had here: the customer and agent API that
// the client calls, with a real ticket state machine kept in memory, and the signed update feed.
// HTTPS on localhost with the fixed self-signed test certificate (test-cert.pem) whose SHA-256 is
// pinned in src/Resources/queue-public.json. Settings (appsettings.json or --Name value):
// Port, AgentPassword, SigningKey (RSA private key, XML), Release (the exe that the feed offers).
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
int port = builder.Configuration.GetValue("Port", 47443);
string here = AppContext.BaseDirectory;
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(here, "test-cert.pem"), Path.Combine(here, "test-key.pem"));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
var app = builder.Build();
var queue = new Queue(builder.Configuration["AgentPassword"]);
app.Use(async (context, next) => {
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
});

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
string Bearer(HttpRequest r) { string h = r.Headers.Authorization; return h != null && h.StartsWith("Bearer ") ? h[7..] : null; }
async Task<JsonElement> Body(HttpRequest r) {
    try { return (await JsonDocument.ParseAsync(r.Body)).RootElement; } catch (JsonException) { return default; }
}
IResult Run(Func<object> action) {
    try { lock (queue) return Results.Json(action()); }
    catch (QueueError e) { return Error(e.Status, e.Message); }
}

app.MapPost("/v1/customer/requests", async (HttpRequest r) => { var b = await Body(r); return Run(() => queue.File(b)); });
app.MapPost("/v1/customer/requests/{id}/{action}", async (string id, string action, HttpRequest r) => {
    var b = await Body(r);
    return Run(() => queue.Customer(id, action, Bearer(r), b));
});
app.MapPost("/v1/agent/login", async (HttpRequest r) => { var b = await Body(r); return Run(() => queue.Login(b)); });
app.MapPost("/v1/agent/logout", (HttpRequest r) => Run(() => queue.Logout(Bearer(r))));
app.MapGet("/v1/agent/queue", (HttpRequest r) => Run(() => queue.List(Bearer(r))));
app.MapPost("/v1/agent/requests/{id}/{action}", (string id, string action, HttpRequest r) =>
    Run(() => queue.Agent(id, action, Bearer(r), r.Headers["X-DB-Claim"])));

// The update feed: a notice signed with the test key for the release exe given in the settings.
// The file is read on each request, so a release swapped on disk is served at once.
(byte[] file, string version, string hash)? Release() {
    var release = builder.Configuration["Release"];
    if (string.IsNullOrEmpty(release) || !File.Exists(release)) return null;
    byte[] file = File.ReadAllBytes(release);
    return (file, FileVersionInfo.GetVersionInfo(release).FileVersion, Convert.ToHexStringLower(SHA256.HashData(file)));
}
app.MapGet("/updates/customer.json", () => {
    var release = Release();
    if (release == null) return Error(404, "배포된 업데이트가 없습니다.");
    var (file, version, hash) = release.Value;
    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var payload = JsonSerializer.SerializeToUtf8Bytes(new {
        product = "DORMEZO", role = "customer", platform = "windows-x64", version,
        sha256 = hash, sourceSha256 = hash, length = file.LongLength, sourceLength = file.LongLength,
        published = now, expires = now + 30L * 24 * 60 * 60 * 1000 });
    using var rsa = RSA.Create();
    rsa.FromXmlString(File.ReadAllText(Path.Combine(here, builder.Configuration["SigningKey"])));
    var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return Results.Json(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
});
app.MapGet("/updates/customer/{version}/{sha256}/DORMEZO_Customer.exe", (string version, string sha256) => {
    var release = Release();
    if (release == null) return Error(404, "배포된 업데이트가 없습니다.");
    var (file, current, hash) = release.Value;
    if (version != current || sha256 != hash) return Error(404, "요청한 업데이트 파일이 없습니다.");
    Console.WriteLine($"release {version} fetched ({file.Length} bytes)");
    return Results.Bytes(file, "application/octet-stream");
});

Console.WriteLine($"queue stand-in listening on https://localhost:{port}");
app.Run();

sealed class QueueError(int status, string message) : Exception(message) { public int Status { get; } = status; }

sealed class Ticket {
    public string id, name, state = "waiting", customerToken, claimToken, agentToken, peer, secret;
    public int seat, leaseSeconds = 30;
    public long created, expires, seen;
    public bool privacy, reboot, restartPending;
    public bool Ended => state == "ended" || state == "expired";
}

sealed class Queue(string agentPassword) {
    readonly Dictionary<string, Ticket> tickets = new();
    readonly Dictionary<string, (int seat, long expires)> agents = new();
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    static string Text(JsonElement b, string name) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static int Number(JsonElement b, string name) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;
    static bool Flag(JsonElement b, string name) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    static bool Same(string a, string b) => a != null && b != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    // A waiting or claimed ticket lapses when the customer stops sending heartbeats; every ticket
    // lapses at its expiry.
    void Expire() {
        long now = Now;
        foreach (var t in tickets.Values)
            if (!t.Ended && (now >= t.expires || (t.state != "ready" && now - t.seen > t.leaseSeconds * 1000L))) t.state = "expired";
    }
    static object View(Ticket t, bool customerToken = false, bool claimToken = false, bool connection = false) => new {
        t.id, t.seat, t.name, t.state, customerToken = customerToken ? t.customerToken : null, claimToken = claimToken ? t.claimToken : null,
        peer = connection ? t.peer : null, secret = connection ? t.secret : null,
        t.leaseSeconds, t.created, t.expires, t.privacy, t.reboot, t.restartPending };

    public object File(JsonElement b) {
        string name = Text(b, "name")?.Trim(); int seat = Number(b, "seat");
        if (string.IsNullOrEmpty(name) || name.Length > 80) throw new QueueError(400, "고객 이름 또는 상호명을 입력해 주세요.");
        if (seat < 1 || seat > 4) throw new QueueError(400, "상담원 번호를 확인해 주세요.");
        if (Text(b, "capabilities") != "screen-control-files-v1") throw new QueueError(400, "지원하지 않는 고객 프로그램입니다.");
        long now = Now;
        var t = new Ticket { id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), name = name, seat = seat, customerToken = Token(),
            created = now, seen = now, expires = now + 4L * 60 * 60 * 1000, privacy = Flag(b, "privacyMode"), reboot = Flag(b, "restartMode") };
        tickets[t.id] = t;
        return View(t, customerToken: true);
    }
    Ticket Find(string id) { Expire(); return tickets.TryGetValue(id, out var t) ? t : throw new QueueError(404, "접수 정보를 찾지 못했습니다."); }
    public object Customer(string id, string action, string token, JsonElement b) {
        var t = Find(id);
        if (!Same(token, t.customerToken)) throw new QueueError(401, "접수 확인 정보가 올바르지 않습니다.");
        switch (action) {
            case "status": return View(t);
            case "end": if (!t.Ended) t.state = "ended"; return View(t);
            case "heartbeat":
                if (t.Ended) return View(t);
                t.seen = Now;
                string phone = Text(b, "phoneId"), secret = Text(b, "secret");
                if (phone != null || secret != null) {
                    if (!Regex.IsMatch(phone ?? "", "^\\d{6,16}$") || !Regex.IsMatch(secret ?? "", "^S[A-Za-z0-9_-]{43}$")) throw new QueueError(400, "고객 연결 정보가 올바르지 않습니다.");
                    if (t.state == "claimed" || t.state == "ready") { t.peer = phone; t.secret = secret; t.state = "ready"; }
                }
                // A restart request is handed to the customer once.
                var view = View(t); t.restartPending = false; return view;
        }
        throw new QueueError(404, "지원하지 않는 요청입니다.");
    }
    public object Login(JsonElement b) {
        int seat = Number(b, "seat");
        if (seat < 1 || seat > 4) throw new QueueError(400, "상담원 번호를 확인해 주세요.");
        if (string.IsNullOrEmpty(agentPassword) || !Same(Text(b, "password"), agentPassword)) throw new QueueError(401, "상담원 암호가 올바르지 않습니다.");
        string token = Token(); long expires = Now + 12L * 60 * 60 * 1000;
        agents[token] = (seat, expires);
        return new { token, name = "상담원 " + seat, seat, expires };
    }
    int Agent(string token) {
        if (token == null || !agents.TryGetValue(token, out var a) || a.expires <= Now) throw new QueueError(401, "상담원 로그인이 필요합니다.");
        return a.seat;
    }
    public object Logout(string token) { Agent(token); agents.Remove(token); return new { ok = true }; }
    public object List(string token) {
        int seat = Agent(token); Expire();
        return new { requests = tickets.Values.Where(t => t.seat == seat && !t.Ended).OrderBy(t => t.created).Select(t => View(t)).ToArray() };
    }
    public object Agent(string id, string action, string token, string claim) {
        int seat = Agent(token); var t = Find(id);
        if (t.seat != seat) throw new QueueError(403, "다른 상담원의 접수입니다.");
        if (action == "claim") {
            if (t.state != "waiting") throw new QueueError(409, "이미 처리된 접수입니다.");
            t.state = "claimed"; t.claimToken = Token(); t.agentToken = token;
            return View(t, claimToken: true);
        }
        if (!Same(token, t.agentToken) || !Same(claim, t.claimToken)) throw new QueueError(403, "수락한 상담원만 처리할 수 있습니다.");
        switch (action) {
            case "heartbeat": return View(t, connection: t.state == "ready");
            case "end": if (!t.Ended) t.state = "ended"; return View(t);
            case "restart":
                if (t.state != "ready" || !t.reboot) throw new QueueError(409, "재부팅 대기로 접수된 상담이 아닙니다.");
                t.restartPending = true; return View(t);
        }
        throw new QueueError(404, "지원하지 않는 요청입니다.");
    }
}
