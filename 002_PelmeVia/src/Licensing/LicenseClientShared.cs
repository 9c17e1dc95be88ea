/*
 * Windows Forms dialogs for the licensing flow. ActivationForm is a two-step dialog: it collects
 * owner details and acceptance of the offer, then either starts a trial or takes a license key.
 * KeyOnlyActivationForm asks for a key alone, and RenewalForm shows one identifier together with
 * ways to copy or send it. The input dialogs close with DialogResult.OK only after their own
 * checks pass, and the caller then reads public results: InputValue and StartTrialRequested on
 * ActivationForm, LicenseKey on KeyOnlyActivationForm. RenewalForm returns nothing, and its copy
 * and link actions report failures in message boxes instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PelmeVia.Licensing
{
    /// <summary>
    /// Holds both steps as full-size panels in one form and switches between them by toggling
    /// Visible, so values typed in the first step survive going back and forth.
    /// </summary>
    internal sealed class ActivationForm : Form
    {
        /// <summary>
        /// Combo box entry that pairs the code stored in ActivationInput.OwnerType with a caption.
        /// The combo box displays whatever ToString returns, so the caption goes through
        /// LanguageManager.T and the code never appears on screen.
        /// </summary>
        private sealed class OwnerItem
        {
            /// <summary>
            /// Code that leaves the form as OwnerType, separate from the displayed caption.
            /// </summary>
            public readonly string Value;
            private readonly string text;
            public OwnerItem(string value, string display)
            {
                Value = value;
                text = display;
            }
            public override string ToString()
            {
                return LanguageManager.T(text);
            }
        }

        /// <summary>
        /// Supplies the read-only offer text and the version quoted in the acceptance checkbox.
        /// </summary>
        private readonly OfferInfo offer;
        private readonly TextBox legalName = new TextBox();
        private readonly TextBox email = new TextBox();
        private readonly TextBox key = new TextBox();
        private readonly ComboBox ownerType = new ComboBox();
        private readonly CheckBox accepted = new CheckBox();
        private readonly CheckBox authority = new CheckBox();
        private readonly Panel offerPanel = new Panel();
        private readonly Panel keyPanel = new Panel();
        private Button continueButton;
        private Button activateButton;
        /// <summary>
        /// Set only by StartTrial or Finish just before the dialog closes with OK, and stays null
        /// when the user cancels.
        /// </summary>
        public ActivationInput InputValue;
        /// <summary>
        /// True only when the trial button closed the dialog, and then InputValue.LicenseKey is
        /// empty. After Finish it stays false, which is how the caller tells the two outcomes
        /// apart.
        /// </summary>
        public bool StartTrialRequested;

        /// <summary>
        /// Builds both panels up front and stacks them in the client area. Only the offer panel
        /// starts visible, and Enter maps to the continue button until ContinueToKey swaps it.
        /// </summary>
        public ActivationForm(string productName, OfferInfo value)
        {
            offer = value;
            Text = productName + " — " + LanguageManager.T("Лицензирование");
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 540);
            MinimumSize = new Size(620, 480);
            Font = new Font("Segoe UI", 9.0f);
            // BuildOfferStep must run before AcceptButton is assigned because it creates
            // continueButton; assigning first would store null.
            BuildOfferStep();
            BuildKeyStep();
            Controls.Add(offerPanel);
            Controls.Add(keyPanel);
            // The key panel is hidden so the offer step shows first.
            keyPanel.Visible = false;
            AcceptButton = continueButton;
        }

        /// <summary>
        /// Lays out a single-column grid: title, intro, the offer text taking all remaining height,
        /// and a fixed 212-pixel block of fields. The seven field rows (18+30+18+30+36+36+44) add
        /// up to exactly that 212.
        /// </summary>
        private void BuildOfferStep()
        {
            offerPanel.Dock = DockStyle.Fill;
            TableLayoutPanel body = new TableLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(18, 10, 18, 12);
            body.ColumnCount = 1;
            body.RowCount = 4;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 212));
            Label title = LabelAt("Лицензионная оферта", 0, 0, 1, 1, 18, FontStyle.Bold);
            title.Dock = DockStyle.Fill;
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.Margin = Padding.Empty;
            Label intro = LabelAt(LanguageManager.T("Ознакомьтесь с полным текстом. После заполнения данных можно начать 7-дневный пробный период или ввести лицензионный ключ."), 0, 0, 1, 1, 9, FontStyle.Regular);
            intro.Dock = DockStyle.Fill;
            intro.TextAlign = ContentAlignment.MiddleLeft;
            intro.Margin = Padding.Empty;
            RichTextBox text = new RichTextBox();
            text.Dock = DockStyle.Fill;
            text.Margin = new Padding(0, 4, 0, 8);
            text.ReadOnly = true;
            text.BackColor = Color.White;
            text.WordWrap = true;
            text.ScrollBars = RichTextBoxScrollBars.Vertical;
            // Keeps the offer shown as plain text with no clickable links.
            text.DetectUrls = false;
            text.Text = offer.Text;
            TableLayoutPanel fields = new TableLayoutPanel();
            fields.Dock = DockStyle.Fill;
            fields.Margin = Padding.Empty;
            fields.ColumnCount = 2;
            fields.RowCount = 7;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            // DropDownList prevents free typing, so SelectedItem is always one of the three
            // OwnerItem entries. Preselecting index 0 means the casts in StartTrial and Finish
            // never receive null.
            ownerType.DropDownStyle = ComboBoxStyle.DropDownList;
            ownerType.Items.Add(new OwnerItem("organization", "Организация"));
            ownerType.Items.Add(new OwnerItem("sole_proprietor", "Индивидуальный предприниматель"));
            ownerType.Items.Add(new OwnerItem("individual", "Физическое лицо"));
            ownerType.SelectedIndex = 0;
            ownerType.Dock = DockStyle.Fill;
            legalName.Dock = DockStyle.Fill;
            email.Dock = DockStyle.Fill;
            ownerType.Margin = new Padding(0, 0, 8, 4);
            legalName.Margin = new Padding(8, 0, 0, 4);
            email.Margin = new Padding(0, 0, 0, 4);
            Label ownerLabel = CompactLabel("Тип владельца");
            Label nameLabel = CompactLabel("Имя");
            ownerLabel.Margin = new Padding(0, 0, 8, 0);
            nameLabel.Margin = new Padding(8, 0, 0, 0);
            fields.Controls.Add(ownerLabel, 0, 0);
            fields.Controls.Add(nameLabel, 1, 0);
            fields.Controls.Add(ownerType, 0, 1);
            fields.Controls.Add(legalName, 1, 1);
            // The e-mail label and box span both columns, so owner type and name sit side by side
            // with e-mail full width below them.
            fields.Controls.Add(CompactLabel("E-mail"), 0, 2); fields.SetColumnSpan(fields.GetControlFromPosition(0, 2), 2);
            fields.Controls.Add(email, 0, 3); fields.SetColumnSpan(email, 2);
            // The caption quotes offer.Version, so acceptance names the exact version of the offer
            // shown above.
            accepted.Text = LanguageManager.T("Я прочитал(а) и принимаю условия публичной оферты версии") + " " + offer.Version;
            accepted.Dock = DockStyle.Fill;
            accepted.AutoSize = false;
            accepted.UseCompatibleTextRendering = true;
            accepted.Margin = Padding.Empty;
            authority.Text = LanguageManager.T("Подтверждаю полномочия действовать от имени указанного владельца лицензии");
            authority.Dock = DockStyle.Fill;
            authority.AutoSize = false;
            authority.UseCompatibleTextRendering = true;
            authority.Margin = Padding.Empty;
            continueButton = new Button();
            continueButton.Text = "Перейти к вводу ключа";
            continueButton.Size = new Size(240, 36);
            continueButton.Click += delegate { ContinueToKey(); };
            Button trial = new Button();
            trial.Text = LanguageManager.T("Начать пробный период (7 дней)");
            trial.Size = new Size(250, 36);
            trial.Click += delegate { StartTrial(); };
            // A right-to-left flow puts the first control added at the right edge, so the continue
            // button is rightmost with the trial button to its left. WrapContents false keeps both
            // on one row.
            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.WrapContents = false;
            actions.Padding = new Padding(0, 4, 0, 0);
            actions.Controls.Add(continueButton);
            actions.Controls.Add(trial);
            fields.Controls.Add(accepted, 0, 4); fields.SetColumnSpan(accepted, 2);
            fields.Controls.Add(authority, 0, 5); fields.SetColumnSpan(authority, 2);
            fields.Controls.Add(actions, 0, 6); fields.SetColumnSpan(actions, 2);
            body.Controls.Add(title, 0, 0);
            body.Controls.Add(intro, 0, 1);
            body.Controls.Add(text, 0, 2);
            body.Controls.Add(fields, 0, 3);
            offerPanel.Controls.Add(body);
        }

        /// <summary>
        /// Second step: title, note, key box, an empty stretching row, and a 48-pixel row with back
        /// and activate buttons anchored to opposite bottom corners. Row 3 holds no control and
        /// only absorbs spare height.
        /// </summary>
        private void BuildKeyStep()
        {
            keyPanel.Dock = DockStyle.Fill;
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.Padding = new Padding(24, 20, 24, 20);
            panel.ColumnCount = 1;
            panel.RowCount = 5;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Label title = LabelAt("Активация PelmeVia", 0, 0, 1, 1, 18, FontStyle.Bold);
            title.Dock = DockStyle.Fill; title.TextAlign = ContentAlignment.MiddleLeft;
            Label info = LabelAt("Введите ключ, полученный от администратора PelmeVia. Ключ передаётся только серверу лицензирования и не сохраняется на компьютере.", 0, 0, 1, 1, 10f, FontStyle.Regular);
            info.Dock = DockStyle.Fill; info.TextAlign = ContentAlignment.MiddleLeft; info.UseCompatibleTextRendering = true;
            // The box uppercases entered text, so Finish only has to trim it.
            key.CharacterCasing = CharacterCasing.Upper;
            key.Font = new Font("Consolas", 12);
            key.Dock = DockStyle.Fill; key.Margin = new Padding(0, 4, 0, 4);
            Button back = new Button();
            back.Text = "Назад к оферте";
            back.Size = new Size(170, 36);
            // Going back also returns Enter to the continue button. The owner details are kept
            // because their controls were only hidden.
            back.Click += delegate { keyPanel.Visible = false; offerPanel.Visible = true; AcceptButton = continueButton; };
            activateButton = new Button();
            activateButton.Text = "Активировать";
            activateButton.Size = new Size(180, 36);
            activateButton.Click += delegate { Finish(); };
            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 2;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            back.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            activateButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            actions.Controls.Add(back, 0, 0);
            actions.Controls.Add(activateButton, 1, 0);
            panel.Controls.Add(title, 0, 0);
            panel.Controls.Add(info, 0, 1);
            panel.Controls.Add(key, 0, 2);
            panel.Controls.Add(actions, 0, 4);
            keyPanel.Controls.Add(panel);
        }

        /// <summary>
        /// Gate between the steps: the key panel appears only after the owner details pass, which
        /// is why Finish does not check them again.
        /// </summary>
        private void ContinueToKey()
        {
            if (!ValidateOwnerDetails()) { return; }
            // From here Enter triggers activation, and focus moves into the key box.
            offerPanel.Visible = false; keyPanel.Visible = true; AcceptButton = activateButton; key.Focus();
        }

        /// <summary>
        /// The trial path needs the same owner details as activation but no key. It fills
        /// InputValue with an empty LicenseKey and sets StartTrialRequested for the caller.
        /// </summary>
        private void StartTrial()
        {
            if (!ValidateOwnerDetails()) { return; }
            OwnerItem owner = (OwnerItem)ownerType.SelectedItem;
            // The e-mail is trimmed and lowercased with the invariant culture, so the same address
            // typed in different case yields the same value.
            InputValue = new ActivationInput { OwnerType = owner.Value, LicenseeName = legalName.Text.Trim(), Email = email.Text.Trim().ToLowerInvariant(), LicenseKey = "" };
            StartTrialRequested = true;
            // Setting DialogResult on a modal form closes it and returns OK to the ShowDialog
            // caller.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// All four conditions must hold: a trimmed name of at least two characters ("Al" passes, "
        /// A " fails), an e-mail accepted by ValidEmail, and both checkboxes ticked. One shared
        /// warning covers every failure, and false tells the caller to stop.
        /// </summary>
        private bool ValidateOwnerDetails()
        {
            if (legalName.Text.Trim().Length >= 2 && ValidEmail(email.Text) && accepted.Checked && authority.Checked) { return true; }
            MessageBox.Show(LanguageManager.T("Укажите имя и корректный e-mail, затем установите обе отметки."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// The trimmed key must be at least 20 characters; anything shorter shows a warning and
        /// keeps the dialog open. No format check beyond length happens here.
        /// </summary>
        private void Finish()
        {
            if (key.Text.Trim().Length < 20)
            {
                MessageBox.Show(LanguageManager.T("Введите полный лицензионный ключ."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Owner details are read again from the hidden offer-step controls, which still hold
            // the values that passed ValidateOwnerDetails.
            OwnerItem owner = (OwnerItem)ownerType.SelectedItem;
            InputValue = new ActivationInput
            {
                OwnerType = owner.Value, LicenseeName = legalName.Text.Trim(), Email = email.Text.Trim().ToLowerInvariant(), LicenseKey = key.Text.Trim()
            };
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Places a label and a control at absolute coordinates, with the control 19 pixels below
        /// the label's top edge and a fixed height of 26.
        /// </summary>
        private static void AddField(Control parent, string labelText, Control control, int x, int y, int width)
        {
            Label label = new Label();
            label.Text = labelText;
            label.SetBounds(x, y, width, 18);
            control.SetBounds(x, y + 19, width, 26);
            parent.Controls.Add(label);
            parent.Controls.Add(control);
        }

        /// <summary>
        /// Bottom-left alignment keeps the caption directly above the input in the row beneath it.
        /// </summary>
        private static Label CompactLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft };
        }

        /// <summary>
        /// Callers here pass 1x1 bounds and then dock the label, so the table layout sets its size
        /// and only the font arguments take effect.
        /// </summary>
        private static Label LabelAt(string text, int x, int y, int width, int height, float size, FontStyle style)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(x, y, width, height);
            label.Font = new Font("Segoe UI", size, style);
            return label;
        }

        private static bool ValidEmail(string value)
        {
            int at = (value ?? "").IndexOf('@');
            // A null value gives at = -1, so the first test short-circuits before value.Length is
            // read. The at + 2 <= Length test keeps the IndexOf start index in range.
            return at > 0 && at + 2 <= value.Length && value.IndexOf('.', at + 2) > at + 1 && value.IndexOf(' ') < 0;
        }
    }

    /// <summary>
    /// Fixed-size dialog that asks only for a key, showing the caller's reason under a fixed title.
    /// LicenseKey is set only when the key passes the length check and stays null on cancel.
    /// </summary>
    internal sealed class KeyOnlyActivationForm : Form
    {
        private readonly TextBox key = new TextBox();
        public string LicenseKey { get; private set; }
        public KeyOnlyActivationForm(string productName, string reason)
        {
            Text = productName + " — " + LanguageManager.T("Введите лицензионный ключ");
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(620, 220);
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.0f);

            Label title = new Label();
            title.Left = 20;
            title.Top = 18;
            title.Width = 570;
            title.Height = 34;
            title.Font = new Font("Segoe UI", 17.0f, FontStyle.Bold);
            title.Text = LanguageManager.T("Пробный период завершён");

            Label text = new Label();
            text.Left = 20;
            text.Top = 58;
            text.Width = 570;
            text.Height = 42;
            // The reason goes through LanguageManager.T and is cut with an ellipsis if it
            // overflows the two-line label.
            text.Text = LanguageManager.T(reason);
            text.AutoEllipsis = true;

            key.SetBounds(20, 108, 570, 30);
            key.Font = new Font("Consolas", 12);
            key.CharacterCasing = CharacterCasing.Upper;

            Button activate = new Button();
            activate.Left = 410;
            activate.Top = 160;
            activate.Width = 180;
            activate.Height = 36;
            activate.Text = LanguageManager.T("Активировать");
            Button cancel = new Button();
            cancel.Left = 300;
            cancel.Top = 160;
            cancel.Width = 100;
            cancel.Height = 36;
            cancel.Text = LanguageManager.T("Отмена");
            // The button's DialogResult closes the dialog with Cancel without any handler, and
            // CancelButton below lets Escape do the same.
            cancel.DialogResult = DialogResult.Cancel;
            activate.Click += delegate
            {
                // Same 20-character minimum as ActivationForm.Finish, measured after trimming.
                if (key.Text.Trim().Length < 20)
                {
                    MessageBox.Show(LanguageManager.T("Введите полный лицензионный ключ."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                LicenseKey = key.Text.Trim();
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { title, text, key, activate, cancel });
            AcceptButton = activate;
            CancelButton = cancel;
        }
    }

    /// <summary>
    /// Fixed 810x540 dialog (minimum and maximum both pinned) that explains why renewal is needed.
    /// It shows one identifier to quote, buttons to copy or send it, and an optional QR image.
    /// </summary>
    internal sealed class RenewalForm : Form
    {
        private const string SalesEmail = "sales@vendor.example";
        private const string TelegramUrl = "https://t.me/example_sales";
        private readonly string productName;
        private readonly string referenceName;
        private readonly string referenceValue;

        public RenewalForm(string valueProductName, string licenseId, string activationId, DateTime? validUntil, string serverMessage)
        {
            productName = valueProductName;
            // The license identifier is used whenever it is non-empty, otherwise the activation
            // identifier. The caption is chosen by the same test, so label and value always match.
            referenceName = String.IsNullOrEmpty(licenseId) ? "Идентификатор активации" : "Идентификатор лицензии";
            referenceValue = String.IsNullOrEmpty(licenseId) ? activationId : licenseId;
            Text = productName + " — продление лицензии";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(810, 540);
            MinimumSize = new Size(810, 540);
            MaximumSize = new Size(810, 540);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            Font = new Font("Segoe UI", 9f);

            Label title = MakeLabel("Требуется продление лицензии", 22, 18, 500, 36, 18f, FontStyle.Bold);
            // A known expiry date takes precedence over serverMessage. The date is converted to
            // local time and printed as two-digit day, two-digit month and four-digit year
            // separated by dots.
            string reason = validUntil.HasValue
                ? "Срок действия закончился " + validUntil.Value.ToLocalTime().ToString("dd.MM.yyyy") + "."
                : serverMessage;
            Label description = MakeLabel(reason + " Рабочие функции временно недоступны.", 24, 63, 500, 46, 10f, FontStyle.Regular);
            Label instruction = MakeLabel("Отправьте указанный ниже идентификатор по e-mail или в Telegram. В ответ вы получите сообщение со ссылкой для оплаты продления.", 24, 118, 500, 58, 10f, FontStyle.Regular);

            Label valueLabel = MakeLabel(referenceName, 24, 188, 480, 20, 9f, FontStyle.Bold);
            TextBox valueBox = new TextBox();
            valueBox.ReadOnly = true;
            // A null identifier shows an empty box rather than failing.
            valueBox.Text = referenceValue ?? "";
            valueBox.Font = new Font("Consolas", 10f);
            valueBox.SetBounds(24, 212, 480, 28);
            Button copyValue = new Button();
            copyValue.Text = "Скопировать идентификатор";
            copyValue.SetBounds(24, 252, 230, 34);
            copyValue.Click += delegate { CopyText(referenceValue); };

            LinkLabel mail = new LinkLabel();
            mail.Text = SalesEmail;
            mail.SetBounds(24, 310, 300, 24);
            mail.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            mail.LinkClicked += delegate { OpenEmail(); };
            Button writeMail = new Button();
            writeMail.Text = "Написать по e-mail";
            writeMail.SetBounds(330, 305, 174, 34);
            writeMail.Click += delegate { OpenEmail(); };

            LinkLabel telegram = new LinkLabel();
            telegram.Text = "Telegram: @example_sales";
            telegram.SetBounds(24, 360, 300, 24);
            telegram.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            telegram.LinkClicked += delegate { OpenUrl(TelegramUrl); };
            Button openTelegram = new Button();
            openTelegram.Text = "Открыть Telegram";
            openTelegram.SetBounds(330, 355, 174, 34);
            openTelegram.Click += delegate { OpenUrl(TelegramUrl); };
            Button copyRequest = new Button();
            copyRequest.Text = "Скопировать готовый запрос";
            copyRequest.SetBounds(24, 420, 230, 36);
            copyRequest.Click += delegate { CopyText(RequestText()); };

            Label hint = MakeLabel("После подтверждения оплаты запустите приложение повторно — лицензия будет проверена на сервере автоматически.", 24, 468, 490, 46, 9f, FontStyle.Regular);

            PictureBox qr = new PictureBox();
            qr.SetBounds(550, 22, 236, 454);
            qr.SizeMode = PictureBoxSizeMode.Zoom;
            qr.BackColor = Color.White;
            // The QR image is optional. A missing resource gives a null stream, and any error
            // while reading it leaves the picture box empty without stopping the form.
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PelmeVia.Licensing.TelegramQr.png"))
                {
                    if (stream != null)
                    {
                        using (Image image = Image.FromStream(stream))
                        {
                            // Copying into a new Bitmap detaches the image from the stream. GDI+
                            // images loaded from a stream need that stream kept open, and both the
                            // stream and the loaded image are disposed here.
                            qr.Image = new Bitmap(image);
                        }
                    }
                }
            }
            catch
            {
            }
            Label qrHint = MakeLabel("Наведите камеру телефона на QR-код", 550, 482, 236, 38, 9f, FontStyle.Regular);
            qrHint.TextAlign = ContentAlignment.MiddleCenter;
            Button close = new Button();
            close.Text = "Закрыть";
            close.DialogResult = DialogResult.Cancel;
            close.SetBounds(380, 420, 124, 36);
            // Escape and the close button both end the dialog with Cancel.
            CancelButton = close;

            Controls.Add(title);
            Controls.Add(description);
            Controls.Add(instruction);
            Controls.Add(valueLabel);
            Controls.Add(valueBox);
            Controls.Add(copyValue);
            Controls.Add(mail);
            Controls.Add(writeMail);
            Controls.Add(telegram);
            Controls.Add(openTelegram);
            Controls.Add(copyRequest);
            Controls.Add(hint);
            Controls.Add(qr);
            Controls.Add(qrHint);
            Controls.Add(close);
            // The copied bitmap belongs to this form, so it is disposed once the form closes.
            FormClosed += delegate
            {
                if (qr.Image != null) { qr.Image.Dispose(); }
            };
        }

        /// <summary>
        /// Builds a two-line request joined by CRLF: a greeting naming the product, then the
        /// identifier caption and value. The copy button and the e-mail body both use it.
        /// </summary>
        private string RequestText()
        {
            return "Здравствуйте! Прошу продлить лицензию " + productName + ".\r\n" + referenceName + ": " + referenceValue;
        }

        private void OpenEmail()
        {
            // Subject and body are percent-encoded with Uri.EscapeDataString, so non-ASCII
            // letters, spaces and the CRLF survive inside the mailto query.
            string link = "mailto:" + SalesEmail +
                "?subject=" + Uri.EscapeDataString("Продление лицензии PelmeVia") +
                "&body=" + Uri.EscapeDataString(RequestText());
            OpenUrl(link);
        }

        /// <summary>
        /// Puts the value on the clipboard and confirms with an information box, turning null into
        /// an empty string first. Any exception from the clipboard is shown as a warning instead of
        /// escaping the click handler.
        /// </summary>
        private void CopyText(string value)
        {
            try
            {
                Clipboard.SetText(value ?? "");
                MessageBox.Show("Информация скопирована в буфер обмена.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exc)
            {
                MessageBox.Show("Не удалось скопировать информацию: " + exc.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Hands the URL or mailto link to Process.Start. Any exception is shown in a warning box,
        /// so a failed launch leaves the dialog open.
        /// </summary>
        private void OpenUrl(string url)
        {
            try { System.Diagnostics.Process.Start(url); }
            catch (Exception exc)
            {
                MessageBox.Show("Не удалось открыть ссылку: " + exc.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Same construction as ActivationForm.LabelAt, but here the given bounds are the final
        /// position because this form uses absolute layout.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, int width, int height, float size, FontStyle style)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(x, y, width, height);
            label.Font = new Font("Segoe UI", size, style);
            return label;
        }
    }
}
