/*
 * Converts an EtyMessage to and from a UDP packet. The packet is a 0x6E byte, three 4-byte
 * lengths, a text part, the byteUid bytes, the byteContent bytes and a closing 0x5E. The text part
 * carries the header values and msgContentList, separated by "#nat123#" and encoded with
 * Nat123Encoding.Default. GetEtyMessageByBytes reads the lengths back, checks them against the
 * packet size and cuts the text back into fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UitilityFrameX.Tools;
using System.Runtime.CompilerServices;
namespace NetComm
{
    public class UdpMsgHelper
    {
        /// <summary>
        /// When true, the id text becomes 0EEA instead of 8EEA.
        /// </summary>
        private bool isClient = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetSendMessageByEty(string devNum, int sendSN, EtyMessage ety)
        {
            byte[] tailHeader = new byte[] { 0x8E, 0xEA };
            if (isClient)
            {
                tailHeader = new byte[] { 0x0E, 0xEA };
            }
            #region 构建消息指令重
            //'#nat123#'+协议指令+'#nat123#'+信号+序列号+'#nat123#'+设备号+'#nat123#'+功能代码+'#nat123#'+时间戳(格式为 201601140856001-15位数字格式)+'#nat123#'+参数1(+#nat123#+参数2+#nat123#+......）
            StringBuilder sb = new StringBuilder();
            // Each field is preceded by the separator, and each msgContentList item is also
            // followed by one. One more is added at the end, so the text always ends with two
            // separators, and the reader drops the empty field between them. A field that itself
            // contains "#nat123#" would come back split in two.
            sb.Append("#nat123#");
            sb.Append(tailHeader[0].ToString("X2") + tailHeader[1].ToString("X2"));
            sb.Append("#nat123#");
            sb.Append(sendSN);
            sb.Append("#nat123#");
            sb.Append(devNum);
            sb.Append("#nat123#");
            sb.Append(ety.funId);
            sb.Append("#nat123#");
            sb.Append(ety.operateTime);
            sb.Append("#nat123#");
            foreach (string msgText in ety.msgContentList)
            {
                sb.Append(msgText);
                sb.Append("#nat123#");
            }
            sb.Append("#nat123#");
            byte[] temp1 = Nat123Encoding.Default.GetBytes(sb.ToString());
            #endregion

            // These lengths are read back with ConvertBytesToInt32, so both conversions must agree
            // on byte order.
            byte[] temp1Lenght = ByteDataConverter.Instance.ConvertInt32ToBytes(temp1.Length, false);
            byte[] temp1Lenght2 = ByteDataConverter.Instance.ConvertInt32ToBytes(ety.byteUid.Length, false);
            byte[] temp1Lenght3 = ByteDataConverter.Instance.ConvertInt32ToBytes(ety.byteContent.Length, false);
            int headerLenght = 12;
            // The total is the three parts plus 12 length bytes and the two marker bytes; e.g. 40
            // text bytes, 16 uid bytes and no content give 70.
            byte[] retMsg = new byte[temp1.Length + ety.byteUid.Length + ety.byteContent.Length + headerLenght + 2];
            retMsg[0] = 0x6E;
            Buffer.BlockCopy(temp1Lenght, 0, retMsg, 1, 4);
            Buffer.BlockCopy(temp1Lenght2, 0, retMsg, 5, 4);
            Buffer.BlockCopy(temp1Lenght3, 0, retMsg, 9, 4);
            retMsg[retMsg.Length - 1] = 0x5E;
            Buffer.BlockCopy(temp1, 0, retMsg, 1 + headerLenght, temp1.Length);
            Buffer.BlockCopy(ety.byteUid, 0, retMsg, temp1.Length + 1 + headerLenght, ety.byteUid.Length);
            Buffer.BlockCopy(ety.byteContent, 0, retMsg, temp1.Length + 1 + ety.byteUid.Length + headerLenght, ety.byteContent.Length);

            return retMsg;
        }
        /// <summary>
        /// Reads the lengths at offsets 1, 5 and 9. It throws ArgumentException if any is negative
        /// or if their sum exceeds the bytes after the 13-byte head, then copies text, uid and
        /// content in that order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EtyMessage GetEtyMessageByBytes(byte[] bytes)
        {
            byte[] contlenghtBuf1 = new byte[4];
            Buffer.BlockCopy(bytes, 1, contlenghtBuf1, 0, 4);
            int contLenght1 = ByteDataConverter.Instance.ConvertBytesToInt32(contlenghtBuf1);
            byte[] contlenghtBuf2 = new byte[4];
            Buffer.BlockCopy(bytes, 5, contlenghtBuf2, 0, 4);
            int contlenght2 = ByteDataConverter.Instance.ConvertBytesToInt32(contlenghtBuf2);
            byte[] contlenghtBuf3 = new byte[4];
            Buffer.BlockCopy(bytes, 9, contlenghtBuf3, 0, 4);
            int contlenght3 = ByteDataConverter.Instance.ConvertBytesToInt32(contlenghtBuf3);

            int headerLenght = 12;
            if (contLenght1 < 0 || contlenght2 < 0 || contlenght3 < 0
                || (long)contLenght1 + contlenght2 + contlenght3 > (long)bytes.Length - headerLenght - 1)
            {
                throw new ArgumentException("数据长度与包长度不符", "bytes");
            }
            byte[] contByteBuf1 = new byte[contLenght1];
            byte[] contByteBuf2 = new byte[contlenght2];
            byte[] contByteBuf3 = new byte[contlenght3];
            Buffer.BlockCopy(bytes, headerLenght + 1, contByteBuf1, 0, contLenght1);
            Buffer.BlockCopy(bytes, headerLenght + 1 + contLenght1, contByteBuf2, 0, contlenght2);
            Buffer.BlockCopy(bytes, headerLenght + 1 + contLenght1 + contlenght2, contByteBuf3, 0, contlenght3);

            EtyMessage ety = new EtyMessage();
            ety.byteUid = contByteBuf2;
            ety.byteContent = contByteBuf3;

            string txt = Nat123Encoding.Default.GetString(contByteBuf1);
            string spitString = "#nat123#";
            int l = spitString.Length;
            int beginIndex = txt.IndexOf(spitString, 0);
            List<string> txts = new List<string>();
            int endIndex = -1;
            // Each separator starts a field that runs to the next separator, and the loop stops
            // when no further separator follows; e.g. "#nat123#A#nat123##nat123#" yields "A" and
            // "".
            while (beginIndex >= 0)
            {
                endIndex = txt.IndexOf(spitString, beginIndex + 1);
                if (endIndex > 0)
                {
                    string oneStr = txt.Substring(beginIndex + l, endIndex - beginIndex - l);
                    txts.Add(oneStr);
                    beginIndex = endIndex;
                }
                else
                {
                    break;
                }
            }
            // Positions 0 to 4 hold the id text, sequence number, device number, funId and
            // operateTime, and fewer than five fields throws. The loop stops before the last
            // field, the empty one between the two closing separators.
            ety.msgId = txts[0];
            ety.recieveSN = ExtFunction.ToIntTry(txts[1]);
            ety.devNum = txts[2];
            ety.funId = txts[3];
            ety.operateTime = txts[4];
            for (int i = 5; i < txts.Count - 1; i++)
            {
                ety.msgContentList.Add(txts[i]);
            }
            return ety;
        }
    }
}
