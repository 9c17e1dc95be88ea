/*
 * Builds the whole user window in one constructor: a search and group filter bar, a tile list of
 * connections, a button grid, a shared context menu, a status strip and a draggable desktop icon
 * used when the window collapses to a single-connection tile. Every filter, menu toggle and rename
 * ends in RefreshList, which rebuilds the list from the document and can switch the window into or
 * out of tile view. Menu toggles change the document settings first, then call Save and put the
 * old value back if saving fails. Two timers run for the form's lifetime: one removes RDP
 * processes that have exited and one checks idle time for auto-lock. Saved layout is applied only
 * after the first refresh, and _layoutReady is set afterwards, so earlier resizes neither persist
 * nor trigger tile switching.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelmeVia.Remote {
  internal sealed partial class MainForm {
    public MainForm(VaultStore store, VaultDocument document,
      string masterPassword, bool windowsStartup = false) {
      // Every dependency is stored before any control is built, because the handlers and refreshes
      // below read _document and _store.
      _store = store; _document = document; _masterPassword = masterPassword;
      _windowsStartup = windowsStartup;
      // A Windows-startup launch only shows the window; AutoConnectSingle later passes this flag
      // to UserStartupMode, which decides whether a connection may start on its own.
      if (windowsStartup)
        RemoteOperationLog.Write("windows-startup", "show-only-no-rdp");
      Text = "PelmeVia Remote User 1.4.8.19";
      ClientSize = new Size(540, 380);
      MinimumSize = new Size(500, 340);
      StartPosition = FormStartPosition.CenterScreen;
      MinimizeBox = true;
      Font = new Font("Segoe UI", 9F);
      Ui.ApplyWindowIcon(this);
      // The tray icon starts hidden; the Resize handler further down shows it only while the
      // window is minimized, and double-clicking it restores the window.
      _trayIcon = new NotifyIcon {
        Icon = Icon,
        Text = "PelmeVia Remote User — дважды щёлкни для открытия", Visible = false
      };
      _trayIcon.DoubleClick += RestoreFromTray;
      // This handler is added before the PersistLayout handler at the end of the constructor, and
      // FormClosing handlers run in the order they were added. Tile view is therefore left first,
      // so the stored size is the normal window size and not the 112×112 tile.
      FormClosing += delegate (object sender, FormClosingEventArgs e) {
        if (_singleConnectionTile) SetSingleConnectionView(false);
      };
      PelmeVia.Licensing.WindowPlacementStore.Attach(this, "PelmeVia.Remote.User.Compact");

      var top = new Panel {
        Dock = DockStyle.Top,
        Height = 86,
        Padding = new Padding(6)
      };
      // Four columns: a fixed 44 px logo column, a caption column sized to its text, a stretching
      // field column, and a fixed 140 px column for the lock button and the language host. The two
      // rows split the 86 px bar evenly.
      var topLayout = new TableLayoutPanel {
        Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2,
        Margin = new Padding(0), Padding = new Padding(0)
      };
      topLayout.ColumnStyles.Add(new ColumnStyle(
        SizeType.Absolute, 44F));
      // Колонка подписей по ширине своего содержимого.
      topLayout.ColumnStyles.Add(new ColumnStyle(
        SizeType.AutoSize));
      topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      topLayout.ColumnStyles.Add(new ColumnStyle(
        SizeType.Absolute, 140F));
      topLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
      topLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
      var logo = Ui.LoadLogo();
      var logoBox = new PictureBox {
        Dock = DockStyle.Fill,
        Margin = new Padding(2),
        SizeMode = PictureBoxSizeMode.Zoom,
        Image = logo, AccessibleName = "PelmeVia Remote"
      };
      // The logo spans both rows, so the search and group rows line up beside it.
      topLayout.Controls.Add(logoBox, 0, 0); topLayout.SetRowSpan(logoBox, 2);
      topLayout.Controls.Add(new SingleLineCaption {
        Name = "SearchCaption", Text = "Поиск:",
        AutoSize = true,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true
      }, 1, 0);
      _search = new TextBox {
        Dock = DockStyle.Fill,
        Margin = new Padding(3, 7, 6, 4)
      };
      // Each keystroke rebuilds the list; the filter matches against name, group, description,
      // organisation and support contact.
      _search.TextChanged += delegate (object s, EventArgs a) { RefreshList(); };
      topLayout.Controls.Add(_search, 2, 0);
      var lockButton = Ui.Button("Заблокировать", 0, 0, 120,
        delegate (object s, EventArgs a) { LockApplication(); });
      lockButton.Name = "LockApplicationButton";
      lockButton.Dock = DockStyle.Fill;
      lockButton.Margin = new Padding(4, 5, 0, 4);
      topLayout.Controls.Add(lockButton, 3, 0);
      topLayout.Controls.Add(new SingleLineCaption {
        Text = "Группа:", AutoSize = true,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true
      }, 1, 1);
      // DropDownList keeps the group box read-only, so a selection is either index 0 ("all
      // groups") or one of the names RefreshGroups adds.
      _group = new ComboBox {
        Dock = DockStyle.Fill,
        Margin = new Padding(3, 5, 6, 5),
        DropDownStyle = ComboBoxStyle.DropDownList
      };
      _group.SelectedIndexChanged += delegate (object s, EventArgs a) { RefreshList(); };
      topLayout.Controls.Add(_group, 2, 1);
      var languageHost = new Panel {
        Name = "PelmeViaLanguageHost", Dock = DockStyle.Fill,
        Margin = new Padding(4, 2, 0, 2)
      };
      topLayout.Controls.Add(languageHost, 3, 1);
      top.Controls.Add(topLayout); Controls.Add(top);

      // Every list item uses image index 0, so this list holds only the RDP client icon, at 48×48
      // with 32-bit colour so its alpha channel is kept.
      var connectionImages = new ImageList { ImageSize = new Size(48, 48), ColorDepth = ColorDepth.Depth32Bit };
      var tileIcon = LoadRdpShortcutIcon();
      // The bitmap made from the form icon is disposed as soon as SetConnectionImages returns,
      // because of the using block; the tile icon is kept and disposed with the form.
      using (var companyIcon = Icon.ToBitmap()) _desktopConnectionIcon.SetConnectionImages(tileIcon, companyIcon);
      connectionImages.Images.Add(tileIcon);
      Disposed += delegate(object sender, EventArgs e) {
        connectionImages.Dispose(); tileIcon.Dispose();
        if (logo != null) logo.Dispose();
      };

      // MultiSelect is off, so SelectedConnection only ever reads SelectedItems[0]; label editing
      // is off because renaming goes through a dialog that saves.
      _connections = new ListView {
        Dock = DockStyle.Fill,
        View = View.Tile,
        TileSize = new Size(225, 80),
        LargeImageList = connectionImages,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
        AllowColumnReorder = false,
        LabelEdit = false,
        AutoArrange = true, Alignment = ListViewAlignment.Top,
        Scrollable = true,
        ShowItemToolTips = true
      };
      _connections.Columns.Add("Подключение");
      _connections.Columns.Add("Статус");
      _connections.DoubleClick += ConnectSelected;
      // F2 renames and Enter connects. SuppressKeyPress stops the key from reaching the list's
      // default handling once the action has run.
      _connections.KeyDown += delegate (object sender, KeyEventArgs e) {
        if (e.KeyCode == Keys.F2) {
          e.SuppressKeyPress = true; RenameConnection(sender, e); return;
        }
        if (e.KeyCode != Keys.Return) return;
        e.SuppressKeyPress = true;
        ConnectSelected(sender, e);
      };
      Controls.Add(_connections);
      _connections.BringToFront();

      // Three equal columns and two rows; the Connect button spans the first two columns of the
      // top row, so it is twice as wide as Import.
      var bottom = new TableLayoutPanel {
        Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(8, 5, 8, 5), ColumnCount = 3, RowCount = 2
      };
      bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
      bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
      bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
      bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
      bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

      var connect = Ui.Button("Подключиться", 0, 0, 115,
        ConnectSelected);
      connect.Dock = DockStyle.Fill; connect.Margin = new Padding(2);
      var import = Ui.Button("Импорт", 0, 0, 90, ImportProfiles);
      import.Dock = DockStyle.Fill; import.Margin = new Padding(2);
      var delete = Ui.Button("Удалить", 0, 0, 90,
        DeleteConnection);
      delete.Dock = DockStyle.Fill; delete.Margin = new Padding(2);
      var changePassword = Ui.Button("Вход и пароль", 0, 0, 135,
        ChangePassword);
      changePassword.Dock = DockStyle.Fill; changePassword.Margin = new Padding(2);
      var rename = Ui.Button("Переименовать", 0, 0, 135,
        RenameConnection);
      rename.Dock = DockStyle.Fill;
      rename.Margin = new Padding(2);
      bottom.Controls.Add(connect, 0, 0); bottom.SetColumnSpan(connect, 2);
      bottom.Controls.Add(import, 2, 0);
      bottom.Controls.Add(rename, 0, 1);
      bottom.Controls.Add(delete, 1, 1);
      bottom.Controls.Add(changePassword, 2, 1);
      Controls.Add(bottom);

      var userMenu = new ContextMenuStrip();
      userMenu.Items.Add("Подключиться / открыть сеанс", null, ConnectSelected);
      userMenu.Items.Add("Переименовать", null, RenameConnection);
      var favorite = new ToolStripMenuItem("Избранное");
      // The flag is flipped in memory before saving and restored if Save returns false, so the
      // list never shows a favourite state that was not stored.
      favorite.Click += delegate (object s, EventArgs a) {
        var selected = SelectedConnection();
        if (selected == null) return;
        bool oldValue = selected.IsFavorite;
        selected.IsFavorite = !oldValue;
        if (!Save(true)) selected.IsFavorite = oldValue;
        RefreshList();
      };
      userMenu.Items.Add(favorite);
      userMenu.Items.Add("Описание и поддержка", null, delegate(object sender, EventArgs e) {
        var selected = SelectedConnection();
        if (selected != null)
          MessageBox.Show(this, PublicConnectionDetails(selected), selected.Name,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
      });
      // With CheckOnClick, Checked has already flipped when Click runs, so the handler stores the
      // new value and undoes both the setting and the check mark if saving fails.
      var autoConnect = new ToolStripMenuItem("Автозапуск единственного подключения") {
        CheckOnClick = true, Checked = _document.Settings.AutoConnectSingle
      };
      autoConnect.Click += delegate {
        bool oldValue = _document.Settings.AutoConnectSingle;
        _document.Settings.AutoConnectSingle = autoConnect.Checked;
        if (!Save()) {
          _document.Settings.AutoConnectSingle = oldValue;
          autoConnect.Checked = oldValue;
        }
      };
      userMenu.Items.Add(autoConnect);
      userMenu.Items.Add(new ToolStripSeparator());
      userMenu.Items.Add("Настройки RDP", null, ShowRdpSettings);
      userMenu.Items.Add("Параметры перед подключением…", null, ConnectWithOptions);
      userMenu.Items.Add("Импорт", null, ImportProfiles);
      var deleteUserItem = userMenu.Items.Add("Удалить", null, DeleteConnection);
      userMenu.Items.Add("Вход и пароль", null, ChangePassword);
      userMenu.Items.Add("Диагностика", null, SaveDiagnosticReport);
      userMenu.Items.Add("Заблокировать", null,
        delegate (object sender, EventArgs e) { LockApplication(); });
      var normalWindow = new ToolStripMenuItem("Обычное окно для одного подключения");
      // This item has no CheckOnClick, so the setting is toggled by hand. The refresh is posted
      // with BeginInvoke when a handle exists, so the tile switch it may cause runs after the menu
      // click has been handled.
      normalWindow.Click += delegate {
        bool oldValue = _document.Settings.UseNormalWindowWithSingleConnection;
        _document.Settings.UseNormalWindowWithSingleConnection = !oldValue;
        if (!Save()) _document.Settings.UseNormalWindowWithSingleConnection =
          oldValue;
        normalWindow.Checked = _document.Settings.UseNormalWindowWithSingleConnection;
        if (IsHandleCreated)
          BeginInvoke(new Action(() => { if (!IsDisposed) RefreshList(); }));
        else RefreshList();
      };
      userMenu.Items.Add(normalWindow);
      userMenu.Items.Add("Свернуть", null, delegate (object sender, EventArgs e) { WindowState = FormWindowState.Minimized; });
      userMenu.Items.Add("Выход", null, delegate (object sender, EventArgs e) { Close(); });
      // Check marks are reloaded from the settings each time the menu opens, because the lock flow
      // can replace _document with a freshly loaded one.
      userMenu.Opening += delegate {
        normalWindow.Checked = _document.Settings.UseNormalWindowWithSingleConnection;
        autoConnect.Checked = _document.Settings.AutoConnectSingle;
        deleteUserItem.Enabled = SelectedConnection() != null;
      };
      userMenu.Opening += delegate {
        var selected = SelectedConnection();
        favorite.Checked = selected != null && selected.IsFavorite;
        // The first four items (connect, rename, favourite, details) act on one connection, so
        // they are disabled when nothing is selected.
        for (int i = 0; i < 4; i++) userMenu.Items[i].Enabled = selected != null;
      };
      // Right-click selects the item under the cursor before the menu opens. In tile view a click
      // on empty space still picks the only item, so the menu acts on it.
      _connections.MouseDown += delegate (object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Right) return;
        var item = _connections.GetItemAt(e.X, e.Y);
        if (item == null && _singleConnectionTile && _connections.Items.Count == 1)
          item = _connections.Items[0];
        _connections.SelectedItems.Clear();
        if (item != null) { item.Selected = true; item.Focused = true; }
      };
      _connections.ContextMenuStrip = userMenu; ContextMenuStrip = userMenu;
      _desktopConnectionIcon.ContextMenuStrip = userMenu;
      _desktopConnectionIcon.Visible = false;
      Controls.Add(_desktopConnectionIcon);
      _desktopConnectionIcon.DoubleClick += ConnectSelected;
      _desktopConnectionIcon.KeyDown += delegate (object sender, KeyEventArgs e) {
        if (e.KeyCode == Keys.Return) { ConnectSelected(sender, e); e.Handled = true; }
      };
      // Dragging starts only in tile view with the left button. It stores the cursor and window
      // positions, and MouseMove places the window at the start position plus the cursor offset.
      _desktopConnectionIcon.MouseDown += delegate (object sender, MouseEventArgs e) {
        if (!_singleConnectionTile || e.Button != MouseButtons.Left) return;
        _tileDragging = true;
        _tileDragStart = Cursor.Position;
        _tileDragLocation = Location;
      };
      _desktopConnectionIcon.MouseMove += delegate {
        if (_tileDragging && _singleConnectionTile && Control.MouseButtons == MouseButtons.Left) {
          var current = Cursor.Position;
          // Example: the drag starts with the cursor at (100,100) and the window at (500,300);
          // with the cursor now at (130,90) the window moves to (530,290).
          Location = new Point(_tileDragLocation.X + current.X - _tileDragStart.X,
            _tileDragLocation.Y + current.Y - _tileDragStart.Y);
        }
      };
      _desktopConnectionIcon.MouseUp += delegate { _tileDragging = false; };
      Disposed += delegate (object sender, EventArgs e) {
        userMenu.Dispose(); _desktopConnectionTip.Dispose();
      };
      Shown += delegate(object sender, EventArgs e) {
        // NormalizeSingleTileWindow runs first, so the tile has its 112×112 size before the
        // auto-connect countdown dialog is centred over it.
        NormalizeSingleTileWindow(); AutoConnectSingle(sender, e);
      };
      _sessionTimer.Tick += delegate {
        bool any = false;
        // Keys are copied to an array because entries are removed inside the loop. If HasExited
        // throws, the loop treats the process as ended and disposes it as well.
        foreach (var key in _rdpSessions.Keys.ToArray()) {
          try { if (!_rdpSessions[key].HasExited) continue; } catch { }
          _rdpSessions[key].Dispose(); _rdpSessions.Remove(key);
          // The status is stored under the connection id, not the session key, so SessionStatus
          // can report "closed" for the connection once no window is left.
          _sessionStates[ConnectionCredentialPool.ConnectionId(key)] = "Окно RDP закрыто"; any = true;
        }
        if (any) RefreshSessionStatuses();
      };
      _sessionTimer.Start();
      FormClosed += delegate(object sender, FormClosedEventArgs e) {
        _sessionTimer.Dispose(); foreach (var process in _rdpSessions.Values) process.Dispose();
      };

      var statusStrip = new StatusStrip();
      _status = new ToolStripStatusLabel();
      var rdpSettingsButton = new Button {
        Name = "RdpSettingsButton",
        Text = "Настройки RDP",
        Width = 136,
        Height = 28,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.White,
        ForeColor = Color.FromArgb(18, 66, 103),
        UseVisualStyleBackColor = false
      };
      rdpSettingsButton.FlatAppearance.BorderSize = 1;
      rdpSettingsButton.FlatAppearance.BorderColor = Color.FromArgb(155, 181, 201);
      rdpSettingsButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 239, 247);
      rdpSettingsButton.Click += ShowRdpSettings;
      var rdpSettingsHost = new ToolStripControlHost(rdpSettingsButton) {
        Name = "RdpSettingsHost",
        AutoSize = false,
        Size = new Size(136, 28),
        Margin = new Padding(3, 2, 5, 2),
        Text = "Настройки RDP",
        ToolTipText = "Общий режим проверки сертификатов для всех подключений"
      };
      statusStrip.Items.Add(rdpSettingsHost);
      statusStrip.Items.Add(_status);
      var diagnosticButton = new ToolStripButton("Диагностика");
      diagnosticButton.Click += SaveDiagnosticReport;
      statusStrip.Items.Add(diagnosticButton);
      Controls.Add(statusStrip); statusStrip.SendToBack();
      // The filter sees every keyboard and mouse message in the application and updates the
      // last-activity time. The lock timer compares that time with AutoLockMinutes every 15
      // seconds.
      _activityFilter = new ActivityFilter();
      Application.AddMessageFilter(_activityFilter);
      _lockTimer = new Timer { Interval = 15000 };
      _lockTimer.Tick += delegate {
        // Example: with AutoLockMinutes = 10 and the last input 10 minutes ago, the check passes
        // and BeginAutoLock runs. A value of 0 turns the lock off, and local mode is skipped
        // because there is no password to clear.
        if (!LocalUserMode && !_locking && _document.Settings.AutoLockMinutes > 0 &&
            DateTime.UtcNow - _activityFilter.LastActivityUtc >=
            TimeSpan.FromMinutes(_document.Settings.AutoLockMinutes)) BeginAutoLock();
      };
      _lockTimer.Start();
      FormClosed += delegate(object sender, FormClosedEventArgs e) {
        _lockTimer.Dispose(); Application.RemoveMessageFilter(_activityFilter);
        _trayIcon.Visible = false; _trayIcon.Dispose();
      };
      Activated += delegate { ResumeDeferredAutoLock(); };
      Resize += delegate {
        // Only a normal, non-tile window outside a view change records its size, so maximized,
        // minimized and 112×112 tile sizes never become the stored window size.
        if (_layoutReady && WindowState == FormWindowState.Normal &&
            !_singleConnectionTile && !_changingSingleConnectionView)
          _normalClientSize = ClientSize;
        _trayIcon.Visible = WindowState == FormWindowState.Minimized;
        // Leaving the minimized state is one trigger for showing an unlock prompt that auto-lock
        // deferred while the window was hidden.
        if (WindowState != FormWindowState.Minimized) ResumeDeferredAutoLock();
      };
      // This first refresh runs while _layoutReady is still false, so it fills the list but cannot
      // switch to tile view.
      RefreshGroups(); RefreshList();
      UpdateAccessModeUi();

      _layoutSaveTimer = new Timer { Interval = 800 };
      Disposed += delegate { _layoutSaveTimer.Dispose(); };
      _layoutSaveTimer.Tick += delegate { PersistLayout(); };
      // The saved size is applied, then taken as the normal size, and only then is the layout
      // marked ready. The second refresh can then enter tile view from a correctly recorded normal
      // size.
      ApplySavedLayout(); _normalClientSize = ClientSize; _layoutReady = true;
      _normalMinimumSize = MinimumSize;
      RefreshList();
      ResizeEnd += delegate { PersistLayout(); };
      // Column drags arrive as many events; restarting the 800 ms timer means only the last width
      // is saved.
      _connections.ColumnWidthChanged += delegate {
        if (!_layoutReady || _locking) return;
        _layoutSaveTimer.Stop(); _layoutSaveTimer.Start();
      };
      FormClosing += delegate { PersistLayout(); };
      }
  }
}
