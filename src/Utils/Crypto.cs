/*
 * Encrypts and decrypts strings with AES, deriving both key and IV from a fixed passphrase and
 * salt through PBKDF2 with 1000 iterations. Every call therefore gets the same key and IV, so text
 * encrypted in one run decrypts in another; the output is base64 of the UTF-8 bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Vallator.QUANOMEX.Utils
{
    /// <summary>
    /// Symmetric encryption of stored secrets (passwords, the trial start date). The result is
    /// base64, so it is safe inside a SQL string literal.
    /// </summary>
    public static class Crypto
    {
        private static readonly byte[] _salt = Encoding.ASCII.GetBytes("FireMonitorSrv.Crypto");

        private static SymmetricAlgorithm CreateAlgorithm()
        {
            Aes aes = Aes.Create();
            // The key is read first (32 bytes, AES-256) and the IV from the next 16 bytes of the
            // same derived stream; swapping the two calls would change both and leave earlier
            // ciphertext unreadable.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes("FireMonitorSrv stored secret", _salt, 1000))
            {
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
            }
            return aes;
        }

        public static string EncryptingString(string sText)
        {
            if (string.IsNullOrEmpty(sText))
                return "";
            using (SymmetricAlgorithm alg = CreateAlgorithm())
            using (ICryptoTransform enc = alg.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(sText);
                return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string DecryptingString(string sText)
        {
            // Null or empty input gives empty output, as in EncryptingString, so an empty stored
            // value survives a round trip; text that is not valid base64 or does not decrypt
            // throws to the caller.
            if (string.IsNullOrEmpty(sText))
                return "";
            using (SymmetricAlgorithm alg = CreateAlgorithm())
            using (ICryptoTransform dec = alg.CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(sText);
                return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
