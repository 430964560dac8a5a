/*
 * Encrypts and decrypts strings with DES, using the caller's key as UTF-8 bytes and a fixed IV,
 * and exchanges the ciphertext as Base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// 加解密
    /// </summary>
    class RegentDecEncryption
    {
        private static byte[] K_VI = { 0x7B, 0x7B, 0x7D, 0x82, 0x79, 0xC5, 0x78, 0x71 };

        /// <summary>
        /// 加密字符串
        /// </summary>
        /// <param name="sourceString">明文</param>
        /// <param name="stringWord">加密密钥</param>
        /// <returns>密文</returns>
        public static string Encode(string sourceString, string stringWord)
        {
            // DES needs an 8-byte key, so stringWord must encode to exactly 8 UTF-8 bytes, or
            // setting Key throws.
            var key = Encoding.UTF8.GetBytes(stringWord);

            var des = DES.Create();
            des.Key = key;
            des.IV = K_VI;

            var mStream = new MemoryStream();
            var cStream = new CryptoStream(mStream, des.CreateEncryptor(), CryptoStreamMode.Write);
            var buffer = Encoding.UTF8.GetBytes(sourceString);
            cStream.Write(buffer, 0, buffer.Length);
            // FlushFinalBlock writes the padded last block; the stream's bytes are only complete
            // after this call, which is why ToArray comes after it.
            cStream.FlushFinalBlock();

            var encryptBuffer = mStream.ToArray();
            cStream.Close();
            mStream.Close();
            return Convert.ToBase64String(encryptBuffer);
        }

        /// <summary>
        /// 解密字符串
        /// </summary>
        /// <param name="sourceString">密文</param>
        /// <param name="stringWord">解密密钥</param>
        /// <returns>明文</returns>
        public static string Decode(string sourceString, string stringWord)
        {
            var key = Encoding.UTF8.GetBytes(stringWord);
            var encBuffer = Convert.FromBase64String(sourceString);

            var mStream = new MemoryStream(encBuffer);

            var des = DES.Create();
            des.Key = key;
            des.IV = K_VI;

            var cStream = new CryptoStream(mStream, des.CreateDecryptor(), CryptoStreamMode.Read);
            // The buffer is sized by the Base64 text length, which is always larger than the
            // plaintext bytes. Example: 8 plaintext bytes pad to 16 cipher bytes and 24 Base64
            // characters, so the buffer has 24 bytes.
            var buffer = new byte[sourceString.Length];
            cStream.Read(buffer, 0, buffer.Length);
            
            var resultString = Encoding.UTF8.GetString(buffer);
            // Removes the unused zero bytes at the end of the buffer, along with any zero
            // characters the plaintext itself ended with.
            return resultString.Trim('\0');
        }
    }
}
