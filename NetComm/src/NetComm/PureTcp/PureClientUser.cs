/*
 * Bridges one outward link, a TCP stream or a peer-to-peer pipe reached through delegates, to
 * local targets. The constructor sends a login line, and Communicate then reads the link.
 * Communicate parses the first non-heartbeat chunk as a '|'-separated control string through
 * AnalyseItem. That string decides whether it opens one inner TCP or UDP connection, splits framed
 * sessions by funId into dicIpsu, or copies data to NatDirectClientUser targets in dicNat. Data
 * going back out uses SendByte, which takes the P2P, UDP, per-session or plain encoded write path;
 * on the P2P path, numbered packets wait for acknowledgement and a self-rescheduling checker puts
 * received packets back in order before feeding them into Communicate. StopCommunicate tears down
 * the inner connections once, while a recycle marker instead resets the object and returns it to
 * the connector's free pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetComm.Biz;
using System.Runtime.CompilerServices;

using NetComm.MyTheadPools;
using System.Collections;
using System.Security.Cryptography;
using UitilityFrameX.Tools;

namespace NetComm.PureTcp
{
    /// <summary>
    /// Fields fall into three groups: per-mapping state cleared by InitParam, the P2P send window
    /// and receive reorder buffers guarded by lockPacket, and child connections (inUser, dicIpsu
    /// under lockThis, dicNat locked on itself).
    /// </summary>
    public class PureClientUser
    {
        /// <summary>
        /// Connector that owns this link; Communicate reports each received chunk to it,
        /// StopCommunicate and SetRecycleInit move this object between its sets, and control info
        /// may raise its keepFreeeConnectCount.
        /// </summary>
        public PureClientConnector cc;
        /// <summary>
        /// Creation time; a receive failure within 10 seconds of it, before any control info
        /// arrived, makes the connector sleep longer between connects.
        /// </summary>
        public DateTime newTime=DateTime.Now;
        /// <summary>
        /// Read from field 8 of the control string; when true, many sessions share this one link
        /// and each framed message is routed by its funId.
        /// </summary>
        public bool isReuse = false;
        public bool isEnableCompress = false;
        /// <summary>
        /// While false, every chunk read and every buffer written passes through
        /// ByteDecodeEncode.Encode; field 11 of the control string can switch it on for the rest of
        /// the mapping.
        /// </summary>
        public bool IsNotEncode = false;
        public string userId;
        public DateTime lastCommTime = DateTime.Now;
        public DateTime lastSendTime = DateTime.Now;
        public DateTime lastRecieveTime = DateTime.Now;
        public string devNum = "000000000001";
        public string userName = "testuser";
        public string passWord = "";
        /// <summary>
        /// Counts writes on the stream; InitParam sets it back to zero.
        /// </summary>
        public int sendSN = 0;
        public int recieveSN = 0;
        StringBuilder sb = new StringBuilder();
        public ConfigItem configItem = null;
        /// <summary>
        /// One NAT forwarder per target address, created on first use in ForwardToNat; access is
        /// locked on the dictionary itself.
        /// </summary>
        public Dictionary<IpPort, NatDirectClientUser> dicNat = new Dictionary<IpPort, NatDirectClientUser>();
        /// <summary>
        /// Session id to inner connection in reuse mode; AddOutUser, RemoveOutUser and
        /// StopCommunicate change it under lockThis, and InitParam swaps in a new empty dictionary.
        /// </summary>
        public Dictionary<string, InPureClientUser> dicIpsu = new Dictionary<string, InPureClientUser>();
        /// <summary>
        /// Carry-over buffer for reuse mode: ProccessEx takes it by ref, removes complete frames
        /// and leaves any partial frame for the next chunk.
        /// </summary>
        public List<byte> byteDataList = new List<byte>();
        public bool isUdp = false;
        public bool hasSendRecycle = false;//是否已经发送回收连接
        /// <summary>
        /// Set when a recycle marker arrives; AnalyseItem writes it into its error log so a parse
        /// failure can be related to the last recycle.
        /// </summary>
        DateTime lastConnectRecycleTime = DateTime.MinValue;
        public bool isNeverUseConnect = true;
        public object lockThis = new object();
        public bool isStop = false;
        bool isFirstRecieve = true;
        /// <summary>
        /// Starts true so the login write does not count as missing data; control info sets it
        /// false, and any SendByte or NAT reply sets it true again, which is what SendNoneDataMsg
        /// and the receive error path check.
        /// </summary>
        public bool hasSendByte2Server = true;
        bool hasReadFirst = false;
        public TcpClient tcpClient;
        NetworkStream br;
        InPureClientUser inUser;
        public bool isP2p = false;
        public string connectId="";
        public int packetIndexSend = 0; //已发送的最大编号
        int _packetIndexSendAck = 0; //已确认的最大编号
        public int packetIndexRec = 0;
        public byte[] lastBytes = null;
        /// <summary>
        /// Signalled by each acknowledgement; Send2VisitorP2p waits on it when too many packets are
        /// unacknowledged.
        /// </summary>
        private readonly ManualResetEvent mre = new ManualResetEvent(false);
        /// <summary>
        /// Static, so these counters add up over every instance in the process.
        /// </summary>
        private static WorkStatistic stcAll = new WorkStatistic("外OutServerUserCommunicate循环次数");
        private static WorkStatistic stcNeedSendAck = new WorkStatistic("包确认次数");
        private static WorkStatistic stcReSendIndex = new WorkStatistic("重传次数");
        public EtyMessage msg = null;
        /// <summary>
        /// Window size for P2P sends: above this many unacknowledged packets, Send2VisitorP2p
        /// pauses before sending; defaults to 45.
        /// </summary>
        public int maxPacketWaitConfirmCount = ExtFunction.ToIntTry(Global.SettingValue("maxPacketWaitConfirmCount", "45"));
        public int packetAmountK = ExtFunction.ToIntTry(Global.SettingValue("packetAmountK", "1"));
        DateTime lastRecieveCmdTime = DateTime.Now;
        public bool needSendStopP2p = true;
        /// <summary>
        /// Sent P2P packets by number, kept until the peer acknowledges them so they can be resent;
        /// guarded by lockPacket.
        /// </summary>
        public Dictionary<int, byte[]> dicSendPacketIndex2Bytes = new Dictionary<int, byte[]>();
        public Queue<int> quPacketIndexs = new Queue<int>();
        public object lockPacket = new object();
        DateTime lastSendAckPacketTime = DateTime.Now;
        /// <summary>
        /// Received P2P packets that arrived ahead of a gap, keyed by number, waiting until every
        /// lower number has been delivered.
        /// </summary>
        public Dictionary<int, byte[]> dicRecPacketIndex2Bytes = new Dictionary<int, byte[]>();
        public int hasProccessRecPacketIndex = 0;//以及转发给内网服务器的包号
        /// <summary>
        /// Highest P2P packet number seen so far, including numbers already delivered; it bounds
        /// the checker's scan.
        /// </summary>
        public int maxPacketIndex = 0;
        private object lockAddRec = new object();
        /// <summary>
        /// Static queues shared by all instances; the reorder checker of every P2P user runs on
        /// chckPacketQueue.
        /// </summary>
        private static ProccessWorkQueue proccessQueue = new ProccessWorkQueue();
        private static ProccessWorkQueue chckPacketQueue = new ProccessWorkQueue();
        /// <summary>
        /// Time each missing packet number was first noticed by the checker; used to decide when to
        /// ask for a resend.
        /// </summary>
        Dictionary<int, DateTime> dicPacketIndex2ResendTime = new Dictionary<int, DateTime>();
        /// <summary>
        /// Last number delivered in order since the previous range acknowledgement; zero means
        /// nothing new to acknowledge.
        /// </summary>
        int lastHandleIndex = 0;
        DateTime lastSendAckTime = DateTime.Now;
        DateTime lastSendResendReqTime = DateTime.Now;
        public PureClientUser() { }
        /// <summary>
        /// Takes an already connected stream. The devNum field is set from the socket's address
        /// info, while the log line that follows uses the devNum parameter.
        /// </summary>
        public PureClientUser(PureClientConnector cc, NetworkStream ns, TcpClient tcpClient, string devNum, string userName, string passWord, string header = "", bool is80 = false,bool isProxy=false)
        {
            this.userName = userName;
            this.passWord = passWord;
            this.cc = cc;
            br = ns;
            this.tcpClient = tcpClient;
            this.devNum = ST<TcpFunctionHelper>.Obj.GetIpPortInfo(tcpClient);
            Loger.d(devNum, "已连接到外网服务器");
            byte[] ba = Nat123Encoding.Default.GetBytes(header);
            string getInitInfo = ST<BizCommonFunction>.Obj.GetInitInfo(userName, cc.ip);

            byte[] byteUserInfo;
            // The header is used only when it is non-empty and is80 is set; otherwise the plain
            // init string is sent.
            if (ba.Length != 0 && is80)
            {
                if (isProxy)
                {
                    // Through a proxy, the header goes out first and one read of up to 1024 bytes
                    // collects the proxy's reply, which is only logged and not checked before the
                    // login line is written.
                    ns.Write(ba, 0, ba.Length);

                    byte[] proxyReply = new byte[1024];
                    int proxyReplyLength = ns.Read(proxyReply, 0, 1024);
                    string resultStr = Nat123Encoding.Default.GetString(proxyReply);
                    Loger.d("代理结果"+resultStr);
                }

                // The header is put in front of the init string and "CONNECT " is replaced with
                // "GET ", so a header starting "CONNECT host:port HTTP/1.1" makes the login line
                // start "GET host:port HTTP/1.1".
                getInitInfo = header + getInitInfo;
                getInitInfo = getInitInfo.Replace("CONNECT ", "GET ");
                
            }
            byteUserInfo = Nat123Encoding.Default.GetBytes(getInitInfo);
            // IsNotEncode is still false here, so SendByte encodes the login line before writing
            // it.
            SendByte(byteUserInfo, "发送用户信息2");
        }

        /// <summary>
        /// A second session with the same id replaces the earlier entry and does not add a
        /// duplicate.
        /// </summary>
        public void AddOutUser(string ouid, InPureClientUser opsu)
        {
            lock (lockThis)
            {
                if (!dicIpsu.ContainsKey(ouid))
                {
                    dicIpsu.Add(ouid, opsu);
                }
                else
                {
                    dicIpsu[ouid] = opsu;
                }
            }
        }
       /// <summary>
       /// Builds the same kind of "stop" message that the reuse receive path handles, with funId
       /// holding the session id. SendByte is called without a session id, so the frame is written
       /// whole, not wrapped again per session. Failures are only logged.
       /// </summary>
       public void SendStopConnectMsg(string ouid)
        {
            try
            {
                EtyMessage _em = new EtyMessage();
                _em.funId = ouid;
                _em.operateNum = "stop";
                byte[] by = ST<TcpMessageCreator>.Obj2.GetSendMessageByEty("11111111111", 0, _em);
                SendByte(by, "发送停止远程通信" + ouid);
            }
            catch (Exception ex)
            {
                Loger.e("发送停止远程通信消息出错", ex);
            }
        }
        /// <summary>
        /// The stop message is sent before the entry is removed; passing sendStop false skips it
        /// when the far side already ended the session.
        /// </summary>
        public void RemoveOutUser(string ouid, bool sendStop = true)
        {
            if (sendStop)
            {
                SendStopConnectMsg(ouid);
            }
            lock (lockThis)
            {
                if (dicIpsu.ContainsKey(ouid))
                {
                    dicIpsu.Remove(ouid);
                }
            }
        }
        /// <summary>
        /// Only the first call does the teardown, because isStop is set at once. Order: report
        /// missing data, close the link or P2P pipe, stop the inner TCP user, close the UDP socket,
        /// stop the NAT forwarders, leave the connector, then stop reuse sessions.
        /// </summary>
        public void StopCommunicate()
        {

            if (!isStop)
            {
                isStop = true;
                // Runs before the stream is closed so that a visitor who never got any data still
                // gets an error text; it may block for one second.
                SendNoneDataMsg();
                try
                {
                    if (isP2p)
                    {
                        StopP2p();
                    }
                    else
                    {
                        Loger.d(devNum, "关闭通讯");
                        br.Close();
                        tcpClient.Close();
                    }
                }
                catch (Exception ex)
                {
                    Loger.e("关闭通讯发生异常", ex);
                }
            }
            else
            {
                Loger.d("pcu已经关闭无需重复关闭");
                return;
            }
            if (inUser != null && !inUser.isStop)
            {
                inUser.StopCommunicate();
            }
            if (myUdpSocket != null)
            {
                myUdpSocket.Close();
            }
            lock (dicNat)
            {
                foreach (NatDirectClientUser natDirect in dicNat.Values)
                {
                    natDirect.StopCommunicate();
                }
                dicNat.Clear();
            }
            // A P2P user is not registered in the connector's lists, so only a direct link removes
            // itself.
            if (!isP2p)
            {
                cc.RemovePureServerUserInLock(this);
            }
            try
            {
                if (isReuse)
                {
                    // Sessions are copied out under the lock and stopped after it is released,
                    // then the dictionary is cleared under the lock again.
                    List<InPureClientUser> li = new List<InPureClientUser>();
                    lock (lockThis)
                    {
                        foreach (KeyValuePair<string, InPureClientUser> item in dicIpsu)
                        {
                            li.Add(item.Value);

                        }
                    }

                    foreach (InPureClientUser pcu in li)
                    {
                        pcu.StopCommunicate();
                    }
                    lock(lockThis)
                    {
                        dicIpsu.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("断开复用连接出错", ex);
            }
        }
        /// <summary>
        /// Acts only when control info arrived but nothing went back yet. After a blocking
        /// one-second wait, a second check lets a late reply cancel it; otherwise a text carrying
        /// the error marker and msg is written to the link so the visitor sees a reason.
        /// </summary>
        public void SendNoneDataMsg(string msg= "内网服务器没有返回任何数据")
        {
            if (!hasSendByte2Server)
            {
                Java.Lang.Thread.Sleep(1000);
                if (!hasSendByte2Server)
                {
                    hasSendByte2Server = true;
                    string strFakeData = string.Format("[nat123error2Show]:{0}", msg);
                    SendByte(Nat123Encoding.Default.GetBytes(strFakeData), msg);
                }
            }
        }

        /// <summary>
        /// Thread-pool entry point: reads the stream until it closes.
        /// </summary>
        public void RevieveThead(object o)
        {
            Communicate(o, true, false, null, 0);
        }
        /// <summary>
        /// With isRead true, loops over 1024-byte reads from the stream; with isRead false, handles
        /// the one given buffer and returns on the second pass, which is how HandleRecieveBytes
        /// feeds P2P data through the same parsing. Only loop breaks reach StopCommunicate.
        /// </summary>
        public void Communicate(object o, bool isRead, bool isSyn, byte[] buffers, int bufferRead,bool isCallBack=false)
        {
            try
            {
                bool hasUseBuffer = false;
                bool needLoop = true;//暂时还没用到，用来区分接收数据和发送到服务端线程
                byte[] buffer = new byte[1024];
                int bytesRead = 0;
                while (needLoop)
                {
                    try
                    {
                        if (isRead)
                        {
                            // A zero-byte read means the far end closed the stream; the loop ends
                            // and StopCommunicate runs.
                            if ((bytesRead = br.Read(buffer, 0, 1024)) == 0)
                            {
                                Loger.d(devNum, "接收到零字节数据，连接断开");
                                break;
                            }
                        }
                        else
                        {
                            if (hasUseBuffer)
                            {
                                return;
                            }
                            buffer = buffers;
                            bytesRead = bufferRead;
                            hasUseBuffer = true;
                        }
                        lastCommTime = DateTime.Now;
                        lastRecieveTime = DateTime.Now;
                        if (!isP2p)
                        {
                            // Tells the connector the link is alive; P2P users skip this because
                            // they are not in its lists.
                            cc.RecieveNewUser(this);
                        }
                        // The read buffer is reused, so only the bytesRead filled bytes are copied
                        // out before decoding.
                        byte[] _ByteRecieve = new byte[bytesRead];
                        Array.Copy(buffer, _ByteRecieve, bytesRead);
                        if (!IsNotEncode)
                        {
                            ByteDecodeEncode.Encode(ref _ByteRecieve);
                        }
                        byte[] left_byteRecieve = new byte[0];

                        // A null configItem means no control string has been accepted yet, so this
                        // chunk is read as control info; after recycling it becomes null again.
                        if (configItem == null)
                        {
                            bool autoIgnoreServerHeartBag = ExtFunction.ToBoolTry(Global.SettingValue("autoIgnoreServerHeartBag", "true"));
                            if (autoIgnoreServerHeartBag)
                            {
                                // With the setting on (default true), a chunk of 15 bytes or fewer
                                // before control info is taken as a server heartbeat reply and
                                // dropped, leaving configItem null.
                                if (_ByteRecieve.Length <= 15)
                                {
                                    Loger.i("来自服务端的心跳包回复" + _ByteRecieve.Length);
                                    continue;
                                }
                            }
                            isNeverUseConnect = false;
                            string controlInfo = Nat123Encoding.Default.GetString(_ByteRecieve);
                            ConfigItem configItemTmp;
                            AnalyseItem(controlInfo, out string[] arrInfo, out configItemTmp);
                            // If AnalyseItem failed, arrInfo is null and this throws; bool.Parse
                            // also throws on anything but "true" or "false" in either case. The
                            // per-chunk catch then ends the loop.
                            isReuse = bool.Parse(arrInfo[8]);
                            Loger.d("是否复用连接" + isReuse);
                            if (!isP2p)
                            {
                                // Field 10 is the server's wish for the connector's
                                // free-connection count; zero, negative or unparsable values
                                // become 4, and the count is only raised. Example: current 4,
                                // server sends 6, count becomes 6; server sends 3, count stays 4.
                                if (arrInfo.Length >= 11)
                                {
                                    int count = ExtFunction.ToIntTry(arrInfo[10]);
                                    if (count <= 0)
                                    {
                                        count = 4;
                                    }
                                    if (cc.keepFreeeConnectCount != count)
                                    {
                                        //特殊情况下连续两次发来相当，只修改第一次
                                        if (count > cc.keepFreeeConnectCount)
                                        {
                                            Loger.i(cc.keepFreeeConnectCount + "服务修改空闲连接数成功" + count);
                                            cc.keepFreeeConnectCount = count;
                                        }
                                    }
                                }
                                else
                                {
                                    Loger.d("服务端为旧版不支持connectCount");
                                }
                            }
                            if (arrInfo.Length>=12)
                            {
                                // ToBoolTry result applies to every later chunk and every write
                                // from now on.
                                IsNotEncode = ExtFunction.ToBoolTry(arrInfo[11]);
                                Loger.d("是否启用不加密功能" + IsNotEncode);
                            }
                            else
                            {
                                Loger.d("服务端为旧版不支持不加密功能");
                            }
                            configItem = configItemTmp;
                            Loger.d(devNum, "收到控制信息" + controlInfo);
                            // From here on, closing before anything is written back makes
                            // SendNoneDataMsg or the error path send an error text.
                            hasSendByte2Server = false;
                            // Control info can share a chunk with payload: the chunk is turned
                            // into hex, the heartbeat marker is found, and any hex after it
                            // becomes the leftover payload; a chunk ending in the marker carries
                            // no payload.
                            string allHexString = UitilityFrameX.Tools.ByteDataConverter.Instance.Byte2Hex(_ByteRecieve, 0);
                            string heartHexString = ST<PureConfig>.Obj.heartString;
                            int index = allHexString.IndexOf(heartHexString);
                            if (!(allHexString.EndsWith(heartHexString)) && index >= 0)
                            {

                                string leftHexString = allHexString.Substring(index + heartHexString.Length);
                                if (!string.IsNullOrEmpty(leftHexString))
                                {
                                    left_byteRecieve = UitilityFrameX.Tools.ByteDataConverter.Instance.Hex2Byte(leftHexString, 0);
                                    Loger.d(devNum + "心跳包后还有数据");
                                }
                            }
                            // The whole chunk went through Encode before field 11 was read; when
                            // the server now reports no encoding, the leftover payload goes
                            // through Encode once more, otherwise it is kept as already decoded.
                            if (IsNotEncode && left_byteRecieve.Length>0)
                            {
                                Loger.d(devNum + "解密前数据" + Global.GetString(left_byteRecieve));
                                ByteDecodeEncode.Encode(ref left_byteRecieve);
                                Loger.d(devNum + "解密后数据" + Global.GetString(left_byteRecieve));
                            }
                            else if(left_byteRecieve.Length > 0)
                            {
                                Loger.d(devNum + "不需解密" + Global.GetString(left_byteRecieve));
                            }
                            // Without reuse, one inner target is connected here unless the control
                            // string names NAT targets, which are served by ForwardToNat instead.
                            if (!isReuse)
                            {
                                if (!bool.Parse(configItemTmp.isClientNat))
                                {
                                    Loger.d(devNum, "非NAT开始与内网服务器建立连接");
                                    TcpClient inTcpClient = new TcpClient();
                                    configItemTmp.inip = ST<TcpFunctionHelper>.Obj.GetIPByHostName(configItemTmp.inip);
                                    bool isNotAllow = false;
                                    if (ExtFunction.FileKeyValueEx(FileConfigKeys.IpAvoid, "").Contains(configItemTmp.inip))
                                    {
                                        isNotAllow = true;
                                    }
                                    if (isNotAllow)
                                    {
                                        if (!configItemTmp.inip.StartsWith("127.0.0.1"))
                                        {
                                            throw new Exception("映射配置内网地址不能是公网地址");
                                        }
                                    }

                                    if (isUdp)
                                    {
                                        // UDP mode opens a connected datagram socket and leaves
                                        // inUser null, so later forwarding goes through
                                        // SendByteUdp.
                                        StartUdpConnect(configItemTmp.inip, ExtFunction.ToIntTry(configItemTmp.inport));
                                    }
                                    else
                                    {
                                        inTcpClient.Connect(IPAddress.Parse(configItemTmp.inip), int.Parse(configItemTmp.inport));

                                        NetworkStream inStream = inTcpClient.GetStream();
                                        inUser = new InPureClientUser(cc, inStream, inTcpClient, devNum, this);
                                        // The inner reader runs on its own pool thread and relays
                                        // replies back through this object.
                                        ST<MyThreadPool>.Obj.QueueUserWorkItem(new WaitCallback(inUser.RevieveThead));

                                    }

                                    try
                                    {
                                        if (!configItemTmp.id.IsEmpty())
                                        {
                                            // For mapping ids listed under itemSendIpList, the
                                            // visitor address from tagIp is sent to the inner
                                            // target as "ip:port" before any payload. tagIp is cut
                                            // after its two-character marker and split on ':', so
                                            // a tail "host:port" yields those two parts.
                                            bool needSendByte = ExtFunction.FileKeyValueEx("itemSendIpList", "").Contains(configItemTmp.id);
                                            if (needSendByte)
                                            {
                                                string tagIp = configItemTmp.tagIp;
                                                int j = tagIp.IndexOf("远程") + 2;
                                                string address = tagIp.Substring(j);
                                                string[] strTmp = address.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                                                string outIp = strTmp[0];
                                                string outPort = strTmp[1];
                                                if (isUdp)
                                                {
                                                    SendByteUdp(System.Text.Encoding.UTF8.GetBytes(string.Format("{0}:{1}", outIp, outPort)));
                                                }
                                                else
                                                {
                                                    inUser.SendByte(System.Text.Encoding.UTF8.GetBytes(string.Format("{0}:{1}", outIp, outPort)), "发送ip");
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Loger.e("处理发送ip端口出错", ex);
                                    }

                                }
                            }

                        }
                        else
                        {
                            // Once configured, the whole decoded chunk is payload.
                            left_byteRecieve = _ByteRecieve;
                        }

                        if (isReuse)
                        {
                            
                            // Bytes are appended to the carry-over buffer so a frame split over
                            // two reads is still parsed whole; only complete frames come back as
                            // hex strings.
                            for (int i = 0; i < left_byteRecieve.Length; i++)
                            {
                                byteDataList.Add(left_byteRecieve[i]);
                            }
                            List<string> li = ST<ProtoDataHelper>.Obj.ProccessEx(ref byteDataList);
                            foreach (string item in li)
                            {
                                Loger.d(devNum, "接收到协议数据" + item);
                                EtyBase eb = ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(item);
                                if (eb == null)
                                {
                                    Loger.d(devNum, "接收到的实体为空" + item);
                                    continue;
                                }
                                // Only message ids containing EEA or EFA carry session traffic; id
                                // 0002 is a heartbeat reply and anything else is ignored.
                                if (eb.msgId.Contains("EEA") || eb.msgId.Contains("EFA"))
                                {
                                    EtyMessage em = ST<TcpMessageAnalyser>.Obj.GetEtyMessageByEtyBase(eb);

                                    if (em.funId == "heart")
                                    {
                                        Loger.d("heart复用连接收到心跳包回复");
                                        continue;
                                    }
                                    // An unknown session id with an operateNum other than "stop"
                                    // is a new session: operateNum holds its '|' control string.
                                    // The inner connection is opened and registered before the
                                    // payload below is forwarded, so a first message carrying data
                                    // still reaches it.
                                    if (!dicIpsu.ContainsKey(em.funId) && em.operateNum != "stop")
                                    {
                                        try
                                        {
                                            AnalyseItem(em.operateNum, out string[] infos, out ConfigItem ci);
                                            Loger.d(devNum, string.Format("连接复用开始与内网服务器{0}:{1}建立连接", ci.inip, ci.inport));
                                            TcpClient myTcpClient = new TcpClient();
                                            ci.inip = ST<TcpFunctionHelper>.Obj.GetIPByHostName(ci.inip);
                                            if (ExtFunction.FileKeyValueEx(FileConfigKeys.IpAvoid, "").Contains(ci.inip))
                                            {
                                                if (!ci.inip.StartsWith("127.0.0.1"))
                                                {
                                                    throw new Exception("映射配置内网地址不能是公网地址");
                                                }
                                            }
                                            myTcpClient.Connect(IPAddress.Parse(ci.inip), int.Parse(ci.inport));

                                            NetworkStream ns = myTcpClient.GetStream();
                                            InPureClientUser pcu = new InPureClientUser(cc, ns, myTcpClient, devNum, this);
                                            pcu.ouid = em.funId;
                                            pcu.configItem = ci;
                                            ST<MyThreadPool>.Obj.QueueUserWorkItem(new WaitCallback(pcu.RevieveThead));
                                            AddOutUser(em.funId, pcu);
                                        }
                                        catch (Exception ex)
                                        {
                                            Loger.e("连接内网服务器失败", ex);
                                            // A failed connect tells the server to stop that
                                            // session id, so the visitor side is not left waiting.
                                            SendStopConnectMsg(em.funId);
                                        }
                                    }
                                    if (em.byteContent != null && em.byteContent.Length > 0)
                                    {
                                        if (isEnableCompress)
                                        {
                                            ByteDecodeEncode.Decompress(ref em.byteContent);
                                        }
                                        // Payload for a session that is already gone is dropped
                                        // with a log line.
                                        if (dicIpsu.ContainsKey(em.funId))
                                        {
                                            dicIpsu[em.funId].SendByte(em.byteContent, "转发给应用");
                                        }
                                        else
                                        {
                                            Loger.d("应用已断开无法转发发应用");
                                        }
                                    }
                                    else if (em.operateNum == "stop")
                                    {

                                        // needSendStop is cleared before stopping the session,
                                        // since the stop came from the far side.
                                        if (dicIpsu.ContainsKey(em.funId))
                                        {
                                            Loger.d("收到停止远程通信" + em.funId);
                                            dicIpsu[em.funId].needSendStop = false;
                                            dicIpsu[em.funId].StopCommunicate();
                                        }
                                    }
                                }
                                else if (eb.msgId == "0002")
                                {
                                    Loger.d("0002复用连接收到心跳包回复");
                                }
                            }
                            // Reuse chunks are fully handled above and never reach
                            // single-connection forwarding.
                            continue;
                        }

                        if (left_byteRecieve != null && left_byteRecieve.Length > 0)
                        {
                            if (!bool.Parse(configItem.isClientNat))
                            {
                                bool isCometBack = false;
                                if (inUser != null)
                                {
                                    // ProccessRecycleRecive works on the payload by ref and
                                    // reports whether a recycle marker arrived; it is only asked
                                    // when an inner TCP user exists.
                                    isCometBack = ST<ConnectionRecycleHelper>.Obj.ProccessRecycleRecive(ref left_byteRecieve, tcpClient);
                                }
                                // UDP payload is written to the datagram socket and skips recycle
                                // handling.
                                if (isUdp)
                                {
                                    if (left_byteRecieve != null && left_byteRecieve.Length > 0)
                                    {
                                        SendByteUdp(left_byteRecieve);
                                    }
                                    continue;
                                }
                                inUser.configItem = configItem;
                                if (left_byteRecieve != null && left_byteRecieve.Length > 0)
                                {
                                    inUser.SendByte(left_byteRecieve, "转发数据到内网服务器");
                                }
                                // On recycle, the inner connection is closed, and SetRecycleInit
                                // clears configItem and returns this object to the connector's
                                // free pool; the stream stays open and the next chunk is read as
                                // new control info.
                                if (isCometBack)
                                {
                                    lastConnectRecycleTime = System.DateTime.Now;
                                    Loger.d(devNum + "客户接收到连接回收");
                                    if (!isUdp)
                                    {
                                        inUser.isCloseFalg = true;
                                        inUser.StopCommunicate();
                                    }
                                    SetRecycleInit();
                                }
                            }
                            else
                            {
                                // In NAT mode each payload chunk is copied to every listed target
                                // in order.
                                if (configItem.inOtherNatIpPortList.Count > 0)
                                {
                                    foreach (IpPort tmp in configItem.inOtherNatIpPortList)
                                    {
                                        ForwardToNat(left_byteRecieve, tmp);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read that failed inside NetworkStream.Read is logged as a forced
                        // disconnect; other errors send the message text back if nothing was sent
                        // yet.
                        if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.NetworkStream.Read(Byte[] buffer, Int32 offset, Int32 size)"))
                        {
                            Loger.d(devNum, "读连接被强行断开");
                        }
                        else
                        {
                            string strFakeData = string.Format("[nat123error2Show]:{0}", ex.Message);
                            if (!hasSendByte2Server)
                            {
                                SendByte(Nat123Encoding.Default.GetBytes(strFakeData), "发送出错信息");
                            }
                            Loger.e("接收数据出错,连接断开", ex);
                        }
                        // Failing within 10 seconds of creation with no control info sets
                        // cc.isLongerSleep, unless closeTooFastSleep is turned off.
                        if ((DateTime.Now - newTime).TotalSeconds < 10 && configItem == null)
                        {
                            bool closeTooFastSleep = ExtFunction.ToBoolTry(Global.SettingValue("closeTooFastSleep", true.ToString()));
                            if (closeTooFastSleep)
                            {
                                cc.isLongerSleep = true;
                            }
                        }
                        break;
                    }
                }
                StopCommunicate();
                Loger.d(devNum, "连接关闭");
            }
            catch (Exception ex)
            {
                Loger.e("RevieveThead出现严重错误", ex);
            }
        }

        /// <summary>
        /// Splits the control string on '|'. Fields 0 to 6 are required and later fields are read
        /// only when the array is long enough, for example 17 fields give a version but leave isUdp
        /// untouched. Any outer failure returns both outputs as null. It also clears hasSendRecycle
        /// and may set isUdp on this object, even for reuse sessions.
        /// </summary>
        private void AnalyseItem(string configString, out string[] arrInfo, out ConfigItem configItemTmp)
        {
            try
            {
                int index = configString.IndexOf("|" + ST<PureConfig>.Obj.heartStringEncoding);
                // Drops the trailing heartbeat marker and everything after it; a marker at
                // position 0 is not cut because the test is index > 0.
                if (index > 0)
                {
                    configString = configString.Remove(index);
                }
                Loger.d(connectId + devNum + "请求连接信息" + configString);
                arrInfo = configString.Split(new char[] { '|' });
                // Fewer than 7 fields throws here, and the outer catch returns nulls.
                configItemTmp = new ConfigItem() { name = arrInfo[0], inip = arrInfo[1], inport = arrInfo[2],
                    outSite = arrInfo[3], outport = arrInfo[4], tagIp = arrInfo[5], isClientNat = arrInfo[6] };
                hasSendRecycle = false;
                // Failures in the optional fields are logged and the base item is still returned.
                try
                {
                    configItemTmp.visitSiteName = configItemTmp.outSite;
                    if (!isP2p)
                    {
                        configItemTmp.userName = cc.userName;
                    }
                    if (arrInfo.Length >= 15)
                    {
                        configItemTmp.tag = configString;
                        configItemTmp.id = arrInfo[12];
                        configItemTmp.visitSiteName = arrInfo[13];
                        configItemTmp.useIpIndex = arrInfo[14];
                    }
                    if (arrInfo.Length >= 16)
                    {
                        configItemTmp.showAdIndex = arrInfo[15];
                    }
                    if (arrInfo.Length >= 17)
                    {
                        configItemTmp.version = arrInfo[16];
                        // The version text has "windows" removed before conversion, so
                        // "windows2.5" gives 2.5.
                        string tryStr = configItemTmp.version.Replace("windows", "");
                        configItemTmp.versionDouble = ExtFunction.ToFloatTry(tryStr);

                    }
                    if (arrInfo.Length >= 18)
                    {
                        isUdp = ExtFunction.ToBoolTry(arrInfo[17]);
                        Loger.d("是否是udp" + isUdp);
                    }
                    if (arrInfo.Length >= 19)
                    {
                        configItemTmp.is80WebServer = ExtFunction.ToBoolTry(arrInfo[18]);
                        Loger.d("是否是is80WebServer" + configItemTmp.is80WebServer);
                    }
                    configItemTmp.notConnectMsg = devNum;
                }
                catch (Exception ex)
                {
                    Loger.e("处理附加消息出错",ex);

                }

                // Field 7 lists NAT targets as comma-separated ip:port:isMain triples; entries
                // with fewer than three parts are skipped. If none survive, isClientNat becomes
                // "false" so the caller connects directly. An empty field 7 keeps NAT mode with an
                // empty list.
                if (bool.Parse(configItemTmp.isClientNat))
                {
                    string natStr = arrInfo[7];
                    if (!string.IsNullOrEmpty(natStr))
                    {
                        foreach (string tmp in natStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] tmpStrs = tmp.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                            if (tmpStrs.Length >= 3)
                            {
                                IpPort ipPortTmp = new IpPort { ip = tmpStrs[0], port = tmpStrs[1], isMain = tmpStrs[2] };
                                configItemTmp.inOtherNatIpPortList.Add(ipPortTmp);
                            }
                        }
                        if (configItemTmp.inOtherNatIpPortList.Count == 0)
                        {
                            configItemTmp.isClientNat = "false";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e(devNum + "解析配置出错" + configString + "上次连接回收时间" + lastConnectRecycleTime.ToString(), ex);
                arrInfo = null;
                configItemTmp = null;
            }

        }

        /// <summary>
        /// InitParam must run first so the object is clean before the connector can hand it out
        /// again from its free set.
        /// </summary>
        public void SetRecycleInit()
        {
            InitParam();
            cc.RemovePureServerUserInLock(this);
            cc.AddFreeUserInLock(this);
        }

        /// <summary>
        /// Resets per-mapping state only; the outer stream, dicNat, the P2P packet counters and the
        /// timestamps are kept. hasSendByte2Server becomes false, and dicIpsu and byteDataList get
        /// new empty instances.
        /// </summary>
        public void InitParam()
        {
            isUdp = false;
            inUser = null;
            configItem = null;
            sendSN = 0;
            recieveSN = 0;
            sb = new StringBuilder();
            isStop = false;
            isFirstRecieve = true;
            dicIpsu = new Dictionary<string, InPureClientUser>();
            isReuse = false;
            isEnableCompress = false;
            IsNotEncode = false;
            byteDataList = new List<byte>();
            hasSendByte2Server = false;
        }

        /// <summary>
        /// The forwarder for a target is found or created under the dicNat lock, and the send
        /// happens after the lock is released. A connection error from the forwarder calls
        /// Connection_Error, which stops this whole link. Errors are logged per target.
        /// </summary>
        private void ForwardToNat(byte[] byteRecieve, IpPort ipPort)
        {
            try
            {
                NatDirectClientUser natDirect = null;
                lock (dicNat)
                {
                    if (dicNat.ContainsKey(ipPort))
                    {
                        natDirect = dicNat[ipPort];
                    }
                    else
                    {
                        // A target's answer goes straight to the link; it counts as data sent, so no
                        // "no data" message follows it when the link stops.
                        natDirect = new NatDirectClientUser(ipPort, Connection_Error, tcpClient, (bts, dataType) =>
                        {
                            hasSendByte2Server = true;
                            natDirect.SendByteFrom(bts, dataType);
                        });
                        dicNat.Add(ipPort, natDirect);
                    }
                }
                natDirect.SendByte(byteRecieve, "转发到NatTo");
            }
            catch (Exception ex)
            {
                Loger.e(string.Format("在线程中处理NAT转发出错,ip{0},port{1}", ipPort.ip, ipPort.port), ex);
            }
        }
        /// <summary>
        /// Picks one path in order: P2P delegate, then UDP framing, then per-session framing in
        /// reuse mode with a session id, else encode and write the bytes as given. Errors are
        /// logged and not rethrown, so callers cannot see a failed write.
        /// </summary>
        public void SendByte(byte[] bytes, string dataType = "",string outUid="")
        {
            try
            {
                hasSendByte2Server = true;
                lastCommTime = DateTime.Now;
                if (SendByte2VisitorP2p(bytes, dataType, outUid))
                {
                    lastSendTime = DateTime.Now;
                    return;
                }
                if (isUdp)
                {
                    // AddSplit marks datagram boundaries by ref; SendByteUdp undoes it with
                    // RemoveSplit on the receiving side before writing datagrams.
                    udpFunctionHelper.AddSplit(ref bytes);
                }
                if (isReuse)
                {
                    // Without a session id, reuse mode falls through to the plain write, which is
                    // how already framed messages such as stop notices are sent.
                    if (outUid!="")
                    {
                        // Each piece from SplitBytes becomes its own framed message for the
                        // session, optionally compressed and encoded, so the peer can route every
                        // piece by funId.
                        List<byte[]> arrByte = ByteDecodeEncode.SplitBytes(bytes);
                        foreach (byte[] txtBs in arrByte)
                        {
                            EtyMessage em = new EtyMessage();
                            em.funId = outUid;
                            em.byteContent = txtBs;
                            if (isEnableCompress)
                            {
                                ByteDecodeEncode.Compress(ref em.byteContent);
                            }

                            byte[] by = ST<TcpMessageCreator>.Obj2.GetSendMessageByEty("11111111111", 0, em);
                            if (!IsNotEncode)
                            {
                                ByteDecodeEncode.Encode(ref by);
                            }
                            br.Write(by, 0, by.Length);
                            sendSN++;
                            lastSendTime = DateTime.Now;
                            Loger.d(devNum, dataType);
                        }
                        return;
                    }
                }


                if (!IsNotEncode)
                {
                    ByteDecodeEncode.Encode(ref bytes);
                }
                br.Write(bytes, 0, bytes.Length);
                sendSN++;
                lastSendTime = DateTime.Now;
                Loger.d(devNum, dataType);
            }
            catch (Exception ex)
            {
                if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.NetworkStream.Write(Byte[] buffer, Int32 offset, Int32 size)"))
                {
                    Loger.d(devNum, "写连接被强行断开");
                }
                else
                {
                    Loger.e("发送数据出错", ex);
                }
            }
        }

        /// <summary>
        /// Setting the acknowledged number also wakes a sender waiting in Send2VisitorP2p.
        /// </summary>
        public int PacketIndexSendAck
        {
            get
            {
                return _packetIndexSendAck;

            }
            set
            {
                _packetIndexSendAck = value;
                mre.Set();
            }
        }
        /// <summary>
        /// Returns true whenever the link is P2P, even with no delegate set, so SendByte never
        /// falls back to the stream for a P2P user.
        /// </summary>
        public bool SendByte2VisitorP2p(byte[] bytes, string dataType = "", string outUid="")
        {
            try
            {
                if (isP2p)
                {
                    if (SendByte2VisitorP2pFunc != null)
                    {
                        Send2VisitorP2p(bytes);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Loger.e("SendByte2VisitorP2p出错", ex);
            }
            return false;
        }
        public bool data4VistorReSendReq(byte[] bytes,  string dataType = "",int packetIndex=0)
        {
            try
            {
                if (isP2p)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Loger.e("SendByte2VisitorP2p出错", ex);
            }
            return false;
        }

        /// <summary>
        /// Flow control: above the window, it waits up to 6 rounds of 200 ms (1.2 s) for
        /// acknowledgements and then sends anyway. No acknowledgement for 600 seconds stops the
        /// link. The packet is numbered and stored before the delegate call, so an early ack can
        /// already find it.
        /// </summary>
        void Send2VisitorP2p(byte[] bytes)
        {
            if (dicSendPacketIndex2Bytes.Count > maxPacketWaitConfirmCount)
            {
                for (int i = 0; i <= 5; i++)
                {
                    Loger.d("未确认的包太多等待" + dicSendPacketIndex2Bytes.Count);
                    mre.Reset();
                    mre.WaitOne(200);
                    if (dicSendPacketIndex2Bytes.Count <= maxPacketWaitConfirmCount)
                    {
                        break;
                    }
                }
            }
            if ((DateTime.Now - lastSendAckPacketTime).TotalSeconds > 600)
            {
                Loger.i("太久没收到应答关闭连接");
                StopCommunicate();
                return;
            }
            if (isStop)
            {
                Loger.i("此连接已关闭不能发送数据");
                return;
            }
            packetIndexSend++;
            AddPacket(packetIndexSend, bytes);
            SendByte2VisitorP2pFunc.Invoke(bytes, this, packetIndexSend);
        }
        /// <summary>
        /// Runs the stop handshake once: it waits up to 30 one-second rounds for unacknowledged
        /// packets to drain, then calls StopP2pFunc. It returns true for any P2P user, even when
        /// the stop was already sent.
        /// </summary>
        public bool StopP2p()
        {
            try
            {
                if (isP2p)
                {
                    if (StopP2pFunc != null)
                    {
                        if (needSendStopP2p)
                        {
                            needSendStopP2p = false;

                            for (int i = 0; i < 30; i++)
                            {
                                int sentCount = dicSendPacketIndex2Bytes.Count;
                                if (sentCount>0)
                                {
                                    Loger.d((i + 1) + "等待发送剩余包" + sentCount);
                                    Java.Lang.Thread.Sleep(1000);

                                }
                                else
                                {
                                    break;
                                }
                            }
                            StopP2pFunc.Invoke(this);
                        }
                        
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Loger.e("StopP2p出错", ex);
            }
            return false;
        }
        /// <summary>
        /// Resends the stored copy under its original number; a number no longer stored, because it
        /// was already acknowledged, is only logged.
        /// </summary>
        public void data4VistorReSendReq(int packet)
        {
            byte[] bs = GetPacket(packet);
            if (bs != null)
            {
                SendByte2VisitorP2pFunc.Invoke(bs, this, packet);
            }
            else
            {
                Loger.d(connectId+"不存在需要重传的包号" + packet);
            }

        }
        /// <summary>
        /// 收到发送的确认回复
        /// </summary>
        /// <param name="packetIndex"></param>
        public void RecieveAck(int packetIndex, bool isRange)
        {
            if (isRange)
            {
                RemovePacketRange(packetIndex);
            }
            else
            {
                RemovePacket(packetIndex);
            }
            lastSendAckPacketTime = DateTime.Now;
            mre.Set();
        }

        /// <summary>
        /// Dictionary.Add throws if the number is already stored; numbers come from the increasing
        /// packetIndexSend.
        /// </summary>
        public void AddPacket(int packetIndex,byte[] bts)
        {
            lock (lockPacket)
            {
                dicSendPacketIndex2Bytes.Add(packetIndex, bts);
            }

        }
        public void RemovePacket(int packetIndex)
        {
            lock (lockPacket)
            {
                if (dicSendPacketIndex2Bytes.ContainsKey(packetIndex))
                {
                    dicSendPacketIndex2Bytes.Remove(packetIndex);
                }

            }
        }
        public byte[] GetPacket(int packetIndex)
        {
            lock (lockPacket)
            {
                if (dicSendPacketIndex2Bytes.ContainsKey(packetIndex))
                {
                    return dicSendPacketIndex2Bytes[packetIndex];
                }
                else
                {
                    return null;
                }


            }
        }
        /// <summary>
        /// Keys are collected first because a Dictionary cannot be changed while it is enumerated.
        /// Example: pending 5, 6 and 8, range ack 7 leaves only 8.
        /// </summary>
        public void RemovePacketRange(int packetIndex)
        {
            lock (lockPacket)
            {
                List<int> li = new List<int>();
                foreach (KeyValuePair<int, byte[]> kv in dicSendPacketIndex2Bytes)
                {
                    if (kv.Key <= packetIndex)
                    {
                        li.Add(kv.Key);
                    }
                }
                foreach (int pi in li)
                {
                    if (dicSendPacketIndex2Bytes.ContainsKey(pi))
                    {
                        dicSendPacketIndex2Bytes.Remove(pi);
                    }
                }
            }
        }

        /// <summary>
        /// Every arrival is acknowledged singly before it is stored, duplicates included, so the
        /// sender stops resending even copies that are dropped. Only numbers above the delivered
        /// index are kept, while maxPacketIndex rises in any case.
        /// </summary>
        public void AddRecPacket(int packetIndex, byte[] bytes)
        {

            try
            {
                SendAckToPair(packetIndex);
                string errorLog = "";
                lock (lockPacket)
                {
                    if (packetIndex > maxPacketIndex)
                    {
                        maxPacketIndex = packetIndex;
                    }
                    if (packetIndex > hasProccessRecPacketIndex)
                    {

                        if (!dicRecPacketIndex2Bytes.ContainsKey(packetIndex))
                        {
                            dicRecPacketIndex2Bytes.Add(packetIndex, bytes);
                        }
                        else
                        {
                            errorLog = connectId + "该包号已经存在于发送队列" + packetIndex;
                        }


                    }
                    else
                    {
                        errorLog = connectId+ "该包号已转发" + packetIndex;

                    }

                }
                if (!errorLog.IsEmpty())
                {
                    Loger.d(errorLog);
                }
                return;
            }
            catch (Exception ex)
            {
                Loger.e("AddRecPacket出错"+dicRecPacketIndex2Bytes.Count, ex);
            }

        }
        public void RemoveRecPacket(int packetIndex)
        {
            lock (lockPacket)
            {
                if (dicRecPacketIndex2Bytes.ContainsKey(packetIndex))
                {
                    dicRecPacketIndex2Bytes.Remove(packetIndex);
                }
            }
        }
        public byte[] GetRecPacket(int packetIndex)
        {
            lock (lockPacket)
            {
                if (dicRecPacketIndex2Bytes.ContainsKey(packetIndex))
                {
                    return dicRecPacketIndex2Bytes[packetIndex];
                }
                else
                {
                    return null;
                }


            }
        }



        /// <summary>
        /// A number of zero or less means unnumbered data, which is handled at once and also
        /// enqueues the reorder checker; numbered data waits in the receive buffer. It always
        /// returns false.
        /// </summary>
        public bool SendByte2ObjectServerP2p(byte[] bytes, string dataType = "", int packetIndex = 0)
        {
            try
            {
                if (packetIndex <= 0)
                {
                    HandleRecieveBytes(bytes, 0);
                    chckPacketQueue.Enque(CheckPacketAndSend2Object, "PureClientUser4p2p检包排序重传");
                }
                else
                {
                    AddRecPacket(packetIndex, bytes);
                }

            }
            catch (Exception ex)
            {
                Loger.e("SendByte2ObjectServerP2p出错", ex);
            }
            bool willSend = false;//消息是否会直接发送，立即返回错误
            return willSend;
        }
        public void SetHasSendIndex(int index)
        {
            lock (lockPacket)
            {
                hasProccessRecPacketIndex = index;
            }
        }
        public int GetHasSendIndex()
        {
            lock (lockPacket)
            {
                return hasProccessRecPacketIndex;
            }
        }
        /// <summary>
        /// Sends P2P payload through Communicate in single-buffer mode, so it gets the same
        /// control, reuse and forwarding handling as stream data.
        /// </summary>
        void HandleRecieveBytes(byte[] bytes, int packetIndex)
        {
                if (bytes != null && bytes.Length > 0)
                {

                    Communicate(null, false, false, bytes, bytes.Length);

                }

        }
        /// <summary>
        /// Delivers stored packets from the delivered index upward until the first gap; later
        /// packets stay stored. Each missing number gets a first-seen time, and a resend is
        /// requested after 9 s, after 2 s if 20 or more higher numbers exist, or after 0.2 s if it
        /// is within 5 of the starting delivered index.
        /// </summary>
        public void CheckPacketAndSend2Object()
        {

            #region 包计算
            int hasSendIndex = GetHasSendIndex();
            int packetIndexRecMax = maxPacketIndex;
            bool hasSpan = false;
            for (int i = hasSendIndex + 1; i <= packetIndexRecMax; i++)
            {
                byte[] bs = GetRecPacket(i);
                if (bs != null)
                {
                    if (!hasSpan)
                    {

                        SetHasSendIndex(i);
                        lastHandleIndex = i;
                        RemoveRecPacket(i);
                        //进入这里说明检测包是有序的
                        HandleRecieveBytes(bs, i);
                    }
                }
                else
                {


                    hasSpan = true;
                    if (!dicPacketIndex2ResendTime.ContainsKey(i))
                    {
                        dicPacketIndex2ResendTime.Add(i, DateTime.Now);
                    }
                    else
                    {
                        DateTime tmp = dicPacketIndex2ResendTime[i];
                        double sp = (DateTime.Now - tmp).TotalSeconds;
                        // Example: delivered 100, max 130, 101 missing for 3 s: 130 minus 101 is
                        // 29, at least 20, so a request goes out. The entry is removed, so the
                        // next scan restarts its timer and requests repeat while it stays missing.
                        if (sp >= 9 || (sp >= 2 && sp < 9 && packetIndexRecMax - i >= 20) || (sp >= 0.2 && sp < 2 && i - hasSendIndex < 5))
                        {
                            dicPacketIndex2ResendTime.Remove(i);
                            SendResendReq(i);
                            stcReSendIndex.CalCount();
                        }
                    }
                }
            }

            if (lastHandleIndex > 0)
            {
                // A range acknowledgement covering everything up to lastHandleIndex goes out once
                // more than 10 packets were delivered since the last one, or after a second.
                if ((lastHandleIndex - lastSendAckIndex) > 10 || (DateTime.Now - lastSendAckTime).TotalSeconds >= 1)
                {
                    lastSendAckIndex = lastHandleIndex;
                    SendAckToPair(lastHandleIndex, true);
                    lastSendAckTime = DateTime.Now;
                    lastHandleIndex = 0;
                    stcNeedSendAck.CalCount();
                }


            }
            double delP = (DateTime.Now - lastSendAckPacketTime).TotalSeconds;
            // With no acknowledgement for over 3 seconds, the last sent packet is resent at most
            // every 10 seconds to draw a reply from the peer.
            if (delP > 3)
            {
                if ((DateTime.Now - lastSendResendReqTime).TotalSeconds > 10)
                {
                    lastSendResendReqTime = DateTime.Now;
                    Loger.d("主动重传最后一包" + packetIndexSend);
                    data4VistorReSendReq(packetIndexSend);
                }

            }
            #endregion


            if (!isStop)
            {
                // Reschedules itself 50,000 ticks later, which is 5 ms since a tick is 100 ns;
                // once stopped, the loop ends after its current run.
                chckPacketQueue.Enque(CheckPacketAndSend2Object, "PureClientUser4p2p检包排序重传", DateTime.Now.Ticks + 50000, true);
            }

        }




        /// <summary>
        /// The request carries connectId and the missing number and goes out through SendEtyFunc,
        /// whose result is returned.
        /// </summary>
        public bool SendResendReq(int packetIndex)
        {
            EtyMessage em = new EtyMessage();
            em.funId = "SendResendReq";
            em.msgContentList.Add(connectId);//检包类型
            em.msgContentList.Add(packetIndex.ToString());//重传的包号
            Loger.d(connectId + "发送重传包号" + packetIndex);
            return SendEtyFunc(em);

        }
        /// <summary>
        /// Last number sent in a range acknowledgement; the checker compares new deliveries against
        /// it.
        /// </summary>
        int lastSendAckIndex = 0;
        /// <summary>
        /// 向接收方发送收到的确认
        /// </summary>
        /// <param name="packetIndex"></param>
        /// <param name="isRange">true表示小于等于该号包全部收到，否则只表示该号包收到</param>
        void SendAckToPair(int packetIndex, bool isRange = false)
        {
            // The range flag travels as bool.ToString text, "True" or "False".
            EtyMessage em = new EtyMessage();
            em.funId = "SendAck";
            em.msgContentList.Add(connectId);
            em.msgContentList.Add(packetIndex.ToString());
            em.msgContentList.Add(isRange.ToString());
            Loger.d(connectId + "发送确认包号" + packetIndex);
            SendEtyFunc(em);

        }
        /// <summary>
        /// Set by the P2P owner: the send delegate gets the bytes, this user and the packet number,
        /// and the other two carry the stop handshake and control messages.
        /// </summary>
        public Func<byte[], PureClientUser, int, bool> SendByte2VisitorP2pFunc;
        public Func<PureClientUser, bool> StopP2pFunc;
        public Func<EtyMessage, bool> SendEtyFunc;
        Socket myUdpSocket;
        /// <summary>
        /// With isEnableGamePortConvert on (default true), port 56112 is replaced by 6112. The
        /// socket is connected to one endpoint, so SendByteUdp can use its RemoteEndPoint, and
        /// receiving starts at once.
        /// </summary>
        public void StartUdpConnect(string serverIP, int port)
        {
            bool isEnableGamePortConvert = ExtFunction.ToBoolTry(Global.SettingValue("isEnableGamePortConvert", "true"));
            if (isEnableGamePortConvert)
            {
                if (port == 56112)
                {
                    port = 6112;
                }
            }
            myUdpSocket = new Socket(AddressFamily.InterNetwork,
                 SocketType.Dgram, ProtocolType.Udp);
            IPAddress IPA = IPAddress.Parse(serverIP);
            IPEndPoint IPEP = new IPEndPoint(IPA, port);
            myUdpSocket.Connect(IPEP);


            BeginRecieve();
        }
        /// <summary>
        /// Posts one asynchronous receive; the callback posts the next, so only one receive is
        /// pending at a time. Once the socket is closed, the call throws, the error is logged and
        /// the loop ends.
        /// </summary>
        void BeginRecieve()
        {
            try
            {
                SocketBuffer buffer = new SocketBuffer();
                buffer.mySocket = this.myUdpSocket;
                this.myUdpSocket.BeginReceiveFrom(buffer.buffer, 0, buffer.buffer.Length,
                    SocketFlags.None, ref buffer.EndPoint, new AsyncCallback(recvAsyncCallBack), buffer);
            }
            catch (Exception ex)
            {
                Loger.e("udp BeginRecieve接收数据出错", ex);
            }
        }
        void recvAsyncCallBack(IAsyncResult ar)
        {
            SocketBuffer buffer = ar.AsyncState as SocketBuffer;
            Socket soc_Recv = buffer.mySocket;
            int bytesRead = 0;
            try
            {
                // Each datagram is trimmed to its length and sent to the link through SendByte,
                // which adds UDP split framing for non-P2P links.
                bytesRead = soc_Recv.EndReceiveFrom(ar, ref buffer.EndPoint);
                byte[] trueBuf = new byte[bytesRead];
                Array.Copy(buffer.buffer, trueBuf, bytesRead);
                SendByte(trueBuf, "发送udp数据到外网");
            }
            catch (Exception ex)
            {
                Loger.e("udp recvAsyncCallBack接收数据出错", ex);
            }
            // Re-arms even after an error, so one bad datagram does not end receiving.
            BeginRecieve();
        }
        public void SendByteUdp(byte[] bts)
        {
            Loger.d("发送udp数据到目标服务器");
            if (isP2p)
            {
                // P2P data is sent as one datagram as received; stream data is cut back into
                // datagrams by RemoveSplit first.
                myUdpSocket.SendTo(bts, myUdpSocket.RemoteEndPoint);

            }
            else
            {
                List<byte[]> li = udpFunctionHelper.RemoveSplit(ref bts);
                foreach (byte[] txtBs in li)
                {
                    myUdpSocket.SendTo(txtBs, myUdpSocket.RemoteEndPoint);
                }
            }

        }
        /// <summary>
        /// Error callback given to each NAT forwarder; the isStop check keeps repeated errors from
        /// running the teardown again.
        /// </summary>
        void Connection_Error()
        {
            if (!isStop)
            {
                StopCommunicate();
            }
        }
        private UdpFunctionHelper udpFunctionHelper = new UdpFunctionHelper();
    }
}
