/*
 * Starts the application in one of two modes. With "--cleanup-rdp" and three more arguments it
 * only runs CredentialService's delayed cleanup and exits, with no UI and no instance check.
 * Otherwise a named mutex keeps to one instance, then come the licence check, recovery of
 * abandoned cleanups, and creating or unlocking the vault. The store, document and master password
 * are then handed to MainForm.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace PelmeVia.Remote
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Exactly four arguments select the cleanup mode; any other count starts the normal
            // UI.
            if (args.Length == 4 && string.Equals(args[0], "--cleanup-rdp", StringComparison.OrdinalIgnoreCase))
            {
                int delaySeconds;
                // A non-numeric delay falls back to 20 seconds.
                if (!int.TryParse(args[3], out delaySeconds))
                {
                    delaySeconds = 20;
                }
                CredentialService.CleanupAfterDelay(args[1], args[2], delaySeconds);
                return;
            }
            bool createdNew;
            // createdNew is false when another process already holds a mutex with this name, and
            // this instance then just reports that and exits.
            using (Mutex instanceMutex = new Mutex(true, AppInfo.MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show(
                        PelmeVia.Licensing.LanguageManager.Translate("PelmeVia Remote уже запущен."),
                        "PelmeVia Remote",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                PelmeVia.Licensing.LanguageManager.Initialize();
                if (!PelmeVia.Licensing.LicenseGate.Ensure(
                        "pelmevia-remote",
                        "PelmeVia Remote",
                        "full"))
                {
                    return;
                }

                try
                {
                    CredentialService.RecoverAbandonedCleanups();
                    VaultStore store = new VaultStore();
                    VaultDocument document;
                    string password;
                    // On first run a master password is chosen and an empty vault is saved at
                    // once, so the next start takes the unlock path.
                    if (!store.Exists)
                    {
                        using (PasswordDialog dialog = PasswordDialog.CreateMasterPassword())
                        {
                            if (dialog.ShowDialog() != DialogResult.OK) return;
                            password = dialog.PasswordValue;
                        }
                        document = new VaultDocument();
                        store.Save(document, password);
                    }
                    else
                    {
                        document = Unlock(store, out password);
                        if (document == null) return;
                    }
                    Application.Run(new MainForm(
                        store,
                        document,
                        password,
                        false));
                }
                catch (Exception exc) { Ui.Error(null, exc); }
                // Keeps the mutex referenced until the message loop has ended.
                GC.KeepAlive(instanceMutex);
            }
        }

        /// <summary>
        /// Prompts until the vault loads or the user cancels. Cancel returns null, and password is
        /// set only after a successful load.
        /// </summary>
        private static VaultDocument Unlock(VaultStore store, out string password)
        {
            password = null;
            int attempts = 0;
            for (;;)
            {
                using (PasswordDialog dialog = PasswordDialog.Unlock())
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return null;
                    try
                    {
                        bool restored;
                        VaultDocument document = store.Load(dialog.PasswordValue, out restored);
                        password = dialog.PasswordValue;
                        // restored is set by Load when it opened the backup copy instead of the
                        // main file, and the user is warned.
                        if (restored)
                            MessageBox.Show(
                                PelmeVia.Licensing.LanguageManager.Translate(
                                    "Основной файл повреждён; открыта зашифрованная резервная копия."),
                                "PelmeVia Remote",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                        return document;
                    }
                    catch (Exception exc)
                    {
                        attempts++;
                        Ui.Error(null, exc);
                        if (attempts >= 3)
                        {
                            // No delay for the first two failures, then 2, 4, 8 and 16 seconds.
                            // From the seventh failure on, 1 << 5 gives 32, capped to 30 seconds.
                            int delay = Math.Min(30, 1 << Math.Min(5, attempts - 2));
                            Thread.Sleep(delay * 1000);
                        }
                    }
                }
            }
        }
    }
}
