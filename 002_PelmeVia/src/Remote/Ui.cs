/*
 * Defines two fixed-size modal dialogs centred on their owner. AccessModeDialog lets the user
 * choose between a password sign-in and a sign-in tied to the Windows account, and exposes the
 * choice through LocalMode. ConnectionNameDialog edits a connection's display name and exposes it
 * trimmed through ConnectionName. Both close with DialogResult OK or Cancel, so callers read the
 * property only after OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelmeVia.Remote {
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
