/*
 * Shows a modal dialog before connecting, where the user picks a route and a credential for one
 * connection. The route list offers a direct entry plus the given tunnel profiles sorted by name.
 * The credential list is built from the connection's own credentials. The constructor preselects
 * the connection's saved route and its default credential. The temporary-data button opens a
 * nested dialog and then rebuilds the credential list. Connect copies both selections into the
 * public properties, where null means a direct route or asking Windows, and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    internal sealed class CredentialSelectionDialog : Form
    {
        /// <summary>
        /// Source of the credential list, which RefreshProfiles reads again each time it rebuilds
        /// the combo.
        /// </summary>
        private readonly ConnectionEntry _connection;
        /// <summary>
        /// May be null; it is only passed on to the temporary-credential dialog.
        /// </summary>
        private readonly Func<bool> _saveChanges;
        private readonly ComboBox _profiles;
        private readonly ComboBox _wireGuardRoute;
        /// <summary>
        /// Both flags are read from the connection once, in the constructor, and the dialog only
        /// reports them back unchanged.
        /// </summary>
        private readonly bool _adminSessionEnabled;
        private readonly bool _portKnockingEnabled;

        public CredentialProfile SelectedCredential { get; private set; }
        public WireGuardProfile SelectedWireGuardProfile { get; private set; }
        public bool AdminSession { get { return _adminSessionEnabled; } }
        public bool PortKnocking { get { return _portKnockingEnabled; } }

        public CredentialSelectionDialog(ConnectionEntry connection, Func<bool> saveChanges = null)
            : this(connection, null, saveChanges)
        {
        }

        public CredentialSelectionDialog(ConnectionEntry connection, IEnumerable<WireGuardProfile> wireGuardProfiles, Func<bool> saveChanges = null)
        {
            _connection = connection;
            _saveChanges = saveChanges;
            Text = "Подключение — " + connection.Name;
            // Moves the user row and the button row 38 px below the route row, and grows the
            // window by the same amount.
            const int userLineShift = 38;
            ClientSize = new System.Drawing.Size(500, 165 + userLineShift);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            Ui.EnableMinimizeWithOwner(this);
            Font = new System.Drawing.Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);
            Controls.Add(new Label { Text = connection.Host + ":" + connection.Port, Left = 20, Top = 18, Width = 460, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) });
            Controls.Add(Ui.Label("Маршрут:", 20, 58, 100));
            _wireGuardRoute = new ComboBox { Left = 125, Top = 55, Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
            // Item 0 is always the direct entry with a null profile, so the loop below starts at
            // 1.
            _wireGuardRoute.Items.Add(new WireGuardChoice(null, "Напрямую, без WireGuard"));
            foreach (WireGuardProfile profile in (wireGuardProfiles ?? new WireGuardProfile[0]).OrderBy(item => item.Name))
                _wireGuardRoute.Items.Add(new WireGuardChoice(profile, profile.Name));
            int selectedRoute = 0;
            // Matches the connection's stored route id without regard to case. With no match, or
            // no stored id, the selection stays at 0, the direct route.
            for (int i = 1; i < _wireGuardRoute.Items.Count; i++)
            {
                WireGuardChoice route = (WireGuardChoice)_wireGuardRoute.Items[i];
                if (string.Equals(route.Profile.Id, connection.WireGuardProfileId, StringComparison.OrdinalIgnoreCase))
                {
                    selectedRoute = i;
                    break;
                }
            }
            _wireGuardRoute.SelectedIndex = selectedRoute;
            Controls.Add(_wireGuardRoute);
            Controls.Add(Ui.Label("Пользователь:", 20, 58 + userLineShift, 100));
            _profiles = new ComboBox { Left = 125, Top = 55 + userLineShift, Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
            // RefreshProfiles falls back to the prompt entry when this default is null or is no
            // longer in the list.
            CredentialProfile preferred = connection.DefaultCredential();
            RefreshProfiles(preferred);
            Controls.Add(_profiles);
            _adminSessionEnabled = connection.Options != null && connection.Options.AdminSession;
            _portKnockingEnabled = connection.PortKnocking != null && connection.PortKnocking.Enabled;
            Controls.Add(Ui.Button("Временные данные…", 20, 105 + userLineShift, 145, ManageTemporaryCredentials));
            Button connect = Ui.Button("Подключиться", 270, 105 + userLineShift, 100, OnConnect);
            Button cancel = Ui.Button("Отмена", 380, 105 + userLineShift, 95, (_, __) => DialogResult = DialogResult.Cancel);
            Controls.AddRange(new Control[] { connect, cancel });
            AcceptButton = connect;
            CancelButton = cancel;
            // Only non-blank text adds a read-only box below the buttons. The window grows by 105
            // px: a 90 px box plus a margin.
            string publicInformation = ProfilePackageService.PublicInformation(connection);
            if (!string.IsNullOrWhiteSpace(publicInformation))
            {
                int informationTop = ClientSize.Height;
                ClientSize = new System.Drawing.Size(ClientSize.Width, ClientSize.Height + 105);
                Controls.Add(new TextBox
                {
                    Name = "PublicInformation",
                    Text = publicInformation,
                    Left = 20,
                    Top = informationTop,
                    Width = 455,
                    Height = 90,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    TabStop = false
                });
            }
        }

        private void ManageTemporaryCredentials(object sender, EventArgs e)
        {
            // Captured before the nested dialog opens, so that a cancel there keeps the user's
            // earlier choice.
            CredentialProfile current = SelectedProfile();
            using (TemporaryCredentialManagerDialog dialog = new TemporaryCredentialManagerDialog(_connection, _saveChanges))
            {
                DialogResult result = dialog.ShowDialog(this);
                // The list is rebuilt in both cases from the connection's current credentials. It
                // is reselected by id, so the preferred profile is kept only if it is still
                // present.
                CredentialProfile preferred = result == DialogResult.OK ? dialog.SelectedCredential : current;
                RefreshProfiles(preferred);
            }
        }

        private void OnConnect(object sender, EventArgs e)
        {
            // A null result means the prompt entry is selected, i.e. ask Windows for sign-in data.
            SelectedCredential = SelectedProfile();
            WireGuardChoice selectedWireGuard = _wireGuardRoute.SelectedItem as WireGuardChoice;
            SelectedWireGuardProfile = selectedWireGuard == null ? null : selectedWireGuard.Profile;
            DialogResult = DialogResult.OK;
        }

        private CredentialProfile SelectedProfile()
        {
            CredentialChoice choice = _profiles.SelectedItem as CredentialChoice;
            return choice == null ? null : choice.Profile;
        }

        private void RefreshProfiles(CredentialProfile select)
        {
            _profiles.BeginUpdate();
            _profiles.Items.Clear();
            _profiles.Items.Add(new CredentialChoice(null, PelmeVia.Licensing.LanguageManager.Translate("Запросить данные в Windows")));
            foreach (CredentialProfile profile in _connection.Credentials)
            {
                string label = profile.Label + (profile.IsTemporary ? " (" + PelmeVia.Licensing.LanguageManager.Translate("временный") + ")" : string.Empty);
                _profiles.Items.Add(new CredentialChoice(profile, label));
            }
            // The +1 accounts for the prompt entry at index 0. For example, with credentials [A,
            // B, C] and B selected, FindIndex gives 1 and the combo index is 2. An id that is not
            // found gives -1 + 1 = 0.
            int result = select == null ? 0 : _connection.Credentials.FindIndex(c => c.Id == select.Id) + 1;
            // This range check also covers a null select and a missing id, both of which land on
            // the prompt entry.
            _profiles.SelectedIndex = result > 0 && result < _profiles.Items.Count ? result : 0;
            _profiles.EndUpdate();
        }

        /// <summary>
        /// Wraps a profile for the combo; ToString supplies the shown label, and a null Profile
        /// marks the ask-Windows entry.
        /// </summary>
        private sealed class CredentialChoice
        {
            public CredentialProfile Profile;
            private readonly string _text;
            public CredentialChoice(CredentialProfile profile, string text) { Profile = profile; _text = text; }
            public override string ToString() { return _text; }
        }
    }
}
