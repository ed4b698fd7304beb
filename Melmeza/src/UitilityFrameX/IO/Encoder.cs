/*
 * Turns strings into an MD5 hex digest and encrypts or decrypts them with DES, carrying ciphertext
 * as Base64. Encode and Decode each build the key and IV from their own local constants, so Decode
 * can read Encode's output only while both derive identical key bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace UitilityFrameX.IO
{
    /// <summary>
    /// 加密器
    /// </summary>
    public class Encoder
    {
        public static Encoder Instance = ST<Encoder>.Obj;
      
        /// <summary>
        /// 返回根据字符串生成的MD5码
        /// </summary>
        /// <param name="str"></param>
        /// <returns>MD5码</returns>
        public string Md5(string str)
        {
            // Hashes the UTF-8 bytes and writes each of the 16 digest bytes as two lowercase hex
            // digits, giving 32 characters; PadLeft turns a byte such as 0x0A, which formats as a,
            // into 0a.
            byte[] t = System.Text.Encoding.UTF8.GetBytes(str);
            t = new MD5CryptoServiceProvider().ComputeHash(t);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                sb.Append(t[i].ToString("x").PadLeft(2, '0'));
            }
            return sb.ToString();
        }
        /// <summary>
        /// 加密，并进行base64转码
        /// </summary>
        /// <param name="encryptString">明文</param>
        /// <returns>密文</returns>
        public string Encode(string encryptString)
        {
            byte[] keyIV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            string PSW = "YOUR_KEY";
            
            #region 密码处理设置
            //密钥必须是八位
            PSW = PSW.Substring(0, 8);
            // Padding with spaces keeps the key text at eight characters, matching the 8-byte key
            // DES needs.
            PSW = PSW.PadRight(8, ' ');
            #endregion 

            byte[] rgbKey = Encoding.UTF8.GetBytes(PSW.Substring(0, 8));
            byte[] rgbIV = keyIV;
            byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
            DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
            MemoryStream mStream = new MemoryStream();
            // DESCryptoServiceProvider defaults to CBC mode with PKCS7 padding, so the output is
            // the input rounded up to the next multiple of 8 bytes: 5 input bytes give 8 cipher
            // bytes (12 Base64 characters), and 8 input bytes give 16 (24 characters).
            CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
            cStream.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock writes the final padded block; without it the last block would be
            // missing from mStream.
            cStream.FlushFinalBlock();
            return Convert.ToBase64String(mStream.ToArray());
        }


        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="decryptString">密文</param>
        /// <returns>明文</returns>
        public string Decode(string decryptString)
        {
            try
            {   
                byte[] keyIV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                string PSW = "YOUR_KEY";
                
                #region 密码处理设置
                //密钥必须是八位
                PSW = PSW.Substring(0, 8);
                PSW = PSW.PadRight(8, ' ');
                #endregion 

                // Must yield the same bytes as the key in Encode, otherwise decryption fails on
                // padding or returns different text.
                byte[] rgbKey = Encoding.UTF8.GetBytes(PSW);
                byte[] rgbIV = keyIV;
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, DCSP.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                // Bad Base64, a mismatched key or null input all end here, so an empty result
                // cannot be told apart from an encrypted empty string.
                return "";
            }
        }
    }
}
