using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DormeZo {
    /// <summary>
    /// The engine processes started for one session; Stop ends every one still running.
    /// </summary>
    public sealed class Job : IDisposable {
        readonly List<Process> processes = new List<Process>();
        public void Start(string exe, string args) {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            lock (processes) processes.Add(p);
        }
        public int Active { get { lock (processes) return processes.Count(p => !p.HasExited); } }
        public void Stop() {
            lock (processes)
                foreach (var p in processes) {
                    try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
                    p.WaitForExit(5000);
                }
        }
        public void Dispose() {
            Stop();
            lock (processes) { foreach (var p in processes) p.Dispose(); processes.Clear(); }
        }
    }
    /// <summary>
    /// Written before the engine profile is touched, so a run that dies can be undone.
    /// </summary>
    public sealed class TransactionRecord {
        public string RunId;
        public bool OriginalPresent;
    }
    /// <summary>
    /// Swaps the engine profile (roaming\RustDesk) for a fresh one owned by one run and puts the
    /// original back afterwards; the record under root says what to undo.
    /// </summary>
    public sealed class ProfileTransaction {
        readonly string roaming, profile, backup, record;
        public ProfileTransaction(string roaming, string root) {
            this.roaming = roaming;
            profile = Path.Combine(roaming, "RustDesk");
            backup = Path.Combine(roaming, "RustDesk.DORMEZO-backup");
            record = Path.Combine(root, "profile-transaction.json");
        }
        string Marker { get { return Path.Combine(profile, ".DORMEZO-session"); } }
        /// <summary>
        /// The profile is swapped only while no engine process could be using it.
        /// </summary>
        public static void CheckIdle() {
            if (Process.GetProcessesByName("rustdesk").Length > 0) throw new IOException("실행 중인 RustDesk를 먼저 종료해 주세요.");
        }
        public void Begin(string runId, bool customer, bool files) {
            if (File.Exists(record) || Directory.Exists(backup)) throw new IOException("이전 설정 복구가 끝나지 않았습니다. 설정과 백업을 보존했습니다.");
            bool original = Directory.Exists(profile);
            // The record is written first: a run that dies after this point is undone by Recover.
            File.WriteAllText(record, Data.Json.Serialize(new TransactionRecord { RunId = runId, OriginalPresent = original }), new UTF8Encoding(false));
            if (original) Directory.Move(profile, backup);
            Directory.CreateDirectory(Path.Combine(profile, "config"));
            File.WriteAllText(Marker, runId);
            File.WriteAllText(Path.Combine(profile, "config", "RustDesk2.toml"), Data.ConfigText(customer, files), new UTF8Encoding(false));
        }
        /// <summary>
        /// Removes the run's profile and moves the original back; with no record there is nothing
        /// to undo.
        /// </summary>
        public void Recover() {
            if (!File.Exists(record)) return;
            var t = Data.Json.Deserialize<TransactionRecord>(File.ReadAllText(record));
            if (t == null || string.IsNullOrEmpty(t.RunId)) throw new IOException("이전 설정 복구 기록을 읽지 못했습니다. 설정을 보존했습니다.");
            if (Directory.Exists(profile)) {
                bool owned = File.Exists(Marker) && File.ReadAllText(Marker) == t.RunId;
                // A profile without our marker is the original that was never moved, unless a
                // backup says otherwise.
                if (owned) Data.DeleteOwnedTree(roaming, profile);
                else if (Directory.Exists(backup)) throw new IOException("현재 설정의 소유권이 다릅니다. 설정과 백업을 보존했습니다.");
            }
            if (t.OriginalPresent && Directory.Exists(backup)) Directory.Move(backup, profile);
            File.Delete(record);
        }
    }
    /// <summary>
    /// Remembers the wallpaper before a session and puts it back afterwards, since the engine may
    /// remove it while the agent is connected.
    /// </summary>
    public static class DesktopBackground {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SystemParametersInfo(uint action, uint param, string value, uint flags);
        sealed class Saved { public string Ticket, Wallpaper; public long Expires; }
        static string RecordFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORMEZO", "wallpaper.json"); } }
        static string Current() {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                return k == null ? "" : Convert.ToString(k.GetValue("Wallpaper")) ?? "";
        }
        /// <summary>
        /// A record already present belongs to an earlier session that did not restore, and it
        /// still holds the original wallpaper, so it is kept.
        /// </summary>
        public static void Remember(string ticketId, long expires) {
            if (File.Exists(RecordFile)) return;
            Data.PrivateDirectory(Path.GetDirectoryName(RecordFile));
            File.WriteAllText(RecordFile, Data.Json.Serialize(new Saved { Ticket = ticketId, Wallpaper = Current(), Expires = expires }), new UTF8Encoding(false));
        }
        /// <summary>
        /// True when the desktop shows the remembered wallpaper again, or nothing was remembered.
        /// </summary>
        public static bool Restore() {
            if (!File.Exists(RecordFile)) return true;
            bool restored = true;
            try {
                var saved = Data.Json.Deserialize<Saved>(File.ReadAllText(RecordFile));
                // SPI_SETDESKWALLPAPER with SPIF_UPDATEINIFILE | SPIF_SENDCHANGE.
                if (saved != null && !string.Equals(saved.Wallpaper ?? "", Current(), StringComparison.OrdinalIgnoreCase))
                    restored = SystemParametersInfo(0x14, 0, saved.Wallpaper ?? "", 0x3);
            } catch (Exception) { restored = false; }
            File.Delete(RecordFile);
            return restored;
        }
    }
}
