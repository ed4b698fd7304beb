/*
 * Runs a UDP client that binds one local datagram socket, registers with a relay server and keeps
 * a table of peers keyed by their "ip:port" text. Start picks a device number and a listen port,
 * resolves the server address, binds, arms the first asynchronous receive and starts a background
 * heartbeat thread. Each completed receive re-arms the next one and queues the packet for
 * processing. That processing finds or creates a UdpClientUser for the sender and passes the bytes
 * to it. All sends go through clientUser, which targets the server endpoint, and request/reply
 * calls pair a sent message with a reply whose funId ends in "Return" and whose operateNum
 * matches.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using NetComm;
using NetComm.Biz;
using NetComm.PureTcp;
using Melmeza.UitilityFrame.Tools;
using System.Threading;

namespace UdpCenter
{
    public class MyUdpClient
    {
        /// <summary>
        /// When true, Start uses device number "1" and the "80" port suffix, SendHeartBag sends
        /// "22", and fixheart skips both the init message and the heartbeats to the server.
        /// </summary>
        public bool isVisitor = false;
        /// <summary>
        /// 端口
        /// </summary>
        public int port = 54;
        /// <summary>
        /// 服务器ip，可以是域名
        /// </summary>
        public string serverIP = "p2p." + ExtFunction.FileKeyValueEx("webSite", "relayhub.example", ".txt");


        bool isGetServerIp = false;
        /// <summary>
        /// Device number put into heartbeats and copied onto each new UdpClientUser; Start and
        /// SendHeartBag reload it every time they run.
        /// </summary>
        public string devNum = "0";

        /// <summary>
        /// Passed to BizCommonFunction.GetInitInfo when SendInitInfo builds the registration
        /// message.
        /// </summary>
        string devInfo = "";

        /// <summary>
        /// 服务器端通讯socket列表[ipport,userKey]
        /// </summary>
        public Dictionary<string, UdpClientUser> endPoint2SocketList = new Dictionary<string, UdpClientUser>();
        /// <summary>
        /// 服务器端通讯socket列表
        /// </summary>
        public List<UdpClientUser> serverSocketList = new List<UdpClientUser>();
        /// <summary>
        /// 用于同步锁
        /// </summary>
        public Object lockObj = new Object();
        /// <summary>
        /// The one socket shared by clientUser and every peer user; replies to peers leave through
        /// the same bound port that received from them.
        /// </summary>
        public System.Net.Sockets.Socket mySocket;

        /// <summary>
        /// Held so Start does not create a second heartbeat thread while the first is still alive.
        /// </summary>
        private Thread threadFixHeart;
        //最原始的客户端
        public UdpClientUser clientUser = null;
        public bool isP2P = false;

        /// <summary>
        /// Starting port for the bind search in Start. The 101 and 900 values only survive when the
        /// local IP does not split into four parts.
        /// </summary>
        public int listentPortInt = 101;    
        /// <summary>
        /// 本机监听模式的端口
        /// </summary>
        private IPEndPoint listenIPEndPoint;
        /// <summary>
        /// udp代理服务器的端口对象
        /// </summary>
        private IPEndPoint serverEndPoint ;

        /// <summary>
        /// Order matters: checkServerIp must run before BeginRecieve, because clientUser and the
        /// receive buffer copy serverEndPoint when they are created.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            if (isVisitor)
            {
                devNum = "1";
                if (listentPortInt == 101)
                {
                    // Only replaces the untouched default, so a port set by the caller before
                    // Start is kept for visitors.
                    listentPortInt = 900;
                }
            }
            else
            {
                devNum = ExtFunction.FileKeyValueEx<string>("thisdevNum", "0", ".txt", 2);
            }
            try
            {
                //从ip192.168.1.1中获取 1，用作端口10
                var tempip = ST<TcpFunctionHelper>.Obj.GetLocalIPAddress();
                var dipsl = tempip.Split('.');
                if (dipsl.Length >= 4)
                {
                    if (!isVisitor)
                    {
                        listentPortInt = ExtFunction.ToIntTry(dipsl[3] + "10");
                    }
                    else
                    {
                        listentPortInt = ExtFunction.ToIntTry(dipsl[3] + "80");
                    }
                   
                }
            }
            catch (Exception ex1)
            {
                Loger.e("处理端口出错", ex1);
            }
            mySocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            checkServerIp();

            mySocket.ReceiveBufferSize = 1024 * 1024 * 100;
            mySocket.SendBufferSize = 1024 * 1024 * 100;
            //指定任意ip地址使用本地指定的端口

            int listTy = listentPortInt;
            // Tries successive ports until a bind succeeds. Example: if 2310 is taken, 2311 is
            // tried next. If every port up to 64999 fails, the loop ends with the socket unbound.
            while( listTy < 65000 )
            {
                try
                {
                    listenIPEndPoint = new IPEndPoint(IPAddress.Any, listTy);
                    mySocket.Bind(listenIPEndPoint);//绑定本地的地址
                    break;
                }
                catch (Exception ex1)
                {
                    Loger.e("监听出错", ex1);
                }
                listTy++;
            }

            BeginRecieve();

            // Marks the shared message creator as client side before any heartbeat is built.
            ST<TcpMessageCreator>.Obj2.isClient = true;

            if (threadFixHeart == null || !threadFixHeart.IsAlive)
            {
                threadFixHeart = new Thread(fixheart);
                threadFixHeart.IsBackground = true;
                threadFixHeart.Start();
            }
        }

        /// <summary>
        /// Refreshed on every received packet. fixheart reads it to decide online state, and
        /// checkServerIp reads it to hold off server switching while traffic is flowing.
        /// </summary>
        private DateTime lastGetisp2pTime = DateTime.Now;
        /// <summary>
        /// Serial work queue. The receive callback hands packet processing here so it never runs on
        /// the socket's completion thread.
        /// </summary>
        ProccessWorkQueue pwq = new ProccessWorkQueue();
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void checkServerIp()
        {
            try
            {
                string site = "p2p." + ExtFunction.FileKeyValueEx("webSite", "relayhub.example", ".txt");
                string tempIp = ST<TcpFunctionHelper>.Obj.GetIPByHostName(site, false);
                Loger.d(site + "更新服务器" + tempIp);
                if (!ExtFunction.IsEmpty( tempIp))
                {
                    if (serverIP != tempIp)
                    {
                        if ((DateTime.Now - lastGetisp2pTime).TotalMinutes > 2 || serverEndPoint == null)
                        {
                            Loger.i(site + "更改服务器" + tempIp);
                            Loger.i("p2p穿透服务器ip" + tempIp);
                            serverIP = tempIp;
                            IPAddress ip = IPAddress.Parse(serverIP);
                            serverEndPoint = new IPEndPoint(ip, port);

                            if (clientUser != null && clientUser.mySocket != null)
                            {
                                clientUser.mySocket.EndPoint = this.serverEndPoint;
                            }

                        }
                    }
                 }
            }
            catch (Exception ex1)
            {
                Loger.e("p2pInitServer出错", ex1);
            }
            if (serverEndPoint == null)
            {
                IPAddress ip = IPAddress.Parse("203.0.113.29");
                serverEndPoint = new IPEndPoint(ip, port);
            }
        }

        //向服务器发送初始化信息，特别是localendpoind
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendInitInfo()
        {
            try
            {
                string tempval = "";
                try
                {
                    tempval = ST<BizCommonFunction>.Obj.GetInitInfo(devInfo, "");
                }
                catch (Exception ex1)
                {
                    Loger.e("udpGetInitInfo出错", ex1);
                }
                EtyMessage msg = new EtyMessage();
                msg.funId = "SendInitInfo";
                msg.msgContentList.Add(tempval);

                string ip = "203.0.113.193";
                try
                {
                    ip = ST<TcpFunctionHelper>.Obj.GetLocalIPAddress();
                }
                catch (Exception ex1)
                {
                    Loger.e("udp GetLocalIPAddress出错", ex1);
                }
                msg.msgContentList.Add(ip);
                msg.msgContentList.Add(this.listentPortInt.ToStringTry());
                this.SendMessage(msg);
            }
            catch (Exception ex1)
            {
                Loger.e("udp发送初始化信息出错", ex1);
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        void BeginRecieve()
        {
            try
            {
                SocketBuffer so = new SocketBuffer();
                so.mySocket = mySocket;
                so.EndPoint = serverEndPoint;

                //这是最原始的客户端
                if (clientUser == null)
                {
                    clientUser = new UdpClientUser(new SocketBuffer() {buffer=new byte[1024] ,EndPoint = serverEndPoint, mySocket = mySocket });
                    clientUser.isVisitor = isVisitor;
                    clientUser.devNum = devNum;
                } 
                //异步接收。准备好AsyncCallback
                mySocket.BeginReceiveFrom(so.buffer, 0, so.buffer.Length, SocketFlags.None, ref so.EndPoint, new AsyncCallback(recvAsyncCallBack), so);
            }
            catch (Exception ex1)
            {
                Loger.e("udp BeginRecieve接收数据出错",ex1);
                Thread.Sleep(100);
                BeginRecieve();
            }
        }

        bool isFirstOnline = true;
         //获取到接收到的数据
        /// <summary>
        /// 用户的连接回调
        /// </summary>
        /// <param name="iar"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void recvAsyncCallBack(IAsyncResult iar)
        {
            try
            {
                // Re-arms the receive before anything else, so the socket keeps listening while
                // this packet waits in the work queue.
                BeginRecieve();
                Action act = () =>
                {
                    ProccessRecieve(iar);
                };
                pwq.Enque(act, port + "udp客户端接收线程");
                lastGetisp2pTime  = DateTime.Now;

                try
                {
                    // On the first packet ever received, the "isP2pOnline" flag file is set to
                    // true. After that, fixheart keeps the flag up to date.
                    if (isFirstOnline)
                    {
                        isFirstOnline = false;
                        ExtFunction.SaveFileValueByKeyAndType("isP2pOnline", true.ToString(), ".txt");
                        Loger.d("p2p上线");
                    }
                }
                catch (Exception ex1)
                {
                    Loger.e("处理p2p是否在线出错", ex1);
                }
            }
            catch (Exception ex1)
            {
                Loger.e("udp recvAsyncCallBack接收数据出错", ex1);
            }
        }

        #region 获取到接收到的数据
        /// <summary>
        /// 获取到接收到的数据
        /// </summary>
        /// <param name="iar"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProccessRecieve(IAsyncResult iar)
        {
            // AsyncState is the SocketBuffer that BeginRecieve passed in; EndReceiveFrom fills its
            // EndPoint with the sender's address.
            var state = iar.AsyncState as SocketBuffer;

            System.Net.Sockets.Socket tempSocket = state.mySocket;

            int ReceiveCount = 0;
            string ipPort = "";
            try
            {
                ReceiveCount=tempSocket.EndReceiveFrom(iar,ref state.EndPoint);  //接收数据
                ipPort = ST<TcpFunctionHelper>.Obj.GetIpPortInfo(tempSocket, state.EndPoint);
                // Copies only the bytes actually received, so the user processes exactly one
                // datagram and not the rest of the 50000-byte buffer.
                byte[] tempBuffer = new byte[ReceiveCount];
                Array.Copy(state.buffer, tempBuffer, ReceiveCount);

                UdpClientUser user = null;
                lock (lockObj)
                {
                    // First packet from an address creates a user registered in both collections.
                    // Later packets reuse that user and swap in the newest SocketBuffer so its
                    // endpoint reference stays current.
                    if (!endPoint2SocketList.ContainsKey(ipPort))
                    {
                        user = new UdpClientUser(state);
                        user.isVisitor = this.isVisitor;
                        user.cc = this;
                        user.devNumDebug = ipPort;
                        user.devNum = devNum;
                        endPoint2SocketList.Add(ipPort, user);
                        serverSocketList.Add(user);
                        Loger.d("新用户" + ipPort);
                    }
                    else
                    {
                        user = endPoint2SocketList[ipPort];
                        user.mySocket = state;
                        user.devNumDebug = ipPort;
                    }
                }
                // clientUser is normally already set by BeginRecieve; this only covers the case
                // where it is still null.
                if (clientUser == null)
                {
                    clientUser = user;
                }
                Loger.d(ipPort + "接收数据数据");
                user.Process(tempBuffer);

            }
            catch (Exception ex1)
            {
                Loger.e(ipPort + "udp ProccessRecieve接收数据出错", ex1);
            }
        }
        #endregion 


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendByte(byte[] bts)
        {
            // Sends raw bytes straight to the current server endpoint, bypassing clientUser.
            mySocket.SendTo(bts, serverEndPoint);
        }


        #region 通过缓冲区获取客户端列表
        /// <summary>
        /// 通过缓冲区获取服务器端的用户
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<UdpClientUser> GetServerUserByLock()
        {
            List<UdpClientUser> list = null;
            lock (lockObj)
            {
                //必须复制一个列表再返回
                list = new List<UdpClientUser>(serverSocketList);
            }
            return list;
        }
        #endregion 


        #region 通过连接缓存key获取用户
        /// <summary>
        /// 通过连接缓存key获取用户
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UdpClientUser GetServerUserByLocal2RemoteLock(string local2remote)
        {
            lock (lockObj)
            {
                if (local2remote.IsEmpty())
                {
                    return null;
                }
                if (endPoint2SocketList.ContainsKey(local2remote))
                {
                    return endPoint2SocketList[local2remote];
                }
            }
            return null;
        }
        #endregion

         

        #region 定时检查连接和进行穿透
        /// <summary>
        /// 定时检查连接和进行穿透
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void fixheart()
        {
            if (!isVisitor)
            {
                SendInitInfo();
            }
            int sleepInt = 60000;
            int groupNum = 0;

            int sendHeartGroupNum = 0;

            int checkServerIpNum = 0;

            while (true)
            {
                try
                {
                    int heartInter = ExtFunction.ToIntTry( Global.SettingValue("heartBagIntevalsClientUdp", "5"));
                    // A positive interval received through SetUdpHeartInteval overrides the
                    // configured one. Out-of-range results (0 or below, or above 10000) fall back
                    // to 60 seconds.
                    if (intevalSet > 0)
                    {
                        heartInter = intevalSet;
                    }
                    int heartBag4udp2ServerLevel = ExtFunction.ToIntTry(Global.SettingValue("heartBag4udp2ServerLevel", "1"));
                    if (heartInter <= 0 || heartInter > 10000)
                    {
                        heartInter = 60;//默认60秒
                    }
                    sleepInt = heartInter * 1000;
                    Thread.Sleep(sleepInt);

                    if (!isVisitor)
                    {
                        try
                        {
                            sendHeartGroupNum++;
                            // Example: with level 1, the counter reaches 2 on the second pass, so
                            // the server gets a heartbeat every other pass; at 5 seconds per pass
                            // that is every 10 seconds.
                            if (sendHeartGroupNum > heartBag4udp2ServerLevel)
                            {
                                sendHeartGroupNum = 0;
                                SendHeartBag();
                                if (isFirstOnline == false)
                                {
                                    // Counts as online if any packet arrived in the last 120
                                    // seconds. The flag file is rewritten only when this differs
                                    // from its stored value.
                                    double seco = (DateTime.Now - lastGetisp2pTime).TotalSeconds;
                                    bool isOnline = false;
                                    if (seco < 120)
                                    {
                                        isOnline = true;
                                    }
                                    else
                                    {
                                        isOnline = false;
                                    }
                                    bool isOnlineLast = false;

                                    isOnlineLast = ExtFunction.FileKeyValueEx("isP2pOnline", "false", ".txt").ToBoolTry();
                                    if (isOnline != isOnlineLast)
                                    {
                                        Loger.d(isOnline + "p2p在线情况" + isOnlineLast + seco);
                                        ExtFunction.SaveFileValueByKeyAndType("isP2pOnline", isOnline.ToString(), ".txt");
                                    }
                                }
                            }
                        }
                        catch (Exception ex1)
                        {
                            Loger.e("定时发送心跳包出错", ex1);
                        }
                    }


                    groupNum = FixClientConnect(groupNum);

                    checkServerIpNum++;
                    // The counter must exceed 10, so the server is re-resolved on every 11th pass.
                    if (checkServerIpNum > 10)
                    {
                        checkServerIpNum = 0;
                        checkServerIp();
                    }
                }
                catch (Exception ex1)
                {
                    Loger.e("定时检查连接出错", ex1);
                }
            }
        }
        #endregion

        #region 检查处理连接
        /// <summary>
        /// 处理客户端列表
        /// </summary>
        /// <param name="groupNum"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int FixClientConnect(int groupNum)
        {
            List<UdpClientUser> delList = new List<UdpClientUser>();
             
            List<UdpClientUser> tempClientList = this.GetServerUserByLock();

            foreach (UdpClientUser user in tempClientList)
            {
                if (user.remoteIp == serverIP &&  user.remotePort == port.ToStringTry())
                {
                    //不用向服务器发送心跳包
                    Loger.d("不向服务器发送心跳包");
                }
                else
                {
                    user.SendByte(ST<TcpMessageCreator>.Obj2.GetHeartBag( user.devNum, user.sendSN), "心跳包");
                    double val = (DateTime.Now - user.lastCommTime).TotalMinutes;
                    if (val > 2)
                    {
                        delList.Add(user);
                        Loger.d( user.devNumDebug + "超时没有通讯，关闭连接");
                    }
                }
            }

            lock (lockObj)
            {
                foreach (UdpClientUser user in delList)
                {
                    if (serverSocketList.Contains(user))
                    {
                        serverSocketList.Remove(user);
                    }
                    if (endPoint2SocketList.ContainsKey (user.ipPort ))
                    {
                        endPoint2SocketList.Remove(user.ipPort );
                    }
                }
            }
            tempClientList = this.GetServerUserByLock();
            Loger.i(this.port+"udpClient客户端总数" + tempClientList.Count);
            groupNum++;
            int showLogInterNum = ExtFunction.ToIntTry(ExtFunction.FileKeyValueEx("showConnctLogIntevalUdpClient", "3", ".txt"));
            if (groupNum > showLogInterNum)
            {
                groupNum = 0;
                foreach (UdpClientUser client in tempClientList)
                {
                    Loger.i(this.listentPortInt + "端口下" + client.devNumDebug + "sl客户端" + client.lastCommTime.ToStringTry());
                }
            }
            return groupNum;
        }
        #endregion

        #region 用于同步锁
        /// <summary>
        /// 用于同步锁
        /// </summary>
        public object SendMessageAndGetResultLock = new object();
        #endregion  


        #region 接收到消息事件
        /// <summary>
        /// 事件：接收到消息事件
        /// </summary>
        public event OnRecieveMsgHandler OnRecieveMsg;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeOnRecieveMsg(EtyMessage ety)
        {
            try
            {
                if (OnRecieveMsg != null)
                {
                    OnRecieveMsg(ety);
                } 
                if (ety.funId == "SetUdpHeartInteval")
                {
                    SetUdpHeartInteval(ety);
                }
            }
            catch (Exception ex1)
            {
                Loger.e( "InvokeOnRecieveMsg处理出错", ex1);
            }
        }
        #endregion 

        /// <summary>
        /// 设置心跳包间隔
        /// </summary>
        /// <param name="ety"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUdpHeartInteval(EtyMessage ety)
        {
            try
            { 
                // Takes the interval in seconds from the first content item. An empty list throws
                // and is only logged, leaving the old value. A value of 0 or below makes fixheart
                // use the configured setting again.
                int inter = ety.msgContentList[0].ToIntTry();
                this.intevalSet = inter;
                Loger.i("设置心跳包间隔");
            }
            catch (Exception ex1)
            {
                Loger.e( "SetHeartInteval处理出错", ex1);
            }
        }

        int intevalSet = 0;//外面设置的间隔

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendHeartBag()
        {
            if (isVisitor)
            {
                devNum = "22";
            }
            else
            {
                devNum = ExtFunction.FileKeyValueEx<string>("thisdevNum", "0", ".txt", 2);
            }
            clientUser.SendByte(ST<TcpMessageCreator>.Obj2.GetHeartBag(devNum, clientUser.sendSN), "心跳包"); 
            return true;
        }

        /// <summary>
        /// Every SendMessage overload goes through clientUser, so by default it reaches the server
        /// endpoint; the endPoint argument is handed to clientUser for other targets.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendMessage(byte[] bts)
        {
            clientUser.SendByte(bts, "");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendMessage(string str, EndPoint endPoint = null)
        {
            clientUser.SendByteWithEndPoint(Nat123Encoding.Default.GetBytes(str), "", endPoint);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendMessage(EtyMessage msgEty, EndPoint endPoint = null)
        {
            clientUser.SendEtyWithEndPoint(msgEty, endPoint, false);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public EtyMessage SendMessageAndGetResult(EtyMessage msgSend,int timeOut = 3000, EndPoint endPoint = null)
        {
            EtyMessage result = null;
            var lib = SetTimeOutLib.NewItem;
            OnRecieveMsgHandler handler = null;
            lib.SetTimeOut(() =>
                {
                    OnRecieveMsg += handler = (msg) =>
                        {
                            if (msg.funId == msgSend.funId + "Return")
                            {
                                if (msg.operateNum == msgSend.operateNum)
                                {
                                    lib.returnObject = msg;
                                    result = msg;
                                }
                            }
                        };
                    this.SendMessage(msgSend,endPoint);

                },timeOut);
            OnRecieveMsg -= handler;
            return result;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMessageAndGetResult(EtyMessage msgSend, Action<EtyMessage> callBack, Control control = null, EndPoint endPoint = null)
        {
            EtyMessage result = null;
            var lib = SetTimeOutLib.NewItem;
            OnRecieveMsgHandler handler = null;
            lib.SetTimeOut(() =>
            {
                OnRecieveMsg += handler = (msg) =>
                {
                    if (msg.funId == msgSend.funId + "Return")
                    {
                        if (msg.operateNum == msgSend.operateNum)
                        {
                            lib.returnObject = msg;
                        }
                    }
                };
                this.SendMessage(msgSend, endPoint);
            },
            (obj) =>
                {
                   OnRecieveMsg -= handler;
                   try
                    {
                       lock (SendMessageAndGetResultLock)
                        {
                            callBack(lib.returnObject as EtyMessage);
                        }
                    }
                    catch (Exception ex1)
                    {
                        Loger.e("SendMessageAndGetResult的callback出错", ex1);
                    }
                }, control, 60000);
        }
    }

    /// <summary>
    /// Receive state for one BeginReceiveFrom call: the socket, the data buffer and the endpoint
    /// that EndReceiveFrom fills with the sender.
    /// </summary>
    public class SocketBuffer
    {
        public System.Net.Sockets.Socket mySocket;
        /// <summary>
        /// Caps a single received datagram at 50000 bytes.
        /// </summary>
        public byte[] buffer = new byte[50000];//缓冲区
        /// <summary>
        /// Placeholder endpoint that BeginReceiveFrom requires; it is replaced with the sender's
        /// real address when the receive completes.
        /// </summary>
        public EndPoint EndPoint = new IPEndPoint(IPAddress.Any, 0);
    }
}
