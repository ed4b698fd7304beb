/*
 * Data holders for one parsed protocol frame. EtyBase carries the header fields and the raw
 * content. EtyBytes and EtyMessage add a function id, an operate time, an operate number and a
 * content list, as byte arrays and strings respectively. CopyEty moves the header fields between
 * instances, and every EtyMessage gets a fresh operate number when constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NetComm
{
    /// <summary>
    /// 消息体的包装类
    /// </summary>
    public class EtyBase
    {  
        public int msgLength = 0;
        public int recieveSN = 0;
        
        /// <summary>
        /// 指向唯一一个设备外网标识号
        /// </summary>
        public string devNum = "";
        public string msgId = "";
        public string msgContent = "";

        public IUser user = null;

        public string local2remote = "";
        

        /// <summary>
        /// Copies devNum, msgId, msgLength, recieveSN, user and local2remote onto the target.
        /// msgContent keeps whatever the target already held, and user is shared by reference.
        /// </summary>
        public void CopyEty(EtyBase to)
        {
            var from = this;
            to.devNum = from.devNum;
            to.msgId = from.msgId;            
            to.msgLength = from.msgLength;
            to.recieveSN = from.recieveSN;
            to.user = this.user;
            to.local2remote = from.local2remote;
        }
    }

    public class EtyBytes : EtyBase
    {

        public byte[] funId = new byte[0];
        /// <summary>
        /// Set per instance to the encoded text of the creation time, in the current culture's date
        /// format.
        /// </summary>
        public byte[] operateTime = Nat123Encoding.Default.GetBytes(DateTime.Now.ToString());
        /// <summary>
        /// 操作编号不存储在文件中
        /// </summary>
        public byte[] operateNum = new byte[0];//bytes
        public List<byte[]> msgContentList = new List<byte[]>();
    }
    public class EtyMessage : EtyBase
    {
        public EtyMessage()
        {
            // Field initializers run before this body, so the empty operateNum initializer does
            // not overwrite the GUID assigned here.
            UpdateUniqueOperateNum();
        }
        public string funId = "";
        public string operateTime = DateTime.Now.ToString();

        /// <summary>
        /// 操作编号不存储在文件中
        /// </summary>
        public string operateNum = "";
        public byte[] byteUid = new byte[0];
        public byte[] byteContent = new byte[0];

        public List<string> msgContentList = new List<string>();
        public string UpdateUniqueOperateNum()
        {
            // The "n" format gives 32 hex digits with no hyphens.
            string operateNum = Guid.NewGuid().ToString("n");
            this.operateNum = operateNum;
            return operateNum;
        }
    }
}
