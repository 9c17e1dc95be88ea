/*
 * Creates X25519 key pairs, or derives the public key from a stored private key, and hands both
 * back as Base64 text. The raw byte arrays are zeroed once they have been encoded.
 */
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace PelmeVia.Remote
{
    internal static class WireGuardKeys
    {
        public static void Generate(out string privateKey, out string publicKey)
        {
            var privateParameters = new X25519PrivateKeyParameters(new SecureRandom());
            X25519PublicKeyParameters publicParameters = privateParameters.GeneratePublicKey();
            byte[] privateBytes = privateParameters.GetEncoded();
            byte[] publicBytes = publicParameters.GetEncoded();
            // The zeroing runs in finally, so both raw arrays are cleared even if encoding throws.
            try
            {
                privateKey = Convert.ToBase64String(privateBytes);
                publicKey = Convert.ToBase64String(publicBytes);
            }
            finally
            {
                Array.Clear(privateBytes, 0, privateBytes.Length);
                Array.Clear(publicBytes, 0, publicBytes.Length);
            }
        }

        public static string PublicFromPrivate(string privateKey)
        {
            byte[] privateBytes = Convert.FromBase64String(privateKey ?? string.Empty);
            // A null key becomes empty, decodes to zero bytes and fails this length check. A
            // malformed Base64 string throws FormatException from the decoder before the check is
            // reached.
            if (privateBytes.Length != X25519PrivateKeyParameters.KeySize) throw new InvalidOperationException("Некорректный закрытый ключ WireGuard.");
            try
            {
                byte[] publicBytes = new X25519PrivateKeyParameters(privateBytes, 0).GeneratePublicKey().GetEncoded();
                try
                {
                    return Convert.ToBase64String(publicBytes);
                }
                finally { Array.Clear(publicBytes, 0, publicBytes.Length); }
            }
            finally { Array.Clear(privateBytes, 0, privateBytes.Length); }
        }
    }
}
