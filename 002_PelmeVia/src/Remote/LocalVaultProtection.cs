/*
 * Wraps an already encrypted vault, together with its password, in a Windows DPAPI blob for the
 * current user. Extra entropy taken from the machine id ties the blob to this PC. Protect builds
 * an inner record holding the version, the two lengths, the password bytes and the vault, seals
 * it, then prefixes a magic tag, the version and the blob length. Unprotect checks and reverses
 * each layer. Every temporary buffer is wiped in finally blocks. Each outcome is written to a
 * size-capped log.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PelmeVia.Remote
{
    internal static class LocalVaultProtection
    {
        private const string MagicText = "LSRLOC01";
        private const int Version = 1;
        /// <summary>
        /// Caps the inner vault at 64 MiB; Unprotect allows the sealed blob up to 1 MiB more than
        /// this.
        /// </summary>
        private const int MaxInnerBytes = 64 * 1024 * 1024;
        private const int MaxPasswordBytes = 8192;
        private const long MaxLogBytes = 1024 * 1024;

        /// <summary>
        /// A cheap format test, not a decryption: only the first 8 bytes are compared with the
        /// magic tag.
        /// </summary>
        public static bool IsLocal(byte[] package)
        {
            if (package == null || package.Length < 8) return false;
            byte[] magic = Encoding.ASCII.GetBytes(MagicText);
            try
            {
                int diff = 0;
                // Compares every byte with OR of XORs instead of stopping at the first mismatch.
                // The length check above keeps the indexes in range, because the tag is 8 ASCII
                // bytes.
                for (int i = 0; i < magic.Length; i++) diff |= package[i] ^ magic[i];
                return diff == 0;
            }
            finally { CryptoContainer.Clear(magic); }
        }

        public static byte[] Protect(byte[] encryptedVault, string password)
        {
            // Inputs under 80 bytes are refused here and again in Unprotect, so both sides use the
            // same range.
            if (encryptedVault == null || encryptedVault.Length < 80 || encryptedVault.Length > MaxInnerBytes)
                throw new InvalidDataException("Внутреннее защищённое хранилище имеет неверный размер.");
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Пароль не задан.", "password");
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password), plaintext = null, entropy = null, dpapi = null;
            try
            {
                if (passwordBytes.Length > MaxPasswordBytes) throw new ArgumentException("Пароль слишком длинный.", "password");
                using (MemoryStream output = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8))
                {
                    // Inner layout is three Int32 fields (12 bytes), then the password, then the
                    // vault. A 44-byte password and a 100-byte vault give 12 + 44 + 100 = 156
                    // bytes.
                    writer.Write(Version);
                    writer.Write(passwordBytes.Length);
                    writer.Write(encryptedVault.Length);
                    writer.Write(passwordBytes);
                    writer.Write(encryptedVault);
                    writer.Flush();
                    plaintext = output.ToArray();
                }
                entropy = MachineEntropy();
                // CurrentUser scope plus the machine entropy means the blob opens only under the
                // same Windows account on the same PC.
                dpapi = ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
                using (MemoryStream output = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8))
                {
                    // Outer layout: 8-byte tag, Int32 version, Int32 blob length, then the blob.
                    writer.Write(Encoding.ASCII.GetBytes(MagicText));
                    writer.Write(Version);
                    writer.Write(dpapi.Length);
                    writer.Write(dpapi);
                    writer.Flush();
                    Log("Protect", "OK");
                    return output.ToArray();
                }
            }
            catch (Exception ex) { Log("Protect", ex.GetType().Name); throw; }
            finally { CryptoContainer.Clear(passwordBytes); CryptoContainer.Clear(plaintext); CryptoContainer.Clear(entropy); CryptoContainer.Clear(dpapi); }
        }

        public static byte[] Unprotect(byte[] package, out string password)
        {
            password = null;
            // Rejects foreign files before anything is parsed, with a different message than the
            // corruption errors.
            if (!IsLocal(package)) throw new InvalidDataException("Файл не является локальным хранилищем PelmeVia Remote.");
            byte[] wrapped = null, entropy = null, plaintext = null, passwordBytes = null;
            try
            {
                using (MemoryStream input = new MemoryStream(package, false))
                using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
                {
                    byte[] magic = reader.ReadBytes(MagicText.Length);
                    int version = reader.ReadInt32();
                    int wrappedLength = reader.ReadInt32();
                    // The length must exactly equal the bytes left after the 16-byte header, so
                    // both truncated and padded files fail.
                    if (magic.Length != MagicText.Length || version != Version || wrappedLength < 16 || wrappedLength > MaxInnerBytes + 1048576 || wrappedLength != input.Length - input.Position)
                        throw new InvalidDataException("Локальное хранилище повреждено.");
                    wrapped = reader.ReadBytes(wrappedLength);
                    if (wrapped.Length != wrappedLength) throw new InvalidDataException("Локальное хранилище повреждено.");
                }
                entropy = MachineEntropy();
                // A DPAPI failure, which happens for example under another account, is reported as
                // an unavailable store rather than a corrupt one.
                try { plaintext = ProtectedData.Unprotect(wrapped, entropy, DataProtectionScope.CurrentUser); }
                catch (CryptographicException ex) { throw LocalUnavailable(ex); }
                using (MemoryStream input = new MemoryStream(plaintext, false))
                using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
                {
                    int version = reader.ReadInt32();
                    int passwordLength = reader.ReadInt32();
                    int vaultLength = reader.ReadInt32();
                    // Cross-checks the inner header: 12 plus both lengths must equal the whole
                    // plaintext, as in the 156-byte example in Protect.
                    if (version != Version || passwordLength < 1 || passwordLength > MaxPasswordBytes || vaultLength < 80 || vaultLength > MaxInnerBytes || 12L + passwordLength + vaultLength != input.Length)
                        throw new InvalidDataException("Локальное хранилище повреждено.");
                    passwordBytes = reader.ReadBytes(passwordLength);
                    byte[] vault = reader.ReadBytes(vaultLength);
                    if (passwordBytes.Length != passwordLength || vault.Length != vaultLength)
                    {
                        CryptoContainer.Clear(vault);
                        throw new InvalidDataException("Локальное хранилище повреждено.");
                    }
                    // The password comes back as an immutable string, which the finally block
                    // cannot wipe; only its byte copy is cleared.
                    password = Encoding.UTF8.GetString(passwordBytes);
                    Log("Unprotect", "OK");
                    return vault;
                }
            }
            catch (EndOfStreamException ex) { Log("Unprotect", "InvalidData"); throw new InvalidDataException("Локальное хранилище повреждено.", ex); }
            catch (Exception ex) { Log("Unprotect", ex.GetType().Name); throw; }
            finally { CryptoContainer.Clear(wrapped); CryptoContainer.Clear(entropy); CryptoContainer.Clear(plaintext); CryptoContainer.Clear(passwordBytes); }
        }

        /// <summary>
        /// Produces 32 random bytes, Base64 encoded: a 44-character password.
        /// </summary>
        public static string NewPassword()
        {
            byte[] random = new byte[32];
            try { using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random); return Convert.ToBase64String(random); }
            finally { CryptoContainer.Clear(random); }
        }

        /// <summary>
        /// Never throws, because any I/O failure is swallowed, so calls inside catch blocks cannot
        /// hide the original exception.
        /// </summary>
        internal static void Log(string stage, string result)
        {
            try
            {
                string safeStage = SafeLogPart(stage), safeResult = SafeLogPart(result);
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "Remote");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "local-vault.log");
                string temp = path + ".tmp";
                // Once the log exceeds 1 MiB it is replaced in place by a file holding a single
                // rotation line, so old entries are dropped.
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                {
                    File.WriteAllText(temp, DateTime.UtcNow.ToString("o") + " LocalVault LogRotated\r\n", Encoding.UTF8);
                    File.Replace(temp, path, null, true);
                }
                File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " Remote=" + AppInfo.Version + " OS=" + Environment.OSVersion + " CLR=" + Environment.Version + " LocalVault " + safeStage + " " + safeResult + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Keeps only letters, digits, '_' and '-', capped at 200 characters. An input such as "a
        /// b\r\n" becomes "ab", and an empty result becomes "Unknown".
        /// </summary>
        internal static string SafeLogPart(string value)
        {
            if (string.IsNullOrEmpty(value)) return "Unknown";
            StringBuilder builder = new StringBuilder();
            foreach (char ch in value) if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-') builder.Append(ch);
            if (builder.Length == 0) builder.Append("Unknown");
            return builder.ToString(0, Math.Min(200, builder.Length));
        }

        /// <summary>
        /// Missing or unreadable machine id raises the same unavailable-store error, so neither
        /// Protect nor Unprotect can run without it.
        /// </summary>
        private static byte[] MachineEntropy()
        {
            string machine;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                    machine = key == null ? null : key.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) { throw LocalUnavailable(ex); }
            if (string.IsNullOrWhiteSpace(machine)) throw LocalUnavailable(null);
            // The id is trimmed and prefixed with a fixed label. Protect and Unprotect therefore
            // derive identical entropy on the same PC.
            return Encoding.UTF8.GetBytes("PelmeVia.Remote.LocalVault.v1|" + machine.Trim());
        }

        private static InvalidOperationException LocalUnavailable(Exception inner)
        {
            return new InvalidOperationException("Локальное хранилище недоступно для этой учётной записи Windows или этого ПК. Откройте его в исходной учётной записи на прежнем ПК либо установите User в ДРУГУЮ папку и импортируйте исходный профиль с его паролем. Данные не изменены.", inner);
        }
    }
}
