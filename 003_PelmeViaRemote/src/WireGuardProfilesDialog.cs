/*
 * Two forms manage the vault's WireGuard tunnels. WireGuardProfilesDialog edits the document's
 * WireGuardProfiles list and the WireGuardProfileId links on its Connections in place, then calls
 * the save callback; when that returns false, each handler puts the old objects or links back.
 * WireGuardProfileDialog never touches the vault. It edits a clone and hands it to a commit
 * delegate that the manager builds, and that delegate inserts the clone, saves, and rolls back on
 * failure. Turning a tunnel on or off runs WireGuardService on cloned profiles in the background,
 * and every action ends with RefreshItems.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    /// <summary>
    /// The tunnel manager: lists the vault's WireGuard profiles with their state, edits them and
    /// their RDP assignments, and turns a tunnel on or off. Every change is saved at once through
    /// the caller's save callback and undone in memory when that save fails.
    /// </summary>
    internal sealed class WireGuardProfilesDialog : Form
    {
        /// <summary>
        /// The vault being edited; each list row's Tag holds a reference into its
        /// WireGuardProfiles, so handlers change the stored objects, not copies.
        /// </summary>
        private readonly VaultDocument _document;
        /// <summary>
        /// Returns true once the document is persisted; every handler that changes the document
        /// calls it right after the change and reverts that change when it returns false.
        /// </summary>
        private readonly Func<bool> _save;
        /// <summary>
        /// Passed on to the profile and peer editors, which call it before revealing a stored
        /// secret; false keeps the secret masked.
        /// </summary>
        private readonly Func<IWin32Window, bool> _authorizeSecret;
        private readonly ListView _profiles;
        private readonly Label _engine;
        private readonly LinkLabel _download;

        public WireGuardProfilesDialog(VaultDocument document, Func<bool> save, Func<IWin32Window, bool> authorizeSecret)
        {
            _document = document;
            _save = save;
            _authorizeSecret = authorizeSecret;
            Text = "Профили WireGuard";
            ClientSize = new Size(820, 460);
            MinimumSize = new Size(836, 420);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);

            Controls.Add(new Label { Text = "Туннели WireGuard для RDP-подключений. Туннель запускается официальным WireGuard for Windows перед подключением.", Left = 15, Top = 12, Width = 790, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
            _engine = new Label { Left = 15, Top = 50, Width = 560, ForeColor = Color.DimGray };
            Controls.Add(_engine);
            _download = new LinkLabel { Text = "Скачать WireGuard", Left = 655, Top = 50, Width = 150, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // The link only opens the dialog that explains how to get WireGuard; it installs
            // nothing itself.
            _download.LinkClicked += delegate { WireGuardRequiredDialog.ShowRequired(this); };
            Controls.Add(_download);

            _profiles = new ListView
            {
                Left = 15, Top = 76, Width = 790, Height = 320,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false
            };
            _profiles.Columns.Add("Название", 190);
            _profiles.Columns.Add("Адрес", 150);
            _profiles.Columns.Add("Endpoint", 220);
            _profiles.Columns.Add("RDP", 60);
            _profiles.Columns.Add("Состояние", 150);
            // Double-clicking a row does the same as the edit button, including doing nothing when
            // no row is selected.
            _profiles.DoubleClick += EditProfile;
            Controls.Add(_profiles);

            var buttons = new[]
            {
                Ui.Button("Добавить", 15, 412, 95, AddProfile),
                Ui.Button("Изменить", 120, 412, 95, EditProfile),
                Ui.Button("Удалить", 225, 412, 95, DeleteProfile),
                Ui.Button("RDP-подключения…", 330, 412, 150, AssignConnections),
                Ui.Button("Включить", 495, 412, 95, ActivateProfile),
                Ui.Button("Отключить", 600, 412, 95, DeactivateProfile)
            };
            foreach (Button button in buttons) button.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Closing returns Cancel because every change is already saved as it happens, so there
            // is nothing left to accept.
            Button close = Ui.Button("Закрыть", 705, 412, 100, delegate { DialogResult = DialogResult.Cancel; });
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.AddRange(buttons);
            Controls.Add(close);
            CancelButton = close;
            RefreshItems(null);
        }

        private WireGuardProfile SelectedProfile()
        {
            // The Tag is the stored profile object itself, which EditProfile and DeleteProfile
            // rely on when they look up its index by reference.
            return _profiles.SelectedItems.Count == 0 ? null : (WireGuardProfile)_profiles.SelectedItems[0].Tag;
        }

        private List<ConnectionEntry> AssignedConnections(WireGuardProfile profile)
        {
            // Links match by id ignoring case. A profile with no linked connections gives an empty
            // list, shown as "0" in the RDP column.
            return _document.Connections.Where(c => string.Equals(c.WireGuardProfileId, profile.Id, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Rebuilds the rows sorted by name and selects the profile with selectId. The engine line
        /// and the state column come from WireGuardService; the download link shows only while no
        /// wireguard.exe is found.
        /// </summary>
        private void RefreshItems(string selectId)
        {
            _engine.Text = "Движок: " + WireGuardService.EngineStatus();
            _download.Visible = WireGuardService.FindExecutable() == null;
            _profiles.BeginUpdate();
            _profiles.Items.Clear();
            // The sort affects only the display; the order of the document's list, which
            // EditProfile and DeleteProfile index into, is unchanged.
            foreach (WireGuardProfile profile in _document.WireGuardProfiles.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var item = new ListViewItem(profile.Name);
                item.SubItems.Add(profile.InterfaceAddresses ?? string.Empty);
                item.SubItems.Add(profile.EndpointSummary());
                // Recounted on every refresh, so after AssignConnections links, for example, one
                // connection, the column reads "1".
                item.SubItems.Add(AssignedConnections(profile).Count.ToString());
                // An active tunnel is reported first; an installed but inactive service gets its
                // own state; anything else counts as off.
                item.SubItems.Add(WireGuardService.IsActive(profile) ? "Включён" : WireGuardService.ServiceExists(profile) ? "Служба установлена" : "Отключён");
                item.Tag = profile;
                _profiles.Items.Add(item);
                // The row is matched by id rather than by reference, because an edit replaces the
                // stored object with the committed clone.
                if (selectId != null && string.Equals(profile.Id, selectId, StringComparison.OrdinalIgnoreCase)) item.Selected = true;
            }
            _profiles.EndUpdate();
        }

        private void AddProfile(object sender, EventArgs e)
        {
            // The new profile enters the vault only through a successful save; otherwise it is
            // taken out again and the editor stays open.
            using (var dialog = new WireGuardProfileDialog(null, _authorizeSecret, profile =>
            {
                _document.WireGuardProfiles.Add(profile);
                if (_save()) return true;
                _document.WireGuardProfiles.Remove(profile);
                return false;
            }))
            {
                // Result is the profile the commit accepted; on Cancel the commit never ran or was
                // rolled back, so the list stays as it was.
                if (dialog.ShowDialog(this) == DialogResult.OK) RefreshItems(dialog.Result.Id);
            }
        }

        private void EditProfile(object sender, EventArgs e)
        {
            WireGuardProfile selected = SelectedProfile();
            if (selected == null) return;
            // The edited copy replaces the stored profile at the same index; the old object goes
            // back when the save fails.
            using (var dialog = new WireGuardProfileDialog(selected, _authorizeSecret, profile =>
            {
                // selected is still the stored instance (the row's Tag), so IndexOf finds it by
                // reference and the clone takes its slot, keeping the list order.
                int index = _document.WireGuardProfiles.IndexOf(selected);
                _document.WireGuardProfiles[index] = profile;
                if (_save()) return true;
                _document.WireGuardProfiles[index] = selected;
                return false;
            }))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) RefreshItems(dialog.Result.Id);
            }
        }

        /// <summary>
        /// An installed tunnel service is removed first, so no tunnel keeps running without its
        /// profile. The assigned connections then go direct; a failed save restores both the
        /// profile and their links.
        /// </summary>
        private void DeleteProfile(object sender, EventArgs e)
        {
            WireGuardProfile selected = SelectedProfile();
            if (selected == null) return;
            // Collected before anything changes, so the prompt can give their count and the
            // rollback can relink exactly these connections.
            List<ConnectionEntry> assigned = AssignedConnections(selected);
            string prompt = "Удалить профиль WireGuard «" + selected.Name + "»?";
            if (assigned.Count > 0) prompt += "\r\nПодключений через этот туннель: " + assigned.Count + ". Они будут подключаться напрямую.";
            if (MessageBox.Show(this, prompt, "Подтверждение удаления", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // If stopping the service throws, the handler returns before the vault is touched,
                // so profile and links stay as they were.
                if (WireGuardService.ServiceExists(selected)) WireGuardService.Deactivate(selected);
            }
            catch (Exception ex)
            {
                RemoteOperationLog.Write("wireguard", "deactivate-failed", ex);
                Ui.Error(this, ex);
                return;
            }
            int index = _document.WireGuardProfiles.IndexOf(selected);
            // The index is kept so a failed save can reinsert the profile at the same position.
            _document.WireGuardProfiles.RemoveAt(index);
            foreach (ConnectionEntry connection in assigned) connection.WireGuardProfileId = null;
            if (!_save())
            {
                _document.WireGuardProfiles.Insert(index, selected);
                foreach (ConnectionEntry connection in assigned) connection.WireGuardProfileId = selected.Id;
            }
            // Runs whether or not the save succeeded, so the list shows either the removal or the
            // restored row.
            RefreshItems(null);
        }

        private void AssignConnections(object sender, EventArgs e)
        {
            WireGuardProfile selected = SelectedProfile();
            if (selected == null) return;
            // The assignments dialog changes the stored connections directly, so their links are
            // recorded first and put back when the save fails.
            Dictionary<ConnectionEntry, string> previous = _document.Connections.ToDictionary(c => c, c => c.WireGuardProfileId);
            using (var dialog = new WireGuardAssignmentsDialog(selected, _document.Connections))
            {
                // On Cancel the method returns without saving or refreshing the list.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!_save())
                    foreach (KeyValuePair<ConnectionEntry, string> link in previous) link.Key.WireGuardProfileId = link.Value;
            }
            RefreshItems(selected.Id);
        }

        /// <summary>
        /// Activation checks the profile, the engine and the routes of the running tunnels, and
        /// waits for the service, so it runs off the UI thread on copies. Its errors are shown.
        /// </summary>
        private async void ActivateProfile(object sender, EventArgs e)
        {
            WireGuardProfile selected = SelectedProfile();
            if (selected == null) return;
            WireGuardProfile tunnel = selected.Clone(true);
            // Every profile is cloned, the selected one included, so the background work never
            // reads objects the UI thread can still replace.
            List<WireGuardProfile> profiles = _document.WireGuardProfiles.Select(p => p.Clone(true)).ToList();
            // The two strings are the log events written for success and for failure.
            await RunServiceAction(selected, () => WireGuardService.Activate(tunnel, profiles), "active", "activate-failed");
        }

        private async void DeactivateProfile(object sender, EventArgs e)
        {
            WireGuardProfile selected = SelectedProfile();
            if (selected == null) return;
            WireGuardProfile tunnel = selected.Clone(true);
            await RunServiceAction(selected, () => WireGuardService.Deactivate(tunnel), "inactive", "deactivate-failed");
        }

        private async Task RunServiceAction(WireGuardProfile selected, Action action, string success, string failure)
        {
            // Disabling the whole form stops a second action or an edit from starting while the
            // service call is in progress.
            Enabled = false;
            UseWaitCursor = true;
            try
            {
                // The blocking service call runs on the thread pool; await returns to the UI
                // thread, so the control updates below run there.
                await Task.Run(action);
                RemoteOperationLog.Write("wireguard", success, null);
            }
            catch (Exception ex)
            {
                RemoteOperationLog.Write("wireguard", failure, ex);
                // The window may have been closed during the await; the IsDisposed checks keep the
                // code from touching disposed controls.
                if (!IsDisposed) Ui.Error(this, ex);
            }
            finally
            {
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    Enabled = true;
                    // The refresh shows the new state, or the unchanged one after an error, and
                    // keeps the same profile selected.
                    RefreshItems(selected.Id);
                }
            }
        }
    }

    /// <summary>
    /// Edits a copy of one profile: name, keys, interface, peers and the disconnect option. The
    /// copy is validated and handed to the commit callback; the dialog closes only when that
    /// succeeds.
    /// </summary>
    internal sealed class WireGuardProfileDialog : Form
    {
        private readonly TextBox _name;
        private readonly TextBox _privateKey;
        private readonly TextBox _publicKey;
        private readonly CheckBox _showSecret;
        private readonly TextBox _addresses;
        private readonly TextBox _dns;
        private readonly NumericUpDown _mtu;
        private readonly ListView _peers;
        private readonly CheckBox _disconnect;
        /// <summary>
        /// The profile being edited: a fresh profile for a new one, otherwise a clone. It is passed
        /// to the commit and becomes Result only once the commit succeeds.
        /// </summary>
        private readonly WireGuardProfile _working;
        /// <summary>
        /// Ids of the peers the source had when the dialog opened; peers added in this dialog are
        /// not in the set, so their keys can be shown without authorization.
        /// </summary>
        private readonly HashSet<string> _storedPeerIds;
        private readonly Func<IWin32Window, bool> _authorizeSecret;
        private readonly Func<WireGuardProfile, bool> _commit;
        /// <summary>
        /// Cleared once GenerateKeys replaces the key, after which showing the key no longer asks
        /// for authorization.
        /// </summary>
        private bool _protectExistingSecret;

        public WireGuardProfile Result { get; private set; }

        public WireGuardProfileDialog(WireGuardProfile source, Func<IWin32Window, bool> authorizeSecret, Func<WireGuardProfile, bool> commit)
        {
            // Clone(true) keeps edits away from the stored profile until the commit swaps the
            // clone in.
            _working = source == null ? new WireGuardProfile() : source.Clone(true);
            // Stored secrets (the private key, preshared keys of stored peers) are shown only after
            // authorization; keys typed or generated here are not.
            _protectExistingSecret = source != null && !string.IsNullOrWhiteSpace(source.PrivateKey);
            // Compared ignoring case, like the profile ids in the manager.
            _storedPeerIds = new HashSet<string>(source == null ? new string[0] : source.Peers.Select(peer => peer.Id), StringComparer.OrdinalIgnoreCase);
            _authorizeSecret = authorizeSecret;
            _commit = commit;
            Text = source == null ? "Новый профиль WireGuard" : "Изменить профиль WireGuard";
            ClientSize = new Size(760, 565);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);

            const int labelLeft = 20, controlLeft = 200, width = 540;
            Controls.Add(Ui.Label("Название:", labelLeft, 23, 170));
            _name = Field(controlLeft, 20, width);
            Controls.Add(Ui.Label("Закрытый ключ:", labelLeft, 65, 170));
            _privateKey = Field(controlLeft, 62, width);
            _privateKey.UseSystemPasswordChar = true;
            // Every change to the private key text recomputes the public key, including the
            // initial assignment below and generated keys.
            _privateKey.TextChanged += DerivePublicKey;
            Controls.Add(Ui.Label("Открытый ключ:", labelLeft, 107, 170));
            _publicKey = Field(controlLeft, 104, width);
            // The public key is read-only; it can only change through the private key.
            _publicKey.ReadOnly = true;
            _showSecret = new CheckBox { Text = "Показать закрытый ключ", Left = controlLeft, Top = 138, Width = 240 };
            _showSecret.CheckedChanged += ShowSecret;
            Controls.Add(_showSecret);
            Controls.Add(Ui.Button("Создать ключи", 590, 136, 150, GenerateKeys));
            Controls.Add(Ui.Label("Адреса интерфейса:", labelLeft, 183, 170));
            _addresses = Field(controlLeft, 180, width);
            Controls.Add(Ui.Label("DNS:", labelLeft, 225, 170));
            _dns = Field(controlLeft, 222, width);
            Controls.Add(Ui.Label("MTU:", labelLeft, 267, 170));
            _mtu = new NumericUpDown { Left = controlLeft, Top = 264, Width = 100, Minimum = 0, Maximum = 9000 };
            Controls.Add(_mtu);
            Controls.Add(new Label { Text = "0 — по умолчанию, иначе от 576 до 9000.", Left = 310, Top = 268, Width = 430, ForeColor = Color.DimGray });

            Controls.Add(Ui.Label("Peer:", labelLeft, 306, 170));
            _peers = new ListView { Left = controlLeft, Top = 306, Width = width, Height = 130, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            _peers.Columns.Add("Название", 150);
            _peers.Columns.Add("Endpoint", 190);
            _peers.Columns.Add("AllowedIPs", 190);
            _peers.DoubleClick += EditPeer;
            Controls.Add(_peers);
            Controls.Add(Ui.Button("Добавить Peer", controlLeft, 446, 120, AddPeer));
            Controls.Add(Ui.Button("Изменить", controlLeft + 130, 446, 100, EditPeer));
            Controls.Add(Ui.Button("Удалить", controlLeft + 240, 446, 100, DeletePeer));
            _disconnect = new CheckBox { Text = "Отключать туннель после закрытия последнего окна RDP", Left = controlLeft, Top = 485, Width = width };
            Controls.Add(_disconnect);

            Button save = Ui.Button("Сохранить", 550, 525, 90, SaveProfile);
            Button cancel = Ui.Button("Отмена", 650, 525, 90, delegate { DialogResult = DialogResult.Cancel; });
            Controls.AddRange(new Control[] { save, cancel });
            AcceptButton = save;
            CancelButton = cancel;

            _name.Text = _working.Name;
            // Setting the text fires DerivePublicKey, so the public key is filled in as soon as
            // the dialog opens.
            _privateKey.Text = _working.PrivateKey;
            _addresses.Text = _working.InterfaceAddresses;
            _dns.Text = _working.DnsServers;
            // Clamped because assigning a value outside NumericUpDown's range throws.
            _mtu.Value = Math.Max(0, Math.Min(9000, _working.Mtu));
            _disconnect.Checked = _working.DisconnectAfterRdpCloses;
            RefreshPeers(null);
        }

        private TextBox Field(int left, int top, int width)
        {
            var box = new TextBox { Left = left, Top = top, Width = width };
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// The public key, which the server's peer entry needs, always follows the private key;
        /// an unreadable private key leaves it empty.
        /// </summary>
        private void DerivePublicKey(object sender, EventArgs e)
        {
            // Surrounding whitespace is trimmed before deriving; any exception from the derivation
            // clears the field rather than leaving a stale key.
            try { _publicKey.Text = WireGuardKeys.PublicFromPrivate(_privateKey.Text.Trim()); }
            catch { _publicKey.Text = string.Empty; }
        }

        private void ShowSecret(object sender, EventArgs e)
        {
            // Authorization is asked only when the box is being checked, the key is a stored one,
            // and a callback exists; with a null callback the key is shown.
            if (_showSecret.Checked && _protectExistingSecret && _authorizeSecret != null && !_authorizeSecret(this))
            {
                // Unchecking fires CheckedChanged again with Checked false, which skips the check
                // above and just keeps the mask on.
                _showSecret.Checked = false;
                return;
            }
            _privateKey.UseSystemPasswordChar = !_showSecret.Checked;
        }

        private void GenerateKeys(object sender, EventArgs e)
        {
            // The confirmation appears only when a key is already present; an empty field gets new
            // keys without asking.
            if (!string.IsNullOrWhiteSpace(_privateKey.Text) && MessageBox.Show(this,
                "Заменить ключи профиля? Новый открытый ключ нужно будет указать на сервере WireGuard.",
                "Новые ключи", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string privateKey, publicKey;
            // The public key returned here is not used; DerivePublicKey computes it again when the
            // private key text is set below.
            WireGuardKeys.Generate(out privateKey, out publicKey);
            // A freshly generated key is no stored secret, so it may be shown without asking.
            _protectExistingSecret = false;
            _privateKey.Text = privateKey;
        }

        private void RefreshPeers(WireGuardPeer select)
        {
            _peers.BeginUpdate();
            _peers.Items.Clear();
            foreach (WireGuardPeer peer in _working.Peers)
            {
                var item = new ListViewItem(peer.Name);
                item.SubItems.Add(peer.Endpoint ?? string.Empty);
                item.SubItems.Add(peer.AllowedIps ?? string.Empty);
                item.Tag = peer;
                // Selection is by reference, so passing null selects no row.
                item.Selected = peer == select;
                _peers.Items.Add(item);
            }
            _peers.EndUpdate();
        }

        private WireGuardPeer SelectedPeer()
        {
            return _peers.SelectedItems.Count == 0 ? null : (WireGuardPeer)_peers.SelectedItems[0].Tag;
        }

        private void AddPeer(object sender, EventArgs e)
        {
            // The default name counts existing peers, for example two peers give "Peer 3". The
            // false flag means a new peer has no stored secret.
            using (var dialog = new WireGuardPeerDialog(null, "Peer " + (_working.Peers.Count + 1), false, _authorizeSecret))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _working.Peers.Add(dialog.Result);
                RefreshPeers(dialog.Result);
            }
        }

        private void EditPeer(object sender, EventArgs e)
        {
            WireGuardPeer peer = SelectedPeer();
            if (peer == null) return;
            // A peer without an id counts as not stored.
            using (var dialog = new WireGuardPeerDialog(peer, peer.Name, _storedPeerIds.Contains(peer.Id ?? string.Empty), _authorizeSecret))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The edited copy takes the old peer's position; it lives only in _working until
                // the whole profile is committed.
                _working.Peers[_working.Peers.IndexOf(peer)] = dialog.Result;
                RefreshPeers(dialog.Result);
            }
        }

        private void DeletePeer(object sender, EventArgs e)
        {
            WireGuardPeer peer = SelectedPeer();
            if (peer == null) return;
            if (MessageBox.Show(this, "Удалить Peer «" + peer.Name + "»?", "Подтверждение удаления",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _working.Peers.Remove(peer);
            RefreshPeers(null);
        }

        /// <summary>
        /// Validation errors keep the dialog open, and so does a failed commit (the caller's save
        /// has already shown its error).
        /// </summary>
        private void SaveProfile(object sender, EventArgs e)
        {
            try
            {
                // The fields are copied into _working before validation. After a failed validation
                // they stay there and are overwritten by the next save attempt.
                _working.Name = _name.Text;
                _working.PrivateKey = _privateKey.Text;
                _working.InterfaceAddresses = _addresses.Text;
                _working.DnsServers = _dns.Text;
                _working.Mtu = (int)_mtu.Value;
                _working.DisconnectAfterRdpCloses = _disconnect.Checked;
                ModelValidator.ValidateWireGuardProfile(_working, true);
            }
            catch (Exception ex)
            {
                Ui.Error(this, ex);
                return;
            }
            // When the commit returns false, the dialog stays open and Result stays unset, so the
            // user can retry or cancel.
            if (!_commit(_working)) return;
            Result = _working;
            DialogResult = DialogResult.OK;
        }
    }
}
