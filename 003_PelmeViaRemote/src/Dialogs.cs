/*
 * Two WinForms dialogs for choosing how to connect to a ConnectionEntry. CredentialSelectionDialog
 * offers a route (direct or a WireGuard profile), a credential (or asking Windows), and admin and
 * port-knocking switches. Its "Временные данные…" button opens TemporaryCredentialManagerDialog,
 * which edits temporary credentials in the same connection's Credentials list in place. The
 * manager persists each edit through the shared saveChanges callback and rolls the list back from
 * a cloned snapshot when saving fails. Afterwards the selection dialog rebuilds its combo from
 * that list, and callers read the result properties once DialogResult is OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Remote {
/// <summary>
/// Shows only the connection's temporary credentials, but add and delete change
/// _connection.Credentials itself, so the caller's entry sees every edit. Changed becomes true only
/// after an edit that saved successfully.
/// </summary>
internal sealed class TemporaryCredentialManagerDialog : Form {
  private readonly ConnectionEntry _connection;
  /// <summary>
  /// Save callback that returns false on failure, which triggers a rollback; when it is null, every
  /// edit counts as saved.
  /// </summary>
  private readonly Func<bool> _saveChanges;
  private readonly ListView _items;

  /// <summary>
  /// Set only by UseSelected, together with DialogResult.OK.
  /// </summary>
  public CredentialProfile SelectedCredential { get; private set; }
  public bool Changed { get; private set; }

  public TemporaryCredentialManagerDialog(ConnectionEntry connection, Func<bool> saveChanges) {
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
      Left = 15,
      Top = 14,
      Width = 550,
      Height = 22,
    });

    _items = new ListView {
      Left = 15,
      Top = 40,
      Width = 555,
      Height = 235,
      Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
      View = View.Details,
      FullRowSelect = true,
      HideSelection = false,
      MultiSelect = false,
    };
    _items.Columns.Add(LanguageManager.Translate("Название"), 215);
    _items.Columns.Add(LanguageManager.Translate("Пользователь"), 310);
    // A double click on a row acts like the "Выбрать" button.
    _items.DoubleClick += UseSelected;
    Controls.Add(_items);

    var add = Ui.Button("Добавить", 15, 292, 95, AddCredential);
    var delete = Ui.Button("Удалить", 120, 292, 95, DeleteCredential);
    var use = Ui.Button("Выбрать", 365, 292, 95, UseSelected);
    var close = Ui.Button("Закрыть", 470, 292, 100, delegate { DialogResult = DialogResult.Cancel; });
    add.Anchor = delete.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
    use.Anchor = close.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
    Controls.AddRange(new Control[] { add, delete, use, close });
    // Enter chooses the selected row and Esc closes with Cancel.
    AcceptButton = use;
    CancelButton = close;
    // Initial fill with nothing preselected.
    RefreshItems(null);
  }

  private CredentialProfile SelectedItem() {
    // The Tag was set to the CredentialProfile in RefreshItems.
    return _items.SelectedItems.Count == 0 ? null : (CredentialProfile)_items.SelectedItems[0].Tag;
  }

  /// <summary>
  /// Rebuilds all rows from the connection's list and selects the row whose Id matches select, so
  /// an equal profile that is a different object still gets selected.
  /// </summary>
  private void RefreshItems(CredentialProfile select) {
    _items.BeginUpdate();
    _items.Items.Clear();
    foreach (var credential in _connection.Credentials.Where(delegate (CredentialProfile c) {
      return c.IsTemporary;
    })) {
      var item = new ListViewItem(credential.Label);
      item.SubItems.Add(credential.QualifiedUsername());
      item.Tag = credential;
      _items.Items.Add(item);
      if (select != null && credential.Id == select.Id) {
        item.Selected = true;
      }
    }
    _items.EndUpdate();
    // Scrolls a newly added and selected credential into view.
    if (_items.SelectedItems.Count > 0) {
      _items.SelectedItems[0].EnsureVisible();
    }
  }

  private void AddCredential(object sender, EventArgs e) {
    using (var dialog = new CredentialDialog(null, false, null)) {
      if (dialog.ShowDialog(this) != DialogResult.OK) {
        return;
      }
      // Taken before the list is touched so a failed save can put back the exact previous state.
      var snapshot = SnapshotCredentials();
      CredentialProfile credential = dialog.Result;
      // The temporary flag is what makes it appear in this list and get the "(временный)" suffix
      // in the selection combo.
      credential.IsTemporary = true;
      // It becomes the default only when the connection had no credentials at all; for example,
      // with one permanent credential already present, Count is 1 and IsDefault is false.
      credential.IsDefault = _connection.Credentials.Count == 0;
      _connection.Credentials.Add(credential);
      // On a failed save the list is rebuilt from the snapshot, the new credential is dropped, and
      // Changed keeps its value.
      if (!Persist()) {
        RestoreCredentials(snapshot);
        RefreshItems(null);
        return;
      }
      Changed = true;
      RefreshItems(credential);
    }
  }

  private void DeleteCredential(object sender, EventArgs e) {
    var credential = SelectedItem();
    if (credential == null) {
      MessageBox.Show(this, LanguageManager.Translate("Выберите временного пользователя."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }
    string question = LanguageManager.Translate("Удалить временного пользователя «{0}» из этого подключения?");
    if (MessageBox.Show(this, string.Format(question, credential.Label),
                        LanguageManager.Translate("Подтверждение удаления"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) {
      return;
    }
    var snapshot = SnapshotCredentials();
    // Read before Remove, because the flag decides whether another entry must be promoted.
    bool defaultRemoved = credential.IsDefault;
    _connection.Credentials.Remove(credential);
    // Promotes whatever entry is now first, which may be a permanent credential, so the connection
    // keeps a default; an emptied list has none.
    if (defaultRemoved && _connection.Credentials.Count > 0) {
      _connection.Credentials[0].IsDefault = true;
    }
    // Rollback also restores the default flags as they were before the promotion.
    if (!Persist()) {
      RestoreCredentials(snapshot);
      RefreshItems(null);
      return;
    }
    Changed = true;
    RefreshItems(null);
  }

  private void UseSelected(object sender, EventArgs e) {
    var credential = SelectedItem();
    if (credential == null) {
      MessageBox.Show(this, LanguageManager.Translate("Выберите временного пользователя."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return;
    }
    SelectedCredential = credential;
    DialogResult = DialogResult.OK;
  }

  private bool Persist() {
    // With no callback there is nothing to save, so the edit is treated as successful.
    return _saveChanges == null || _saveChanges();
  }

  private List<CredentialProfile> SnapshotCredentials() {
    // Every entry is cloned before any edit, so a later IsDefault change on the live objects does
    // not reach the snapshot.
    return _connection.Credentials.Select(delegate (CredentialProfile c) { return c.Clone(true); }).ToList();
  }

  private void RestoreCredentials(IEnumerable<CredentialProfile> snapshot) {
    // Clearing and refilling keeps the same list instance that the connection holds; entries are
    // cloned again so the snapshot objects stay out of it.
    _connection.Credentials.Clear();
    foreach (var credential in snapshot) {
      _connection.Credentials.Add(credential.Clone(true));
    }
  }
}

// Компактный диалог подключения. Кнопка «Временные данные…» открывает менеджер и,
// даже при его отмене, возвращает список к тому активному выбору, с которого мы начали.
internal sealed class CredentialSelectionDialog : Form {
  /// <summary>
  /// Shared with the manager dialog, so edits made there are visible here when RefreshProfiles runs
  /// again.
  /// </summary>
  private readonly ConnectionEntry _connection;
  private readonly Func<bool> _saveChanges;
  private readonly ComboBox _profiles;
  private readonly ComboBox _wireGuardRoute;
  private readonly CheckBox _adminSession;
  private readonly CheckBox _portKnocking;

  /// <summary>
  /// Set in OnConnect; null means the "Запросить данные в Windows" entry was chosen.
  /// </summary>
  public CredentialProfile SelectedCredential { get; private set; }
  public WireGuardProfile SelectedWireGuardProfile { get; private set; }
  /// <summary>
  /// Read live from the checkboxes; the dialog never writes them back to connection.Options.
  /// </summary>
  public bool AdminSession { get { return _adminSession.Checked; } }
  public bool PortKnocking { get { return _portKnocking.Checked; } }

  /// <summary>
  /// Without a profile collection, only the direct route is offered.
  /// </summary>
  public CredentialSelectionDialog(ConnectionEntry connection, Func<bool> saveChanges = null)
    : this(connection, null, saveChanges) {}

  public CredentialSelectionDialog(ConnectionEntry connection, IEnumerable<WireGuardProfile> wireGuardProfiles, Func<bool> saveChanges = null) {
    _connection = connection;
    _saveChanges = saveChanges;
    Text = "Подключение — " + connection.Name;
    // Every row below the route row is shifted down by this amount, and the client height grows by
    // the same amount.
    const int routeRowOffset = 38;
    ClientSize = new Size(500, 230 + routeRowOffset);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    StartPosition = FormStartPosition.CenterParent;
    MaximizeBox = false;
    Ui.EnableMinimizeWithOwner(this);
    Font = new Font("Segoe UI", 9F);
    Ui.ApplyWindowIcon(this);

    Controls.Add(new Label {
      Text = connection.Host + ":" + connection.Port,
      Left = 20,
      Top = 18,
      Width = 460,
      Font = new Font(Font, FontStyle.Bold),
    });
    Controls.Add(Ui.Label("Маршрут:", 20, 58, 100));
    _wireGuardRoute = new ComboBox {
      Left = 125,
      Top = 55,
      Width = 350,
      DropDownStyle = ComboBoxStyle.DropDownList,
    };
    // Index 0 is always the direct route with a null profile, which is why the matching loop below
    // starts at 1.
    _wireGuardRoute.Items.Add(new WireGuardChoice(null, "Напрямую, без WireGuard"));
    // A null collection counts as empty, and profiles are listed in name order.
    foreach (WireGuardProfile profile in (wireGuardProfiles ?? new WireGuardProfile[0]).OrderBy(delegate (WireGuardProfile item) { return item.Name; })) {
      _wireGuardRoute.Items.Add(new WireGuardChoice(
        profile,
        profile.Name + " — " + profile.Endpoint));
    }
    // Stays on the direct route when the connection's WireGuardProfileId matches no profile Id,
    // even ignoring case.
    int routeIndex = 0;
    for (int i = 1; i < _wireGuardRoute.Items.Count; i++) {
      var choice = (WireGuardChoice)_wireGuardRoute.Items[i];
      if (string.Equals(choice.Profile.Id, connection.WireGuardProfileId, StringComparison.OrdinalIgnoreCase)) {
        routeIndex = i; break;
      }
    }
    _wireGuardRoute.SelectedIndex = routeIndex;
    Controls.Add(_wireGuardRoute);

    Controls.Add(Ui.Label("Пользователь:", 20, 58 + routeRowOffset, 100));
    _profiles = new ComboBox {
      Left = 125,
      Top = 55 + routeRowOffset,
      Width = 350,
      DropDownStyle = ComboBoxStyle.DropDownList,
    };
    // Starts on the connection's default credential.
    RefreshProfiles(connection.DefaultCredential());
    Controls.Add(_profiles);

    // A null Options or PortKnocking object leaves the matching box unchecked.
    _adminSession = new CheckBox {
      Text = "Административный сеанс (mstsc /admin)",
      Left = 125,
      Top = 95 + routeRowOffset,
      Width = 350,
      Checked = connection.Options != null && connection.Options.AdminSession
    };
    Controls.Add(_adminSession);
    _portKnocking = new CheckBox {
      Text = "Активировать PortKnocking",
      Left = 125,
      Top = 125 + routeRowOffset,
      Width = 350,
      Checked = connection.PortKnocking != null && connection.PortKnocking.Enabled
    };
    Controls.Add(_portKnocking);

    Controls.Add(Ui.Button("Временные данные…", 20, 170 + routeRowOffset, 145, ManageTemporaryCredentials));
    var connect = Ui.Button("Подключиться", 270, 170 + routeRowOffset, 100, OnConnect);
    var cancel = Ui.Button("Отмена", 380, 170 + routeRowOffset, 95, delegate { DialogResult = DialogResult.Cancel; });
    Controls.AddRange(new Control[] { connect, cancel });
    AcceptButton = connect;
    CancelButton = cancel;
  }

  private void ManageTemporaryCredentials(object sender, EventArgs e) {
    // Remembered before the manager can change the list, so a cancelled manager returns to this
    // choice.
    var previous = SelectedProfile();
    using (var dialog = new TemporaryCredentialManagerDialog(_connection, _saveChanges)) {
      DialogResult result = dialog.ShowDialog(this);
      // Only OK uses the manager's pick; if the previous credential was deleted meanwhile, its Id
      // is no longer found and RefreshProfiles falls back to entry 0.
      CredentialProfile select = result == DialogResult.OK ? dialog.SelectedCredential : previous;
      RefreshProfiles(select);
    }
  }

  private void OnConnect(object sender, EventArgs e) {
    SelectedCredential = SelectedProfile();
    // The as cast yields null when nothing is selected, which becomes a null profile.
    var choice = _wireGuardRoute.SelectedItem as WireGuardChoice;
    SelectedWireGuardProfile = choice == null ? null : choice.Profile;
    DialogResult = DialogResult.OK;
  }

  private CredentialProfile SelectedProfile() {
    var choice = _profiles.SelectedItem as CredentialChoice;
    return choice == null ? null : choice.Profile;
  }

  private void RefreshProfiles(CredentialProfile select) {
    _profiles.BeginUpdate();
    _profiles.Items.Clear();
    // Entry 0 carries a null profile, meaning credentials will be requested from Windows.
    _profiles.Items.Add(new CredentialChoice(null, LanguageManager.Translate("Запросить данные в Windows")));
    foreach (var profile in _connection.Credentials) {
      string label = profile.Label + (profile.IsTemporary ? " (" + LanguageManager.Translate("временный") + ")" : string.Empty);
      _profiles.Items.Add(new CredentialChoice(profile, label + " — " + profile.QualifiedUsername()));
    }
    // Credential i sits at combo index i+1. For example, a credential at list position 2 maps to
    // index 3, and a missing Id gives -1 + 1 = 0.
    int selectedIndex = select == null ? 0 : _connection.Credentials.FindIndex(delegate(CredentialProfile c) { return c.Id == select.Id; }) + 1;
    // Any index outside the real entries falls back to 0.
    _profiles.SelectedIndex = selectedIndex <= 0 || selectedIndex >= _profiles.Items.Count ? 0 : selectedIndex;
    _profiles.EndUpdate();
  }


  /// <summary>
  /// Pairs a profile with its display text, and ToString supplies the text the ComboBox shows.
  /// </summary>
  private sealed class CredentialChoice {
    public readonly CredentialProfile Profile;
    private readonly string _text;

    public CredentialChoice(CredentialProfile profile, string text) {
      Profile = profile;
      _text = text;
    }

    public override string ToString() {
      return _text;
    }
  }
}
}
