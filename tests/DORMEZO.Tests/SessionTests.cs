/*
 * Tests of the customer-side profile swap and its config. QueueEngine and ProfileTransaction move
 * the user's RustDesk profile aside, put a session profile in its place, and bring the original
 * back on Dispose or Recover. QueueConfig must write only secrets of the expected form, and
 * DesktopBackground keeps a single wallpaper record until it is restored. Everything runs inside
 * Sandbox's scratch folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using DormeZo;
using Xunit;

public class SessionTests {
    /// <summary>
    /// Init runs first so ApplicationData resolves inside the scratch home that Sandbox sets up.
    /// </summary>
    static string Roaming { get { Sandbox.Init(); return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
    /// <summary>
    /// Reads LocalApplicationData without calling Init, so each test that uses AppRoot calls Init
    /// first, directly or through Roaming.
    /// </summary>
    static string AppRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORMEZO"); } }

    [Fact]
    public void CustomerEngineRunsOnAFreshProfileAndDisposeGivesTheOriginalBack() {
        string profile = Path.Combine(Roaming, "RustDesk");
        // A marker file in the user's own profile shows whether that profile was moved aside and
        // later returned.
        Directory.CreateDirectory(profile); File.WriteAllText(Path.Combine(profile, "original.txt"), "mine");
        var engine = new QueueEngine();
        engine.Start(true, null, QueueApi.Secret());
        try {
            Assert.True(engine.Running);
            Assert.Matches("^\\d{6,16}$", engine.GetId());
            // While the engine runs, the original is out of the way, and the session profile
            // carries its marker and config. A transaction record and exactly one session folder
            // exist under AppRoot.
            Assert.False(File.Exists(Path.Combine(profile, "original.txt")));
            Assert.True(File.Exists(Path.Combine(profile, ".DORMEZO-session")));
            Assert.True(File.Exists(Path.Combine(profile, "config", "RustDesk.toml")));
            Assert.True(File.Exists(Path.Combine(AppRoot, "profile-transaction.json")));
            Assert.Single(Directory.GetDirectories(Path.Combine(AppRoot, "Sessions")));
        } finally { engine.Dispose(); }
        // After Dispose the engine has stopped, the original file is back, and both the record and
        // the session folder are gone.
        Assert.False(engine.Running);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(profile, "original.txt")));
        Assert.False(File.Exists(Path.Combine(AppRoot, "profile-transaction.json")));
        Assert.Empty(Directory.GetDirectories(Path.Combine(AppRoot, "Sessions")));
        Directory.Delete(profile, true);
    }

    [Fact]
    public void BeginAndRecoverWithAnOriginalProfile() {
        string roaming = Sandbox.Scratch(), root = Sandbox.Scratch(), run = Guid.NewGuid().ToString("N");
        string profile = Path.Combine(roaming, "RustDesk");
        Directory.CreateDirectory(profile); File.WriteAllText(Path.Combine(profile, "original.txt"), "mine");
        // With an original present, Begin moves it to RustDesk.DORMEZO-backup; with both flags
        // true the session config enables the keyboard.
        new ProfileTransaction(roaming, root).Begin(run, true, true);
        Assert.True(Directory.Exists(Path.Combine(roaming, "RustDesk.DORMEZO-backup")));
        Assert.Contains("enable-keyboard = 'Y'", File.ReadAllText(Path.Combine(profile, "config", "RustDesk2.toml")));
        // ValidateProfile accepts only the run id that began the transaction and throws
        // IOException for any other.
        ConsultationRecovery.ValidateProfile(roaming, root, run);
        Assert.Throws<IOException>(() => ConsultationRecovery.ValidateProfile(roaming, root, Guid.NewGuid().ToString("N")));
        // A second Begin is refused while the first is not recovered.
        Assert.Throws<IOException>(() => new ProfileTransaction(roaming, root).Begin(run, true, true));
        // A run that died leaves the record; a new transaction recovers from it.
        new ProfileTransaction(roaming, root).Recover();
        Assert.Equal("mine", File.ReadAllText(Path.Combine(profile, "original.txt")));
        Assert.False(Directory.Exists(Path.Combine(roaming, "RustDesk.DORMEZO-backup")));
        ConsultationRecovery.ValidateProfile(roaming, root, run);
    }

    [Fact]
    public void BeginAndRecoverWithoutAnOriginalProfile() {
        string roaming = Sandbox.Scratch(), root = Sandbox.Scratch(), run = Guid.NewGuid().ToString("N");
        var tx = new ProfileTransaction(roaming, root);
        // Recover with no record on disk does nothing and does not throw.
        tx.Recover();
        tx.Begin(run, false, false);
        Assert.False(Directory.Exists(Path.Combine(roaming, "RustDesk.DORMEZO-backup")));
        // With both flags false, the session config turns file transfer off.
        Assert.Contains("enable-file-transfer = 'N'", File.ReadAllText(Path.Combine(roaming, "RustDesk", "config", "RustDesk2.toml")));
        ConsultationRecovery.ValidateProfile(roaming, root, run);
        tx.Recover();
        // With no original to restore, recovery deletes the session profile and the record.
        Assert.False(Directory.Exists(Path.Combine(roaming, "RustDesk")));
        Assert.False(File.Exists(Path.Combine(root, "profile-transaction.json")));
    }

    [Fact]
    public void RecoverLeavesAnOriginalThatWasNeverMoved() {
        string roaming = Sandbox.Scratch(), root = Sandbox.Scratch(), profile = Path.Combine(roaming, "RustDesk");
        Directory.CreateDirectory(profile); File.WriteAllText(Path.Combine(profile, "original.txt"), "mine");
        // The run died after writing its record and before moving the profile.
        File.WriteAllText(Path.Combine(root, "profile-transaction.json"), "{\"RunId\":\"" + Guid.NewGuid().ToString("N") + "\",\"OriginalPresent\":true}");
        new ProfileTransaction(roaming, root).Recover();
        Assert.Equal("mine", File.ReadAllText(Path.Combine(profile, "original.txt")));
        Assert.False(File.Exists(Path.Combine(root, "profile-transaction.json")));
    }

    [Fact]
    public void CheckIdleRefusesWhileAnEngineRuns() {
        // With no engine running, CheckIdle returns normally. A copy of /bin/sleep named rustdesk,
        // kept alive for 30 s, must make it throw IOException. This test needs a Unix-like host.
        ProfileTransaction.CheckIdle();
        string engine = Path.Combine(Sandbox.Scratch(), "rustdesk");
        File.Copy("/bin/sleep", engine);
        Process.Start("chmod", "+x " + engine).WaitForExit();
        using (var p = Process.Start(engine, "30")) {
            try { Assert.Throws<IOException>(() => ProfileTransaction.CheckIdle()); }
            finally { p.Kill(); p.WaitForExit(); }
        }
    }

    [Fact]
    public void WriteKeepsTheSecretPatternAndSetsTheTicketModes() {
        string profile = Sandbox.Scratch(), secret = QueueApi.Secret();
        // A secret containing a quote and a line break is refused with InvalidDataException before
        // anything is written, so no config folder exists afterwards.
        Assert.Throws<InvalidDataException>(() => QueueConfig.Write(profile, "S'\npassword = 'x", false, false));
        Assert.False(Directory.Exists(Path.Combine(profile, "config")));
        QueueConfig.Write(profile, secret, true, false);
        string config = File.ReadAllText(Path.Combine(profile, "config", "RustDesk2.toml"));
        // Each expected setting must appear as a whole line. With the third argument true and the
        // fourth false, privacy mode is on and remote restart is off.
        foreach (var line in new[] { "approve-mode = 'password'", "verification-method = 'use-permanent-password'", "allow-only-conn-window-open = 'N'",
                                     "enable-privacy-mode = 'Y'", "enable-remote-restart = 'N'", "api-server = 'https://127.0.0.1:9'", "allow-remove-wallpaper = 'N'" })
            Assert.Contains(line + "\n", config);
        // RustDesk.toml must begin with the password line that holds the secret.
        Assert.StartsWith("password = '" + secret + "'\n", File.ReadAllText(Path.Combine(profile, "config", "RustDesk.toml")));
    }

    [Fact]
    public void DesktopBackgroundRestoresOnlyWhatItRemembered() {
        Sandbox.Init();
        string record = Path.Combine(AppRoot, "wallpaper.json");
        // With no record on disk, Restore has nothing to do and returns true.
        Assert.True(DesktopBackground.Restore());
        DesktopBackground.Remember("a", QueueApi.Now + 60000);
        string first = File.ReadAllText(record);
        // An unrestored record from an earlier session holds the original and is kept.
        DesktopBackground.Remember("b", QueueApi.Now + 60000);
        Assert.Equal(first, File.ReadAllText(record));
        // Restore returns true and deletes the record, so the next session starts with none.
        Assert.True(DesktopBackground.Restore());
        Assert.False(File.Exists(record));
    }
}
