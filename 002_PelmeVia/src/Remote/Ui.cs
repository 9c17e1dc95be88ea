/*
 * Defines two fixed-size modal dialogs centred on their owner. AccessModeDialog lets the user
 * choose between a password sign-in and a sign-in tied to the Windows account, and exposes the
 * choice through LocalMode. ConnectionNameDialog edits a connection's display name and exposes it
 * trimmed through ConnectionName. Both close with DialogResult OK or Cancel, so callers read the
 * property only after OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace PelmeVia.Remote {
    #region UI helpers

    internal static class Ui
    {
        public static void ApplyWindowIcon(Form form)
        {
            try
            {
                using (Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                {
                    // The icon is cloned because the extracted one is disposed when the using
                    // block ends.
                    if (icon != null) form.Icon = (Icon)icon.Clone();
                }
            }
            catch { }
        }

        public static Image LoadLogo()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Ui), "Logo.png"))
                {
                    if (stream == null) return null;
                    using (Image image = Image.FromStream(stream))
                    {
                        // Copies into a new Bitmap because an image read with FromStream needs its
                        // stream kept open. Both the stream and the first image are disposed here.
                        return new Bitmap(image);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public static Label Label(string text, int left, int top, int width)
        {
            // Shifted down 4 pixels so the label text lines up with a text box placed at the same
            // top.
            return new Label { Text = LanguageManager.T(text), Left = left, Top = top + 4, Width = width, AutoEllipsis = true };
        }

        public static Button Button(string text, int left, int top, int width, EventHandler click)
        {
            Button b = new Button { Text = LanguageManager.T(text), Left = left, Top = top, Width = width, Height = 28 };
            if (click != null) b.Click += click;
            return b;
        }

        public static void EnableMinimizeWithOwner(Form form)
        {
            form.MinimizeBox = true;
            form.ShowInTaskbar = true;
            // Records whether this dialog minimized the owner, so that restoring the dialog only
            // brings back an owner it hid itself. An owner the user minimized separately stays
            // minimized.
            bool ownerMinimizedByDialog = false;
            FormWindowState ownerState = FormWindowState.Normal;
            form.Resize += delegate
            {
                Form owner = form.Owner;
                if (owner == null || owner.IsDisposed) return;
                if (form.WindowState == FormWindowState.Minimized)
                {
                    if (owner.WindowState != FormWindowState.Minimized)
                    {
                        ownerState = owner.WindowState;
                        owner.WindowState = FormWindowState.Minimized;
                        ownerMinimizedByDialog = true;
                    }
                }
                else if (ownerMinimizedByDialog && owner.WindowState == FormWindowState.Minimized)
                {
                    // If the saved state were Minimized, restoring to it would keep the owner
                    // hidden, so Normal is used instead.
                    owner.WindowState = ownerState == FormWindowState.Minimized ? FormWindowState.Normal : ownerState;
                    ownerMinimizedByDialog = false;
                }
            };
        }

        public static void Error(IWin32Window owner, Exception exception)
        {
            // An UnauthorizedAccessException is shown as a wrong-password or tampered-file message
            // instead of the exception's own text.
            string message = exception is UnauthorizedAccessException ? "Неверный пароль либо защищённый файл был изменён." : exception.Message;
            MessageBox.Show(owner, LanguageManager.Translate(message), "PelmeVia Remote", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    #endregion

internal sealed class AccessModeDialog : Form {
 private readonly RadioButton _local;
 public bool LocalMode { get { return _local.Checked; } }
 /// <summary>
 /// Both radio buttons sit directly on the form, so Windows Forms keeps them mutually exclusive.
 /// Passing localMode=true starts with the Windows-account option checked, and false starts with
 /// the password option checked. Enter and Esc map to Continue and Cancel.
 /// </summary>
 public AccessModeDialog(bool localMode){Text="Способ входа — PelmeVia Remote User";ClientSize=new Size(590,390);Font=new Font("Segoe UI",9);FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;MaximizeBox=false;Ui.EnableMinimizeWithOwner(this);Ui.ApplyWindowIcon(this);RadioButton p=new RadioButton(){Text="С паролем — можно переносить",Left=20,Top=20,Width=545,Checked=!localMode};_local=new RadioButton(){Text="Без пароля — только для этой учётной записи Windows на этом ПК",Left=20,Top=130,Width=550,Height=42,Checked=localMode};Controls.Add(p);Controls.Add(new Label(){Text="Пароль запрашивается при каждом запуске. Папку программы с подключениями можно перенести на другой ПК и открыть с этим паролем. Если пароль забыт, потребуется исходный профиль от администратора.",Left=40,Top=50,Width=525,Height=72});Controls.Add(_local);Controls.Add(new Label(){Text="Вход автоматический. Хранилище защищено средствами Windows и привязано к этой учётной записи и этому ПК. На другом ПК или после переустановки Windows потребуется заново установить программу и импортировать исходный профиль с его паролем.",Left=40,Top=175,Width=525,Height=85});Controls.Add(new Label(){Text="Важно: без пароля приложения любой, кто вошёл в эту учётную запись Windows, сможет использовать подключения. Пароль экспортируемого профиля нужен в обоих режимах.",Left=20,Top=265,Width=550,Height=58});Button ok=Ui.Button("Продолжить",340,345,115,delegate{DialogResult=DialogResult.OK;});Button cancel=Ui.Button("Отмена",465,345,105,delegate{DialogResult=DialogResult.Cancel;});Controls.Add(ok);Controls.Add(cancel);AcceptButton=ok;CancelButton=cancel;}
}
internal sealed class ConnectionNameDialog : Form {private readonly TextBox _name;
 public string ConnectionName{get{return _name.Text.Trim();}}
 /// <summary>
 /// Saving an empty or whitespace-only name shows a message and returns without setting
 /// DialogResult, so the dialog stays open; for example, "  " trims to length 0. On Shown the text
 /// box takes focus with its text selected, so typing replaces the old name.
 /// </summary>
 public ConnectionNameDialog(string name){Text="Название подключения";ClientSize=new Size(470,160);Font=new Font("Segoe UI",9);FormBorderStyle=FormBorderStyle.FixedDialog;StartPosition=FormStartPosition.CenterParent;MaximizeBox=false;Ui.ApplyWindowIcon(this);Controls.Add(new Label(){Text="Укажи удобное для тебя название. Адрес и параметры доступа не изменятся.",Left=18,Top=15,Width=430,Height=40});_name=new TextBox(){Text=name,Left=18,Top=60,Width=430,MaxLength=200};Controls.Add(_name);Button ok=Ui.Button("Сохранить",225,110,110,delegate{if(ConnectionName.Length==0){MessageBox.Show(this,"Введи название подключения.");return;}DialogResult=DialogResult.OK;});Button cancel=Ui.Button("Отмена",345,110,103,delegate{DialogResult=DialogResult.Cancel;});Controls.Add(ok);Controls.Add(cancel);AcceptButton=ok;CancelButton=cancel;Shown+=delegate{_name.Focus();_name.SelectAll();};}}
}
