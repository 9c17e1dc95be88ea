/*
 * Shows the stored RDP connections as a filterable two-level list and runs add, edit, clone,
 * delete, import, export, backup and connect actions against the in-memory VaultDocument. Each
 * change edits _document first and then calls Save, which writes it with the password held in
 * _masterPassword. When Save returns false, the caller puts the earlier state back, so memory and
 * disk stay in step. Connecting may activate a WireGuard tunnel, launches RDP off the UI thread
 * and tracks the process by session key. Idle or manual locking clears the password and hides the
 * list until the unlock dialog reloads the vault.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Remote
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Running RDP processes keyed by ConnectionCredentialPool.SessionKey, so one connection
        /// can hold several windows, one per credential; ConnectionId turns a key back into the
        /// connection id for status display. The session timer, StartConnection's continuations and
        /// SessionStatus read and change it on the UI thread.
        /// </summary>
        private readonly Dictionary<string, Process> _rdpSessions = new Dictionary<string, Process>();
        /// <summary>
        /// Last status text per connection id; SessionStatus falls back to it when no tracked
        /// window maps to that connection. It records the preparing, failed, window-open and
        /// window-closed states.
        /// </summary>
        private readonly Dictionary<string, string> _sessionStates = new Dictionary<string, string>();
        /// <summary>
        /// Session keys whose launch is still running: StartConnection ignores a second request for
        /// a key already here, and RestoreBackup refuses to replace the document while any entry
        /// remains.
        /// </summary>
        private readonly HashSet<string> _preparing = new HashSet<string>();
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and can touch
        /// _rdpSessions and the list without marshalling; every 2 s it reaps exited RDP processes.
        /// </summary>
        private readonly Timer _sessionTimer = new Timer { Interval = 2000 };
        /// <summary>
        /// Lock object for _wireGuardSessionCounts, because Process.Exited handlers change the
        /// counts from thread-pool threads while TrackWireGuardSession changes them on the UI
        /// thread.
        /// </summary>
        private readonly object _wireGuardSessionSync = new object();
        /// <summary>
        /// Open RDP windows per WireGuard profile id, compared case-insensitively; a tunnel is shut
        /// down only when its count falls to zero.
        /// </summary>
        private readonly Dictionary<string, int> _wireGuardSessionCounts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly VaultStore _store;
        private VaultDocument _document;
        /// <summary>
        /// Master password passed to every Save and snapshot. It is set to null while locked or
        /// while an auto-lock is pending, and PersistLayout refuses to write while it is empty.
        /// </summary>
        private string _masterPassword;
        private readonly TextBox _search;
        private readonly ComboBox _group;
        private readonly ListView _connections;
        private readonly ToolStripStatusLabel _status;
        private readonly Timer _lockTimer;
        private readonly ActivityFilter _activityFilter;
        private readonly NotifyIcon _trayIcon;
        /// <summary>
        /// True while LockApplication's unlock loop runs; it blocks re-entry into the lock, keeps
        /// the idle timer from starting another lock, and stops layout saves.
        /// </summary>
        private bool _locking;
        /// <summary>
        /// Debounce timer for column-width changes, so that dragging a column border writes the
        /// document once rather than once for each width event.
        /// </summary>
        private readonly Timer _layoutSaveTimer;
        /// <summary>
        /// Stays false until the saved layout has been applied at the end of the constructor, so
        /// early Resize and ColumnWidthChanged events neither record a size nor schedule a save.
        /// </summary>
        private bool _layoutReady;
        /// <summary>
        /// Client size last seen in the Normal window state; PersistLayout saves this value, so a
        /// maximized or minimized size never replaces the stored one.
        /// </summary>
        private Size _normalClientSize;

        /// <summary>
        /// Builds the controls from the top bar down, wires timers and handlers, fills groups and
        /// rows, and only then applies the saved layout and arms layout saving. The vault is
        /// already unlocked here: the caller passes in the loaded document and the password used to
        /// open it.
        /// </summary>
        public MainForm(VaultStore store, VaultDocument document, string masterPassword, bool windowsStartup = false)
        {
            _store = store;
            _document = document;
            _masterPassword = masterPassword;

            Text = "PelmeVia Remote 1.4.8.19";
            ClientSize = new Size(1010, 520);
            MinimumSize = new Size(900, 470);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true;
            Font = new Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);
            // The tray icon is hidden at start. The Resize handler shows it while the window is
            // minimized, and a cancelled unlock dialog shows it as well; double-clicking it runs
            // RestoreFromTray.
            _trayIcon = new NotifyIcon
            {
                Icon = Icon,
                Text = "PelmeVia Remote — дважды щёлкни для открытия",
                Visible = false
            };
            _trayIcon.DoubleClick += RestoreFromTray;
            WindowPlacementStore.Attach(this, "PelmeVia.Remote");

            var top = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(6) };
            // Seven columns: a fixed 44 px logo, an auto-sized caption, the search box, a second
            // auto-sized caption, the group box, a fixed 130 px lock button and a 140 px host
            // panel. The search and group boxes split the remaining width 50/50.
            var topLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1,
                Margin = new Padding(0), Padding = new Padding(0)
            };
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            topLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Image logoImage = Ui.LoadLogo();
            var logo = new PictureBox
            {
                Dock = DockStyle.Fill, Margin = new Padding(2),
                SizeMode = PictureBoxSizeMode.Zoom, Image = logoImage,
                AccessibleName = "PelmeVia Remote"
            };
            topLayout.Controls.Add(logo, 0, 0);
            topLayout.Controls.Add(new SingleLineCaption
            {
                Name = "SearchCaption",
                Text = "Поиск:", AutoSize = true, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
            }, 1, 0);
            _search = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(3, 8, 6, 5) };
            // Each keystroke rebuilds the whole list; RefreshList keeps the selection and the
            // scroll position by connection id, so typing does not make the view jump.
            _search.TextChanged += delegate { RefreshList(); };
            topLayout.Controls.Add(_search, 2, 0);
            topLayout.Controls.Add(new SingleLineCaption
            {
                Text = "Группа:", AutoSize = true, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
            }, 3, 0);
            _group = new ComboBox
            {
                Dock = DockStyle.Fill, Margin = new Padding(3, 7, 6, 5),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // RefreshGroups also raises this event when it resets the selected index, which
            // rebuilds the list.
            _group.SelectedIndexChanged += delegate { RefreshList(); };
            topLayout.Controls.Add(_group, 4, 0);
            // The button calls LockApplication directly, so it skips the idle check and the
            // deferral logic in BeginAutoLock.
            Button lockButton = Ui.Button("Заблокировать", 0, 0, 120,
                delegate { LockApplication(); });
            lockButton.Name = "LockApplicationButton";
            lockButton.Dock = DockStyle.Fill;
            lockButton.Margin = new Padding(4, 5, 4, 5);
            topLayout.Controls.Add(lockButton, 5, 0);
            var languageHost = new Panel
            {
                Name = "PelmeViaLanguageHost",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 0, 0, 0)
            };
            topLayout.Controls.Add(languageHost, 6, 0);
            top.Controls.Add(topLayout);
            Controls.Add(top);

            // MultiSelect is off, and SelectedConnection reads only the first selected item. Each
            // row's Tag holds its ConnectionEntry.
            _connections = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HideSelection = false, MultiSelect = false, AllowColumnReorder = true,
                Scrollable = true
            };
            // The column Name keys are what ApplyColumnOrder, ApplySavedLayout and PersistLayout
            // store and look up, so renaming one orphans its saved width and position. SubItems
            // follow this add order whatever the display order is, which is why
            // RefreshSessionStatuses can address the session column as index 6.
            _connections.Columns.Add(new ColumnHeader { Name = "name", Text = "Название", Width = 220 });
            _connections.Columns.Add(new ColumnHeader { Name = "server", Text = "Сервер", Width = 220 });
            _connections.Columns.Add(new ColumnHeader { Name = "port", Text = "Порт", Width = 75 });
            _connections.Columns.Add(new ColumnHeader { Name = "group", Text = "Группа", Width = 140 });
            _connections.Columns.Add(new ColumnHeader { Name = "profile", Text = "Профиль пользователя", Width = 190 });
            _connections.Columns.Add(new ColumnHeader { Name = "wireguard", Text = "Маршрут", Width = 150 });
            _connections.Columns.Add(new ColumnHeader { Name = "session", Text = "Сеанс (на этом ПК)", Width = 190 });
            // Column order is applied after all seven columns exist, because ApplyColumnOrder
            // finds them by name, and before any row is added.
            ApplyColumnOrder();
            // Installs the image list that RefreshList's ImageIndex values refer to, along with
            // the expand, collapse and double-click handlers.
            InitializeHierarchy();
            _connections.BackColor = Color.White;
            _connections.ForeColor = Color.FromArgb(24, 45, 67);
            _connections.Font = new Font("Segoe UI", 10F);
            _connections.GridLines = false;
            top.BackColor = Color.FromArgb(239, 245, 250);

            var bottomBar = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Color.FromArgb(239, 245, 250), Padding = new Padding(10, 3, 10, 3) };
            // Backup and restore sit on their own bar; the RDP settings button is added to the
            // same bar later and anchored to its right edge.
            Button backupButton = Ui.Button("Резервная копия…", 10, 3, 160, CreateBackup);
            Button restoreButton = Ui.Button("Восстановить…", 180, 3, 140, RestoreBackup);
            bottomBar.Controls.Add(backupButton);
            bottomBar.Controls.Add(restoreButton);
            bottomBar.Controls.Add(new Label
            {
                Text = "Автокопии: последние 10 • Data\\Backups",
                Left = 335, Top = 9, AutoSize = true,
                ForeColor = Color.FromArgb(45, 75, 100)
            });
            Controls.Add(bottomBar);

            // ColumnReordered fires before the DisplayIndex values change, since the event can
            // still be cancelled. SaveColumnOrder is therefore posted to run after the reorder has
            // taken effect. BeginInvoke needs a window handle, hence the IsHandleCreated check.
            _connections.ColumnReordered += delegate
            {
                if (IsHandleCreated) BeginInvoke(new MethodInvoker(SaveColumnOrder));
            };
            Controls.Add(_connections);
            _connections.BringToFront();

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 76,
                Padding = new Padding(8, 5, 8, 5), WrapContents = true,
                BackColor = Color.FromArgb(239, 245, 250)
            };
            int x = 10;
            actions.Controls.Add(Ui.Button("Подключиться", x, 14, 115, ConnectSelected));
            x += 123;
            actions.Controls.Add(Ui.Button("Добавить", x, 14, 85, AddConnection));
            x += 93;
            actions.Controls.Add(Ui.Button("Изменить", x, 14, 85, EditConnection));
            x += 93;
            actions.Controls.Add(Ui.Button("Клонировать", x, 14, 100, CloneConnection));
            x += 108;
            actions.Controls.Add(Ui.Button("Удалить", x, 14, 85, DeleteConnection));
            x += 100;
            actions.Controls.Add(Ui.Button("Импорт", x, 14, 72, ImportProfiles));
            x += 80;
            actions.Controls.Add(Ui.Button("Экспорт", x, 14, 72, ExportProfiles));
            x += 80;
            actions.Controls.Add(Ui.Button("WireGuard", x, 14, 92, ManageWireGuard));
            x += 100;
            actions.Controls.Add(Ui.Button("Сменить пароль", x, 14, 120, ChangePassword));
            Controls.Add(actions);

            // Flat styling for the action and bottom bar buttons. The primary connect button is
            // recognized by comparing its caption with LanguageManager.T of the source caption,
            // and it gets a dark fill with white text; every other button gets a white fill.
            foreach (Button button in actions.Controls.OfType<Button>().Concat(
                bottomBar.Controls.OfType<Button>()))
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Color.FromArgb(155, 181, 201);
                button.BackColor = button.Text == LanguageManager.T("Подключиться") ? Color.FromArgb(18, 66, 103) : Color.White;
                button.ForeColor = button.Text == LanguageManager.T("Подключиться") ? Color.White : Color.FromArgb(18, 66, 103);
                button.FlatAppearance.MouseOverBackColor = button.Text == LanguageManager.T("Подключиться")
                    ? Color.FromArgb(28, 89, 130) : Color.FromArgb(220, 239, 247);
            }
            // Each item uses the same handler as its toolbar counterpart, and the handlers read
            // the current selection, so the menu acts on the row that was right-clicked.
            var connectionMenu = new ContextMenuStrip();
            connectionMenu.Items.Add("Изменить", null, EditConnection);
            connectionMenu.Items.Add("Клонировать", null, CloneConnection);
            connectionMenu.Items.Add("User profil", null, CreateUserProfile);
            connectionMenu.Items.Add("Экспортировать", null, ExportSelectedProfile);
            // The menu opens only when exactly one row is selected. SelectContextConnection runs
            // on the right-button MouseDown first and clears the selection over empty space, which
            // suppresses the menu there.
            connectionMenu.Opening += (sender, e) => { e.Cancel = _connections.SelectedItems.Count != 1; };
            _connections.ContextMenuStrip = connectionMenu;
            _connections.MouseDown += SelectContextConnection;
            Disposed += delegate { connectionMenu.Dispose(); };

            // Reaps finished RDP processes. The keys are copied with ToArray because entries are
            // removed inside the loop.
            _sessionTimer.Tick += delegate
            {
                bool changed = false;
                foreach (string sessionKey in _rdpSessions.Keys.ToArray())
                {
                    // If HasExited throws, the empty catch falls through and the entry is handled
                    // as finished: it is disposed, removed and its connection marked as closed.
                    try { if (!_rdpSessions[sessionKey].HasExited) continue; }
                    catch { }
                    _rdpSessions[sessionKey].Dispose();
                    _rdpSessions.Remove(sessionKey);
                    // The state is keyed by connection id, not session key, so one closed window
                    // among several still writes this text. SessionStatus only shows the text when
                    // no window for the connection remains.
                    _sessionStates[ConnectionCredentialPool.ConnectionId(sessionKey)] = "Окно RDP закрыто";
                    changed = true;
                }
                if (changed) RefreshSessionStatuses();
            };
            _sessionTimer.Start();
            // Disposing a Process releases only the handle; RDP windows that are still open stay
            // open after this form closes.
            FormClosed += delegate
            {
                _sessionTimer.Dispose();
                foreach (Process p in _rdpSessions.Values) p.Dispose();
            };

            StatusStrip strip = new StatusStrip();
            _status = new ToolStripStatusLabel();
            var settingsButton = new Button
            {
                Name = "RdpSettingsButton",
                Text = "Настройки RDP", Width = 136, Height = 28,
                FlatStyle = FlatStyle.Flat, BackColor = Color.White,
                ForeColor = Color.FromArgb(18, 66, 103), UseVisualStyleBackColor = false
            };
            settingsButton.FlatAppearance.BorderSize = 1;
            settingsButton.FlatAppearance.BorderColor = Color.FromArgb(155, 181, 201);
            settingsButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 239, 247);
            settingsButton.Click += ShowRdpSettings;
            // The button is placed 10 px from the bar's right edge using the width the bar has
            // now, and the right anchor keeps it there when the window is resized.
            settingsButton.Left = bottomBar.ClientSize.Width - settingsButton.Width - 10;
            settingsButton.Top = 3;
            settingsButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bottomBar.Controls.Add(settingsButton);
            strip.Items.Add(_status);
            var diagnostics = new ToolStripButton("Диагностика");
            diagnostics.Click += SaveDiagnosticReport;
            strip.Items.Add(diagnostics);
            Controls.Add(strip);
            strip.BringToFront();

            // The filter sees messages of this thread's message loop before they are dispatched,
            // so its LastActivityUtc covers input to any window that loop serves, not just this
            // form.
            _activityFilter = new ActivityFilter();
            Application.AddMessageFilter(_activityFilter);
            _lockTimer = new Timer { Interval = 15000 };
            // Checked every 15 s, so with AutoLockMinutes at 5 the lock starts between 5:00 and
            // 5:15 after the last input. A value of 0 or less turns auto-lock off. The check is
            // skipped while a lock is already running.
            _lockTimer.Tick += delegate
            {
                if (!LocalUserMode && !_locking && _document.Settings.AutoLockMinutes > 0 &&
                    DateTime.UtcNow - _activityFilter.LastActivityUtc >= TimeSpan.FromMinutes(_document.Settings.AutoLockMinutes))
                    BeginAutoLock();
            };
            _lockTimer.Start();
            // Removing the filter stops the application from calling it after the form is gone.
            // The icon is hidden before it is disposed so that it leaves the notification area.
            FormClosed += delegate
            {
                _lockTimer.Dispose();
                Application.RemoveMessageFilter(_activityFilter);
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            };
            // Activation is one of the moments when a deferred auto-lock can finally show its
            // unlock dialog.
            Activated += delegate { ResumeDeferredAutoLock(); };
            Resize += delegate
            {
                // Only Normal-state sizes are recorded, and only after layout is ready, so
                // maximizing or the initial sizing does not change what is saved.
                if (_layoutReady && WindowState == FormWindowState.Normal) _normalClientSize = ClientSize;
                // The tray icon is visible exactly while the window is minimized, giving a way
                // back to a window that was minimized by a cancelled unlock.
                _trayIcon.Visible = WindowState == FormWindowState.Minimized;
                if (WindowState != FormWindowState.Minimized) ResumeDeferredAutoLock();
            };

            // Groups are filled before the rows so that RefreshList reads a valid group selection
            // (index 0, all groups).
            RefreshGroups();
            RefreshList();
            UpdateAccessModeUi();

            _layoutSaveTimer = new Timer { Interval = 800 };
            Disposed += delegate { _layoutSaveTimer.Dispose(); };
            _layoutSaveTimer.Tick += delegate { PersistLayout(); };
            // The saved size is applied after all controls exist. _normalClientSize is then taken
            // from the result and _layoutReady is switched on, so later resizes are recorded.
            ApplySavedLayout();
            _normalClientSize = ClientSize;
            _layoutReady = true;
            // After the window appears, ConnectionCredentialPool.Synchronize runs over all
            // connections. When it reports a change, the document is saved with a snapshot. Each
            // connection's Credentials reference is captured first, so a failed save puts every
            // connection back on its earlier list before the list is redrawn.
            Shown += delegate
            {
                var previous = _document.Connections.ToDictionary(
                    c => c.Id, c => c.Credentials);
                try
                {
                    if (ConnectionCredentialPool.Synchronize(_document, null))
                    {
                        if (!Save(true))
                        {
                            foreach (var connection in _document.Connections)
                                connection.Credentials = previous[connection.Id];
                        }
                        RefreshList();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged under credential-pool/migration-failed and shown, and the
                    // form stays usable with the unsynchronized data.
                    RemoteOperationLog.Write("credential-pool", "migration-failed", ex);
                    Ui.Error(this, ex);
                }
            };
            // ResizeEnd fires once after the user finishes moving or resizing the window, so a
            // drag produces one save.
            ResizeEnd += delegate { PersistLayout(); };
            _connections.ColumnWidthChanged += delegate
            {
                // Width changes that come from ApplySavedLayout or that happen during a lock are
                // ignored, because _layoutReady is false or _locking is true at those times.
                if (!_layoutReady || _locking) return;
                // Stopping and restarting the timer pushes the save to 800 ms after the last width
                // change of a drag.
                _layoutSaveTimer.Stop();
                _layoutSaveTimer.Start();
            };
            // PersistLayout has its own guards, so closing while locked or while an auto-lock is
            // pending writes nothing.
            FormClosing += delegate { PersistLayout(); };
        }

        /// <summary>
        /// Saves the certificate-warning flag with a snapshot. If the save fails the previous value
        /// is put back, and the log records the new mode only after a successful save.
        /// </summary>
        private void ShowRdpSettings(object sender, EventArgs e)
        {
            using (var dialog = new RdpSecuritySettingsDialog(_document.Settings.WarnOnRdpCertificateErrors))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                bool previous = _document.Settings.WarnOnRdpCertificateErrors;
                _document.Settings.WarnOnRdpCertificateErrors = dialog.WarnOnCertificateErrors;
                if (!Save(true)) _document.Settings.WarnOnRdpCertificateErrors = previous;
                else RemoteOperationLog.Write("rdp-certificate-mode",
                    dialog.WarnOnCertificateErrors ? "warn" : "ignore-errors", null);
            }
        }

        /// <summary>
        /// Writes the operation log report to a file the user picks. Failures are shown in an error
        /// box instead of propagating out of the click handler.
        /// </summary>
        private void SaveDiagnosticReport(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog
            {
                Filter = "Текстовый отчёт (*.txt)|*.txt",
                FileName = "PelmeVia-Remote-diagnostics.txt"
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    try { RemoteOperationLog.SaveReport(dialog.FileName); }
                    catch (Exception ex) { Ui.Error(this, ex); }
                }
            }
        }

        /// <summary>
        /// Applies saved column widths and window size from _document.Settings. _layoutReady is
        /// forced off for the duration, so the Resize and ColumnWidthChanged handlers it triggers
        /// neither record a size nor schedule a save; the finally restores the earlier value. The
        /// method is also called after a backup restore, when _layoutReady is true.
        /// </summary>
        private void ApplySavedLayout()
        {
            bool previousReady = _layoutReady;
            _layoutReady = false;
            try
            {
                AppSettings settings = _document.Settings;
                if (_connections.View == View.Details && settings.ConnectionColumnWidths != null)
                {
                    int width;
                    foreach (ColumnHeader column in _connections.Columns)
                    {
                        // Widths are taken by column name, and only values from 0 to 10000 are
                        // used. Unknown names and out-of-range values leave the column's current
                        // width.
                        if (settings.ConnectionColumnWidths.TryGetValue(column.Name, out width)
                            && width >= 0 && width <= 10000) column.Width = width;
                    }
                }
                // Stored sizes outside 200–16384 wide or 150–16384 high are ignored as a whole,
                // and the window keeps its current size.
                if (settings.WindowClientWidth >= 200 && settings.WindowClientWidth <= 16384
                    && settings.WindowClientHeight >= 150 && settings.WindowClientHeight <= 16384)
                {
                    Rectangle area = Screen.FromControl(this).WorkingArea;
                    // The minimum size is first lowered to fit the working area, so a small screen
                    // does not force the window past its edges.
                    MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width),
                        Math.Min(MinimumSize.Height, area.Height));
                    // The frame thickness (window size minus client size) is subtracted from the
                    // working area. For example, with a 1280×720 area and a frame of 16 px wide
                    // and 39 px high, a saved 1600×900 becomes 1264×681. The 200 and 150 floors
                    // match the accepted ranges.
                    int maxWidth = Math.Max(200, area.Width - (Width - ClientSize.Width));
                    int maxHeight = Math.Max(150, area.Height - (Height - ClientSize.Height));
                    ClientSize = new Size(Math.Min(settings.WindowClientWidth, maxWidth),
                        Math.Min(settings.WindowClientHeight, maxHeight));
                }
                _normalClientSize = ClientSize;
            }
            finally
            {
                _layoutReady = previousReady;
            }
        }

        /// <summary>
        /// Writes window size and column widths into settings when they differ from what is stored,
        /// saving without a snapshot. Calling it cancels any pending debounce, so a direct call and
        /// the timer never both save the same change.
        /// </summary>
        private void PersistLayout()
        {
            if (_layoutSaveTimer != null) _layoutSaveTimer.Stop();
            // Skips during a lock or a pending auto-lock, after disposal, and whenever the
            // password is empty. Save needs the password, which is why BeginAutoLock persists
            // before clearing it.
            if (!_layoutReady || _locking || _autoLockPending || IsDisposed ||
                (!LocalUserMode && string.IsNullOrEmpty(_masterPassword))) return;
            AppSettings settings = _document.Settings;
            bool changed = settings.WindowClientWidth != _normalClientSize.Width
                || settings.WindowClientHeight != _normalClientSize.Height;
            Dictionary<string, int> widths = null;
            if (_connections.View == View.Details)
            {
                widths = _connections.Columns.Cast<ColumnHeader>()
                    .ToDictionary(c => c.Name, c => c.Width);
                // A change counts if there is no stored dictionary, if the counts differ, or if
                // any column name is missing or has a different width.
                changed |= settings.ConnectionColumnWidths == null
                    || settings.ConnectionColumnWidths.Count != widths.Count
                    || widths.Any(p => !settings.ConnectionColumnWidths.ContainsKey(p.Key)
                        || settings.ConnectionColumnWidths[p.Key] != p.Value);
            }
            if (!changed) return;

            int oldWidth = settings.WindowClientWidth, oldHeight = settings.WindowClientHeight;
            Dictionary<string, int> oldWidths = settings.ConnectionColumnWidths;
            // Settings are changed in place before saving, and the old values are kept so that a
            // failed Save leaves the document as it was.
            settings.WindowClientWidth = _normalClientSize.Width;
            settings.WindowClientHeight = _normalClientSize.Height;
            if (widths != null) settings.ConnectionColumnWidths = widths;
            if (!Save(false))
            {
                settings.WindowClientWidth = oldWidth;
                settings.WindowClientHeight = oldHeight;
                settings.ConnectionColumnWidths = oldWidths;
            }
        }

        private void UpdateAccessModeUi()
        {
        }

        private bool LocalUserMode { get { return false; } }

        private ConnectionEntry SelectedConnection()
        {
            return _connections.SelectedItems.Count == 0 ? null
                : (ConnectionEntry)_connections.SelectedItems[0].Tag;
        }

        private void RefreshGroups()
        {
            // Remembers the current group by its text so the selection survives the rebuild.
            string current = _group.SelectedItem as string;
            // Blank group names are left out. Distinct ignores case and keeps the first spelling
            // it meets, and the result is sorted with the default string comparer.
            List<string> groups = _document.Connections
                .Select(c => c.Group ?? string.Empty)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(s => s)
                .ToList();
            _group.BeginUpdate();
            _group.Items.Clear();
            _group.Items.Add("Все группы");
            foreach (string group in groups) _group.Items.Add(group);
            // IndexOf uses exact string equality. If the remembered group no longer exists, or
            // exists only in another casing, the selection falls back to index 0, all groups.
            int selected = current == null ? 0 : _group.Items.IndexOf(current);
            _group.SelectedIndex = selected < 0 ? 0 : selected;
            _group.EndUpdate();
        }

        /// <summary>
        /// Rebuilds all rows from HierarchicalConnections and keeps the selected row and the scroll
        /// position by connection id, not by row index. It also rewrites the status bar line.
        /// </summary>
        private void RefreshList()
        {
            if (_connections == null) return;
            // TopItem is only read in Details view, with a created handle and at least one row.
            // The pixel top of that row is kept as well, so the exact position can be restored,
            // not just the row.
            ListViewItem oldTop = _connections.View == View.Details && _connections.IsHandleCreated
                && _connections.Items.Count > 0 ? _connections.TopItem : null;
            string topId = oldTop == null ? null : ((ConnectionEntry)oldTop.Tag).Id;
            int topOffset = oldTop == null ? 0 : oldTop.Bounds.Top;
            string selectedId = SelectedConnection() == null ? null : SelectedConnection().Id;
            string query = (_search.Text ?? string.Empty).Trim();
            // Index 0 is "all groups" and -1 is no selection; both mean no group filter.
            string group = _group.SelectedIndex <= 0 ? null : _group.SelectedItem as string;
            _connections.BeginUpdate();
            _connections.Items.Clear();
            foreach (ConnectionEntry c in HierarchicalConnections(query, group))
            {
                // The route column shows the WireGuard profile whose id matches, ignoring case.
                // With no match, RouteLabel falls back to the direct-route text.
                WireGuardProfile wireGuard = _document.WireGuardProfiles.FirstOrDefault(
                    profile => string.Equals(profile.Id, c.WireGuardProfileId, StringComparison.OrdinalIgnoreCase));
                string route = RouteLabel(c, wireGuard);
                var credential = c.DefaultCredential();
                var item = new ListViewItem(c.Name);
                // Image 0 is the collapsed icon and 1 the expanded icon for rows that have
                // children; image 2 is a blank bitmap so that rows without children keep their
                // text aligned.
                item.ImageIndex = HasChildProfiles(c) ? (c.ChildrenExpanded ? 1 : 0) : 2;
                // A non-empty parent id indents the row one level. The tree never shows more than
                // one level below a root.
                item.IndentCount = string.IsNullOrEmpty(c.ParentConnectionId) ? 0 : 1;
                item.SubItems.Add(c.Host);
                item.SubItems.Add(c.Port.ToString());
                item.SubItems.Add(c.Group ?? string.Empty);
                // With no default credential, the column shows that Windows will ask for the
                // login.
                item.SubItems.Add(credential == null ? "Запрос Windows" : credential.Label);
                item.SubItems.Add(route);
                item.SubItems.Add(SessionStatus(c.Id));
                item.Tag = c;
                _connections.Items.Add(item);
            }
            // The selection is found again by id, ignoring case. If the selected connection is now
            // filtered out, nothing is selected.
            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                foreach (ListViewItem item in _connections.Items)
                {
                    if (string.Equals(((ConnectionEntry)item.Tag).Id, selectedId, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Selected = true;
                        item.Focused = true;
                        break;
                    }
                }
            }
            _connections.EndUpdate();
            // Setting TopItem scrolls the saved top row back to the top. The message then passes
            // the difference between its current top and its former top as the scroll amount, so a
            // row that sat partly scrolled returns to the same pixel position.
            if (topId != null)
            {
                ListViewItem restoredTop = _connections.Items.Cast<ListViewItem>()
                    .FirstOrDefault(i => string.Equals(((ConnectionEntry)i.Tag).Id, topId,
                        StringComparison.OrdinalIgnoreCase));
                if (restoredTop != null)
                {
                    _connections.TopItem = restoredTop;
                    SendMessage(_connections.Handle, 0x1014, IntPtr.Zero,
                        new IntPtr(restoredTop.Bounds.Top - topOffset));
                }
            }
            // The WireGuard count covers all profiles for which WireGuardService.IsActive returns
            // true, and the connection count covers the whole document, not just the filtered
            // rows.
            int active = _document.WireGuardProfiles.Count(WireGuardService.IsActive);
            _status.Text = "Подключений: " + _document.Connections.Count +
                "   |   WireGuard: " + active + " активно   |   Хранилище: " + _store.PathName;
        }

        /// <summary>
        /// The route label is the tunnel profile's name when one is given. Otherwise it is the
        /// direct-route text, with a port-knocking suffix when the connection's PortKnocking is
        /// enabled. It is also part of the text the search box matches.
        /// </summary>
        internal static string RouteLabel(ConnectionEntry connection, WireGuardProfile wireGuard)
        {
            if (wireGuard != null) return wireGuard.Name;
            bool knock = connection != null && connection.PortKnocking != null && connection.PortKnocking.Enabled;
            return knock ? "Напрямую (PortKnocking)" : "Напрямую";
        }

        /// <summary>
        /// Updates only the session column text, without the cost of a full rebuild. SubItems[6] is
        /// the session column because of the add order, whatever the display order.
        /// </summary>
        private void RefreshSessionStatuses()
        {
            foreach (ListViewItem item in _connections.Items)
            {
                var connection = (ConnectionEntry)item.Tag;
                item.SubItems[6].Text = SessionStatus(connection.Id);
            }
        }

        /// <summary>
        /// Moves columns to the positions saved by name: position i goes to the column named
        /// order[i]. Names with no matching column are skipped, and columns missing from the list
        /// keep their DisplayIndex.
        /// </summary>
        private void ApplyColumnOrder()
        {
            List<string> order = _document.Settings.ConnectionColumnOrder;
            if (order == null) return;
            for (int i = 0; i < order.Count; i++)
            {
                ColumnHeader column = _connections.Columns[order[i]];
                if (column != null) column.DisplayIndex = i;
            }
        }

        private void SaveColumnOrder()
        {
            if (IsDisposed || _connections.IsDisposed) return;
            // The current visual order is read as column names sorted by DisplayIndex.
            List<string> order = _connections.Columns.Cast<ColumnHeader>()
                .OrderBy(column => column.DisplayIndex).Select(column => column.Name).ToList();
            // An unchanged order, compared ignoring case, is not saved. Save here takes a
            // snapshot, since the default argument is true.
            if (_document.Settings.ConnectionColumnOrder != null &&
                _document.Settings.ConnectionColumnOrder.SequenceEqual(order, StringComparer.OrdinalIgnoreCase)) return;
            _document.Settings.ConnectionColumnOrder = order;
            Save();
        }

        /// <summary>
        /// Sets up the expand/collapse icons and the input handlers for the two-level tree.
        /// </summary>
        private void InitializeHierarchy()
        {
            // The 20×24 image size also sets row height and indent. Index 2 is the blank
            // placeholder used for rows without children.
            var images = new ImageList { ImageSize = new Size(20, 24), ColorDepth = ColorDepth.Depth32Bit };
            images.Images.Add(HierarchyIcon(false));
            images.Images.Add(HierarchyIcon(true));
            images.Images.Add(new Bitmap(20, 24));
            _connections.SmallImageList = images;
            Disposed += delegate { images.Dispose(); };
            _connections.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                // A left click on the icon area of a row toggles its children; clicks elsewhere
                // select as usual.
                if (e.Button != MouseButtons.Left) return;
                var hit = _connections.HitTest(e.Location);
                if (hit.Item != null && (hit.Location & ListViewHitTestLocations.Image) != 0)
                    ToggleChildren((ConnectionEntry)hit.Item.Tag);
            };
            _connections.MouseDoubleClick += delegate(object sender, MouseEventArgs e)
            {
                var hit = _connections.HitTest(e.Location);
                // A double-click on the icon connects nothing, so fast clicks on the expander only
                // toggle. Anywhere else on the row, it connects to the selected connection.
                if ((hit.Location & ListViewHitTestLocations.Image) == 0) ConnectSelected(sender, e);
            };
            // Right expands and Left collapses a parent row. The toggle runs only when the state
            // differs from the one asked for, and the key is suppressed so the list does not
            // handle it as well.
            _connections.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                var connection = SelectedConnection();
                if (connection == null || (e.KeyCode != Keys.Left && e.KeyCode != Keys.Right) ||
                    !HasChildProfiles(connection)) return;
                if (connection.ChildrenExpanded != (e.KeyCode == Keys.Right)) ToggleChildren(connection);
                e.SuppressKeyPress = true;
            };
        }

        /// <summary>
        /// Draws a 15×15 box at (2,4) with a horizontal bar. The vertical bar is added only when
        /// collapsed, so a collapsed row shows a plus and an expanded one a minus.
        /// </summary>
        private static Bitmap HierarchyIcon(bool expanded)
        {
            var bitmap = new Bitmap(20, 24);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.FromArgb(0, 133, 170), 2.0f))
            using (Brush fill = new SolidBrush(Color.FromArgb(230, 245, 250)))
            {
                graphics.FillRectangle(fill, 2, 4, 15, 15);
                graphics.DrawRectangle(pen, 2, 4, 15, 15);
                graphics.DrawLine(pen, 5, 11, 14, 11);
                if (!expanded) graphics.DrawLine(pen, 9, 7, 9, 16);
            }
            return bitmap;
        }

        /// <summary>
        /// A connection counts as a parent if any entry's ParentConnectionId equals its id,
        /// ignoring case. The list is scanned on every call.
        /// </summary>
        private bool HasChildProfiles(ConnectionEntry parent) =>
            _document.Connections.Any(c => string.Equals(c.ParentConnectionId,
                parent.Id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Flips ChildrenExpanded, saves it without a snapshot and redraws the list. If the save
        /// fails the flag is reverted, but the list is still redrawn.
        /// </summary>
        private void ToggleChildren(ConnectionEntry parent)
        {
            if (!HasChildProfiles(parent)) return;
            // The top row and the toggled row's pixel top are captured before the rebuild, so the
            // clicked row stays under the pointer instead of the view jumping.
            ListViewItem top = _connections.TopItem;
            string topId = top == null ? null : ((ConnectionEntry)top.Tag).Id;
            ListViewItem beforeToggle = _connections.Items.Cast<ListViewItem>()
                .FirstOrDefault(i => ((ConnectionEntry)i.Tag).Id == parent.Id);
            int offset = beforeToggle == null ? -1 : beforeToggle.Bounds.Top;
            bool previous = parent.ChildrenExpanded;
            parent.ChildrenExpanded = !previous;
            if (!Save(false)) parent.ChildrenExpanded = previous;
            RefreshList();
            ListViewItem restoredTop = _connections.Items.Cast<ListViewItem>()
                .FirstOrDefault(i => ((ConnectionEntry)i.Tag).Id == topId);
            // The old top row is restored first; then the view is shifted by the difference
            // between the toggled row's new top and its old one. An offset of -1 means the row was
            // not found, and then no shift is made.
            if (restoredTop != null) _connections.TopItem = restoredTop;
            ListViewItem afterToggle = _connections.Items.Cast<ListViewItem>()
                .FirstOrDefault(i => ((ConnectionEntry)i.Tag).Id == parent.Id);
            if (afterToggle != null && offset >= 0)
                SendMessage(_connections.Handle, 0x1014, IntPtr.Zero,
                    new IntPtr(afterToggle.Bounds.Top - offset));
        }

        /// <summary>
        /// Needs the administrator password. Before the backup is written, the current document is
        /// saved with a snapshot, so the backup file holds what is on screen. The backup is made
        /// from the store file with the current password, and the message tells the user that this
        /// password is needed to restore it.
        /// </summary>
        private void CreateBackup(object sender, EventArgs e)
        {
            if (!VerifyAdministratorPassword(this, "создания резервной копии")) return;
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Резервная копия PelmeVia (*.lsremote-backup)|*.lsremote-backup",
                DefaultExt = "lsremote-backup",
                AddExtension = true,
                FileName = "PelmeViaRemote-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm")
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    if (!Save(true)) return;
                    VaultBackupService.Create(_store.PathName, dialog.FileName, _masterPassword);
                    MessageBox.Show(this, "Полная резервная копия сохранена и проверена. Для восстановления нужен пароль администратора, действовавший при создании копии.",
                        "Резервное копирование", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { Ui.Error(this, ex); }
            }
        }

        private void RestoreBackup(object sender, EventArgs e)
        {
            // Replacing the document while a launch is running would leave StartConnection writing
            // states for the old set of connections, so the restore is refused until _preparing is
            // empty.
            if (_preparing.Count > 0)
            {
                Ui.Error(this, new InvalidOperationException("Дождись завершения подготовки подключений перед восстановлением."));
                return;
            }
            if (!VerifyAdministratorPassword(this, "восстановления резервной копии")) return;
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "Резервная копия PelmeVia (*.lsremote-backup)|*.lsremote-backup",
                InitialDirectory = Path.Combine(Path.GetDirectoryName(_store.PathName), "Backups")
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                using (var password = PasswordDialog.BackupPassword())
                {
                    password.Text = "Пароль администратора на момент создания копии";
                    if (password.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // The backup is read with the password entered here, which can differ from
                        // the current master password, as the dialog title says.
                        VaultDocument incoming = VaultBackupService.Read(dialog.FileName, password.PasswordValue);
                        if (MessageBox.Show(this, "Заменить подключения и настройки полной резервной копией?\r\n" +
                            "Подключений: " + incoming.Connections.Count + ".\r\n" +
                            "Текущее состояние будет сохранено в Data\\Backups. Действующие RDP-сеансы не закрываются. Пароль входа останется текущим.",
                            "Восстановление", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                        // After Restore, the document in memory is swapped for the restored one.
                        // Column order, layout, groups and rows are then reapplied from its
                        // settings. Running RDP sessions keep their entries in _rdpSessions.
                        VaultBackupService.Restore(_store, incoming, _masterPassword);
                        _document = incoming;
                        ApplyColumnOrder();
                        ApplySavedLayout();
                        RefreshGroups();
                        RefreshList();
                        RemoteOperationLog.Write("backup-restore", "completed", null);
                        MessageBox.Show(this, "Подключения и настройки восстановлены.",
                            "Восстановление", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        RemoteOperationLog.Write("backup-restore", "failed", ex);
                        Ui.Error(this, ex);
                    }
                }
            }
        }

        /// <summary>
        /// A connection matches when its group equals the selected group (culture-aware, ignoring
        /// case) and the query appears anywhere in its name, host, group, description or route
        /// label. Null fields become empty in the concatenation, and an empty query matches every
        /// connection in the group.
        /// </summary>
        private bool MatchesFilter(ConnectionEntry c, string query, string group)
        {
            if (group != null && !string.Equals(c.Group, group, StringComparison.CurrentCultureIgnoreCase))
                return false;
            WireGuardProfile wireGuard = _document.WireGuardProfiles.FirstOrDefault(
                p => string.Equals(p.Id, c.WireGuardProfileId, StringComparison.OrdinalIgnoreCase));
            string searchable = c.Name + " " + c.Host + " " + c.Group + " " +
                c.Description + " " + RouteLabel(c, wireGuard);
            return query.Length == 0 || searchable.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Entries with no parent id count as roots, and so do entries whose parent id points to no
        /// existing connection; such orphans are shown at the top level.
        /// </summary>
        private bool IsRootConnection(ConnectionEntry c)
        {
            return string.IsNullOrEmpty(c.ParentConnectionId) || !_document.Connections.Any(
                p => string.Equals(p.Id, c.ParentConnectionId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Yields the rows in display order: roots sorted by group and then name, each followed by
        /// its children sorted by name when it is expanded.
        /// </summary>
        private IEnumerable<ConnectionEntry> HierarchicalConnections(string query, string group)
        {
            foreach (ConnectionEntry root in _document.Connections
                .Where(IsRootConnection)
                .OrderBy(c => c.Group).ThenBy(c => c.Name))
            {
                List<ConnectionEntry> children = _document.Connections.Where(
                    c => string.Equals(c.ParentConnectionId, root.Id, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(c => c.Name).ToList();
                bool rootVisible = MatchesFilter(root, query, group);
                var visibleMatchingChildren = children.Where(c => MatchesFilter(c, query, group)).ToList();
                // A root is shown if it matches or any child matches. For example, a search for
                // "db" shows the root "Office", even though it does not match, because its child
                // "db-01" matches.
                if (!rootVisible && visibleMatchingChildren.Count == 0) continue;
                yield return root;
                // Children appear only under an expanded root. With a search or group filter
                // active only the matching children appear, and without a filter all of them do.
                if (!root.ChildrenExpanded) continue;
                bool filtered = query.Length > 0 || group != null;
                foreach (ConnectionEntry child in filtered ? visibleMatchingChildren : children)
                    yield return child;
            }
        }

        /// <summary>
        /// Creates a child profile: CloneConnectionCore attaches the copy to the selected
        /// connection, or to that connection's parent if it has one.
        /// </summary>
        private void CreateUserProfile(object sender, EventArgs e) => CloneConnectionCore(true);

        private void AddConnection(object sender, EventArgs e)
        {
            // The dialog receives the group names for suggestions and AuthorizePasswordReveal,
            // which asks for the administrator password before a saved password is shown.
            using (var dialog = new ConnectionDialog(null, ExistingGroups(), _document.WireGuardProfiles,
                AuthorizePasswordReveal))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The new entry is added, then saved with a snapshot. If the save fails it is
                    // removed again, so the list never shows an entry that is not on disk.
                    _document.Connections.Add(dialog.Result);
                    if (Save(true))
                    {
                        RefreshGroups();
                        RefreshList();
                    }
                    else _document.Connections.Remove(dialog.Result);
                }
            }
        }

        private void EditConnection(object sender, EventArgs e)
        {
            ConnectionEntry selected = SelectedConnection();
            if (selected == null) return;
            // Credentials are synchronized before the dialog opens so that it edits current data;
            // if synchronizing fails, the edit is not started.
            if (!SynchronizeCredentials(null)) return;
            using (var dialog = new ConnectionDialog(selected, ExistingGroups(), _document.WireGuardProfiles,
                AuthorizePasswordReveal))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Credentials that were on the entry but are missing from the dialog's result,
                    // matched by Id, count as removed. They may also have to be removed from child
                    // profiles.
                    var removedCredentialIds = selected.Credentials
                        .Where(c => !dialog.Result.Credentials.Any(remaining => remaining.Id == c.Id))
                        .Select(c => c.Id).ToList();
                    if (!ConfirmSharedCredentialRemoval(selected, removedCredentialIds)) return;
                    int index = _document.Connections.IndexOf(selected);
                    // The dialog's result replaces the entry at the same index. If
                    // SaveCredentialChanges fails, the original object is put back.
                    _document.Connections[index] = dialog.Result;
                    // Removals reach the child profiles only when the edited entry is a root (it
                    // has no parent id); editing a child never strips credentials from its
                    // siblings.
                    if (!SaveCredentialChanges(dialog.Result.Id,
                        string.IsNullOrEmpty(selected.ParentConnectionId) ? removedCredentialIds : null))
                        _document.Connections[index] = selected;
                    RefreshGroups();
                    RefreshList();
                }
            }
        }

        private void CloneConnection(object sender, EventArgs e) => CloneConnectionCore(false);

        /// <summary>
        /// Clones the selected entry under a fresh identity through CloneAsNew and opens it in the
        /// edit dialog. A user profile, or a copy of a child, is attached to the parent of the
        /// selected entry if that parent exists, and to the selected entry otherwise.
        /// </summary>
        private void CloneConnectionCore(bool userProfile)
        {
            ConnectionEntry selected = SelectedConnection();
            if (selected == null) return;
            ConnectionEntry clone = selected.CloneAsNew(true);
            ConnectionEntry root = null;
            if (userProfile || !string.IsNullOrEmpty(selected.ParentConnectionId))
            {
                root = _document.Connections.FirstOrDefault(
                    c => string.Equals(c.Id, selected.ParentConnectionId, StringComparison.OrdinalIgnoreCase)) ?? selected;
                clone.ParentConnectionId = root.Id;
            }
            clone.Name = selected.Name + " (копия)";
            // Names get the copy suffix and then a number until no name clashes, ignoring case.
            // For example, with "Srv (копия)" already present, the next copy of "Srv" becomes "Srv
            // (копия 2)", then "Srv (копия 3)".
            int copy = 2;
            while (_document.Connections.Any(c =>
                string.Equals(c.Name, clone.Name, StringComparison.CurrentCultureIgnoreCase)))
                clone.Name = selected.Name + " (копия " + copy++ + ")";

            using (var dialog = new ConnectionDialog(clone, ExistingGroups(), _document.WireGuardProfiles,
                AuthorizePasswordReveal))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _document.Connections.Add(dialog.Result);
                    bool previousExpanded = root != null && root.ChildrenExpanded;
                    // The parent is expanded so that the new child is visible after the refresh.
                    // If the save fails, both the added entry and the previous expand state are
                    // put back.
                    if (root != null) root.ChildrenExpanded = true;
                    if (SaveCredentialChanges(dialog.Result.Id))
                    {
                        RefreshGroups();
                        RefreshList();
                    }
                    else
                    {
                        _document.Connections.Remove(dialog.Result);
                        if (root != null) root.ChildrenExpanded = previousExpanded;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the selected entry and its direct children together, after a confirmation that
        /// states how many children are affected.
        /// </summary>
        private void DeleteConnection(object sender, EventArgs e)
        {
            ConnectionEntry selected = SelectedConnection();
            if (selected == null) return;
            List<ConnectionEntry> removed = _document.Connections.Where(c =>
                c.Id == selected.Id || string.Equals(c.ParentConnectionId, selected.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            string prompt = "Удалить подключение «" + selected.Name + "» и сохранённые в нём учётные данные?";
            if (removed.Count > 1) prompt += "\r\nТакже будут удалены дочерние профили: " + (removed.Count - 1) + ".";
            if (MessageBox.Show(this, prompt, "Подтверждение удаления",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // A copy of the list is kept. If the save fails, the whole list is swapped back, so
            // the removed entries return in their original order.
            List<ConnectionEntry> previous = _document.Connections.ToList();
            _document.Connections.RemoveAll(removed.Contains);
            if (!Save()) _document.Connections = previous;
            RefreshGroups();
            RefreshList();
        }

        /// <summary>
        /// Returns the raw group of every connection, with empty strings for missing ones and
        /// duplicates included, for the dialog to offer.
        /// </summary>
        private IEnumerable<string> ExistingGroups()
        {
            return _document.Connections.Select(c => c.Group ?? string.Empty).ToArray();
        }

        private void ManageWireGuard(object sender, EventArgs e)
        {
            // The dialog edits _document's profiles directly and gets a save callback that redraws
            // the list after a successful save, plus an authorization callback for showing private
            // keys.
            using (var dialog = new WireGuardProfilesDialog(_document,
                () => { bool saved = Save(); if (saved) RefreshList(); return saved; },
                AuthorizeWireGuardSecret))
            {
                dialog.ShowDialog(this);
            }
            // The list is redrawn after the dialog closes in any case, so route labels and the
            // active tunnel count reflect changes that were not saved.
            RefreshList();
        }

        private bool AuthorizeWireGuardSecret(IWin32Window owner)
        {
            return VerifyAdministratorPassword(owner, "показа закрытых ключей WireGuard");
        }

        /// <summary>
        /// An async void click handler; StartConnection catches its own failures and shows them, so
        /// they do not escape to the message loop.
        /// </summary>
        private async void ConnectSelected(object sender, EventArgs e)
        {
            ConnectionEntry selected = SelectedConnection();
            if (selected != null) await SelectCredentialsAndConnect(selected);
        }

        private async void ConnectWithOptions(object sender, EventArgs e)
        {
            ConnectionEntry selected = SelectedConnection();
            if (selected != null) await SelectCredentialsAndConnect(selected);
        }

        /// <summary>
        /// Synchronizes credentials, lets the user pick a credential, tunnel, admin-session and
        /// port-knocking option, and then starts the connection.
        /// </summary>
        private async Task SelectCredentialsAndConnect(ConnectionEntry selected)
        {
            if (!SynchronizeCredentials(null))
                return;

            // The credential ids that are saved now serve as the baseline for finding removals
            // that the selection dialog makes.
            List<string> savedCredentialIds = selected.Credentials.Select(c => c.Id).ToList();
            // Callback for the selection dialog. It finds ids that have disappeared from
            // selected.Credentials since the last save, asks about removing them from children
            // that share them, and saves. After a successful save the baseline is reset, so a
            // later call reports only new removals.
            bool ProtectRemovedCredentials()
            {
                List<string> removedCredentialIds = savedCredentialIds.Where(
                    id => !selected.Credentials.Any(c => c.Id == id)).ToList();
                if (!ConfirmSharedCredentialRemoval(selected, removedCredentialIds)) return false;
                bool saved = SaveCredentialChanges(selected.Id,
                    string.IsNullOrEmpty(selected.ParentConnectionId) ? removedCredentialIds : null);
                if (saved) savedCredentialIds = selected.Credentials.Select(c => c.Id).ToList();
                if (saved) RefreshList();
                return saved;
            }
            using (var dialog = new CredentialSelectionDialog(selected, _document.WireGuardProfiles,
                ProtectRemovedCredentials))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await StartConnection(selected, dialog.SelectedCredential, dialog.SelectedWireGuardProfile,
                    dialog.AdminSession, dialog.PortKnocking);
            }
        }

        /// <summary>
        /// Returns true when a live process already exists for the session key, bringing its window
        /// forward. A process without a main window yet also returns true, so a second click does
        /// not start a second client while the first is still opening. An exited process or any
        /// exception returns false, which lets StartConnection launch again.
        /// </summary>
        private bool TryOpenSession(string id)
        {
            Process process;
            if (!_rdpSessions.TryGetValue(id, out process)) return false;
            try
            {
                if (process.HasExited) return false;
                process.Refresh();
                if (process.MainWindowHandle == IntPtr.Zero)
                {
                    _status.Text = "RDP уже запущен; его окно ещё подготавливается.";
                    return true;
                }
                ShowWindow(process.MainWindowHandle, 9);
                SetForegroundWindow(process.MainWindowHandle);
                return true;
            }
            catch { return false; }
        }

        private async Task StartConnection(ConnectionEntry selected, CredentialProfile credential,
            WireGuardProfile tunnel, bool admin, bool knock)
        {
            // The key combines the connection and the credential, so the same server can be opened
            // once for each credential.
            string sessionKey = ConnectionCredentialPool.SessionKey(selected, credential);
            if (TryOpenSession(sessionKey)) return;
            // HashSet.Add returns false when the key is already being prepared, so a click during
            // a slow tunnel start or launch is dropped.
            if (!_preparing.Add(sessionKey)) return;
            _sessionStates[selected.Id] = "Подготовка подключения…";
            RefreshSessionStatuses();
            RemoteOperationLog.Write("connect", "started", null);
            try
            {
                // The background tasks get Clone results for the credential, the tunnel and all
                // WireGuard profiles. Settings values are read here on the UI thread, before the
                // first await.
                CredentialProfile launchCredential = credential == null ? null : credential.Clone(true);
                WireGuardProfile launchTunnel = tunnel == null ? null : tunnel.Clone(true);
                List<WireGuardProfile> tunnelProfiles = _document.WireGuardProfiles.Select(p => p.Clone(true)).ToList();
                int lifetime = _document.Settings.CredentialLifetimeSeconds;
                bool warnOnCertificateErrors = _document.Settings.WarnOnRdpCertificateErrors;
                if (tunnel != null)
                {
                    // Without a WireGuard executable, the method returns early from inside the
                    // try. The finally still removes the key from _preparing and redraws the
                    // status column.
                    if (WireGuardService.FindExecutable() == null)
                    {
                        _sessionStates[selected.Id] = "WireGuard не установлен";
                        WireGuardRequiredDialog.ShowRequired(this);
                        return;
                    }
                    // Tunnel activation runs on a pool thread. The await then resumes on the UI
                    // thread, so the dictionary updates that follow need no locking.
                    await Task.Run(() => WireGuardService.Activate(launchTunnel, tunnelProfiles));
                    RemoteOperationLog.Write("wireguard", "active", null);
                }

                // The launch uses a copy of the entry with the admin and port-knocking choices
                // from the dialog, so these one-time options are not written into the saved
                // connection.
                ConnectionEntry launch = selected.Clone(false);
                launch.Options.AdminSession = admin;
                if (launch.PortKnocking == null) launch.PortKnocking = new PortKnockOptions();
                launch.PortKnocking.Enabled = knock;
                Process process = await Task.Run(() => RdpLauncher.Launch(
                    launch, launchCredential, lifetime, warnOnCertificateErrors));
                Process previous;
                // An older process object still stored under this key was found exited or failed
                // by TryOpenSession, so it is disposed before being replaced.
                if (_rdpSessions.TryGetValue(sessionKey, out previous)) previous.Dispose();
                if (process != null) _rdpSessions[sessionKey] = process;
                _sessionStates[selected.Id] = "Окно RDP открыто";
                RemoteOperationLog.Write("mstsc", "started", null);
                // Reference counting applies only to tunnels that have DisconnectAfterRdpCloses
                // set on the profile object passed in.
                if (tunnel != null && tunnel.DisconnectAfterRdpCloses)
                    TrackWireGuardSession(process, tunnel);
            }
            catch (Exception ex)
            {
                _sessionStates[selected.Id] = "Ошибка подключения";
                RemoteOperationLog.Write("connect", "failed", ex);
                if (!IsDisposed) Ui.Error(this, ex);
            }
            finally
            {
                // Runs on every path, including the early WireGuard return and failures, so one
                // failed attempt never blocks later clicks for the same key.
                _preparing.Remove(sessionKey);
                if (!IsDisposed) RefreshSessionStatuses();
            }
        }

        /// <summary>
        /// Wraps ConnectionCredentialPool.Synchronize. Failures are logged and shown, and false
        /// tells the caller to stop without saving.
        /// </summary>
        private bool SynchronizeCredentials(string editedId)
        {
            try
            {
                ConnectionCredentialPool.Synchronize(_document, editedId);
                return true;
            }
            catch (Exception ex)
            {
                RemoteOperationLog.Write("credential-pool", "failed", ex);
                Ui.Error(this, ex);
                return false;
            }
        }

        /// <summary>
        /// Removes credentials derived from the given root ids from children on the same host and
        /// port, synchronizes and saves. If either step fails, every connection gets its captured
        /// Credentials reference back.
        /// </summary>
        private bool SaveCredentialChanges(string editedId, IEnumerable<string> removedRootCredentials = null)
        {
            var previous = _document.Connections.ToDictionary(c => c.Id, c => c.Credentials);
            if (removedRootCredentials != null)
            {
                // A child is affected only when its host (ignoring case) and port both equal those
                // of the edited root; children that point at other servers keep their credentials.
                foreach (ConnectionEntry child in _document.Connections.Where(c =>
                    string.Equals(c.ParentConnectionId, editedId, StringComparison.OrdinalIgnoreCase) &&
                    c.Port == _document.Connections.First(p => p.Id == editedId).Port &&
                    string.Equals(c.Host, _document.Connections.First(p => p.Id == editedId).Host,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    // A child credential is linked to a root credential through
                    // ParentCredentialId, or through its own Id when that is null, which is how a
                    // shared credential can be matched by id alone.
                    child.Credentials = child.Credentials
                        .Where(c => !removedRootCredentials.Contains(c.ParentCredentialId ?? c.Id)).ToList();
                }
            }
            if (SynchronizeCredentials(editedId) && Save()) return true;
            foreach (ConnectionEntry connection in _document.Connections)
                connection.Credentials = previous[connection.Id];
            return false;
        }

        /// <summary>
        /// Asks before removed root credentials are also removed from children. The question
        /// appears only when the entry is a root and some child on the same host and port holds one
        /// of those credentials; otherwise the method returns true without asking. The dialog's
        /// default button is No.
        /// </summary>
        private bool ConfirmSharedCredentialRemoval(ConnectionEntry selected, List<string> removed)
        {
            bool shared = string.IsNullOrEmpty(selected.ParentConnectionId) && _document.Connections.Any(child =>
                string.Equals(child.ParentConnectionId, selected.Id, StringComparison.OrdinalIgnoreCase) &&
                child.Port == selected.Port &&
                string.Equals(child.Host, selected.Host, StringComparison.OrdinalIgnoreCase) &&
                child.Credentials.Any(c => removed.Contains(c.ParentCredentialId ?? c.Id)));
            return !shared || MessageBox.Show(this,
                "Удалённые учётные данные используются в дочерних подключениях. Удалить сохранённые логины и пароли также из этих подключений? Без сохранённых данных Windows запросит их при входе.",
                "Общий список пользователей", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        // Регистрирует окно RDP, связывает его с туннелем и не блокирует UI.
        private void TrackWireGuardSession(Process process, WireGuardProfile profile)
        {
            // Without a process or profile there is nothing to track, so the tunnel is left as it
            // is.
            if (process == null || profile == null) return;
            string profileId = profile.Id;
            // The count rises before Exited is wired, so a window that closes at once still finds
            // its own count to decrement.
            lock (_wireGuardSessionSync)
            {
                int openSessions;
                _wireGuardSessionCounts.TryGetValue(profileId, out openSessions);
                _wireGuardSessionCounts[profileId] = openSessions + 1;
            }
            try
            {
                // Exited is raised on a thread-pool thread, which is why the count is changed
                // under the lock and the tunnel work is posted to the UI thread.
                process.EnableRaisingEvents = true;
                process.Exited += delegate
                {
                    // For example, two RDP windows over one tunnel give a count of 2. Closing the
                    // first leaves 1 and the tunnel up; closing the second removes the entry and
                    // marks it as the last session.
                    bool lastSession = false;
                    lock (_wireGuardSessionSync)
                    {
                        int openSessions;
                        if (_wireGuardSessionCounts.TryGetValue(profileId, out openSessions))
                        {
                            openSessions--;
                            if (openSessions <= 0)
                            {
                                _wireGuardSessionCounts.Remove(profileId);
                                lastSession = true;
                            }
                            else _wireGuardSessionCounts[profileId] = openSessions;
                        }
                    }
                    if (!lastSession || IsDisposed) return;
                    try
                    {
                        BeginInvoke(new MethodInvoker(delegate
                        {
                            // The profile is looked up again by id on the UI thread. The tunnel is
                            // shut down only if the profile still exists, still asks to disconnect
                            // after RDP closes, and is still active.
                            WireGuardProfile current = _document.WireGuardProfiles.FirstOrDefault(
                                item => string.Equals(item.Id, profileId, StringComparison.OrdinalIgnoreCase));
                            if (current == null || !current.DisconnectAfterRdpCloses ||
                                !WireGuardService.IsActive(current)) return;
                            try
                            {
                                WireGuardService.Deactivate(current);
                                RefreshList();
                            }
                            catch (Exception ex) { Ui.Error(this, ex); }
                        }));
                    }
                    catch (InvalidOperationException) { }
                };
            }
            catch
            {
                lock (_wireGuardSessionSync)
                {
                    int openSessions;
                    if (_wireGuardSessionCounts.TryGetValue(profileId, out openSessions))
                    {
                        if (openSessions <= 1) _wireGuardSessionCounts.Remove(profileId);
                        else _wireGuardSessionCounts[profileId] = openSessions - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Counts tracked windows whose session key maps to this connection id. Two or more give
        /// "windows open: N", exactly one gives the single-window text, and none falls back to the
        /// last recorded state or to "not started".
        /// </summary>
        internal string SessionStatus(string id)
        {
            int count = _rdpSessions.Keys.Count(key => ConnectionCredentialPool.ConnectionId(key) == id);
            if (count > 1) return "Открыто окон RDP: " + count;
            if (count == 1) return "Окно RDP открыто";
            string state;
            return _sessionStates.TryGetValue(id, out state) ? state : "Не запущен";
        }

        /// <summary>
        /// Right-click selection for the context menu. The old selection is cleared first, so
        /// right-clicking empty space leaves nothing selected and the menu's Opening handler
        /// cancels it.
        /// </summary>
        private void SelectContextConnection(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            ListViewItem item = _connections.GetItemAt(e.X, e.Y);
            _connections.SelectedItems.Clear();
            if (item == null) return;
            item.Selected = true;
            item.Focused = true;
        }

        /// <summary>
        /// Exports the chosen entry together with its direct children, with every item preselected
        /// in the selection dialog.
        /// </summary>
        private void ExportSelectedProfile(object sender, EventArgs e)
        {
            if (_connections.SelectedItems.Count != 1) return;
            ConnectionEntry selected = _connections.SelectedItems[0].Tag as ConnectionEntry;
            if (selected == null) return;
            ExportProfiles(_document.Connections.Where(
                c => c.Id == selected.Id || string.Equals(c.ParentConnectionId, selected.Id, StringComparison.OrdinalIgnoreCase)), true);
        }

        private void ExportProfiles(object sender, EventArgs e)
            => ExportProfiles(_document.Connections);

        /// <summary>
        /// Exports connections to a password-protected package or installer after the administrator
        /// password check. The empty check looks at the whole document, not at the connections
        /// passed in.
        /// </summary>
        private void ExportProfiles(IEnumerable<ConnectionEntry> connections, bool selectAll = false)
        {
            if (_document.Connections.Count == 0)
            {
                MessageBox.Show(this, LanguageManager.Translate("Нет подключений для экспорта."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!VerifyAdministratorPassword(this, "экспорта профилей")) return;
            using (var selection = new ExportSelectionDialog(connections, AuthorizePasswordReveal, selectAll))
            {
                if (selection.ShowDialog(this) != DialogResult.OK) return;
                using (var dialog = PasswordDialog.PackagePassword(true))
                {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                using (var saveDialog = new SaveFileDialog
                {
                    Filter = "ZIP-архив профиля (*.zip)|*.zip|Установщик профиля для пользователя (*.exe)|*.exe|Профиль PelmeVia Remote (*.lsremote)|*.lsremote",
                    DefaultExt = "zip",
                    AddExtension = true,
                    FileName = "PelmeVia-Remote-профиль"
                })
                {
                    if (saveDialog.ShowDialog(this) != DialogResult.OK) return;
                    // FilterIndex is 1-based: 2 is the installer and 3 the single profile, and
                    // anything else gives a zip.
                    string extension = saveDialog.FilterIndex == 2 ? ".exe" : saveDialog.FilterIndex == 3 ? ".lsremote" : ".zip";
                    string path = Path.ChangeExtension(saveDialog.FileName, extension);
                    // ChangeExtension can turn the chosen name into another file that the save
                    // dialog never asked about, so overwriting it needs its own confirmation.
                    if (!string.Equals(path, saveDialog.FileName, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                    {
                        if (MessageBox.Show(this, "Файл уже существует. Заменить его?\r\n" + path,
                            "Экспорт", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    }
                    try
                    {
                        // The installer format goes through UserInstallerBundleService and the
                        // other two through ProfilePackageService. The format is taken from the
                        // path's extension and the same inputs are passed.
                        if (saveDialog.FilterIndex == 2)
                            UserInstallerBundleService.Export(selection.SelectedConnections,
                                _document.WireGuardProfiles, selection.IncludeCredentials, dialog.PasswordValue, path);
                        else ProfilePackageService.Export(selection.SelectedConnections, _document.WireGuardProfiles,
                            selection.IncludeCredentials, dialog.PasswordValue, path);
                        MessageBox.Show(this, LanguageManager.Translate("Экспортировано подключений: " + selection.SelectedConnections.Count),
                            "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex) { Ui.Error(this, ex); }
                }
                }
            }
        }

        private bool AuthorizePasswordReveal(IWin32Window owner)
        {
            return VerifyAdministratorPassword(owner, "показа сохранённого пароля");
        }

        /// <summary>
        /// Administrator re-check state kept for the form's lifetime: the count of wrong passwords
        /// in a row and the UTC time until which new attempts are refused.
        /// </summary>
        private int _administratorVerificationFailures;
        private DateTime _administratorVerificationBlockedUntilUtc;

        /// <summary>
        /// Confirms the administrator password by trying to load the vault with it. The loaded
        /// document is not used; only whether the load succeeds matters. While locked out it shows
        /// the remaining wait and returns false without asking.
        /// </summary>
        private bool VerifyAdministratorPassword(IWin32Window owner, string action)
        {
            DateTime now = DateTime.UtcNow;
            if (now < _administratorVerificationBlockedUntilUtc)
            {
                // The wait is rounded up and is at least 1 s; with 2.3 s left the message says 3.
                int wait = Math.Max(1, (int)Math.Ceiling((_administratorVerificationBlockedUntilUtc - now).TotalSeconds));
                MessageBox.Show(owner, "Слишком много неверных попыток. Повторите через " + wait + " сек.",
                    "Защита от подбора", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            using (PasswordDialog dialog = PasswordDialog.ConfirmAdministrator(action))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                try
                {
                    bool restored;
                    _store.Load(dialog.PasswordValue, out restored);
                    // Success resets both the counter and the lockout.
                    _administratorVerificationFailures = 0;
                    _administratorVerificationBlockedUntilUtc = DateTime.MinValue;
                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    _administratorVerificationFailures++;
                    int delay = AdministratorVerificationDelaySeconds(_administratorVerificationFailures);
                    if (delay > 0)
                        _administratorVerificationBlockedUntilUtc = DateTime.UtcNow.AddSeconds(delay);
                    Ui.Error(owner, ex);
                    return false;
                }
                catch (Exception ex)
                {
                    Ui.Error(owner, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Lockout length after a given number of consecutive failures: 0 for the first two, then
        /// 2, 4, 8 and 16 s for failures 3 to 6, and 30 s from the seventh on (1 &lt;&lt; 5 = 32,
        /// capped by Math.Min).
        /// </summary>
        internal static int AdministratorVerificationDelaySeconds(int failures)
        {
            if (failures < 3) return 0;
            return Math.Min(30, 1 << Math.Min(5, failures - 2));
        }

        /// <summary>
        /// Opens a package with the password entered, shows a summary of what it contains, and
        /// merges it after confirmation.
        /// </summary>
        private void ImportProfiles(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog
            {
                Filter = "Пакет или профиль PelmeVia Remote (*.zip;*.lsremote)|*.zip;*.lsremote|ZIP-архив профиля (*.zip)|*.zip|Профиль PelmeVia Remote (*.lsremote)|*.lsremote",
                Multiselect = false
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                using (var passwordDialog = PasswordDialog.PackagePassword(false))
                {
                if (passwordDialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    TransferDocument transfer = ProfilePackageService.Import(dialog.FileName, passwordDialog.PasswordValue);
                    // The preview lists at most 20 names; if there are more, an ellipsis line
                    // follows.
                    string names = string.Join(Environment.NewLine, transfer.Connections.Take(20)
                        .Select(c => "• " + c.Name).ToArray());
                    if (transfer.Connections.Count > 20) names += Environment.NewLine + "…";
                    string message = "Подключений: " + transfer.Connections.Count + Environment.NewLine +
                        "Учётные данные и WireGuard: " + (transfer.IncludesCredentials ? "включены" : "не включены") + Environment.NewLine +
                        "Профилей WireGuard: " + transfer.WireGuardProfiles.Count + Environment.NewLine + Environment.NewLine +
                        names + Environment.NewLine + Environment.NewLine +
                        "Импортировать этот пакет?";
                    if (MessageBox.Show(this, message, "Проверка пакета",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    ImportTransfer(transfer);
                }
                catch (Exception ex) { Ui.Error(this, ex); }
                }
            }
        }

        /// <summary>
        /// Merges the package into the document. WireGuard profiles are merged first, then
        /// connections, asking about each clash. The Clone copies taken first let a cancel or a
        /// failed save restore both lists.
        /// </summary>
        private void ImportTransfer(TransferDocument transfer)
        {
            List<ConnectionEntry> previous = _document.Connections.Select(c => c.Clone(true)).ToList();
            List<WireGuardProfile> previousProfiles = _document.WireGuardProfiles.Select(profile => profile.Clone(true)).ToList();
            int imported = 0;
            foreach (WireGuardProfile incoming in transfer.WireGuardProfiles)
            {
                WireGuardProfile profile = incoming.Clone(true);
                WireGuardProfile existing = _document.WireGuardProfiles.FirstOrDefault(
                    item => string.Equals(item.Id, profile.Id, StringComparison.OrdinalIgnoreCase));
                // A profile with the same id replaces the existing one in place. A new profile
                // whose name clashes (ignoring case) is renamed, for example "Office" to "Office
                // (2)" and then "Office (3)".
                if (existing != null)
                {
                    _document.WireGuardProfiles[_document.WireGuardProfiles.IndexOf(existing)] = profile;
                    continue;
                }
                string baseName = profile.Name;
                int suffix = 2;
                while (_document.WireGuardProfiles.Any(item =>
                    string.Equals(item.Name, profile.Name, StringComparison.CurrentCultureIgnoreCase)))
                    profile.Name = baseName + " (" + suffix++ + ")";
                _document.WireGuardProfiles.Add(profile);
            }
            foreach (ConnectionEntry incoming in transfer.Connections)
            {
                // An existing connection counts as the same one when
                // ProfilePackageService.MatchesIssuedProfile says so; connections with no match
                // are added without asking.
                ConnectionEntry existing = _document.Connections.FirstOrDefault(c =>
                    ProfilePackageService.MatchesIssuedProfile(c, incoming));
                if (existing == null)
                {
                    _document.Connections.Add(incoming.Clone(true));
                    imported++;
                    continue;
                }

                using (var conflict = new ConflictDialog(incoming.Name))
                {
                    conflict.ShowDialog(this);
                    // Cancel throws away the entire import, including profiles and connections
                    // already merged by this call, and returns without saving.
                    if (conflict.ResultChoice == ConflictDialog.Choice.Cancel)
                    {
                        _document.Connections = previous;
                        _document.WireGuardProfiles = previousProfiles;
                        RefreshGroups();
                        RefreshList();
                        return;
                    }
                    if (conflict.ResultChoice == ConflictDialog.Choice.Replace)
                    {
                        _document.Connections[_document.Connections.IndexOf(existing)] = incoming.Clone(true);
                        imported++;
                    }
                    // Copy adds the incoming entry under a new identity through CloneAsNew with a
                    // copy suffix. Choices other than Cancel, Replace and Copy leave the existing
                    // entry and add nothing.
                    if (conflict.ResultChoice == ConflictDialog.Choice.Copy)
                    {
                        ConnectionEntry copy = incoming.CloneAsNew(true);
                        copy.Name += " (копия)";
                        _document.Connections.Add(copy);
                        imported++;
                    }
                }
            }
            // Saved with a snapshot. A failed save restores both lists, and the count message
            // appears only after a successful save.
            if (!Save())
            {
                _document.Connections = previous;
                _document.WireGuardProfiles = previousProfiles;
            }
            else MessageBox.Show(this, LanguageManager.Translate("Импортировано подключений: " + imported), "PelmeVia Remote",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshGroups();
            RefreshList();
        }

        /// <summary>
        /// The current password is checked again by loading the store with it before a new one can
        /// be set; a failed load ends the method.
        /// </summary>
        private void ChangePassword(object sender, EventArgs e)
        {
            using (PasswordDialog authentication = PasswordDialog.Unlock())
            {
                if (authentication.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    bool usedBackup;
                    _store.Load(authentication.PasswordValue, out usedBackup);
                }
                catch (Exception ex)
                {
                    Ui.Error(this, ex);
                    return;
                }
            }
            using (PasswordDialog dialog = PasswordDialog.CreateMasterPassword())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The store is written under the new password first, and _masterPassword
                    // changes only after that succeeds, so a failed write leaves the old password
                    // in effect.
                    _store.SaveWithNewPassword(_document, dialog.PasswordValue);
                    _masterPassword = dialog.PasswordValue;
                    UpdateAccessModeUi();
                    MessageBox.Show(this, LanguageManager.Translate("Мастер-пароль изменён."), "PelmeVia Remote",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { Ui.Error(this, ex); }
            }
        }

        /// <summary>
        /// Writes the whole document with the current password; with backup true a snapshot is
        /// taken first. Errors are shown and reported as false instead of being thrown, and callers
        /// use that result to roll back their in-memory change.
        /// </summary>
        private bool Save(bool backup = true)
        {
            try
            {
                if (backup) VaultBackupService.Snapshot(_store.PathName, _masterPassword);
                _store.Save(_document, _masterPassword);
                return true;
            }
            catch (Exception ex)
            {
                Ui.Error(this, ex);
                return false;
            }
        }

        /// <summary>
        /// Set when an auto-lock has started but its unlock dialog has not been shown yet. In that
        /// state the password is already cleared and the list hidden.
        /// </summary>
        private bool _autoLockPending;

        /// <summary>
        /// Called by the idle timer. It locks at once when the window is active and not minimized;
        /// otherwise it puts the form into the pending state and waits until the user returns.
        /// </summary>
        private void BeginAutoLock()
        {
            if (LocalUserMode) return;
            if (_locking || _autoLockPending || IsDisposed) return;
            // While a dialog is open the lock waits for it to close: its save needs the password
            // that the lock clears.
            if (Application.OpenForms.Cast<Form>().Any(form => form.Modal)) return;
            // The window counts as active only when it is the active form and not minimized;
            // ShouldDeferAutoLock turns that into the choice between locking now and deferring.
            bool active = ActiveForm == this && WindowState != FormWindowState.Minimized;
            if (!ShouldDeferAutoLock(WindowState, active)) { LockApplication(); return; }

            // Layout is saved before the password is cleared, because PersistLayout refuses to
            // write without it and during a pending lock.
            PersistLayout();
            _autoLockPending = true;
            // The idle timer stops while the lock is pending. LockApplication's finally starts it
            // again once the vault is unlocked.
            _lockTimer.Stop();
            _masterPassword = null;
            _connections.Visible = false;
        }

        private bool _deferredUnlockScheduled;

        /// <summary>
        /// Shows the deferred unlock dialog once the window is visible, not minimized and active.
        /// It is called from Activated, from Resize and from RestoreFromTray.
        /// </summary>
        private void ResumeDeferredAutoLock()
        {
            if (!_autoLockPending || _locking || _deferredUnlockScheduled ||
                !IsHandleCreated || IsDisposed) return;
            bool active = ActiveForm == this;
            if (!CanShowDeferredUnlock(Visible, WindowState, active)) return;
            // The flag keeps several events in a row from posting several unlock attempts.
            // BeginInvoke lets the current activation or resize finish first, and the posted code
            // checks the conditions again because they may have changed by then.
            _deferredUnlockScheduled = true;
            BeginInvoke(new MethodInvoker(delegate
            {
                _deferredUnlockScheduled = false;
                bool visibleDialogReady = !IsDisposed && CanShowDeferredUnlock(
                    Visible, WindowState, ActiveForm == this);
                if (_autoLockPending && !_locking)
                {
                    if (visibleDialogReady)
                    {
                        BringToFront();
                        Refresh();
                        LockApplication();
                    }
                }
            }));
        }

        /// <summary>
        /// Defer when minimized or not active. For example, a Normal window that is in the
        /// background is deferred, and the foreground window locks at once.
        /// </summary>
        internal static bool ShouldDeferAutoLock(FormWindowState state, bool active)
        {
            return state == FormWindowState.Minimized || !active;
        }

        /// <summary>
        /// The unlock dialog may appear only for a visible, non-minimized, active window.
        /// </summary>
        internal static bool CanShowDeferredUnlock(bool visible, FormWindowState state, bool active)
        {
            return visible && state != FormWindowState.Minimized && active;
        }

        /// <summary>
        /// Clears the password, hides the list, and then asks for the password again until it loads
        /// the vault or the user cancels.
        /// </summary>
        private void LockApplication()
        {
            if (LocalUserMode)
            {
                if (!LockWorkStation())
                    Ui.Error(this, new Win32Exception(Marshal.GetLastWin32Error(),
                        "Не удалось заблокировать Windows. Нажми Win+L."));
                return;
            }
            if (_locking || IsDisposed) return;
            PersistLayout();
            // Whether this lock came from the pending state decides whether a minimized window is
            // restored before the dialog appears.
            bool automatic = _autoLockPending;
            _locking = true;
            _lockTimer.Stop();
            _autoLockPending = false;
            _deferredUnlockScheduled = false;
            // The password is cleared before the dialog, so nothing can save until a password has
            // been confirmed by loading the vault.
            _masterPassword = null;
            _connections.Visible = false;
            if (automatic)
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                if (!Visible) Show();
                BringToFront();
                Activate();
                Refresh();
            }
            else
            {
                if (!Visible) Show();
                BringToFront();
                Activate();
                Refresh();
            }
            int failures = 0;
            try
            {
                while (true)
                {
                    using (PasswordDialog dialog = PasswordDialog.Unlock())
                    {
                        DialogResult result = dialog.ShowDialog(this);
                        // Cancelling the dialog keeps the lock pending: the window is minimized
                        // and the tray icon shown. The finally does not restart the idle timer,
                        // and the next restore or activation asks again.
                        if (result != DialogResult.OK)
                        {
                            _autoLockPending = true;
                            _connections.Visible = false;
                            if (WindowState != FormWindowState.Minimized)
                                WindowState = FormWindowState.Minimized;
                            _trayIcon.Visible = true;
                            return;
                        }
                        try
                        {
                            bool restored;
                            // The document is reloaded from disk, replacing the one in memory, and
                            // a successful load is the proof that the password is right. If the
                            // load fell back to the encrypted backup, the user is told.
                            _document = _store.Load(dialog.PasswordValue, out restored);
                            _masterPassword = dialog.PasswordValue;
                            if (restored)
                                MessageBox.Show(LanguageManager.Translate("Основной файл был повреждён; открыта зашифрованная резервная копия."),
                                    "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            break;
                        }
                        catch (Exception ex)
                        {
                            failures++;
                            Ui.Error(this, ex);
                            // From the third failed unlock on, the loop waits before asking again:
                            // 2, 4, 8 and 16 s, then 30 s per attempt. This is the same schedule
                            // as AdministratorVerificationDelaySeconds.
                            if (failures >= 3)
                                System.Threading.Thread.Sleep(Math.Min(30, 1 << Math.Min(5, failures - 2)) * 1000);
                        }
                    }
                }
                // After the unlock the list is shown and rebuilt from the reloaded document. The
                // activity time is reset so that the idle timer does not lock again at once.
                _connections.Visible = true;
                RefreshGroups();
                RefreshList();
                _activityFilter.Touch();
                Show();
                Activate();
            }
            finally
            {
                _locking = false;
                if (!IsDisposed && !_autoLockPending) _lockTimer.Start();
            }
        }

        /// <summary>
        /// Brings the window back from the tray and also restores and brings forward a dialog owned
        /// by this form, so a dialog left open is not hidden behind it. It then gives a pending
        /// auto-lock the chance to show its unlock prompt.
        /// </summary>
        private void RestoreFromTray(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            if (!Visible) Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            BringToFront();
            Activate();
            Form ownedForm = Application.OpenForms.Cast<Form>().FirstOrDefault(
                form => form.Owner == this && !form.IsDisposed);
            if (ownedForm != null)
            {
                ownedForm.WindowState = FormWindowState.Normal;
                ownedForm.Show();
                ownedForm.BringToFront();
                ownedForm.Activate();
            }
            _trayIcon.Visible = false;
            ResumeDeferredAutoLock();
        }

        /// <summary>
        /// SetLastError lets the error path read Marshal.GetLastWin32Error when LockWorkStation
        /// fails.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool LockWorkStation();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr handle);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindow(IntPtr handle, int command);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Application-wide message filter that records the UTC time of the last message in the
        /// tracked ranges, which the idle timer reads.
        /// </summary>
        private sealed class ActivityFilter : IMessageFilter
        {
            public DateTime LastActivityUtc { get; private set; }

            public ActivityFilter() { Touch(); }

            public void Touch() { LastActivityUtc = DateTime.UtcNow; }

            public bool PreFilterMessage(ref Message m)
            {
                // Messages in the two ranges tested refresh the timestamp. Returning false lets
                // every message through unchanged, so the filter only observes.
                if ((m.Msg >= 0x0100 && m.Msg <= 0x0108) || (m.Msg >= 0x0200 && m.Msg <= 0x020E)) Touch();
                return false;
            }
        }
    }
}
