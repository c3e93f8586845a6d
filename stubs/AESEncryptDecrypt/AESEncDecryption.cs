// Stand-in for the maker's AES library, which can't be had: real AES-256-CBC over UTF-8 text,
// Base64 in and out. The key bytes are the SHA-256 of the key string and the IV its first 16
// bytes, so the same text and key always give the same cipher text; the database holds mobile
// and user numbers encrypted this way and rows are looked up by the encrypted value.
using System;
using System.Security.Cryptography;
using System.Text;

namespace AESEncryptDecrypt
{
    public class AESEncDecryption
    {
        public string AesEncryptString(string text, string key)
        {
            using (Aes aes = Create(key))
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string AesDecryptString(string text, string key)
        {
            // The service decrypts a NULL column as "" and expects "" back (getUserDetailsByUserID, getUserDetailsByIdentifier).
            if (text.Length == 0)
            {
                return "";
            }
            using (Aes aes = Create(key))
            {
                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes Create(string key)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            byte[] iv = new byte[16];
            Array.Copy(aes.Key, iv, 16);
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
