using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TALRETRA.LDAPSync.Helpers
{
    public static class Encrypt
    {
        /// <summary>
        /// Decrypts a setting written by
        /// openssl enc -aes-256-cbc -pbkdf2 -iter 10000 -md sha1 -a -A -pass 'pass:PASSPHRASE':
        /// base64 of "Salted__", an 8-byte salt and the ciphertext. Key and IV are the first 48
        /// bytes that PBKDF2 (HMAC-SHA1, 10000 rounds) derives from the passphrase and the salt.
        /// </summary>
        public static string DecryptString(string cipherText, string passPhrase)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] salt = data.Skip(8).Take(8).ToArray();
            using (var derive = new Rfc2898DeriveBytes(passPhrase, salt, 10000))
            using (var aes = Aes.Create())
            {
                byte[] keyAndIV = derive.GetBytes(48);
                aes.Key = keyAndIV.Take(32).ToArray();
                aes.IV = keyAndIV.Skip(32).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
