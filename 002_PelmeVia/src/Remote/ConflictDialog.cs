/*
 * Asks what to do with an imported connection whose name already exists. Each of the four buttons
 * stores its choice in ResultChoice and closes the dialog with OK.
 */
using System;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    internal sealed class ConflictDialog : Form
    {
        public enum Choice { Skip, Replace, Copy, Cancel }
        public Choice ResultChoice { get; private set; }
        public ConflictDialog(string name)
        {
            Text = "Конфликт импорта"; ClientSize = new System.Drawing.Size(525, 155); FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; Font = new System.Drawing.Font("Segoe UI", 9F);
            Ui.ApplyWindowIcon(this);
            Controls.Add(new Label { Text = "Подключение «" + name + "» уже существует. Выберите действие:", Left = 18, Top = 20, Width = 490, Height = 38 });
            Controls.Add(Ui.Button("Пропустить", 18, 85, 100, (_, __) => Set(Choice.Skip)));
            Controls.Add(Ui.Button("Заменить", 128, 85, 100, (_, __) => Set(Choice.Replace)));
            Controls.Add(Ui.Button("Создать копию", 238, 85, 120, (_, __) => Set(Choice.Copy)));
            Controls.Add(Ui.Button("Отмена импорта", 368, 85, 135, (_, __) => Set(Choice.Cancel)));
        }
        /// <summary>
        /// Every button leads here, so OK always means ResultChoice was set. Closing the window by
        /// other means leaves the default Skip, with DialogResult Cancel.
        /// </summary>
        private void Set(Choice choice) { ResultChoice = choice; DialogResult = DialogResult.OK; }
    }
}
