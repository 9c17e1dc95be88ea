/*
 * Shows a modal password prompt that can only be created through static factories: master password
 * creation, unlock, administrator confirmation, package export or import, and backup restore. Each
 * factory chooses the title, the prompt text, whether a repeat box appears and the minimum length.
 * OnOk accepts the input only when it is long enough and, if a repeat box exists, when both
 * entries match exactly. Only then does it set PasswordValue and close the dialog with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Remote
{
	internal sealed class PasswordDialog : Form
	{
		private readonly TextBox _password;

		private readonly TextBox _repeat;

		/// <summary>
		/// The factories pass 8 for creating a master or package password and 1 for the other
		/// prompts, so an empty entry is always rejected.
		/// </summary>
		private readonly int _minimumLength;

		/// <summary>
		/// Set only by an accepted OnOk, so it stays null after Cancel.
		/// </summary>
		public string PasswordValue { get; private set; }

		private PasswordDialog(string title, string prompt, bool repeat, int minimumLength)
		{
			_minimumLength = minimumLength;
			base.Text = title;
			// The form is 45 pixels taller when the repeat box is present; top below moves the
			// buttons by the same amount.
			base.ClientSize = new Size(430, repeat ? 190 : 145);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.StartPosition = FormStartPosition.CenterScreen;
			base.MaximizeBox = false;
			Ui.EnableMinimizeWithOwner(this);
			base.Font = new Font("Segoe UI", 9f);
			Ui.ApplyWindowIcon(this);
			Label text = new Label
			{
				Text = prompt,
				Left = 18,
				Top = 15,
				Width = 394,
				Height = 38
			};
			base.Controls.Add(text);
			base.Controls.Add(Ui.Label("Пароль:", 18, 62, 100));
			_password = new TextBox
			{
				Left = 120,
				Top = 60,
				Width = 292,
				UseSystemPasswordChar = true
			};
			base.Controls.Add(_password);
			int top;
			if (repeat)
			{
				base.Controls.Add(Ui.Label("Повтор:", 18, 97, 100));
				// Left null when there is no repeat box; OnOk and the show handler both check for
				// null.
				_repeat = new TextBox
				{
					Left = 120,
					Top = 95,
					Width = 292,
					UseSystemPasswordChar = true
				};
				base.Controls.Add(_repeat);
				top = 140;
			}
			else
			{
				top = 95;
			}
			CheckBox show = new CheckBox
			{
				Text = "Показать",
				Left = 18,
				Top = top + 4,
				Width = 90
			};
			show.CheckedChanged += delegate
			{
				_password.UseSystemPasswordChar = !show.Checked;
				if (_repeat != null)
				{
					_repeat.UseSystemPasswordChar = !show.Checked;
				}
			};
			base.Controls.Add(show);
			Button ok = Ui.Button("OK", 242, top, 80, OnOk);
			Button cancel = Ui.Button("Отмена", 332, top, 80, delegate
			{
				base.DialogResult = DialogResult.Cancel;
			});
			base.Controls.Add(ok);
			base.Controls.Add(cancel);
			base.AcceptButton = ok;
			base.CancelButton = cancel;
			// Focus is requested once the form is visible, so typing starts in the first password
			// box.
			base.Shown += delegate
			{
				_password.Focus();
			};
		}

		private void OnOk(object sender, EventArgs e)
		{
			// The check counts UTF-16 characters. With a minimum of 8, "abc12345" passes, while
			// "abc1234" (7 characters) shows a warning and the dialog stays open.
			if (_password.Text.Length < _minimumLength)
			{
				MessageBox.Show(this, LanguageManager.Translate("Минимальная длина пароля: " + _minimumLength + " символов."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else if (_repeat != null && !string.Equals(_password.Text, _repeat.Text, StringComparison.Ordinal))
			{
				MessageBox.Show(this, LanguageManager.Translate("Введённые пароли не совпадают."), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else
			{
				PasswordValue = _password.Text;
				base.DialogResult = DialogResult.OK;
			}
		}

		public static PasswordDialog CreateMasterPassword()
		{
			return new PasswordDialog("Первый запуск — PelmeVia Remote", "Создайте мастер-пароль: минимум 8 символов. Для лучшей защиты рекомендуется 16 и более.", repeat: true, 8);
		}

		public static PasswordDialog Unlock()
		{
			return new PasswordDialog("Разблокировка — PelmeVia Remote", "Введите мастер-пароль защищённого хранилища.", repeat: false, 1);
		}

		/// <summary>
		/// The action text is placed into the middle of the prompt sentence as given.
		/// </summary>
		public static PasswordDialog ConfirmAdministrator(string action)
		{
			string prompt = "Для " + action + " повторно введите мастер-пароль администратора.";
			return new PasswordDialog("Подтверждение администратора — PelmeVia Remote", prompt, repeat: false, 1);
		}

		public static PasswordDialog PackagePassword(bool create)
		{
			// When create is true, the dialog adds a repeat box and requires 8 characters. When it
			// is false, the import prompt has a single field and needs at least 1 character.
			return new PasswordDialog(create ? "Пароль экспортируемого пакета" : "Пароль пакета", create ? "Задайте пароль для переноса профилей на другой компьютер (минимум 8 символов)." : "Введите пароль импортируемого пакета.", create, create ? 8 : 1);
		}

		public static PasswordDialog BackupPassword()
		{
			return new PasswordDialog("Восстановление резервной копии", "Введи пароль администратора, действовавший при создании этой копии.", repeat: false, 1);
		}
	}
}
