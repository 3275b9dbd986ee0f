/*
 * Tests of the machine-wide consultation install and of ConsultationRecovery.Decide. One test lays
 * out a session from a claimed ticket, checks every file it leaves, and then checks what Cleanup
 * removes and keeps. The other walks Decide through its outcomes.
 */
using System;
using System.IO;
using DormeZo;
using Xunit;

public class ServiceTests {
    /// <summary>
    /// A claimed, privacy-mode ticket expiring an hour from now, with a generated secret and a
    /// fresh RunId: the state Lay needs.
    /// </summary>
    static ServiceState State() {
        return new ServiceState {
            Ticket = new Ticket { id = Guid.NewGuid().ToString("N"), seat = 2, name = "홍길동", state = "claimed", privacy = true, expires = QueueApi.Now + 3600000 },
            Token = "token", Secret = QueueApi.Secret(), OwnerSid = "customer", RunId = Guid.NewGuid().ToString("N") };
    }

    [Fact]
    public void InstallLaysOutTheConsultationAndCleanupEndsIt() {
        Sandbox.ClearMachine();
        string roaming = ConsultationInstall.SystemRoaming;
        // Removes any profile left in the system roaming folder by earlier runs, so the checks
        // below see only this test's output.
        if (Directory.Exists(roaming)) Directory.Delete(roaming, true);
        var state = State();
        try {
            ConsultationInstall.Lay(state);
            string root = ConsultationInstall.Root;
            // The .owner file holds the RunId, which ValidateProfile later checks the profile
            // against.
            Assert.Equal(state.RunId, File.ReadAllText(Path.Combine(root, ".owner")));
            Assert.True(File.Exists(Path.Combine(root, "DORMEZO_Support.exe")));
            Assert.Equal(Data.Resource("rustdesk.exe"), File.ReadAllBytes(ConsultationInstall.Engine));
            var loaded = ConsultationInstall.Load();
            Assert.Equal(state.RunId, loaded.RunId);
            Assert.Equal(state.Ticket.id, loaded.Ticket.id);
            Assert.Equal(state.Secret, loaded.Secret);
            ConsultationRecovery.ValidateProfile(roaming, root, state.RunId);
            // The ticket's privacy flag reaches the written config as enable-privacy-mode 'Y'.
            Assert.Contains("enable-privacy-mode = 'Y'", File.ReadAllText(Path.Combine(roaming, "RustDesk", "config", "RustDesk2.toml")));
            Assert.True(ConsultationRecovery.NeedsPreparation());
            // Cleanup turns NeedsPreparation false, removes the saved state and the RustDesk
            // profile, and leaves the completion marker that RecoveryTests treats as a finished
            // cleanup.
            ConsultationInstall.Cleanup();
            Assert.False(ConsultationRecovery.NeedsPreparation());
            Assert.Null(ConsultationInstall.Load());
            Assert.False(Directory.Exists(Path.Combine(roaming, "RustDesk")));
            Assert.True(File.Exists(Path.Combine(root, "종료완료.txt")));
        } finally { Sandbox.ClearMachine(); }
    }

    [Fact]
    public void DecideLetsAnEndedTicketWinThenWaitsForTheServer() {
        long now = QueueApi.Now;
        // Builds a saved session whose ticket expires 60 s after now, with the given state and
        // reboot flag.
        Func<bool, string, ServiceState> session = (reboot, state) => new ServiceState { Ticket = new Ticket { state = state, reboot = reboot, expires = now + 60000 } };
        var live = new Ticket { state = "ready" };
        // Traced cases: no saved session, an ended ticket, a saved ticket at its expiry, or a
        // server-expired ticket all give Ready. No server ticket with the third argument false
        // gives Waiting. A live ticket gives Resume when reboot is set or the third argument is
        // true, and Ready otherwise.
        Assert.Equal(ConsultationRecovery.Ready, ConsultationRecovery.Decide(null, null, true, now));
        Assert.Equal(ConsultationRecovery.Ready, ConsultationRecovery.Decide(session(true, "ended"), null, true, now));
        Assert.Equal(ConsultationRecovery.Ready, ConsultationRecovery.Decide(session(true, "ready"), null, true, now + 60000));
        Assert.Equal(ConsultationRecovery.Ready, ConsultationRecovery.Decide(session(true, "ready"), new Ticket { state = "expired" }, true, now));
        Assert.Equal(ConsultationRecovery.Waiting, ConsultationRecovery.Decide(session(true, "ready"), null, false, now));
        Assert.Equal(ConsultationRecovery.Ready, ConsultationRecovery.Decide(session(false, "ready"), live, false, now));
        Assert.Equal(ConsultationRecovery.Resume, ConsultationRecovery.Decide(session(true, "ready"), live, false, now));
        Assert.Equal(ConsultationRecovery.Resume, ConsultationRecovery.Decide(session(false, "ready"), live, true, now));
    }
}
