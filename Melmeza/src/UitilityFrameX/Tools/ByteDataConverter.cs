/*
 * Converts between bytes, uppercase hex text and big-endian integers, and provides a reversible
 * XOR scrambling wrapped in hex so its output is plain text. The methods keep no state, so the one
 * Instance taken from ST serves every caller. SimpleEncodeString turns the text into UTF-8 bytes,
 * passes them through SimpleXor and then Byte2Hex. SimpleDecodeString reverses this with Hex2Byte,
 * the same SimpleXor and UTF-8 decoding.
 */
using System;
using System.Text;

namespace UitilityFrameX.Tools
{
    /// <summary>
    /// 字节、十六进制与整数之间的转换
    /// </summary>
    public class ByteDataConverter
    {
        public static ByteDataConverter Instance = ST<ByteDataConverter>.Obj;

        /// <summary>
        /// 字节转十六进制（大写，无分隔符），从start开始
        /// </summary>
        public string Byte2Hex(byte[] bytes, int start)
        {
            // Each byte from start on becomes two characters. A start equal to bytes.Length gives
            // an empty string; a larger start gives the builder a negative capacity, which throws.
            StringBuilder sb = new StringBuilder((bytes.Length - start) * 2);
            for (int i = start; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 十六进制转字节，从第start个字符开始
        /// </summary>
        public byte[] Hex2Byte(string hex, int start = 0)
        {
            // Integer division drops an odd trailing character, so "ABC" gives the single byte
            // 0xAB. A pair that is not hex makes Convert.ToByte throw.
            byte[] bytes = new byte[(hex.Length - start) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(start + i * 2, 2), 16);
            }
            return bytes;
        }

        public byte[] ConvertHexString2Bytes(string hex)
        {
            return Hex2Byte(hex, 0);
        }

        /// <summary>
        /// 十六进制所表示的文本
        /// </summary>
        public string HexToStr(string hex)
        {
            return Nat123Encoding.Default.GetString(Hex2Byte(hex, 0));
        }

        /// <summary>
        /// 两字节，高位在前
        /// </summary>
        public byte[] ConvertInt16ToBytes(UInt16 value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// 四字节，isLittleEndian为false时高位在前
        /// </summary>
        public byte[] ConvertInt32ToBytes(int value, bool isLittleEndian)
        {
            // For example, 0x01020304 gives 01 02 03 04, which becomes 04 03 02 01 when
            // isLittleEndian is true.
            byte[] bytes = new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            if (isLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// 读回ConvertInt32ToBytes(value, false)写的四字节
        /// </summary>
        public int ConvertBytesToInt32(byte[] bytes)
        {
            // Reads the high byte first, whatever the machine's byte order, and needs at least
            // four bytes.
            return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        }

        /// <summary>
        /// 按level简单加密，结果只含十六进制字符
        /// </summary>
        public string SimpleEncodeString(string str, int level = 1)
        {
            // A null input is treated as empty text, so the result is an empty string rather than
            // an exception.
            byte[] bytes = Encoding.UTF8.GetBytes(str ?? "");
            SimpleXor(bytes, level);
            return Byte2Hex(bytes, 0);
        }

        public string SimpleDecodeString(string str, int level = 1)
        {
            byte[] bytes = Hex2Byte(str ?? "", 0);
            SimpleXor(bytes, level);
            return Encoding.UTF8.GetString(bytes);
        }

        private void SimpleXor(byte[] bytes, int level)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                // The key byte depends only on level and position, so applying it twice restores
                // the input. For example, level 1 and i = 0 give (73 + 0 + 90) & 0xFF = 163.
                bytes[i] = (byte)(bytes[i] ^ ((level * 73 + i * 31 + 0x5A) & 0xFF));
            }
        }
    }
}
