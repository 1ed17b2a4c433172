using System;
using System.Security.Cryptography;
using System.Text;

namespace Solsato.Models
{
    /// <summary>
    /// AES-GCM with a key derived from the key string, written as Base64 of nonce, tag and cipher
    /// text. Decrypting with another key throws; an empty text stays empty.
    /// </summary>
    public static class MyEncryption
    {
        public static string Encrypt(string text, string key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] data = new byte[12 + 16 + plain.Length];
            RandomNumberGenerator.Fill(data.AsSpan(0, 12));
            using (var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 16))
            {
                aes.Encrypt(data.AsSpan(0, 12), plain, data.AsSpan(28), data.AsSpan(12, 16));
            }
            return Convert.ToBase64String(data);
        }

        public static string Decrypt(string text, string key)
        {
            if (text == "") return "";
            byte[] data = Convert.FromBase64String(text);
            byte[] plain = new byte[data.Length - 28];
            using (var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 16))
            {
                aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            }
            return Encoding.UTF8.GetString(plain);
        }

        public static string HashSHA512(string text)
        {
            return Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
