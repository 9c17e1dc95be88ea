/*
 * Two modal dialogs edit WireGuard settings. The peer editor works on the object returned by
 * Clone(true) on the given peer, or on a new peer with the default name. On save it copies the
 * text fields into that object, validates it and exposes it as Result only when validation passes.
 * Showing an existing preshared key can be gated by an authorization callback from the caller. The
 * assignments dialog lists connections with those linked to one profile ticked, and on save
 * rewrites each connection's WireGuardProfileId in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    internal sealed class WireGuardPeerDialog : Form
    {
        private readonly TextBox _name;
        private readonly TextBox _publicKey;
        private readonly TextBox _presharedKey;
        private readonly TextBox _endpoint;
        private readonly TextBox _allowedIps;
        private readonly NumericUpDown _keepalive;
        private readonly CheckBox _showSecret;
        /// <summary>
        /// The object that receives every edit; it becomes Result only after a successful save.
        /// </summary>
        private readonly WireGuardPeer _working;
        private readonly bool _protectExistingSecret;
        /// <summary>
        /// Called with this dialog as owner window; returning false keeps the key masked. When it
        /// is null, no check is made.
        /// </summary>
        private readonly Func<IWin32Window, bool> _authorizeSecret;

        /// <summary>
        /// Stays null unless SavePeer validates successfully, so callers should read it only after
        /// DialogResult.OK.
        /// </summary>
        public WireGuardPeer Result { get; private set; }

        public WireGuardPeerDialog(WireGuardPeer source, string defaultName, bool protectExistingSecret, Func<IWin32Window, bool> authorizeSecret)
        {
            _working = source == null ? new WireGuardPeer { Name = defaultName } : source.Clone(true);
            // Authorization is required only when the caller asks for it and the peer already had
            // a non-blank preshared key. For a new peer, or one with an empty key, the checkbox
            // reveals the field without a check.
            _protectExistingSecret = protectExistingSecret && source != null && !string.IsNullOrWhiteSpace(source.PresharedKey);
            _authorizeSecret = authorizeSecret;
            Text = source == null ? "Новый Peer WireGuard" : "Изменить Peer WireGuard";
            ClientSize = new Size(720, 365);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);

            const int labelLeft = 20, controlLeft = 190, width = 500;
            // Each row sits 42 pixels below the previous one, and labels are 3 pixels lower to
            // line up with the text inside the boxes. The rows start at 23, 65, 107, 149 and 191,
            // the keepalive row is at 233 and the checkbox at 273.
            int top = 23;
            Controls.Add(Ui.Label("Название Peer:", labelLeft, top + 3, 160));
            _name = Field(controlLeft, top, width); top += 42;
            Controls.Add(Ui.Label("PublicKey:", labelLeft, top + 3, 160));
            _publicKey = Field(controlLeft, top, width); top += 42;
            Controls.Add(Ui.Label("PresharedKey:", labelLeft, top + 3, 160));
            _presharedKey = Field(controlLeft, top, width); _presharedKey.UseSystemPasswordChar = true; top += 42;
            Controls.Add(Ui.Label("Endpoint:", labelLeft, top + 3, 160));
            _endpoint = Field(controlLeft, top, width); top += 42;
            Controls.Add(Ui.Label("AllowedIPs:", labelLeft, top + 3, 160));
            _allowedIps = Field(controlLeft, top, width); top += 42;
            Controls.Add(Ui.Label("PersistentKeepalive:", labelLeft, top + 3, 160));
            _keepalive = new NumericUpDown { Left = controlLeft, Top = top, Width = 140, Minimum = 0, Maximum = 65535 };
            Controls.Add(_keepalive);
            top += 40;
            _showSecret = new CheckBox { Text = "Показать PresharedKey", Left = controlLeft, Top = top, Width = 240 };
            _showSecret.CheckedChanged += ShowSecret;
            Controls.Add(_showSecret);
            Controls.Add(new Label { Text = "Endpoint можно оставить пустым для пассивного Peer.", Left = 410, Top = top + 2, Width = 280, ForeColor = Color.DimGray });

            Button save = Ui.Button("Сохранить", 500, 320, 90, SavePeer);
            // Cancel only closes the dialog; nothing is copied into _working and Result stays
            // unset.
            Button cancel = Ui.Button("Отмена", 600, 320, 90, delegate { DialogResult = DialogResult.Cancel; });
            Controls.AddRange(new Control[] { save, cancel });
            AcceptButton = save;
            CancelButton = cancel;

            _name.Text = _working.Name;
            _publicKey.Text = _working.PublicKey;
            _presharedKey.Text = _working.PresharedKey;
            _endpoint.Text = _working.Endpoint;
            _allowedIps.Text = _working.AllowedIps;
            // The value is clamped because assigning a value outside Minimum..Maximum to a
            // NumericUpDown throws. For example, 70000 is shown as 65535 and -5 as 0.
            _keepalive.Value = Math.Max(0, Math.Min(65535, _working.PersistentKeepalive));
        }

        private TextBox Field(int left, int top, int width)
        {
            var box = new TextBox { Left = left, Top = top, Width = width };
            Controls.Add(box);
            return box;
        }

        private void ShowSecret(object sender, EventArgs e)
        {
            // When authorization is refused, unchecking the box raises CheckedChanged again with
            // Checked false, and that nested call masks the field. The return then skips a second
            // update.
            if (_showSecret.Checked && _protectExistingSecret && _authorizeSecret != null && !_authorizeSecret(this))
            {
                _showSecret.Checked = false;
                return;
            }
            _presharedKey.UseSystemPasswordChar = !_showSecret.Checked;
        }

        private void SavePeer(object sender, EventArgs e)
        {
            try
            {
                // Fields are copied exactly as typed, without trimming. The copy is changed before
                // validation runs, so a failed attempt leaves these values in _working until the
                // next save overwrites them.
                _working.Name = _name.Text;
                _working.PublicKey = _publicKey.Text;
                _working.PresharedKey = _presharedKey.Text;
                _working.Endpoint = _endpoint.Text;
                _working.AllowedIps = _allowedIps.Text;
                _working.PersistentKeepalive = (int)_keepalive.Value;
                // A validation exception goes to the catch below, which shows the error and leaves
                // the dialog open with DialogResult unset.
                ModelValidator.ValidateWireGuardPeer(_working, 0);
                Result = _working;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Ui.Error(this, ex); }
        }
    }

    /// <summary>
    /// Shows every given connection with a checkbox and relinks the checked ones to a single
    /// profile when saved.
    /// </summary>
    internal sealed class WireGuardAssignmentsDialog : Form
    {
        private readonly WireGuardProfile _profile;
        private readonly IList<ConnectionEntry> _connections;
        private readonly CheckedListBox _items;

        public WireGuardAssignmentsDialog(WireGuardProfile profile, IList<ConnectionEntry> connections)
        {
            _profile = profile;
            _connections = connections;
            Text = "RDP через WireGuard — " + profile.Name;
            ClientSize = new Size(590, 460);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);
            Controls.Add(new Label { Text = "Отметь RDP-подключения, которые должны запускать этот туннель:", Left = 15, Top = 15, Width = 550 });
            _items = new CheckedListBox { Left = 15, Top = 45, Width = 560, Height = 330, CheckOnClick = true };
            // Entries are sorted by Group, then by Name. A connection starts checked when its
            // WireGuardProfileId matches the profile Id ignoring case, which is the same
            // comparison SaveAssignments uses when it clears links.
            foreach (ConnectionEntry item in connections.OrderBy(item => item.Group).ThenBy(item => item.Name))
                _items.Items.Add(item, string.Equals(item.WireGuardProfileId, profile.Id, StringComparison.OrdinalIgnoreCase));
            _items.DisplayMember = "Name";
            Controls.Add(_items);
            Controls.Add(Ui.Button("Выбрать все", 15, 400, 105, delegate { SetAll(true); }));
            Controls.Add(Ui.Button("Снять все", 130, 400, 95, delegate { SetAll(false); }));
            Controls.Add(Ui.Button("Сохранить", 375, 400, 95, SaveAssignments));
            Controls.Add(Ui.Button("Отмена", 480, 400, 95, delegate { DialogResult = DialogResult.Cancel; }));
        }

        private void SetAll(bool value)
        {
            for (int index = 0; index < _items.Items.Count; index++) _items.SetItemChecked(index, value);
        }

        private void SaveAssignments(object sender, EventArgs e)
        {
            // The checked items are the same ConnectionEntry objects that came from _connections,
            // so the lookup below finds them.
            var selected = new HashSet<ConnectionEntry>(_items.CheckedItems.Cast<ConnectionEntry>());
            foreach (ConnectionEntry connection in _connections)
            {
                // A checked connection is pointed at this profile even if it was linked to another
                // one, which moves it here. An unchecked connection is cleared only if it pointed
                // at this profile, so links to other profiles stay as they are. The caller's
                // objects are changed only here, so Cancel leaves them untouched.
                if (selected.Contains(connection)) connection.WireGuardProfileId = _profile.Id;
                else if (string.Equals(connection.WireGuardProfileId, _profile.Id, StringComparison.OrdinalIgnoreCase)) connection.WireGuardProfileId = null;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
