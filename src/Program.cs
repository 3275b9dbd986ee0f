/*
 * Dispatches on the first argument and turns each outcome into the process exit code, 0 for
 * success and 1 for failure. Helper commands catch every exception and return 1 instead of letting
 * it escape. An unknown flag, or a wrong argument count, also gives 1.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace DormeZo {
    static class Program {
        /// <summary>
        /// With no argument the customer window opens after the update check; every other
        /// argument is a command line that this program builds for itself (elevated helpers,
        /// services and the privacy notice).
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            if (args.Length == 0) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var update = new ClientUpdateForm()) {
                    update.ShowDialog();
                    // When the update dialog reports that it handed off, the process exits with 0
                    // without ever opening the queue window.
                    if (update.HandedOff) return 0;
                }
                Application.Run(new QueueForm(Branding.Load()));
                return 0;
            }
            switch (args[0]) {
                case "--prepare-session":
                    // The exit code is whatever Prepare returns, so a caller can read the recovery
                    // outcome from the process exit code.
                    try { return ConsultationRecovery.Prepare(); } catch (Exception) { return 1; }
                case "--install-session":
                    // Exactly one extra argument, the file to install, is accepted; any other
                    // count fails with 1 before anything is touched.
                    if (args.Length != 2) return 1;
                    try {
                        ConsultationInstall.InstallFile(args[1], null);
                        return 0;
                    } catch (Exception) { return 1; }
                case "--repair-session":
                    try { ConsultationRecovery.Repair(); return 0; } catch (Exception) { return 1; }
                case "--installed-worker":
                    return args.Length == 2 ? InstalledSupport.RunJob(args[1]) : 1;
                case "--installed-service":
                    // ServiceBase.Run blocks until the service stops, so 0 is returned only after
                    // the service has ended.
                    ServiceBase.Run(new InstalledSupportService());
                    return 0;
                case "--consultation-service":
                    ServiceBase.Run(new ConsultationService());
                    return 0;
                case "--presentation":
                    if (args.Length != 4) return 1;
                    // The three numbers are parsed with int.Parse and long.Parse, and this case
                    // has no catch around them.
                    Application.Run(new PrivacyPresentation(int.Parse(args[1]), int.Parse(args[2]), long.Parse(args[3])));
                    return 0;
            }
            return 1;
        }
    }
}
