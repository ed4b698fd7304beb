/*
 * Runs one TCP connection to the outer-network server. The constructor stores the stream, and
 * RevieveThead then blocks while reading it, collecting bytes in byteDataList until ProccessEx
 * yields complete frames. Each frame goes to OnRecieveProtoData, which parses it into an EtyBase
 * and dispatches on msgId: it writes a reply, queues a parsed message for the owning
 * ClientConnector, or only logs. Every write goes through SendByte, which advances the shared
 * sendSN counter after each successful write. When the read loop ends for any reason,
 * StopCommunicate closes the socket once and detaches this user from the connector if it is still
 * the current one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using NetComm.Biz;
using NetComm.PureTcp;
using UitilityFrameX.Tools;

namespace NetComm
{
    public class ClientUser : IUser
    {
        /// <summary>
        /// Owning connector. OnRecieveProtoData hands queued messages to it, and StopCommunicate
        /// resets its connection state.
        /// </summary>
        public ClientConnector cc;

        public string userName;
        public string userId;

        private TcpClient clientTcp;
        private NetworkStream clientNetworkStrem;

        /// <summary>
        /// Refreshed on every read that returns data, so it records when bytes last arrived, not
        /// when bytes were last sent.
        /// </summary>
        public DateTime lastCommTime = DateTime.Now;

        /// <summary>
        /// Device number written into every outgoing frame. The constructor replaces this default,
        /// and each incoming frame reloads it from the thisdevNum file key.
        /// </summary>
        public string devNum = "013670444059";
        /// <summary>
        /// Log tag only; the constructor replaces it with the text returned by GetIpPortInfo for
        /// the socket.
        /// </summary>
        public string devNumDebug = "013670444059";

        /// <summary>
        /// Outgoing serial number, read whenever a frame is built and incremented only after a
        /// write succeeds, so a failed write leaves the next frame with the same number.
        /// </summary>
        public int sendSN = 0;
        /// <summary>
        /// Serial number of the most recently parsed incoming frame; the 8100 reply echoes it back.
        /// </summary>
        public int recieveSN = 0;

        #region 创建ClientUser构造函数
        /// <summary>
        /// Only stores the connection; nothing is read until RevieveThead is called, and that call
        /// blocks until the connection ends.
        /// </summary>
        public ClientUser(ClientConnector cc, NetworkStream ns, TcpClient tcpClient, string devNum)
        {
            this.cc = cc;
            clientNetworkStrem = ns;
            clientTcp = tcpClient;
            this.devNum = devNum;
            devNumDebug = ST<TcpFunctionHelper>.Obj.GetIpPortInfo(tcpClient);
            Loger.d(devNumDebug, "已连接到外网服务器");
        }
        #endregion

        #region  实现了 IUser接口
        System.Text.StringBuilder recieveSB = new StringBuilder();
        /// <summary>
        /// Holds received bytes across reads so that a frame split over several reads can still be
        /// completed; it is passed by ref to ProccessEx, which returns the complete frames found.
        /// </summary>
        public List<byte> byteDataList = new List<byte>();

        

        /// <summary>
        /// Compared with cc.connectUid on shutdown, so that only the user the connector currently
        /// tracks clears the connector's state.
        /// </summary>
        public string connectUid = "";
        public bool isStop = false;

        /// <summary>
        /// Blocking read loop, reading up to 1024 bytes at a time. Every chunk is appended to
        /// byteDataList before framing, so partial frames wait for the next read.
        /// </summary>
        public void RevieveThead()
        {
            byte[] bytes = new byte[1024];

            while (true)
            {
                try
                {
                    int readCount = 0;
                    // A zero-byte read from a NetworkStream means the remote side closed the
                    // connection, so the loop ends normally.
                    if ((readCount = clientNetworkStrem.Read(bytes, 0, 1024)) == 0)
                    {
                        Loger.d(devNumDebug, "接收到零字节数据，连接断开");
                        break;
                    }
                    lastCommTime = DateTime.Now;

                    for (int i = 0; i < readCount; i++)
                    {
                        byteDataList.Add(bytes[i]);
                    }

                    // May return several frames from one read, or none if the buffer holds only a
                    // partial frame; each frame is handled in order on this thread.
                    List<string> protoList = ST<ProtoDataHelper>.Obj.ProccessEx(ref byteDataList);
                    foreach (string protoData in protoList)
                    {
                        OnRecieveProtoData(protoData);
                    }

                }
                catch (Exception ex)
                {
                    Loger.e("接收数据出错,连接断开", ex);
                    break;
                }

            }
            // Reached after both a clean close and an exception, so the socket is released on
            // every exit path.
            StopCommunicate();
        }

        public void StopCommunicate()
        {
            // Guard so that repeated calls, or calls from another path, close the stream only
            // once.
            if (!isStop)
            {
                isStop = true;
                try
                {

                    Loger.d(devNumDebug, "clientuser关闭通讯");

                    // A newer ClientUser may already be attached to the connector; resetting
                    // isConnect and clientUser only on a matching uid keeps that newer connection
                    // intact.
                    if (cc.connectUid == connectUid)
                    {
                        cc.isConnect = false;
                        cc.clientUser = null;
                    }

                    clientNetworkStrem.Close();
                    clientTcp.Close();
                }
                catch (Exception ex)
                {
                    Loger.e("关闭通讯发生异常", ex);
                }
            }
        }
        #endregion

        //接收到外网发来的协议数据
        public void OnRecieveProtoData(string protoData)
        {
            Loger.d(devNumDebug, "接收到协议数据" + protoData);
            // Frames that do not parse into an entity are logged and dropped without any reply.
            var etyBase = ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(protoData);
            if (etyBase == null)
            {
                Loger.d(devNumDebug, "接收到的实体为空" + protoData);
                return;
            }
            // Attaches this connection to the entity so that code receiving it later can reply on
            // the same socket.
            etyBase.user = this;
            string msgId = etyBase.msgId;
            // Reloaded from the file store, with "0" as the default, before any reply is built.
            // The branches below therefore use the stored device number, not the one kept from the
            // previous frame.
            devNum = "thisdevNum".FileKeyValueEx("0", ".txt");
            recieveSN = etyBase.recieveSN;

            #region 各种命令字的处理
            // Saved before dispatch because the common reply below must echo the serial number of
            // this exact incoming frame.
            int localSN = etyBase.recieveSN;
            if (msgId == "8001")
            {
                string content = etyBase.msgContent.Substring(8, 2);
                Loger.d(devNumDebug, "通用应答" + etyBase.msgContent);
            }
            else if (msgId == "8100")
            {
                //在这里反馈用户登陆信息
                byte[] dataInResult = new byte[] { 0x81, 0x00 };
                // Reply body for 8100: two bytes of the received serial number, one 0x00 byte,
                // then devNum in GBK. A 12-character ASCII devNum gives 2 + 1 + 12 = 15 bytes.
                byte[] dataInResult2 = ByteDataConverter.Instance.ConvertInt16ToBytes((UInt16)recieveSN);
                byte[] bytesDevNum = Encoding.GetEncoding("GBK").GetBytes(devNum);

                byte[] dataInContent = new byte[bytesDevNum.Length + 3];
                dataInContent[0] = dataInResult2[0];
                dataInContent[1] = dataInResult2[1];
                dataInContent[2] = 0x00;
                bytesDevNum.CopyTo(dataInContent, 3);//成功用户登陆后反馈运行配置给客户端 长度 2+1+13字（13是可能的gbk长度，发数据的时候是自适应长度）

                byte[] bytes = ST<TcpMessageCreator>.Obj2.GetSendMessageByParam(devNum, sendSN, dataInResult, dataInContent, "");
                // Sent before devNum is updated below, so this reply still carries the device
                // number read from the file.
                SendByte(bytes);

                try
                {
                    // The content is hex-decoded to text, trimmed and parsed; only a positive
                    // number replaces devNum, left-padded with zeros to 11 characters. For
                    // example, text "42" becomes "00000000042".
                    string displayToSrc = ByteDataConverter.Instance.HexToStr(etyBase.msgContent);
                    //修改标识
                    if (!displayToSrc.IsEmpty())
                    {
                        int numId = displayToSrc.Trim().ToIntTry();
                        if (numId > 0)
                        {
                            devNum = numId.ToString().PadLeft(11, '0');
                        }
                    }
                }
                catch (Exception ex)
                {
                    Loger.e("更新用户登陆信息出错", ex);
                }
            }
            else if (msgId == "8104")
            {
                Loger.d(devNumDebug, "终端参数查询返回");
            }
            else if (msgId == "8900")
            {
                //不处理
            }
            else if (msgId == "8200" || msgId.ToLower() == "80ec" || msgId.ToLower() == "80ed" || msgId.ToLower() == "80ee" || msgId.ToLower() == "80ef")
            {
                // Acknowledges 8200 and 80ec through 80ef with a common reply echoing localSN.
                // 8200 is matched exactly, while the 80ec–80ef ids are compared
                // case-insensitively.
                byte[] bytes = ST<TcpMessageCreator>.Obj2.GetServerCommonReply(devNum, sendSN, localSN);
                SendByte(bytes);
            }
            else if (msgId == "8EEA")
            {

                var etyMsg = ST<TcpMessageAnalyser>.Obj.GetEtyMessageByEtyBase(etyBase);
                // Converts the frame to an EtyMessage and queues the callback on the work queue,
                // so the connector's handler runs off the read loop and does not delay further
                // reads.
                ST<ProccessWorkQueue>.Obj5.Enque(new Action(() => { cc.InvokeOnRecieveMsg(etyMsg); }), "消息接收处理线程InvokeOnRecieveMsg");
            }
            else if (msgId == "8FFA")
            {

                var etyMsg = ST<TcpMessageAnalyser>.Obj.GetEtyMessageByEtyBase(etyBase);
                ST<ProccessWorkQueue>.Obj5.Enque(new Action(() => { cc.InvokeOnRecieveMsg(etyMsg); }), "消息接收处理线程InvokeOnRecieveMsg");
            }
            else if (msgId == "8DDA")
            {

                var etyMsg = ST<TcpMessageAnalyser>.Obj.GetEtyMessageByEtyBase(etyBase);
                ST<ProccessWorkQueue>.Obj5.Enque(new Action(() => { cc.InvokeOnRecieveMsg(etyMsg); }), "消息接收处理线程InvokeOnRecieveMsg");
            }
            else if (msgId == "8CCA")
            {

                var etyMsg = ST<TcpMessageAnalyser>.Obj.GetEtyMessageByEtyBase(etyBase);
                ST<ProccessWorkQueue>.Obj5.Enque(new Action(() => { cc.InvokeOnRecieveMsg(etyMsg); }), "消息接收处理线程InvokeOnRecieveMsg");
            }
            else
            {
                // Any other id is only logged; no reply is sent.
                Loger.d(devNumDebug, "无法识别消息" + msgId);
            }
            #endregion
        }

        /// <summary>
        /// Builds a frame from the message using the current devNum and sendSN, then writes it
        /// through SendByte, which advances sendSN.
        /// </summary>
        public void SendEty(EtyMessage ety)
        {
            byte[] bytes = ST<TcpMessageCreator>.Obj2.GetSendMessageByEty(devNum, sendSN, ety);
            SendByte(bytes, "发送数组" + ety.funId);
        }

        /// <summary>
        /// Write errors are logged and swallowed, so callers cannot tell that a send failed, and
        /// sendSN stays unchanged when the write throws.
        /// </summary>
        public void SendByte(byte[] bytes, string dataType = "")
        {
            try
            {
                clientNetworkStrem.Write(bytes, 0, bytes.Length);
                sendSN++;
                Loger.d(devNumDebug,dataType);
            }
            catch (Exception ex)
            {
                Loger.e("发送数据出错", ex);
            }
        }
    }
}
