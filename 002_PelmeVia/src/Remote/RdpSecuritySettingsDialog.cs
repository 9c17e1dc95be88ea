/*
 * The common RDP certificate-check mode for all connections: with the box ticked mstsc warns when
 * the server's certificate fails verification. WarnOnCertificateErrors holds the choice; callers
 * read it only after OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    internal sealed class RdpSecuritySettingsDialog : Form
    {
        private readonly CheckBox _warn;
        public bool WarnOnCertificateErrors { get { return _warn.Checked; } }
        public RdpSecuritySettingsDialog(bool warnOnCertificateErrors)
        {
            Text = "Настройки RDP"; ClientSize = new Size(520, 165); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; Font = new Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);
            _warn = new CheckBox { Text = "Предупреждать об ошибках сертификата сервера RDP", Left = 18, Top = 18, Width = 485, Checked = warnOnCertificateErrors };
            Controls.Add(_warn);
            Controls.Add(new Label { Text = "Режим общий для всех подключений. Если флажок снят, подключение выполняется без предупреждения о недоверенном или просроченном сертификате сервера.", Left = 36, Top = 46, Width = 467, Height = 50 });
            Button ok = Ui.Button("Сохранить", 293, 118, 100, delegate { DialogResult = DialogResult.OK; });
            Button cancel = Ui.Button("Отмена", 403, 118, 100, delegate { DialogResult = DialogResult.Cancel; });
            Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
        }
    }
}
