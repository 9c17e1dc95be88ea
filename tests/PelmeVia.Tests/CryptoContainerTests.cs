/*
 * Checks the password-based container by sealing and opening a small JSON payload. The output
 * starts with the 8-byte ASCII magic, even empty input seals to at least 80 bytes, and opening
 * returns the exact input bytes. A wrong password, a different context or a single flipped bit
 * raise UnauthorizedAccessException. A wrong magic or a too-short buffer raise
 * InvalidDataException instead, so malformed input is told apart from failed authentication.
 */
extern alias User;
using System;
using System.IO;
using System.Text;
using Xunit;
using Crypto = User::PelmeVia.Remote.CryptoContainer;

namespace PelmeVia.Tests
{
    public class CryptoContainerTests
    {
        const string Magic = "LSRVLT01", Context = "PelmeVia.Remote.Vault.v1";

        [Fact]
        public void RoundTripsAndRefusesWrongPasswordChangedByteMagicAndContext()
        {
            byte[] plain = Encoding.UTF8.GetBytes("{\"Connections\":[]}");
            byte[] sealedBytes = Crypto.Encrypt(plain, "пароль-1", Magic, Context);
            Assert.Equal(Magic, Encoding.ASCII.GetString(sealedBytes, 0, 8));
            // Even an empty plaintext carries at least 80 bytes of fixed overhead.
            Assert.True(Crypto.Encrypt(new byte[0], "x", Magic, Context).Length >= 80);
            Assert.Equal(plain, Crypto.Decrypt(sealedBytes, "пароль-1", Magic, Context));
            Assert.Throws<UnauthorizedAccessException>(() => Crypto.Decrypt(sealedBytes, "пароль-2", Magic, Context));
            Assert.Throws<UnauthorizedAccessException>(() => Crypto.Decrypt(sealedBytes, "пароль-1", Magic, "PelmeVia.Remote.Transfer.v1"));
            // Flips one bit every 29 bytes from offset 20 to the end, sampling positions across
            // the whole sealed message. Each changed copy must fail to open.
            for (int index = 20; index < sealedBytes.Length; index += 29)
            {
                byte[] changed = (byte[])sealedBytes.Clone();
                changed[index] ^= 1;
                Assert.Throws<UnauthorizedAccessException>(() => Crypto.Decrypt(changed, "пароль-1", Magic, Context));
            }
            Assert.Throws<InvalidDataException>(() => Crypto.Decrypt(sealedBytes, "пароль-1", "LSRMPK01", Context));
            // A 20-byte buffer is rejected as malformed rather than as a wrong password.
            Assert.Throws<InvalidDataException>(() => Crypto.Decrypt(new byte[20], "пароль-1", Magic, Context));
        }
    }
}
