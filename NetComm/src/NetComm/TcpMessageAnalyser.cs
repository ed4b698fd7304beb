/*
 * Turns the hex text of one unescaped frame into an EtyBase by slicing fixed header positions,
 * then decodes that base's hex body with ProtoDataHelper.DecodeString into an EtyMessage.
 * GetEtyBaseByHexString must run first, because it fills the msgContent that
 * GetEtyMessageByEtyBase reads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace NetComm
{
    public class TcpMessageAnalyser
    {
        /// <summary>
        /// 通过解释一个基础EtyBase获取一个EtyMessaeg 
        /// </summary>
        /// <param name="ety"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EtyMessage GetEtyMessageByEtyBase(EtyBase ety)
        {
            DateTime start = DateTime.Now;
            EtyMessage returnEty = new EtyMessage();
            ety.CopyEty(returnEty);
            object[] objList = ST<ProtoDataHelper>.Obj.DecodeString(ety.msgContent);
            if (objList.Length >= 5)
            {
                returnEty.funId = (string)objList[0];
                returnEty.operateTime = (string)objList[1];
                returnEty.operateNum = (string)objList[2];
                returnEty.byteUid = (byte[])objList[3];
                returnEty.byteContent = (byte[])objList[4];
                List<string> txtList = new List<string>();
                for (int i = 5; i < objList.Length; i++)
                {
                    txtList.Add((string)objList[i]);
                }
                returnEty.msgContentList = txtList;
            }
            else
            {
                Loger.d("收到数组长度过小");
            }
            if (ExtFunction.ToBoolTry(ExtFunction.FileKeyValueEx("debug显示接收数组", "false", ".txt")))
            {
                Loger.d("接收到数组" + returnEty.funId);
            }
            Loger.d("分析detail用时" + (DateTime.Now - start).TotalMilliseconds);
            return returnEty;
        }

        /// <summary>
        /// Offsets count hex characters, two per byte, from the opening 7E. They give the message
        /// id at 2-5, the properties at 6-9, the device number at 10-21 and the sequence number at
        /// 22-25. The body then runs up to the last four characters, which hold the checksum and
        /// the closing 7E.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EtyBase GetEtyBaseByHexString(string protoData)
        {
            DateTime start = DateTime.Now;
            EtyBase ety = new EtyBase();

            string msgId = protoData.Substring(2, 4);//协议号

            string s = protoData.Substring(6, 4);
            // The two property bytes are spelled out as 16 binary digits, and the last ten are
            // taken as the length; e.g. "0105" gives 0000000100000101, whose last ten digits
            // 0100000101 are 261.
            s = long.Parse(Convert.ToString(Convert.ToInt16(s.Substring(0, 2), 16), 2)).ToString("00000000") + long.Parse(Convert.ToString(Convert.ToInt16(s.Substring(2, 2), 16), 2)).ToString("00000000");
            int msgLen = Convert.ToInt32(s.Substring(6, 10), 2);


            // The digits are read as they appear in hex, so 000000000123 becomes "123", and all
            // zeros becomes "0".
            string devNum = protoData.Substring(10, 12).TrimStart('0');
            if (ExtFunction.IsEmpty(devNum))
            {
                devNum = "0";
            }
            int recieveSN = Convert.ToInt16(protoData.Substring(22, 4), 16);
            ety.msgId = msgId;
            ety.devNum = devNum;
            ety.msgLength = msgLen;
            ety.recieveSN = recieveSN;
            int contLeng = protoData.Length - 26 - 4;//协议起始7E ，协议说明 序列号， 包长度， 使用位置， 长度内容，校验位，结尾7E
            if (contLeng > 0)
            {
                ety.msgContent = protoData.Substring(26, contLeng);
            }
            Loger.d("分析base用时" + (DateTime.Now - start).TotalMilliseconds);
            return ety;
        }
    }
}
