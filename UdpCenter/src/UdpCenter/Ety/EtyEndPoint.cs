/*
 * Represents one remote debug client and its P2P tunnel sessions. server_OnRecieveMsg routes
 * incoming EtyMessage objects by funId to handlers for replies, liveness and tunnels. Outgoing
 * traffic goes through SendEty, which asks udpClient for a UdpClientUser by trying lanDebugDevNum,
 * then wanDebugDevNum, then intelDebugDevNum. data4p2p creates one PureClientUser per connectId in
 * pcusP2p under ThreadLockP2p, sends it a connect string and forwards each payload, while that
 * object calls back into SendByte2VisitorP2p, SendEtyP2p and SendByte2VisitorP2pStop. Ack, resend
 * and stop messages find the session by connectId, and if the id is unknown they answer with
 * data4p2p2VisitorStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using NetComm;
using NetComm.PureTcp;
using NetComm.Biz;
using System.Runtime.CompilerServices;

namespace UdpCenter.Ety
{
    /// <summary>
    /// 指定客户端连接信息封装
    /// </summary>
    public class EtyEndPoint
    {
        /// <summary>
        /// 外网ip
        /// </summary>
        public string wanIp;

        /// <summary>
        /// 内网ip地址
        /// </summary>
        public string lanIp;

        //网口调试设备客户端
        public string intelDebugDevNum;//隧道方式连接设备客户端

        public IPEndPoint intelEndPoint = null;


        /// <summary>
        /// Debug用户ID
        /// </summary>
        public string uid;
        public IPEndPoint wanEndPoint = null;      
        public IPEndPoint lanEndPoint = null;
        /// <summary>
        /// 外网udp设备号
        /// </summary>
        public string wanDebugDevNum;

        /// <summary>
        /// 局域网设备端链接设备客户端号
        /// </summary>
        public string lanDebugDevNum;

        /// <summary>
        /// 通信用udpclient
        /// </summary>
        public MyUdpClient udpClient = null;

        public DateTime wanLastRecieveTime = DateTime.MinValue;
        public DateTime lanLastRecieveTime = DateTime.MinValue;
        /// <summary>
        /// Set by TestPortReturn. Because it starts at DateTime.MinValue, CheckIsOnlineTest returns
        /// false until the first TestPortReturn arrives.
        /// </summary>
        public DateTime TestPortReturnTime = DateTime.MinValue;
        /// <summary>
        /// Set to true only by TestPortReturn and never set back to false in this class.
        /// </summary>
        public bool HasReturnTestMsg = false;
        /// <summary>
        /// xx最近收到的消息
        /// </summary>
        public EtyMessage msgLatest=null;

        /// <summary>
        /// Receives messages for this endpoint and dispatches them by funId. Any funId not listed
        /// falls through and is ignored. An exception from a handler, such as a too-short
        /// msgContentList, is caught and logged here and does not reach the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void server_OnRecieveMsg(EtyMessage msg)
        {
            try
            {
                Loger.d("EtyEndPoint接收到" + msg.funId.ToStringTry());
                switch (msg.funId)
                {
                    case "TestPort":
                        this.TestPort(msg);
                        break;
                    case "TestPortReturn":
                        this.TestPortReturn(msg);
                        // msgLatest is assigned after the handler runs, and only for the
                        // reply-type messages, never for tunnel traffic.
                        this.msgLatest = msg;
                        break;
                    case "ConnectServerClientReturnReturn":
                        this.ConnectServerClientReturnReturn(msg);
                        this.msgLatest = msg;
                        break;
                    case "ConnectServerClientReturnReturnReturn":
                        this.msgLatest = msg;
                        break;
                    case "data4p2p":
                        {
                            this.data4p2p(msg);
                            break;
                        }
                    // SendAck and data4p2p2VisitorAck share one handler, so both are treated as
                    // acknowledgements from the visitor.
                    case "SendAck":
                    case "data4p2p2VisitorAck":
                        {
                            this.data4p2p2VisitorAck(msg);
                            break;
                        }
                    // SendResendReq and data4VistorReSendReq both end in pcu.data4VistorReSendReq.
                    // They differ only in which index they log.
                    case "SendResendReq":
                        {
                            this.SendResendReq(msg);
                            break;
                        }
                    case "data4VistorReSendReq":
                        {
                            this.data4VistorReSendReq(msg);
                            break;
                        }
                    case "StopP2p2Client":
                        {
                            this.StopP2p2Client(msg);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Loger.e("MyUdpClient处理接收server_OnRecieveMsg(EtyMessage msg)出错" + msg.funId.ToStringTry(),ex);
            }
            
        }

        /// <summary>
        /// The client counts as online while less than 35 seconds have passed since the last
        /// TestPortReturn. For example, 20 s returns true and 35 s or more returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckIsOnlineTest()
        {
            bool resb = false;
            var d = DateTime.Now - this.TestPortReturnTime;
            if (d.TotalSeconds < 35)
            {
                resb = true; ;
            }
            return resb;
        }

        /// <summary>
        /// Looks up the UdpClientUser for the LAN device number, and if none is found, the one for
        /// the WAN number. It returns true only if that user's lastCommTime is under 60 seconds
        /// old. intelDebugDevNum is not tried here, and the result is false when neither lookup
        /// finds a user.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckIsOnlineUser()
        {
            bool resb = false;

            var user = this.udpClient.GetServerUserByLocal2RemoteLock(this.lanDebugDevNum);
            if (user==null)
            {
                user = this.udpClient.GetServerUserByLocal2RemoteLock(this.wanDebugDevNum);
            }
            if (user != null)
            {
                var d = DateTime.Now - user.lastCommTime;
                if (d.TotalSeconds < 60)
                {
                    resb = true; ;
                }
            }
            return resb;
        }

        /// <summary>
        /// 获取返回消息
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EtyMessage GetCommonMsgReturn(EtyMessage msg)
        {
            // Builds a reply whose funId is the request's funId plus "Return" and whose operateNum
            // is copied from the request. For example, TestPort becomes TestPortReturn and
            // ConnectServerClientReturnReturn becomes ConnectServerClientReturnReturnReturn, which
            // server_OnRecieveMsg also handles.
            return new EtyMessage()
            {
                funId = msg.funId + "Return",
                operateNum = msg.operateNum
            };
        }

        /// <summary>
        /// Replies with TestPortReturn carrying the sender's devNum. The reply goes straight back
        /// to the UdpClientUser that delivered msg and does not use SendEty's device lookup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TestPort(EtyMessage msg)
        {
            EtyMessage msgr = GetCommonMsgReturn(msg);
            var user = msg.user as UdpClientUser;
            msgr.msgContentList.Add(user.devNum);
            user.SendEty(msgr);
        }


        /// <summary>
        /// Same pattern as TestPort: the reply has "Return" appended to the funId and goes back to
        /// msg.user with its devNum.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectServerClientReturnReturn(EtyMessage msg)
        {
            EtyMessage msgr = GetCommonMsgReturn(msg);
            var user = msg.user as UdpClientUser;
            msgr.msgContentList.Add(user.devNum);
            user.SendEty(msgr);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TestPortReturn(EtyMessage msg)
        {
            // This timestamp is what CheckIsOnlineTest measures against.
            this.TestPortReturnTime = DateTime.Now;
            this.HasReturnTestMsg = true;
        }

        #region 互通设备
        /// <summary>
        /// 优先使用局域网地址，当不存在时使用互联网穿透地址
        /// </summary>
        /// <param name="ety">发送的消息</param>
        /// <returns>数据包是否发送成功</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendEty(EtyMessage ety, bool autoReSend = false)
        {
            // Returns true as soon as a user is found and handed the message, so the result does
            // not confirm delivery. autoReSend is passed through to that user's SendEty.
            UdpClientUser user;
            //优先查找本地设备
            user = this.udpClient.GetServerUserByLocal2RemoteLock(this.lanDebugDevNum);
            if (user == null)
            {
                user = this.udpClient.GetServerUserByLocal2RemoteLock(this.wanDebugDevNum);
            }
            if (user == null)
            {
                // The intel device number is the last fallback, tried only when neither the LAN
                // nor the WAN number resolves.
                user = this.udpClient.GetServerUserByLocal2RemoteLock(this.intelDebugDevNum);
            }
            bool res=false;
            if (user != null)
            {
                user.SendEty(ety, autoReSend);
                res = true;
            }
            return res;
        }
        #endregion

        #region 互通设备
        /// <summary>
        /// 优先使用局域网地址，当不存在时使用互联网穿透地址
        /// </summary>
        /// <param name="bts">发送的数据</param>
        /// <returns>数据包是否发送成功</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendBytes(byte[] bts,  bool autoReSend = false)
        {
            // Unlike SendEty, this tries only the LAN and WAN device numbers, never
            // intelDebugDevNum. It returns true once the bytes are handed to a user.
            UdpClientUser user;
            //优先查找本地设备
            user = this.udpClient.GetServerUserByLocal2RemoteLock(this.lanDebugDevNum);
            if (user == null)
            {
                user = this.udpClient.GetServerUserByLocal2RemoteLock(this.wanDebugDevNum);
            }
            bool res = false;
            if (user != null)
            {
                user.SendByte(bts, "");
                res = true;
            }
            return res;
        }
        #endregion


        #region P2P的方法

        /// <summary>
        /// 访问端端口连接映射链接信息
        /// </summary>
        private Dictionary<string, PureClientUser> pcusP2p = new Dictionary<string, PureClientUser>();

        /// <summary>
        /// Every read and write of pcusP2p happens inside this lock. The PureClientUser that is
        /// looked up is then used outside the lock.
        /// </summary>
        private object ThreadLockP2p = new object();

        /// <summary>
        /// 收到P2P数据
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void data4p2p(EtyMessage msg)
        {
            // Layout of msgContentList: [0] connectId, [1] uid, [2] tokenid, [3] isUdp flag, [4]
            // packet index, optional [5] TCP connect seconds, optional [6] site name. Indexes 0 to
            // 4 must exist.
            byte[] bytes = msg.byteContent;
            string connectId = msg.msgContentList[0];
            string uid = msg.msgContentList[1];
            string tokenid = msg.msgContentList[2];
            bool isUdp = msg.msgContentList[3].ToBoolTry();
            string tcpConnectSecond = "";
            // If index 5 is missing or empty, the value falls back to "0". For example, a 5-item
            // list gives "0".
            if (msg.msgContentList.Count >= 6)
            {
                tcpConnectSecond = msg.msgContentList[5].ToStringTry();
            }
            if (tcpConnectSecond.IsEmpty())
            {
                tcpConnectSecond = "0";
            }

            string visitSiteName = "nat123test";
            if (msg.msgContentList.Count >= 7)
            {
                visitSiteName = msg.msgContentList[6].ToStringTry();
            }
            bool isNewCreate = false;
            PureClientUser pcu=null;
            // Lookup and insert happen in one locked block, so two packets for the same new
            // connectId create a single PureClientUser. isNewCreate is true only for the call that
            // inserted it.
            lock (ThreadLockP2p)
            {
                bool isContain = pcusP2p.ContainsKey(connectId);
                if (isContain)
                {
                     pcu = pcusP2p[connectId];
                }
                else
                {
                    pcu = new PureClientUser();
                    pcu.isP2p = true;
                    isNewCreate = true;
                    pcu.isUdp = isUdp;
                    pcu.connectId = connectId;
                    // These callbacks let the session send data, send messages and stop itself
                    // through this endpoint, and every path ends in SendEty.
                    pcu.SendByte2VisitorP2pFunc = this.SendByte2VisitorP2p;
                    pcu.StopP2pFunc = this.SendByte2VisitorP2pStop;
                    pcu.devNum = msg.local2remote;
                    pcu.SendEtyFunc = this.SendEtyP2p;
                    pcusP2p.Add(connectId, pcu);

                    //根据包来源设置包大小
                    var clientLan = this.CheckIsLan();
                    bool lanIpTrans = false;
                    string remoteIp = "";
                    if (msg.user != null)
                    {
                        var u = msg.user as UdpClientUser;
                        if (u != null)
                        {
                            remoteIp = u.remoteIp;
                        }
                    }
                    if (remoteIp.StartsWith("192.") || remoteIp.StartsWith("10."))
                    {
                        Loger.d("局域网ip传输");
                        lanIpTrans = true;
                    }
                    if (!lanIpTrans)
                    {
                        if (clientLan != null)
                        {
                            Loger.d("局域网传输");
                            lanIpTrans = true;
                        }
                        else
                        {
                            Loger.d("广域网传输");
                        }
                    }
                    if (lanIpTrans)
                    {
                        pcu.packetAmountK = Global.SettingValue("lanpacketAmountK", "25").ToIntTry();
                    }
                    
                }
            }
            // The packet index is read from [4] for every packet, new session or not, and is
            // parsed with ToIntTry.
            var packetIndex = msg.msgContentList[4].ToIntTry();
           
            Loger.d(connectId + "收到包" + packetIndex + "前一包号为" + pcu.packetIndexRec);
            string connectLocalSite = "";
            byte[] connectLocalSiteBytes = null;
            // The connect string is sent only once per session, on the packet that created it. The
            // payload below is forwarded on every call with tag ToClient and its packet index.
            if (isNewCreate)
            {
                try
                {
                    // Fields are joined by "|" and identified only by their position, so adding or
                    // removing an Append shifts every later field.
                    StringBuilder connectLocalSiteSb = new StringBuilder();
                    connectLocalSiteSb.Append("nat123Visitor");
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(uid);
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(tokenid);
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append("visitorSite");
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append("1");
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(msg.local2remote);
                    connectLocalSiteSb.Append("|");
                    //not use
                    connectLocalSiteSb.Append("false");
                    // not use
                    string useHttps = "";
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(useHttps);
                    // not use
                    bool useWebSocket = false;
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(useWebSocket.ToString());
                    // not use
                    bool isBizTcp = false;
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(isBizTcp.ToString());
                    //连接数
                    connectLocalSiteSb.Append("|");
                    // The connection count is read through FileKeyValueEx, with "5" as the
                    // default.
                    connectLocalSiteSb.Append(ExtFunction.FileKeyValueEx("客户端连接数","5",".txt"));
                    //当前访客数
                    bool useendBol = true;
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(useendBol);
                    //不用
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(tcpConnectSecond);
                    //访问的站点名
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(visitSiteName);
                    //不用
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append("0");
                    //不用
                    string isOneLongConnect = "0";
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(isOneLongConnect);
                    //客户端版本 不用
                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append(BizCommonFunction.version);
                    // 不用
                    connectLocalSiteSb.Append("|");
                    bool isUdpConnect = isUdp;
                    connectLocalSiteSb.Append(isUdpConnect);

                    connectLocalSiteSb.Append("|");
                    connectLocalSiteSb.Append("true");
                    connectLocalSite = connectLocalSiteSb.ToString();
                    // The last Append is "true", so this check always adds a trailing "|".
                    if (!connectLocalSite.EndsWith("|"))
                    {
                        connectLocalSite += "|";
                    }

                    Loger.d(connectId+"初始化连接字符串"+ connectLocalSite);

                    // PureConfig's heartArray is appended after the encoded text. For example, 120
                    // text bytes and an 8-byte array give a 128-byte buffer.
                    var b1 = Nat123Encoding.Default.GetBytes(connectLocalSite);
                    var b2 = ST<PureConfig>.Obj.heartArray;
                    var b3 = new byte[b1.Length + b2.Length];
                    Array.Copy(b1, 0, b3, 0, b1.Length);
                    Array.Copy(b2, 0, b3, b1.Length, b2.Length);
                    connectLocalSiteBytes = b3;
                    //加密
                    for (int i = 0; i < connectLocalSiteBytes.Length; i++)
                    {
                        // Each byte is replaced by its bitwise complement, so 0x41 becomes 0xBE.
                        // Doing the same step again restores the data.
                        connectLocalSiteBytes[i] = (byte)~connectLocalSiteBytes[i];
                    }
                    // Sent with tag Connect and index -1 before the first payload. If building or
                    // sending it throws, the error is logged and the payload is still forwarded.
                    pcu.SendByte2ObjectServerP2p(connectLocalSiteBytes, "Connect", -1);
                }
                catch (Exception ex)
                {
                    Loger.e("ConnectPureuser出错", ex);
                }
                
            }
            //发送包
            pcu.SendByte2ObjectServerP2p(bytes, "ToClient", packetIndex);
        }

        /// <summary>
        /// 局域网传输返回局域网客户端
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UdpClientUser CheckIsLan()
        {
            //查询是否连接
            return this.udpClient.GetServerUserByLocal2RemoteLock(this.lanDebugDevNum);
        }

        /// <summary>
        /// Callback the session uses to send data back to the visitor. One EtyMessage is cached in
        /// pcu.msg. The first call creates it with funId data4p2p2Visitor and content [connectId,
        /// index], and later calls overwrite only index 1 and byteContent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendByte2VisitorP2p(byte[] bytes, PureClientUser pcu,int packetIndex)
        {
            if (pcu.msg == null)
            {
                pcu.msg = new EtyMessage();
                pcu.msg.funId = "data4p2p2Visitor";
                pcu.msg.msgContentList.Add(pcu.connectId);
                pcu.msg.msgContentList.Add(packetIndex.ToString());
            }
            else
            {
                pcu.msg.msgContentList[1] = packetIndex.ToString();
            }
            var msg = pcu.msg;
            msg.byteContent = bytes;
            Loger.d( pcu.connectId + "发送数据给访问者" + packetIndex+"长度"+bytes.Length);
            // Sent with autoReSend true. The result is SendEty's result, so it is false only when
            // no device route is found.
            return this.SendEty(msg,true);
        }

        /// <summary>
        /// Removes the session from pcusP2p, doing nothing if it is already gone, and then tells
        /// the visitor to stop with data4p2p2VisitorStop for that connectId.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendByte2VisitorP2pStop(PureClientUser pcu)
        {
            lock (this.ThreadLockP2p)
            {
                bool isContain = this.pcusP2p.ContainsKey(pcu.connectId);
                if (isContain)
                {
                    this.pcusP2p.Remove(pcu.connectId);
                }
            }
            string connectId= pcu.connectId;
            return this.StopP2p2visitorByconnectId(connectId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool StopP2p2visitorByconnectId(string connectId)
        {
            // This stop message is also sent for connectIds that pcusP2p does not know, from the
            // ack and resend handlers.
            EtyMessage msg = new EtyMessage();
            msg.funId = "data4p2p2VisitorStop";
            msg.msgContentList.Add(connectId);
            return this.SendEty(msg,true);
        }

        /// <summary>
        /// 强制关闭P2p隧道通路
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public  void StopP2p2Client(EtyMessage msg)
        {
            byte[] bytes = msg.byteContent;
            // Only [0] is read, the connectId. An unknown id is just logged, and no stop is sent
            // back.
            string connectId = msg.msgContentList[0];

            PureClientUser pcu = null;
            lock (ThreadLockP2p)
            {
                bool isContain = pcusP2p.ContainsKey(connectId);
                if (isContain)
                {
                    pcu = pcusP2p[connectId];
                }
            }
            if (pcu != null)
            {
                // needSendStopP2p is cleared before StopCommunicate is called. The pcusP2p entry
                // is not removed here.
                pcu.needSendStopP2p = false;
                pcu.StopCommunicate();
            }
            else
            {
                Loger.d("无效连接号不用关闭连接");
            }
        }

        /// <summary>
        /// 接收访问者发过来的确认
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void data4p2p2VisitorAck(EtyMessage msg)
        {
            byte[] bytes = msg.byteContent;
            string connectId = msg.msgContentList[0];

            PureClientUser pcu = null;
            lock (ThreadLockP2p)
            {
                bool isContain = pcusP2p.ContainsKey(connectId);
                if (isContain)
                {
                    pcu = pcusP2p[connectId];
                }
            }
            if (pcu != null)
            {
                // [1] holds the acknowledged packet index. The optional [2] success flag defaults
                // to true when the list has only two items.
                var packetIndex=msg.msgContentList[1].ToIntTry();
                bool isSuccess = true;
                if (msg.msgContentList.Count >= 3)
                {
                    isSuccess = msg.msgContentList[2].ToBoolTry();
                }
                pcu.RecieveAck(packetIndex, isSuccess);
                Loger.d(pcu.connectId +"收到确认"+ packetIndex);
            }
            else
            {
                Loger.d("无效连接号不用关闭连接");
                // An ack for an unknown connectId is answered with a stop for that id.
                this.StopP2p2visitorByconnectId(connectId);
            }
        }


        /// <summary>
        /// 访问者重新对设备映射管道发射数据
        /// </summary>
        /// <param name="msg"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void data4VistorReSendReq(EtyMessage msg)
        {
            byte[] bytes = msg.byteContent;
            string connectId = msg.msgContentList[0];

            PureClientUser pcu = null;
            lock (ThreadLockP2p)
            {
                bool isContain = pcusP2p.ContainsKey(connectId);
                if (isContain)
                {
                    pcu = pcusP2p[connectId];
                }
            }
            if (pcu != null)
            {
                // The requested index from [1] is passed on, while the log shows the session's
                // PacketIndexSendAck instead.
                var packetIndex = msg.msgContentList[1].ToIntTry();
                Loger.d(pcu.connectId + "收到重传请求" + pcu.PacketIndexSendAck);
                pcu.data4VistorReSendReq(packetIndex);
            }
            else
            {
                Loger.d("无效连接号不用data4p2pNeedReSend");
                this.StopP2p2visitorByconnectId(connectId);
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendEtyP2p(EtyMessage msg)
        {
            // Used by the session for its own messages and always requests autoReSend.
            return this.SendEty( msg,true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendResendReq(EtyMessage msg)
        {
            byte[] bytes = msg.byteContent;
            string connectId = msg.msgContentList[0];

            PureClientUser pcu = null;
            lock (ThreadLockP2p)
            {
                bool isContain = pcusP2p.ContainsKey(connectId);
                if (isContain)
                {
                    pcu = pcusP2p[connectId];
                }
            }
            if (pcu != null)
            {
                // Same flow as data4VistorReSendReq, except the log shows the requested index. An
                // unknown connectId gets a stop reply.
                var packetIndex = msg.msgContentList[1].ToIntTry();
                Loger.d(pcu.connectId + "收到重传请求" + packetIndex);
                pcu.data4VistorReSendReq(packetIndex);
            }
            else
            {
                Loger.d("无效连接号不用重传");
                this.StopP2p2visitorByconnectId(connectId);
            }
        }

        #endregion

    }
}
