using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace PelmeVia.Remote
{
    /// <summary>
    /// The temporary RDP credential in the Windows credential store (through cmdkey) and its
    /// cleanup. Each launch leaves a per-user record (target and due time) beside its .rdp file
    /// under %LocalAppData%\PelmeVia\Remote\Sessions until the cleanup has run, so a cleanup that
    /// never ran is done at the next start. Logs carry no targets, logins or passwords.
    /// </summary>
    internal static class CredentialService
    {
        /// <summary>The target argument of a launch that stored no credential.</summary>
        internal const string NoTarget = "-";
        const string RecordExtension = ".cleanup";

        static string SessionFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "Remote", "Sessions"); }
        }

        /// <summary>
        /// Writes the record and returns the path of the .rdp file that belongs to it.
        /// </summary>
        internal static string BeginSession(string target, int seconds)
        {
            Directory.CreateDirectory(SessionFolder);
            string rdpPath = Path.Combine(SessionFolder, "PelmeVia-" + Guid.NewGuid().ToString("N") + ".rdp");
            File.WriteAllLines(Path.ChangeExtension(rdpPath, RecordExtension), new[] { target, DateTime.UtcNow.AddSeconds(Math.Max(0, seconds)).ToString("o", CultureInfo.InvariantCulture) });
            return rdpPath;
        }

        internal static void Store(string target, string user, string password)
        {
            if (RunCmdkey(Quote("/generic:" + target) + " " + Quote("/user:" + user) + " " + Quote("/pass:" + password)) != 0)
                throw new InvalidOperationException("Не удалось сохранить учётные данные RDP в диспетчере учётных данных Windows.");
        }

        /// <summary>
        /// The "--cleanup-rdp target rdpFile seconds" helper: waits for the credential's lifetime,
        /// then removes the credential, the .rdp file and the record.
        /// </summary>
        public static void CleanupAfterDelay(string target, string rdpPath, int seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, Math.Min(seconds, 3600))));
            Cleanup(target, rdpPath);
        }

        /// <summary>
        /// Never throws. When cmdkey cannot be run, the record stays so that the next start tries
        /// again; only files named *.rdp (and their record) are deleted.
        /// </summary>
        internal static void Cleanup(string target, string rdpPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(target) && target != NoTarget) RunCmdkey(Quote("/delete:" + target));
                if (string.Equals(Path.GetExtension(rdpPath), ".rdp", StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(rdpPath);
                    File.Delete(Path.ChangeExtension(rdpPath, RecordExtension));
                }
                RemoteOperationLog.Write("rdp-cleanup", "removed");
            }
            catch (Exception ex) { RemoteOperationLog.Write("rdp-cleanup", "failed", ex); }
        }

        /// <summary>
        /// Called at start: finishes every record whose due time has passed (its helper was ended
        /// or the PC was shut down). Records still within their lifetime belong to a running
        /// helper and are left alone.
        /// </summary>
        public static void RecoverAbandonedCleanups()
        {
            try
            {
                if (!Directory.Exists(SessionFolder)) return;
                foreach (string record in Directory.GetFiles(SessionFolder, "*" + RecordExtension))
                {
                    string[] lines = File.ReadAllLines(record);
                    DateTime due;
                    if (lines.Length > 1 && DateTime.TryParseExact(lines[1], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out due) && due > DateTime.UtcNow) continue;
                    Cleanup(lines.Length > 0 ? lines[0] : NoTarget, Path.ChangeExtension(record, ".rdp"));
                    RemoteOperationLog.Write("rdp-cleanup", "recovered");
                }
            }
            catch (Exception ex) { RemoteOperationLog.Write("rdp-cleanup", "recovery-failed", ex); }
        }

        static int RunCmdkey(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("cmdkey.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// One command-line argument in the Windows quoting rules: backslashes are doubled only
        /// before a quote, and quotes are escaped.
        /// </summary>
        internal static string Quote(string value)
        {
            var text = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\') { backslashes++; continue; }
                text.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return text.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
