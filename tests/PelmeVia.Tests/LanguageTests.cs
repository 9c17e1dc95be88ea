/*
 * Tests for the Admin edition's LanguageManager and WindowPlacementStore, with each static Folder
 * pointed at a new temp directory so that a choice written by one test is not read by another. The
 * first test covers the English table for whole keys, composed messages and unknown text. The
 * second drives the language picker inside MainForm and checks that open controls are retranslated
 * and that the choice persists in language.txt. The third checks that a window's bounds are stored
 * and restored, and that an off-screen position is brought back. The tests call Initialize after
 * each change of Folder so that the choice in the new folder is read.
 */
extern alias Admin;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Language = Admin::PelmeVia.Licensing.LanguageManager;
using Placement = Admin::PelmeVia.Licensing.WindowPlacementStore;

namespace PelmeVia.Tests
{
    public class LanguageTests
    {
        /// <summary>
        /// Makes an empty directory with a GUID in "N" format (32 hex digits, no hyphens) in its
        /// name, so every call gets its own settings folder; these folders are not deleted
        /// afterwards.
        /// </summary>
        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pelmevia-language-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void EnglishTableTranslatesKeysMessagesAndComposedTextAndLeavesUnknownText()
        {
            // Writing "en" into language.txt before Initialize is what selects English here.
            Language.Folder = NewFolder();
            File.WriteAllText(Path.Combine(Language.Folder, "language.txt"), "en");
            Language.Initialize();
            Assert.Equal("Cancel", Language.T("Отмена"));
            // Text without an entry comes back unchanged rather than empty or as an error.
            Assert.Equal("Нечто без перевода", Language.Translate("Нечто без перевода"));
            // The number is concatenated into the message at run time, so Translate must match the
            // sentence with any number in it. The next line shows that T does not do this and
            // returns the same composed text untranslated.
            Assert.Equal("Minimum password length: 8 characters.", Language.Translate("Минимальная длина пароля: " + 8 + " символов."));
            Assert.Equal("Минимальная длина пароля: 8 символов.", Language.T("Минимальная длина пароля: 8 символов."));
            // The known first line is translated, and the path after the line break is kept as it
            // was.
            Assert.Equal("The file already exists. Replace it?\r\nC:\\x.zip", Language.Translate("Файл уже существует. Заменить его?\r\nC:\\x.zip"));
            Assert.Equal("For showing the saved password, enter the administrator master password again.",
                Language.Translate("Для показа сохранённого пароля повторно введите мастер-пароль администратора."));
            // Only the part before the dash is translated; the connection name after it stays as
            // written.
            Assert.Equal("Connection — Склад", Language.Translate("Подключение — Склад"));
            // A fresh folder has no language.txt, and after Initialize the text is Russian again,
            // so the choice comes from the folder and not from memory.
            Language.Folder = NewFolder();
            Language.Initialize();
            Assert.Equal("Отмена", Language.T("Отмена"));
        }

        [Fact]
        public void PickerInTheAdminWindowSwitchesToEnglishKeepsTheChoiceAndSwitchesBack()
        {
            // chosen keeps the first folder so the test can return to it later; placements also go
            // to a new folder so the form's saved bounds stay out of shared settings.
            string chosen = Language.Folder = NewFolder();
            Placement.Folder = NewFolder();
            Language.Initialize();
            string data = NewFolder();
            // MainForm needs a store and a document that has already been saved with the password
            // it is given.
            var store = new Admin::PelmeVia.Remote.VaultStore("test.vault", data);
            var document = new Admin::PelmeVia.Remote.VaultDocument();
            store.Save(document, "password-1");
            using (var form = new Admin::PelmeVia.Remote.MainForm(store, document, "password-1", false))
            {
                form.Show();
                // Initialize is called again with the form open; the later steps rely on an open
                // form following each Initialize.
                Language.Initialize();
                // The picker must be the single child of the host named PelmeViaLanguageHost;
                // Single fails the test on zero or several matches.
                Control host = form.Controls.Find("PelmeViaLanguageHost", true).Single();
                var picker = (ComboBox)host.Controls.Cast<Control>().Single();
                Control lockButton = form.Controls.Find("LockApplicationButton", true).Single();
                ListView list = form.Controls.OfType<ListView>().Single();
                Assert.Equal("Заблокировать", lockButton.Text);

                // As the asserts show, index 1 is English and index 0 is Russian; setting it
                // retranslates the controls that already exist at once.
                picker.SelectedIndex = 1;
                Assert.Equal("Lock", lockButton.Text);
                Assert.Equal("Server", list.Columns["server"].Text);
                // Only the start is checked, because the vault part of the status text changes,
                // while the counts of 0 must survive translation.
                Assert.StartsWith("Connections: 0   |   WireGuard: 0 active   |   Vault: ", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);

                // Another setting folder has no choice (Russian); the first one kept English.
                Language.Folder = NewFolder();
                // The picker follows Initialize back to index 0 in the folder without a choice.
                Language.Initialize();
                Assert.Equal(0, picker.SelectedIndex);
                Assert.Equal("Заблокировать", lockButton.Text);
                // Returning to the first folder brings English back, so the choice was written to
                // that folder's language.txt.
                Language.Folder = chosen;
                Language.Initialize();
                Assert.Equal(1, picker.SelectedIndex);
                Assert.Equal("Server", list.Columns["server"].Text);

                picker.SelectedIndex = 0;
                Assert.Equal("Заблокировать", lockButton.Text);
                Assert.Equal("Сервер", list.Columns["server"].Text);
                // Switching back writes "ru" explicitly instead of removing the file.
                Assert.Equal("ru", File.ReadAllText(Path.Combine(chosen, "language.txt")));
                form.Close();
            }
        }

        [Fact]
        public void WindowPlacementIsKeptAndAnOffScreenOneIsPulledBackOnScreen()
        {
            // Placements are kept under the key "test.window" in this fresh folder, so the first
            // open has nothing stored.
            Placement.Folder = NewFolder();
            // Each call builds a new form and attaches it before Show, so stored bounds can
            // replace the CenterScreen position.
            Func<Form> open = () =>
            {
                var form = new Form { StartPosition = FormStartPosition.CenterScreen };
                Placement.Attach(form, "test.window");
                form.Show();
                return form;
            };
            using (Form form = open())
            {
                // These bounds are stored on Close and must come back exactly on the next open.
                form.Bounds = new Rectangle(70, 80, 500, 400);
                form.Close();
            }
            using (Form form = open())
            {
                Assert.Equal(new Rectangle(70, 80, 500, 400), form.Bounds);
                // A position far outside any screen is stored, to be corrected on the next open.
                form.Bounds = new Rectangle(-4000, 5000, 500, 400);
                form.Close();
            }
            using (Form form = open())
            {
                // The restored window lies fully inside the primary working area while keeping its
                // 500 x 400 size; the bounds text is the failure message.
                Assert.True(Screen.PrimaryScreen.WorkingArea.Contains(form.Bounds), form.Bounds.ToString());
                Assert.Equal(new Size(500, 400), form.Size);
                form.Close();
            }
        }
    }
}
