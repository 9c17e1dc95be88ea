/*
 * Drives the installer window. The user picks a folder, enters the package password and chooses
 * how the vault is protected. UpdateExistingState inspects any vault already in that folder, locks
 * the mode to match it, and decides which password fields apply. Install validates those inputs,
 * then reads and checks the package on the thread pool through SetupEngine. It lets
 * ConnectionNamesDialog rename the imported connections in place, then runs the engine's install
 * with progress posted back to the UI thread. Each stage is logged to memory and to a size-capped
 * file, and _busy keeps the window from closing mid-install.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelmeVia.Remote.UserSetup
{
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// _busy blocks closing while Install runs. _hasExisting says whether the chosen folder
        /// already holds a vault, and it drives which inputs are enabled.
        /// </summary>
        private bool _busy,_hasExisting;
        private readonly TextBox _folder=new TextBox();
        private readonly TextBox _package=new TextBox(),_existing=new TextBox(),_new=new TextBox(),_repeat=new TextBox();
        private readonly Button _install=new Button(),_save=new Button(),_browse=new Button();
        private readonly RadioButton _portable=new RadioButton(),_local=new RadioButton();
        private readonly CheckBox _launch=new CheckBox();
        private readonly ProgressBar _progress=new ProgressBar();
        private readonly Label _status=new Label();
        private readonly Label _existingHint=new Label();
        private string _diagnostic=string.Empty;

        internal SetupForm()
        {
            Text="PelmeVia Remote User Setup 1.4.8.4"; Width=740; Height=640; MinimumSize=new Size(740,640); StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",9F);
            FormClosing+=FormClosingHandler;
            try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
            Add("Папка установки:",_folder,20,15);
            // Each edit of the path re-runs the vault check, so the protection options follow the
            // folder as it is typed.
            _folder.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","PelmeVia Remote User"); _folder.TextChanged+=delegate { UpdateExistingState(); }; _folder.Width=575;
            _browse.Text="Обзор..."; _browse.SetBounds(610,35,95,25); _browse.Click+=Browse; Controls.Add(_browse);
            Add("Пароль пакета (выдан администратором):",_package,20,70); _package.UseSystemPasswordChar=true;
            Controls.Add(Hint("Он всегда нужен для проверки и импорта выданного пакета. Это не пароль входа в программу.",20,120,24));
            _portable.Text="Переносимое хранилище — с паролем входа"; _portable.SetBounds(20,150,400,24); _portable.Checked=true; _portable.CheckedChanged+=delegate{UpdateModeState();}; Controls.Add(_portable);
            _local.Text="Только для этой учётной записи Windows на этом ПК — без пароля"; _local.SetBounds(20,175,620,24); _local.CheckedChanged+=delegate{UpdateModeState();}; Controls.Add(_local);
            Controls.Add(Hint("С паролем хранилище можно перенести на другой ПК; пароль запрашивается при каждом запуске. Без пароля оно доступно только в этой учётной записи Windows на этом ПК. На другом ПК потребуется повторно импортировать зашифрованный профиль с паролем администратора. Любой, кто вошёл в эту учётную запись Windows, сможет подключаться.",20,200,78));
            Add("Новый пароль входа (не менее 8 символов):",_new,20,285); _new.UseSystemPasswordChar=true; Add("Повтори новый пароль входа:",_repeat,20,340); _repeat.UseSystemPasswordChar=true;
            Add("Пароль существующего переносимого хранилища:",_existing,20,395); _existing.UseSystemPasswordChar=true; _existingHint.SetBounds(20,445,680,20); Controls.Add(_existingHint);
            _launch.Text="Запустить PelmeVia Remote User после установки"; _launch.Checked=true; _launch.SetBounds(20,470,400,25); Controls.Add(_launch);
            _progress.SetBounds(20,500,685,20); Controls.Add(_progress); _status.SetBounds(20,525,685,32); Controls.Add(_status);
            _install.Text="Установить"; _install.SetBounds(430,575,125,25); _install.Click+=Install;
            _save.Text="Сохранить диагностику"; _save.SetBounds(560,575,145,25); _save.Enabled=false; _save.Click+=Save;
            // The final check makes the radio buttons and password fields match the default folder
            // before the form first shows.
            Controls.Add(_install); Controls.Add(_save); UpdateExistingState();
        }
        private static Label Hint(string text,int x,int y,int h){return new Label{Text=text,Left=x,Top=y,Width=680,Height=h};}
        private void Add(string label,TextBox field,int x,int y){ Controls.Add(new Label{Text=label,Left=x,Top=y,Width=680}); field.SetBounds(x,y+20,685,23); Controls.Add(field);}
        private void UpdateExistingState()
        {
            // Any failure here, such as an invalid path or an unreadable file, lands in the catch.
            // The catch treats the folder as a new install with both modes selectable.
            try
            {
                string vaultPath=Path.Combine(_folder.Text.Trim(),"Data",AppInfo.VaultFileName);
                // When the main vault file is missing, the .bak copy is checked instead. If only
                // the .vault.bak file exists, that file is read and _hasExisting becomes true.
                string candidate=File.Exists(vaultPath)?vaultPath:vaultPath+".bak";
                _hasExisting=File.Exists(candidate);
                bool local=_hasExisting && LocalVaultProtection.IsLocal(File.ReadAllBytes(candidate));
                // An existing vault fixes the mode: the matching radio is checked, both radios are
                // disabled, and the old password is asked for only for a portable vault.
                if(_hasExisting){if(local)_local.Checked=true;else _portable.Checked=true;}
                _existing.Enabled=_hasExisting&&!local;
                _portable.Enabled=_local.Enabled=!_hasExisting;
                _existingHint.Text=!_hasExisting?"Новая установка: выбери способ защиты хранилища.":local?"Найдено локальное хранилище: его режим и данные будут сохранены; пароль не нужен.":"Найдено переносимое хранилище: укажи его прежний пароль. Режим и данные будут сохранены.";
            }catch{_hasExisting=false;_existing.Enabled=false;_portable.Enabled=_local.Enabled=true;_existingHint.Text="Не удалось определить существующее хранилище до установки.";}
            UpdateModeState();
        }
        private void UpdateModeState()
        {
            // The new login password fields apply only to a new portable vault. A local vault
            // needs none, and an existing vault keeps its own password.
            bool portableNew=_portable.Checked&&!_hasExisting;
            _new.Enabled=_repeat.Enabled=portableNew;
        }
        private void Browse(object sender,EventArgs e){using(var d=new FolderBrowserDialog{SelectedPath=_folder.Text}) if(d.ShowDialog(this)==DialogResult.OK)_folder.Text=d.SelectedPath;}
        private void FormClosingHandler(object sender,FormClosingEventArgs e){if(_busy){e.Cancel=true;_status.Text="Дождись завершения текущей операции.";}}
        /// <summary>
        /// These checks follow the enabled state. The package password is always required. A new
        /// portable vault needs a matching login password of at least 8 characters. The old
        /// password is required only when its box is enabled.
        /// </summary>
        private bool InputsValid()
        {
            if(string.IsNullOrEmpty(_package.Text)){_status.Text="Введи пароль пакета.";return false;}
            if(!_hasExisting&&_portable.Checked){if(_new.Text.Length<8||_new.Text!=_repeat.Text){_status.Text="Введи и одинаково повтори новый пароль входа (не менее 8 символов).";return false;}}
            if(_hasExisting&&_existing.Enabled&&string.IsNullOrEmpty(_existing.Text)){_status.Text="Введи пароль существующего переносимого хранилища.";return false;}
            return true;
        }

        private async void Install(object sender,EventArgs e)
        {
            if(!InputsValid())return;
            _busy=true;SetInputsEnabled(false);_progress.Style=ProgressBarStyle.Marquee;_status.Text="Проверяется пакет...";_diagnostic=string.Empty;
            try
            {
                string setup=Application.ExecutablePath;
                // Control values are copied into locals before the first await, so the worker
                // delegates below never read controls off the UI thread.
                string destination=_folder.Text.Trim(),packagePassword=_package.Text,existingPassword=_existing.Text,newPassword=_new.Text;
                bool local=_local.Checked;
                bool launch=_launch.Checked; var engine=new SetupEngine();
                LogEvent("package-read","started");
                // The bundle comes from this installer's own executable. Reading it and validating
                // the profile with the package password run on the thread pool, so the window
                // stays responsive.
                SetupEngine.Bundle bundle=await Task.Run(delegate{return engine.ReadBundle(setup);});
                TransferDocument profile=await Task.Run(delegate{return engine.ValidateProfile(bundle,packagePassword);});
                LogEvent("package-validation","success");
                // The dialog edits the validated profile in place. Cancelling returns before any
                // file is written, and the finally block still re-enables the inputs.
                using(var names=new ConnectionNamesDialog(profile))
                {
                    if(names.ShowDialog(this)!=DialogResult.OK)
                    {
                        _progress.Style=ProgressBarStyle.Continuous;
                        _status.Text="Установка отменена до записи файлов.";
                        return;
                    }
                }
                // The progress callback is called from the worker thread, so it posts status text
                // with BeginInvoke. A non-empty result means the install succeeded with a shortcut
                // warning.
                string shortcutWarning=await Task.Run(delegate{return engine.Install(bundle,profile,packagePassword,existingPassword,destination,delegate(string s){BeginInvoke((Action)delegate{_status.Text=s;});},true,local,newPassword);});
                LogEvent("installation",string.IsNullOrEmpty(shortcutWarning)?"success":"success-with-shortcut-warning");
                _progress.Style=ProgressBarStyle.Continuous;_progress.Value=100;_status.Text=string.IsNullOrEmpty(shortcutWarning)?"Установка завершена.":shortcutWarning;
                // _busy is cleared here because FormClosingHandler would otherwise cancel the
                // Close call below.
                _busy=false;
                if(!string.IsNullOrEmpty(shortcutWarning))MessageBox.Show(this,shortcutWarning,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
                if(launch)
                {
                    // A failed launch keeps the form open with the error shown and Save enabled,
                    // since the files are already in place.
                    try{Process.Start(Path.Combine(destination,SetupEngine.UserExecutable));}
                    catch(Exception ex){_status.Text="Установка завершена; запуск не выполнен: "+SafeMessage(ex);Log(ex);_save.Enabled=true;return;}
                }
                Close();
            }
            catch(Exception ex){_progress.Style=ProgressBarStyle.Continuous;_status.Text="Установка не выполнена: "+SafeMessage(ex);Log(ex);_save.Enabled=true;}
            finally{_busy=false;SetInputsEnabled(true);UpdateExistingState();}
        }
        /// <summary>
        /// Sets every input to the same state. After re-enabling, Install calls UpdateExistingState
        /// so the mode and password fields go back to what the folder allows.
        /// </summary>
        private void SetInputsEnabled(bool value){ _install.Enabled=_folder.Enabled=_browse.Enabled=_package.Enabled=_existing.Enabled=_portable.Enabled=_local.Enabled=_new.Enabled=_repeat.Enabled=_launch.Enabled=value; }
        /// <summary>
        /// A null exception gives a fixed text, and longer messages are cut, so a 300-character
        /// message shows its first 250.
        /// </summary>
        private static string SafeMessage(Exception ex){string message=ex==null?"Неизвестная ошибка.":ex.Message; return message.Length<=250?message:message.Substring(0,250);}
        private void Log(Exception ex)
        {
            // HResult is written as eight hex digits, so -2147024891 appears as 80070005.
            LogEvent("error",ex==null?"Unknown":ex.GetType().FullName+" HResult="+ex.HResult.ToString("X8")+" "+SafeMessage(ex));
        }
        private void LogEvent(string stage,string result)
        {
            // Each line carries a round-trip UTC timestamp and the OS and runtime versions. It
            // goes to the in-memory text for Save as well as to the file.
            string line=DateTime.UtcNow.ToString("o")+" setup 1.4.8.4 OS="+Environment.OSVersion+" CLR="+Environment.Version+" Stage="+stage+" Result="+result+"\r\n";
            _diagnostic+=line;
            try
            {
                string logFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelmeVia","RemoteUserSetup"); Directory.CreateDirectory(logFolder);
                string file=Path.Combine(logFolder,"setup.log");
                // Past 1048576 bytes, setup.log is moved to setup.log.1, replacing any older one,
                // so at most two log files exist.
                if(File.Exists(file)&&new FileInfo(file).Length>1048576L){string old=file+".1";if(File.Exists(old))File.Delete(old);File.Move(file,old);}
                File.AppendAllText(file,line,Encoding.UTF8);
            }catch{}
        }
        /// <summary>
        /// Writes only the lines of the latest attempt, because Install clears _diagnostic at its
        /// start.
        /// </summary>
        private void Save(object sender,EventArgs e){using(var d=new SaveFileDialog{Filter="Text files|*.txt",FileName="PelmeVia-Remote-User-Setup-diagnostics.txt"})if(d.ShowDialog(this)==DialogResult.OK)File.WriteAllText(d.FileName,_diagnostic,Encoding.UTF8);}
    }
    /// <summary>
    /// Modal dialog with one editable name per imported connection. Install continues only when it
    /// returns OK.
    /// </summary>
    internal sealed class ConnectionNamesDialog : Form
    {
        private readonly TransferDocument _document;
        private readonly TextBox[] _names;
        internal ConnectionNamesDialog(TransferDocument document)
        {
            // Height grows by 32 pixels per connection, capped at 720. Five connections give
            // 190+160=350; twenty would need 830, so they get 720 and the panel scrolls.
            _document=document;Text="Названия подключений";Width=620;Height=Math.Min(720,190+document.Connections.Count*32);MinimumSize=new Size(620,260);StartPosition=FormStartPosition.CenterParent;
            Controls.Add(new Label{Text="Проверь и при необходимости измени названия импортируемых подключений. Изменяется только название, до 200 символов.",Left=15,Top=12,Width=570,Height=35});
            var panel=new Panel{Left=15,Top=52,Width=570,Height=Height-130,AutoScroll=true,BorderStyle=BorderStyle.FixedSingle};Controls.Add(panel);
            _names=new TextBox[document.Connections.Count];
            for(int i=0;i<_names.Length;i++)
            {
                panel.Controls.Add(new Label{Left=8,Top=8+i*32,Width=160,Text="Подключение "+(i+1)+":"});
                var box=new TextBox{Left=172,Top=5+i*32,Width=370,Text=document.Connections[i].Name,MaxLength=200}; panel.Controls.Add(box);_names[i]=box;
            }
            var cancel=new Button{Text="Отмена",Left=410,Top=Height-75,Width=85,Anchor=AnchorStyles.Bottom|AnchorStyles.Right,DialogResult=DialogResult.Cancel};
            // Accept has no DialogResult of its own, so the dialog stays open until Accept sets
            // OK.
            var accept=new Button{Text="Продолжить",Left=500,Top=Height-75,Width=90,Anchor=AnchorStyles.Bottom|AnchorStyles.Right};accept.Click+=Accept;
            Controls.Add(cancel);Controls.Add(accept);AcceptButton=accept;CancelButton=cancel;
        }
        private void Accept(object sender,EventArgs e)
        {
            for(int i=0;i<_names.Length;i++)
            {
                // Names are trimmed first, so a name of only spaces counts as empty.
                string name=_names[i].Text.Trim();
                if(name.Length==0||name.Length>200)
                {
                    MessageBox.Show(this,"Название подключения должно содержать от 1 до 200 символов.",Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
                    _names[i].Focus(); return;
                }
                // Each valid name is written into the shared document before the next row is
                // checked. Rows before a rejected one therefore already hold their new names.
                _document.Connections[i].Name=name; ModelValidator.ValidateConnection(_document.Connections[i]);
            }
            DialogResult=DialogResult.OK;
        }
    }
}
