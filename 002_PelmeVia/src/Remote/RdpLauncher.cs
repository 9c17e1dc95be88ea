using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PelmeVia.Remote
{
    /// <summary>
    /// Starts one mstsc.exe session: port knock, a temporary .rdp file, the credential for
    /// TERMSRV/host in the Windows credential store for its lifetime, and this exe again as
    /// "--cleanup-rdp target rdpFile seconds", which removes both afterwards.
    /// </summary>
    internal static class RdpLauncher
    {
        public static Process Launch(ConnectionEntry connection, CredentialProfile credential, int credentialLifetimeSeconds, bool warnOnCertificateErrors)
        {
            if (connection == null || string.IsNullOrWhiteSpace(connection.Host))
                throw new InvalidOperationException("Не указан адрес сервера.");
            string host = connection.Host.Trim();
            PortKnockService.Execute(host, connection.PortKnocking);
            RdpOptions options = connection.Options ?? new RdpOptions();
            // Without a password Windows asks for the login itself, so nothing is stored.
            bool store = credential != null && !string.IsNullOrWhiteSpace(credential.Username) && !string.IsNullOrEmpty(credential.Password);
            string target = store ? "TERMSRV/" + host : CredentialService.NoTarget;
            // The record is written first, so a crash at any later step leaves something for
            // RecoverAbandonedCleanups to clean.
            string rdpPath = CredentialService.BeginSession(target, credentialLifetimeSeconds);
            Process process;
            try
            {
                File.WriteAllText(rdpPath, BuildRdpFile(connection, credential, warnOnCertificateErrors), Encoding.Unicode);
                if (store) CredentialService.Store(target, credential.QualifiedUsername(), credential.Password);
                process = Process.Start(new ProcessStartInfo("mstsc.exe", CredentialService.Quote(rdpPath) + (options.AdminSession ? " /admin" : string.Empty)) { UseShellExecute = false });
                RemoteOperationLog.Write("rdp-launch", store ? "credential-stored" : "windows-prompt");
            }
            catch (Exception ex)
            {
                RemoteOperationLog.Write("rdp-launch", "failed", ex);
                CredentialService.Cleanup(target, rdpPath);
                throw;
            }
            // The session is running; if the helper cannot start, the record stays for the next
            // start of the program.
            try { StartCleanupHelper(target, rdpPath, credentialLifetimeSeconds); }
            catch (Exception ex) { RemoteOperationLog.Write("rdp-cleanup", "helper-failed", ex); }
            return process;
        }

        /// <summary>
        /// The .rdp settings for the connection. The certificate setting gives authentication
        /// level 2 (warn, the user decides) or 0 (connect without a warning).
        /// </summary>
        internal static string BuildRdpFile(ConnectionEntry connection, CredentialProfile credential, bool warnOnCertificateErrors)
        {
            RdpOptions o = connection.Options ?? new RdpOptions();
            string host = connection.Host.Trim();
            if (host.Contains(":") && !host.StartsWith("[")) host = "[" + host + "]";
            var lines = new List<string>
            {
                "screen mode id:i:" + (o.FullScreen ? 2 : 1),
                "desktopwidth:i:" + o.Width,
                "desktopheight:i:" + o.Height,
                "full address:s:" + host + ":" + (connection.Port > 0 ? connection.Port : 3389),
                "authentication level:i:" + (warnOnCertificateErrors ? 2 : 0),
                "redirectclipboard:i:" + Flag(o.RedirectClipboard),
                "redirectprinters:i:" + Flag(o.RedirectPrinters),
                "redirectsmartcards:i:" + Flag(o.RedirectSmartCards),
                "redirectcomports:i:" + Flag(o.RedirectComPorts),
                "audiomode:i:" + (o.PlayRemoteAudio ? 0 : 2),
                "audiocapturemode:i:" + Flag(o.RedirectMicrophone),
                "drivestoredirect:s:" + Drives(o),
                "camerastoredirect:s:" + (o.RedirectCameras ? "*" : string.Empty),
                "devicestoredirect:s:" + string.Join(";", new[] { o.RedirectPnPDevices ? "*" : null, o.RedirectDynamicDevices ? "DynamicDevices" : null }.Where(s => s != null))
            };
            if (credential != null && !string.IsNullOrWhiteSpace(credential.Username)) lines.Add("username:s:" + credential.QualifiedUsername());
            if (o.AdminSession) lines.Add("administrative session:i:1");
            if (!string.IsNullOrWhiteSpace(o.LoadBalanceInfo)) lines.Add("loadbalanceinfo:s:" + o.LoadBalanceInfo);
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// Drive redirection with no saved list and no later drives means every drive ("*"), as
        /// the connection dialog reads it back.
        /// </summary>
        static string Drives(RdpOptions o)
        {
            if (!o.RedirectDrives) return string.Empty;
            var drives = new List<string>(o.RedirectedDrives ?? new List<string>());
            if (drives.Count == 0 && !o.RedirectDynamicDrives) return "*";
            if (o.RedirectDynamicDrives) drives.Add("DynamicDrives");
            return string.Join(";", drives);
        }

        static int Flag(bool value) { return value ? 1 : 0; }

        /// <summary>
        /// The helper is this program's own file, found through the assembly that holds this
        /// class: under Mono the process module is the mono binary, and Mono's Process.Start runs
        /// a managed .exe through mono.
        /// </summary>
        static void StartCleanupHelper(string target, string rdpPath, int seconds)
        {
            string exe = typeof(RdpLauncher).Assembly.Location;
            using (Process.Start(new ProcessStartInfo(exe, "--cleanup-rdp " + CredentialService.Quote(target) + " " + CredentialService.Quote(rdpPath) + " " + seconds) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe) })) { }
        }
    }
}
