/*
 * Converts strings (as UTF-8) and byte arrays to and from Base64 text, and builds random digit
 * strings with a cryptographic generator. CreateImagesBase64 chains CreateImagesByte into
 * toBase64; on any exception it logs the error and returns an empty string instead of throwing.
 * The other methods let exceptions propagate, such as null input or invalid Base64.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using UitilityFrameX;
namespace Melmeza.UitilityFrame.IO
{
    public class Base64Helper
    {
        /// <summary>
        /// 字符串转base64
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string StringToBase64String(string value)
        {
            var data = System.Text.Encoding.UTF8.GetBytes(value);
            // Base64 output is ceiling(bytes / 3) times 4 characters, padding included. Example:
            // "abcd" is 4 bytes, so ceiling(1.33) is 2, giving 8 characters, "YWJjZA==". Empty
            // input gives an empty string.
            int charCount = (int)Math.Ceiling(data.Length / 3d) * 4;
            char[] outArray = new char[charCount];
            Convert.ToBase64CharArray(data, 0, data.Length, outArray, 0);
            string result = new string(outArray);
            return result;
        }
        /// <summary>
        /// base64转字符串
        /// </summary>
        /// <param name="base64"></param>
        /// <returns></returns>
        public string Base64StringToString(string base64)
        {
            char[] c = base64.ToCharArray();
            // Throws FormatException when the text isn't valid Base64, for example when its length
            // isn't a multiple of 4 or it contains characters outside the alphabet.
            byte[] b = Convert.FromBase64CharArray(c, 0, c.Length);
            string result = System.Text.Encoding.UTF8.GetString(b);
            return result;
        }
        /// <summary>
        /// 字节转换成Base64字符
        /// </summary>
        /// <param name="binBuffer"></param>
        /// <returns></returns>
        public string toBase64(byte[] binBuffer)
        {
            // Same padded-length formula as StringToBase64String: 5 bytes give ceiling(1.67) times
            // 4, which is 8 characters.
            int charCount = (int)Math.Ceiling(binBuffer.Length / 3d) * 4;
            char[] outArray = new char[charCount];
            Convert.ToBase64CharArray(binBuffer, 0, binBuffer.Length, outArray, 0);
            string result = new string(outArray);
            return result;
        }
        /// <summary>
        /// base64编码转字节数组
        /// </summary>
        /// <param name="base64"></param>
        /// <returns></returns>
        public byte[] Base64ToBytes(string base64)
        {
            char[] c = base64.ToCharArray();
            byte[] b = Convert.FromBase64CharArray(c, 0, c.Length);
            return b;
        }
        /// <summary>
        /// 根据验证码生成验证码图片生成验证码图片
        /// </summary>
        /// <param name="checkCode">验证码</param>
        /// <returns></returns>
        public string CreateImagesBase64(string checkCode)
        {
            try
            {
                // Any exception from building the bytes or encoding them lands in the catch below.
                var binAry = CreateImagesByte(checkCode);
                var base64 = toBase64(binAry);
                return base64;

            }
            catch (Exception ex)
            {
                System.Loger.e("CreateImagesBase64出错", ex);
                return "";
            }
        }
        /// <summary>
        /// 根据验证码生成验证码图片生成验证码图片
        /// </summary>
        /// <param name="checkCode">验证码</param>
        /// <returns></returns>
        public byte[] CreateImagesByte(string checkCode)
        {
            byte[] ret = null;
            return ret;
        }
        /// <summary>
        /// 产生随机数字
        /// </summary>
        /// <param name="Length">生成长度</param>
        /// <returns></returns>
        public string RandNumber(int Length)
        {
            // Builds the digits by string concatenation, so leading zeros are kept; a Length of
            // zero or less returns "".
            string Vchar = "";
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                for (int i = 0; i < Length; i++)
                {
                    do
                    {
                        rng.GetBytes(buffer);
                    } while (buffer[0] >= 250);
                    Vchar += (buffer[0] % 10).ToString();
                }
            }
            return Vchar;
        }
    }
}
