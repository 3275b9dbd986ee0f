using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the per-user folders (Mono reads XDG_*) at a scratch folder so that tests never touch
/// the real profile, and finds the repository.
/// </summary>
static class Sandbox {
    static string home;
    public static void Init() {
        // Init runs once per test process; later calls return at once, so all tests share one
        // scratch home.
        if (home != null) return;
        home = Path.Combine(Path.GetTempPath(), "dormezo-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Directory.CreateDirectory(Path.Combine(home, "config")); Directory.CreateDirectory(Path.Combine(home, "data"));
    }
    public static string Repo {
        get {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
    public static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DORMEZO_Customer.exe"); } }
    /// <summary>
    /// Each call returns a new, empty folder under the shared home, calling Init first so the home
    /// exists.
    /// </summary>
    public static string Scratch() { Init(); var d = Path.Combine(home, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Removes what the program leaves under the machine-wide folders between tests.
    /// </summary>
    public static void ClearMachine() {
        // Both folders under CommonApplicationData are deleted recursively when present; a missing
        // one is simply skipped.
        foreach (var name in new[] { "DORMEZO_Consultation", "DORMEZO_Installed" }) {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), name);
            if (Directory.Exists(d)) Directory.Delete(d, true);
        }
    }
}

/// <summary>
/// The queue stand-in on the port that queue-public.json names, serving the running build as the
/// update release.
/// </summary>
public sealed class ServerFixture : IDisposable {
    public const string Password = "test-agent-password";
    readonly Process server;
    public ServerFixture() {
        Sandbox.Init();
        // A successful connect means something already listens on the port, so the fixture throws.
        // A refused connect raises SocketException, which is the expected path and is swallowed.
        try { using (new TcpClient("127.0.0.1", 47443)) throw new InvalidOperationException("port 47443 is taken: stop the queue stand-in that runs there"); } catch (SocketException) { }
        string dll = Path.Combine(Sandbox.Repo, "stubs", "queue-server", "bin", "Debug", "net10.0", "QueueServer.dll");
        server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --Port 47443 --AgentPassword " + Password + " --Release \"" + Sandbox.Exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        server.OutputDataReceived += delegate { }; server.BeginOutputReadLine();
        // Polls up to 200 times at 100 ms intervals, about 20 seconds, until the port accepts a
        // connection.
        for (int i = 0; i < 200; i++) {
            try { using (var c = new TcpClient("127.0.0.1", 47443)) return; } catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("queue stand-in did not start");
    }
    /// <summary>
    /// Kill throws InvalidOperationException when the process has already exited; that case is
    /// ignored.
    /// </summary>
    public void Dispose() { try { server.Kill(); server.WaitForExit(5000); } catch (InvalidOperationException) { } }
}
[CollectionDefinition("server")] public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
