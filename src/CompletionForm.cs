/*
 * Shows a fixed-size completion dialog whose second line depends on whether the background was
 * restored, then closes itself after a five-second countdown or when the button is pressed. A
 * one-second timer counts down and updates the label, and the desktop is repainted when the form
 * is shown, at two points in the countdown, and on close.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DormeZo {
  public sealed class CompletionForm : Form {
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    readonly Label countdown = new Label();
    /// <summary>
    /// The count is decremented before it is checked, so the label reads 5, 4, 3, 2, 1 and the form
    /// closes on the fifth tick, about five seconds after it is shown.
    /// </summary>
    int remaining = 5;

    /// <summary>
    /// Defaults to the restored case, which selects the first of the two status messages.
    /// </summary>
    public CompletionForm() : this(true) { }

    public CompletionForm(bool backgroundRestored) {
      Text = "DORMEZO · 상담 종료";
      Icon = VisualTheme.AppIcon;
      ClientSize = new Size(640, 310);
      StartPosition = FormStartPosition.CenterScreen;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      BackColor = Color.White;
      Font = new Font("맑은 고딕", 11);
      Controls.Add(new PictureBox {
        Image = VisualTheme.Symbol,
        Bounds = new Rectangle(272, 20, 96, 86),
        SizeMode = PictureBoxSizeMode.Zoom
      });
      Controls.Add(new Label {
        Text = "상담이 종료되었습니다. 감사합니다.",
        Bounds = new Rectangle(20, 116, 600, 45),
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("맑은 고딕", 18, FontStyle.Bold),
        ForeColor = VisualTheme.Ink
      });
      Controls.Add(new Label {
        Text = backgroundRestored ? "이번 상담의 원격 연결과 자동 대기를 해제했습니다." : "연결 종료 완료 · 배경 복원은 확인이 필요합니다.",
        Bounds = new Rectangle(25, 170, 590, 30),
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = VisualTheme.Muted
      });
      countdown.SetBounds(25, 206, 590, 28);
      countdown.TextAlign = ContentAlignment.MiddleCenter;
      Controls.Add(countdown);
      // Sets the text before the form is shown, so the label already reads 5 when the form first
      // appears.
      UpdateCountdown();
      Button b = Ui.Button("닫기", new Rectangle(240, 249, 160, 40), true);
      b.Click += delegate { Close(); };
      Controls.Add(b);
      timer.Interval = 1000;
      timer.Tick += delegate {
        remaining--;
        // Besides the repaints on Shown and FormClosed, the desktop is repainted when 4 and 2
        // seconds remain.
        if (remaining == 4 || remaining == 2) DesktopRefresh.Repaint();
        if (remaining <= 0) Close(); else UpdateCountdown();
      };
      // The timer starts only once the form is visible, so no seconds are counted while the form
      // is still being built.
      Shown += delegate {
        DesktopRefresh.Repaint();
        timer.Start();
      };
      FormClosed += delegate { DesktopRefresh.Repaint(); };
    }

    void UpdateCountdown() {
      countdown.Text = remaining + "초 후 이 창이 자동으로 닫힙니다.";
    }

    /// <summary>
    /// Stops and disposes the timer before the base disposal, so no Tick can reach controls that
    /// have already been disposed.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        timer.Stop();
        timer.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
