/*
 * xUnit tests drive the Admin edition's vault store, package and backup services, WireGuard
 * helpers and forms directly, many through reflection on private members. The extern alias
 * separates that assembly's types from other editions' types with the same names. Each test
 * instance gets its own temporary folder, which Dispose deletes. Driver answers the modal dialogs
 * a called method opens: a WinForms timer ticks inside the modal message loop and feeds each open
 * window to the next expected step. After the UI actions, assertions reload the vault from disk
 * with a fresh VaultStore.
 */
extern alias Admin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Admin::PelmeVia.Remote;
using Xunit;

namespace PelmeVia.Tests
{
    /// <summary>
    /// The Admin edition behind its licence gate: the vault and the main window are built exactly as
    /// Program.Main builds them once LicenseGate.Ensure has returned true.
    /// </summary>
    public class AdminEditionTests : IDisposable
    {
        /// <summary>
        /// The master password for every vault created in these tests.
        /// </summary>
        const string Password = "Admin-pass-1";
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder under
        /// the temp path.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "pv-admin-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Cleanup errors are ignored so a locked file cannot fail an otherwise passing test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_folder, true); } catch { } }

        /// <summary>
        /// A new store on each call, so every Load reads what was actually written to disk.
        /// </summary>
        VaultStore Store() { return new VaultStore(AppInfo.VaultFileName, Path.Combine(_folder, "Data")); }

        static ConnectionEntry Connection(string name, params string[] users)
        {
            // The host comes from the name, for example "Office" gives "office.example.test"; each
            // user becomes a credential with password "pw-" plus the name, for example "pw-admin".
            var connection = new ConnectionEntry { Name = name, Host = name.ToLowerInvariant() + ".example.test", Group = "Main" };
            foreach (string user in users) connection.Credentials.Add(new CredentialProfile { Label = user, Username = user, Password = "pw-" + user });
            return connection;
        }

        static WireGuardProfile Tunnel(string name, string allowedIps)
        {
            string privateKey, publicKey, peerPrivate, peerPublic;
            // Two key pairs: the profile keeps its own private key, while the peer entry needs
            // only the second pair's public key.
            WireGuardKeys.Generate(out privateKey, out publicKey);
            WireGuardKeys.Generate(out peerPrivate, out peerPublic);
            var profile = new WireGuardProfile { Name = name, PrivateKey = privateKey, InterfaceAddresses = "10.8.0.2/32" };
            profile.Peers.Add(new WireGuardPeer { Name = "Peer 1", PublicKey = peerPublic, AllowedIps = allowedIps, Endpoint = "vpn.example.test:51820" });
            return profile;
        }

        /// <summary>Program.Main's first run: the new empty vault is saved before MainForm opens.</summary>
        MainForm Open(VaultDocument document)
        {
            VaultStore store = Store();
            store.Save(document, Password);
            return new MainForm(store, document, Password, false);
        }

        static object Call(object target, string name, params object[] args)
        {
            // Finds a private instance method by name alone, so the target type must have exactly
            // one method of that name.
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>The list's handle is made first: Mono keeps no selection on a list without one.</summary>
        static void Select(ListView list)
        {
            IntPtr handle = list.Handle;
            list.Items[0].Selected = true;
        }

        static bool Click(Form form, string text)
        {
            // First throws when no button carries exactly that text; returning true lets a step
            // end with this call in an && chain.
            Button button = form.Controls.OfType<Button>().First(b => b.Text == text);
            button.PerformClick();
            return true;
        }

        /// <summary>
        /// Answers the modal windows in turn: each step gets the topmost open form and returns true
        /// once it has handled it. Forms no step expects are closed after a while and reported.
        /// </summary>
        sealed class Driver
        {
            /// <summary>
            /// A WinForms timer ticks on the UI thread, so it keeps firing while ShowDialog runs
            /// its own message loop.
            /// </summary>
            readonly Timer _timer = new Timer { Interval = 40 };
            int _next, _idle;
            public string Failure;
            public bool Done { get { return _next == _steps.Length; } }
            readonly Func<Form, bool>[] _steps;

            public Driver(params Func<Form, bool>[] steps)
            {
                _steps = steps;
                _timer.Tick += delegate
                {
                    // The last visible modal form in OpenForms is the topmost dialog, the one the
                    // current step must handle.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
                    if (_next >= _steps.Length || top == null) return;
                    // A handled step moves on to the next one and resets the idle count.
                    if (_steps[_next](top)) { _next++; _idle = 0; return; }
                    // After 200 ticks of 40 ms, about eight seconds, the window is recorded and
                    // closed, so ShowDialog returns and the test can fail instead of hanging.
                    if (++_idle > 200) { Failure = "Unexpected window: " + top.GetType().Name + " " + top.Text + " " + string.Join(" | ", top.Controls.Cast<Control>().Select(c => c.Text)); top.Close(); }
                };
                _timer.Start();
            }

            /// <summary>
            /// The timer is disposed first so no further tick can act while the assertions run.
            /// </summary>
            public void Check() { _timer.Dispose(); Assert.Null(Failure); Assert.True(Done, "steps left: " + (_steps.Length - _next)); }
        }

        static bool MessageBoxClosed(Form form)
        {
            // Message boxes are recognized as forms whose type name contains "MessageBox"; any
            // other window is left for another step.
            if (!form.GetType().FullName.Contains("MessageBox")) return false;
            form.Close();
            return true;
        }

        [Fact]
        public void FirstRunUnlockAndPasswordChange()
        {
            // A store built without arguments places the vault at Data/PelmeViaRemote.vault.
            Assert.EndsWith(Path.Combine("Data", "PelmeViaRemote.vault"), new VaultStore().PathName);
            VaultStore store = Store();
            Assert.False(store.Exists);
            store.Save(new VaultDocument(), Password);
            bool restored;
            // A wrong password must throw UnauthorizedAccessException, not return an empty
            // document.
            Assert.Throws<UnauthorizedAccessException>(() => Store().Load("wrong-password", out restored));
            VaultDocument document = Store().Load(Password, out restored);
            Assert.False(restored);
            document.Connections.Add(Connection("Office", "admin"));
            // After re-encryption the old password fails and only the new one opens the vault.
            store.SaveWithNewPassword(document, "Admin-pass-2");
            Assert.Throws<UnauthorizedAccessException>(() => Store().Load(Password, out restored));
            Assert.Equal("Office", Store().Load("Admin-pass-2", out restored).Connections.Single().Name);
            // Failed attempts map to delays in seconds: 1 and 2 give 0, 3 gives 2, 4 gives 4, 9
            // gives 30.
            Assert.Equal(new[] { 0, 0, 2, 4, 30 }, new[] { 1, 2, 3, 4, 9 }.Select(MainForm.AdministratorVerificationDelaySeconds));
        }

        [Fact]
        public void ChildProfileSharesTheParentsCredentials()
        {
            var document = new VaultDocument();
            ConnectionEntry parent = Connection("Office", "admin");
            document.Connections.Add(parent);
            using (MainForm form = Open(document))
            {
                // The parent row must be selected, because CreateUserProfile works on the
                // selection.
                Select(Field<ListView>(form, "_connections"));
                var driver = new Driver(dialog => dialog is ConnectionDialog && Click(dialog, "Сохранить"));
                Call(form, "CreateUserProfile", null, EventArgs.Empty);
                driver.Check();
            }
            bool restored;
            List<ConnectionEntry> saved = Store().Load(Password, out restored).Connections;
            ConnectionEntry child = saved.Single(c => c.ParentConnectionId == parent.Id);
            Assert.Equal("Office (копия)", child.Name);
            // The child's credential points to the parent's credential id and carries the same
            // password, "pw-admin".
            Assert.Equal(saved.Single(c => c.Id == parent.Id).Credentials.Single().Id, child.Credentials.Single().ParentCredentialId);
            Assert.Equal("pw-admin", child.Credentials.Single().Password);
            // The save made by the dialog also left a file in Data/Backups.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(_folder, "Data", "Backups")));
        }

        [Fact]
        public void OnlyLaterConnectedDrivesStayUncheckedOnReopen()
        {
            ConnectionEntry connection = Connection("Office", "admin");
            // Both drive redirection options are on, yet no single drive is checked in the list.
            connection.Options.RedirectDrives = connection.Options.RedirectDynamicDrives = true;
            using (var dialog = new ConnectionDialog(connection, new string[0], new WireGuardProfile[0], null))
            {
                CheckedListBox drives = Field<CheckedListBox>(dialog, "_driveList");
                Assert.NotEmpty(drives.Items);
                Assert.Empty(drives.CheckedItems);
            }
        }

        [Fact]
        public async Task TunnelRouteWithoutWireGuardStopsBeforeTheLaunch()
        {
            var document = new VaultDocument();
            ConnectionEntry connection = Connection("Office", "admin");
            WireGuardProfile tunnel = Tunnel("VPN", "10.20.0.0/16");
            connection.WireGuardProfileId = tunnel.Id;
            document.Connections.Add(connection);
            document.WireGuardProfiles.Add(tunnel);
            using (MainForm form = Open(document))
            {
                Assert.Equal("VPN", MainForm.RouteLabel(connection, tunnel));
                var driver = new Driver(dialog => dialog is WireGuardRequiredDialog && Click(dialog, "Закрыть"));
                // The launch stops at the dialog about the missing WireGuard, so this test expects
                // no wireguard.exe on the machine; the session status records the reason.
                await (Task)Call(form, "StartConnection", connection, connection.DefaultCredential(), tunnel, true, false);
                driver.Check();
                Assert.Equal("WireGuard не установлен", form.SessionStatus(connection.Id));
            }
        }

        [Fact]
        public void PackagesLeaveSecretsOutOrCarryOnlyTheRecipientsCopy()
        {
            ConnectionEntry source = Connection("Office", "admin", "ivan");
            WireGuardProfile tunnel = Tunnel("VPN", "10.20.0.0/16");
            source.WireGuardProfileId = tunnel.Id;
            Directory.CreateDirectory(_folder);
            string plain = Path.Combine(_folder, "all.zip"), personal = Path.Combine(_folder, "ivan.lsremote");

            // The false flag exports without secrets: no credentials, no tunnel profiles and no
            // tunnel link, while the connection id stays and an issued profile id is set.
            ProfilePackageService.Export(new[] { source }, new[] { tunnel }, false, "Pkg-pass-1", plain);
            TransferDocument withoutSecrets = ProfilePackageService.Import(plain, "Pkg-pass-1");
            ConnectionEntry exported = withoutSecrets.Connections.Single();
            Assert.False(withoutSecrets.IncludesCredentials);
            Assert.Empty(exported.Credentials);
            Assert.Empty(withoutSecrets.WireGuardProfiles);
            Assert.Null(exported.WireGuardProfileId);
            Assert.Equal(source.Id, exported.Id);
            Assert.False(string.IsNullOrEmpty(exported.IssuedProfileId));

            CredentialProfile ivan = source.Credentials[1];
            // A recipient copy holding only the second credential; its id equals its
            // IssuedProfileId and stays the same for another copy of the same source and
            // credential.
            ConnectionEntry copy = ProfilePackageService.CreateRecipientCopy(source, "Office для Ивана", new[] { ivan });
            ProfilePackageService.Export(new[] { copy }, new[] { tunnel }, true, "Pkg-pass-1", personal);
            TransferDocument forIvan = ProfilePackageService.Import(personal, "Pkg-pass-1");
            ConnectionEntry received = forIvan.Connections.Single();
            Assert.Equal("Office для Ивана", received.Name);
            Assert.Equal(received.IssuedProfileId, received.Id);
            Assert.Equal(received.Id, ProfilePackageService.CreateRecipientCopy(source, "снова", new[] { ivan }).Id);
            CredentialProfile credential = received.Credentials.Single();
            Assert.Equal(new[] { "ivan", "pw-ivan" }, new[] { credential.Username, credential.Password });
            // The credential gets a new id in the copy while keeping the user name and password.
            Assert.NotEqual(ivan.Id, credential.Id);
            Assert.Equal(tunnel.PrivateKey, forIvan.WireGuardProfiles.Single().PrivateKey);
            // A wrong package password is rejected with the same exception as a wrong vault
            // password.
            Assert.Throws<UnauthorizedAccessException>(() => ProfilePackageService.Import(personal, "Pkg-pass-2"));
            // A reissue keeps the local description and placement under a parent.
            ConnectionEntry local = received.Clone(true);
            local.Description = "Заметка"; local.ParentConnectionId = source.Id;
            ConnectionEntry updated = ProfilePackageService.PreserveLocalPreferences(local, received);
            Assert.Equal(new[] { "Заметка", source.Id }, new[] { updated.Description, updated.ParentConnectionId });
        }

        [Fact]
        public void ImportConflictsAreSkippedReplacedOrCopied()
        {
            var document = new VaultDocument();
            foreach (string name in new[] { "A", "B", "C" }) document.Connections.Add(Connection(name, "admin"));
            string package = Path.Combine(_folder, "back.zip");
            Directory.CreateDirectory(_folder);
            // The clones keep the original ids and get "-new" names, so importing them conflicts
            // with every existing connection.
            List<ConnectionEntry> changed = document.Connections.Select(c => { ConnectionEntry x = c.Clone(true); x.Name += "-new"; return x; }).ToList();
            ProfilePackageService.Export(changed, true, "Pkg-pass-1", package);
            TransferDocument transfer = ProfilePackageService.Import(package, "Pkg-pass-1");
            using (MainForm form = Open(document))
            {
                // Answers the three conflicts in order (A skipped, B replaced, C copied), then
                // closes the message box that follows.
                var driver = new Driver(
                    dialog => dialog is ConflictDialog && Click(dialog, "Пропустить"),
                    dialog => dialog is ConflictDialog && Click(dialog, "Заменить"),
                    dialog => dialog is ConflictDialog && Click(dialog, "Создать копию"),
                    MessageBoxClosed);
                Call(form, "ImportTransfer", transfer);
                driver.Check();
            }
            bool restored;
            List<ConnectionEntry> saved = Store().Load(Password, out restored).Connections;
            // Skipping keeps "A", replacing takes "B-new" with B's id, and copying adds "C-new
            // (копия)" next to the untouched "C".
            Assert.Equal(new[] { "A", "B-new", "C", "C-new (копия)" }, saved.Select(c => c.Name).ToArray());
            Assert.Equal(document.Connections[1].Id, saved[1].Id);
            Assert.NotEqual(saved[2].Id, saved[3].Id);
        }

        [Fact]
        public void BackupRestoresTheVaultAndKeepsASnapshotOfTheReplacedState()
        {
            VaultStore store = Store();
            var document = new VaultDocument();
            document.Connections.Add(Connection("Office", "admin"));
            store.Save(document, Password);
            string backup = Path.Combine(_folder, "manual.lsremote-backup");
            VaultBackupService.Create(store.PathName, backup, Password);
            // Writing a backup over the vault file itself is refused.
            Assert.Throws<InvalidOperationException>(() => VaultBackupService.Create(store.PathName, store.PathName, Password));
            document.Connections.Clear();
            store.Save(document, Password);

            Assert.Throws<UnauthorizedAccessException>(() => VaultBackupService.Read(backup, "wrong-password"));
            // Restoring first saves the current, now empty, vault as an automatic snapshot in
            // Data/Backups.
            VaultBackupService.Restore(store, VaultBackupService.Read(backup, Password), Password);
            bool restored;
            Assert.Equal("Office", Store().Load(Password, out restored).Connections.Single().Name);
            string snapshot = Directory.GetFiles(Path.Combine(_folder, "Data", "Backups"), "auto-PelmeViaRemote-*.lsremote-backup").Single();
            Assert.Empty(VaultBackupService.Read(snapshot, Password).Connections);
        }

        [Fact]
        public void TunnelManagerCreatesAssignsAndUndoesAFailedSave()
        {
            var document = new VaultDocument();
            document.Connections.Add(Connection("Office", "admin"));
            VaultStore store = Store();
            store.Save(document, Password);
            bool failSave = false;
            int authorizations = 0, saves = 0;
            // Counts every save; with failSave set it returns false without writing, which
            // simulates a failed save.
            Func<bool> save = () => { saves++; if (failSave) return false; store.Save(document, Password); return true; };
            // The authorization callback always refuses and counts how often it was asked.
            using (var manager = new WireGuardProfilesDialog(document, save, owner => { authorizations++; return false; }))
            {
                string peerPrivate, peerPublic;
                WireGuardKeys.Generate(out peerPrivate, out peerPublic);
                string shownPublicKey = null;
                var driver = new Driver(dialog =>
                {
                    if (!(dialog is WireGuardProfileDialog)) return false;
                    Field<TextBox>(dialog, "_name").Text = "Office-VPN";
                    // The new profile has no key yet, so GenerateKeys asks nothing and fills both
                    // key fields.
                    Call(dialog, "GenerateKeys", null, EventArgs.Empty);
                    Field<TextBox>(dialog, "_addresses").Text = "10.8.0.2/32";
                    // The peer goes straight into the working copy, bypassing the peer dialog.
                    Field<WireGuardProfile>(dialog, "_working").Peers.Add(new WireGuardPeer { PublicKey = peerPublic, AllowedIps = "10.20.0.0/16" });
                    shownPublicKey = Field<TextBox>(dialog, "_publicKey").Text;
                    return Click(dialog, "Сохранить");
                });
                Call(manager, "AddProfile", null, EventArgs.Empty);
                driver.Check();
                WireGuardProfile profile = document.WireGuardProfiles.Single();
                // The public key the dialog showed must match one derived from the private key
                // that was saved.
                Assert.Equal(WireGuardKeys.PublicFromPrivate(profile.PrivateKey), shownPublicKey);

                ListView rows = Field<ListView>(manager, "_profiles");
                Select(rows);
                driver = new Driver(dialog => dialog is WireGuardAssignmentsDialog && Click(dialog, "Выбрать все") && Click(dialog, "Сохранить"));
                Call(manager, "AssignConnections", null, EventArgs.Empty);
                driver.Check();
                bool restored;
                Assert.Equal(profile.Id, Store().Load(Password, out restored).Connections.Single().WireGuardProfileId);
                // The RDP column counts the one assigned connection.
                Assert.Equal("1", rows.Items[0].SubItems[3].Text);

                failSave = true;
                bool keyShown = true;
                Select(rows);
                // The first step's save fails, so the editor stays open; the second step cancels
                // it.
                driver = new Driver(
                    dialog =>
                    {
                        if (!(dialog is WireGuardProfileDialog)) return false;
                        CheckBox show = Field<CheckBox>(dialog, "_showSecret");
                        show.Checked = true;
                        // keyShown stays false only if the box was unchecked again and the key is
                        // still masked.
                        keyShown = show.Checked || !Field<TextBox>(dialog, "_privateKey").UseSystemPasswordChar;
                        Field<TextBox>(dialog, "_name").Text = "Renamed";
                        return Click(dialog, "Сохранить");
                    },
                    dialog => dialog is WireGuardProfileDialog && Click(dialog, "Отмена"));
                Call(manager, "EditProfile", null, EventArgs.Empty);
                driver.Check();
                // After the failed save the original object is back in its slot, with its old
                // name.
                Assert.Same(profile, document.WireGuardProfiles.Single());
                Assert.Equal("Office-VPN", profile.Name);
                Assert.False(keyShown);
                // One authorization request: checking the box for the stored key, which was
                // refused.
                Assert.Equal(1, authorizations);
                // Three saves in total: the new profile, the assignment, and the failed rename.
                Assert.Equal(3, saves);
            }
        }

        [Fact]
        public void OverlappingWireGuardRoutesAreDetected()
        {
            WireGuardProfile office = Tunnel("Office", "10.20.0.0/16, 192.168.5.0/24");
            Assert.True(WireGuardService.RoutesOverlap(office, Tunnel("Branch", "10.20.5.0/24")));
            Assert.True(WireGuardService.RoutesOverlap(office, Tunnel("All", "0.0.0.0/0")));
            Assert.False(WireGuardService.RoutesOverlap(office, Tunnel("Other", "10.21.0.0/16, 192.168.6.0/24")));
            Assert.False(WireGuardService.RoutesOverlap(office, Tunnel("Six", "fd00::/8")));
        }

        [Fact]
        public void WireGuardIsNeverTakenFromTheWorkingDirectory()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "WireGuard"));
            // An empty wireguard.exe in a WireGuard folder of the current directory must not be
            // found.
            File.WriteAllText(Path.Combine(_folder, "WireGuard", "wireguard.exe"), "");
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _folder;
            try { Assert.Null(WireGuardService.FindExecutable()); }
            finally { Environment.CurrentDirectory = previous; }
        }

        [Fact]
        public void AutoLockWaitsForAnOpenDialogSoItsSaveIsKept()
        {
            bool locked = true;
            using (MainForm form = Open(new VaultDocument()))
            {
                var driver = new Driver(dialog =>
                {
                    if (!(dialog is ConnectionDialog)) return false;
                    Field<TextBox>(dialog, "_name").Text = "Office";
                    Field<TextBox>(dialog, "_host").Text = "office.example.test";
                    // Auto-lock triggers while the connection dialog is open; the master password
                    // must still be set, so the dialog's save can still reach the vault.
                    Call(form, "BeginAutoLock");
                    locked = Field<string>(form, "_masterPassword") == null;
                    return Click(dialog, locked ? "Отмена" : "Сохранить");
                });
                Call(form, "AddConnection", null, EventArgs.Empty);
                driver.Check();
            }
            Assert.False(locked);
            bool restored;
            Assert.Equal("Office", Store().Load(Password, out restored).Connections.Single().Name);
        }

        [Fact]
        public void ColumnOrderIncludingSessionAndWidthsSurviveARestart()
        {
            var document = new VaultDocument();
            document.Connections.Add(Connection("Office", "admin"));
            // All seven column keys, with session and wireguard included.
            string[] order = { "session", "port", "name", "server", "group", "profile", "wireguard" };
            using (MainForm form = Open(document))
            {
                ListView list = Field<ListView>(form, "_connections");
                for (int index = 0; index < order.Length; index++) list.Columns[order[index]].DisplayIndex = index;
                list.Columns["server"].Width = 333;
                // The column order is stored first, then the layout, which writes both into the
                // vault settings.
                Call(form, "SaveColumnOrder");
                Call(form, "PersistLayout");
            }
            bool restored;
            VaultDocument reopened = Store().Load(Password, out restored);
            Assert.Equal(order, reopened.Settings.ConnectionColumnOrder);
            using (var form = new MainForm(Store(), reopened, Password, false))
            {
                ListView list = Field<ListView>(form, "_connections");
                Assert.Equal(0, list.Columns["session"].DisplayIndex);
                Assert.Equal(2, list.Columns["name"].DisplayIndex);
                Assert.Equal(333, list.Columns["server"].Width);
            }

            // An order with the session column left out, and one that differs only in letter case,
            // are both kept unchanged by validation.
            foreach (string[] kept in new[] { order.Skip(1).ToArray(), new[] { "NAME", "server", "port", "group", "profile", "Session", "wireguard" } })
            {
                reopened.Settings.ConnectionColumnOrder = kept.ToList();
                ModelValidator.ValidateVault(reopened);
                Assert.Equal(kept, reopened.Settings.ConnectionColumnOrder);
            }
            // A duplicate key, an unknown key, or a repeated entry resets the order to the default
            // six columns, with no session column.
            foreach (string[] reset in new[] { new[] { "session", "session", "name", "server", "port", "group", "profile" }, new[] { "name", "server", "port", "group", "profile", "session", "other" }, new[] { "name", "server", "port", "group", "profile", "session", "wireguard", "session" } })
            {
                reopened.Settings.ConnectionColumnOrder = reset.ToList();
                ModelValidator.ValidateVault(reopened);
                Assert.Equal(new[] { "name", "server", "port", "group", "profile", "wireguard" }, reopened.Settings.ConnectionColumnOrder);
            }
        }
    }
}
