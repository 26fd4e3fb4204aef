using System;
using System.Security.Cryptography;
using System.Text;

namespace mideVel
{
    class AESEncDecryption
    {
        /// <summary>
        /// The cipher text is hexadecimal, in either case: the 16-byte IV followed by the
        /// AES-256-CBC cipher text with PKCS7 padding. The AES key is the SHA-256 of the key
        /// string's UTF-8 bytes, so openssl enc -aes-256-cbc can produce the same text.
        /// </summary>
        public string AesDecryptString(string cipherText, string key)
        {
            byte[] data = new byte[cipherText.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(cipherText.Substring(i * 2, 2), 16);
            }
            using (SHA256 sha256 = SHA256.Create())
            using (Aes aes = Aes.Create())
            {
                aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
