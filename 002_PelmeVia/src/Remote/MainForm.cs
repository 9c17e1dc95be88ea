/*
 * Holds the state and actions behind the user window: launching and tracking RDP sessions,
 * credential selection, import, deletion, layout persistence, tile view and locking.
 * StartConnection is the common end of every connect path (double-click, menu, auto-connect); it
 * records each running mstsc process under a session key and, when the tunnel profile asks for it,
 * counts WireGuard use so the last closing window can take the tunnel down. Every change to the
 * document is made in memory, followed by Save, with the earlier value restored on failure.
 * Locking clears _masterPassword and reloads the whole document on unlock, so settings and layout
 * are persisted beforehand and are not saved while locked. Auto-lock is deferred while the window
 * is minimized or inactive and finishes the next time it is shown.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Remote {
  /// <summary>
  /// Главное окно пользователя. В отличие от окна администратора здесь нет
  /// редактирования серверов — только выбор подключения, ввод пароля и запуск сеанса.
  /// </summary>
  internal sealed partial class MainForm : Form {
    /// <summary>
    /// Running RDP processes keyed by the session key from ConnectionCredentialPool.SessionKey;
    /// ConnectionId maps a key back to its connection.
    /// </summary>
    private readonly Dictionary<string, Process> _rdpSessions = new Dictionary<string, Process>();
    /// <summary>
    /// Last status text per connection id, shown only while that connection has no open RDP window.
    /// </summary>
    private readonly Dictionary<string, string> _sessionStates = new Dictionary<string, string>();
    /// <summary>
    /// Session keys whose launch is in progress; they block a second launch of the same key during
    /// the awaits in StartConnection.
    /// </summary>
    private readonly HashSet<string> _preparing = new HashSet<string>();
    private readonly Timer _sessionTimer = new Timer { Interval = 2000 };
    private readonly VaultStore _store;
    private VaultDocument _document;
    private string _masterPassword;
    private readonly TextBox _search;
    private readonly ComboBox _group;
    private readonly ListView _connections;
    private readonly ToolStripStatusLabel _status;
    private readonly Timer _lockTimer;
    private readonly ActivityFilter _activityFilter;
    private readonly NotifyIcon _trayIcon;
    private bool _locking;
    private readonly Timer _layoutSaveTimer;
    private bool _layoutReady;
    /// <summary>
    /// Client size of the normal (non-tile) window. Tile view restores it and PersistLayout saves
    /// it, so it must never hold the tile size.
    /// </summary>
    private Size _normalClientSize;
    private bool _singleConnectionTile;
    private readonly bool _windowsStartup;
    private Size _normalMaximumSize;
    private bool _normalMaximizeBox;
    private bool _changingSingleConnectionView;
    private Size _normalMinimumSize;
    /// <summary>
    /// The visibility each top-level control had before tile view hid it, restored one by one when
    /// tile view ends.
    /// </summary>
    private readonly Dictionary<Control, bool> _normalControlVisibility = new Dictionary<Control, bool>();
    private Point _tileDragStart;
    private Point _tileDragLocation;
    private bool _tileDragging;
    private readonly DesktopConnectionIcon _desktopConnectionIcon = new DesktopConnectionIcon();
    private readonly ToolTip _desktopConnectionTip = new ToolTip();
    private Color _normalBackColor;
    private bool _autoLockPending;
    private bool _deferredUnlockScheduled;
    /// <summary>
    /// Exited handlers run off the UI thread, so the per-profile counts below are read and written
    /// only under this lock.
    /// </summary>
    private readonly object _wireGuardSessionSync = new object();
    /// <summary>
    /// Number of tracked RDP windows per WireGuard profile id, compared case-insensitively; an
    /// entry is removed when its count reaches zero.
    /// </summary>
    private readonly Dictionary<string, int> _wireGuardSessionCounts =
      new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// List-view scroll message, sent with a pixel offset after TopItem so the scroll position is
    /// restored more exactly than with TopItem alone.
    /// </summary>
    private const int LVM_SCROLL = 0x1014;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Edits the shared certificate-warning mode for all connections; a failed save puts the
    /// previous mode back and skips the log entry.
    /// </summary>
    private void ShowRdpSettings(object sender, EventArgs e) {
      using var dialog = new RdpSecuritySettingsDialog(
        _document.Settings.WarnOnRdpCertificateErrors);
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      var previous = _document.Settings.WarnOnRdpCertificateErrors;
      _document.Settings.WarnOnRdpCertificateErrors =
        dialog.WarnOnCertificateErrors;
      if (!Save()) {
        _document.Settings.WarnOnRdpCertificateErrors = previous;
        return;
      }
      // Диагностический журнал содержит только режим проверки, без логинов,
      // паролей и сетевых адресов серверов.
      RemoteOperationLog.Write(
        "rdp-certificate-mode",
        dialog.WarnOnCertificateErrors ? "warn" : "ignore-errors");
    }
    private void SaveDiagnosticReport(object sender, EventArgs e) {
      using var dialog = new SaveFileDialog {
        Filter = "Текстовый отчёт (*.txt)|*.txt",
        FileName = "PelmeVia-Remote-diagnostics.txt"
      };
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      // Errors from writing the report are shown in a message instead of ending the click handler.
      try { RemoteOperationLog.SaveReport(dialog.FileName); }
      catch (Exception ex) { Ui.Error(this, ex); }
    }
    /// <summary>
    /// Switches between the full window and a borderless 112×112 icon. It returns early before the
    /// layout is ready, during another switch, or when the view is already the requested one, so
    /// repeated RefreshList calls are cheap.
    /// </summary>
    private void SetSingleConnectionView(bool tile) {
      if (!_layoutReady || _changingSingleConnectionView ||
          tile == _singleConnectionTile)
        return;
      _changingSingleConnectionView = true;
      SuspendLayout();
      try {
        if (tile) {
          // The normal size is recorded only from a Normal window, because a maximized or
          // minimized ClientSize would be restored later as if it were a normal size.
          if (WindowState == FormWindowState.Normal) _normalClientSize = ClientSize;
          _normalMinimumSize = MinimumSize;
          _normalMaximumSize = MaximumSize;
          _normalMaximizeBox = MaximizeBox;
          _normalBackColor = BackColor;
          _normalControlVisibility.Clear();
          foreach (Control control in Controls) {
            if (ReferenceEquals(control, _desktopConnectionIcon)) continue;
            // While the form itself is hidden, child Visible reads false even for controls that
            // are set to show, so such controls are recorded as visible; otherwise a tile chosen
            // before the first Show would hide them for good.
            _normalControlVisibility[control] = control.Visible || !Visible;
            control.Visible = false;
          }
          _singleConnectionTile = true;
          WindowState = FormWindowState.Normal;
          // MinimumSize is cleared before resizing to 112×112, and Minimum and Maximum are then
          // both pinned to the new size, which stops the borderless tile from being resized.
          MinimumSize = Size.Empty;
          FormBorderStyle = FormBorderStyle.None;
          // BackColor and TransparencyKey share one colour, so the form background around the
          // drawn icon is not painted on the desktop.
          BackColor = DesktopConnectionIcon.TransparentColor;
          TransparencyKey = DesktopConnectionIcon.TransparentColor;
          ClientSize = new Size(112, 112);
          MinimumSize = MaximumSize = Size;
          MaximizeBox = false;
          _connections.BorderStyle = BorderStyle.FixedSingle;
          _connections.Scrollable = false;
          // Reading Handle forces the list handle to exist so later selection and SendMessage
          // calls on it work while it is hidden. The form's handle comes first: a list handle made
          // before it (the tile chosen in the constructor) is never shown again under Mono.
          if (!_connections.IsHandleCreated) { _ = Handle; _ = _connections.Handle; }
          _desktopConnectionIcon.Visible = true;
          _desktopConnectionIcon.BringToFront();
          UpdateDesktopConnectionIcon();
        } else {
          _singleConnectionTile = false;
          // MinimumSize is cleared before ClientSize is restored, because the pinned tile size
          // would otherwise block the change, and it is set back to the normal minimum only
          // afterwards.
          MinimumSize = Size.Empty;
          MaximumSize = _normalMaximumSize;
          MaximizeBox = _normalMaximizeBox;
          FormBorderStyle = FormBorderStyle.Sizable;
          TransparencyKey = Color.Empty;
          BackColor = _normalBackColor;
          _desktopConnectionIcon.Visible = false;
          ClientSize = _normalClientSize;
          MinimumSize = _normalMinimumSize;
          _connections.Scrollable = true;
          foreach (var entry in _normalControlVisibility)
            entry.Key.Visible = entry.Value;
          _normalControlVisibility.Clear();
        }
        RemoteOperationLog.Write(
          "user-window-view", tile ? "single-connection-tile" : "normal-window");
      } finally {
        // ResumeLayout and the flag reset sit in finally, so an exception cannot leave layout
        // suspended or block every later view switch.
        ResumeLayout(true);
        _changingSingleConnectionView = false;
      }
    }


    /// <summary>
    /// Re-applies the tile size after the window is shown. The view-change flag is raised meanwhile
    /// so Resize does not treat 112×112 as the normal size; the old flag value is restored because
    /// this may run inside a switch.
    /// </summary>
    private void NormalizeSingleTileWindow() {
      if (!_singleConnectionTile) return;
      var oldValue = _changingSingleConnectionView;
      _changingSingleConnectionView = true;
      try {
        WindowState = FormWindowState.Normal;
        ClientSize = new Size(112, 112);
      } finally {
        _changingSingleConnectionView = oldValue;
      }
    }


    /// <summary>
    /// Tile view is entered only with exactly one connection, so the icon shows the first
    /// connection's name and status, and both the tooltip and the accessible description carry that
    /// status.
    /// </summary>
    private void UpdateDesktopConnectionIcon() {
      var connection = _document.Connections.FirstOrDefault();
      if (connection == null) return;
      _desktopConnectionIcon.Text = connection.Name;
      _desktopConnectionIcon.AccessibleName = connection.Name;
      var status = SessionStatus(connection.Id);
      _desktopConnectionIcon.AccessibleDescription = status;
      _desktopConnectionTip.SetToolTip(
        _desktopConnectionIcon,
        connection.Name + Environment.NewLine + status + Environment.NewLine +
        "Двойной клик — подключиться. Правая кнопка — меню.");
      _desktopConnectionIcon.Invalidate();
    }


    /// <summary>
    /// _layoutReady is lowered during the resize so the Resize and column handlers neither record
    /// nor persist the sizes set here. The previous value is restored in finally, so calling this
    /// after startup keeps the form ready.
    /// </summary>
    private void ApplySavedLayout() {
      var wasReady = _layoutReady;
      _layoutReady = false;
      try {
        var settings = _document.Settings;
        if (_connections.View == View.Details && settings.ConnectionColumnWidths != null) {
          foreach (ColumnHeader column in _connections.Columns) {
            if (settings.ConnectionColumnWidths.TryGetValue(column.Name, out int width) &&
                width >= 0 && width <= 10000)
              column.Width = width;
          }
        }
        // Saved sizes outside 200–16384 × 150–16384 are ignored, and the window keeps its designed
        // size.
        if (settings.WindowClientWidth >= 200 && settings.WindowClientWidth <= 16384 &&
            settings.WindowClientHeight >= 150 && settings.WindowClientHeight <= 16384) {
          var workingArea = Screen.FromControl(this).WorkingArea;
          MinimumSize = new Size(
            Math.Min(MinimumSize.Width, workingArea.Width),
            Math.Min(MinimumSize.Height, workingArea.Height));
          // The largest client area is the working area minus the window frame. Example: a
          // 1920×1040 working area with a 16×39 frame gives at most 1904×1001, so a saved 2500×900
          // becomes 1904×900.
          var maxWidth = Math.Max(200, workingArea.Width - (Width - ClientSize.Width));
          var maxHeight = Math.Max(150, workingArea.Height - (Height - ClientSize.Height));
          ClientSize = new Size(
            Math.Min(settings.WindowClientWidth, maxWidth),
            Math.Min(settings.WindowClientHeight, maxHeight));
        }
        _normalClientSize = ClientSize;
      } finally {
        _layoutReady = wasReady;
      }
    }


    /// <summary>
    /// Saves the normal client size and, in Details view, the column widths, but only when they
    /// differ from the stored settings. It stops the debounce timer first, so a pending tick cannot
    /// save the same values again.
    /// </summary>
    private void PersistLayout() {
      if (_layoutSaveTimer != null) _layoutSaveTimer.Stop();
      // While locked, or while an auto-lock is pending, the password is cleared and Save could not
      // work, so nothing is written; local mode needs no password.
      if (!_layoutReady || _locking || _autoLockPending || IsDisposed ||
          (!LocalUserMode && string.IsNullOrEmpty(_masterPassword))) return;
      var settings = _document.Settings;
      bool changed = settings.WindowClientWidth != _normalClientSize.Width ||
        settings.WindowClientHeight != _normalClientSize.Height;
      Dictionary<string, int> columnWidths = null;
      if (_connections.View == View.Details) {
        columnWidths = _connections.Columns.Cast<ColumnHeader>()
          .ToDictionary(column => column.Name, column => column.Width);
        // A missing dictionary, a different column count, a missing column name or any differing
        // width all count as a change.
        changed |= settings.ConnectionColumnWidths == null ||
          settings.ConnectionColumnWidths.Count != columnWidths.Count ||
          columnWidths.Any(pair => !settings.ConnectionColumnWidths.ContainsKey(pair.Key) ||
            settings.ConnectionColumnWidths[pair.Key] != pair.Value);
      }
      if (!changed) return;
      var oldWidth = settings.WindowClientWidth;
      var oldHeight = settings.WindowClientHeight;
      var oldColumnWidths = settings.ConnectionColumnWidths;
      settings.WindowClientWidth = _normalClientSize.Width;
      settings.WindowClientHeight = _normalClientSize.Height;
      if (columnWidths != null) settings.ConnectionColumnWidths = columnWidths;
      // Save(false) is used here; if it fails, the old sizes and the old dictionary reference are
      // put back, so the next attempt still sees the change.
      if (!Save(false)) {
        settings.WindowClientWidth = oldWidth;
        settings.WindowClientHeight = oldHeight;
        settings.ConnectionColumnWidths = oldColumnWidths;
      }
    }


    private void UpdateAccessModeUi() {
      // The button is found by its Name at any depth. In local mode the same button locks Windows
      // instead of the application, and the label follows that.
      foreach (Control control in Controls.Find("LockApplicationButton", true))
        control.Text = _store.IsLocalMode ? "Блокировка ПК" : "Заблокировать";
    }


    private bool LocalUserMode => _store.IsLocalMode;


    private void RenameConnection(object sender, EventArgs e) {
      var selected = SelectedConnection();
      if (selected == null) return;
      using var dialog = new ConnectionNameDialog(selected.Name);
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      var previous = selected.Name;
      // The new name is kept only if saving succeeds; the list is refreshed either way, so it
      // shows whichever name is now in the document.
      selected.Name = dialog.ConnectionName;
      if (!Save()) selected.Name = previous;
      RefreshList();
    }


    /// <summary>
    /// Takes the icon associated with mstsc.exe in the system folder; any failure, or a null icon,
    /// falls back to the generic application icon.
    /// </summary>
    private static Bitmap LoadRdpShortcutIcon() {
      try {
        var source = Path.Combine(Environment.GetFolderPath(
          Environment.SpecialFolder.System), "mstsc.exe");
        using var shortcutIcon = System.Drawing.Icon.ExtractAssociatedIcon(source);
        if (shortcutIcon != null) return shortcutIcon.ToBitmap();
      } catch (Exception) {
      }
      return SystemIcons.Application.ToBitmap();
    }


    /// <summary>
    /// In tile view with one connection, that connection counts as selected even when the hidden
    /// list has no selection, so double-click, Enter and the menu all act on it.
    /// </summary>
    private ConnectionEntry SelectedConnection() {
      if (_singleConnectionTile && _document.Connections.Count == 1)
        return _document.Connections[0];
      return _connections.SelectedItems.Count == 0 ? null
        : (ConnectionEntry)_connections.SelectedItems[0].Tag;
    }


    private void RefreshGroups() {
      var selectedText = _group.SelectedItem as string;
      // Empty and whitespace group names are left out, and duplicates that differ only in case
      // collapse to one entry.
      var groups = _document.Connections
        .Select(c => c.Group ?? string.Empty)
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .OrderBy(s => s)
        .ToList();
      _group.BeginUpdate();
      _group.Items.Clear();
      _group.Items.Add("Все группы");
      foreach (var g in groups) _group.Items.Add(g);
      // The earlier choice is kept by its text; if that group no longer exists, IndexOf returns -1
      // and the filter falls back to index 0, "all groups".
      var index = selectedText == null ? 0 : _group.Items.IndexOf(selectedText);
      _group.SelectedIndex = index < 0 ? 0 : index;
      _group.EndUpdate();
    }


    /// <summary>
    /// Rebuilds the list from the document while keeping the selection and, in Details view, the
    /// scroll position. It may first switch between tile and normal view: tile applies when there
    /// is exactly one connection and the normal-window setting is off.
    /// </summary>
    private void RefreshList() {
      if (_connections == null) return;
      if (_layoutReady && !_changingSingleConnectionView) {
        bool autoSingle =
          _document.Connections.Count == 1 &&
          !_document.Settings.UseNormalWindowWithSingleConnection;
        if (autoSingle && !_singleConnectionTile) {
          // Search and group filter are reset before entering tile view, or the single item could
          // be filtered out and leave the tile empty. The flag stops the TextChanged and
          // SelectedIndexChanged handlers from recursing into this method.
          _changingSingleConnectionView = true;
          try {
            _search.Clear();
            if (_group.Items.Count > 0) _group.SelectedIndex = 0;
          } finally { _changingSingleConnectionView = false; }
        }
        SetSingleConnectionView(autoSingle);
      }
      // The top item and its pixel offset are recorded only in Details view once the list has a
      // handle; in tile view no scroll position is kept.
      var topItem = _connections.View == View.Details && _connections.IsHandleCreated &&
        _connections.Items.Count > 0 ? _connections.TopItem : null;
      var topId = topItem == null ? null : ((ConnectionEntry)topItem.Tag).Id;
      var topOffset = topItem == null ? 0 : topItem.Bounds.Top;
      var selectedId = SelectedConnection()?.Id;
      var query = (_search.Text ?? string.Empty).Trim();
      // Index 0 is "all groups" and means no group filter.
      var group = _group.SelectedIndex <= 0 ? null : _group.SelectedItem as string;

      _connections.BeginUpdate();
      _connections.Items.Clear();
      // Favourites come first, then connections are sorted by group and then by name, so starring
      // a connection moves it to the top of the list.
      var ordered = _document.Connections
        .OrderByDescending(c => c.IsFavorite)
        .ThenBy(c => c.Group).ThenBy(c => c.Name);
      foreach (var connection in ordered) {
        if (group != null &&
            !string.Equals(connection.Group, group, StringComparison.CurrentCultureIgnoreCase)) continue;
        var searchable = connection.Name + " " + connection.Group + " " +
          connection.UserDescription + " " + connection.Organisation + " " +
          connection.SupportContact;
        if (query.Length > 0 &&
            searchable.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
        var item = new ListViewItem(
          (connection.IsFavorite ? "★ " : "") + connection.Name, 0);
        item.SubItems.Add(SessionStatus(connection.Id));
        item.ToolTipText = PublicConnectionDetails(connection) +
          "\r\n" + SessionStatus(connection.Id);
        item.Tag = connection;
        _connections.Items.Add(item);
      }
      // Selection is restored by connection id, case-insensitively, because every ListViewItem is
      // new after Items.Clear.
      if (!string.IsNullOrWhiteSpace(selectedId)) {
        foreach (ListViewItem item in _connections.Items) {
          if (string.Equals(((ConnectionEntry)item.Tag).Id, selectedId,
            StringComparison.OrdinalIgnoreCase)) {
            item.Selected = true;
            item.Focused = true;
            break;
          }
        }
      }
      _connections.EndUpdate();
      // The single tile item is also selected explicitly, so keyboard and menu actions keep
      // working after a rebuild.
      if (_singleConnectionTile && _connections.Items.Count == 1) {
        _connections.Items[0].Selected = true;
        _connections.Items[0].Focused = true;
      }
      if (_singleConnectionTile) UpdateDesktopConnectionIcon();
      if (topId != null) {
        var top = _connections.Items.Cast<ListViewItem>()
          .FirstOrDefault(i => string.Equals(((ConnectionEntry)i.Tag).Id,
            topId, StringComparison.OrdinalIgnoreCase));
        if (top != null) {
          // TopItem brings the item roughly into place; the scroll message then moves the list by
          // the difference between the item's new top and its old top, so the view does not jump.
          _connections.TopItem = top;
          SendMessage(_connections.Handle, LVM_SCROLL, IntPtr.Zero,
            new IntPtr(top.Bounds.Top - topOffset));
        }
      }
      // The status bar counts the WireGuard profiles that WireGuardService reports as active, not
      // the open RDP windows.
      var active = _document.WireGuardProfiles.Count(WireGuardService.IsActive);
      _status.Text = "Подключений: " + _document.Connections.Count +
        "   |   WireGuard: " + active +
        " активно";
    }


    /// <summary>
    /// The route name is the WireGuard profile name when a tunnel is given; otherwise the route is
    /// direct, labelled with port knocking when the connection has it enabled.
    /// </summary>
    internal static string RouteLabel(ConnectionEntry connection, WireGuardProfile wireGuard) {
      if (wireGuard != null) return wireGuard.Name;
      bool knocking = connection != null && connection.PortKnocking != null &&
        connection.PortKnocking.Enabled;
      return knocking ? "Напрямую (PortKnocking)" : "Напрямую";
    }


    /// <summary>
    /// Updates only the status texts and tooltips of the existing items, without rebuilding, so the
    /// selection and scroll position stay as they are.
    /// </summary>
    private void RefreshSessionStatuses() {
      if (_singleConnectionTile) UpdateDesktopConnectionIcon();
      foreach (ListViewItem item in _connections.Items) {
        var c = (ConnectionEntry)item.Tag;
        item.SubItems[1].Text = SessionStatus(c.Id);
        item.ToolTipText = PublicConnectionDetails(c) + "\r\n" +
          SessionStatus(c.Id);
      }
    }


    private void ApplyColumnOrder() {
      var order = _document.Settings.ConnectionColumnOrder;
      if (order == null) return;
      for (int i = 0; i < order.Count; i++) {
        // Columns are looked up by their key; a stored name with no matching column gives null and
        // is skipped.
        var column = _connections.Columns[order[i]];
        if (column != null) column.DisplayIndex = i;
      }
    }


    private void SaveColumnOrder() {
      if (IsDisposed || _connections.IsDisposed) return;
      var order = _connections.Columns.Cast<ColumnHeader>()
        .OrderBy(column => column.DisplayIndex).Select(column => column.Name).ToList();
      // Nothing is saved when the current display order matches the stored one, ignoring case.
      if (_document.Settings.ConnectionColumnOrder != null &&
          _document.Settings.ConnectionColumnOrder.SequenceEqual(
            order, StringComparer.OrdinalIgnoreCase)) return;
      _document.Settings.ConnectionColumnOrder = order;
      Save();
    }


    private void DeleteConnection(object sender, EventArgs e) {
      var selected = SelectedConnection();
      if (selected == null) return;
      // The connection is removed together with every connection whose ParentConnectionId names
      // it; the confirmation text reports how many child profiles are affected.
      var removed = _document.Connections.Where(c =>
        c.Id == selected.Id ||
        string.Equals(c.ParentConnectionId, selected.Id, StringComparison.OrdinalIgnoreCase)
      ).ToList();
      var message = "Удалить подключение «" + selected.Name +
        "» и сохранённые в нём учётные данные?";
      if (removed.Count > 1)
        message += "\r\n" + "Также будут удалены дочерние профили: " +
          (removed.Count - 1) + ".";
      if (MessageBox.Show(this, message, "Подтверждение удаления",
        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
      // A copy of the list is taken first, so a failed save restores every removed entry, children
      // included.
      var old = _document.Connections.ToList();
      _document.Connections.RemoveAll(c => removed.Contains(c));
      if (!Save()) _document.Connections = old;
      RefreshGroups();
      RefreshList();
    }


    private async void ConnectSelected(object sender, EventArgs e) {
      var selected = SelectedConnection();
      if (selected == null) return;
      var wireGuard = _document.WireGuardProfiles.FirstOrDefault(
        p => string.Equals(p.Id, selected.WireGuardProfileId, StringComparison.OrdinalIgnoreCase));
      // A tile connection with at most one credential starts at once with its default credential
      // and no admin session; any other case opens the credential dialog.
      if (ShouldStartSingleTileDirect(_singleConnectionTile, selected)) {
        // A connection that names a WireGuard profile missing from the document is not started
        // directly, so it never runs without its tunnel.
        if (!string.IsNullOrWhiteSpace(selected.WireGuardProfileId) && wireGuard == null) {
          Ui.Error(this, new InvalidOperationException("Профиль WireGuard отсутствует. Импортируй полный пакет подключения."));
          return;
        }
        await StartConnection(selected, selected.DefaultCredential(), wireGuard, false, selected.PortKnocking != null && selected.PortKnocking.Enabled);
        return;
      }
      await SelectCredentialsAndConnect(selected);
    }


    private async void ConnectWithOptions(object sender, EventArgs e) {
      var selected = SelectedConnection();
      if (selected != null) await SelectCredentialsAndConnect(selected);
    }


    private async Task SelectCredentialsAndConnect(ConnectionEntry selected) {
      // The credential pool is synchronised before the dialog opens; if that fails, the error has
      // already been shown and nothing starts.
      if (!SynchronizeCredentials(null)) return;
      // IDs as of the last successful save; the save callback compares against them to find which
      // credentials the user removed in the dialog.
      var savedCredentialIds = selected.Credentials.Select(c => c.Id).ToList();
      using var dialog = new CredentialSelectionDialog(
        selected, _document.WireGuardProfiles,
        () => {
          var removed = savedCredentialIds.Where(id =>
            !selected.Credentials.Any(c => c.Id == id)).ToList();
          // Removals from a root connection can also strip the same credentials from matching
          // child connections; the user confirms that first, and refusing leaves the dialog's
          // changes unsaved.
          if (!ConfirmSharedCredentialRemoval(selected, removed)) return false;
          var saved = SaveCredentialChanges(
            selected.Id,
            string.IsNullOrEmpty(selected.ParentConnectionId) ? removed : null);
          if (saved) savedCredentialIds = selected.Credentials.Select(c => c.Id).ToList();
          if (saved) RefreshList();
          return saved;
        });
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      await StartConnection(selected, dialog.SelectedCredential,
        dialog.SelectedWireGuardProfile, dialog.AdminSession,
        dialog.PortKnocking);
    }


    /// <summary>
    /// Open windows are counted across every session key that maps to the connection. Example: two
    /// credentials of one connection both running give the count form of the message, and with no
    /// window the last stored state or "not started" is shown.
    /// </summary>
    internal string SessionStatus(string id) {
      var opened = _rdpSessions.Keys.Count(key => ConnectionCredentialPool.ConnectionId(key) == id);
      if (opened > 1) return "Открыто окон RDP: " + opened;
      if (opened == 1) return "Окно RDP открыто";
      return _sessionStates.TryGetValue(id, out string state) ? state : "Не запущен";
    }


    internal static bool ShouldStartSingleTileDirect(bool tile, ConnectionEntry connection) {
      return tile && connection != null &&
        (connection.Credentials == null || connection.Credentials.Count <= 1);
    }


    /// <summary>
    /// Returns true when a live process already exists for the key, so the caller does not start a
    /// second one. It reports a window still being prepared when the process has no main window
    /// yet, and any error from the process object means "no session".
    /// </summary>
    private bool TryOpenSession(string id) {
      if (!_rdpSessions.TryGetValue(id, out var process)) return false;
      try {
        if (process.HasExited) return false;
        process.Refresh();
        if (process.MainWindowHandle == IntPtr.Zero) {
          _status.Text = "RDP уже запущен; его окно ещё подготавливается.";
          return true;
        }
        // The running RDP window is brought forward with ShowWindow using command 9, followed by
        // SetForegroundWindow.
        ShowWindow(process.MainWindowHandle, 9);
        SetForegroundWindow(process.MainWindowHandle);
        return true;
      } catch {
        return false;
      }
    }


    /// <summary>
    /// Launches one RDP session, with a WireGuard tunnel first if one is given. The order is: reuse
    /// an open window, reserve the key in _preparing, activate the tunnel off the UI thread, launch
    /// mstsc off the UI thread, record the process, and optionally tie the tunnel's lifetime to it.
    /// </summary>
    private async Task StartConnection(
      ConnectionEntry selected, CredentialProfile credential,
      WireGuardProfile tunnel, bool admin, bool knock) {
      var sessionKey = ConnectionCredentialPool.SessionKey(selected, credential);
      if (TryOpenSession(sessionKey)) return;
      if (!_preparing.Add(sessionKey)) return;
      _sessionStates[selected.Id] = "Подготовка подключения…";
      RefreshSessionStatuses();
      RemoteOperationLog.Write("connect", "started");
      try {
        // Credential, tunnel and profile list are passed as Clone(true) results, and the settings
        // values are read into locals before the first await, so the background tasks do not touch
        // the document objects or settings.
        var launchCredential = credential == null ? null : credential.Clone(true);
        var launchTunnel = tunnel == null ? null : tunnel.Clone(true);
        var tunnelProfiles = _document.WireGuardProfiles.Select(p => p.Clone(true)).ToList();
        var lifetime = _document.Settings.CredentialLifetimeSeconds;
        var warnOnCertificateErrors = _document.Settings.WarnOnRdpCertificateErrors;
        if (tunnel != null) {
          // Without a WireGuard executable the connection stops here with its own status and
          // dialog; the finally block still releases the key and refreshes the statuses.
          if (WireGuardService.FindExecutable() == null) {
            _sessionStates[selected.Id] = "WireGuard не установлен";
            WireGuardRequiredDialog.ShowRequired(this);
            return;
          }
          await Task.Run(() => WireGuardService.Activate(launchTunnel, tunnelProfiles));
          RemoteOperationLog.Write("wireguard", "active");
        }
        // The launch works on a Clone(false) of the connection, so the admin and knock choices
        // from the dialog never change the stored connection.
        var launch = selected.Clone(false);
        launch.Options.AdminSession = admin;
        if (launch.PortKnocking == null) launch.PortKnocking = new PortKnockOptions();
        launch.PortKnocking.Enabled = knock;
        var process = await Task.Run(
          () => RdpLauncher.Launch(launch, launchCredential, lifetime, warnOnCertificateErrors));
        // Any earlier process under the same key is disposed before it is replaced; a null process
        // leaves no entry, and the timer has nothing to track.
        if (_rdpSessions.TryGetValue(sessionKey, out var old)) old.Dispose();
        if (process != null) _rdpSessions[sessionKey] = process;
        _sessionStates[selected.Id] = "Окно RDP открыто";
        RemoteOperationLog.Write("mstsc", "started");
        if (tunnel != null && tunnel.DisconnectAfterRdpCloses)
          TrackWireGuardSession(process, tunnel);
      } catch (Exception ex) {
        _sessionStates[selected.Id] = "Ошибка подключения";
        RemoteOperationLog.Write("connect", "failed", ex);
        if (!IsDisposed) Ui.Error(this, ex);
      } finally {
        // The key is released whatever the outcome, so a failed attempt can be retried.
        _preparing.Remove(sessionKey);
        if (!IsDisposed) RefreshSessionStatuses();
      }
    }


    /// <summary>
    /// Errors from the pool are logged and shown, and the caller gets false so it can stop.
    /// </summary>
    private bool SynchronizeCredentials(string editedId) {
      try {
        ConnectionCredentialPool.Synchronize(_document, editedId);
        return true;
      } catch (Exception ex) {
        RemoteOperationLog.Write("credential-pool", "failed", ex);
        Ui.Error(this, ex);
        return false;
      }
    }


    private bool SaveCredentialChanges(string editedId,
      IEnumerable<string> removedRootCredentials = null) {
      // Each connection's credential list reference is kept, so a failed sync or save can put
      // every list back exactly.
      var previous = _document.Connections.ToDictionary(
        c => c.Id, c => c.Credentials);
      if (removedRootCredentials != null) {
        // Only children that share the parent's host and port lose credentials whose
        // ParentCredentialId, or their own Id when that is null, was removed from the parent.
        foreach (var child in _document.Connections.Where(c =>
          string.Equals(c.ParentConnectionId, editedId, StringComparison.OrdinalIgnoreCase) &&
          c.Port == _document.Connections.First(p => p.Id == editedId).Port &&
          string.Equals(
            c.Host,
            _document.Connections.First(p => p.Id == editedId).Host,
            StringComparison.OrdinalIgnoreCase))) {
          child.Credentials = child.Credentials.Where(c =>
            !removedRootCredentials.Contains(c.ParentCredentialId ?? c.Id)).ToList();
        }
      }
      if (SynchronizeCredentials(editedId) && Save()) return true;
      foreach (var connection in _document.Connections)
        connection.Credentials = previous[connection.Id];
      return false;
    }


    private bool ConfirmSharedCredentialRemoval(ConnectionEntry selected,
      List<string> removed) {
      bool root = string.IsNullOrEmpty(selected.ParentConnectionId);
      // The prompt appears only when the selected connection is a root and some child on the same
      // host and port still holds one of the removed credentials; the default button is No.
      bool shared = root && _document.Connections.Any(child =>
        string.Equals(child.ParentConnectionId, selected.Id, StringComparison.OrdinalIgnoreCase) &&
        child.Port == selected.Port &&
        string.Equals(child.Host, selected.Host, StringComparison.OrdinalIgnoreCase) &&
        child.Credentials.Any(c => removed.Contains(c.ParentCredentialId ?? c.Id)));
      return !shared || MessageBox.Show(this,
        "Удалённые учётные данные используются в дочерних подключениях. Удалить сохранённые логины и пароли также из этих подключений? Без сохранённых данных Windows запросит их при входе.",
        "Общий список пользователей",
        MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
        MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }


    /// <summary>
    /// Builds the text for tooltips and the details box from name, description, organisation and
    /// support contact only; host, port and credentials are not part of it.
    /// </summary>
    private static string PublicConnectionDetails(ConnectionEntry c) {
      return c.Name + "\r\n" + (c.UserDescription ?? string.Empty) +
        "\r\nОрганизация: " + (c.Organisation ?? string.Empty) +
        "\r\nПоддержка: " + (c.SupportContact ?? string.Empty) +
        "\r\nСтатус относится к окну RDP на этом ПК, а не к успешному входу на сервер.";
    }


    private async void AutoConnectSingle(object sender, EventArgs e) {
      // Returns early unless UserStartupMode allows an automatic start for this launch, setting
      // and connection count.
      if (!UserStartupMode.AllowAutomaticConnection(
            _windowsStartup, _document.Settings.AutoConnectSingle, _document.Connections.Count))
        return;
      var connection = _document.Connections[0];
      using (var countdown = new Form {
        Text = "Автоматическое подключение",
        ClientSize = new Size(360, 115),
        StartPosition = FormStartPosition.CenterParent,
        FormBorderStyle = FormBorderStyle.FixedDialog,
        MaximizeBox = false,
        MinimizeBox = false
      })
      using (var timer = new Timer { Interval = 1000 }) {
        // The timer counts down from 5 once per second and closes the dialog with OK at zero;
        // Cancel or closing the dialog stops the connection.
        int seconds = 5;
        var text = new Label {
          Left = 15, Top = 15, Width = 330, Height = 45,
          Text = "Подключение «" + connection.Name + "» через 5 сек."
        };
        var cancel = new Button {
          Text = "Отмена", Left = 245, Top = 75, Width = 95,
          DialogResult = DialogResult.Cancel
        };
        countdown.Controls.AddRange(new Control[] { text, cancel });
        countdown.CancelButton = cancel;
        timer.Tick += delegate {
          seconds--;
          text.Text = "Подключение «" + connection.Name + "» через " + seconds + " сек.";
          if (seconds <= 0) {
            timer.Stop();
            countdown.DialogResult = DialogResult.OK;
          }
        };
        timer.Start();
        if (countdown.ShowDialog(this) != DialogResult.OK) return;
      }
      // The countdown was modal, so the document may have changed meanwhile; the connection starts
      // only if it is still in the list and the form still exists.
      if (IsDisposed || !_document.Connections.Contains(connection)) return;
      var wireGuard = _document.WireGuardProfiles.FirstOrDefault(
        p => string.Equals(p.Id, connection.WireGuardProfileId, StringComparison.OrdinalIgnoreCase));
      if (!string.IsNullOrWhiteSpace(connection.WireGuardProfileId) && wireGuard == null) {
        Ui.Error(this, new InvalidOperationException("Профиль WireGuard отсутствует. Импортируй полный пакет подключения."));
        return;
      }
      // Unlike a direct tile connect, auto-connect uses the admin-session setting saved in the
      // connection options.
      await StartConnection(connection, connection.DefaultCredential(), wireGuard,
        connection.Options != null && connection.Options.AdminSession,
        connection.PortKnocking != null && connection.PortKnocking.Enabled);
    }


    /// <summary>
    /// Counts RDP windows per tunnel profile and, when the last one exits, deactivates the tunnel
    /// on the UI thread. The count goes up before the Exited handler is attached, so a process
    /// ending right away still finds its entry.
    /// </summary>
    private void TrackWireGuardSession(Process process, WireGuardProfile profile) {
      if (process == null || profile == null) return;
      var profileId = profile.Id;
      lock (_wireGuardSessionSync) {
        _wireGuardSessionCounts.TryGetValue(profileId, out int count);
        _wireGuardSessionCounts[profileId] = count + 1;
      }
      try {
        process.EnableRaisingEvents = true;
        process.Exited += delegate {
          bool lastSession = false;
          lock (_wireGuardSessionSync) {
            if (_wireGuardSessionCounts.TryGetValue(profileId, out int remaining)) {
              remaining--;
              if (remaining <= 0) {
                _wireGuardSessionCounts.Remove(profileId);
                lastSession = true;
              } else {
                _wireGuardSessionCounts[profileId] = remaining;
              }
            }
          }
          // Only the last window of a profile can close the tunnel, and nothing is posted to a
          // disposed form.
          if (!lastSession || IsDisposed) return;
          try {
            BeginInvoke(new MethodInvoker(() => {
              // The profile is looked up again on the UI thread, and nothing happens if it was
              // removed, no longer asks to disconnect, or is already inactive.
              var current = _document.WireGuardProfiles.FirstOrDefault(
                item => string.Equals(item.Id, profileId, StringComparison.OrdinalIgnoreCase));
              if (current == null || !current.DisconnectAfterRdpCloses ||
                  !WireGuardService.IsActive(current)) return;
              try {
                WireGuardService.Deactivate(current);
                RefreshList();
              } catch (Exception ex) {
                Ui.Error(this, ex);
              }
            }));
          } catch (InvalidOperationException) {
          }
        };
      } catch {
        // If EnableRaisingEvents or the handler setup fails, the count taken above is given back,
        // so the profile is not left counted for a window that will never report its exit.
        lock (_wireGuardSessionSync) {
          if (_wireGuardSessionCounts.TryGetValue(profileId, out int count)) {
            if (count <= 1) _wireGuardSessionCounts.Remove(profileId);
            else _wireGuardSessionCounts[profileId] = count - 1;
          }
        }
      }
    }


    private void ImportProfiles(object sender, EventArgs e) {
      using var open = new OpenFileDialog {
        Filter = "Пакет или профиль PelmeVia Remote (*.zip;*.lsremote)|*.zip;*.lsremote|ZIP-архив профиля (*.zip)|*.zip|Профиль PelmeVia Remote (*.lsremote)|*.lsremote",
        Multiselect = false
      };
      if (open.ShowDialog(this) != DialogResult.OK) return;
      using var password = PasswordDialog.PackagePassword(false);
      if (password.ShowDialog(this) != DialogResult.OK) return;
      try {
        var imported = ProfilePackageService.Import(
          open.FileName, password.PasswordValue);
        const string importIntro =
          "Пакет добавит или обновит подключения. При обновлении сохранятся твои названия и избранное.\r\n\r\n";
        const string entrySeparator = "\r\n\r\n";
        // The confirmation lists at most the first ten package connections, marking each as an
        // addition or as an update of a matching local connection, where the local name is shown.
        var question = importIntro + string.Join(entrySeparator,
          imported.Connections.Take(10).Select(c => {
            var match = _document.Connections.FirstOrDefault(
              item => ProfilePackageService.MatchesIssuedProfile(item, c));
            return (match == null ? "Добавить: " : "Обновить: ") +
              (match == null ? c.Name : match.Name) + "\r\n" +
              (c.UserDescription ?? string.Empty) + "\r\n" +
              (c.Organisation ?? string.Empty) + " " + (c.SupportContact ?? string.Empty) +
              (match == null ? string.Empty
                : "\r\nПараметры сервера, доступа и учётные данные будут заменены данными пакета.");
          }).ToArray()) + "\r\n\r\n" +
          "Применить пакет?";
        if (MessageBox.Show(this, question, "Проверка пакета",
          MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        foreach (var incoming in imported.Connections) {
          var existing = _document.Connections.FirstOrDefault(
            c => ProfilePackageService.MatchesIssuedProfile(c, incoming));
          // Each new connection is named before merging; cancelling any name dialog ends the
          // import before anything is merged or saved.
          if (existing == null) {
            using var nameDialog = new ConnectionNameDialog(incoming.Name);
            if (nameDialog.ShowDialog(this) != DialogResult.OK) return;
            incoming.Name = nameDialog.ConnectionName;
          }
        }
        ImportTransfer(imported);
      } catch (Exception ex) { Ui.Error(this, ex); }
    }


    /// <summary>
    /// Merges a package (ProfilePackageService.Merge). If saving fails, both lists return to deep
    /// copies taken beforehand.
    /// </summary>
    private void ImportTransfer(TransferDocument transfer) {
      // Connections and WireGuard profiles are snapshotted with Clone(true) before the merge, so a
      // failed save puts both lists back.
      var oldConnections = _document.Connections.Select(
        c => c.Clone(true)).ToList();
      var oldWireGuardProfiles = _document.WireGuardProfiles.Select(
        profile => profile.Clone(true)).ToList();
      ProfilePackageService.Merge(_document, transfer);
      int imported = transfer.Connections.Count;
      if (!Save()) {
        _document.Connections = oldConnections;
        _document.WireGuardProfiles = oldWireGuardProfiles;
      } else {
        MessageBox.Show(this, LanguageManager.Translate("Импортировано подключений: " + imported),
          "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      RefreshGroups(); RefreshList();
    }


    private void ChangePassword(object sender, EventArgs e) {
      bool currentlyLocal = _store.IsLocalMode;
      // Before the access mode changes, the current password is checked by loading the store with
      // it; a wrong password shows an error and stops here.
      if (!currentlyLocal) {
        using var authentication = PasswordDialog.Unlock();
        if (authentication.ShowDialog(this) != DialogResult.OK) return;
        try { bool recovered; _store.Load(authentication.PasswordValue, out recovered); }
        catch (Exception ex) { Ui.Error(this, ex); return; }
      }
      using var mode = new AccessModeDialog(currentlyLocal);
      if (mode.ShowDialog(this) != DialogResult.OK) return;
      if (mode.LocalMode) {
        // Choosing local mode while already in local mode changes nothing.
        if (currentlyLocal) return; // выбран тот же режим; файл сохранять не нужно
        try {
          // Local mode saves the document under a password from LocalVaultProtection.NewPassword,
          // and that password becomes the one later saves use.
          var localPassword = LocalVaultProtection.NewPassword();
          _store.SaveLocal(_document, localPassword);
          _masterPassword = localPassword; UpdateAccessModeUi();
          MessageBox.Show(this, "Вход без пароля включён только для этой учётной записи Windows на этом ПК. Для переноса сохрани исходный профиль от администратора.",
            "PelmeVia Remote User");
        } catch (Exception ex) { Ui.Error(this, ex); }
        return;
      }
      using var dialog = PasswordDialog.CreateMasterPassword();
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      try {
        // The in-memory password is replaced only after SaveWithNewPassword succeeds, so later
        // saves never use a password the store does not have.
        _store.SaveWithNewPassword(_document, dialog.PasswordValue);
        _masterPassword = dialog.PasswordValue;
        UpdateAccessModeUi();
        MessageBox.Show(this, LanguageManager.Translate("Мастер-пароль изменён."),
          "PelmeVia Remote", MessageBoxButtons.OK,
          MessageBoxIcon.Information);
      } catch (Exception ex) { Ui.Error(this, ex); }
    }


    /// <summary>
    /// Every change in this form goes through this method; callers get false after the error has
    /// been shown and restore their own earlier values.
    /// </summary>
    private bool Save(bool backup = true) {
      try { _store.Save(_document, _masterPassword); return true; }
      catch (Exception ex) { Ui.Error(this, ex); return false; }
    }


    /// <summary>
    /// Called by the idle timer. A visible, active window locks at once; a minimized or inactive
    /// one only clears the password and hides the list, and the unlock prompt waits until the
    /// window is shown again.
    /// </summary>
    private void BeginAutoLock() {
      if (LocalUserMode) return;
      if (_locking || _autoLockPending || IsDisposed) return;
      // While a dialog is open the lock waits for it to close: its save needs the password that
      // the lock clears.
      if (Application.OpenForms.Cast<Form>().Any(form => form.Modal)) return;
      bool activeAndVisible = ActiveForm == this && WindowState != FormWindowState.Minimized;
      if (!ShouldDeferAutoLock(WindowState, activeAndVisible)) {
        LockApplication();
        return;
      }
      // The layout is saved while the password is still present, because PersistLayout is skipped
      // once an auto-lock is pending.
      PersistLayout();
      _autoLockPending = true;
      _lockTimer.Stop();
      _masterPassword = null;
      _connections.Visible = false;
    }


    /// <summary>
    /// Runs on activation, on resize out of the minimized state, and on restore from the tray. The
    /// prompt is posted rather than shown in place, and a flag stops it from being queued twice.
    /// </summary>
    private void ResumeDeferredAutoLock() {
      if (!_autoLockPending || _locking || _deferredUnlockScheduled ||
          !IsHandleCreated || IsDisposed) return;
      bool active = ActiveForm == this;
      if (!CanShowDeferredUnlock(Visible, WindowState, active)) return;
      _deferredUnlockScheduled = true;
      BeginInvoke(new MethodInvoker(() => {
        _deferredUnlockScheduled = false;
        // The window is checked again when the posted call runs, because it may have been
        // minimized or deactivated in the meantime.
        bool stillVisible = !IsDisposed &&
          CanShowDeferredUnlock(Visible, WindowState, ActiveForm == this);
        if (_autoLockPending && !_locking && stillVisible) {
          BringToFront();
          Refresh();
          LockApplication();
        }
      }));
    }


    /// <summary>
    /// Defers when the window is minimized or not the active form.
    /// </summary>
    internal static bool ShouldDeferAutoLock(
      FormWindowState state, bool active) {
      return state == FormWindowState.Minimized || !active;
    }


    /// <summary>
    /// An unlock prompt may show only for a visible, non-minimized, active window.
    /// </summary>
    internal static bool CanShowDeferredUnlock(
      bool visible, FormWindowState state, bool active) {
      return visible && state != FormWindowState.Minimized && active;
    }


    /// <summary>
    /// In local mode this locks the Windows session instead. Otherwise it clears the password,
    /// hides the list and keeps asking for the password until the store loads; cancelling leaves
    /// the form in a pending-lock state, minimized with the tray icon shown.
    /// </summary>
    private void LockApplication() {
      if (LocalUserMode) {
        if (!LockWorkStation())
          Ui.Error(this, new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось заблокировать Windows. Нажми Win+L."));
        return;
      }
      if (_locking || IsDisposed) return;
      PersistLayout();
      // A lock started by the deferred auto-lock restores a minimized window before the prompt, so
      // the dialog has a visible owner.
      bool automatic = _autoLockPending;
      _locking = true; _lockTimer.Stop();
      _autoLockPending = false; _deferredUnlockScheduled = false;
      _masterPassword = null;
      _connections.Visible = false;
      if (automatic) {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (!Visible) base.Show();
        BringToFront(); Activate(); Refresh();
      } else {
        if (!Visible) base.Show();
        // Экран аутентификации должен появляться поверх RDP, а не за ним.
        BringToFront(); Activate(); Refresh();
      }
      int authenticationFailures = 0;
      try {
        while (true) {
          using var dialog = PasswordDialog.Unlock();
          var result = dialog.ShowDialog(this);
          if (result != DialogResult.OK) {
            // Cancel keeps the pending state, so the next restore prompts again; because of that
            // flag, the finally block does not restart the idle timer.
            _autoLockPending = true;
            _connections.Visible = false;
            if (WindowState != FormWindowState.Minimized) WindowState = FormWindowState.Minimized;
            _trayIcon.Visible = true;
            return;
          }
          try {
          // Unlocking replaces the whole in-memory document with the stored one, so unsaved
          // changes from before the lock are not kept.
          _document = _store.Load(dialog.PasswordValue, out bool recovered);
          _masterPassword = dialog.PasswordValue;
          if (recovered) MessageBox.Show(LanguageManager.Translate("Основной файл был повреждён; открыта зашифрованная резервная копия."),
            "PelmeVia Remote", MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
          break;
        } catch (Exception ex) {
          authenticationFailures++;
          Ui.Error(this, ex);
          if (authenticationFailures >= 3) {
            // From the third failure on, the loop waits before the next prompt: 2 s after three
            // failures, then 4, 8 and 16 s, and 30 s from the seventh, because 32 s is capped at
            // 30.
            int delay = Math.Min(30, 1 << Math.Min(5, authenticationFailures - 2));
            System.Threading.Thread.Sleep(delay * 1000);
          }
        }
        }
        _connections.Visible = true;
        // Touch resets the idle clock, so the restarted timer does not lock again at once.
        RefreshGroups(); RefreshList(); _activityFilter.Touch();
        Show(); Activate();
      } finally {
        _locking = false;
        // The idle timer restarts only after a completed unlock, never while a lock is still
        // pending.
        if (!IsDisposed && !_autoLockPending) _lockTimer.Start();
      }
    }


    private void RestoreFromTray(object sender, EventArgs e) {
      if (IsDisposed) return;
      if (!Visible) base.Show();
      WindowState = FormWindowState.Normal;
      ShowInTaskbar = true;
      BringToFront();
      Activate();
      // A dialog owned by this form, such as the unlock prompt, is restored and brought forward as
      // well, so it does not stay hidden behind the main window.
      var ownedForm = Application.OpenForms.Cast<Form>().FirstOrDefault(
        form => form.Owner == this && !form.IsDisposed);
      if (ownedForm != null) {
        ownedForm.WindowState = FormWindowState.Normal;
        ownedForm.Show();
        ownedForm.BringToFront();
        ownedForm.Activate();
      }
      _trayIcon.Visible = false;
      ResumeDeferredAutoLock();
    }


    /// <summary>
    /// Application-wide message filter that only timestamps user input and never consumes a
    /// message.
    /// </summary>
    private sealed class ActivityFilter : IMessageFilter {
      public DateTime LastActivityUtc { get; private set; }

      public ActivityFilter() {
        Touch();
      }

      public void Touch() {
        LastActivityUtc = DateTime.UtcNow;
      }

      public bool PreFilterMessage(ref Message m) {
        // Сообщения клавиатуры и мыши считаются активностью пользователя.
        if ((m.Msg >= 0x100 && m.Msg <= 0x108) || (m.Msg >= 0x200 && m.Msg <= 0x20E))
          Touch();
        // Returning false lets every message carry on to its control.
        return false;
      }
    }
  }
}
