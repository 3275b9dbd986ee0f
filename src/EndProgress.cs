using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DormeZo {
  /// <summary>
  /// Follows the ending of a consultation run by the coordinator and says when the customer has
  /// to ask for a repair.
  /// </summary>
  public sealed class EndProgress {
    /// <summary>
    /// How long an ending may be seen before the cleanup counts as stuck.
    /// </summary>
    const long Bound = 90000;
    long endingSince; bool cleanupError;
    public void Observe(bool ending, bool cleanupError) { Observe(ending, cleanupError, QueueApi.Now); }
    internal void Observe(bool ending, bool error, long now) {
      if (error) cleanupError = true;
      if (!ending) endingSince = 0; else if (endingSince == 0) endingSince = now;
    }
    public bool RepairRequired { get { return RequiredAt(QueueApi.Now); } }
    internal bool RequiredAt(long now) { return cleanupError || (endingSince != 0 && now - endingSince > Bound && !Cleaned()); }
    public void Reset() { endingSince = 0; cleanupError = false; }
    public static bool Cleaned() { return !ConsultationRecovery.NeedsPreparation(); }
    /// <summary>
    /// Runs the repair through the installed broker, or else through an elevated copy of this
    /// program; throws when it does not finish.
    /// </summary>
    public static async Task Repair() {
      if (InstalledSupport.Available) { await Task.Run(() => InstalledSupport.Call("REPAIR", null)); return; }
      var p = new ProcessStartInfo(Application.ExecutablePath, "--repair-session") { UseShellExecute = true, Verb = "runas" };
      using (var process = Process.Start(p)) {
        await Task.Run(() => process.WaitForExit());
        if (process.ExitCode != 0) throw new IOException("종료 정리를 완료하지 못했습니다.");
      }
    }
  }
  /// <summary>
  /// Shown at start when the coordinator already runs a consultation: its status, and a way to
  /// end it.
  /// </summary>
  public sealed class MonitorForm : Form {
    readonly Label status = new Label();
    readonly Button end;
    readonly Timer timer = new Timer();
    bool busy;
    public MonitorForm() {
      Text = "DORMEZO · 진행 중인 상담"; Icon = VisualTheme.AppIcon; ClientSize = new Size(560, 240);
      StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
      BackColor = Color.White; Font = new Font("맑은 고딕", 10);
      Controls.Add(new PictureBox { Image = VisualTheme.Symbol, Bounds = new Rectangle(22, 30, 80, 80), SizeMode = PictureBoxSizeMode.Zoom });
      status.Bounds = new Rectangle(120, 30, 410, 130); status.Text = "상담 서비스 상태를 확인하고 있습니다."; Controls.Add(status);
      end = Ui.Button("지원 종료", new Rectangle(370, 180, 160, 42), true); end.Click += async (_, __) => await End(); Controls.Add(end);
      timer.Interval = 2000; timer.Tick += async (_, __) => await Check();
      Shown += async (_, __) => { timer.Start(); await Check(); };
      FormClosed += (_, __) => timer.Stop();
    }
    async Task Check() {
      if (busy) return; busy = true;
      try {
        if (EndProgress.Cleaned()) { Close(); return; }
        var local = await Task.Run(() => ConsultationInstall.Talk("STATUS"));
        status.Text = local.Message + (local.Presentation == null ? "" : "\n" + PresentationStatus.Caption(local.Presentation));
      } catch (Exception) { status.Text = "상담 서비스 상태 확인 중 · 종료 정리를 확인하고 있습니다."; }
      finally { busy = false; }
    }
    async Task End() {
      if (busy) return; busy = true; end.Enabled = false;
      try {
        bool repair = false;
        try { repair = (await Task.Run(() => ConsultationInstall.Talk("CANCEL"))).State == "cleanup-error"; } catch { repair = true; }
        if (!repair) for (int i = 0; i < 25 && !EndProgress.Cleaned(); i++) await Task.Delay(1000);
        if (!EndProgress.Cleaned()) { status.Text = "관리자 승인 후 종료 정리를 확인합니다."; await EndProgress.Repair(); }
        if (EndProgress.Cleaned()) { Close(); return; }
        status.Text = "종료 정리 확인이 필요합니다. '지원 종료'를 다시 눌러 주세요.";
      } catch (Exception e) { status.Text = e.Message; }
      finally { busy = false; if (!IsDisposed) end.Enabled = true; }
    }
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
  }
}
