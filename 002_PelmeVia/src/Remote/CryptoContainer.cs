/*
 * Encrypts and decrypts byte arrays under a password. Encrypt fills a 64-byte header with the
 * magic, version, iteration count and fresh random salt and nonce. Decrypt checks a stored header
 * and copies it out. Both hand the header to Run, which takes the salt, nonce and iteration count
 * from it and derives a 32-byte key with PBKDF2. Run then runs AES-GCM with the header plus the
 * context string as associated data. Decryption succeeds only when the caller passes the same
 * password, magic and context used for encryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace PelmeVia.Remote
{
    /// <summary>
    /// Password-based authenticated encryption of the vault and of profile packages. Layout:
    /// magic (8 ASCII bytes), format version, PBKDF2-SHA256 iteration count, salt, nonce, then the
    /// AES-256-GCM ciphertext with its tag. The header and the context are bound in as associated
    /// data, so a wrong password or any changed byte fails authentication.
    /// </summary>
    internal static class CryptoContainer
    {
        const int FormatVersion = 1;
        const int Iterations = 100000;
        const int SaltBytes = 32;
        const int NonceBytes = 16;
        const int TagBytes = 16;
        /// <summary>
        /// 8+4+4+32+16 = 64 bytes: magic at 0–7, version at 8–11, iterations at 12–15, salt at
        /// 16–47, nonce at 48–63.
        /// </summary>
        const int HeaderBytes = 8 + 4 + 4 + SaltBytes + NonceBytes;

        public static byte[] Encrypt(byte[] plain, string password, string magic, string context)
        {
            if (plain == null) throw new ArgumentNullException("plain");
            byte[] header = new byte[HeaderBytes];
            MagicBytes(magic).CopyTo(header, 0);
            // BitConverter writes in machine byte order, and Decrypt reads the value back with
            // BitConverter.
            BitConverter.GetBytes(FormatVersion).CopyTo(header, 8);
            BitConverter.GetBytes(Iterations).CopyTo(header, 12);
            // One call fills both the salt and the nonce, bytes 16 through 63.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(header, 16, SaltBytes + NonceBytes);
            // An empty plaintext still yields a 16-byte body, which is the tag alone.
            byte[] body = Run(true, header, plain, 0, plain.Length, password, context);
            byte[] result = new byte[HeaderBytes + body.Length];
            header.CopyTo(result, 0);
            body.CopyTo(result, HeaderBytes);
            // The body has been copied into the result, so the intermediate buffer is wiped.
            Clear(body);
            return result;
        }

        public static byte[] Decrypt(byte[] data, string password, string magic, string context)
        {
            byte[] expected = MagicBytes(magic);
            // 80 bytes is the smallest valid container, the size an empty plaintext produces.
            if (data == null || data.Length < HeaderBytes + TagBytes) throw new InvalidDataException("Контейнер повреждён или имеет неверный формат.");
            for (int i = 0; i < expected.Length; i++)
                if (data[i] != expected[i]) throw new InvalidDataException("Контейнер имеет неверный формат.");
            int version = BitConverter.ToInt32(data, 8), iterations = BitConverter.ToInt32(data, 12);
            // Bounding the count limits how much PBKDF2 work a crafted file can demand.
            if (version != FormatVersion || iterations < 10000 || iterations > 10000000) throw new InvalidDataException("Неподдерживаемая версия контейнера.");
            byte[] header = new byte[HeaderBytes];
            Buffer.BlockCopy(data, 0, header, 0, HeaderBytes);
            // GCM reports a tag mismatch from DoFinal as InvalidCipherTextException, which becomes
            // the password-or-tampering error.
            try { return Run(false, header, data, HeaderBytes, data.Length - HeaderBytes, password, context); }
            catch (InvalidCipherTextException) { throw new UnauthorizedAccessException("Неверный пароль либо данные были изменены."); }
        }

        public static void Clear(byte[] buffer)
        {
            if (buffer != null) Array.Clear(buffer, 0, buffer.Length);
        }

        static byte[] Run(bool encrypt, byte[] header, byte[] input, int offset, int length, string password, string context)
        {
            if (password == null) throw new ArgumentNullException("password");
            byte[] salt = new byte[SaltBytes], nonce = new byte[NonceBytes];
            Buffer.BlockCopy(header, 16, salt, 0, SaltBytes);
            Buffer.BlockCopy(header, 16 + SaltBytes, nonce, 0, NonceBytes);
            byte[] key;
            // Encrypt's header holds 100000; during Decrypt the count comes from the file.
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, BitConverter.ToInt32(header, 12), HashAlgorithmName.SHA256)) key = kdf.GetBytes(32);
            // A null context and an empty context give the same associated data.
            byte[] contextBytes = Encoding.UTF8.GetBytes(context ?? string.Empty);
            byte[] associated = new byte[header.Length + contextBytes.Length];
            header.CopyTo(associated, 0);
            contextBytes.CopyTo(associated, header.Length);
            try
            {
                var cipher = new GcmBlockCipher(new AesEngine());
                cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), TagBytes * 8, nonce, associated));
                // The output is sized as plaintext plus 16 tag bytes when encrypting, or
                // ciphertext minus the tag when decrypting.
                byte[] output = new byte[cipher.GetOutputSize(length)];
                int written = cipher.ProcessBytes(input, offset, length, output, 0);
                written += cipher.DoFinal(output, written);
                // When the estimate was exact, the buffer is returned without a second copy.
                if (written == output.Length) return output;
                byte[] exact = new byte[written];
                Buffer.BlockCopy(output, 0, exact, 0, written);
                Clear(output);
                return exact;
            }
            finally { Clear(key); }
        }

        static byte[] MagicBytes(string magic)
        {
            // The check counts characters, and ASCII encoding turns each character into one byte,
            // giving the 8-byte field.
            if (magic == null || magic.Length != 8) throw new ArgumentException("Сигнатура контейнера должна состоять из 8 символов.", "magic");
            return Encoding.ASCII.GetBytes(magic);
        }
    }
}
