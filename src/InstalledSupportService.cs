/*
 * Runs as a Windows service under LocalSystem that serves one named-pipe client at a time. It only
 * accepts callers from an interactive session. For each caller it validates the request against
 * the caller's SID and either answers PING itself or hands the request to a child worker process,
 * passing a JSON job file in and reading a JSON result file back. The loop thread, StopBroker and
 * RunWorker share the worker process under the gate lock and the stop flag. On a service stop, but
 * not on system shutdown, StopBroker also repairs consultation state and deletes the installed
 * data tree.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace DormeZo
{
    public sealed class InstalledSupportService : ServiceBase
    {
        /// <summary>
        /// stop is set by StopBroker and polled by the loop thread and by RunWorker. shutdown tells
        /// a system shutdown apart from a service stop. worker is only replaced or killed while
        /// gate is held.
        /// </summary>
        volatile bool stop, shutdown; Thread thread; Process worker; readonly object gate = new object();
        public InstalledSupportService() { ServiceName = "DORMEZO_Installed"; CanStop = true; CanShutdown = true; AutoLog = false; }
        protected override void OnStart(string[] args)
        {
            // Throwing here fails the service start unless the process is LocalSystem and runs
            // from the expected installed image path, compared case-insensitively.
            if (!WindowsIdentity.GetCurrent().IsSystem || !string.Equals(Application.ExecutablePath, InstalledSupport.Executable, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid installed service image");
            InstalledSupport.NoLinks(InstalledSupport.Root); Data.PrivateDirectory(InstalledSupport.Root);
            Data.PrivateDirectory(Path.Combine(InstalledSupport.Root, "Jobs"));
            // Background thread, so it cannot keep the process alive after the service ends.
            thread = new Thread(Loop) { IsBackground=true }; thread.Start();
        }
        protected override void OnShutdown() { shutdown = true; StopBroker(); }
        protected override void OnStop() { StopBroker(); }
        void StopBroker()
        {
            // Killing the worker under gate makes RunWorker's WaitForExit return. RunWorker tests
            // stop under the same lock before starting a process, so no new worker starts after
            // this.
            stop = true; lock (gate) { if (worker != null) { try { if (!worker.HasExited) { worker.Kill(); worker.WaitForExit(5000); } } catch { } } }
            // The join is skipped when StopBroker runs on the loop thread itself, since a thread
            // cannot join itself. It is bounded at 7000 ms.
            if (thread != null && thread != Thread.CurrentThread) thread.Join(7000);
            // Consultation repair and data deletion are skipped on system shutdown. Their failures
            // are swallowed so the stop still completes.
            if (!shutdown)
            {
                try { if (ConsultationRecovery.KnownCoordinator() || File.Exists(Path.Combine(ConsultationInstall.Root, ".owner"))) ConsultationRecovery.Repair(); } catch { }
                try { Data.DeleteOwnedTree(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), InstalledSupport.Root); } catch { }
            }
        }
        void Loop()
        {
            while (!stop)
            {
                try
                {
                    // At most one pipe instance exists. A fresh instance is created for each
                    // client, with the access rules from InteractivePipe. Asynchronous mode lets
                    // the connection wait be polled.
                    using (var pipe = new NamedPipeServerStream("DORMEZO_Installed_v1", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, InstalledSupport.InteractivePipe()))
                    {
                        var wait = pipe.BeginWaitForConnection(null, null);
                        // Polls every 250 ms so a stop is seen without a client connecting.
                        // Returning disposes the pipe.
                        while (!wait.AsyncWaitHandle.WaitOne(250)) { if (stop) return; }
                        pipe.EndWaitForConnection(wait);
                        InstalledReply reply;
                        try
                        {
                            // Clients whose process is in session 0 are rejected, so only
                            // processes in an interactive session are served.
                            uint pid; if (!InstalledSupport.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out pid) || Process.GetProcessById((int)pid).SessionId == 0) throw new IOException("Interactive caller required");
                            InstalledRequest request = Data.Json.Deserialize<InstalledRequest>(InstalledSupport.ReadFrame(pipe, 5000));
                            string sid = InstalledSupport.ClientSid(pipe);
                            // After validation OwnerSid is replaced by the SID read from the pipe,
                            // so any value the client sent is never passed on.
                            InstalledSupport.Validate(request, sid); request.OwnerSid = sid;
                            reply = request.Action == "PING" ? new InstalledReply { Ok = true } : RunWorker(request);
                        }
                        catch (Exception error) { reply = new InstalledReply { Error = "지원 요청을 처리하지 못했습니다. (DBR-I-" + error.GetType().Name + ")" }; }
                        // Write failures reach the outer catch, which waits 200 ms and then builds
                        // a new pipe.
                        if (!stop) InstalledSupport.WriteFrame(pipe, Data.Json.Serialize(reply));
                    }
                }
                catch { if (!stop) Thread.Sleep(200); }
            }
        }
        /// <summary>
        /// Chooses a worker image, writes the request to a job file named by a fresh id, and runs
        /// the image with that id. It then reads the result file the worker leaves behind.
        /// </summary>
        InstalledReply RunWorker(InstalledRequest request)
        {
            InstalledSupport.RequireOwner(request.OwnerSid);
            UpdateResult approved = ClientUpdates.Check(delegate{});
            // The image is the approved update path when the update check gives one, otherwise the
            // installed executable. Only that executable or a file under Cache passes. The added
            // separator means a Cache of C:\X\cache accepts C:\X\cache\a.exe but rejects
            // C:\X\cache2\a.exe.
            string worker = approved.Path ?? InstalledSupport.Executable;
            InstalledSupport.NoLinks(worker);
            if (!string.Equals(worker, InstalledSupport.Executable, StringComparison.OrdinalIgnoreCase) &&
                !Path.GetFullPath(worker).StartsWith(InstalledSupport.Cache + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unexpected worker image");
            string id = Guid.NewGuid().ToString("N");
            string job = InstalledSupport.JobPath(id, ".json"), result = InstalledSupport.JobPath(id, ".result.json");
            try
            {
                // UTF-8 without a byte-order mark.
                File.WriteAllText(job, Data.Json.Serialize(request), new UTF8Encoding(false));
                lock (gate)
                {
                    // Checked under gate, matching StopBroker's kill, so a stop cannot slip in
                    // between this check and Process.Start.
                    if (stop) throw new IOException("Support service stopping");
                    this.worker = Process.Start(new ProcessStartInfo(worker, "--installed-worker " + id) { UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=Path.GetDirectoryName(worker) });
                }
                // Waits 180000 ms (three minutes). On timeout the worker is killed if still
                // running and the call fails.
                if (!this.worker.WaitForExit(180000)) { lock (gate) { if (!this.worker.HasExited) this.worker.Kill(); } throw new IOException("Support worker timeout"); }
                // A missing result file, or one larger than 32768 bytes, counts as failure.
                if (!File.Exists(result) || new FileInfo(result).Length > 32768) throw new IOException("Missing worker result");
                return Data.Json.Deserialize<InstalledReply>(File.ReadAllText(result));
            }
            finally { lock (gate) { if (this.worker != null) { this.worker.Dispose(); this.worker=null; } } foreach (string path in new[] { job, result, InstalledSupport.JobPath(id, ".state.json") }) if (File.Exists(path)) File.Delete(path); }
        }
    }
}
