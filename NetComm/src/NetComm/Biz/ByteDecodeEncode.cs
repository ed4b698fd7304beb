/*
 * Transforms payload bytes at the protocol boundary through an optional bitwise inversion,
 * compression helpers and splitting into packets. Encode changes the array in place. Compress and
 * Decompress assign a new array through ref, so the caller's variable ends up holding the result.
 * SplitBytes checks a file setting on each call and either returns the whole payload as one packet
 * or cuts it into 1024-byte pieces.
 */
namespace NetComm.Biz
{
    using Melmeza.UitilityFrame.Tools;
    using NetComm.PureTcp;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 负责Decode至于Tcp层，协议相关的处理。
    /// 本类从本项目类（ByteHelper）中分离。
    /// </summary>
    public class ByteDecodeEncode
    {
        /// <summary>
        /// 编码解码的简易算法
        /// </summary>
        public static void Encode(ref  byte[] bts)
        {
            // Inverting every bit is its own inverse, so the same call both encodes and decodes;
            // when the flag is off, the bytes are left unchanged.
            if (ST<PureConfig>.Obj.isEanbleEncode)
            {
                for (int i = 0; i < bts.Length; i++)
                {
                    bts[i] = (byte)(~bts[i]);
                }
            }
        }

        /// <summary>
        /// 压缩与解压。由于压缩后的头部也是可见的。
        /// 所以是否这样，就没有再次加密了
        /// </summary>
        public static void  Compress(ref byte[] bts)
        {
            bts = ByteSerial.Compress(bts);
        }

        /// <summary>
        /// <para>解压与压缩。由于压缩后的头部也是可见的。</para>
        /// <para>所以是否这样，就没有再次加密了</para>
        /// </summary>
        /// <param name="bts"></param>
        /// <returns></returns>
        public static void Decompress(ref byte[] bts)
        {
            bts = ByteSerial.Decompress(bts, false);
        }




        /// <summary>
        /// 按配置决定是否分包。未开启时整体作为一个包返回。
        /// </summary>
        public static List<byte[]> SplitBytes(byte[] bytes)
        {
            // The setting is read on every call, and its default of false keeps the payload whole.
            var isSplitEnabled = ExtFunction.ToBoolTry(ExtFunction.FileKeyValueEx("开启分包功能", "false"));
            if (isSplitEnabled)
            {
                return SplitBytesForce(bytes);
            }
            else
            {
                return new List<byte[]>() { bytes };
            }
        }

        /// <summary>
        /// 将字节按1024字节一包进行切分。
        /// </summary>
        public static List<byte[]> SplitBytesForce(byte[] bytes)
        {
            var lists = new List<byte[]>();

            int startIndex = 0;
            // Example: 2500 bytes give pieces of 1024, 1024 and 452 bytes; an empty array gives an
            // empty list.
            var fenbaoSize = 1024;

            //检测
            while (startIndex < bytes.Length)
            {
                var lengthNow = fenbaoSize;

                if (lengthNow > bytes.Length - startIndex)
                {
                    lengthNow = bytes.Length - startIndex;
                }

                var bytesTemp = new byte[lengthNow];

                Array.Copy(bytes, startIndex, bytesTemp, 0, lengthNow);

                // Advancing by the full size is harmless for the shorter last piece, because the
                // loop condition then fails.
                startIndex += fenbaoSize;
                lists.Add(bytesTemp);
            }

            return lists;
        }
    }
}
