/*
 * Tests the user installer round trip. The admin side exports connections into an executable: the
 * setup program's bytes followed by a password-protected package and a zip of program files. The
 * setup engine reads that bundle back, validates the profile and installs the program files plus
 * an encrypted vault under Data. Each test exports under its own temporary root, installs into a
 * User subfolder and deletes the root at the end. The checks cover the registry entries, merging
 * into an existing vault, refusing wrong passwords with nothing written, and rollback when a file
 * write fails. The setup form's input checks are driven through reflection.
 */
extern alias Admin;
extern alias Installer;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using AdminConnection = Admin::PelmeVia.Remote.ConnectionEntry;
using AdminCredential = Admin::PelmeVia.Remote.CredentialProfile;
using AdminWireGuard = Admin::PelmeVia.Remote.WireGuardProfile;
using Bundles = Admin::PelmeVia.Remote.UserInstallerBundleService;
using Engine = Installer::PelmeVia.Remote.UserSetup.SetupEngine;
using InstallerVault = Installer::PelmeVia.Remote.VaultStore;

namespace PelmeVia.Tests
{
    public class InstallerTests
    {
        const string PackagePassword = "пакет-пароль-1", VaultPassword = "вход-пароль-1";
        /// <summary>
        /// A fresh GUID per instance keeps exports and installs of different tests apart.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "pelmevia-installer-" + Guid.NewGuid().ToString("N"));

        string Export()
        {
            Directory.CreateDirectory(_root);
            var connections = new List<AdminConnection>
            {
                new AdminConnection { Name = "Бухгалтерия", Host = "rdp1.example.test" },
                new AdminConnection { Name = "Склад", Host = "rdp2.example.test", Port = 3390 }
            };
            // The credential lets the vault be checked later for its password, and the second
            // connection keeps a non-default port.
            connections[0].Credentials.Add(new AdminCredential { Label = "Иван", Username = "ivan", Password = "secret", IsDefault = true });
            string path = Path.Combine(_root, "PelmeVia-Remote-профиль.exe");
            Bundles.Export(connections, new List<AdminWireGuard>(), true, PackagePassword, path);
            return path;
        }

        /// <summary>
        /// Opens the vault under the Data subfolder of the install folder, where Install writes it.
        /// </summary>
        static InstallerVault Vault(string folder) { return new InstallerVault("PelmeViaRemote.User.vault", Path.Combine(folder, "Data")); }

        [Fact]
        public void ExportWritesTheInstallerThatReadsItsBundleBack()
        {
            string path = Export();
            byte[] setup = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelmeVia.Remote.UserSetup.exe"));
            byte[] written = File.ReadAllBytes(path);
            // The export begins with a byte-exact copy of the setup program.
            Assert.Equal(setup, written.Take(setup.Length).ToArray());
            var engine = new Engine();
            Engine.Bundle bundle = engine.ReadBundle(path);
            // The setup image, the package, the zipped files and 24 further bytes must add up to
            // the exact file length, so nothing unaccounted for is appended.
            Assert.Equal(written.Length, setup.Length + bundle.Package.Length + bundle.Files.Length + 24);
            // The package uses a different magic from the vault container's.
            Assert.Equal("LSRMPK01", System.Text.Encoding.ASCII.GetString(bundle.Package, 0, 8));
            string userEdition = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserEdition");
            using (var archive = new ZipArchive(new MemoryStream(bundle.Files)))
                foreach (string file in Directory.GetFiles(userEdition, "*", SearchOption.AllDirectories))
                    using (var entry = new MemoryStream())
                    {
                        // Entry names are paths relative to UserEdition with forward slashes. A
                        // missing entry makes GetEntry return null, and the test then fails on
                        // Open.
                        archive.GetEntry(file.Substring(userEdition.Length + 1).Replace('\\', '/')).Open().CopyTo(entry);
                        Assert.Equal(File.ReadAllBytes(file), entry.ToArray());
                    }
            Assert.Equal(new[] { "Бухгалтерия", "Склад" }, engine.ValidateProfile(bundle, PackagePassword).Connections.Select(c => c.Name));
            // The bare setup program has no bundle appended and is rejected as malformed.
            Assert.Throws<InvalidDataException>(() => engine.ReadBundle(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelmeVia.Remote.UserSetup.exe")));
            Directory.Delete(_root, true);
        }

        [Fact]
        public void InstallWritesTheUserEditionVaultAndSignInEntryThenMergesIntoTheExistingVault()
        {
            var engine = new Engine();
            Engine.Bundle bundle = engine.ReadBundle(Export());
            var profile = engine.ValidateProfile(bundle, PackagePassword);
            // A rename made before installing must reach the vault unchanged.
            profile.Connections[1].Name = "Склад (мой)";
            string folder = Path.Combine(_root, "User");
            var steps = new List<string>();
            // No old vault password is given, steps.Add receives the progress messages, and a new
            // vault password is set. The test expects an empty string back.
            Assert.Equal("", engine.Install(bundle, profile, PackagePassword, "", folder, steps.Add, true, false, VaultPassword));
            Assert.True(File.Exists(Path.Combine(folder, "PelmeVia.Remote.User.exe")));
            Assert.Contains("Записываются файлы...", steps);
            bool recovered;
            // The recovered flag is not asserted.
            var document = Vault(folder).Load(VaultPassword, out recovered);
            Assert.Equal(new[] { "Бухгалтерия", "Склад (мой)" }, document.Connections.Select(c => c.Name));
            Assert.Equal("secret", document.Connections[0].Credentials[0].Password);
            // The Run value quotes the executable path and adds --windows-startup after it.
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Path.Combine(folder, "PelmeVia.Remote.User.exe") + "\" --windows-startup", run.GetValue("PelmeVia Remote User"));
            using (var user = Registry.CurrentUser.OpenSubKey(@"Software\PelmeVia\Remote\user"))
                Assert.Equal(folder, user.GetValue("InstallLocation"));

            // Again into the same folder: the existing portable vault keeps its password and the
            // user's names; the issued connections are updated, not added twice.
            profile = engine.ValidateProfile(bundle, PackagePassword);
            // Reinstalls with the old vault password and no new one.
            engine.Install(bundle, profile, PackagePassword, VaultPassword, folder, null, true, true, null);
            Assert.False(Vault(folder).IsLocalMode);
            // The count stays at two and the user's rename survives, so issued connections were
            // updated in place.
            Assert.Equal(new[] { "Бухгалтерия", "Склад (мой)" }, Vault(folder).Load(VaultPassword, out recovered).Connections.Select(c => c.Name));
            Directory.Delete(_root, true);
        }

        [Fact]
        public void WrongPackagePasswordOrOldVaultPasswordIsRefusedWithNothingWritten()
        {
            var engine = new Engine();
            Engine.Bundle bundle = engine.ReadBundle(Export());
            // A wrong package password already fails at validation, before Install runs.
            Assert.Throws<UnauthorizedAccessException>(() => engine.ValidateProfile(bundle, "другой-пароль"));
            var profile = engine.ValidateProfile(bundle, PackagePassword);
            string folder = Path.Combine(_root, "User");
            engine.Install(bundle, profile, PackagePassword, "", folder, null, false, false, VaultPassword);
            // Removing the executable makes any write by the refused install visible, because the
            // file must still be absent afterwards.
            File.Delete(Path.Combine(folder, "PelmeVia.Remote.User.exe"));
            byte[] vault = File.ReadAllBytes(Vault(folder).PathName);
            // A wrong old vault password must be refused before program files are copied and
            // before the vault changes.
            Assert.Throws<UnauthorizedAccessException>(() => engine.Install(bundle, profile, PackagePassword, "не-тот-пароль", folder, null, false, false, null));
            Assert.Equal(vault, File.ReadAllBytes(Vault(folder).PathName));
            Assert.False(File.Exists(Path.Combine(folder, "PelmeVia.Remote.User.exe")));
            Directory.Delete(_root, true);
        }

        [Fact]
        public void FailedWriteRollsBackTheProgramFilesAndTheVault()
        {
            var engine = new Engine();
            Engine.Bundle bundle = engine.ReadBundle(Export());
            var profile = engine.ValidateProfile(bundle, PackagePassword);
            string folder = Path.Combine(_root, "User");
            engine.Install(bundle, profile, PackagePassword, "", folder, null, false, false, VaultPassword);
            // Clearing the top-level files lets the final check detect any partially copied
            // program file.
            foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
            byte[] vault = File.ReadAllBytes(Vault(folder).PathName);
            string last;
            using (var archive = new ZipArchive(new MemoryStream(bundle.Files))) last = archive.Entries.Last().FullName;
            // A directory with the last zip entry's name blocks writing that file, so Install
            // fails with an IOException after it may have copied the earlier files.
            Directory.CreateDirectory(Path.Combine(folder, last));
            Assert.ThrowsAny<IOException>(() => engine.Install(bundle, profile, PackagePassword, VaultPassword, folder, null, false, false, null));
            // Rollback must restore the vault bytes, remove every copied file and leave nothing
            // but .vault files in Data.
            Assert.Equal(vault, File.ReadAllBytes(Vault(folder).PathName));
            Assert.Empty(Directory.GetFiles(folder));
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(folder, "Data")), f => !f.EndsWith(".vault"));
            Directory.Delete(_root, true);
        }

        [Fact]
        public void SetupFormRefusesMissingPackagePasswordBadNewPasswordAndMissingOldPassword()
        {
            // SetupForm is not public, so it is created through reflection with nonPublic set. Its
            // private fields and its Install click handler are then reached by name.
            using (var form = (Form)Activator.CreateInstance(typeof(Engine).Assembly.GetType("PelmeVia.Remote.UserSetup.SetupForm"), true))
            {
                Func<string, Control> field = name => (Control)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // Invokes the handler with a null sender and returns the status label's text.
                Func<string> click = () => { form.GetType().GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty }); return field("_status").Text; };
                string folder = Path.Combine(_root, "User");
                field("_folder").Text = "  " + folder + "  ";
                Assert.Equal("Введи пароль пакета.", click());
                field("_package").Text = PackagePassword;
                // Matching passwords shorter than 8 characters, and later a long password that
                // does not match the repeat, both produce the same message.
                field("_new").Text = field("_repeat").Text = "short";
                Assert.Equal("Введи и одинаково повтори новый пароль входа (не менее 8 символов).", click());
                field("_new").Text = "достаточно-длинный";
                Assert.Equal("Введи и одинаково повтори новый пароль входа (не менее 8 символов).", click());
                var engine = new Engine();
                Engine.Bundle bundle = engine.ReadBundle(Export());
                // Installing a vault into the folder first lets the form find an existing vault
                // there.
                engine.Install(bundle, engine.ValidateProfile(bundle, PackagePassword), PackagePassword, "", folder, null, false, false, VaultPassword);
                field("_folder").Text = folder;
                // The enabled field shows the form detected the vault, and leaving its password
                // empty is refused.
                Assert.True(field("_existing").Enabled);
                Assert.Equal("Введи пароль существующего переносимого хранилища.", click());
            }
            Directory.Delete(_root, true);
        }
    }
}
