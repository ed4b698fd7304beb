/*
 * Runs the visitor side of UDP hole punching: Start wires the receive events of two MyUdpClient
 * sockets, and Init installs four of this instance's methods as static callbacks on
 * Nat123VisitorSrcUser. CheckIsCanP2pFunc sends ConnectServerClient and polls until the target's
 * EtyEndPoint reports online. The reply, handled in ConnectServerClientReturn, builds that
 * endpoint, and SaveEtyEndPort4Test indexes it by uid and by up to three address keys.
 * server_OnRecieveMsg dispatches by funId: data, ack, resend and stop messages are routed by
 * connection id through connectId2User2, and anything else goes to the EtyEndPoint keyed by
 * local2remote. lockObj guards the two endpoint maps and connectId2User2LockObj guards
 * connectId2User2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NetComm;
using UdpCenter.Ety;

namespace UdpCenter.UdpLibVisitor
{
    /// <summary>
    /// Udp中转类
    /// </summary>
    public class UdpVisitorLib
    {

        /// <summary>
        /// 状态文字信息
        /// </summary>
        string statusMsg = "";
        /// <summary>
        /// 是否能连接p2p服务器
        /// </summary>
        bool canConnectP2pServer = false;
        /// <summary>
        /// Set true when a reconnect starts or an "ok" ConnectServerClientReturn arrives, and false
        /// when the reply is not "ok". Once canConnectP2pServer is true, CheckIsCanP2pFunc uses it
        /// to choose between the "target offline" and "your network failed" messages.
        /// </summary>
        bool isOk = true;
        /// <summary>
        /// Static, so it is shared by every instance; access is locked on the list itself. It holds
        /// the realIP of each target whose attempt ended without success. For a target that has a
        /// cnameServer and is already listed, CheckIsCanP2pFunc gives up after its first polling
        /// round.
        /// </summary>
        public static List<string> HasTestP2pList = new List<string>();
        /// <summary>
        /// 保存连接id和边界类映射关系
        /// </summary>
        Dictionary<string, NetComm.Nat123Visitor.Nat123VisitorSrcUser> connectId2User2 = new Dictionary<string, NetComm.Nat123Visitor.Nat123VisitorSrcUser>();

        /// <summary>
        /// Guards only connectId2User2. No method here holds it together with lockObj, because each
        /// method releases it before calling SendEty2Uid or any other code that takes lockObj.
        /// </summary>
        object connectId2User2LockObj = new object();
        /// <summary>
        /// 初始化回调函数
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Init()
        {
            // These are static assignments, so the instance that last called Init receives the
            // callbacks of every Nat123VisitorSrcUser. Each method group is bound to this
            // instance.
            NetComm.Nat123Visitor.Nat123VisitorSrcUser.CheckIsCanP2pFunc = CheckIsCanP2pFunc;
            NetComm.Nat123Visitor.Nat123VisitorSrcUser.ProccessIpPortItem4p2pFunc = ProccessIpPortItem4p2pFunc;
            NetComm.Nat123Visitor.Nat123VisitorSrcUser.StopP2pFunc = StopP2pFunc;
            NetComm.Nat123Visitor.Nat123VisitorSrcUser.SendEtyFunc = SendEtyFunc;
        }

        /// <summary>
        /// Main socket. It sends ConnectServerClient, receives the messages dispatched by
        /// server_OnRecieveMsg, and becomes the udpClient of every EtyEndPoint built from a
        /// ConnectServerClientReturn.
        /// </summary>
        public MyUdpClient server = new MyUdpClient();
        /// <summary>
        /// ip地址和连接套接字映射表
        /// </summary>
        public Dictionary<string, EtyEndPoint> endPoint2SocketList = new Dictionary<string, EtyEndPoint>();

        /// <summary>
        /// 对象锁
        /// </summary>
        public object lockObj = new object();

        /// <summary>
        /// uid对IP和端口
        /// </summary>
        public Dictionary<string, EtyEndPoint> uid2EndPort = new Dictionary<string, EtyEndPoint>();

        /// <summary>
        /// Second socket. Every message it receives gets an EtyEndPoint that is created on demand
        /// in endPoint2SocketList, keyed by the message's local2remote and bound to this socket.
        /// </summary>
        public MyUdpClient p2pClient = new MyUdpClient();

        /// <summary>
        /// 上次连接Server端时间
        /// </summary>
        DateTime lastConnect = DateTime.MinValue;
        /// <summary>
        /// Time of the last TestPort send. Starting at MinValue lets the first SendTestMsg pass its
        /// more-than-5-second check.
        /// </summary>
        DateTime lastTest = DateTime.MinValue;
        /// <summary>
        /// 构造函数
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public UdpVisitorLib()
        {
            // Start sets this flag again before starting the socket.
            server.isVisitor = true;
        }


        /// <summary>
        /// Dispatches on funId. SendAck shares data4p2pAck's handler and reads the same field
        /// layout. Every unmatched funId is treated as relay traffic and routed by d.local2remote.
        /// Any exception, including parse errors inside ConnectServerClientReturn, is caught and
        /// logged, so it never propagates to the event raiser.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void server_OnRecieveMsg(EtyMessage d)
        {
            try
            {
                Loger.d("UdpVisitorLib接收到" + d.funId.ToStringTry());
                switch (d.funId)
                {
                    case "ConnectServerClientReturn":
                        ConnectServerClientReturn(d);
                        break;
                    case "data4p2p2Visitor":
                        data4p2p2Visitor(d);
                        break;
                    case "data4p2pAck":
                        data4p2pAck(d);
                        break;
                    case "data4p2p2VisitorStop":
                        data4p2p2VisitorStop(d);
                        break;
                    case "SendResendReq":
                        SendResendReq(d);
                        break;
                    case "SendAck":
                        data4p2pAck(d);
                        break;
                    default:
                        // The keys in endPoint2SocketList are the wan, lan and intel strings added
                        // by SaveEtyEndPort4Test, plus the local2remote values added by
                        // p2pClient_OnRecieveMsg.
                        string local2remote1 = d.local2remote;
                        if (this.endPoint2SocketList.ContainsKey(local2remote1))
                        {
                            this.endPoint2SocketList[local2remote1].server_OnRecieveMsg(d);//udpCenter中继包走边界
                        }
                        else
                        {
                            Loger.i(d.funId + "不存在" + local2remote1);
                            // Fallback for an unknown sender address. The first content item is
                            // run through ToIntTry and back to a string, so a uid with leading
                            // zeros or padding is compared in plain number form.
                            var user2 = d.user as UdpClientUser;
                            string uidTry = "";
                            if (d.msgContentList.Count >= 1)
                            {
                                uidTry = d.msgContentList[0].ToIntTry().ToStringTry();
                            }
                            // GetEtyEndPointByIp tries wanIp plus uid, then wanIp, then lanIp,
                            // then uid alone, and takes the first match.
                            EtyEndPoint endPoint = this.GetEtyEndPointByIp(user2.remoteIp, uidTry);
                            if (endPoint != null)
                            {

                                Loger.d("通过智能方式穿透成功");
                                // The sender's address string becomes the intel key. Once
                                // SaveEtyEndPort4Test re-indexes the endpoint, the next packet
                                // from this address is found by the direct lookup above instead of
                                // this search.
                                endPoint.intelDebugDevNum = local2remote1;
                                IPAddress ip = IPAddress.Parse(user2.remoteIp);
                                IPEndPoint ipEnd = new IPEndPoint(ip, user2.remotePort.ToIntTry());
                                endPoint.intelEndPoint = ipEnd;
                                // Stores the endpoint under uidTry and adds the intel key to
                                // endPoint2SocketList. The endpoint also stays reachable by its
                                // wan key and, if set, its lan key.
                                this.SaveEtyEndPort4Test(uidTry, endPoint);
                                endPoint.server_OnRecieveMsg(d);//udpCenter中继包走边界

                            }
                            else
                            {

                                Loger.d("通过智能方式仍然穿透出错");

                            }
                        }
                        break;

                }


            }
            catch (Exception ex)
            {
                Loger.e("MyUdpClient处理接收server_OnRecieveMsg(EtyMessage msg)出错" + d.funId.ToStringTry(), ex);
            }
        }

        /// <summary>
        /// 提供方：p2pClient收到的消息交给发送方地址对应的EtyEndPoint处理
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void p2pClient_OnRecieveMsg(EtyMessage d)
        {
            EtyEndPoint endPoint;
            // Get-or-create runs under lockObj, so two messages from a new address cannot both
            // reach Add, which throws on a duplicate key. Processing happens after the lock is
            // released, so handling one message does not block lookups.
            lock (lockObj)
            {
                if (!this.endPoint2SocketList.TryGetValue(d.local2remote, out endPoint))
                {
                    endPoint = new EtyEndPoint();
                    endPoint.udpClient = p2pClient;
                    endPoint.intelDebugDevNum = d.local2remote;
                    this.endPoint2SocketList.Add(d.local2remote, endPoint);
                }
            }
            endPoint.server_OnRecieveMsg(d);
        }

        #region 外部文件读来的内容 放到NatVisitorLib中


        /// <summary>
        /// 检测此次连接是否可以p2p
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CheckIsCanP2pFunc(NetComm.Nat123Visitor.Nat123VisitorEty4p2p p2pEty)
        {
            // Blocks the calling thread for up to tryTestSeconds rounds, sleeping 1 s after each
            // failed round. It returns true as soon as the uid's endpoint passes either online
            // check. An empty uid skips straight to the failure message and returns false.
            string uid = p2pEty.baseEty.uid;
            if (!uid.IsEmpty())
            { //这时候会 获取到大端口信息
                EtyEndPoint skt = GetEtyEndPointByUid(uid);
                // A reconnect is triggered only when there is no endpoint or neither online check
                // passes. canConnectP2pServer is cleared so that only a new
                // ConnectServerClientReturn can set it again and change the final message.
                if (skt == null || (skt != null && (!skt.CheckIsOnlineTest() && !skt.CheckIsOnlineUser())))
                { //另外一个端操作就会斩断p2p连接
                    Loger.d("重连p2p服务器");
                    canConnectP2pServer = false;
                    isOk = true;
                    statusMsg = string.Format("正在连接p2p服务器...");
                    WriteHeadMsg(p2pEty, statusMsg);
                    ConnectServerClient(uid);
                }

                // 15 rounds when a cnameServer exists, 30 when it is empty, which gives about 15 s
                // or 30 s of waiting plus send time.
                int tryTestSeconds = 15;
                if (p2pEty.baseEty.cnameServer.IsEmpty())
                {
                    tryTestSeconds = 30;
                }

                for (int i = 0; i < tryTestSeconds; i++)
                {
                    skt = GetEtyEndPointByUid(uid);
                    if (skt != null && (skt.CheckIsOnlineTest() || skt.CheckIsOnlineUser()))
                    { //另外一个端操作就会斩断p2p连接
                        Loger.d("p2p连接成功");
                        var sktIsLan = skt.CheckIsLan();
                        bool LanIpTrans = false;

                        string serverIp = "";
                        // msgLatest's sender address is used for the LAN decision and for the
                        // success message. It stays empty when there is no message or the sender
                        // is not a UdpClientUser.
                        var msg = skt.msgLatest;
                        if (msg != null && msg.user != null)
                        {
                            var user2 = msg.user as UdpClientUser;
                            if (user2 != null)
                            {
                                serverIp = user2.remoteIp;
                            }
                        }
                        if (serverIp.StartsWith("192.") || serverIp.StartsWith("10."))
                        {
                            Loger.d("局域网ip传输");
                            LanIpTrans = true;

                        }

                        if (!LanIpTrans)
                        {
                            if (sktIsLan != null)
                            {

                                Loger.d("局域网传输");
                                LanIpTrans = true;
                            }
                            else
                            {
                                Loger.d("广域网传输");

                            }
                        }

                        if (LanIpTrans)
                        {
                            // On a LAN path the per-connection packetAmountK is replaced by the
                            // "lanpacketAmountK" setting, with "25" passed as the fallback value.
                            p2pEty.srcUser.packetAmountK = NetComm.Global.SettingValue("lanpacketAmountK", "25").ToIntTry();
                        }

                        WriteHeadMsg(p2pEty, string.Format("P2P穿透成功" + serverIp));
                        statusMsg = "P2P穿透成功";

                        return true;
                    }

                    // Both sends are throttled by their own 5-second windows, so with 1 s sleeps
                    // most rounds send nothing. TestPort goes out only once an endpoint for uid
                    // exists.
                    ConnectServerClient(uid);
                    bool sendTestOk = SendTestMsg(uid);

                    bool hasTestP2p;
                    lock (HasTestP2pList)
                    {
                        hasTestP2p = HasTestP2pList.Contains(p2pEty.baseEty.realIP);
                    }
                    // A target that already failed once and has a relay server gives up after the
                    // first round. The break leads to the shared failure path, which rewrites the
                    // relay message and returns false.
                    if (!p2pEty.baseEty.cnameServer.IsEmpty() && hasTestP2p)
                    {//建连过 则默认上来就就转换服务器 因为有可能ip端口都变了所以服务器可能能找到但是已经不知道对方的id了
                        Loger.d("因为有cnameServer所以不再等待");
                        lock (HasTestP2pList)
                        {
                            if (!HasTestP2pList.Contains(p2pEty.baseEty.realIP))
                            {
                                HasTestP2pList.Add(p2pEty.baseEty.realIP);
                            }
                        }
                        statusMsg = string.Format("P2P穿透超时,已切换到转发服务器");
                        WriteHeadMsg(p2pEty, string.Format("P2P穿透超时,已切换到转发服务器"));
                        break;
                    }
                    // Java.Lang.Thread.Sleep blocks this thread for 1000 ms. The countdown shows
                    // tryTestSeconds - i, so with 15 rounds the first status reads 15 and the last
                    // reads 1.
                    Java.Lang.Thread.Sleep(1000);
                    WriteHeadMsg(p2pEty, string.Format("拼命P2P穿透中{0},详细信息:" + statusMsg, tryTestSeconds - i));
                }
            }

            // Without a cnameServer, the message depends on state: if no ConnectServerClientReturn
            // arrived, UDP looks blocked; if the reply was not "ok", the target is offline;
            // otherwise the punch failed. With a cnameServer the relay message is shown.
            if (p2pEty.baseEty.cnameServer.IsEmpty())
            {
                if (!canConnectP2pServer)
                {
                    WriteHeadMsg(p2pEty, string.Format("连接p2p服务器失败,可能安全软件或网络环境阻止了udp协议"));

                }
                else
                {
                    if (!isOk)
                    {
                        WriteHeadMsg(p2pEty, string.Format("P2P穿透失败,你要连接的服务器已掉线"));
                    }
                    else
                    {
                        WriteHeadMsg(p2pEty, string.Format("你的网络P2P穿透失败,请重试或使用全端口映射转发模式"));
                    }
                }
            }
            else
            {
                WriteHeadMsg(p2pEty, string.Format("P2P穿透超时,已切换到转发服务器"));
            }

            // Recording realIP here makes the next attempt at the same target break early when it
            // has a cnameServer.
            lock (HasTestP2pList)
            {
                if (!HasTestP2pList.Contains(p2pEty.baseEty.realIP))
                {
                    HasTestP2pList.Add(p2pEty.baseEty.realIP);
                }
            }
            Loger.d("p2p连接失败" + uid);
            return false;
        }

        /// <summary>
        /// Does nothing when SetHeadMsgText is null. The leading CRLF puts each status on its own
        /// line.
        /// </summary>
        private static void WriteHeadMsg(NetComm.Nat123Visitor.Nat123VisitorEty4p2p d, string msg)
        {
            if (d.baseEty.visitServer.SetHeadMsgText != null)
            {

                d.baseEty.visitServer.SetHeadMsgText("\r\n" + msg);

            }

        }

        /// <summary>
        /// 关闭本次p2p连接
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool StopP2pFunc(NetComm.Nat123Visitor.Nat123VisitorEty4p2p p2pEty)
        {

            // The mapping is removed first, so late data, ack or resend messages for this id find
            // no user and are answered with StopP2p2Client. Returns true whatever the send result,
            // including when no endpoint exists for the uid.
            string connectId = p2pEty.guid;
            lock (connectId2User2LockObj)
            {
                connectId2User2.Remove(connectId);
            }
            EtyMessage ety = GetEtyStopP2p(connectId);
            SendEty2Uid(p2pEty.baseEty.uid, ety);
            return true;
        }

        /// <summary>
        /// 获取StopP2p实体
        /// </summary>
        /// <param name="connectId"></param>
        /// <returns></returns>
        static private EtyMessage GetEtyStopP2p(string connectId)
        {
            // Carries only the connection id in item 0. It is sent to the uid's endpoint, or
            // straight back to the sender of a message with an unknown id.
            EtyMessage ety = new EtyMessage();
            ety.funId = "StopP2p2Client";
            ety.msgContentList.Add(connectId);
            return ety;
        }

        /// <summary>
        /// 新增一次访问者请求 返回目标地址信息
        /// </summary>
        /// <param name="p2pEty"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool ProccessIpPortItem4p2pFunc(NetComm.Nat123Visitor.Nat123VisitorEty4p2p p2pEty)
        {
            // Builds a data4p2p message: the payload goes in byteContent, and the items are guid,
            // inIp, port, isUdp, packetIndexSend in that order. The peer answers with data4p2pAck,
            // SendResendReq, data4p2p2Visitor or data4p2p2VisitorStop, all keyed by the same guid.
            EtyMessage sendMsg = new EtyMessage();
            sendMsg.byteContent = p2pEty.byteRecieve;
            sendMsg.funId = "data4p2p";
            sendMsg.msgContentList.Add(p2pEty.guid);
            sendMsg.msgContentList.Add(p2pEty.baseEty.inIp);
            sendMsg.msgContentList.Add(p2pEty.baseEty.port);
            sendMsg.msgContentList.Add(p2pEty.isUdp.ToString());
            sendMsg.msgContentList.Add(p2pEty.packetIndexSend.ToString());
            Loger.d(p2pEty.guid + "发送包" + p2pEty.srcUser.packetIndexSend);
            lock (connectId2User2LockObj)
            {

                // The user is registered before sending, so an ack that arrives quickly already
                // finds it. A repeated guid keeps the first srcUser. The return value is false
                // when no endpoint exists for the uid, meaning nothing was sent.
                if (!connectId2User2.ContainsKey(p2pEty.guid))
                {
                    connectId2User2.Add(p2pEty.guid, p2pEty.srcUser);
                }
            }
            return SendEty2Uid(p2pEty.baseEty.uid, sendMsg, true);

        }

        /// <summary>
        /// 向指定uid发送实体
        /// </summary>
        /// <param name="p2pEty"></param>
        /// <param name="uid"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SendEtyFunc(EtyMessage p2pEty, string uid)
        {
            // Takes its arguments in the opposite order to SendEty2Uid and never asks for
            // autoReSend.
            return SendEty2Uid(uid, p2pEty);
        }
        #endregion 外部文件读来的内容

        /// <summary>
        /// 处理访问者请求转发客户端回报的情况
        /// </summary>
        /// <param name="msg"></param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SendResendReq(EtyMessage msg)
        {
            // Item 0 is the connection id and item 1 the packet index to resend. For an unknown
            // id, StopP2p2Client is sent straight back through msg.user so the peer stops
            // resending.
            var bytes = msg.byteContent;
            var connectId = msg.msgContentList[0];
            NetComm.Nat123Visitor.Nat123VisitorSrcUser user = null;
            lock (connectId2User2LockObj)
            {
                if (connectId2User2.ContainsKey(connectId))
                {
                    user = connectId2User2[connectId];
                }
                else
                {

                }
            }
            if (user != null)
            {
                int packIndex = msg.msgContentList[1].ToIntTry();
                user.data4VistorReSendReq(packIndex);
                Loger.d(user.connectId + "收到重传请求" + packIndex);
            }
            else
            {
                Loger.d("无效连接号不用重传");
                var user2 = msg.user as UdpClientUser;
                user2.SendEty(GetEtyStopP2p(connectId));
            }
        }


        /// <summary>
        /// 处理访问者请求转发客户端回报的情况
        /// </summary>
        /// <param name="msg"></param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void data4p2pAck(EtyMessage msg)
        {
            // Item 2 is optional; with only two items, senderIsClient stays true. An unknown id
            // gets the same StopP2p2Client reply as in SendResendReq.
            var bytes = msg.byteContent;
            var connectId = msg.msgContentList[0];
            NetComm.Nat123Visitor.Nat123VisitorSrcUser user = null;
            lock (connectId2User2LockObj)
            {

                if (connectId2User2.ContainsKey(connectId))
                {
                    user = connectId2User2[connectId];
                }
                else
                {

                }
            }
            if (user != null)
            {
                int packIndex = msg.msgContentList[1].ToIntTry();
                bool senderIsClient = true;
                if (msg.msgContentList.Count >= 3)
                {
                    senderIsClient = msg.msgContentList[2].ToBoolTry();
                }
                user.RecieveAck(packIndex, senderIsClient);
                Loger.d(user.connectId + "收到确认" + packIndex);
            }
            else
            {
                Loger.d("无效连接号不用确认");
                var user2 = msg.user as UdpClientUser;
                user2.SendEty(GetEtyStopP2p(connectId));
            }
        }

        /// <summary>
        /// 处理访问者请求转发客户端回报的情况
        /// </summary>
        /// <param name="msg"></param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void data4p2p2Visitor(EtyMessage msg)
        {
            // The payload is handed to the local user tagged "ToVisitor" with its packet index. A
            // message with no bytes is dropped without a reply. An unknown id is answered with
            // StopP2p2Client.
            var bytes = msg.byteContent;
            var connectId = msg.msgContentList[0];
            NetComm.Nat123Visitor.Nat123VisitorSrcUser user = null;
            lock (connectId2User2LockObj)
            {
                if (connectId2User2.ContainsKey(connectId))
                {
                    user = connectId2User2[connectId];
                }
                else
                {

                }
            }
            if (user != null)
            {
                if (bytes != null)
                {
                    int packIndex = msg.msgContentList[1].ToIntTry();
                    Loger.d(user.connectId + "收到包" + packIndex + "前一包号为" + user.packetIndexRec);
                    user.SendByteWithReturn4p2p(bytes, "ToVisitor", packIndex);
                }
                else
                {
                }
            }
            else
            {
                Loger.d("无效连接号转发失败");
                var user2 = msg.user as UdpClientUser;
                user2.SendEty(GetEtyStopP2p(connectId));
            }
        }

        /// <summary>
        /// 处理访问者请求转发客户端回报的情况
        /// </summary>
        /// <param name="msg"></param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void data4p2p2VisitorStop(EtyMessage msg)
        {
            // Fetch and removal happen together under the lock, so of two stops for the same id
            // only one gets the user. Afterwards, data for that id gets a StopP2p2Client reply.
            var bytes = msg.byteContent;
            var connectId = msg.msgContentList[0];
            NetComm.Nat123Visitor.Nat123VisitorSrcUser user = null;
            lock (connectId2User2LockObj)
            {
                if (connectId2User2.ContainsKey(connectId))
                {
                    user = connectId2User2[connectId];
                    connectId2User2.Remove(connectId);
                }
                else
                {

                }
            }
            if (user != null)
            {

                Loger.d("收到关闭连接请求 data4p2p2VisitorStop中关闭连接");
                // Cleared before StopCommunicate runs, because this stop came from the peer.
                user.needSendStopP2p = false;
                user.StopCommunicate();
            }
            else
            {
                Loger.d("无效连接号不用关闭连接");
            }

        }


        /// <summary>
        /// 处理连接服务器反馈
        /// </summary>
        /// <param name="d"></param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ConnectServerClientReturn(NetComm.EtyMessage d)
        {
            // Any reply, even a failed one, shows the server is reachable over UDP, so
            // canConnectP2pServer is set before the status check. Layout: [0] "ok", [1] wan ip,
            // [2] port, [3] udid, and, when there are 7 or more items, [4] lan flag, [5] lan ip,
            // [6] lan port.
            canConnectP2pServer = true;
            Loger.i("收到ConnectServerClientReturn" + d.msgContentList[0]);
            if (d.msgContentList[0] == "ok")
            {
                var ip = d.msgContentList[1];//IP地址
                var port = d.msgContentList[2];//端口
                string szIpPort = ip + ":" + port;
                string udid = d.msgContentList[3];//自己的唯一id

                // GetCommonMsgReturn appends "Return" to the funId, so this reply's funId is
                // "ConnectServerClientReturnReturn", with the same operateNum.
                EtyMessage returnM = GetCommonMsgReturn(d);
                returnM.msgContentList.Add("ok");
                returnM.msgContentList.Add(udid);

                Loger.i("收到udp穿透请求回复" + szIpPort);

                this.statusMsg = "已找到你要穿透的机器,目标地址为" + szIpPort;
                // IPAddress.Parse throws on a malformed address. That exception reaches the catch
                // in server_OnRecieveMsg, so nothing is saved and no reply is sent.
                IPAddress ipv4 = IPAddress.Parse(ip);
                IPEndPoint ipEnd = new System.Net.IPEndPoint(ipv4, port.ToIntTry());//目的主机IP和端口
                EtyEndPoint etyEndPointNew = new EtyEndPoint();
                etyEndPointNew.wanEndPoint = ipEnd;
                // This string is the endpoint's wan key in endPoint2SocketList, built by
                // GetIpPortInfo from the local socket and the target.
                etyEndPointNew.wanDebugDevNum = ST<NetComm.Biz.TcpFunctionHelper>.Obj.GetIpPortInfo(server.mySocket, ipEnd);
                etyEndPointNew.wanIp = ip;
                etyEndPointNew.uid = udid;
                etyEndPointNew.udpClient = server;

                if (d.msgContentList.Count >= 7)
                {  //返回局域网地址
                    // The LAN part has its own try block, so a bad LAN address loses only the LAN
                    // path; the WAN endpoint is still saved and answered.
                    try
                    {
                        string lanIp = d.msgContentList[5];
                        string lanPort = d.msgContentList[6];
                        etyEndPointNew.lanIp = lanIp;
                        Loger.i("收到udp穿透请求回复内网地址" + lanIp + ":" + lanPort + d.msgContentList[4]);
                        bool canForceIpPortToLan2 = d.msgContentList[4].ToBoolTry();
                        if (canForceIpPortToLan2)
                        {
                            statusMsg += "[" + lanIp + ":" + lanPort + "]";
                            //有局域网版本
                            IPAddress ipv4Lan = IPAddress.Parse(lanIp);
                            IPEndPoint ipEndLan = new System.Net.IPEndPoint(ipv4Lan, lanPort.ToIntTry());//目的主机IP和端口
                            etyEndPointNew.lanEndPoint = ipEndLan;
                            etyEndPointNew.lanDebugDevNum = ST<NetComm.Biz.TcpFunctionHelper>.Obj.GetIpPortInfo(server.mySocket, ipEndLan);
                            // The flag is added to the shared returnM, so both LAN sends and the
                            // later WAN send all carry "ok", udid and "True". The LAN reply is
                            // sent twice, 100 ms apart.
                            returnM.msgContentList.Add(canForceIpPortToLan2.ToString());
                            server.SendMessage(returnM, ipEndLan);
                            Loger.i("收到udp穿透请求回复内网地址" + lanIp + ":" + lanPort);
                            Java.Lang.Thread.Sleep(100);
                            server.SendMessage(returnM, ipEndLan);

                        }


                    }
                    catch (Exception ex)
                    {

                        Loger.e("处理局域网穿透失败", ex);
                    }
                }
                // Saved before the WAN reply goes out, so a packet the peer sends in response
                // already finds its endpoint.
                this.SaveEtyEndPort4Test(udid, etyEndPointNew);
                isOk = true;

                server.SendMessage(returnM, ipEnd);

            }
            else
            {

                this.statusMsg = "你要穿透的机器貌似不在线喔";
                // The result is "\r\np2p连接失败:" followed by the offline text. isOk = false makes
                // CheckIsCanP2pFunc report the target as offline.
                statusMsg = "\r\np2p连接失败:" + statusMsg;
                isOk = false;
            }


        }


        /// <summary>
        /// 记录一个对象目前所在的ip地址
        /// </summary>
        /// <param name="udid">用户的唯一标示</param>
        /// <param name="etyEndPointNew">当前用户的IP和端口(可能已经变化)</param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SaveEtyEndPort4Test(string udid, EtyEndPoint etyEndPointNew)
        {

            // The new object replaces the old one under udid. If it has no intel key, it inherits
            // the old intel key and endpoint, so an address learnt in server_OnRecieveMsg's
            // fallback survives a fresh ConnectServerClientReturn. It is then indexed by its wan
            // key, by its lan key when lanEndPoint is set, and by its intel key when intelEndPoint
            // is set. Keys not re-added here keep pointing at earlier objects.
            lock (lockObj)
            {

                if (!uid2EndPort.ContainsKey(udid))
                {
                    uid2EndPort.Add(udid, etyEndPointNew);
                }
                else
                {
                    EtyEndPoint old = uid2EndPort[udid];
                    if (etyEndPointNew.intelDebugDevNum.IsEmpty() && !old.intelDebugDevNum.IsEmpty())
                    {
                        etyEndPointNew.intelDebugDevNum = old.intelDebugDevNum;
                        etyEndPointNew.intelEndPoint = old.intelEndPoint;
                    }
                    uid2EndPort[udid] = etyEndPointNew;
                }
                if (!endPoint2SocketList.ContainsKey(etyEndPointNew.wanDebugDevNum))
                {
                    endPoint2SocketList.Add(etyEndPointNew.wanDebugDevNum, etyEndPointNew);
                }
                else
                {
                    endPoint2SocketList[etyEndPointNew.wanDebugDevNum] = etyEndPointNew;
                }



                if (etyEndPointNew.lanEndPoint != null)
                {
                    if (!endPoint2SocketList.ContainsKey(etyEndPointNew.lanDebugDevNum))
                    {
                        endPoint2SocketList.Add(etyEndPointNew.lanDebugDevNum, etyEndPointNew);
                    }
                    else
                    {
                        endPoint2SocketList[etyEndPointNew.lanDebugDevNum] = etyEndPointNew;
                    }
                }

                //服务器突然强制修改ip的时候 可以独立于上述三种方式找到正确的服务器
                if (etyEndPointNew.intelEndPoint != null)
                {
                    if (!endPoint2SocketList.ContainsKey(etyEndPointNew.intelDebugDevNum))
                    {
                        endPoint2SocketList.Add(etyEndPointNew.intelDebugDevNum, etyEndPointNew);
                    }
                    else
                    {
                        endPoint2SocketList[etyEndPointNew.intelDebugDevNum] = etyEndPointNew;
                    }

                }
            }
        }

        /// <summary>
        /// 根据uid获取计算机描述类
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public EtyEndPoint GetEtyEndPointByUid(string uid)
        {
            // Returns null when the uid has no entry; every sender and poller here treats null as
            // "not connected".
            lock (lockObj)
            {

                if (!uid2EndPort.ContainsKey(uid))
                {
                    return null;
                }
                return uid2EndPort[uid];
            }
        }

        /// <summary>
        /// 根据ip获取计算机描述类
        /// </summary>
        /// <param name="ip"></param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public EtyEndPoint GetEtyEndPointByIp(string ip, string returnUid)
        {
            // Four passes, each taking the first match in dictionary order. Pass 1 (wanIp and uid)
            // runs only when returnUid parses to more than 50. For example, "30" skips pass 1, but
            // pass 4 can still match uid "30" after the wanIp and lanIp passes fail.
            lock (lockObj)
            {

                if (!returnUid.IsEmpty() && returnUid.ToIntTry() > 50)
                {//首先获取绝对吻合
                    foreach (var skt in endPoint2SocketList)
                    {
                        if (skt.Value.wanIp == ip && skt.Value.uid == returnUid)
                        {
                            Loger.d("根据ip和uid处理穿透");
                            return skt.Value;
                        }
                    }

                }


                foreach (var skt in endPoint2SocketList)
                {
                    if (skt.Value.wanIp == ip)
                    {
                        Loger.d("根据公网ip处理穿透");
                        return skt.Value;
                    }
                }

                foreach (var skt in endPoint2SocketList)
                {
                    if (skt.Value.lanIp == ip)
                    {
                        Loger.d("根据内网ip处理穿透");
                        return skt.Value;
                    }
                }
                foreach (var skt in endPoint2SocketList)
                {
                    if (skt.Value.uid == returnUid)
                    {
                        Loger.d("根据用户ip处理穿透");
                        return skt.Value;
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// 向服务端发起链接请求
        /// </summary>
        /// <param name="uid">本机唯一标示</param>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool ConnectServerClient(string uid)
        {
            // At least 5 s must pass between sends; the first call always passes because
            // lastConnect starts at MinValue. It sends uid, local IP and listen port with a null
            // endpoint, so MyUdpClient chooses the destination. Returns true only when something
            // was sent.
            if ((DateTime.Now - lastConnect).TotalSeconds >= 5)
            {
                lastConnect = DateTime.Now;
                EtyMessage msg = new EtyMessage();

                msg.funId = "ConnectServerClient";
                msg.msgContentList.Add(uid);

                var ip = ST<NetComm.Biz.TcpFunctionHelper>.Obj.GetLocalIPAddress();
                msg.msgContentList.Add(ip);
                msg.msgContentList.Add(server.listentPortInt.ToStringTry());

                server.SendMessage(msg, null);
                return true;
            }
            else
            {
                Loger.d("ConnectServerClient发送时间间隔太短");
                return false;
            }

        }


        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SendEty2Uid(string uid, EtyMessage ety, bool autoReSend = false)
        {
            // Returns false when the uid has no endpoint. Otherwise it returns
            // EtyEndPoint.SendEty's result, passing autoReSend through.
            EtyEndPoint cache = GetEtyEndPointByUid(uid);
            if (cache != null)
            {//udp优先p2p 然后转发
                //已进行p2p连接
                return cache.SendEty(ety, autoReSend);//udp
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 发送udp请求
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SendTestMsg(string uid)
        {
            // Needs strictly more than 5 s, unlike ConnectServerClient's ≥ 5. lastTest is updated
            // only on an actual send, so a missing endpoint does not start a new window.
            if ((DateTime.Now - lastTest).TotalSeconds > 5)
            {
                EtyEndPoint cache = GetEtyEndPointByUid(uid);

                if (cache != null)
                {//udp优先p2p 然后转发
                    //已进行p2p连接
                    EtyMessage msg = new EtyMessage();

                    msg.funId = "TestPort";
                    msg.msgContentList.Add(uid);
                    var ip = ST<NetComm.Biz.TcpFunctionHelper>.Obj.GetLocalIPAddress();

                    msg.msgContentList.Add(ip);
                    msg.msgContentList.Add(server.listentPortInt.ToStringTry());
                    lastTest = DateTime.Now;
                    return cache.SendEty(msg);//udp
                }
            }
            else
            {
                Loger.d("SendTestMsg发送时间间隔太短");
            }
            return false;
        }


        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static EtyMessage GetCommonMsgReturn(EtyMessage msg)
        {
            // Copies only funId and operateNum; for example, funId "X" with operateNum 7 becomes
            // "XReturn" with 7. The caller adds the content items.
            EtyMessage ret = new EtyMessage();
            ret.funId = msg.funId + "Return";
            ret.operateNum = msg.operateNum;
            return ret;
        }

        /// <summary>
        /// 开启服务
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Start()
        {
            // The two sockets are started in separate try blocks, so a failure on one does not
            // stop the other. Handlers are attached before Start, so no received message misses
            // them. If server.Start throws, Init is skipped and the static callbacks stay as they
            // were.
            try
            {

                server.isVisitor = true;
                server.OnRecieveMsg += server_OnRecieveMsg;
                server.Start();
                this.Init();
            }
            catch (Exception ex)
            {
                Loger.e("MyUdpClient.Start启动主端口出错", ex);
            }
            try
            {
                //提供方：向p2p服务器注册，接收访问者的p2p连接
                p2pClient.OnRecieveMsg += p2pClient_OnRecieveMsg;
                p2pClient.Start();
            }
            catch (Exception ex)
            {
                Loger.e("TcpServerLib.Start启动备用端口出错", ex);
            }
        }
    }
}
