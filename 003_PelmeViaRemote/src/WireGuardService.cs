/*
 * Activation validates the profile and checks the OS and that wireguard.exe is present. It refuses
 * to start when the profile's AllowedIPs overlap those of another running tunnel. It then writes
 * the configuration encrypted to a runtime file with a narrowed ACL, installs the tunnel service
 * through an elevated wireguard.exe call, and polls until the service runs. Deactivation
 * uninstalls the service, waits for it to disappear and deletes the runtime file. The profile's
 * TunnelName names the service (WireGuardTunnel$ plus that name) as well as the runtime file, and
 * is also passed to the encryption call. Activate and Deactivate share one lock, so their
 * sequences do not interleave within this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace PelmeVia.Remote
{
    /// <summary>
    /// Runs the official WireGuard engine as a dynamically created Windows service.
    /// The bundled official executable is never modified.
    /// </summary>
    internal static class WireGuardService
    {
        public const string OfficialDownloadUrl = "https://www.wireguard.com/install/";
        /// <summary>
        /// Held by Activate and Deactivate for their whole sequence. The Core methods and the
        /// status queries take no lock themselves.
        /// </summary>
        private static readonly object OperationSync = new object();

        public static bool IsSupportedOperatingSystem
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10; }
        }

        public static string FindExecutable()
        {
            // ProgramW6432 is read separately because a 32-bit process gets the x86 folder from
            // SpecialFolder.ProgramFiles; when the variable is unset the candidate becomes a
            // relative path, which is skipped so that nothing is taken from the working directory.
            string[] candidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe"),
                Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty, "WireGuard", "wireguard.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WireGuard", "wireguard.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WireGuard", "wireguard.exe")
            };
            foreach (string candidate in candidates)
            {
                // Candidates are tried in order, so an installed copy wins over one next to the
                // application. The method returns null when none of them exists.
                if (!string.IsNullOrWhiteSpace(candidate) && Path.IsPathRooted(candidate) && File.Exists(candidate)) return candidate;
            }
            return null;
        }

        public static string EngineStatus()
        {
            string executable = FindExecutable();
            if (executable == null) return "официальный WireGuard не установлен";
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(executable);
            // Falls back to a generic "installed" text when the executable carries no file
            // version.
            return "WireGuard " + (string.IsNullOrWhiteSpace(version.FileVersion) ? "установлен" : version.FileVersion);
        }

        public static bool IsActive(WireGuardProfile profile)
        {
            if (profile == null) return false;
            // Only Running counts; a service that exists but is stopped or starting reports false.
            ServiceControllerStatus? status = ServiceStatus(profile.TunnelName());
            return status.HasValue && status.Value == ServiceControllerStatus.Running;
        }

        public static bool ServiceExists(WireGuardProfile profile)
        {
            return profile != null && ServiceStatus(profile.TunnelName()).HasValue;
        }

        public static void Activate(WireGuardProfile profile, IEnumerable<WireGuardProfile> profiles)
        {
            lock (OperationSync) ActivateCore(profile, profiles);
        }

        private static void ActivateCore(WireGuardProfile profile, IEnumerable<WireGuardProfile> profiles)
        {
            ModelValidator.ValidateWireGuardProfile(profile, true);
            if (!IsSupportedOperatingSystem) throw new PlatformNotSupportedException("Актуальный официальный WireGuard поддерживается только в Windows 10 и 11.");
            string executable = FindExecutable();
            if (executable == null) throw new FileNotFoundException("Официальный WireGuard for Windows не установлен. Установи его с wireguard.com/install/.");
            // A tunnel that is already running returns here without being reinstalled or
            // rewritten, and the overlap check below is skipped.
            if (IsActive(profile)) return;

            // A null profile list is treated as empty. Entries with the same Id, ignoring case,
            // are skipped so the profile is not compared with itself, and only running tunnels are
            // compared.
            foreach (WireGuardProfile other in profiles ?? new WireGuardProfile[0])
            {
                if (other == null || string.Equals(other.Id, profile.Id, StringComparison.OrdinalIgnoreCase)) continue;
                if (IsActive(other) && RoutesOverlap(profile, other))
                    throw new InvalidOperationException("Маршруты пересекаются с активным туннелем «" + other.Name + "». Отключи его перед запуском «" + profile.Name + "».");
            }

            // A registered service that is not running is uninstalled first, so the install below
            // starts with no service of that name.
            if (ServiceExists(profile)) RunElevated(executable, "/uninstalltunnelservice " + profile.TunnelName());
            string configurationPath = WriteProtectedConfiguration(profile);
            RunElevated(executable, "/installtunnelservice " + Quote(configurationPath));
            // Polls every 250 ms for up to 30 seconds, about 120 checks, and throws
            // TimeoutException if the service is not Running by then. The runtime file stays on
            // disk in that case.
            WaitForStatus(profile.TunnelName(), true, 30000);
        }

        public static void Deactivate(WireGuardProfile profile)
        {
            lock (OperationSync) DeactivateCore(profile);
        }

        private static void DeactivateCore(WireGuardProfile profile)
        {
            if (profile == null) return;
            string executable = FindExecutable();
            if (ServiceExists(profile))
            {
                // A missing executable matters only when there is a service to remove; otherwise
                // the method just deletes the runtime file.
                if (executable == null) throw new FileNotFoundException("wireguard.exe не найден; невозможно удалить службу туннеля.");
                RunElevated(executable, "/uninstalltunnelservice " + profile.TunnelName());
                WaitForStatus(profile.TunnelName(), false, 20000);
            }
            string configurationPath = ConfigurationPath(profile);
            // Deletion failures are swallowed, so deactivation completes once the service is gone
            // even if the file remains.
            try { if (File.Exists(configurationPath)) File.Delete(configurationPath); } catch { }
        }

        internal static string WriteProtectedConfiguration(WireGuardProfile profile)
        {
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "WireGuardRuntime");
            Directory.CreateDirectory(directory);
            string path = ConfigurationPath(profile);
            // The plaintext bytes are cleared in finally whether encryption or writing succeeds or
            // throws.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(profile.BuildConfiguration());
            byte[] protectedBytes = null;
            try
            {
                // The tunnel name is passed to ProtectForMachine as its second argument; the same
                // name also forms the file name.
                protectedBytes = WireGuardDpapi.ProtectForMachine(bytes, profile.TunnelName());
                File.WriteAllBytes(path, protectedBytes);
                // The ACL is narrowed only after the write, and RestrictFile ignores its own
                // failures.
                RestrictFile(path);
                return path;
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
        }

        internal static string ConfigurationPath(WireGuardProfile profile)
        {
            // For a tunnel named office, the path is the base directory plus
            // Data\WireGuardRuntime\office.conf.dpapi. Only WriteProtectedConfiguration creates
            // the directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "WireGuardRuntime", profile.TunnelName() + ".conf.dpapi");
        }

        internal static bool RoutesOverlap(WireGuardProfile first, WireGuardProfile second)
        {
            // One overlapping pair of networks is enough for the profiles to overlap. ParseRoutes
            // drops entries it cannot parse, so a profile left with no networks never conflicts.
            foreach (IpNetwork left in ParseRoutes(first))
                foreach (IpNetwork right in ParseRoutes(second))
                    if (left.Overlaps(right)) return true;
            return false;
        }

        private static IEnumerable<IpNetwork> ParseRoutes(WireGuardProfile profile)
        {
            if (profile == null) yield break;
            foreach (string item in profile.AllowedIpValues())
            {
                string[] parts = WireGuardProfile.NormalizeList(item).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    IpNetwork network;
                    if (IpNetwork.TryParse(part.Trim(), out network)) yield return network;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until the elevated process exits, and turns a non-zero exit
        /// code into InvalidOperationException.
        /// </summary>
        private static void RunElevated(string executable, string arguments)
        {
            try
            {
                // The runas verb needs UseShellExecute and asks Windows for elevation before
                // wireguard.exe starts.
                var startInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("WireGuard завершил операцию с кодом " + process.ExitCode + ".");
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Native error 1223 is treated as the user declining elevation, as the message
                // says. It is raised as OperationCanceledException so callers can tell it apart;
                // other Win32 errors are rethrown unchanged.
                if (ex.NativeErrorCode == 1223) throw new OperationCanceledException("Запуск WireGuard отменён пользователем.", ex);
                throw;
            }
        }

        private static ServiceControllerStatus? ServiceStatus(string tunnelName)
        {
            // A missing service and a failed query both yield null, which callers read as the
            // service not existing.
            string serviceName = "WireGuardTunnel$" + tunnelName;
            try { using (var service = new ServiceController(serviceName)) return service.Status; }
            catch (InvalidOperationException) { return null; }
            catch (System.ComponentModel.Win32Exception) { return null; }
            // Mono has no service control; there the status cannot be queried either.
            catch (NotImplementedException) { return null; }
        }

        private static void WaitForStatus(string tunnelName, bool shouldExistAndRun, int timeoutMilliseconds)
        {
            var started = Stopwatch.StartNew();
            while (started.ElapsedMilliseconds < timeoutMilliseconds)
            {
                ServiceControllerStatus? status = ServiceStatus(tunnelName);
                if (shouldExistAndRun && status.HasValue && status.Value == ServiceControllerStatus.Running) return;
                // For removal, only the service disappearing counts; a stopped but still
                // registered service keeps the loop waiting.
                if (!shouldExistAndRun && !status.HasValue) return;
                Thread.Sleep(250);
            }
            throw new System.TimeoutException(shouldExistAndRun ? "Туннель WireGuard не перешёл в состояние «Работает»." : "Служба туннеля WireGuard не была удалена.");
        }

        private static void RestrictFile(string path)
        {
            try
            {
                var security = new System.Security.AccessControl.FileSecurity();
                // Inheritance is turned off and inherited rules are dropped, so only the entries
                // added below apply: full control for LocalSystem, built-in Administrators and the
                // current user.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
                if (currentUser != null) security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(currentUser, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                // Any failure in this block is swallowed, and the file keeps the permissions it
                // was created with.
                File.SetAccessControl(path, security);
            }
            catch { }
        }

        private static string Quote(string value)
        {
            // Embedded double quotes are removed rather than escaped, then the value is wrapped in
            // quotes, so a path containing spaces reaches wireguard.exe as one argument.
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        /// <summary>
        /// Holds an address as raw bytes (4 for IPv4, 16 for IPv6) plus a prefix length in bits.
        /// </summary>
        private sealed class IpNetwork
        {
            private readonly byte[] _address;
            private readonly int _prefix;

            private IpNetwork(byte[] address, int prefix) { _address = address; _prefix = prefix; }

            public static bool TryParse(string value, out IpNetwork network)
            {
                network = null;
                string[] parts = (value ?? string.Empty).Split('/');
                System.Net.IPAddress address;
                int prefix;
                if (parts.Length != 2 || !System.Net.IPAddress.TryParse(parts[0], out address) || !int.TryParse(parts[1], out prefix)) return false;
                byte[] bytes = address.GetAddressBytes();
                // The prefix must fit the address family: 0 to 32 for IPv4, 0 to 128 for IPv6.
                if (prefix < 0 || prefix > bytes.Length * 8) return false;
                network = new IpNetwork(bytes, prefix);
                return true;
            }

            public bool Overlaps(IpNetwork other)
            {
                // An IPv4 network and an IPv6 network never overlap, because their byte lengths
                // differ.
                if (other == null || _address.Length != other._address.Length) return false;
                int bits = Math.Min(_prefix, other._prefix);
                int fullBytes = bits / 8;
                for (int index = 0; index < fullBytes; index++) if (_address[index] != other._address[index]) return false;
                int remainder = bits % 8;
                if (remainder == 0) return true;
                // 0xFF shifted left by 4 is 0xFF0; ANDing it with a byte keeps only the low eight
                // bits, 0xF0, which are the top remainder bits.
                int mask = 0xFF << (8 - remainder);
                return (_address[fullBytes] & mask) == (other._address[fullBytes] & mask);
            }
        }
    }
}
