/*
 * Persists a LicenseState as DPAPI-protected JSON in one of two layouts, chosen by the
 * constructor. The licensing constructors keep one file per scope under ProgramData, falling back
 * to the user's local application data when that folder is not writable, with machine-scope
 * protection. ForFreeUpdates keeps a per-user file for each product and edition, protected for the
 * current user. Load and Save resolve StatePath on every call and use the same entropy and scope,
 * so a file written under one configuration does not unprotect under another's entropy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PelmeVia.Licensing
{
    sealed class LicenseStateStore
    {
        readonly DataProtectionScope protectionScope = DataProtectionScope.LocalMachine;
        /// <summary>
        /// The entropy is mixed into DPAPI protection; Unprotect with different entropy fails, and
        /// Load turns that failure into null.
        /// </summary>
        readonly byte[] entropy;
        readonly string stateFileName;
        /// <summary>
        /// Only the free-updates constructor sets this, and when it is set, StatePath and Save use
        /// the per-user layout.
        /// </summary>
        readonly string userUpdateDirectory;

        LicenseStateStore(string productId, string edition, string testRoot)
        {
            string[] identifiers = { productId, edition };
            foreach (string value in identifiers)
            {
                // Each identifier must be 1–100 characters of lowercase letters, digits, '-' or
                // '_', which keeps it usable as a single directory name; values such as "Pro" or
                // "a/b" are rejected.
                if (string.IsNullOrEmpty(value) || value.Length > 100 ||
                    value.Any(c => !((c >= 'a' && c <= 'z') ||
                        (c >= '0' && c <= '9') || c == '-' || c == '_')))
                    throw new ArgumentException(
                        "Некорректный идентификатор проверки обновлений.");
            }
            // When testRoot is given, it replaces the local application data folder as the base
            // directory.
            userUpdateDirectory = Path.Combine(
                testRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelmeVia", "Updates", "State", productId, edition);
            stateFileName = "update-state.dat";
            entropy = Encoding.UTF8.GetBytes(
                "PelmeVia.FreeUpdates.v1:" + productId + ":" + edition);
            // Non-administrative users cannot repair a LocalMachine-protected file.
            protectionScope = DataProtectionScope.CurrentUser;
        }

        /// <summary>Desktop-user state used for notifications and user-only update repair.</summary>
        internal static LicenseStateStore ForFreeUpdates(
            string productId,
            string edition,
            string testRoot = null)
        {
            return new LicenseStateStore(productId, edition, testRoot);
        }

        public LicenseStateStore() : this("admin-suite") { }

        /// <summary>Stores licensing and update-repair state separately for each product.</summary>
        public LicenseStateStore(string scope)
        {
            // Any scope other than "lsadmin" (in any letter case), including null, maps to
            // "admin-suite". For example, "LSADMIN" gives lsadmin.license and "other" gives
            // admin-suite.license; this constructor keeps LocalMachine protection.
            string normalizedScope = string.Equals(
                scope, "lsadmin", StringComparison.OrdinalIgnoreCase)
                ? "lsadmin" : "admin-suite";
            stateFileName = normalizedScope + ".license";
            entropy = Encoding.UTF8.GetBytes(
                normalizedScope == "admin-suite"
                ? "PelmeVia.AdminSuite.Licensing.v1"
                : "PelmeVia.LSAdmin.Licensing.v1");
        }

        public string StatePath
        {
            get
            {
                // In free-updates mode the path is returned without creating the directory; Save
                // creates it.
                if (userUpdateDirectory != null)
                    return Path.Combine(userUpdateDirectory, stateFileName);
                string root = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                string directory = Path.Combine(root, "PelmeVia", "Licensing");
                try
                {
                    // Writability of the shared folder is tested by creating and deleting a
                    // uniquely named empty file. Any failure falls back to the per-user folder, so
                    // the chosen location can differ between users or between calls.
                    Directory.CreateDirectory(directory);
                    string probe = Path.Combine(
                        directory, ".write-test-" + Guid.NewGuid().ToString("N"));
                    File.WriteAllBytes(probe, new byte[0]);
                    File.Delete(probe);
                }
                catch
                {
                    root = Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData);
                    directory = Path.Combine(root, "PelmeVia", "Licensing");
                    Directory.CreateDirectory(directory);
                }
                return Path.Combine(directory, stateFileName);
            }
        }

        public LicenseState Load()
        {
            string path = StatePath;
            // A missing file means there is no stored state, which gives the same result as a
            // corrupt file.
            if (!File.Exists(path)) return null;
            try
            {
                byte[] encrypted = File.ReadAllBytes(path);
                byte[] raw = ProtectedData.Unprotect(encrypted, entropy, protectionScope);
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var state = serializer.Deserialize<LicenseState>(Encoding.UTF8.GetString(raw));
                // The plaintext buffer is zeroed once it has been deserialized.
                Array.Clear(raw, 0, raw.Length);
                // JSON that holds null dictionaries would leave these fields null, so they are
                // replaced with empty case-insensitive dictionaries.
                if (state != null && state.Tokens == null)
                    state.Tokens = new System.Collections.Generic.Dictionary<string, string>(
                        StringComparer.OrdinalIgnoreCase);
                if (state != null && state.LastUpdateChecks == null)
                    state.LastUpdateChecks =
                        new System.Collections.Generic.Dictionary<string, string>(
                            StringComparer.OrdinalIgnoreCase);
                return state;
            }
            catch
            {
                // A corrupted local state is recoverable through a fresh trial
                // or a new activation for this exact machine.
                return null;
            }
        }

        public void Save(LicenseState state)
        {
            string path = StatePath;
            if (userUpdateDirectory != null)
                Directory.CreateDirectory(userUpdateDirectory);
            // A uniquely named temp file beside the target lets the new content be written
            // completely before it takes the target's place.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            byte[] raw = Encoding.UTF8.GetBytes(serializer.Serialize(state));
            byte[] encrypted = ProtectedData.Protect(raw, entropy, protectionScope);
            try
            {
                File.WriteAllBytes(temp, encrypted);
                // File.Replace swaps in the new file and keeps the previous one as ".bak"; on the
                // first save, the temp file is simply moved into place.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
                else File.Move(temp, path);
            }
            finally
            {
                Array.Clear(raw, 0, raw.Length);
                Array.Clear(encrypted, 0, encrypted.Length);
                // Both buffers are cleared, and the temp file is removed if the replace or move
                // did not consume it.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
