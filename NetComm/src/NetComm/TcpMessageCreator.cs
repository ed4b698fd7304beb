/*
 * Builds outgoing TCP frames. Each public builder picks a two-byte message id and a body and
 * passes them to GetSendMessageByParam. That method adds the header, an XOR checksum, escaping of
 * 0x7E and 0x7D, and the 0x7E delimiters, giving the layout ProtoDataHelper.Proccess and
 * TcpMessageAnalyser read back. GetSendMessageByEty packs an EtyMessage body with
 * ProtoDataHelper.EncodeString and chooses its id by isClient.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using UitilityFrameX.Tools;

namespace NetComm
{
    public class TcpMessageCreator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetBytesByteMsgArray(string str)
        {
            return Nat123Encoding.Default.GetBytes(str);
        }

        /// <summary>
        /// Acknowledges recieveSN with a five-byte body: the two bytes from ConvertInt16ToBytes,
        /// then 00 02 00, sent as message 80 01. GetDevCommonReply sends the same body as 00 01.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetServerCommonReply(string devNum, int sendSN, int recieveSN)
        {
            byte[] messageId = new byte[] { 0x80, 0x01 };
            byte[] reciveData = ByteDataConverter.Instance.ConvertInt16ToBytes((UInt16)recieveSN);
            byte[] reBuf = new byte[] { 0x00, 0x02, 0x00 };

            byte[] content = new byte[5];
            content[0] = reciveData[0];
            content[1] = reciveData[1];
            reBuf.CopyTo(content, 2);
            byte[] returnData = GetSendMessageByParam(devNum, sendSN, messageId, content);
            return returnData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetDevCommonReply(string devNum, int sendSN, int recieveSN)
        {
            byte[] messageId = new byte[] { 0x00, 0x01 };
            byte[] reciveData = ByteDataConverter.Instance.ConvertInt16ToBytes((UInt16)recieveSN);
            byte[] reBuf = new byte[] { 0x00, 0x02, 0x00 };

            byte[] content = new byte[5];
            content[0] = reciveData[0];
            content[1] = reciveData[1];
            reBuf.CopyTo(content, 2);
            byte[] returnData = GetSendMessageByParam(devNum, sendSN, messageId, content);
            return returnData;
        }

        /// <summary>
        /// 通过基础参数和消息内容参数生产一条TCP可发送的消息
        /// </summary>
        /// <param name="devNum"></param>
        /// <param name="sendSN"></param>
        /// <param name="messageId"></param>
        /// <param name="content"></param>
        /// <param name="showLog"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetSendMessageByParam(string devNum, int sendSN, byte[] messageId, byte[] content, string showLog = "")
        {

            #region 创建数据
            // A null content counts as empty. The 12-byte header holds the message id, two bytes
            // whose low 10 bits give the body length, six bytes of device number and two bytes of
            // sendSN with the high byte first; e.g. a 5-byte body gives length bytes 00 05.
            if (content == null)
            {
                content = new byte[0];
            }
            byte[] message = new byte[12 + content.Length];
            message[0] = messageId[0];
            message[1] = messageId[1];
            // On a little-endian host temp[1] is the high byte. Only its low two bits are kept, so
            // lengths from 0 to 1023 are stored exactly.
            byte[] temp = BitConverter.GetBytes(content.Length);
            message[2] = (byte)(temp[1] & 0x03);
            message[3] = temp[0];

            string temp2 = "";
            // devNum must parse as a number; a non-numeric value throws. It is padded to 12
            // decimal digits, and each digit pair is stored as if it were hex; e.g. 123 becomes 00
            // 00 00 00 01 23, which GetEtyBaseByHexString reads back as "123".
            long ln = long.Parse(devNum);
            temp2 = ln.ToString("D12");
            message[4] = Convert.ToByte(temp2.Substring(0, 2), 16);
            message[5] = Convert.ToByte(temp2.Substring(2, 2), 16);
            message[6] = Convert.ToByte(temp2.Substring(4, 2), 16);
            message[7] = Convert.ToByte(temp2.Substring(6, 2), 16);
            message[8] = Convert.ToByte(temp2.Substring(8, 2), 16);
            message[9] = Convert.ToByte(temp2.Substring(10, 2), 16);

            temp = BitConverter.GetBytes(sendSN);
            message[10] = temp[1];
            message[11] = temp[0];
            if (content != null)
            {
                for (int i = 0; i < content.Length; i++)
                {
                    message[12 + i] = content[i];
                }
            }

            byte temp1 = message[0];
            byte temp3 = message[1];

            // XOR of every header and body byte, the same span ChecksumVerification covers once
            // the frame is delimited and unescaped.
            byte checkSum = Convert.ToByte(temp1 ^ temp3);

            for (int i = 2; i < message.Length; i++)
            {
                checkSum = Convert.ToByte(checkSum ^ message[i]);
            }

            byte[] message2 = new byte[message.Length + 1];
            message.CopyTo(message2, 0);
            message2[message2.Length - 1] = checkSum;

            // Escaping runs after the checksum, so the checksum byte is escaped too. 7E becomes 7D
            // 02 and 7D becomes 7D 01, which leaves 7E only at the two ends.
            List<byte> byteList = new List<byte>();

            for (int i = 0; i < message2.Length; i++)
            {
                if (message2[i] == (byte)0x7E)
                {
                    byteList.Add((byte)0x7D);
                    byteList.Add((byte)0x02);
                }
                else if (message2[i] == (byte)0x7D)
                {
                    byteList.Add((byte)0x7D);
                    byteList.Add((byte)0x01);
                }
                else
                {
                    byteList.Add(message2[i]);
                }
            }

            byte[] finalBuf = new byte[byteList.Count + 2];

            for (int i = 0; i < byteList.Count; i++)
            {
                finalBuf[i + 1] = byteList[i];
            }
            finalBuf[0] = 0x7E;
            finalBuf[finalBuf.Length - 1] = 0x7E;
            if (finalBuf.Length < 100)
            {
                StringBuilder sb = new StringBuilder("创建下发消息");
                foreach (var one in finalBuf)
                {
                    sb.Append(one.ToString("X2"));
                }
                Loger.d(devNum, sb.ToString());
            }
            if (!string.IsNullOrEmpty(showLog))
            {
                Loger.d(devNum + showLog);
            }
            return finalBuf;
            #endregion
        }

        /// <summary>
        /// When true, GetSendMessageByEty uses id 0D DA instead of 8E EA.
        /// </summary>
        public bool isClient = false;

        /// <summary>
        /// The order puts byteUid and byteContent at positions 3 and 4, which EncodeString writes
        /// as raw bytes; msgContentList items follow from position 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetSendMessageByEty(string devNum, int sendSN, EtyMessage ety)
        {
            List<object> list = new List<object>();
            list.Add(ety.funId);
            list.Add(ety.operateTime);
            list.Add(ety.operateNum);
            list.Add(ety.byteUid);
            list.Add(ety.byteContent);
            list.AddRange(ety.msgContentList);
            var bb = ST<ProtoDataHelper>.Obj.EncodeString(list.ToArray());
            DateTime now = DateTime.Now;
            byte[] messageId = new byte[] { 0x8E, 0xEA };
            if (isClient)//如果客户端发送客户端命名
            {
                messageId = new byte[] { 0x0D, 0xDA };
            }
            var re = GetSendMessageByParam(devNum, sendSN, messageId, bb);
            return re;
        }
        /// <summary>
        /// Id 00 02 with an empty body, giving a 15-byte frame unless escaping lengthens it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetHeartBag(string devNum, int sendSN)
        {
            byte[] messageId = new byte[] { 0x00, 0x02 };
            byte[] content = new byte[0];
            var re = GetSendMessageByParam(devNum, sendSN, messageId, content);
            return re;
        }
        /// <summary>
        /// Same id as GetHeartBag, with str as the body when it is not empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetHeartBagWidthString(string devNum, int sendSN, string str = "")
        {
            byte[] messageId = new byte[] { 0x00, 0x02 };
            byte[] content = new byte[0];
            if (!ExtFunction.IsEmpty(str))
            {
                content = Nat123Encoding.Default.GetBytes(str);
            }
            var re = GetSendMessageByParam(devNum, sendSN, messageId, content);
            return re;
        }
        /// <summary>
        /// The body is 26 bytes of 0xFF unless regInfo is given; its encoded bytes then replace
        /// them at whatever length they have.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetRegBag(string devNum, int sendSN, string regInfo = "")
        {
            byte[] messageId = new byte[] { 0x01, 0x00 };
            byte[] content = new byte[26];
            for (int i = 0; i < content.Length; i++)
            {
                content[i] = 0xFF;
            }
            if (!ExtFunction.IsEmpty(regInfo))
            {
                content = Nat123Encoding.Default.GetBytes(regInfo);
            }
            var re = GetSendMessageByParam(devNum, sendSN, messageId, content);
            return re;
        }
        /// <summary>
        /// Id 01 02 with a fixed body of five 0xFF bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetPowerBag(string devNum, int sendSN)
        {
            byte[] messageId = new byte[] { 0x01, 0x02 };
            byte[] content = new byte[5];
            for (int i = 0; i < content.Length; i++)
            {
                content[i] = 0xFF;
            }
            var re = GetSendMessageByParam(devNum, sendSN, messageId, content);
            return re;
        }

    }
}
