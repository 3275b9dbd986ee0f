/*
 * Decides whether an earlier consultation install can resume, or removes it, while holding a
 * machine-wide lock. Prepare and Repair both require administrator rights and take the Maintenance
 * mutex. They then check that the install root lies under common application data and contains no
 * reparse points, and that the owner ID from .owner agrees with the registered service commands
 * and the profile transaction. Prepare reads the session and the server status, and Decide maps
 * them to Ready, Resume or Waiting; Ready runs the cleanup at once. That cleanup stops services
 * and owned processes, ends the ticket, removes the services and deletes the root.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DormeZo {
  public static class ConsultationRecovery {
    /// <summary>
    /// Return codes of Prepare. Ready means nothing is left to resume and cleanup has run. Resume
    /// means the coordinator service is running or was resumed. Waiting means a session remains but
    /// cannot go on now.
    /// </summary>
    public const int Ready = 0, Resume = 20, Waiting = 21;

    /// <summary>
    /// A service counts as registered when its key exists under Services, whatever its command path
    /// is.
    /// </summary>
    public static bool HasRegisteredService() {
      return Command("RustDesk") != null || Command("DORMEZO_Consultation") != null;
    }

    /// <summary>
    /// Preparation is needed when either service is registered. It is also needed when the root
    /// exists and either lacks the completion file or still holds a session or transaction record.
    /// </summary>
    public static bool NeedsPreparation() {
      return HasRegisteredService() || (Directory.Exists(ConsultationInstall.Root) &&
        (!File.Exists(Path.Combine(ConsultationInstall.Root, "종료완료.txt")) ||
         File.Exists(Path.Combine(ConsultationInstall.Root, "session.dat")) ||
         File.Exists(Path.Combine(ConsultationInstall.Root, "profile-transaction.json"))));
    }

    /// <summary>
    /// Both ImagePath values must equal the expected commands, compared without regard to case, so
    /// a service that is not registered makes this false.
    /// </summary>
    public static bool KnownCoordinator() {
      return string.Equals(Command("DORMEZO_Consultation"), ConsultationInstall.ServiceCommand, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Command("RustDesk"), ConsultationInstall.EngineCommand, StringComparison.OrdinalIgnoreCase);
    }

    static string Command(string name) {
      using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name)) {
        return k == null ? null : Convert.ToString(k.GetValue("ImagePath"));
      }
    }

    /// <summary>
    /// The owner must parse as a 32-digit GUID in "N" format, so a missing .owner file (null)
    /// fails. A null command means the service is not registered and is accepted; any other command
    /// must match the expected one.
    /// </summary>
    internal static void ValidateIdentity(string owner, string engineCommand, string coordinatorCommand) {
      Guid parsed;
      if (!Guid.TryParseExact(owner, "N", out parsed))
        throw new IOException("DORMEZO의 이전 설치 소유 기록을 확인하지 못했습니다. 기존 서비스를 변경하지 않았습니다.");
      if (engineCommand != null && !string.Equals(engineCommand, ConsultationInstall.EngineCommand, StringComparison.OrdinalIgnoreCase))
        throw new IOException("다른 RustDesk 설치가 등록돼 있어 자동 정리를 중단했습니다. 등록 경로: " + engineCommand);
      if (coordinatorCommand != null && !string.Equals(coordinatorCommand, ConsultationInstall.ServiceCommand, StringComparison.OrdinalIgnoreCase))
        throw new IOException("다른 지원 서비스가 등록돼 있어 자동 정리를 중단했습니다. 등록 경로: " + coordinatorCommand);
    }

    /// <summary>
    /// Walks from the full path up through every ancestor to the drive root and rejects any
    /// existing entry that is a reparse point. With recursive set, it repeats the check for every
    /// child and descends only into subdirectories.
    /// </summary>
    internal static void NoLinks(string path, bool recursive) {
      string full = Path.GetFullPath(path); string cursor = full;
      while (!string.IsNullOrEmpty(cursor)) {
        if ((File.Exists(cursor) || Directory.Exists(cursor)) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
          throw new IOException("연결된 파일·폴더는 자동 정리하지 않습니다: " + cursor);
        cursor = Path.GetDirectoryName(cursor);
      }
      if (recursive && Directory.Exists(full))
        foreach (var child in Directory.GetFileSystemEntries(full)) NoLinks(child, Directory.Exists(child));
    }

    /// <summary>
    /// Cross-checks the transaction record against what is actually on disk. Without a record, a
    /// backup folder or a session marker means a move was left unfinished, so it refuses. With a
    /// record, RunId must equal the owner, an existing active folder must hold a marker containing
    /// the owner, and the presence of a backup must match OriginalPresent.
    /// </summary>
    internal static void ValidateProfile(string roaming, string root, string owner) {
      string record = Path.Combine(root, "profile-transaction.json");
      string active = Path.Combine(roaming, "RustDesk");
      string backup = Path.Combine(roaming, "RustDesk.DORMEZO-backup");
      NoLinks(record, false); NoLinks(active, true); NoLinks(backup, true);
      if (!File.Exists(record)) {
        if (Directory.Exists(backup) || File.Exists(Path.Combine(active, ".DORMEZO-session")))
          throw new IOException("이전 설정 복구 기록이 부족합니다. 설정과 백업을 보존했습니다.");
        return;
      }
      TransactionRecord t = Data.Json.Deserialize<TransactionRecord>(File.ReadAllText(record));
      if (t == null || t.RunId != owner) throw new IOException("이전 지원과 설정 복구 기록이 일치하지 않습니다. 설정을 보존했습니다.");
      string marker = Path.Combine(active, ".DORMEZO-session");
      // Do not compare transaction fields to each other; cross-check them
      // against the actual on-disk state.
      if (Directory.Exists(active)) {
        if (!File.Exists(marker) || File.ReadAllText(marker) != owner)
          throw new IOException("현재 설정의 소유권이 다릅니다. 설정과 백업을 보존했습니다.");
      }
      if (t.OriginalPresent && !Directory.Exists(backup))
        throw new IOException("기존 설정 백업을 찾을 수 없습니다. 자동 정리를 중단했습니다.");
      if (!t.OriginalPresent && Directory.Exists(backup))
        throw new IOException("예상하지 못한 설정 백업이 있어 자동 정리를 중단했습니다.");
    }

    internal static void ValidateInstall(string owner) {
      string root = Path.GetFullPath(ConsultationInstall.Root);
      // The added backslash forces a whole-directory prefix match: C:\ProgramData becomes
      // C:\ProgramData\, so a sibling such as C:\ProgramDataX does not pass.
      string parent = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)).TrimEnd('\\') + "\\";
      // The root must sit directly under ProgramData-style common data and be named
      // DORMEZO_Consultation before anything under it is touched.
      if (!root.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(root) != "DORMEZO_Consultation")
        throw new IOException("정리 대상 경로를 확인하지 못했습니다.");
      NoLinks(root, true);
      ValidateIdentity(owner, Command("RustDesk"), Command("DORMEZO_Consultation"));
      ValidateProfile(ConsultationInstall.SystemRoaming, root, owner);
    }

    /// <summary>
    /// Returns at once if the service is absent or already stopped, and sends no second stop to a
    /// service that is already stopping. WaitForStatus throws if the service has not stopped after
    /// 35 seconds.
    /// </summary>
    static void StopService(string name) {
      if (!ConsultationInstall.Exists(name)) return;
      using (var s = new ServiceController(name)) {
        if (s.Status == ServiceControllerStatus.Stopped) return;
        if (s.Status != ServiceControllerStatus.StopPending) s.Stop();
        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(35));
      }
    }

    /// <summary>
    /// For each of the three process names, kills only instances whose main module path equals one
    /// of the allowed paths, and always skips the current process.
    /// </summary>
    static void StopOwnedProcesses() {
      string[] allowed = { ConsultationInstall.Engine,
        Path.Combine(ConsultationInstall.Root, "engine", "RuntimeBroker_rustdesk.exe"),
        Path.Combine(ConsultationInstall.Root, "DORMEZO_Support.exe") };
      foreach (string name in new[] { "rustdesk", "RuntimeBroker_rustdesk", "DORMEZO_Support" }) {
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(name)) {
          using (p) {
            if (p.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;
            string path;
            // InvalidOperationException here means the process has already exited. Access denied
            // on a live process aborts the run instead of skipping an unknown process.
            try { path = p.MainModule.FileName; }
            catch (InvalidOperationException) { continue; }
            catch (System.ComponentModel.Win32Exception) {
              if (p.HasExited) continue;
              throw new IOException("실행 중인 지원 프로그램의 경로를 확인하지 못했습니다. 임의로 종료하지 않았습니다.");
            }
            // When this program is itself the support executable inside the root, other instances
            // of that same executable are also left running.
            bool currentIsSupport = string.Equals(Application.ExecutablePath,
              Path.Combine(ConsultationInstall.Root, "DORMEZO_Support.exe"), StringComparison.OrdinalIgnoreCase);
            if (currentIsSupport && string.Equals(path,
              Path.Combine(ConsultationInstall.Root, "DORMEZO_Support.exe"), StringComparison.OrdinalIgnoreCase)) continue;
            // Close only on name/path identity; a same-name process below a
            // different path is left running.
            if (Array.Exists(allowed, delegate (string a) { return string.Equals(a, path, StringComparison.OrdinalIgnoreCase); })) {
              p.Kill();
              // Waits up to five seconds for each killed process. On timeout it throws, which
              // stops RepairLocked before Cleanup runs.
              if (!p.WaitForExit(5000)) throw new IOException("이전 지원 프로그램 종료를 기다리고 있습니다. 잠시 후 다시 시도하세요.");
            }
          }
        }
      }
    }

    /// <summary>
    /// Polls up to 50 times at 100 ms intervals, roughly five seconds in all, for the service
    /// registration to disappear.
    /// </summary>
    static void WaitRemoved(string name) {
      for (int i = 0; i < 50; i++) {
        if (!ConsultationInstall.Exists(name)) return;
        Thread.Sleep(100);
      }
      throw new IOException("서비스 삭제가 아직 진행 중입니다. PC를 다시 시작한 뒤 이전 지원 정리를 다시 실행하세요.");
    }

    static void RequireAdmin() {
      if (!new System.Security.Principal.WindowsPrincipal(
        System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(
          System.Security.Principal.WindowsBuiltInRole.Administrator))
        throw new IOException("이전 상담 상태 확인에는 고객 PC의 관리자 승인이 필요합니다.");
    }

    /// <summary>
    /// Returns null when there is no session.dat. Otherwise the loaded state must carry the same
    /// RunId as the owner and a ticket whose id is exactly 32 lowercase hex characters; a null or
    /// empty id fails the match.
    /// </summary>
    static ServiceState ReadSession(string owner) {
      if (!File.Exists(Path.Combine(ConsultationInstall.Root, "session.dat"))) return null;
      ServiceState s = ConsultationInstall.Load();
      if (s == null || s.RunId != owner || s.Ticket == null || !Regex.IsMatch(s.Ticket.id ?? "", "^[a-f0-9]{32}$"))
        throw new IOException("이전 상담 기록을 확인하지 못했습니다. 자동 정리를 중단했습니다.");
      return s;
    }

    /// <summary>
    /// Checks run in this order. No session, a local ticket that is ended or expired, or a server
    /// ticket that is ended gives Ready. An unreachable server (remote null) gives Waiting. A
    /// stopped coordinator on a ticket without reboot gives Ready, and anything else gives Resume.
    /// Example: expires 1000, now 900, a live remote, not running, reboot true gives Resume.
    /// </summary>
    internal static int Decide(ServiceState session, Ticket remote, bool running, long now) {
      if (session == null || session.Ticket.Ended || session.Ticket.expires <= now ||
          remote != null && remote.Ended) return Ready;
      if (remote == null) return Waiting;
      if (!running && !session.Ticket.reboot) return Ready;
      return Resume;
    }

    public static int Prepare() {
      RequireAdmin();
      using (new Maintenance()) {
      string root = ConsultationInstall.Root;
      // With no root, any registered service is treated as someone else's install and is left
      // untouched.
      if (!Directory.Exists(root)) {
        if (HasRegisteredService()) throw new IOException("다른 원격지원 서비스가 설치되어 있어 변경하지 않았습니다.");
        return Ready;
      }
      NoLinks(root, true);
      string ownerFile = Path.Combine(root, ".owner");
      string owner = File.Exists(ownerFile) ? File.ReadAllText(ownerFile) : null;
      ValidateInstall(owner);
      ServiceState s = ReadSession(owner);
      Ticket remote = null;
      bool running = false;
      // Any status other than Stopped, including pending states, counts as running.
      if (ConsultationInstall.Exists("DORMEZO_Consultation")) {
        using (var coordinator = new ServiceController("DORMEZO_Consultation"))
          running = coordinator.Status != ServiceControllerStatus.Stopped;
      }
      // The server is queried only for a live local session. An IOException leaves remote null,
      // which Decide turns into Waiting. A server ticket that has not ended must match the local
      // id, expiry, reboot and privacy exactly.
      if (s != null && !s.Ticket.Ended && s.Ticket.expires > QueueApi.Now) {
        try { remote = new QueueApi().Call<Ticket>("/v1/customer/requests/" + s.Ticket.id + "/status", s.Token, new QueueFields(), null); }
        catch (IOException) { }
        if (remote != null && !remote.Ended && (remote.id != s.Ticket.id || remote.expires != s.Ticket.expires ||
            remote.reboot != s.Ticket.reboot || remote.privacy != s.Ticket.privacy))
          throw new IOException("서버와 이전 상담 기록이 일치하지 않아 보존했습니다.");
      }
      int decision = Decide(s, remote, running, QueueApi.Now);
      // Cleanup runs while the Maintenance lock is still held.
      if (decision == Ready) { RepairLocked(); return Ready; }
      // With the coordinator stopped, only a reboot ticket resumes it; this covers Waiting as well
      // as Resume, and Waiting is still returned.
      if (!running) {
        if (!s.Ticket.reboot) return Waiting;
        ConsultationInstall.ResumeOwnedCoordinator();
      }
      return decision;
      }
    }

    public static void Repair() {
      RequireAdmin();
      using (new Maintenance()) { RepairLocked(); }
    }

    /// <summary>
    /// Expects the caller to hold the Maintenance lock.
    /// </summary>
    static void RepairLocked() {
      string root = ConsultationInstall.Root;
      if (!Directory.Exists(root)) {
        if (HasRegisteredService()) throw new IOException("DORMEZO의 임시 설치 기록이 없는 RustDesk 서비스입니다. 자동으로 삭제하지 않았습니다. 등록 경로: " + Command("RustDesk"));
        return;
      }
      NoLinks(root, true);
      string ownerFile = Path.Combine(root, ".owner");
      string owner = File.Exists(ownerFile) ? File.ReadAllText(ownerFile) : null;
      ValidateInstall(owner);
      ServiceState s = ReadSession(owner);
      // The install is checked again after the coordinator stops, so the engine is stopped only if
      // the registrations and profile still match.
      StopService("DORMEZO_Consultation");
      ValidateInstall(owner);
      StopService("RustDesk");
      StopOwnedProcesses();
      if (s != null) {
        try {
          // Ending the ticket on the server is best effort; every failure is ignored so local
          // cleanup still runs offline.
          new QueueApi().Call<Ticket>("/v1/customer/requests/" + s.Ticket.id + "/end", s.Token, new QueueFields(), null);
        } catch { }
      }
      ConsultationInstall.Cleanup();
      WaitRemoved("RustDesk");
      WaitRemoved("DORMEZO_Consultation");
      // Settings may have been moved before the service change was committed.
      // The root anchors the transaction inside it, and the service commands
      // are now proven absent.
      ValidateProfile(ConsultationInstall.SystemRoaming, root, owner);
      // The root is left in place when this process runs from the support executable inside it.
      if (!string.Equals(Application.ExecutablePath,
        Path.Combine(root, "DORMEZO_Support.exe"), StringComparison.OrdinalIgnoreCase))
        Data.DeleteOwnedTree(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), root);
    }

    /// <summary>
    /// Uses a named mutex in the Global namespace and tries once without waiting. An abandoned
    /// mutex counts as acquired. On failure the handle is disposed and it throws. Dispose releases
    /// only a held mutex and can be called more than once.
    /// </summary>
    public sealed class Maintenance : IDisposable {
      Mutex gate; bool held;
      public Maintenance() {
        gate = new Mutex(false, "Global\\DORMEZO_Consultation_Maintenance");
        try { held = gate.WaitOne(0); }
        catch (AbandonedMutexException) { held = true; }
        if (!held) { gate.Dispose(); gate = null; throw new IOException("다른 지원 설치·정리 작업이 진행 중입니다. 잠시 후 다시 시도하세요."); }
      }
      public void Dispose() { if (held) { gate.ReleaseMutex(); held = false; } if (gate != null) { gate.Dispose(); gate = null; } }
    }
  }
}
