/*
 * Starts a Windows Forms remote-connection app and holds the dialogs it uses to unlock its vault
 * and manage credentials. Main either runs a one-shot cleanup helper and exits, or enforces a
 * single instance, runs the free-edition update check, recovers abandoned cleanups, opens the
 * vault and runs MainForm until it closes. The vault is opened in one of three ways: first-run
 * creation through the access-mode and password dialogs, a local load with no prompt, or a
 * password prompt that repeats with growing delays. TemporaryCredentialManagerDialog edits one
 * connection's temporary credentials, copying the list before each change and putting the copy
 * back when saving fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Remote
{
    internal static class Program
    {
        /// <summary>
        /// Passed by the sign-in start entry that the update wizard creates: the window opens, but
        /// no connection starts by itself.
        /// </summary>
        private const string WindowsStartupArgument = "--windows-startup";

        /// <summary>
        /// Exits early in three cases: helper mode, when another instance is running, and when
        /// vault opening is cancelled. Leaving the using blocks releases the mutex and the Mono
        /// lock file.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Helper mode: the app is started with "--cleanup-rdp a b seconds" and exits after
            // cleanup, without the single-instance check or the update check. A delay that fails
            // to parse falls back to 20 seconds.
            if (args.Length == 4 && string.Equals(args[0], "--cleanup-rdp", StringComparison.OrdinalIgnoreCase))
            {
                int delaySeconds;
                if (!int.TryParse(args[3], out delaySeconds)) delaySeconds = 20;
                CredentialService.CleanupAfterDelay(args[1], args[2], delaySeconds);
                return;
            }
            // The flag may appear anywhere in args and matches case-insensitively; it only reaches
            // MainForm, which decides how the window starts.
            bool windowsStartup = args.Any(a => string.Equals(a, WindowsStartupArgument, StringComparison.OrdinalIgnoreCase));
            bool createdNew;
            // The mutex is created owned, so createdNew is false when another process already
            // holds the name. It must exist before MonoInstanceLock runs, because that helper does
            // nothing once createdNew is already false.
            using (System.Threading.Mutex instanceMutex = new System.Threading.Mutex(true, AppInfo.MutexName, out createdNew))
            using (FileStream instanceLock = MonoInstanceLock(ref createdNew))
            {
                // createdNew can be cleared either by the mutex or by MonoInstanceLock failing to
                // lock its file, so both runtimes reach this same message.
                if (!createdNew)
                {
                    MessageBox.Show(LanguageManager.Translate("PelmeVia Remote User уже запущен."), AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                LanguageManager.Initialize();
                // The free edition has no activation: only the update check runs, in the
                // background, and its failures never stop the start.
                LicenseGate.CheckFreeUpdates("pelmevia-remote", "PelmeVia Remote User", "user");
                // Any exception from cleanup recovery, vault opening or the main form is shown
                // with no owner window, and Main then ends normally so the using blocks still
                // dispose the instance guards.
                try
                {
                    CredentialService.RecoverAbandonedCleanups();
                    VaultStore store = new VaultStore();
                    string password;
                    VaultDocument document = OpenVault(store, out password);
                    // Null means the user cancelled a first-run or unlock dialog; returning here
                    // ends the app without opening the main window.
                    if (document == null) return;
                    Application.Run(new MainForm(store, document, password, windowsStartup));
                }
                catch (Exception exc) { Ui.Error(null, exc); }
                // Keeps the mutex reachable until the message loop has finished, so it cannot be
                // collected and released while the app is still running.
                GC.KeepAlive(instanceMutex);
            }
        }

        /// <summary>
        /// Mono keeps named mutexes inside one process, so there a locked file in the user's
        /// folder refuses a second instance instead. Returns null on .NET, where the mutex alone
        /// decides.
        /// </summary>
        private static FileStream MonoInstanceLock(ref bool createdNew)
        {
            // Type.GetType returns null for an unknown type name, so on .NET this returns at once;
            // it also returns when the mutex already found another instance.
            if (!createdNew || Type.GetType("Mono.Runtime") == null) return null;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "Remote");
            Directory.CreateDirectory(folder);
            // FileShare.ReadWrite lets a second instance open the same file; the exclusion comes
            // from the one-byte range lock, which throws IOException while another process holds
            // it. The returned stream keeps the lock until Main disposes it.
            FileStream file = new FileStream(Path.Combine(folder, "PelmeVia.Remote.User.Application.v1.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try { file.Lock(0, 1); return file; }
            catch (IOException) { file.Dispose(); createdNew = false; return null; }
        }

        /// <summary>
        /// Creates the vault on first run, opens a local one without a prompt, or asks for the
        /// password of a portable one. Returns null when the user cancels.
        /// </summary>
        internal static VaultDocument OpenVault(VaultStore store, out string password)
        {
            bool restored = false;
            VaultDocument document;
            // No vault file yet means first run; the new vault is returned directly and restored
            // stays false, so no backup warning appears.
            if (!store.Exists) return CreateVault(store, out password);
            // A local vault keeps its own password inside the Windows-protected wrapper.
            if (store.IsLocalMode) document = store.LoadLocal(out password, out restored);
            else document = Unlock(store, out password, out restored);
            // restored is set by either load path when it fell back to the backup, and the user is
            // warned before the main window opens.
            if (restored)
                MessageBox.Show(LanguageManager.Translate("Основной файл повреждён; открыта зашифрованная резервная копия."), AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return document;
        }

        /// <summary>
        /// First run: the user chooses the sign-in mode, and an empty vault is saved right away so
        /// later runs open it. Returns null on cancel.
        /// </summary>
        private static VaultDocument CreateVault(VaultStore store, out string password)
        {
            // Assigned first so every cancel path below returns null with a null password.
            password = null;
            bool localMode;
            using (AccessModeDialog mode = new AccessModeDialog(false))
            {
                mode.StartPosition = FormStartPosition.CenterScreen;
                if (mode.ShowDialog() != DialogResult.OK) return null;
                localMode = mode.LocalMode;
            }
            VaultDocument document = new VaultDocument();
            if (localMode)
            {
                // Local mode generates the password itself and saves at once, so the user never
                // sees a password prompt.
                password = LocalVaultProtection.NewPassword();
                store.SaveLocal(document, password);
                return document;
            }
            using (PasswordDialog dialog = PasswordDialog.CreateMasterPassword())
            {
                if (dialog.ShowDialog() != DialogResult.OK) return null;
                password = dialog.PasswordValue;
            }
            // Saving immediately makes store.Exists true on the next run, so OpenVault takes the
            // load path instead of first-run creation.
            store.Save(document, password);
            return document;
        }

        private static VaultDocument Unlock(VaultStore store, out string password, out bool restored)
        {
            password = null;
            restored = false;
            // Counts failed loads across the whole loop; Cancel ends the loop at any time with
            // null. Any exception from Load counts as a failure, not only a wrong password.
            int attempts = 0;
            for (;;)
            {
                using (PasswordDialog dialog = PasswordDialog.Unlock())
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return null;
                    try
                    {
                        VaultDocument document = store.Load(dialog.PasswordValue, out restored);
                        password = dialog.PasswordValue;
                        return document;
                    }
                    catch (Exception exc)
                    {
                        attempts++;
                        Ui.Error(null, exc);
                        if (attempts >= 3)
                        {
                            // The delay starts at the third failure: 2 s, then 4, 8, 16, and 30 s
                            // from then on.
                            int delay = Math.Min(30, 1 << Math.Min(5, attempts - 2));
                            // Sleeps on the UI thread after the error box closes, so no new prompt
                            // can appear until the delay ends.
                            System.Threading.Thread.Sleep(delay * 1000);
                        }
                    }
                }
            }
        }
    }

    #region Password dialog

    internal sealed class PasswordDialog : Form
    {
        private readonly TextBox _password;
        private readonly TextBox _repeat;
        private readonly int _minimumLength;
        public string PasswordValue { get; private set; }

        /// <summary>
        /// With repeat the form grows from 145 to 190 pixels, a second box is added, and the
        /// checkbox and button row moves from 95 down to 140.
        /// </summary>
        private PasswordDialog(string title, string prompt, bool repeat, int minimumLength)
        {
            _minimumLength = minimumLength;
            Text = title;
            ClientSize = new Size(430, repeat ? 190 : 145);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            Ui.EnableMinimizeWithOwner(this);
            Font = new Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);

            Label text = new Label { Text = prompt, Left = 18, Top = 15, Width = 394, Height = 38 };
            Controls.Add(text);

            Controls.Add(Ui.Label("Пароль:", 18, 62, 100));
            _password = new TextBox { Left = 120, Top = 60, Width = 292, UseSystemPasswordChar = true };
            Controls.Add(_password);

            int top = 95;
            if (repeat)
            {
                Controls.Add(Ui.Label("Повтор:", 18, 97, 100));
                _repeat = new TextBox { Left = 120, Top = 95, Width = 292, UseSystemPasswordChar = true };
                Controls.Add(_repeat);
                top = 140;
            }

            CheckBox show = new CheckBox { Text = "Показать", Left = 18, Top = top + 4, Width = 90 };
            // _repeat is null for single-field dialogs, hence the check; the one checkbox unmasks
            // both boxes together.
            show.CheckedChanged += delegate { _password.UseSystemPasswordChar = !show.Checked; if (_repeat != null) _repeat.UseSystemPasswordChar = !show.Checked; };
            Controls.Add(show);

            // OK runs validation in OnOk instead of closing directly; because it is also the
            // AcceptButton, pressing Enter goes through the same checks.
            Button ok = Ui.Button("OK", 242, top, 80, OnOk);
            Button cancel = Ui.Button("Отмена", 332, top, 80, delegate { DialogResult = DialogResult.Cancel; });
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // Focus is set on Shown, since before the form is visible the text box cannot take
            // focus.
            Shown += delegate { _password.Focus(); };
        }

        private void OnOk(object sender, EventArgs e)
        {
            // The raw text length is checked with no trimming, so spaces count. With Unlock's
            // minimum of 1 only an empty box is rejected; a 7-character master password fails the
            // limit of 8.
            if (_password.Text.Length < _minimumLength)
            {
                MessageBox.Show(this, LanguageManager.Translate("Минимальная длина пароля: " + _minimumLength + " символов."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Runs only in repeat mode and compares ordinally, so any difference in case or
            // whitespace is a mismatch.
            if (_repeat != null && !string.Equals(_password.Text, _repeat.Text, StringComparison.Ordinal))
            {
                MessageBox.Show(this, LanguageManager.Translate("Введённые пароли не совпадают."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // PasswordValue is set only once both checks pass, so it stays null after a cancel.
            PasswordValue = _password.Text;
            DialogResult = DialogResult.OK;
        }

        public static PasswordDialog CreateMasterPassword()
        {
            return new PasswordDialog("Первый запуск — PelmeVia Remote User", "Создайте мастер-пароль: минимум 8 символов. Для лучшей защиты рекомендуется 16 и более.", true, 8);
        }

        public static PasswordDialog Unlock()
        {
            return new PasswordDialog("Разблокировка — PelmeVia Remote User", "Введите мастер-пароль защищённого хранилища.", false, 1);
        }

        /// <summary>
        /// The action text is spliced into the prompt before translation; a single field with a
        /// minimum of 1 is enough for confirmation.
        /// </summary>
        public static PasswordDialog ConfirmAdministrator(string action)
        {
            return new PasswordDialog("Подтверждение администратора — PelmeVia Remote User", "Для " + action + " повторно введите мастер-пароль администратора.", false, 1);
        }

        public static PasswordDialog PackagePassword(bool create)
        {
            // create picks both behaviours at once: exporting asks twice with a minimum of 8,
            // while importing asks once and accepts any non-empty password.
            return new PasswordDialog(create ? "Пароль экспортируемого пакета" : "Пароль пакета", create ? "Задайте пароль для переноса профилей на другой компьютер (минимум 8 символов)." : "Введите пароль импортируемого пакета.", create, create ? 8 : 1);
        }

        public static PasswordDialog BackupPassword()
        {
            return new PasswordDialog("Восстановление резервной копии", "Введи пароль администратора, действовавший при создании этой копии.", false, 1);
        }
    }

    #endregion

    #region Credential dialog

    internal sealed class CredentialDialog : Form
    {
        private readonly TextBox _label;
        private readonly TextBox _username;
        private readonly TextBox _domain;
        private readonly TextBox _password;
        private readonly CheckBox _default;
        private readonly ToolTip _tips;
        /// <summary>
        /// Called with this dialog as owner whenever an existing profile's password is to be shown;
        /// it must return true for the reveal to happen.
        /// </summary>
        private readonly Func<IWin32Window, bool> _authorizePasswordReveal;
        private readonly bool _passwordRevealRequiresAuthorization;
        public CredentialProfile Result { get; private set; }

        public CredentialDialog(CredentialProfile source, bool allowDefault, Func<IWin32Window, bool> authorizePasswordReveal = null)
        {
            _authorizePasswordReveal = authorizePasswordReveal;
            // Only an existing profile needs authorization to reveal its password; a new profile's
            // password was typed by the user and can be shown freely.
            _passwordRevealRequiresAuthorization = source != null;
            Text = source == null ? "Новый пользователь" : "Изменить пользователя";
            ClientSize = new Size(480, 255);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            Ui.EnableMinimizeWithOwner(this);
            Font = new Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);
            const int controlLeft = 150;

            Controls.Add(Ui.Label("Название профиля:", 18, 22, 125));
            Controls.Add(Ui.Label("Имя пользователя:", 18, 57, 125));
            Controls.Add(Ui.Label("Пароль:", 18, 92, 125));
            Controls.Add(Ui.Label("Домен/компьютер:", 18, 127, 125));

            _label = new TextBox { Left = controlLeft, Top = 20, Width = 310, TabIndex = 0 };
            _username = new TextBox { Left = controlLeft, Top = 55, Width = 310, TabIndex = 1 };
            _password = new TextBox { Left = controlLeft, Top = 90, Width = 310, UseSystemPasswordChar = true, TabIndex = 2 };
            _domain = new TextBox { Left = controlLeft, Top = 125, Width = 310, TabIndex = 3 };
            _tips = new ToolTip();
            _tips.SetToolTip(_domain, "Доменная учётная запись: CONTOSO. Локальная: имя удалённого компьютера, например SERVER01.");
            _tips.SetToolTip(_username, "Можно указать обычное имя ivanov или UPN вида ivanov@contoso.local (тогда поле домена оставьте пустым).");
            // allowDefault only enables or disables the box; an existing profile's IsDefault value
            // is still loaded into it below.
            _default = new CheckBox { Text = "Использовать по умолчанию", Left = controlLeft, Top = 160, Width = 220, Enabled = allowDefault, TabIndex = 5 };
            CheckBox show = new CheckBox { Text = "Показать пароль", Left = 18, Top = 160, Width = 125, TabIndex = 4 };
            show.CheckedChanged += delegate
            {
                if (!show.Checked)
                {
                    _password.UseSystemPasswordChar = true;
                    return;
                }
                // When editing, a missing callback blocks the reveal completely. Clearing
                // show.Checked fires this handler again, and that nested call takes the first
                // branch and re-masks the box.
                if (_passwordRevealRequiresAuthorization
                    && (_authorizePasswordReveal == null || !_authorizePasswordReveal(this)))
                {
                    show.Checked = false;
                    _password.UseSystemPasswordChar = true;
                    return;
                }
                _password.UseSystemPasswordChar = false;
            };

            // Controls are added in a different order from the desired tab order, which is why
            // each one sets TabIndex explicitly.
            Controls.AddRange(new Control[] { _label, _username, _domain, _password, _default, show });
            Button save = Ui.Button("Сохранить", 270, 205, 90, OnSave); save.TabIndex = 6;
            Button cancel = Ui.Button("Отмена", 370, 205, 90, delegate { DialogResult = DialogResult.Cancel; });
            cancel.TabIndex = 7;
            Controls.AddRange(new Control[] { save, cancel });
            AcceptButton = save; CancelButton = cancel;
            // The ToolTip is not in Controls, so it is disposed by hand when the form closes.
            FormClosed += delegate { _tips.Dispose(); };

            if (source != null)
            {
                _label.Text = source.Label;
                _username.Text = source.Username;
                _domain.Text = source.Domain;
                _password.Text = source.Password;
                _default.Checked = source.IsDefault;
                // Result holds a copy from the start, so OnSave edits that copy and never the
                // caller's object. Result is non-null even after Cancel, so callers must check
                // DialogResult.
                Result = source.Clone(true);
            }
        }

        private void OnSave(object sender, EventArgs e)
        {
            // Label, username and domain are trimmed but the password is kept exactly as typed.
            // Fields are copied before validation; on failure the dialog stays open and
            // DialogResult is not set.
            CredentialProfile p = Result ?? new CredentialProfile();
            p.Label = _label.Text.Trim();
            p.Username = _username.Text.Trim();
            p.Domain = _domain.Text.Trim();
            p.Password = _password.Text;
            p.IsDefault = _default.Checked;
            // The domain may be empty, for example when the username is in UPN form as the tooltip
            // describes.
            if (string.IsNullOrWhiteSpace(p.Label) || string.IsNullOrWhiteSpace(p.Username))
            {
                MessageBox.Show(this, LanguageManager.Translate("Введите название профиля и имя пользователя."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Result = p;
            DialogResult = DialogResult.OK;
        }
    }

    internal sealed class TemporaryCredentialManagerDialog : Form
    {
        private readonly ConnectionEntry _connection;
        /// <summary>
        /// Saves the whole vault and returns false on failure; a null delegate counts as success.
        /// </summary>
        private readonly Func<bool> _saveChanges;
        private readonly ListView _items;
        public CredentialProfile SelectedCredential { get; private set; }
        /// <summary>
        /// Set only after a successful save, so the caller can tell whether the connection changed
        /// even when the dialog was closed with Cancel.
        /// </summary>
        public bool Changed { get; private set; }

        public TemporaryCredentialManagerDialog(ConnectionEntry connection, Func<bool> saveChanges)
        {
            _connection = connection;
            _saveChanges = saveChanges;
            Text = LanguageManager.Translate("Временные пользователи") + " — " + connection.Name;
            ClientSize = new Size(585, 345);
            MinimumSize = new Size(520, 330);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F);
            MaximizeBox = false;
            Ui.EnableMinimizeWithOwner(this);
            Ui.ApplyWindowIcon(this);
            Controls.Add(new Label {
                Text = LanguageManager.Translate("Сохранённые временные пользователи этого подключения:"),
                Left = 15, Top = 14, Width = 550, Height = 22
            });
            _items = new ListView {
                Left = 15, Top = 40, Width = 555, Height = 235,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false
            };
            _items.Columns.Add(LanguageManager.Translate("Название"), 215);
            _items.Columns.Add(LanguageManager.Translate("Пользователь"), 310);
            _items.DoubleClick += UseSelected;
            Controls.Add(_items);
            Button add = Ui.Button("Добавить", 15, 292, 95, AddCredential);
            Button delete = Ui.Button("Удалить", 120, 292, 95, DeleteCredential);
            Button use = Ui.Button("Выбрать", 365, 292, 95, UseSelected);
            Button close = Ui.Button("Закрыть", 470, 292, 100, delegate { DialogResult = DialogResult.Cancel; });
            add.Anchor = delete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            use.Anchor = close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.AddRange(new Control[] { add, delete, use, close });
            AcceptButton = use;
            CancelButton = close;
            RefreshItems(null);
        }

        private CredentialProfile SelectedItem()
        {
            // Each row's Tag holds the profile object itself, so the returned value is the live
            // entry from the connection's list.
            return _items.SelectedItems.Count == 0 ? null : (CredentialProfile)_items.SelectedItems[0].Tag;
        }

        private void RefreshItems(CredentialProfile select)
        {
            _items.BeginUpdate();
            _items.Items.Clear();
            // The connection's list also holds non-temporary profiles; they are hidden here but
            // still affect default handling below.
            foreach (CredentialProfile credential in _connection.Credentials.Where(c => c.IsTemporary))
            {
                ListViewItem item = new ListViewItem(credential.Label);
                item.SubItems.Add(credential.QualifiedUsername());
                item.Tag = credential;
                _items.Items.Add(item);
                // Matches by Id rather than by reference, so a profile can be reselected after its
                // list entries were replaced by clones.
                if (select != null && credential.Id == select.Id) item.Selected = true;
            }
            _items.EndUpdate();
            // Scrolling runs after EndUpdate, because the row positions are not final while
            // updates are suspended.
            if (_items.SelectedItems.Count > 0) _items.SelectedItems[0].EnsureVisible();
        }

        private void AddCredential(object sender, EventArgs e)
        {
            using (CredentialDialog dialog = new CredentialDialog(null, false))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Taken before any change so a failed save can undo the addition and any default
                // flag.
                List<CredentialProfile> snapshot = SnapshotCredentials();
                CredentialProfile credential = dialog.Result;
                credential.IsTemporary = true;
                // Becomes default only if the connection has no profiles at all, counting
                // permanent ones. Example: a connection with one permanent profile gets a
                // non-default temporary one.
                credential.IsDefault = _connection.Credentials.Count == 0;
                _connection.Credentials.Add(credential);
                // On failure the list is rolled back and redrawn, and Changed keeps its earlier
                // value.
                if (!Persist())
                {
                    RestoreCredentials(snapshot);
                    RefreshItems(null);
                    return;
                }
                Changed = true;
                RefreshItems(credential);
            }
        }

        private void DeleteCredential(object sender, EventArgs e)
        {
            CredentialProfile credential = SelectedItem();
            if (credential == null)
            {
                MessageBox.Show(this, LanguageManager.Translate("Выберите временного пользователя."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string prompt = LanguageManager.Translate("Удалить временного пользователя «{0}» из этого подключения?");
            if (MessageBox.Show(this, string.Format(prompt, credential.Label), LanguageManager.Translate("Подтверждение удаления"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            List<CredentialProfile> snapshot = SnapshotCredentials();
            bool wasDefault = credential.IsDefault;
            _connection.Credentials.Remove(credential);
            // The first remaining profile, which may be a permanent one, inherits the default. If
            // the list is now empty, no default remains.
            if (wasDefault && _connection.Credentials.Count > 0) _connection.Credentials[0].IsDefault = true;
            if (!Persist())
            {
                RestoreCredentials(snapshot);
                RefreshItems(null);
                return;
            }
            Changed = true;
            RefreshItems(null);
        }

        /// <summary>
        /// Shared by the Select button, the Enter key through AcceptButton, and a double-click on a
        /// row.
        /// </summary>
        private void UseSelected(object sender, EventArgs e)
        {
            CredentialProfile credential = SelectedItem();
            if (credential == null)
            {
                MessageBox.Show(this, LanguageManager.Translate("Выберите временного пользователя."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SelectedCredential = credential;
            DialogResult = DialogResult.OK;
        }

        private bool Persist()
        {
            return _saveChanges == null || _saveChanges();
        }

        private List<CredentialProfile> SnapshotCredentials()
        {
            // Uses Clone(true) so that later edits to the live profiles do not reach the snapshot.
            return _connection.Credentials.Select(c => c.Clone(true)).ToList();
        }

        private void RestoreCredentials(IEnumerable<CredentialProfile> snapshot)
        {
            _connection.Credentials.Clear();
            // Restores clones of the snapshot, not the snapshot objects, so the list now holds new
            // instances and the rows shown before point at stale objects; each caller redraws
            // right away.
            foreach (CredentialProfile item in snapshot) _connection.Credentials.Add(item.Clone(true));
        }
    }
    #endregion
}
