/*
 * Appends one line per operation to a per-user file and turns the newest lines into a diagnostic
 * report. Write builds the line from a UTC timestamp, the operation and result filtered through
 * SafeLogPart, and optionally the exception's type and HResult. SaveReport reads the same file and
 * writes system details plus the last 200 lines. Both methods take the same lock around file
 * access, which orders them only within this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelmeVia.Remote
{
    /// <summary>
    /// Per-user operation log for diagnostics. Only the operation, its result and the error's type
    /// are kept: no logins, passwords, host names or exception messages, which may carry them.
    /// </summary>
    internal static class RemoteOperationLog
    {
        const long MaxLogBytes = 1024 * 1024;
        const int ReportEntries = 200;
        static readonly object Sync = new object();

        static string LogPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "Remote", "operations.log"); }
        }

        public static void Write(string operation, string result, Exception error = null)
        {
            // Any failure to log is swallowed, so logging can never break the calling operation.
            try
            {
                string line = DateTime.UtcNow.ToString("o") + " " + LocalVaultProtection.SafeLogPart(operation) + " " + LocalVaultProtection.SafeLogPart(result) +
                    (error == null ? string.Empty : " " + error.GetType().Name + " 0x" + error.HResult.ToString("X8")) + "\r\n";
                lock (Sync)
                {
                    string path = LogPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Past 1 MiB the log starts again, so old entries are dropped.
                    if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes) File.Delete(path);
                    File.AppendAllText(path, line, Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void SaveReport(string path)
        {
            var report = new StringBuilder();
            report.AppendLine(AppInfo.ProductName + " " + AppInfo.Version);
            report.AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " x64" : " x86"));
            report.AppendLine("CLR: " + Environment.Version + (Environment.Is64BitProcess ? " x64" : " x86"));
            report.AppendLine("Created: " + DateTime.UtcNow.ToString("o"));
            report.AppendLine();
            report.AppendLine("Recent operations:");
            string[] lines = new string[0];
            lock (Sync)
            {
                if (File.Exists(LogPath)) lines = File.ReadAllLines(LogPath, Encoding.UTF8);
            }
            var recent = new List<string>(lines);
            // With 350 lines, the first 150 are removed and the newest 200 stay in order.
            if (recent.Count > ReportEntries) recent.RemoveRange(0, recent.Count - ReportEntries);
            foreach (string line in recent) report.AppendLine(line);
            // Unlike Write, errors here reach the caller.
            File.WriteAllText(path, report.ToString(), Encoding.UTF8);
        }
    }
}
