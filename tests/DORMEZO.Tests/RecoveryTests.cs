/*
 * Tests of recovery and the installed helper. The built exe is run in prepare mode against cleared
 * machine folders, and EndProgress is checked for when it demands a repair. Other tests cover the
 * length-framed messages, the refusal of malformed helper requests, and one worker job driven
 * through request and result files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DormeZo;
using Xunit;

public class RecoveryTests {
    [Fact]
    public void PrepareSessionWithNothingInstalledExitsReady() {
        Sandbox.ClearMachine();
        // Runs the real exe as a child process, so the exit code checked is the one Program.Main
        // returns from ConsultationRecovery.Prepare.
        using (var p = Process.Start(new ProcessStartInfo(Sandbox.Exe, "--prepare-session") { UseShellExecute = false })) {
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(ConsultationRecovery.Ready, p.ExitCode);
        }
    }

    [Fact]
    public void RepairIsRequiredOnACleanupErrorOrAnEndingThatDoesNotFinish() {
        Sandbox.ClearMachine();
        // Root must exist so the completion marker can be written later in this test.
        Directory.CreateDirectory(ConsultationInstall.Root);
        try {
            var progress = new EndProgress();
            Assert.False(progress.RequiredAt(0));
            // Worked example: the ending is first seen at 1000 ms. At 60000 ms (59 s later) no
            // repair is needed yet, but at 100000 ms (99 s later) one is required.
            progress.Observe(true, false, 1000);
            Assert.False(progress.RequiredAt(60000));
            Assert.True(progress.RequiredAt(100000));
            // An ending that is no longer seen starts the bound again.
            progress.Observe(false, false, 100000);
            progress.Observe(true, false, 100000);
            Assert.False(progress.RequiredAt(150000));
            // A true second argument, the cleanup error of the test name, makes a repair required
            // at once, with no time elapsed.
            progress.Observe(true, true, 150000);
            Assert.True(progress.RequiredAt(150000));
            progress.Reset();
            Assert.False(progress.RequiredAt(150000));
            // Once the cleanup has finished no repair is asked for.
            File.WriteAllText(Path.Combine(ConsultationInstall.Root, "종료완료.txt"), "");
            progress.Observe(true, false, 0);
            Assert.False(progress.RequiredAt(1000000));
        } finally { Sandbox.ClearMachine(); }
    }

    /// <summary>
    /// A stream whose ReadAsync never completes, so ReadFrame can only end by its own timeout.
    /// </summary>
    sealed class Silent : MemoryStream {
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) { return new TaskCompletionSource<int>().Task; }
    }
    [Fact]
    public void FramesRoundTripAndRefuseOversizedOrLateOnes() {
        var stream = new MemoryStream();
        InstalledSupport.WriteFrame(stream, "{\"Action\":\"PREPARE\",\"메모\":\"한글\"}");
        stream.Position = 0;
        Assert.Equal("{\"Action\":\"PREPARE\",\"메모\":\"한글\"}", InstalledSupport.ReadFrame(stream, 1000));
        // Four bytes that read as int.MaxValue; ReadFrame must refuse this size with
        // InvalidDataException instead of waiting for a body.
        var huge = new MemoryStream(BitConverter.GetBytes(int.MaxValue));
        Assert.Throws<InvalidDataException>(() => InstalledSupport.ReadFrame(huge, 1000));
        var watch = Stopwatch.StartNew();
        Assert.Throws<TimeoutException>(() => InstalledSupport.ReadFrame(new Silent(), 300));
        // With a 300 ms timeout, the elapsed time must be at least 250 ms and well under 5 s. This
        // shows ReadFrame waits about its timeout and then gives up.
        Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);
    }

    /// <summary>
    /// Each case must be refused with IOException: an unknown action, an empty owner sid, PREPARE
    /// carrying State, START without State, a ticket id with path characters, and a secret of the
    /// wrong form.
    /// </summary>
    [Theory]
    [InlineData("{\"Action\":\"FORMAT\"}", "user")]
    [InlineData("{\"Action\":\"PREPARE\"}", "")]
    [InlineData("{\"Action\":\"PREPARE\",\"State\":{\"Token\":\"t\"}}", "user")]
    [InlineData("{\"Action\":\"START\"}", "user")]
    [InlineData("{\"Action\":\"START\",\"State\":{\"Ticket\":{\"id\":\"../x\"},\"Token\":\"t\",\"Secret\":\"SAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\",\"RunId\":\"0123456789abcdef0123456789abcdef\"}}", "user")]
    [InlineData("{\"Action\":\"START\",\"State\":{\"Ticket\":{\"id\":\"0123456789abcdef0123456789abcdef\"},\"Token\":\"t\",\"Secret\":\"S'\",\"RunId\":\"0123456789abcdef0123456789abcdef\"}}", "user")]
    public void ValidateRefusesUnknownOrMalformedRequests(string json, string sid) {
        Assert.Throws<IOException>(() => InstalledSupport.Validate(Data.Json.Deserialize<InstalledRequest>(json), sid));
    }

    [Fact]
    public void WorkerWritesItsReplyForPrepare() {
        Sandbox.ClearMachine();
        try {
            string id = Guid.NewGuid().ToString("N");
            // The job is handed over as a file: RunJob(id) reads the ".json" request under
            // JobPath. It writes its reply beside it as ".result.json", and returns 0.
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledSupport.JobPath(id, ".json")));
            File.WriteAllText(InstalledSupport.JobPath(id, ".json"), Data.Json.Serialize(new InstalledRequest { Action = "PREPARE", OwnerSid = "user" }), new UTF8Encoding(false));
            Assert.Equal(0, InstalledSupport.RunJob(id));
            var reply = Data.Json.Deserialize<InstalledReply>(File.ReadAllText(InstalledSupport.JobPath(id, ".result.json")));
            Assert.True(reply.Ok);
            // With machine folders cleared there is nothing to recover, so PREPARE replies Ready.
            Assert.Equal(ConsultationRecovery.Ready, reply.Code);
        } finally { Sandbox.ClearMachine(); }
    }
}
