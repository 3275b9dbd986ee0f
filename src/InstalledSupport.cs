using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace DormeZo {
  public sealed class InstalledRequest {
    public string Action, OwnerSid;
    public ServiceState State;
  }
  public sealed class InstalledReply {
    public bool Ok;
    public string Error;
    public int Code;
  }
  /// <summary>
  /// The installed support broker (InstalledSupportService) and its client: PREPARE, START and
  /// REPAIR run as SYSTEM for an interactive caller without a new administrator prompt.
  /// </summary>
  public static class InstalledSupport {
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
    const string PipeName = "DORMEZO_Installed_v1";
    const int MaxFrame = 1 << 20;
    public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORMEZO_Installed"); } }
    public static string Cache { get { return Path.Combine(Root, "Cache"); } }
    public static string Executable { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DORMEZO", "DORMEZO_Customer.exe"); } }
    /// <summary>
    /// The broker is used when its service is registered on this PC.
    /// </summary>
    public static bool Available { get { return ConsultationInstall.Exists("DORMEZO_Installed"); } }
    public static string JobPath(string id, string suffix) {
      if (!Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$")) throw new IOException("잘못된 작업 번호입니다.");
      return Path.Combine(Root, "Jobs", id + suffix);
    }
    public static void NoLinks(string path) { ClientUpdates.NoLinks(path); }
    /// <summary>
    /// The access of the broker's and the coordinator's pipes: SYSTEM and interactive users only.
    /// The DACL is protected and inherits nothing, so only the rules below apply. Network logons
    /// are denied even if they also carry the interactive SID.
    /// </summary>
    public static PipeSecurity InteractivePipe() {
      var ps = new PipeSecurity(); ps.SetAccessRuleProtection(true, false);
      ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.ReadWrite, AccessControlType.Deny));
      ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
      ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
      return ps;
    }
    /// <summary>
    /// The SID of the connected client, read by impersonating it; null when it has none.
    /// </summary>
    public static string ClientSid(NamedPipeServerStream pipe) {
      string sid = null; pipe.RunAsClient(delegate { using (var id = WindowsIdentity.GetCurrent(true)) if (id != null && id.User != null) sid = id.User.Value; });
      return sid;
    }

    /// <summary>
    /// A frame is a 4-byte little-endian length and that many bytes of UTF-8; one that is too
    /// large, or not complete within timeoutMs, is refused.
    /// </summary>
    public static string ReadFrame(Stream stream, int timeoutMs) {
      DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
      int length = BitConverter.ToInt32(ReadExactly(stream, 4, deadline), 0);
      if (length < 0 || length > MaxFrame) throw new InvalidDataException("요청 크기가 올바르지 않습니다.");
      return new UTF8Encoding(false, true).GetString(ReadExactly(stream, length, deadline));
    }
    static byte[] ReadExactly(Stream stream, int count, DateTime deadline) {
      var buffer = new byte[count]; int at = 0;
      while (at < count) {
        Task<int> read = stream.ReadAsync(buffer, at, count - at);
        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
        if (left <= 0 || !read.Wait(left)) throw new TimeoutException("응답 시간이 초과되었습니다.");
        if (read.Result == 0) throw new EndOfStreamException();
        at += read.Result;
      }
      return buffer;
    }
    public static void WriteFrame(Stream stream, string text) {
      byte[] body = Encoding.UTF8.GetBytes(text);
      if (body.Length > MaxFrame) throw new InvalidDataException("요청 크기가 올바르지 않습니다.");
      stream.Write(BitConverter.GetBytes(body.Length), 0, 4); stream.Write(body, 0, body.Length); stream.Flush();
    }

    /// <summary>
    /// Known actions only; START carries a complete consultation, the others carry nothing.
    /// </summary>
    public static void Validate(InstalledRequest request, string sid) {
      if (request == null || string.IsNullOrEmpty(sid)) throw new IOException("Invalid caller");
      if (request.Action == "START") {
        if (!ConsultationInstall.WellFormed(request.State) || !Regex.IsMatch(request.State.Secret ?? "", "^S[A-Za-z0-9_-]{43}$"))
          throw new IOException("Invalid consultation state");
      } else if (request.Action != "PING" && request.Action != "PREPARE" && request.Action != "REPAIR") throw new IOException("Unknown action");
      else if (request.State != null) throw new IOException("Unexpected state");
    }
    /// <summary>
    /// A consultation already recorded on this PC may be acted on only by the user who filed it.
    /// </summary>
    public static void RequireOwner(string sid) {
      ServiceState recorded = ConsultationInstall.Load();
      if (recorded != null && recorded.OwnerSid != sid) throw new IOException("Consultation owned by another user");
    }

    public static int Call(string action, ServiceState state) {
      using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous)) {
        pipe.Connect(5000);
        WriteFrame(pipe, Data.Json.Serialize(new InstalledRequest { Action = action, State = state }));
        // The broker waits up to three minutes for its worker.
        var reply = Data.Json.Deserialize<InstalledReply>(ReadFrame(pipe, 200000));
        if (reply == null || !reply.Ok) throw new IOException(reply == null || string.IsNullOrEmpty(reply.Error) ? "지원 요청을 처리하지 못했습니다." : reply.Error);
        return reply.Code;
      }
    }
    /// <summary>
    /// The worker (--installed-worker id): runs the job that the broker wrote and leaves its
    /// reply in the .result.json file.
    /// </summary>
    public static int RunJob(string id) {
      string result = null;
      InstalledReply reply;
      try {
        string job = JobPath(id, ".json"); result = JobPath(id, ".result.json");
        NoLinks(job);
        var request = Data.Json.Deserialize<InstalledRequest>(File.ReadAllText(job));
        Validate(request, request == null ? null : request.OwnerSid);
        if (request.Action == "PREPARE") reply = new InstalledReply { Ok = true, Code = ConsultationRecovery.Prepare() };
        else if (request.Action == "REPAIR") { ConsultationRecovery.Repair(); reply = new InstalledReply { Ok = true }; }
        else if (request.Action == "START") {
          // The state goes through a file, the same way as for --install-session; the owner is the
          // one that the broker read from the caller.
          string state = JobPath(id, ".state.json");
          File.WriteAllText(state, Data.Json.Serialize(request.State), new UTF8Encoding(false));
          ConsultationInstall.InstallFile(state, request.OwnerSid);
          reply = new InstalledReply { Ok = true };
        } else reply = new InstalledReply { Ok = true };
      } catch (Exception error) { reply = new InstalledReply { Error = error.Message }; }
      if (result == null) return 1;
      File.WriteAllText(result, Data.Json.Serialize(reply), new UTF8Encoding(false));
      return reply.Ok ? 0 : 1;
    }
  }
}
