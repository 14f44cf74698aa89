/*
 * Encrypts strings with AES: Encrypt turns UTF-8 text into Base64 ciphertext and Decrypt reverses
 * it. Both build the key and IV from the UTF-8 bytes of the given strings, so the same password
 * and iv must be passed to both. The cipher mode and padding are the Aes.Create defaults.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.EvbeNor.App.Helpers
{
    /// <summary>
    /// Класс инкапсулирует методы для работы с криптографией.
    /// </summary>
    public static class Cryptography
    {
        /// <summary>
        /// Зашифровать строку.
        /// </summary>
        /// <param name="value">Строка для шифрования.</param>
        /// <param name="password">Пароль.</param>
        /// <param name="iv">Initialization vector.</param>
        public static string Encrypt(string value, string password, string iv)
        {
            byte[] encrypted;

            using (var aesAlg = Aes.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(value);

                // The key setter accepts only 16, 24 or 32 bytes and the IV must be 16 bytes;
                // otherwise a CryptographicException is thrown. These lengths count UTF-8 bytes,
                // so a 32-character ASCII password gives AES-256, while non-ASCII characters take
                // more than one byte each.
                aesAlg.Key = Encoding.UTF8.GetBytes(password);
                aesAlg.IV = Encoding.UTF8.GetBytes(iv);

                using (var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV))
                {
                    using (var msEncrypt = new MemoryStream())
                    {
                        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            csEncrypt.Write(bytes, 0, bytes.Length);
                            // FlushFinalBlock writes the padded last block before the buffer is
                            // read; without it the output would lack that block. Example: 5 bytes
                            // of text pad to 16 bytes of ciphertext, which is 24 Base64
                            // characters.
                            csEncrypt.FlushFinalBlock();
                            encrypted = msEncrypt.ToArray();
                        }
                    }
                }

                aesAlg.Clear();
            }

            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Расшифровать строку.
        /// </summary>
        /// <param name="encrypted">Зашифрованная строка.</param>
        /// <param name="password">Пароль.</param>
        /// <param name="iv">Initialization vector.</param>
        public static string Decrypt(string encrypted, string password, string iv)
        {
            string result;

            // Invalid Base64 throws a FormatException before any decryption runs.
            var cipherText = Convert.FromBase64String(encrypted);

            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(password);
                aesAlg.IV = Encoding.UTF8.GetBytes(iv);

                using (var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV))
                {
                    using (var msDecrypt = new MemoryStream(cipherText))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (var srEncrypt = new StreamReader(csDecrypt))
                            {
                                // StreamReader decodes as UTF-8 by default, which matches Encrypt.
                                // A wrong key usually fails padding validation with a
                                // CryptographicException, while a wrong IV garbles only the first
                                // 16 bytes.
                                result = srEncrypt.ReadToEnd();
                            }
                        }
                    }
                }
                aesAlg.Clear();
            }

            return result;
        }
    }
}
