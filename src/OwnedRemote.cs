/*
 * Helpers for showing a remote-support notice on the customer's screen. OwnedRemoteProcesses ends
 * running processes whose full image path equals a given path. PresentationStatus keeps a short
 * status code in a file under the install root and turns codes into Korean captions. PrivacyCanvas
 * draws a fixed 1100×780 layout into a cached bitmap and can paint it straight onto another
 * window's device context. PrivacyPresentation runs as LocalSystem for a limited time. Every 250
 * ms it finds visible privacy windows owned by the engine image, keeps one canvas per window, and
 * repaints each at most once a second unless resized. It exits when its coordinating process exits
 * or its expiry passes.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DormeZo
{
    /// <summary>
    /// Finds processes by file name, then terminates only those whose full image path matches. It
    /// throws if a matching process cannot be opened, queried, terminated or confirmed gone.
    /// </summary>
    internal static class OwnedRemoteProcesses
    {
        [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError=true)] static extern bool TerminateProcess(IntPtr process, uint exit);
        [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Both paths are normalised with GetFullPath before a case-insensitive comparison.
        /// </summary>
        internal static bool Matches(string actual, string expected) { return String.Equals(Path.GetFullPath(actual), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase); }
        public static void Stop(string expected)
        {
            // The name filter is loose, since only the file name without extension is used. The
            // image-path check below skips other programs with the same name.
            foreach (Process candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expected)))
            using (Process process = candidate)
            {
                // Requests SYNCHRONIZE (0x00100000), PROCESS_QUERY_LIMITED_INFORMATION (0x1000)
                // and PROCESS_TERMINATE (0x0001). These allow waiting, reading the image path and
                // killing.
                IntPtr handle = OpenProcess(0x00100000 | 0x1000 | 0x0001, false, candidate.Id);
                // A process that cannot be opened is skipped only if it has already exited.
                // Otherwise the caller lacks rights, which is an error.
                if (handle == IntPtr.Zero) { if (candidate.HasExited) continue; throw new IOException("지원 프로그램의 종료 권한을 확인하지 못했습니다."); }
                try
                {
                    StringBuilder name = new StringBuilder(32768); int size = name.Capacity;
                    // WaitForSingleObject returning 0 means the process handle is signalled, i.e.
                    // the process has exited. A failed query on such a process is skipped.
                    if (!QueryFullProcessImageName(handle, 0, name, ref size)) { if (WaitForSingleObject(handle, 0) == 0) continue; throw new Win32Exception(); }
                    if (!Matches(name.ToString(), expected)) continue;
                    // Terminates only a process still running, then waits up to 5000 ms for it to
                    // end.
                    if (WaitForSingleObject(handle, 0) != 0 && !TerminateProcess(handle, 0)) throw new Win32Exception();
                    if (WaitForSingleObject(handle, 5000) != 0) throw new IOException("지원 프로그램 종료를 확인하지 못했습니다.");
                }
                finally { CloseHandle(handle); }
            }
        }
    }
    public static class PresentationStatus
    {
        /// <summary>
        /// Last code written by this process. Repeats are dropped even when the earlier write
        /// failed or was skipped.
        /// </summary>
        static string last;
        static string FileName { get { return Path.Combine(ConsultationInstall.Root, "presentation-status.txt"); } }
        /// <summary>
        /// Only a LocalSystem process writes, and only if the install root exists. Errors are
        /// swallowed.
        /// </summary>
        public static void Write(string code) { if (code == last) return; last = code; try { if (WindowsIdentity.GetCurrent().IsSystem && Directory.Exists(ConsultationInstall.Root)) File.WriteAllText(FileName, code); } catch { } }
        /// <summary>
        /// A file of 256 bytes or more is ignored. A missing, oversized or unreadable file reads as
        /// DBR-P-WAIT.
        /// </summary>
        public static string Read() { try { if (File.Exists(FileName) && new FileInfo(FileName).Length < 256) return File.ReadAllText(FileName); } catch { } return "DBR-P-WAIT"; }
        /// <summary>
        /// A Win32Exception gives its native code, so code 5 yields DBR-P-5. Any other exception
        /// gives its type name, e.g. DBR-P-IOException.
        /// </summary>
        public static string Error(Exception error) { Win32Exception native = error as Win32Exception; return "DBR-P-" + (native == null ? error.GetType().Name : native.NativeErrorCode.ToString()); }
        /// <summary>
        /// Substring(6) strips the six-character DBR-P- prefix. Stage DRAW with an IOException
        /// gives DBR-P-DRAW-IOException.
        /// </summary>
        public static string Error(string stage, Exception error) { return "DBR-P-" + stage + "-" + Error(error).Substring(6); }
        /// <summary>
        /// Empty, WAIT and START codes share the waiting caption. Every other unknown code falls
        /// through to the last line, which shows the code itself.
        /// </summary>
        public static string Caption(string code)
        {
            if (code == "DBR-P-DRAWING") return "고객 모니터에 로고 안내를 표시하고 있습니다.";
            if (code == "DBR-P-STATIC") return "고객 모니터에 원격지원 중 안내를 표시하고 있습니다.";
            if (String.IsNullOrEmpty(code) || code == "DBR-P-WAIT" || code == "DBR-P-START") return "보호 모드가 켜지면 고객 모니터에 로고 안내를 표시합니다.";
            return "로고 안내 확인 필요 · 기본 화면 가리기 유지 (" + code + ")";
        }
    }
    public sealed class PrivacyCanvas : Control
    {
        /// <summary>
        /// background is the cached drawing. backgroundSize is the control size it was built for,
        /// used to detect resizes.
        /// </summary>
        readonly IntPtr nativeParent; Bitmap background; Size backgroundSize;
        readonly Stopwatch clock = Stopwatch.StartNew();
        [DllImport("user32.dll", SetLastError=true)] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        readonly Font heading=new Font("맑은 고딕",27,FontStyle.Bold), body=new Font("맑은 고딕",14), small=new Font("맑은 고딕",11), key=new Font("Segoe UI",18,FontStyle.Bold);
        /// <summary>
        /// nativePaintAt starts at -1000 so NativePaintDue is true on the first check: 0 - (-1000)
        /// &gt;= 1000. PaintCount and PaintMilliseconds add up over every OnPaint call.
        /// </summary>
        public int Seat; public long PaintCount; public double PaintMilliseconds; long nativePaintAt=-1000;
        /// <summary>
        /// With a zero parent the canvas is an ordinary control.
        /// </summary>
        public PrivacyCanvas(int seat, IntPtr parent) { Seat=seat; nativeParent=parent; SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); BackColor=VisualTheme.Page; TabStop=false; }
        /// <summary>
        /// With a native parent the window is created as its child. Style 0x56000000 is WS_CHILD,
        /// WS_VISIBLE, WS_CLIPSIBLINGS and WS_CLIPCHILDREN. Extended style 0x08000020 adds
        /// WS_EX_NOACTIVATE and WS_EX_TRANSPARENT.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; if (nativeParent != IntPtr.Zero) { p.Parent = nativeParent; p.Style = unchecked((int)0x56000000); p.ExStyle |= 0x08000020; } return p; } }
        /// <summary>
        /// With a native parent, WM_MOUSEACTIVATE (0x21) answers MA_NOACTIVATE (3) and WM_NCHITTEST
        /// (0x84) answers HTTRANSPARENT (-1). Clicks neither activate nor hit the canvas.
        /// </summary>
        protected override void WndProc(ref Message m) { if (nativeParent != IntPtr.Zero && m.Msg == 0x21) { m.Result = new IntPtr(3); return; } if (nativeParent != IntPtr.Zero && m.Msg == 0x84) { m.Result = new IntPtr(-1); return; } base.WndProc(ref m); }
        /// <summary>
        /// Reading Handle forces the native window to exist.
        /// </summary>
        public void Attach() { CreateControl(); IntPtr h = Handle; }
        /// <summary>
        /// Due when the control size differs from the cached bitmap's, or 1000 ms have passed since
        /// the last successful native paint.
        /// </summary>
        public bool NativePaintDue { get { return backgroundSize != Size || clock.ElapsedMilliseconds - nativePaintAt >= 1000; } }
        /// <summary>
        /// Draws this control's layout over the target window through GetDC, using this control's
        /// ClientRectangle. Scan therefore keeps Bounds equal to the target's client size. The
        /// timestamp moves only after a successful paint.
        /// </summary>
        public void PaintNative(IntPtr hwnd) {
            if (hwnd == IntPtr.Zero) throw new ArgumentException("Missing privacy surface");
            IntPtr dc = GetDC(hwnd); if (dc == IntPtr.Zero) throw new Win32Exception();
            try { using (Graphics g = Graphics.FromHdc(dc)) using (PaintEventArgs e = new PaintEventArgs(g, ClientRectangle)) OnPaint(e); nativePaintAt=clock.ElapsedMilliseconds; }
            finally { ReleaseDC(hwnd, dc); }
        }
        private void Prepare(Graphics g, int width, int height)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Fits the 1100×780 design while keeping its aspect ratio, and centres it. For
            // 2200×780, scale is min(2, 1) = 1 and the x offset is (2200 - 1100) / 2 = 550.
            float scale = Math.Min(width / 1100f, height / 780f);
            g.TranslateTransform((width - 1100f * scale) / 2, (height - 780f * scale) / 2);
            g.ScaleTransform(scale, scale);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width < 1 || Height < 1) return;
            if (background == null || backgroundSize != Size)
            {
                if (background != null) background.Dispose();
                // Caps the bitmap at 1920×1440. A 3840×2160 control gives min(1, 0.5, 0.667) =
                // 0.5, a 1920×1080 bitmap that OnPaint stretches back up.
                float bitmapScale = Math.Min(1.0f, Math.Min(1920f / Width, 1440f / Height));
                background = new Bitmap(Math.Max(1, (int)(Width * bitmapScale)), Math.Max(1, (int)(Height * bitmapScale)));
                backgroundSize = Size;
                using (Graphics g = Graphics.FromImage(background)) { g.Clear(VisualTheme.Page); Prepare(g, background.Width, background.Height); DrawBackground(g); }
            }
            Stopwatch clock = Stopwatch.StartNew();
            Graphics screen = e.Graphics;
            // Copies directly when the bitmap matches the control size, otherwise stretches it
            // over the client area.
            if (background.Size == Size) screen.DrawImageUnscaled(background, 0, 0);
            else screen.DrawImage(background, ClientRectangle);
            // clock here is a local timer that shadows the field and measures only this draw.
            PaintCount++; PaintMilliseconds += clock.Elapsed.TotalMilliseconds;
        }
        private void DrawBackground(Graphics g)
        {
            // The grey shape sits 7 units lower than the white panel and is drawn first, so it
            // shows as a shadow under the panel's bottom edge.
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(225, 231, 237))) using (SolidBrush paper = new SolidBrush(Color.White))
            using (System.Drawing.Drawing2D.GraphicsPath panel = VisualTheme.Round(new RectangleF(70, 58, 960, 660), 24))
            using (System.Drawing.Drawing2D.GraphicsPath paperPath = VisualTheme.Round(new RectangleF(70, 65, 960, 660), 24)) { g.FillPath(shadow, paperPath); g.FillPath(paper, panel); }
            VisualTheme.FitImage(g, VisualTheme.Symbol, new RectangleF(470, 91, 160, 160));
            DrawCentered(g, "새빛테크 · DORMEZO", body, VisualTheme.Muted, new RectangleF(150, 295, 800, 48));
            DrawCentered(g, "원격지원 중입니다.", heading, VisualTheme.Ink, new RectangleF(115, 390, 870, 63));
            DrawCentered(g, "상담원 " + Seat + "번이 원격 점검을 진행하고 있습니다.", body, VisualTheme.Muted, new RectangleF(115, 460, 870, 35));
            DrawCentered(g, "고객 화면과 입력은 잠시 보호됩니다.", body, VisualTheme.Muted, new RectangleF(115, 505, 870, 35));
            using (SolidBrush wash = new SolidBrush(Color.FromArgb(235, 246, 253))) using (System.Drawing.Drawing2D.GraphicsPath shortcut = VisualTheme.Round(new RectangleF(245, 567, 610, 73), 14)) g.FillPath(wash, shortcut);
            DrawCentered(g, "Ctrl + P", key, VisualTheme.Ink, new RectangleF(260, 583, 160, 38));
            DrawCentered(g, "누르면 화면 가리기가 해제됩니다", body, VisualTheme.Ink, new RectangleF(417, 587, 425, 36));
            DrawCentered(g, "화면과 마우스·키보드를 다시 사용할 수 있습니다.", small, VisualTheme.Muted, new RectangleF(160, 655, 780, 30));
        }
        private static void DrawCentered(Graphics g, string text, Font font, Color color, RectangleF rect)
        {
            using (SolidBrush brush = new SolidBrush(color)) using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(text, font, brush, rect, f);
        }
        /// <summary>
        /// Releases the cached bitmap and the four fonts created for this canvas.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { if (background != null) background.Dispose(); heading.Dispose(); body.Dispose(); small.Dispose(); key.Dispose(); } base.Dispose(disposing); }
    }
    public sealed class PrivacyPresentation : ApplicationContext
    {
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint process);
        [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int length);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Throws Win32Exception when the process cannot be opened or its path cannot be read. The
        /// handle is always closed.
        /// </summary>
        static string ImagePath(uint pid) { IntPtr handle=OpenProcess(0x1000,false,pid); if(handle==IntPtr.Zero) throw new Win32Exception(); try { StringBuilder b=new StringBuilder(32768); int length=b.Capacity; if(!QueryFullProcessImageName(handle,0,b,ref length)) throw new Win32Exception(); return b.ToString(); } finally { CloseHandle(handle); } }
        readonly Process coordinator; readonly int seat; readonly long expires; string ownerError;
        readonly System.Windows.Forms.Timer scan = new System.Windows.Forms.Timer();
        readonly Dictionary<IntPtr, PrivacyCanvas> panels = new Dictionary<IntPtr, PrivacyCanvas>();
        public PrivacyPresentation(int servicePid, int operatorSeat, long expiry)
        {
            // Requires LocalSystem, a seat from 1 to 4, and an expiry after QueueApi.Now but no
            // more than 4*60*60*1000 of its units ahead.
            if (!WindowsIdentity.GetCurrent().IsSystem || operatorSeat < 1 || operatorSeat > 4 || expiry <= QueueApi.Now || expiry > QueueApi.Now + 4 * 60 * 60 * 1000L) throw new InvalidOperationException("Invalid presentation session");
            // GetProcessById throws when no such process is running, which also aborts
            // construction.
            coordinator = Process.GetProcessById(servicePid);
            // The coordinator must run this same executable, and this executable must be
            // DORMEZO_Support.exe under the install root.
            if (!String.Equals(ImagePath((uint)servicePid), Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) ||
                !String.Equals(Application.ExecutablePath, Path.Combine(ConsultationInstall.Root, "DORMEZO_Support.exe"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid presentation owner");
            seat = operatorSeat; expires = expiry;
            // Priority is lowered where allowed, and a failure is ignored.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            // A Windows Forms timer ticks on the thread running this context, so Scan never
            // overlaps itself or the disposal in ExitThreadCore.
            scan.Interval = 250; scan.Tick += delegate { Scan(); }; scan.Start();
        }
        /// <summary>
        /// A window counts only if its process is in this process's session and runs the engine
        /// image under the install root. Any failure records an OWNER status code in ownerError and
        /// returns false.
        /// </summary>
        bool Owned(IntPtr hwnd) {
            try {
                uint pid; GetWindowThreadProcessId(hwnd, out pid);
                using (Process owner = Process.GetProcessById((int)pid)) using (Process current=Process.GetCurrentProcess()) return owner.SessionId == current.SessionId && String.Equals(ImagePath(pid), Path.Combine(ConsultationInstall.Root, "engine", "RuntimeBroker_rustdesk.exe"), StringComparison.OrdinalIgnoreCase);
            } catch (Exception error) { ownerError = PresentationStatus.Error("OWNER", error); return false; }
        }
        private void Scan()
        {
            try {
            if (coordinator.HasExited || QueueApi.Now >= expires) { ExitThread(); return; }
            HashSet<IntPtr> live=new HashSet<IntPtr>(); IntPtr hwnd=IntPtr.Zero; ownerError=null; RECT bounds;
            // Walks the top-level windows of the privacy class. Passing the previous handle
            // continues the enumeration after it.
            while ((hwnd=FindWindowEx(IntPtr.Zero,hwnd,"RustDeskPrivacyWindowClass",null))!=IntPtr.Zero)
            {
                // Hidden or empty windows are skipped and not marked live, so any canvas kept for
                // them is disposed below.
                if(!IsWindowVisible(hwnd)||!GetClientRect(hwnd,out bounds)||bounds.Right<1||bounds.Bottom<1) continue;
                // A canvas is made only for a newly seen owned window. It has no native parent and
                // is used just as an off-screen painter through PaintNative, sized to the window's
                // client area.
                PrivacyCanvas panel; if(!panels.TryGetValue(hwnd,out panel)) { if(!Owned(hwnd)) continue; panel=new PrivacyCanvas(seat,IntPtr.Zero); try { panel.Bounds=new Rectangle(0,0,bounds.Right,bounds.Bottom); panels.Add(hwnd,panel); } catch { panel.Dispose(); throw; } }
                else if(panel.Width!=bounds.Right||panel.Height!=bounds.Bottom) panel.Bounds=new Rectangle(0,0,bounds.Right,bounds.Bottom);
                live.Add(hwnd);
                // Ownership is checked again before each paint. A window that now fails it is
                // dropped from live so its canvas is disposed. A paint error writes a DRAW status
                // and ends the presentation.
                if(panel.NativePaintDue) { if(!Owned(hwnd)) { live.Remove(hwnd); continue; } try { panel.PaintNative(hwnd); } catch (Exception error) { PresentationStatus.Write(PresentationStatus.Error("DRAW", error)); ExitThread(); return; } }
            }
            // Canvases whose window was not seen live in this pass are disposed. When the last one
            // goes, the desktop is repainted to wipe what was drawn.
            List<IntPtr> stale=new List<IntPtr>(); foreach(KeyValuePair<IntPtr,PrivacyCanvas> pair in panels) if(!live.Contains(pair.Key)) stale.Add(pair.Key);
            foreach(IntPtr key in stale) { panels[key].Dispose(); panels.Remove(key); }
            if(stale.Count>0&&panels.Count==0) DesktopRefresh.Repaint(); bool drew=false; foreach(PrivacyCanvas panel in panels.Values) drew |= panel.PaintCount>0;
            // STATIC once any kept canvas has painted. Otherwise this pass's owner error, since
            // ownerError is reset at the start of each pass, or WAIT.
            PresentationStatus.Write(drew ? "DBR-P-STATIC" : ownerError ?? "DBR-P-WAIT");
            } catch (Exception error) { PresentationStatus.Write(PresentationStatus.Error("SCAN", error)); ExitThread(); }
        }
        void Clear() { foreach(PrivacyCanvas panel in panels.Values) { try { panel.Dispose(); } catch { } } panels.Clear(); }
        /// <summary>
        /// Stops the timer before disposing canvases and repainting the desktop, so no further Scan
        /// runs during teardown.
        /// </summary>
        protected override void ExitThreadCore() { scan.Stop(); Clear(); DesktopRefresh.Repaint(); coordinator.Dispose(); scan.Dispose(); base.ExitThreadCore(); }
        /// <summary>
        /// Builds a plain window showing a seat-1 canvas docked to fill it, with no native parent
        /// and no timer.
        /// </summary>
        public static Form Preview()
        {
            Form f = new Form { Text = "DORMEZO · 고객 화면 가리기 미리보기 (실제 잠금 없음)", ClientSize = new Size(1000, 710), Icon=VisualTheme.AppIcon, StartPosition=FormStartPosition.CenterScreen };
            f.Controls.Add(new PrivacyCanvas(1, IntPtr.Zero) { Dock = DockStyle.Fill }); return f;
        }
    }
}
