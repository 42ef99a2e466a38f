using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SysaZoShared
{
    // Encrypts the licence reply and the offline tokens with a key string (the access token).
    // AES-256-CBC; the AES key is derived from the key string with PBKDF2 (SHA-256) over a random salt.
    // Output: Base64(salt[16] + iv[16] + ciphertext). DecryptString reverses EncryptString.
    public static class EasyEncryption
    {
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        public static string EncryptString(string plain, string key)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(key, salt);
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(salt, 0, salt.Length);
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var data = Encoding.UTF8.GetBytes(plain);
                        cs.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string DecryptString(string cipher, string key)
        {
            var all = Convert.FromBase64String(cipher);
            var salt = new byte[SaltSize];
            Array.Copy(all, 0, salt, 0, SaltSize);
            using (var aes = Aes.Create())
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(all, SaltSize, iv, 0, iv.Length);
                aes.Key = DeriveKey(key, salt);
                aes.IV = iv;
                var offset = SaltSize + iv.Length;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(all, offset, all.Length - offset);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static byte[] DeriveKey(string key, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(key), salt, Iterations, HashAlgorithmName.SHA256, 32);
        }
    }
}
