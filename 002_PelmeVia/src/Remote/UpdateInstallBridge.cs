using System;
using System.Diagnostics;
using System.IO;

namespace PelmeVia.Remote
{
    /// <summary>
    /// Hands a downloaded and verified update package to the update wizard shipped beside the exe.
    /// </summary>
    internal static class UpdateInstallBridge
    {
        const string WizardFileName = "PelmeVia.Remote.UpdateSetup.exe";

        /// <summary>
        /// The wizard replaces the files of this folder, so it runs from a copy under
        /// %LocalAppData%\PelmeVia\Updates\Wizard. The Admin edition checks updates as "full", which
        /// the wizard knows as "admin". Returns false when the wizard cannot be started.
        /// </summary>
        public static bool StartWizard(string packagePath, string sha256, string edition)
        {
            try
            {
                string application = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                string source = Path.Combine(application, WizardFileName);
                if (!File.Exists(source)) return false;
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "Updates", "Wizard", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string wizard = Path.Combine(folder, WizardFileName);
                File.Copy(source, wizard, true);
                string wizardEdition = string.Equals(edition, "full", StringComparison.OrdinalIgnoreCase) ? "admin" : edition;
                var info = new ProcessStartInfo(wizard, "--package " + Quote(packagePath) + " --sha256 " + Quote(sha256) + " --edition " + wizardEdition + " --target " + Quote(application) + " --auto-update true") { UseShellExecute = false, WorkingDirectory = folder };
                using (Process.Start(info)) { }
                RemoteOperationLog.Write("update-wizard", "started");
                return true;
            }
            catch (Exception error)
            {
                RemoteOperationLog.Write("update-wizard", "failed", error);
                return false;
            }
        }

        static string Quote(string value)
        {
            if (value.IndexOf('"') >= 0) throw new ArgumentException("Некорректный путь.");
            return "\"" + value + "\"";
        }
    }
}
