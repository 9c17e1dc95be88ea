/*
 * Builds a fixed-size modal form for creating or editing one credential profile, with a profile
 * name, user name, password, domain and default flag. When given a source profile, the constructor
 * fills the fields from it and seeds Result with a clone that includes the password. OnSave writes
 * the trimmed fields into that clone, or into a new profile, and closes with OK only when the
 * profile name and user name are not blank. Revealing the password of an existing profile goes
 * through the caller's authorization callback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
	internal sealed class CredentialDialog : Form
	{
		private readonly TextBox _label;

		private readonly TextBox _username;

		private readonly TextBox _domain;

		private readonly TextBox _password;

		private readonly CheckBox _default;

		private readonly ToolTip _tips;

		/// <summary>
		/// Called with this form as the owner; it returns true to allow showing an existing
		/// profile's password in plain text.
		/// </summary>
		private readonly Func<IWin32Window, bool> _authorizePasswordReveal;

		/// <summary>
		/// True only when editing an existing profile, so the password in a new profile, which the
		/// user is typing, can be shown freely.
		/// </summary>
		private readonly bool _passwordRevealRequiresAuthorization;

		public CredentialProfile Result { get; private set; }

		public CredentialDialog(CredentialProfile source, bool allowDefault, Func<IWin32Window, bool> authorizePasswordReveal = null)
		{
			_authorizePasswordReveal = authorizePasswordReveal;
			_passwordRevealRequiresAuthorization = source != null;
			base.Text = source == null ? "Новый пользователь" : "Изменить пользователя";
			base.ClientSize = new Size(480, 255);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.StartPosition = FormStartPosition.CenterParent;
			base.MaximizeBox = false;
			Ui.EnableMinimizeWithOwner(this);
			base.Font = new Font("Segoe UI", 9f);
			Ui.ApplyWindowIcon(this);
			int controlLeft = 150;
			base.Controls.Add(Ui.Label("Название профиля:", 18, 22, 125));
			base.Controls.Add(Ui.Label("Имя пользователя:", 18, 57, 125));
			base.Controls.Add(Ui.Label("Пароль:", 18, 92, 125));
			base.Controls.Add(Ui.Label("Домен/компьютер:", 18, 127, 125));
			_label = new TextBox
			{
				Left = controlLeft,
				Top = 20,
				Width = 310,
				TabIndex = 0
			};
			_username = new TextBox
			{
				Left = controlLeft,
				Top = 55,
				Width = 310,
				TabIndex = 1
			};
			_password = new TextBox
			{
				Left = controlLeft,
				Top = 90,
				Width = 310,
				UseSystemPasswordChar = true,
				TabIndex = 2
			};
			_domain = new TextBox
			{
				Left = controlLeft,
				Top = 125,
				Width = 310,
				TabIndex = 3
			};
			_tips = new ToolTip();
			_tips.SetToolTip(_domain, "Доменная учётная запись: CONTOSO. Локальная: имя удалённого компьютера, например SERVER01.");
			_tips.SetToolTip(_username, "Можно указать обычное имя ivanov или UPN вида ivanov@contoso.local (тогда поле домена оставьте пустым).");
			_default = new CheckBox
			{
				Text = "Использовать по умолчанию",
				Left = controlLeft,
				Top = 160,
				Width = 220,
				Enabled = allowDefault,
				TabIndex = 5
			};
			CheckBox show = new CheckBox
			{
				Text = "Показать пароль",
				Left = 18,
				Top = 160,
				Width = 125,
				TabIndex = 4
			};
			// Unchecking always hides the password again. Checking it on an existing profile with
			// no callback, or with a callback that returns false, resets the box; that reset
			// raises this handler again and takes the first branch.
			show.CheckedChanged += delegate
			{
				if (!show.Checked)
				{
					_password.UseSystemPasswordChar = true;
				}
				else if (_passwordRevealRequiresAuthorization && (_authorizePasswordReveal == null || !_authorizePasswordReveal(this)))
				{
					show.Checked = false;
					_password.UseSystemPasswordChar = true;
				}
				else
				{
					_password.UseSystemPasswordChar = false;
				}
			};
			base.Controls.AddRange(new Control[] { _label, _username, _domain, _password, _default, show });
			Button save = Ui.Button("Сохранить", 270, 205, 90, OnSave);
			save.TabIndex = 6;
			Button cancel = Ui.Button("Отмена", 370, 205, 90, delegate
			{
				base.DialogResult = DialogResult.Cancel;
			});
			cancel.TabIndex = 7;
			base.Controls.AddRange(new Control[] { save, cancel });
			base.AcceptButton = save;
			base.CancelButton = cancel;
			// The tooltip is not owned by any container, so it is disposed here when the form
			// closes.
			FormClosed += delegate
			{
				_tips.Dispose();
			};
			if (source != null)
			{
				_label.Text = source.Label;
				_username.Text = source.Username;
				_domain.Text = source.Domain;
				_password.Text = source.Password;
				_default.Checked = source.IsDefault;
				// Result starts as a copy, so OnSave edits the copy rather than the caller's
				// source object.
				Result = source.Clone(includeSecret: true);
			}
		}

		private void OnSave(object sender, EventArgs e)
		{
			// For a new profile Result is null until the first valid save. For an edit, the fields
			// are written into the existing clone, which keeps whatever else Clone copied.
			CredentialProfile result = Result ?? new CredentialProfile();
			result.Label = _label.Text.Trim();
			result.Username = _username.Text.Trim();
			result.Domain = _domain.Text.Trim();
			// The password is kept as typed and is not trimmed, unlike the other fields.
			result.Password = _password.Text;
			result.IsDefault = _default.Checked;
			// On failure the dialog stays open with DialogResult unset, so the user can correct
			// the input and save again.
			if (string.IsNullOrWhiteSpace(result.Label) || string.IsNullOrWhiteSpace(result.Username))
			{
				MessageBox.Show(this, PelmeVia.Licensing.LanguageManager.Translate("Введите название профиля и имя пользователя."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}
			Result = result;
			base.DialogResult = DialogResult.OK;
		}
	}
}
