/*
 * Tests the User edition's Program.OpenVault and MainForm against a VaultStore in a temp folder of
 * their own, which Dispose deletes. Modal dialogs are answered by Answers, a WinForms timer on the
 * test thread that records each dialog's type and lets a callback fill it. Private MainForm
 * handlers and fields are reached by reflection through Call and Field, so renaming them breaks
 * these tests. Results are checked by loading the vault from disk again, with the password or with
 * LoadLocal for local mode, and one test imports packages exported by the Admin edition.
 */
extern alias User;
extern alias Admin;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;
using U = User::PelmeVia.Remote;
using AdminEntry = Admin::PelmeVia.Remote.ConnectionEntry;
using AdminCredential = Admin::PelmeVia.Remote.CredentialProfile;
using AdminPackages = Admin::PelmeVia.Remote.ProfilePackageService;

namespace PelmeVia.Tests
{
    /// <summary>The User edition (002) as Program and MainForm join it; local vault mode needs stubs/seed-machine-guid.sh (test.sh runs it).</summary>
    public class UserEditionTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new instance for each test, so each test gets its own folder and vault
        /// file.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "pv-user-" + Guid.NewGuid().ToString("N"));
        readonly U.VaultStore _store;

        public UserEditionTests() { _store = new U.VaultStore(U.AppInfo.VaultFileName, _folder); }
        public void Dispose() { try { Directory.Delete(_folder, true); } catch { } }

        /// <summary>Answers every modal window the code opens, from a timer on the test's own thread, and records their types.</summary>
        sealed class Answers : IDisposable
        {
            /// <summary>
            /// This is the System.Windows.Forms Timer, so Tick runs on the test thread inside the
            /// modal loops of the dialogs it answers.
            /// </summary>
            readonly Timer _timer = new Timer { Interval = 50 };
            readonly HashSet<Form> _handled = new HashSet<Form>();
            public readonly List<string> Seen = new List<string>();
            /// <summary>
            /// answer receives the form and the 1-based count of modal windows seen so far, and
            /// returns true when it has answered the form itself; false leaves the default Yes.
            /// </summary>
            public Answers(Func<Form, int, bool> answer)
            {
                _timer.Tick += delegate
                {
                    // The open forms are copied first because answering a form closes it, which
                    // changes OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                        if (form.Modal && form.Visible && _handled.Add(form))
                        {
                            // Only the three named dialog types keep their names; every other
                            // modal window is recorded as "MessageBox".
                            Seen.Add(form is U.PasswordDialog || form is U.AccessModeDialog || form is U.ConnectionNameDialog ? form.GetType().Name : "MessageBox");
                            // An unknown window (a message box) is answered Yes/OK.
                            if (!answer(form, Seen.Count)) form.DialogResult = DialogResult.Yes;
                        }
                };
                _timer.Start();
            }
            public void Dispose() { _timer.Dispose(); }
        }

        /// <summary>
        /// The same text goes into every TextBox, so a password and its confirmation match;
        /// returning true lets a caller end a &amp;&amp; chain with this call.
        /// </summary>
        static bool Enter(Form form, string text)
        {
            foreach (TextBox box in form.Controls.OfType<TextBox>()) box.Text = text;
            form.AcceptButton.PerformClick();
            return true;
        }

        /// <summary>
        /// The second radio button selects local mode and the first selects password mode, as the
        /// vault header and IsLocalMode checks in the first test show.
        /// </summary>
        static bool Mode(Form form, bool local)
        {
            form.Controls.OfType<RadioButton>().ElementAt(local ? 1 : 0).Checked = true;
            form.AcceptButton.PerformClick();
            return true;
        }

        /// <summary>
        /// Looks up a non-public method by name alone, so an overloaded name would make GetMethod
        /// throw; handlers take (null, EventArgs.Empty) as if raised by an event.
        /// </summary>
        static object Call(U.MainForm form, string method, params object[] args)
        {
            return typeof(U.MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(form, args);
        }

        static T Field<T>(U.MainForm form, string name)
        {
            return (T)typeof(U.MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Each connection has one default credential and a support contact that the details test
        /// looks for.
        /// </summary>
        static U.ConnectionEntry Connection(string name, string host)
        {
            var connection = new U.ConnectionEntry { Name = name, Host = host, SupportContact = "help@example.test" };
            connection.Credentials.Add(new U.CredentialProfile { Label = "Основной", Username = "ivanov", Password = "Secret-1", IsDefault = true });
            return connection;
        }

        /// <summary>
        /// The document is saved before MainForm is built so the vault exists on disk; DoEvents
        /// lets the shown form finish layout before the test acts.
        /// </summary>
        U.MainForm Open(string password, params U.ConnectionEntry[] connections)
        {
            var document = new U.VaultDocument();
            document.Connections.AddRange(connections);
            _store.Save(document, password);
            var form = new U.MainForm(_store, document, password, false);
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void StartCreatesTheVaultInEitherModeAndReopensIt()
        {
            string password;
            // In local mode no password is asked; the file then starts with the 8 ASCII bytes
            // "LSRLOC01".
            using (new Answers((form, n) => Mode(form, true)))
                Assert.NotNull(U.Program.OpenVault(_store, out password));
            Assert.Equal("LSRLOC01", Encoding.ASCII.GetString(File.ReadAllBytes(_store.PathName), 0, 8));
            string reopened;
            // Reopening a local vault opens no dialog and returns the same password that was
            // generated at creation.
            var silent = new Answers((form, n) => false);
            using (silent) Assert.NotNull(U.Program.OpenVault(_store, out reopened));
            Assert.Empty(silent.Seen);
            Assert.Equal(password, reopened);

            // The spare .bak is deleted too, so the next OpenVault creates a new vault instead of
            // restoring the old one.
            File.Delete(_store.PathName); File.Delete(_store.PathName + ".bak");
            using (new Answers((form, n) => form is U.AccessModeDialog ? Mode(form, false) : Enter(form, "Пароль-12345")))
                Assert.NotNull(U.Program.OpenVault(_store, out password));
            Assert.False(_store.IsLocalMode);
            // A wrong password is refused with a message and asked again.
            var unlock = new Answers((form, n) => form is U.PasswordDialog && Enter(form, n == 1 ? "неверный" : "Пароль-12345"));
            using (unlock) Assert.NotNull(U.Program.OpenVault(_store, out reopened));
            Assert.Equal(new[] { "PasswordDialog", "MessageBox", "PasswordDialog" }, unlock.Seen);
            Assert.Equal("Пароль-12345", reopened);
        }

        [Fact]
        public void WindowsStartupNeverConnectsAutomatically()
        {
            // Only the second case returns true: first argument false, second true and a third
            // argument of exactly 1; a first argument of true refuses even then.
            Assert.False(U.UserStartupMode.AllowAutomaticConnection(true, true, 1));
            Assert.True(U.UserStartupMode.AllowAutomaticConnection(false, true, 1));
            Assert.False(U.UserStartupMode.AllowAutomaticConnection(false, true, 2));
            Assert.False(U.UserStartupMode.AllowAutomaticConnection(false, false, 1));
        }

        [Fact]
        public void AutoConnectFindsTheTunnelWhateverTheCaseOfItsIdAndStartsItFirst()
        {
            var tunnel = new U.WireGuardProfile { Name = "VPN" };
            U.ConnectionEntry connection = Connection("Склад", "rdp1.example.test");
            // The reference is uppercased while the tunnel keeps its own Id, so the lookup has to
            // ignore case to find the tunnel.
            connection.WireGuardProfileId = tunnel.Id.ToUpperInvariant();
            var document = new U.VaultDocument { Settings = { AutoConnectSingle = true } };
            document.Connections.Add(connection);
            document.WireGuardProfiles.Add(tunnel);
            var form = new U.MainForm(_store, document, "Пароль-12345", false);
            var seen = new List<string>();
            // Every window is recorded and answered OK; the form is never shown, and the handler
            // is called as if an event had raised it.
            using (new Answers((f, n) => { seen.Add(f.GetType().Name); f.DialogResult = DialogResult.OK; return true; }))
                Call(form, "AutoConnectSingle", null, EventArgs.Empty);
            // The countdown, then the tunnel: WireGuard is not installed here.
            Assert.Equal(new[] { "Form", "WireGuardRequiredDialog" }, seen);
            // The connection's session state keeps the reason the tunnel could not start, keyed by
            // the connection id.
            Assert.Equal("WireGuard не установлен", Field<Dictionary<string, string>>(form, "_sessionStates")[connection.Id]);
            form.Dispose();
        }

        [Fact]
        public void ImportUpdatesTheIssuedConnectionKeepingLocalNameAndAddsTheNewOne()
        {
            var issued = new AdminEntry { Name = "Бухгалтерия", Host = "rdp1.example.test" };
            issued.Credentials.Add(new AdminCredential { Label = "Основной", Username = "ivanov", Password = "Secret-1", IsDefault = true });
            // Import accepts both the .lsremote and the .zip name for the same package format.
            string first = Path.Combine(_folder, "first.lsremote"), second = Path.Combine(_folder, "second.zip");
            Directory.CreateDirectory(_folder);
            AdminPackages.Export(new[] { issued }, true, "Package-123", first);
            issued.Host = "rdp2.example.test";
            // The second package changes the first entry's host and adds another entry with the
            // same name but another host.
            AdminPackages.Export(new[] { issued, new AdminEntry { Name = "Бухгалтерия", Host = "rdp3.example.test" } }, true, "Package-123", second);

            var form = Open("Пароль-12345");
            using (new Answers((f, n) => false))
            {
                Call(form, "ImportTransfer", U.ProfilePackageService.Import(first, "Package-123"));
                var document = Field<U.VaultDocument>(form, "_document");
                // Local changes between the imports; after the second import the name and
                // favourite stay and only Host follows the package, so the entry is not matched by
                // name.
                document.Connections[0].Name = "Моя бухгалтерия"; document.Connections[0].IsFavorite = true;
                Call(form, "ImportTransfer", U.ProfilePackageService.Import(second, "Package-123"));
            }
            form.Close(); form.Dispose();
            // Opening a package with the wrong password throws UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => U.ProfilePackageService.Import(second, "wrong"));
            bool restored;
            var saved = _store.Load("Пароль-12345", out restored).Connections;
            Assert.Equal(2, saved.Count);
            Assert.Equal("Моя бухгалтерия", saved[0].Name);
            Assert.True(saved[0].IsFavorite);
            Assert.Equal("rdp2.example.test", saved[0].Host);
            Assert.Equal("Бухгалтерия", saved[1].Name);
        }

        [Fact]
        public void RenameFavouriteDetailsAndDeleteAreSaved()
        {
            var form = Open("Пароль-12345", Connection("Склад", "rdp1.example.test"), Connection("Офис", "rdp2.example.test"));
            var list = Field<ListView>(form, "_connections");
            // EndsWith lets the match succeed even if the item text carries a prefix before the
            // name.
            Func<string, ListViewItem> select = name => { var item = list.Items.Cast<ListViewItem>().First(i => i.Text.EndsWith(name)); item.Selected = true; return item; };
            select("Склад");
            using (new Answers((f, n) => { f.Controls.OfType<TextBox>().Single().Text = "Мой склад"; f.AcceptButton.PerformClick(); return true; }))
                Call(form, "RenameConnection", null, EventArgs.Empty);
            select("Мой склад");
            // The menu item is chosen by index, so reordering the context menu breaks this step.
            form.ContextMenuStrip.Items[2].PerformClick(); // "Избранное"
            Assert.Contains("Поддержка: help@example.test", (string)Call(form, "PublicConnectionDetails", Field<U.VaultDocument>(form, "_document").Connections[0]));
            select("Офис");
            var confirm = new Answers((f, n) => false);
            // Delete asks for confirmation once; the box is answered Yes by default, and only "Мой
            // склад" remains saved.
            using (confirm) Call(form, "DeleteConnection", null, EventArgs.Empty);
            Assert.Equal(new[] { "MessageBox" }, confirm.Seen);
            form.Close(); form.Dispose();
            bool restored;
            var saved = _store.Load("Пароль-12345", out restored).Connections.Single();
            Assert.Equal("Мой склад", saved.Name);
            Assert.True(saved.IsFavorite);
        }

        [Fact]
        public void PasswordChangeSignInModeAndLock()
        {
            var form = Open("Пароль-12345", Connection("Склад", "rdp1.example.test"), Connection("Офис", "rdp2.example.test"));
            // The mode dialog keeps password mode; the first password window gets the current
            // password and the later ones the new password.
            using (new Answers((f, n) => f is U.AccessModeDialog ? Mode(f, false) : f is U.PasswordDialog && Enter(f, n == 1 ? "Пароль-12345" : "Новый-пароль-2")))
                Call(form, "ChangePassword", null, EventArgs.Empty);
            bool restored;
            // After the change the old password no longer opens the file.
            Assert.Throws<UnauthorizedAccessException>(() => _store.Load("Пароль-12345", out restored));
            // Locking hides the list until the vault opens again with the current password.
            var unlock = new Answers((f, n) => f is U.PasswordDialog && Enter(f, n == 1 ? "Пароль-12345" : "Новый-пароль-2"));
            // Unlocking with the old password fails with a message, then the new one opens; the
            // list is visible again afterwards.
            using (unlock) Call(form, "LockApplication");
            Assert.Equal(new[] { "PasswordDialog", "MessageBox", "PasswordDialog" }, unlock.Seen);
            Assert.True(Field<ListView>(form, "_connections").Visible);
            Assert.Equal("Заблокировать", form.Controls.Find("LockApplicationButton", true).Single().Text);
            // Switching to local mode asks for the current password, and the lock button then
            // locks the PC instead of the application.
            using (new Answers((f, n) => f is U.AccessModeDialog ? Mode(f, true) : f is U.PasswordDialog && Enter(f, "Новый-пароль-2")))
                Call(form, "ChangePassword", null, EventArgs.Empty);
            Assert.True(_store.IsLocalMode);
            Assert.Equal("Блокировка ПК", form.Controls.Find("LockApplicationButton", true).Single().Text);
            form.Close(); form.Dispose();
            string password;
            // Both connections survive the switch and open through LoadLocal without a password.
            Assert.Equal(2, _store.LoadLocal(out password, out restored).Connections.Count);
        }

        [Fact]
        public void OneConnectionShowsTheTileUntilTheNormalWindowIsChosen()
        {
            var form = Open("Пароль-12345", Connection("Склад", "rdp1.example.test"));
            // With one connection the window is a borderless 112 x 112 tile showing the connection
            // name.
            var tile = form.Controls.OfType<U.DesktopConnectionIcon>().Single();
            Assert.True(tile.Visible);
            Assert.Equal(new Size(112, 112), form.ClientSize);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Assert.Equal("Склад", tile.Text);
            // The tile keeps its own copies of the images MainForm disposed after handing them over.
            using (var bitmap = new Bitmap(112, 112))
            {
                tile.DrawToBitmap(bitmap, new Rectangle(0, 0, 112, 112));
                // The corner pixel has the tile's transparent colour, so the tile still draws its
                // images after MainForm has disposed them.
                Assert.Equal(U.DesktopConnectionIcon.TransparentColor.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
            }
            // The menu item is chosen by index; choosing it hides the tile and gives back a
            // sizable window.
            form.ContextMenuStrip.Items[13].PerformClick(); // "Обычное окно для одного подключения"
            Application.DoEvents();
            Assert.False(tile.Visible);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            // The size set before Close is what gets stored, as WindowClientWidth 640 shows.
            form.ClientSize = new Size(640, 420);
            form.Close(); form.Dispose();
            bool restored;
            var settings = _store.Load("Пароль-12345", out restored).Settings;
            Assert.True(settings.UseNormalWindowWithSingleConnection);
            Assert.Equal(640, settings.WindowClientWidth);
        }

        [Fact]
        public void LocalVaultKeepsItsPasswordFallsBackToTheSpareAndIsNotOpenedAsLocalWhenPortable()
        {
            // A generated password for local mode; LoadLocal returns it and restored is false
            // while the main file is intact.
            string password = U.LocalVaultProtection.NewPassword(), stored;
            bool restored;
            _store.SaveLocal(new U.VaultDocument(), password);
            Assert.True(_store.IsLocalMode);
            _store.LoadLocal(out stored, out restored);
            Assert.Equal(password, stored);
            Assert.False(restored);
            // A changed byte in the main file: the spare written beside it opens instead.
            byte[] raw = File.ReadAllBytes(_store.PathName);
            // XOR with 1 flips the lowest bit of the fifth byte from the end, for example 0x41 to
            // 0x40, so the main file no longer loads.
            raw[raw.Length - 5] ^= 1;
            File.WriteAllBytes(_store.PathName, raw);
            _store.LoadLocal(out stored, out restored);
            Assert.True(restored);
            Assert.Equal(password, stored);

            // A vault saved with a password in another folder is not in local mode, and LoadLocal
            // refuses it with InvalidDataException.
            var portable = new U.VaultStore(U.AppInfo.VaultFileName, Path.Combine(_folder, "portable"));
            portable.Save(new U.VaultDocument(), "Пароль-12345");
            Assert.False(portable.IsLocalMode);
            Assert.Throws<InvalidDataException>(() => portable.LoadLocal(out stored, out restored));
        }
    }
}
