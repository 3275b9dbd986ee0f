// Stand-in for the RustDesk remote-desktop engine, which cannot be had here. It is embedded by the
// DORMEZO build as the engine resource and takes the command lines that DORMEZO gives it:
//   --get-id                      prints a stable id (9 digits) computed from its profile
//   --server / --service          runs until it is ended
//   --connect / --file-transfer <peer> --password <secret>   checks both, then runs until ended
// It draws nothing and opens no network connection.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Engine {
    static int Main(string[] args) {
        string peer = null, secret = null, mode = null;
        for (int i = 0; i < args.Length; i++) {
            switch (args[i]) {
                case "--get-id": Console.WriteLine(Id()); return 0;
                case "--server": case "--service": mode = args[i]; break;
                case "--no-server": break;
                case "--connect": case "--file-transfer": mode = args[i]; peer = i + 1 < args.Length ? args[++i] : null; break;
                case "--password": secret = i + 1 < args.Length ? args[++i] : null; break;
                default: Console.Error.WriteLine("unknown argument: " + args[i]); return 2;
            }
        }
        if (mode == null) { Console.Error.WriteLine("no mode given"); return 2; }
        if ((mode == "--connect" || mode == "--file-transfer") &&
            (!Regex.IsMatch(peer ?? "", "^\\d{6,16}$") || !Regex.IsMatch(secret ?? "", "^S[A-Za-z0-9_-]{43}$"))) {
            Console.Error.WriteLine("bad peer or password"); return 2;
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
    // The id is derived from the profile folder and its session marker, so it stays the same for
    // one profile and changes with a fresh one.
    static string Id() {
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk");
        string marker = Path.Combine(profile, ".DORMEZO-session");
        string seed = profile + "|" + (File.Exists(marker) ? File.ReadAllText(marker) : "");
        using (var sha = SHA256.Create()) {
            ulong n = BitConverter.ToUInt64(sha.ComputeHash(Encoding.UTF8.GetBytes(seed)), 0);
            return (100000000 + n % 900000000).ToString();
        }
    }
}
