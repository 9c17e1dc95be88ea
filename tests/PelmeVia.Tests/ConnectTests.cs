/*
 * Tests the remote desktop launch path against stub mstsc and cmdkey programs placed first on
 * PATH. The constructor points PATH, the stubs' record folder and XDG_DATA_HOME into a temporary
 * folder unique to each test instance, and Dispose puts back every variable it changed. Launch
 * must store a credential in the stub cmdkey's JSON record, write one .rdp file under Sessions and
 * start mstsc with it, and a cleanup helper later removes both. Other tests check the .rdp text
 * built from options, recovery of overdue cleanup records, and rollback when mstsc cannot start.
 */
extern alias Admin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ConnectionEntry = Admin::PelmeVia.Remote.ConnectionEntry;
using CredentialProfile = Admin::PelmeVia.Remote.CredentialProfile;
using CredentialService = Admin::PelmeVia.Remote.CredentialService;
using RdpLauncher = Admin::PelmeVia.Remote.RdpLauncher;

namespace PelmeVia.Tests
{
    /// <summary>
    /// Connecting with the stand-ins of stubs/ (mstsc.exe, cmdkey.exe) first on PATH, their
    /// records and %LocalAppData% (XDG_DATA_HOME under Mono) in a temporary folder.
    /// </summary>
    public class ConnectTests : IDisposable
    {
        /// <summary>
        /// Resolved from the test assembly's own folder: four levels up, then into stubs.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ConnectTests).Assembly.Location), "..", "..", "..", "..", "stubs"));
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder and the
        /// stub records never mix between tests.
        /// </summary>
        readonly string _temp = Path.Combine(Path.GetTempPath(), "pv-connect-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the value each variable had before its first change. A null entry means the
        /// variable was unset, and SetEnvironmentVariable with null removes it again on restore.
        /// </summary>
        readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public ConnectTests()
        {
            Directory.CreateDirectory(_temp);
            // Prepending lets the stub mstsc.exe and cmdkey.exe win the PATH search over any other
            // copies.
            Set("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The stubs write cmdkey.json and mstsc.log here, and Store and the launch test read
            // them back.
            Set("PELMEVIA_STUB_DIR", _temp);
            // Read by the stub mstsc. The launch test needs that process still running when its
            // log appears and exited within 10 s.
            Set("PELMEVIA_MSTSC_SECONDS", "3");
            // Moves the per-user data folder, so the Sessions path below lands inside the
            // temporary folder.
            Set("XDG_DATA_HOME", Path.Combine(_temp, "data"));
        }

        void Set(string name, string value)
        {
            // Only the first call records the original. The recovery test calls Set for PATH
            // again, and Dispose still restores the value from before the constructor ran.
            if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (var pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            // Errors are ignored so that a failed cleanup never fails the test.
            try { Directory.Delete(_temp, true); } catch { }
        }

        string Sessions { get { return Path.Combine(_temp, "data", "PelmeVia", "Remote", "Sessions"); } }
        /// <summary>
        /// Empty until the stub cmdkey has written its record, so Contains and DoesNotContain
        /// checks also work before anything is stored.
        /// </summary>
        string Store { get { return File.Exists(Path.Combine(_temp, "cmdkey.json")) ? File.ReadAllText(Path.Combine(_temp, "cmdkey.json")) : string.Empty; } }

        static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 150 times at 100 ms intervals, about 15 s. It then evaluates the
            // condition once more, so the result reflects the final state even when the loop ran
            // out.
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        static ConnectionEntry Connection()
        {
            var connection = new ConnectionEntry { Name = "Офис", Host = "127.0.0.1", Port = 3390 };
            // The password holds a space, a double quote and a backslash, so the store assertions
            // prove that both characters are escaped in the JSON record.
            connection.Credentials.Add(new CredentialProfile { Label = "Иван", Username = "ivan", Domain = "CORP", Password = "p \"w\\1" });
            return connection;
        }

        [Fact]
        public void LaunchStoresCredentialStartsMstscWithRdpFileAndHelperRemovesBoth()
        {
            var connection = Connection();
            connection.Options.AdminSession = true;
            // The 2 is the cleanup delay that the helper waits before removing the credential and
            // the .rdp file, as checked below.
            using (Process mstsc = RdpLauncher.Launch(connection, connection.DefaultCredential(), 2, true))
            {
                // The credential target is TERMSRV/ followed by the host alone, without the port.
                Assert.Contains("\"TERMSRV/127.0.0.1\"", Store);
                // Domain and user are joined as CORP\ivan, and JSON doubles the backslash.
                Assert.Contains("\"user\": \"CORP\\\\ivan\"", Store);
                Assert.Contains("\"password\": \"p \\\"w\\\\1\"", Store);
                // Single fails unless exactly one .rdp file exists, so a leftover session file
                // would break this test.
                string rdp = Directory.GetFiles(Sessions, "*.rdp").Single();
                Assert.True(WaitFor(() => File.Exists(Path.Combine(_temp, "mstsc.log"))));
                string log = File.ReadAllText(Path.Combine(_temp, "mstsc.log"));
                // AdminSession becomes a /admin argument after the .rdp path.
                Assert.Contains("args: " + rdp + " /admin", log);
                Assert.Contains("full address:s:127.0.0.1:3390", log);
                Assert.Contains("username:s:CORP\\ivan", log);
                // The process is still alive, so Launch returned without waiting for mstsc to
                // exit.
                Assert.False(mstsc.HasExited);
                // The real "--cleanup-rdp" helper (PelmeVia.Remote.exe) removes both after 2 s.
                Assert.True(WaitFor(() => !Store.Contains("TERMSRV") && Directory.GetFiles(Sessions).Length == 0));
                Assert.True(mstsc.WaitForExit(10000));
            }
        }

        [Fact]
        public void RdpFileMapsOptionsAdminSessionAndCertificateSetting()
        {
            var connection = Connection();
            var o = connection.Options;
            // Default options with no credential. Empty values are matched together with the
            // trailing \r so an empty list cannot be confused with a filled one.
            string plain = RdpLauncher.BuildRdpFile(connection, null, false);
            foreach (string line in new[] { "screen mode id:i:2", "desktopwidth:i:1280", "desktopheight:i:800", "authentication level:i:0",
                "redirectclipboard:i:1", "redirectprinters:i:1", "redirectsmartcards:i:0", "audiomode:i:2", "audiocapturemode:i:0",
                "drivestoredirect:s:\r", "camerastoredirect:s:\r", "devicestoredirect:s:\r" })
                Assert.Contains(line, plain);
            // Without a credential no username line is written, and an unset AdminSession or
            // LoadBalanceInfo writes no line at all.
            Assert.DoesNotContain("username:s:", plain);
            Assert.DoesNotContain("administrative session", plain);
            Assert.DoesNotContain("loadbalanceinfo", plain);

            o.FullScreen = false; o.PlayRemoteAudio = true; o.RedirectMicrophone = true; o.RedirectComPorts = true; o.RedirectCameras = true;
            o.RedirectDrives = true; o.RedirectPnPDevices = true; o.RedirectDynamicDevices = true; o.AdminSession = true;
            o.LoadBalanceInfo = "tsv://MS Terminal Services Plugin.1.office";
            // An IPv6 literal must be bracketed before the port is appended, giving full
            // address:s:[::1]:3390.
            connection.Host = "::1";
            // With true as the third argument the authentication level is 2, where false gave 0.
            string all = RdpLauncher.BuildRdpFile(connection, connection.DefaultCredential(), true);
            // Playing remote audio maps to audiomode 0, and dynamic devices append ;DynamicDevices
            // to the * device list.
            foreach (string line in new[] { "screen mode id:i:1", "full address:s:[::1]:3390", "authentication level:i:2", "audiomode:i:0",
                "audiocapturemode:i:1", "redirectcomports:i:1", "camerastoredirect:s:*", "drivestoredirect:s:*\r",
                "devicestoredirect:s:*;DynamicDevices", "username:s:CORP\\ivan", "administrative session:i:1",
                "loadbalanceinfo:s:tsv://MS Terminal Services Plugin.1.office" })
                Assert.Contains(line, all);
            // Listed drives replace the * wildcard. They are joined with semicolons, and
            // DynamicDrives is added last.
            o.RedirectedDrives.AddRange(new[] { "C:\\", "D:\\" }); o.RedirectDynamicDrives = true;
            Assert.Contains("drivestoredirect:s:C:\\;D:\\;DynamicDrives\r", RdpLauncher.BuildRdpFile(connection, null, true));
        }

        [Fact]
        public void RecoveryCleansOnlyOverdueRecordsAndKeepsRecordWhenCmdkeyCannotRun()
        {
            // A delay of 0 makes this session overdue at once, while 600 keeps the second one
            // pending. The returned session path has a .cleanup sibling that holds the record.
            string overdue = CredentialService.BeginSession("TERMSRV/a", 0);
            string running = CredentialService.BeginSession("TERMSRV/b", 600);
            foreach (string path in new[] { overdue, running }) File.WriteAllText(path, "full address:s:x");
            CredentialService.Store("TERMSRV/a", "u", "p");
            CredentialService.Store("TERMSRV/b", "u", "p");
            // With PATH holding only the temporary folder, cmdkey cannot be found, so recovery
            // cannot delete the credential.
            Set("PATH", _temp);
            CredentialService.RecoverAbandonedCleanups();
            // The overdue record survives the failed attempt, so a later recovery can retry it.
            Assert.True(File.Exists(Path.ChangeExtension(overdue, ".cleanup")));
            // Restores a PATH on which cmdkey resolves again.
            Set("PATH", _saved["PATH"] + Path.PathSeparator + Stubs);
            CredentialService.RecoverAbandonedCleanups();
            // Only the overdue target is removed. The pending session keeps its credential, its
            // session file and its .cleanup record.
            Assert.DoesNotContain("TERMSRV/a", Store);
            Assert.Contains("TERMSRV/b", Store);
            Assert.Equal(new[] { running, Path.ChangeExtension(running, ".cleanup") }.OrderBy(p => p), Directory.GetFiles(Sessions).OrderBy(p => p));
            // A delay of 0 runs the cleanup for the pending session immediately, leaving an empty
            // JSON object and no files in Sessions.
            CredentialService.CleanupAfterDelay("TERMSRV/b", running, 0);
            Assert.Equal("{}", Store);
            Assert.Empty(Directory.GetFiles(Sessions));
        }

        [Fact]
        public void FailedMstscStartRemovesCredentialAndRdpFile()
        {
            // A folder holding only cmdkey keeps credential storing working while mstsc cannot be
            // found on PATH.
            string onlyCmdkey = Path.Combine(_temp, "bin");
            Directory.CreateDirectory(onlyCmdkey);
            File.Copy(Path.Combine(Stubs, "cmdkey.exe"), Path.Combine(onlyCmdkey, "cmdkey.exe"));
            // chmod marks the copy executable so it can be started as a process on Unix.
            Process.Start("chmod", "+x " + Path.Combine(onlyCmdkey, "cmdkey.exe")).WaitForExit();
            Set("PATH", onlyCmdkey + Path.PathSeparator + _saved["PATH"]);
            var connection = Connection();
            // The 60-second cleanup delay is far too long for the helper to act, so the empty
            // store below can only come from Launch's own handling of the failed start.
            Assert.ThrowsAny<Exception>(() => RdpLauncher.Launch(connection, connection.DefaultCredential(), 60, true));
            Assert.Equal("{}", Store);
            Assert.Empty(Directory.GetFiles(Sessions));
        }
    }
}
