using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DormeZo;
using Xunit;

[Collection("server")]
public class QueueTests {
    static object Request(int seat) { return new { name = "홍길동", seat, capabilities = "screen-control-files-v1", privacyMode = false, restartMode = false }; }

    [Fact]
    public void RequestIsListedForItsSeatCancelledAndEndedForBothSides() {
        var api = new QueueApi();
        var ticket = api.Call<Ticket>("/v1/customer/requests", null, Request(2));
        Assert.Equal("waiting", ticket.state);
        var seat2 = api.Call<Login>("/v1/agent/login", null, new { seat = 2, password = ServerFixture.Password });
        var seat1 = api.Call<Login>("/v1/agent/login", null, new { seat = 1, password = ServerFixture.Password });
        // A ticket is listed only to agents logged in on the seat it was filed for, so seat 1 must
        // not see a seat 2 ticket.
        Assert.Contains(api.Call<QueueList>("/v1/agent/queue", seat2.token).requests, t => t.id == ticket.id && t.state == "waiting");
        Assert.DoesNotContain(api.Call<QueueList>("/v1/agent/queue", seat1.token).requests, t => t.id == ticket.id);
        // The customer cancels.
        Assert.True(api.Call<Ticket>("/v1/customer/requests/" + ticket.id + "/end", ticket.customerToken, new { }).Ended);
        Assert.Equal("ended", api.Call<Ticket>("/v1/customer/requests/" + ticket.id + "/status", ticket.customerToken, new QueueFields()).state);
        Assert.DoesNotContain(api.Call<QueueList>("/v1/agent/queue", seat2.token).requests, t => t.id == ticket.id);
        // The agent ends a claimed one; the customer's heartbeat then sees it ended.
        var second = api.Call<Ticket>("/v1/customer/requests", null, Request(2));
        var claimed = api.Call<Ticket>("/v1/agent/requests/" + second.id + "/claim", seat2.token, new { });
        // After a claim, a customer heartbeat that sends neither phone id nor secret leaves the
        // ticket claimed; it only turns ready once both are sent.
        Assert.Equal("claimed", api.Call<Ticket>("/v1/customer/requests/" + second.id + "/heartbeat", second.customerToken, new { }).state);
        api.Call<Ticket>("/v1/agent/requests/" + second.id + "/end", seat2.token, new { }, claimed.claimToken);
        Assert.True(api.Call<Ticket>("/v1/customer/requests/" + second.id + "/heartbeat", second.customerToken, new { }).Ended);
    }

    [Fact]
    public void ServerErrorMessageBecomesTheIOExceptionText() {
        var api = new QueueApi();
        var ticket = api.Call<Ticket>("/v1/customer/requests", null, Request(1));
        var e = Assert.Throws<IOException>(() => api.Call<Ticket>("/v1/customer/requests/" + ticket.id + "/status", "wrong", new { }));
        Assert.Equal("접수 확인 정보가 올바르지 않습니다.", e.Message);
        var agent = api.Call<Login>("/v1/agent/login", null, new { seat = 1, password = ServerFixture.Password });
        api.Call<Ticket>("/v1/agent/requests/" + ticket.id + "/claim", agent.token, new { });
        // Without the claim token the agent may not act on the ticket.
        e = Assert.Throws<IOException>(() => api.Call<Ticket>("/v1/agent/requests/" + ticket.id + "/heartbeat", agent.token, new { }));
        Assert.Equal("수락한 상담원만 처리할 수 있습니다.", e.Message);
    }

    [Fact]
    public void CertificateProblemChecksThePinAndTheDates() {
        string pem = File.ReadAllText(Path.Combine(Sandbox.Repo, "stubs", "queue-server", "test-cert.pem"));
        // Drops the PEM header and footer lines and all line whitespace, leaving the base64 DER
        // body to load.
        string body = string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----")).Select(l => l.Trim()));
        var cert = new X509Certificate2(Convert.FromBase64String(body));
        string pin = Data.Json.Deserialize<QueuePublic>(Encoding.UTF8.GetString(Data.Resource("queue-public.json"))).CertificateSha256;
        // One day after NotBefore lies inside the validity window, so only the pin argument
        // decides the result in the next checks.
        DateTime within = cert.NotBefore.ToUniversalTime().AddDays(1);
        Assert.Equal("DBR-CERT-MISSING", QueueApi.CertificateProblem(null, pin, within));
        // The pin is accepted in upper case, so the comparison must not depend on hex letter case.
        Assert.Null(QueueApi.CertificateProblem(cert, pin.ToUpperInvariant(), within));
        Assert.Equal("DBR-CERT-PIN", QueueApi.CertificateProblem(cert, new string('0', 64), within));
        // Times one minute before NotBefore and one minute after NotAfter must both be reported as
        // a date problem, not a pin problem.
        Assert.Equal("DBR-CERT-DATE", QueueApi.CertificateProblem(cert, pin, cert.NotBefore.ToUniversalTime().AddMinutes(-1)));
        Assert.Equal("DBR-CERT-DATE", QueueApi.CertificateProblem(cert, pin, cert.NotAfter.ToUniversalTime().AddMinutes(1)));
    }

    [Theory]
    [InlineData(WebExceptionStatus.NameResolutionFailure, null, "[DBR-DNS]")]
    [InlineData(WebExceptionStatus.ConnectFailure, null, "[DBR-CONNECT]")]
    [InlineData(WebExceptionStatus.Timeout, null, "[DBR-TIMEOUT]")]
    [InlineData(WebExceptionStatus.TrustFailure, null, "[DBR-TLS]")]
    [InlineData(WebExceptionStatus.UnknownError, null, "[DBR-NETWORK]")]
    [InlineData(WebExceptionStatus.TrustFailure, "DBR-CERT-PIN", "[DBR-CERT-PIN]")]
    [InlineData(WebExceptionStatus.TrustFailure, "DBR-CERT-DATE", "[DBR-CERT-DATE]")]
    public void ConnectionMessageNamesTheCause(WebExceptionStatus status, string certificate, string code) {
        // The message must start with the bracketed cause code. A certificate code, when given,
        // replaces the generic TLS code of TrustFailure. For the date case, the passed time must
        // appear to the minute in the text.
        var message = QueueApi.ConnectionMessage(status, certificate, new DateTime(2026, 3, 4, 5, 6, 0));
        Assert.StartsWith(code, message);
        if (certificate == "DBR-CERT-DATE") Assert.Contains("2026-03-04 05:06", message);
    }
}
