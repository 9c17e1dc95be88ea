/*
 * Tests an update wizard assembly, reached through an extern alias, both end to end and through
 * its engine's static methods. Each test gets a fresh temp folder that the constructor creates and
 * Dispose deletes. Helpers build zip packages there, hash them, and lay out an old install whose
 * Data vault must survive. The end-to-end tests run the wizard under mono with a redirected HOME
 * and then inspect files, Mono's registry files and a launch marker. Other tests call Program.Main
 * by reflection while a timer closes its dialogs, or call Engine.LoadPackage and Engine.Install
 * directly.
 */
extern alias Wizard;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;
using Engine = Wizard::PelmeVia.Remote.UpdateSetup.UpdateEngine;

namespace PelmeVia.Tests
{
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// folder.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "wizard-tests-" + Guid.NewGuid().ToString("N"));
        public WizardTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Cleanup errors are swallowed so a leftover file cannot fail a test that passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Entries are written in the given order with their names unchanged, so tests can build
        /// packages containing "..", rooted or drive-letter names.
        /// </summary>
        string Zip(string name, params KeyValuePair<string, byte[]>[] entries)
        {
            string path = Path.Combine(_dir, name);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (Stream output = archive.CreateEntry(entry.Key).Open()) output.Write(entry.Value, 0, entry.Value.Length);
            return path;
        }
        static KeyValuePair<string, byte[]> E(string name, string text) { return new KeyValuePair<string, byte[]>(name, System.Text.Encoding.UTF8.GetBytes(text)); }
        /// <summary>
        /// Returns 64 uppercase hex digits with no dashes; tests lowercase or uppercase the result
        /// to check that the hash comparison ignores case.
        /// </summary>
        static string Sha(string path) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", ""); }
        /// <summary>
        /// Simulates an existing install: an old exe plus a Data vault whose content the update
        /// must leave intact.
        /// </summary>
        string OldInstall()
        {
            string target = Path.Combine(_dir, "app");
            Directory.CreateDirectory(Path.Combine(target, "Data"));
            File.WriteAllText(Path.Combine(target, "Data", "PelmeViaRemote.User.vault"), "vault");
            File.WriteAllText(Path.Combine(target, "PelmeVia.Remote.User.exe"), "old");
            return target;
        }

        /// <summary>Runs the wizard exe with Mono as its users do, with its own HOME (per-user files and Mono's registry).</summary>
        int RunWizard(string home, params string[] args)
        {
            // Each argument is wrapped in quotes so temp paths containing spaces stay single
            // arguments.
            var info = new ProcessStartInfo("mono", "\"" + typeof(Engine).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            // Pointing HOME at the test folder puts Mono's ~/.mono registry and per-user files
            // under it; dropping the XDG variables keeps those paths derived from HOME.
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process process = Process.Start(info))
            {
                // A shown message box would block forever, so after 60 s the process is killed and
                // the test fails with a timeout.
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException("The wizard did not finish (a message box is waiting)."); }
                return process.ExitCode;
            }
        }

        [Fact]
        public void UpdatesUserEditionKeepsDataRecordsStartEntryAndLaunches()
        {
            // The new exe is compiled outside target, so finding its bytes in target proves the
            // wizard copied it.
            string target = OldInstall(), home = Path.Combine(_dir, "home"), exe = Path.Combine(_dir, "PelmeVia.Remote.User.exe");
            // The new version: a real exe that records how it was started.
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText(\"launched.txt\", \"ok \" + string.Join(\" \", a)); } }");
            // A failed compile would make the later byte comparison meaningless.
            Assert.Empty(compiled.Errors);
            // The nested lib/extra.dll checks that subfolders are created during install.
            string package = Zip("user.zip", new KeyValuePair<string, byte[]>("PelmeVia.Remote.User.exe", File.ReadAllBytes(exe)), E("lib/extra.dll", "new"));

            Assert.Equal(0, RunWizard(home, "--package", package, "--sha256", Sha(package).ToLowerInvariant(), "--edition", "user", "--target", target, "--auto-update", "true"));

            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(target, "PelmeVia.Remote.User.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "lib", "extra.dll")));
            Assert.Equal("vault", File.ReadAllText(Path.Combine(target, "Data", "PelmeViaRemote.User.vault")));
            // Mono stores each registry key as a lowercased folder holding values.xml, read here
            // as plain text.
            string registry = Path.Combine(home, ".mono", "registry", "CurrentUser", "software");
            Assert.Contains(target, File.ReadAllText(Path.Combine(registry, "pelmevia", "remote", "user", "values.xml")));
            // The quote around the exe path in the Run value appears as &quot; because values.xml
            // escapes it.
            Assert.Contains("PelmeVia.Remote.User.exe&quot; --windows-startup", File.ReadAllText(Path.Combine(registry, "microsoft", "windows", "currentversion", "run", "values.xml")));
            string launched = Path.Combine(target, "launched.txt");
            // The launch is asynchronous, so the test polls up to 100 × 200 ms = 20 s; the file
            // appears in target only if the exe was started with target as its working directory.
            for (int i = 0; i < 100 && !File.Exists(launched); i++) System.Threading.Thread.Sleep(200);
            // Nothing after "ok " means the update launch passed the exe no arguments.
            Assert.Equal("ok ", File.ReadAllText(launched));
        }

        [Fact]
        public void ElevatedHelperInstallsOnlyAndExitsZero()
        {
            string target = OldInstall(), home = Path.Combine(_dir, "home");
            string package = Zip("user.zip", E("PelmeVia.Remote.User.exe", "new"));
            // The hash is left uppercase here, the opposite of the first test.
            Assert.Equal(0, RunWizard(home, "--package", package, "--sha256", Sha(package), "--edition", "user", "--target", target, "--elevated-helper", "true"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "PelmeVia.Remote.User.exe")));
            // Shortcut, InstallLocation and launch are left to the wizard that started the helper.
            Assert.False(Directory.Exists(Path.Combine(home, ".mono")));
        }

        /// <summary>Runs Program.Main in this process; a timer closes the message box it shows.</summary>
        static string RunMainRefused(params string[] args)
        {
            // A WinForms timer ticks through the modal dialog's message loop and closes every open
            // form every 300 ms.
            var timer = new Timer { Interval = 300 };
            timer.Tick += delegate { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close(); };
            timer.Start();
            // The finally block resets ExitCode to 0 so a refusal does not become the test
            // process's own exit code.
            try
            {
                // Main is static and non-public; the string[] is wrapped in object[] so it arrives
                // as Main's single parameter.
                typeof(Engine).Assembly.GetType("PelmeVia.Remote.UpdateSetup.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
                // Refusal is reported through Environment.ExitCode rather than a return value.
                Assert.Equal(1, Environment.ExitCode);
                // "Сохранить журнал…" copies this file.
                return File.ReadAllText(Engine.DiagnosticsLogPath);
            }
            finally { timer.Dispose(); Environment.ExitCode = 0; }
        }

        [Fact]
        public void WithoutPayloadTheFullSetupRefusesWithExitCode1()
        {
            // Precondition: this build has no embedded Setup.Payload.zip, so a run without
            // arguments has nothing to install.
            Assert.Null(typeof(Engine).Assembly.GetManifestResourceStream("Setup.Payload.zip"));
            Assert.Contains("Этот мастер запускается из PelmeVia Remote", RunMainRefused());
        }

        [Fact]
        public void OddArgumentCountAndUnknownEditionAreRefusedAndLogged()
        {
            // Three arguments leave --sha256 without a value, an odd count.
            Assert.Contains("Некорректные параметры установщика.", RunMainRefused("--package", "p.zip", "--sha256"));
            // "full" is not an accepted edition, although the other arguments are well formed.
            Assert.Contains("Неверная редакция программы.", RunMainRefused("--package", "p.zip", "--sha256", "00", "--edition", "full"));
        }

        [Fact]
        public void LoadPackageChecksHashIgnoringCaseEntriesExeAndData()
        {
            var exe = E("PelmeVia.Remote.User.exe", "x");
            string good = Zip("good.zip", exe, E("sub/a.dll", "a"));
            // Keys are relative paths using the OS separator in zip order, so "sub/a.dll" becomes
            // Path.Combine("sub", "a.dll").
            var files = Engine.LoadPackage(good, Sha(good).ToLowerInvariant(), "user");
            Assert.Equal(new[] { "PelmeVia.Remote.User.exe", Path.Combine("sub", "a.dll") }, files.Select(f => f.Key));
            Assert.Equal(2, Engine.LoadPackage(good, Sha(good).ToUpperInvariant(), "user").Count);
            // Dropping the first two hex digits and appending "00" keeps the length at 64 but
            // changes the value.
            Assert.Throws<InvalidDataException>(() => Engine.LoadPackage(good, Sha(good).Substring(2) + "00", "user"));
            // The package holds the User exe, so requesting the admin edition is rejected.
            Assert.Throws<InvalidDataException>(() => Engine.LoadPackage(good, Sha(good), "admin"));
            int n = 0;
            // Every name escapes target, is rooted or drive-qualified, or points into Data in
            // either case or separator; e.g. "sub/../../evil.txt" resolves one level above target.
            foreach (string name in new[] { "../evil.txt", "sub/../../evil.txt", "/etc/evil", "\\evil", "C:/evil", "Data/PelmeViaRemote.User.vault", "data\\settings.json" })
            {
                string bad = Zip("bad" + n++ + ".zip", exe, E(name, "evil"));
                Assert.Throws<InvalidDataException>(() => Engine.LoadPackage(bad, Sha(bad), "user"));
            }
        }

        [Fact]
        public void InstallKeepsDataAndRollsBackWhenAWriteFails()
        {
            string target = OldInstall();
            File.WriteAllText(Path.Combine(target, "keep.txt"), "mine");
            var steps = new List<string>();
            // steps collects the progress messages Install reports.
            Engine.Install(new List<KeyValuePair<string, byte[]>> { E("PelmeVia.Remote.User.exe", "v2") }, target, "user", steps.Add);
            Assert.Equal("v2", File.ReadAllText(Path.Combine(target, "PelmeVia.Remote.User.exe")));
            Assert.Equal("vault", File.ReadAllText(Path.Combine(target, "Data", "PelmeViaRemote.User.vault")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "keep.txt")));
            Assert.NotEmpty(steps);

            // A folder where the last file must go makes its write fail after the exe was replaced.
            Directory.CreateDirectory(Path.Combine(target, "z.dll"));
            // Snapshots every path so the test can show that rollback leaves no trace of the
            // failed attempt.
            string before = string.Join("|", Directory.GetFileSystemEntries(target, "*", SearchOption.AllDirectories).OrderBy(p => p));
            // Order matters: the exe is replaced first, then new/deep is created, and z.dll fails
            // last because a folder already holds that name.
            var files = new List<KeyValuePair<string, byte[]>> { E("PelmeVia.Remote.User.exe", "v3"), E("new/deep/b.dll", "b"), E("z.dll", "z") };
            // ThrowsAny also accepts subclasses of IOException.
            Assert.ThrowsAny<IOException>(() => Engine.Install(files, target, "user", delegate { }));
            Assert.Equal("v2", File.ReadAllText(Path.Combine(target, "PelmeVia.Remote.User.exe")));
            // An identical listing means the created new/deep folders were removed and the exe was
            // restored to v2.
            Assert.Equal(before, string.Join("|", Directory.GetFileSystemEntries(target, "*", SearchOption.AllDirectories).OrderBy(p => p)));
        }
    }
}
