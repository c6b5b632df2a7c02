/*
 * Turns strings into Base64 TripleDES ciphertext and back. Both methods derive the same 16-byte
 * key by hashing the UTF-8 bytes of the key property with MD5, and both use ECB mode with PKCS7
 * padding. Decrypt therefore only reverses output from Encrypt made with an unchanged key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BELNOLIN.Common
{
    public static class Encryption
    {
        private static string key { get; set; } = "ENCRYPTION_KEY_PLACEHOLDER";

        public static string Encrypt(string text)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] keyArray = md5.ComputeHash(utf8.GetBytes(key));
            TripleDESCryptoServiceProvider tDes = new TripleDESCryptoServiceProvider();
            tDes.Key = keyArray;
            tDes.Mode = CipherMode.ECB;
            tDes.Padding = PaddingMode.PKCS7;
            // Padding fills the last 8-byte block. For example, a 5-byte text becomes 8 ciphertext
            // bytes and 12 Base64 characters, and an empty string still yields one full block.
            byte[] keyToEncrypt = utf8.GetBytes(text);
            byte[] result;

            try
            {
                result = tDes.CreateEncryptor().TransformFinalBlock(keyToEncrypt, 0, keyToEncrypt.Length);
            }
            finally
            {
                tDes.Clear();
                md5.Clear();
            }

            return Convert.ToBase64String(result);
        }

        public static string Decrypt(string text)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] keyArray = md5.ComputeHash(utf8.GetBytes(key));
            TripleDESCryptoServiceProvider tDes = new TripleDESCryptoServiceProvider();
            tDes.Key = keyArray;
            tDes.Mode = CipherMode.ECB;
            tDes.Padding = PaddingMode.PKCS7;
            // Throws FormatException on text that is not Base64. Ciphertext made with another key
            // normally fails with a CryptographicException at the padding check.
            byte[] keyToDecrypt = Convert.FromBase64String(text);
            byte[] result;

            try
            {
                result = tDes.CreateDecryptor().TransformFinalBlock(keyToDecrypt, 0, keyToDecrypt.Length);
            }
            finally
            {
                tDes.Clear();
                md5.Clear();
            }

            return utf8.GetString(result);
        }
    }
}
