/*
 * Shows a modal Windows Forms editor for one RDP connection entry, with tabs for server details,
 * credential profiles and RDP options. The constructor builds every control and then calls
 * LoadValues, which copies the working entry into the controls. Credential profiles are edited in
 * place on the working entry through CredentialDialog, and the list view is rebuilt after each
 * change. OnSave copies the controls back into the working entry and validates it. Only when
 * validation passes does it set Result and return DialogResult.OK; Cancel leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    internal sealed class ConnectionDialog : Form
    {
        private readonly TextBox _name;
        private readonly TextBox _host;
        private readonly NumericUpDown _port;
        private readonly ComboBox _group;
        private readonly TextBox _description;
        private readonly TextBox _userDescription;
        private readonly TextBox _organisation;
        private readonly TextBox _supportContact;
        private readonly CheckBox _portKnocking;
        private readonly Panel _portKnockPanel;
        private readonly NumericUpDown _icmp1Bytes;
        private readonly NumericUpDown _icmp2Bytes;
        private readonly NumericUpDown _icmp3Bytes;
        private readonly NumericUpDown _stepDelay;
        private readonly NumericUpDown _packetTimeout;
        private readonly ListView _credentials;
        private readonly Func<IWin32Window, bool> _authorizePasswordReveal;
        private readonly CheckBox _fullScreen;
        private readonly NumericUpDown _width;
        private readonly NumericUpDown _height;
        private readonly CheckBox _clipboard;
        private readonly CheckBox _printers;
        private readonly CheckBox _smartCards;
        private readonly CheckBox _comPorts;
        private readonly CheckBox _microphone;
        private readonly CheckBox _drives;
        private readonly CheckedListBox _driveList;
        private readonly CheckBox _dynamicDrives;
        private readonly CheckBox _cameras;
        private readonly CheckBox _pnpDevices;
        private readonly CheckBox _dynamicDevices;
        private readonly CheckBox _audio;
        private readonly CheckBox _adminSession;
        private readonly TextBox _loadBalanceInfo;
        private readonly ComboBox _wireGuardRoute;
        /// <summary>
        /// Profiles sorted by name; the route combo lists them in this order after the fixed
        /// "direct" entry at index 0.
        /// </summary>
        private readonly List<WireGuardProfile> _wireGuardProfiles;
        /// <summary>
        /// The entry all edits go into: a new entry for a new connection, otherwise whatever
        /// source.Clone(true) returns. It becomes Result only after a successful save.
        /// </summary>
        private readonly ConnectionEntry _working;

        /// <summary>
        /// Null until OnSave succeeds, so callers should read it only when ShowDialog returned OK.
        /// </summary>
        public ConnectionEntry Result { get; private set; }

        /// <summary>
        /// Convenience overload that passes no WireGuard profiles, so the route combo offers only
        /// the direct option.
        /// </summary>
        public ConnectionDialog(ConnectionEntry source, IEnumerable<string> existingGroups, Func<IWin32Window, bool> authorizePasswordReveal = null)
            : this(source, existingGroups, null, authorizePasswordReveal) { }

        public ConnectionDialog(ConnectionEntry source, IEnumerable<string> existingGroups, IEnumerable<WireGuardProfile> wireGuardProfiles, Func<IWin32Window, bool> authorizePasswordReveal)
        {
            _authorizePasswordReveal = authorizePasswordReveal;
            // A null profile sequence is treated as empty, so the route loop below and the index
            // scan in LoadValues still work.
            _wireGuardProfiles = (wireGuardProfiles ?? new WireGuardProfile[0]).OrderBy(profile => profile.Name).ToList();
            _working = source == null ? new ConnectionEntry() : source.Clone(true);
            Text = source == null ? "Новое RDP-подключение" : "Изменить RDP-подключение";
            ClientSize = new System.Drawing.Size(700, 595);
            MinimumSize = new System.Drawing.Size(716, 634);
            StartPosition = FormStartPosition.CenterParent;
            Font = new System.Drawing.Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);

            // The tab control is docked at the top with a fixed height of 535, which leaves the
            // strip at Top 550 free for the Save and Cancel buttons.
            TabControl tabs = new TabControl { Dock = DockStyle.Top, Height = 535 };
            TabPage server = new TabPage("Сервер") { AutoScroll = true };
            TabPage users = new TabPage("Пользователи");
            TabPage options = new TabPage("Параметры RDP") { AutoScroll = true };
            tabs.TabPages.AddRange(new[] { server, users, options });
            Controls.Add(tabs);

            server.Controls.Add(Ui.Label("Название:", 18, 25, 120));
            server.Controls.Add(Ui.Label("IP или DNS:", 18, 65, 120));
            server.Controls.Add(Ui.Label("Порт:", 18, 105, 120));
            server.Controls.Add(Ui.Label("Группа:", 18, 145, 120));
            server.Controls.Add(Ui.Label("Внутренняя заметка (не передаётся):", 18, 185, 320));
            _name = new TextBox { Left = 145, Top = 22, Width = 500 };
            _host = new TextBox { Left = 145, Top = 62, Width = 500 };
            _port = new NumericUpDown { Left = 145, Top = 102, Width = 120, Minimum = 1, Maximum = 65535 };
            _group = new ComboBox { Left = 145, Top = 142, Width = 500, DropDownStyle = ComboBoxStyle.DropDown };
            if (existingGroups != null)
            {
                // Blank group names are skipped and duplicates differing only in case (current
                // culture) collapse into one before sorting. Each remaining name is trimmed as it
                // is added. The combo stays editable, so the user can still type a new group.
                foreach (string group in existingGroups.Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(g => g))
                    _group.Items.Add(group.Trim());
            }
            _description = new TextBox { Name = "InternalDescription", Left = 18, Top = 210, Width = 300, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 2000 };
            server.Controls.Add(Ui.Label("Заметка для пользователя:", 18, 300, 310));
            _userDescription = new TextBox { Name = "UserDescription", Left = 18, Top = 325, Width = 300, Height = 75, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 2000 };
            _portKnocking = new CheckBox { Text = "Активировать PortKnocking", Left = 350, Top = 182, Width = 295 };
            _portKnockPanel = new Panel { Left = 350, Top = 210, Width = 315, Height = 190, BorderStyle = BorderStyle.FixedSingle, Visible = false };
            // Knock sizes accept 1..65000 bytes, the step delay 0..60000 ms and the packet timeout
            // 100..60000 ms. LoadValues clamps stored values to these same bounds.
            _icmp1Bytes = KnockNumber(175, 10, 1, 65000);
            _icmp2Bytes = KnockNumber(175, 45, 1, 65000);
            _icmp3Bytes = KnockNumber(175, 80, 1, 65000);
            _stepDelay = KnockNumber(175, 115, 0, 60000);
            _packetTimeout = KnockNumber(175, 150, 100, 60000);
            _portKnockPanel.Controls.Add(Ui.Label("ICMP 1, байт:", 10, 13, 155));
            _portKnockPanel.Controls.Add(Ui.Label("ICMP 2, байт:", 10, 48, 155));
            _portKnockPanel.Controls.Add(Ui.Label("ICMP 3, байт:", 10, 83, 155));
            _portKnockPanel.Controls.Add(Ui.Label("Пауза между шагами, мс:", 10, 118, 165));
            _portKnockPanel.Controls.Add(Ui.Label("Таймаут пакета, мс:", 10, 153, 165));
            _portKnockPanel.Controls.AddRange(new Control[] { _icmp1Bytes, _icmp2Bytes, _icmp3Bytes, _stepDelay, _packetTimeout });
            // The knock settings panel is visible only while the checkbox is ticked. Its values
            // are still saved when it is hidden.
            _portKnocking.CheckedChanged += delegate { _portKnockPanel.Visible = _portKnocking.Checked; };
            server.Controls.AddRange(new Control[] { _name, _host, _port, _group, _description, _userDescription, _portKnocking, _portKnockPanel });
            server.Controls.Add(Ui.Label("Маршрут WireGuard:", 18, 416, 145));
            _wireGuardRoute = new ComboBox { Left = 165, Top = 413, Width = 480, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is always the direct route with a null profile. LoadValues starts its search
            // at 1 and falls back to 0, and OnSave maps this choice to a null profile id.
            _wireGuardRoute.Items.Add(new WireGuardChoice(null, "Напрямую, без WireGuard"));
            foreach (WireGuardProfile profile in _wireGuardProfiles)
                _wireGuardRoute.Items.Add(new WireGuardChoice(profile, profile.Name + " — " + profile.Endpoint));
            server.Controls.Add(_wireGuardRoute);
            server.Controls.Add(Ui.Label("Организация:", 18, 457, 140));
            _organisation = new TextBox { Name = "Organisation", Left = 165, Top = 454, Width = 480, MaxLength = 200 };
            server.Controls.Add(Ui.Label("Контакт поддержки:", 18, 495, 145));
            _supportContact = new TextBox { Name = "SupportContact", Left = 165, Top = 492, Width = 480, MaxLength = 500 };
            server.Controls.AddRange(new Control[] { _organisation, _supportContact });
            // Makes the tab scroll far enough to reach the support contact row at Top 492 when the
            // window is shorter than the content.
            server.AutoScrollMinSize = new System.Drawing.Size(0, 540);

            // Each row's Tag holds the CredentialProfile it shows; SelectedCredential reads the
            // profile back from there.
            _credentials = new ListView { Left = 18, Top = 18, Width = 535, Height = 360, View = View.Details, FullRowSelect = true, HideSelection = false };
            _credentials.Columns.Add("Профиль", 180);
            _credentials.Columns.Add("Пользователь", 235);
            _credentials.Columns.Add("По умолчанию", 105);
            users.Controls.Add(_credentials);
            users.Controls.Add(Ui.Button("Добавить", 570, 18, 100, delegate { AddCredential(); }));
            users.Controls.Add(Ui.Button("Изменить", 570, 56, 100, delegate { EditCredential(); }));
            users.Controls.Add(Ui.Button("Удалить", 570, 94, 100, delegate { DeleteCredential(); }));
            users.Controls.Add(Ui.Button("По умолчанию", 570, 132, 100, delegate { SetDefaultCredential(); }));
            _credentials.DoubleClick += delegate { EditCredential(); };

            _fullScreen = new CheckBox { Text = "Полноэкранный режим", Left = 25, Top = 25, Width = 220 };
            options.Controls.Add(_fullScreen);
            options.Controls.Add(Ui.Label("Размер окна:", 25, 70, 115));
            _width = new NumericUpDown { Left = 145, Top = 67, Width = 100, Minimum = 640, Maximum = 7680 };
            _height = new NumericUpDown { Left = 270, Top = 67, Width = 100, Minimum = 480, Maximum = 4320 };
            options.Controls.Add(_width);
            options.Controls.Add(new Label { Text = "×", Left = 252, Top = 71, Width = 15 });
            options.Controls.Add(_height);
            options.Controls.Add(new Label { Text = "Локальные устройства и ресурсы:", Left = 25, Top = 110, Width = 280, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) });
            _clipboard = new CheckBox { Text = "Буфер обмена", Left = 25, Top = 140, Width = 280 };
            _printers = new CheckBox { Text = "Принтеры", Left = 25, Top = 170, Width = 280 };
            _smartCards = new CheckBox { Text = "Смарт-карты", Left = 25, Top = 200, Width = 280 };
            _comPorts = new CheckBox { Text = "COM-порты", Left = 25, Top = 230, Width = 280 };
            _microphone = new CheckBox { Text = "Микрофон (запись звука)", Left = 25, Top = 260, Width = 280 };
            _audio = new CheckBox { Text = "Воспроизводить удалённый звук", Left = 25, Top = 290, Width = 280 };
            _adminSession = new CheckBox { Text = "Административный сеанс (/admin)", Left = 25, Top = 325, Width = 290 };
            options.Controls.AddRange(new Control[] { _clipboard, _printers, _smartCards, _comPorts, _microphone, _audio, _adminSession });
            _drives = new CheckBox { Text = "Локальные диски", Left = 345, Top = 110, Width = 300 };
            options.Controls.Add(_drives);
            options.Controls.Add(new Label { Text = "Выберите диски:", Left = 365, Top = 140, Width = 280 });
            _driveList = new CheckedListBox { Left = 365, Top = 162, Width = 280, Height = 115, CheckOnClick = true };
            _dynamicDrives = new CheckBox { Text = "Диски, подключённые позднее", Left = 365, Top = 282, Width = 280 };
            _cameras = new CheckBox { Text = "Устройства видеозахвата", Left = 345, Top = 312, Width = 300 };
            _pnpDevices = new CheckBox { Text = "Другие поддерживаемые Plug-and-Play устройства", Left = 345, Top = 342, Width = 330 };
            _dynamicDevices = new CheckBox { Text = "Устройства, подключённые позднее", Left = 365, Top = 372, Width = 290 };
            options.Controls.AddRange(new Control[] { _driveList, _dynamicDrives, _cameras, _pnpDevices, _dynamicDevices });
            options.Controls.Add(Ui.Label("Коллекция RDS / loadbalanceinfo (необязательно):", 25, 407, 620));
            _loadBalanceInfo = new TextBox { Name = "LoadBalanceInfo", Left = 25, Top = 433, Width = 620, MaxLength = 1024 };
            options.Controls.Add(_loadBalanceInfo);
            options.Controls.Add(new Label { Text = "Имя коллекции (например, office) или полная строка loadbalanceinfo:s:tsv://…\r\nПустое поле — обычное подключение без выбора коллекции.", Left = 25, Top = 465, Width = 620, Height = 40 });
            // The drive checklist can be used only while drive redirection is on.
            // PopulateDriveList sets the same state after loading.
            _drives.CheckedChanged += delegate { _driveList.Enabled = _drives.Checked; };
            // Turning plug-and-play redirection on forces later-connected devices on and locks
            // that box. Turning it off unlocks the box but keeps its current tick.
            _pnpDevices.CheckedChanged += delegate
            {
                if (_pnpDevices.Checked)
                    _dynamicDevices.Checked = true;
                _dynamicDevices.Enabled = !_pnpDevices.Checked;
            };

            // Save runs OnSave, which closes the form only by setting DialogResult OK after
            // validation. Cancel closes immediately with Result still null.
            Button save = Ui.Button("Сохранить", 490, 550, 90, OnSave);
            Button cancel = Ui.Button("Отмена", 590, 550, 90, delegate { DialogResult = DialogResult.Cancel; });
            Controls.AddRange(new Control[] { save, cancel });
            // Enter triggers Save and Escape triggers Cancel.
            AcceptButton = save;
            CancelButton = cancel;
            // Runs last because it writes into every control created above and fires their
            // CheckedChanged handlers.
            LoadValues();
        }

        private void LoadValues()
        {
            _name.Text = _working.Name;
            _host.Text = _working.Host;
            // Clamped first because NumericUpDown.Value throws for values outside
            // Minimum..Maximum. For example, a stored port of 0 shows as 1 and is saved as 1 if
            // the user keeps it.
            _port.Value = Math.Max(1, Math.Min(65535, _working.Port));
            _group.Text = _working.Group;
            _description.Text = _working.Description;
            _userDescription.Text = _working.UserDescription;
            _organisation.Text = _working.Organisation;
            _supportContact.Text = _working.SupportContact;
            // A missing knock configuration is shown with the defaults of a new PortKnockOptions.
            // OnSave then creates a real one.
            var knock = _working.PortKnocking ?? new PortKnockOptions();
            _icmp1Bytes.Value = Clamp(knock.Icmp1Bytes, 1, 65000);
            _icmp2Bytes.Value = Clamp(knock.Icmp2Bytes, 1, 65000);
            _icmp3Bytes.Value = Clamp(knock.Icmp3Bytes, 1, 65000);
            _stepDelay.Value = Clamp(knock.StepDelayMilliseconds, 0, 60000);
            _packetTimeout.Value = Clamp(knock.PacketTimeoutMilliseconds, 100, 60000);
            _portKnocking.Checked = knock.Enabled;
            // Set directly as well, because CheckedChanged does not fire when Checked keeps its
            // initial false value.
            _portKnockPanel.Visible = knock.Enabled;
            int routeIndex = 0;
            // Finds the profile whose Id equals the stored WireGuardProfileId, ignoring case, so
            // "ABC" matches a profile with Id "abc". A null or unknown id leaves index 0, the
            // direct route.
            for (int index = 1; index < _wireGuardRoute.Items.Count; index++)
            {
                WireGuardChoice choice = (WireGuardChoice)_wireGuardRoute.Items[index];
                if (string.Equals(choice.Profile.Id, _working.WireGuardProfileId, StringComparison.OrdinalIgnoreCase))
                {
                    routeIndex = index;
                    break;
                }
            }
            _wireGuardRoute.SelectedIndex = routeIndex;
            // A null Options object is displayed with RdpOptions defaults.
            RdpOptions options = _working.Options ?? new RdpOptions();
            _fullScreen.Checked = options.FullScreen;
            // Clamped for the same reason as the port: width 640..7680, height 480..4320. For
            // example, a stored width of 0 shows as 640.
            _width.Value = Math.Max(640, Math.Min(7680, options.Width));
            _height.Value = Math.Max(480, Math.Min(4320, options.Height));
            _clipboard.Checked = options.RedirectClipboard;
            _printers.Checked = options.RedirectPrinters;
            _smartCards.Checked = options.RedirectSmartCards;
            _comPorts.Checked = options.RedirectComPorts;
            _microphone.Checked = options.RedirectMicrophone;
            _drives.Checked = options.RedirectDrives;
            _audio.Checked = options.PlayRemoteAudio;
            _adminSession.Checked = options.AdminSession;
            _loadBalanceInfo.Text = options.LoadBalanceInfo ?? string.Empty;
            _dynamicDrives.Checked = options.RedirectDynamicDrives;
            _cameras.Checked = options.RedirectCameras;
            _pnpDevices.Checked = options.RedirectPnPDevices;
            // Mirrors the plug-and-play handler: with PnP on, later-connected devices show ticked
            // and locked regardless of the stored flag.
            _dynamicDevices.Checked = options.RedirectPnPDevices || options.RedirectDynamicDevices;
            _dynamicDevices.Enabled = !options.RedirectPnPDevices;
            // Fills the drive list before credentials; it needs the redirection flags loaded
            // above.
            PopulateDriveList(options);
            RefreshCredentials();
        }

        private void PopulateDriveList(RdpOptions options)
        {
            _driveList.Items.Clear();
            // Saved drive roots are compared ignoring case, so "c:\" and "C:\" count as the same
            // drive.
            HashSet<string> savedDrives = new HashSet<string>(options.RedirectedDrives ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> existingDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Roots are upper-cased before use, so the list and the saved names use one
                // spelling.
                foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives().OrderBy(d => d.Name))
                {
                    string root = drive.Name.ToUpperInvariant();
                    existingDrives.Add(root);
                    string text = root;
                    // The readiness check and volume label are read in their own try because they
                    // can throw for unavailable drives. A failure only drops the label, not the
                    // drive.
                    try { if (drive.IsReady && !string.IsNullOrWhiteSpace(drive.VolumeLabel)) text += "  (" + drive.VolumeLabel + ")"; } catch { }
                    // A drive starts checked only if it is in the saved list.
                    _driveList.Items.Add(new DriveChoice(root, text), savedDrives.Contains(root));
                }
            }
            catch { }
            // Saved drives not found on this PC are listed checked with a note. They survive a
            // save unless the user unchecks them; for example, a saved "E:\" with no such drive
            // appears as "E:\  (нет на этом ПК)".
            foreach (string root in savedDrives.OrderBy(s => s))
            {
                if (!existingDrives.Contains(root))
                    _driveList.Items.Add(new DriveChoice(root, root + "  (нет на этом ПК)"), true);
            }
            // "Redirect drives" with no explicit list and no later-connected drives means all
            // drives, so every listed drive starts checked. Once the user saves, these checks
            // become an explicit list.
            if (options.RedirectDrives && savedDrives.Count == 0 && !options.RedirectDynamicDrives)
            {
                for (int index = 0; index < _driveList.Items.Count; index++)
                    _driveList.SetItemChecked(index, true);
            }
            _driveList.Enabled = options.RedirectDrives;
        }

        /// <summary>
        /// Rebuilds every row from _working.Credentials, so it must run after any change to that
        /// list. The current selection is lost each time.
        /// </summary>
        private void RefreshCredentials()
        {
            _credentials.Items.Clear();
            foreach (CredentialProfile profile in _working.Credentials)
            {
                ListViewItem item = new ListViewItem(profile.Label);
                item.SubItems.Add(profile.QualifiedUsername());
                // The third column shows "Да" only for the default profile.
                item.SubItems.Add(profile.IsDefault ? "Да" : string.Empty);
                item.Tag = profile;
                _credentials.Items.Add(item);
            }
        }

        private CredentialProfile SelectedCredential()
        {
            // Only the first selected row is used (the list allows multi-select). Null means
            // nothing is selected, and each credential action then does nothing.
            return _credentials.SelectedItems.Count == 0 ? null : (CredentialProfile)_credentials.SelectedItems[0].Tag;
        }

        private void AddCredential()
        {
            // A new profile is created with no password-reveal callback; the callback is passed
            // only when editing an existing profile.
            using (CredentialDialog dialog = new CredentialDialog(null, true, null))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Keeps at most one default: if the new profile is marked default, every
                    // existing profile loses the flag.
                    if (dialog.Result.IsDefault)
                        foreach (CredentialProfile profile in _working.Credentials) profile.IsDefault = false;
                    // The first profile added to an empty list always becomes the default, even if
                    // the user left it unmarked.
                    if (_working.Credentials.Count == 0) dialog.Result.IsDefault = true;
                    _working.Credentials.Add(dialog.Result);
                    RefreshCredentials();
                }
            }
        }

        private void EditCredential()
        {
            CredentialProfile selected = SelectedCredential();
            if (selected == null) return;
            // An existing profile is edited with the reveal callback, which CredentialDialog
            // receives for showing a stored password.
            using (CredentialDialog dialog = new CredentialDialog(selected, true, _authorizePasswordReveal))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Clears the default flag on all profiles, including the selected one that is
                    // about to be replaced, when the edited result is the default.
                    if (dialog.Result.IsDefault)
                        foreach (CredentialProfile profile in _working.Credentials) profile.IsDefault = false;
                    // Replaces the entry by the position of the selected object, so the profile
                    // keeps its place in the list.
                    int index = _working.Credentials.IndexOf(selected);
                    _working.Credentials[index] = dialog.Result;
                    RefreshCredentials();
                }
            }
        }

        private void DeleteCredential()
        {
            CredentialProfile selected = SelectedCredential();
            if (selected == null) return;
            if (MessageBox.Show(this, "Удалить профиль пользователя «" + selected.Label + "»?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            bool wasDefault = selected.IsDefault;
            _working.Credentials.Remove(selected);
            // Deleting the default profile promotes the new first profile. For example, with
            // profiles A (default), B and C, deleting A makes B the default.
            if (wasDefault && _working.Credentials.Count > 0)
                _working.Credentials[0].IsDefault = true;
            RefreshCredentials();
        }

        private void SetDefaultCredential()
        {
            CredentialProfile selected = SelectedCredential();
            if (selected == null) return;
            foreach (CredentialProfile profile in _working.Credentials)
                profile.IsDefault = ReferenceEquals(profile, selected);
            RefreshCredentials();
        }

        /// <summary>
        /// Any exception here, from the drive rule below or from ModelValidator, is shown by
        /// Ui.Error. DialogResult stays unset, so the dialog stays open with the user's edits
        /// intact.
        /// </summary>
        private void OnSave(object sender, EventArgs e)
        {
            try
            {
                _working.Name = _name.Text;
                _working.Host = _host.Text;
                _working.Port = (int)_port.Value;
                // Only the group is trimmed here; name, host and note fields are stored as typed.
                _working.Group = _group.Text.Trim();
                _working.Description = _description.Text;
                _working.UserDescription = _userDescription.Text;
                _working.Organisation = _organisation.Text;
                _working.SupportContact = _supportContact.Text;
                // Knock settings are stored even when knocking is disabled, so the values return
                // when it is switched back on.
                if (_working.PortKnocking == null) _working.PortKnocking = new PortKnockOptions();
                _working.PortKnocking.Enabled = _portKnocking.Checked;
                _working.PortKnocking.Icmp1Bytes = (int)_icmp1Bytes.Value;
                _working.PortKnocking.Icmp2Bytes = (int)_icmp2Bytes.Value;
                _working.PortKnocking.Icmp3Bytes = (int)_icmp3Bytes.Value;
                _working.PortKnocking.StepDelayMilliseconds = (int)_stepDelay.Value;
                _working.PortKnocking.PacketTimeoutMilliseconds = (int)_packetTimeout.Value;
                WireGuardChoice route = _wireGuardRoute.SelectedItem as WireGuardChoice;
                // The direct route and an empty selection both store a null profile id.
                _working.WireGuardProfileId = route == null || route.Profile == null ? null : route.Profile.Id;
                _working.Options.FullScreen = _fullScreen.Checked;
                _working.Options.Width = (int)_width.Value;
                _working.Options.Height = (int)_height.Value;
                _working.Options.RedirectClipboard = _clipboard.Checked;
                _working.Options.RedirectPrinters = _printers.Checked;
                _working.Options.RedirectSmartCards = _smartCards.Checked;
                _working.Options.RedirectComPorts = _comPorts.Checked;
                _working.Options.RedirectMicrophone = _microphone.Checked;
                _working.Options.RedirectDrives = _drives.Checked;
                _working.Options.PlayRemoteAudio = _audio.Checked;
                _working.Options.AdminSession = _adminSession.Checked;
                // The typed text goes through RdpOptions.NormalizeLoadBalanceInfo before being
                // stored; an empty field is an ordinary connection without a collection.
                _working.Options.LoadBalanceInfo = RdpOptions.NormalizeLoadBalanceInfo(_loadBalanceInfo.Text);
                _working.Options.RedirectDynamicDrives = _dynamicDrives.Checked;
                _working.Options.RedirectCameras = _cameras.Checked;
                _working.Options.RedirectPnPDevices = _pnpDevices.Checked;
                _working.Options.RedirectDynamicDevices = _dynamicDevices.Checked;
                // The explicit list is rebuilt from the checked items only. Unchecking every drive
                // therefore stores an empty list, which LoadValues reads back as all drives while
                // RedirectDrives is on and later-connected drives are off.
                _working.Options.RedirectedDrives.Clear();
                foreach (object item in _driveList.CheckedItems)
                    _working.Options.RedirectedDrives.Add(((DriveChoice)item).Root);
                // Rejects redirecting drives with nothing to redirect: redirection on, no drive
                // checked and later-connected drives off. Enabling later-connected drives alone is
                // accepted.
                if (_working.Options.RedirectDrives && _working.Options.RedirectedDrives.Count == 0 && !_working.Options.RedirectDynamicDrives)
                    throw new InvalidOperationException("Выберите хотя бы один локальный диск, включите диски, подключённые позднее, или отключите перенаправление дисков.");
                // Result and DialogResult are set only after all checks pass. Setting DialogResult
                // on a modal form closes it.
                ModelValidator.ValidateConnection(_working);
                Result = _working;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Ui.Error(this, ex);
            }
        }

        /// <summary>
        /// Creates one numeric field for the knock panel at the given position and range, with a
        /// fixed width of 125.
        /// </summary>
        private static NumericUpDown KnockNumber(int left, int top, int minimum, int maximum)
        {
            return new NumericUpDown { Left = left, Top = top, Width = 125, Minimum = minimum, Maximum = maximum };
        }

        /// <summary>
        /// Returns decimal so the result can go straight into NumericUpDown.Value. For example,
        /// Clamp(70000, 1, 65000) gives 65000 and Clamp(-5, 0, 60000) gives 0.
        /// </summary>
        private static decimal Clamp(int value, int minimum, int maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        /// <summary>
        /// A checklist item pairing the stored root (saved in RedirectedDrives) with display text.
        /// CheckedListBox shows ToString, so the label or the "not on this PC" note is displayed
        /// but never saved.
        /// </summary>
        private sealed class DriveChoice
        {
            public readonly string Root;
            private readonly string _text;
            public DriveChoice(string root, string text) { Root = root; _text = text; }
            public override string ToString() { return _text; }
        }
    }
}
