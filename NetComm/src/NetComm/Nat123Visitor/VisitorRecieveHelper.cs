/*
 * Builds and parses a visitor frame made of a start marker line, an info line holding six
 * '|'-separated fields, and an end marker line. CreateVisitorByte formats site, port, ip and three
 * flags into that frame as UTF-8. RebuilConfigItemByReiceveByte finds the markers in a receive
 * buffer, returns the info fields as strings, and cuts the consumed frame from the caller's buffer
 * through its ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetComm.ByteLib;
using System.Runtime.CompilerServices;

namespace NetComm.Nat123Visitor
{
    public class VisitorRecieveHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> RebuilConfigItemByReiceveByte(ref  byte[] byteRecieve)
        {
            try
            {
                List<string> tempItemAry = new List<string>();
                // Each marker is searched from offset 0. If any marker is missing, the method
                // returns null and leaves the buffer unchanged, so the caller can retry once more
                // bytes arrive.
                int startIndex = ByteHelper.Instance.IndexOf(byteRecieve, StaticByteText.Instance.GetByName("NAT123_IS_NAT123VisitorStart: true\r\n"), 0);
                if (startIndex < 0)
                {
                    return null;
                }

                int nat123InfoStart = ByteHelper.Instance.IndexOf(byteRecieve, StaticByteText.Instance.GetByName("NAT123_IS_NAT123VisitorInfo: "), 0);
                if (nat123InfoStart < 0)
                {
                    return null;
                }

                int endIndex = ByteHelper.Instance.IndexOf(byteRecieve, StaticByteText.Instance.GetByName("NAT123_IS_NAT123VisitorEnd: true\r\n"), 0);
                if (endIndex < 0)
                {
                    return null;
                }

                //提取包含nat123数据的字节部分
                byte[] nat123ItemByte = ByteHelper.Instance.GetStartEndByIndex(byteRecieve, nat123InfoStart + StaticByteText.Instance.GetByName("NAT123_IS_NAT123VisitorInfo: ").Length, endIndex);
                //调整byteRecieve
                byteRecieve = ByteHelper.Instance.RemoveStart(byteRecieve, endIndex + StaticByteText.Instance.GetByName("NAT123_IS_NAT123VisitorEnd: true\r\n").Length);

                string infoStr = Encoding.UTF8.GetString(nat123ItemByte).Trim();
                // RemoveEmptyEntries drops empty fields, so positions can shift: an empty site
                // gives "|80|..." and the list then starts with "80".
                var tempItms = from itm in infoStr.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries) select itm;
                tempItemAry = tempItms.ToList();

                return tempItemAry;
            }
            catch (Exception e)
            {
                Loger.e("RebuilConfigItemByReiceveByte处理访问者接收出错", e);
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] CreateVisitorByte(string site, string port, string ip, bool isUdp, bool isSendEncode, bool isRecieveEncode)
        {
            try
            {
                string vInfo = string.Format("NAT123_IS_NAT123VisitorStart: true\r\nNAT123_IS_NAT123VisitorInfo: {0}|{1}|{2}|{3}|{4}|{5}\r\nNAT123_IS_NAT123VisitorEnd: true\r\n", site, port, ip ,isUdp, isSendEncode, isRecieveEncode);                
                byte[] vInfoByte = Encoding.UTF8.GetBytes(vInfo);
                return vInfoByte;
            }
            catch (Exception e)
            {
                Loger.e("RebuilConfigItemByReiceveByte处理访问者接收出错", e);
            }            

            // On failure an empty array is returned, not null.
            return new byte[]{};
        }
    }
}
