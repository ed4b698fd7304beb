/*
 * Splits a received byte stream into frames that start and end with 0x7E, undoes the 0x7D escaping
 * inside each frame, and keeps only frames whose XOR checksum matches. Any unfinished tail stays
 * in the caller's list for the next call. ProccessEx gives the same frames as uppercase hex text,
 * the form TcpMessageAnalyser.GetEtyBaseByHexString reads. EncodeString and DecodeString are a
 * matching pair for a message body: fields are joined by 0x7A, and fields 3 and 4 are kept as raw
 * bytes.
 */
using System.Collections.Generic;
using UitilityFrameX.Tools;
using System.Text;
using System;
using System.Runtime.CompilerServices;
using NetComm.ByteLib;
namespace NetComm
{
    public class ProtoDataHelper
    {
        /// <summary>
        /// Each string holds two hex digits per byte of one unescaped frame, including both 0x7E
        /// delimiters and the checksum byte; byteList is trimmed exactly as Proccess trims it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> ProccessEx(ref List<byte> byteList)
        {
            List<byte[]> bytesList = Proccess(ref byteList);
            List<string> strs = new List<string>();
            foreach (var item in bytesList)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var one in item)
                {
                    sb.Append(one.ToString("X2"));
                }
                strs.Add(sb.ToString());
            }
            return strs;
        }
        /// <summary>
        /// start is the index of the opening 0x7E, or -1. A 0x7E seen while start is -1, or
        /// directly after start, becomes the new start, so two adjacent 0x7E bytes never close an
        /// empty frame. Any later 0x7E closes the frame, and bytes before the first 0x7E are
        /// skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<byte[]> Proccess(ref List<byte> byteList)
        {
            List<byte[]> data = new List<byte[]>();
            if (byteList.Count <= 0)
            {
                return data;
            }
            //用于分包时用
            int chaifenNewTag = -1;
            int dataLength = -1;
            int start = -1;
            int end = -1;
            for (int i = 0; i < byteList.Count; i++)
            {
                if (start == -1 || i == start + 1)
                {
                    if (byteList[i] == 0x7E)
                    {
                        start = i;
                    }
                }
                else
                {
                    if (byteList[i] == 0x7E)
                    {
                        end = i;
                        byte[] one = new byte[end - start + 1];
                        // Ends as one past the last closed frame, which is the count of leading
                        // bytes consumed; e.g. a frame from index 3 to 9 gives 3 + 7 = 10.
                        chaifenNewTag = start + one.Length;

                        Array.Copy(byteList.ToArray(), start, one, 0, one.Length);
                        start = -1;

                        one = Unescape(one);

                        byte checkSum = ChecksumVerification(one);
                        // The byte just before the closing 0x7E is the checksum. A frame that
                        // fails is dropped but still counts as consumed.
                        if (checkSum == one[one.Length - 2])
                        {
                            data.Add(one);
                        }
                        else
                        {
                            Loger.d("校验不通过");
                        }
                    }
                }
            }
            // Only the consumed prefix is removed, so a partial frame at the end waits for more
            // bytes to be appended.
            if (chaifenNewTag > 0)
            {
                byteList.RemoveRange(0, chaifenNewTag);
            }
            if (byteList.Count > 0)
            {
                // A remainder that does not begin with 0x7E is discarded whole, including any
                // partial frame behind the stray bytes.
                if (byteList[0] != 0x7E)
                {
                    byteList.Clear();
                    Loger.d("非7E开始，清空");
                }
            }
            return data;
        }
        /// <summary>
        /// Turns 7D 02 into 7E and 7D 01 into 7D, removing the second byte; e.g. 7E 30 7D 02 31 7E
        /// becomes 7E 30 7E 31 7E. After the removal the loop steps past the restored byte, so it
        /// is not read again as the start of an escape.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] Unescape(byte[] data)
        {
            List<byte> byteList = new List<byte>();
            foreach (byte i in data)
            {
                byteList.Add(i);
            }
            for (int i = 0; i < byteList.Count; i++)
            {
                bool parrterning = false;
                if (byteList[i] == 0x7D && byteList[i + 1] == 0x02)
                {
                    byteList[i] = 0x7E;
                    parrterning = true;

                }
                if (byteList[i] == 0x7D && byteList[i + 1] == 0x01)
                {
                    byteList[i] = 0x7D;
                    parrterning = true;
                }
                if (parrterning)
                {
                    byteList.RemoveAt(i + 1);
                }
            }
            byte[] newB = new byte[byteList.Count];
            for (int i = 0; i < byteList.Count; i++)
            {
                newB[i] = byteList[i];
            }
            return newB;
        }
        /// <summary>
        /// XORs buf[1] through buf[Length-3], the span between the opening 0x7E and the checksum
        /// byte; e.g. 7E 01 02 03 00 7E gives 01^02^03 = 00.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte ChecksumVerification(byte[] buf)
        {
            byte rv = buf[1];
            byte rv1 = buf[2];
            byte v = Convert.ToByte(rv ^ rv1);
            for (int i = 3; i < buf.Length - 2; i++)
            {
                v = Convert.ToByte(v ^ buf[i]);
            }
            return v;
        }
        /// <summary>
        /// Positions 3 and 4 must be byte[], and the cast fails otherwise; other fields go through
        /// ToString and Nat123Encoding.Default. Inside a field 0x7B is written as 7B 01 and 0x7A as
        /// 7B 02, so a bare 0x7A only ever separates fields; e.g. fields 41 7A and 42 give 41 7B 02
        /// 7A 42.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] EncodeString(object[] obj)
        {
            List<byte> bytes = new List<byte>();
            DateTime now = DateTime.Now;
            string date = "";
            StringBuilder result = new StringBuilder();

            for (int i = 0; i < obj.Length; i++)
            {
                object one = obj[i];

                byte[] byteData = null;
                if (i == 3 || i == 4)
                {
                    byteData = (byte[])one;
                }
                else
                {
                    string str = one.ToString();
                    byteData = Nat123Encoding.Default.GetBytes(str);
                }
                StringBuilder sb1 = new StringBuilder();
                foreach (byte b in byteData)
                {
                    sb1.Append(b == 0x7B ? "7B01" : b == 0x7A ? "7B02" : b.ToString("X2"));
                }
                if (i > 0)
                {
                    result.Append("7A");
                }
                result.Append(sb1);
            }
            return ByteDataConverter.Instance.ConvertHexString2Bytes(result.ToString());
        }
        /// <summary>
        /// Splits on 0x7A, then replaces 7B 02 before 7B 01. In the other order, a field holding 7B
        /// 02, encoded as 7B 01 02, would turn into 7B 02 and then 7A.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] DecodeString(string hexString)
        {
            List<byte[]> vs = ByteHelper.Instance.Split(ByteDataConverter.Instance.ConvertHexString2Bytes(hexString), new byte[] { 0x7A });
            object[] objs = new object[vs.Count];

            for (int i = 0; i < vs.Count; i++)
            {
                vs[i] = ByteHelper.Instance.Replace(vs[i], new byte[] { 0x7B, 0x02 }, new byte[] { 0x7A });
                vs[i] = ByteHelper.Instance.Replace(vs[i], new byte[] { 0x7B, 0x01 }, new byte[] { 0x7B });
                byte[] one = vs[i];
                if (i == 3 || i == 4)
                {
                    objs[i] = one;
                }
                else
                {
                    objs[i] = Nat123Encoding.Default.GetString(one);
                }
            }
            return objs;
        }
        /// <summary>
        /// Takes only a datagram that both begins and ends with 0x7E, and otherwise logs and
        /// returns an empty string. The whole datagram, delimiters included, is unescaped and
        /// returned as hex without a checksum check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Proccess4Udp(byte[] byteList)
        {
            List<byte[]> data = new List<byte[]>();
            if (byteList.Length == 0)
            {
                return "";
            }
            if (byteList[0] == 0x7E && byteList[byteList.Length - 1] == 0x7E)
            {
                byteList = Unescape(byteList);
            }
            else
            {
                Loger.d("非协议类型数据");
                return "";
            }
            StringBuilder sb = new StringBuilder();
            foreach (var one in byteList)
            {
                sb.Append(one.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
