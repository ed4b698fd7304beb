/*
 * Opens TCP and UDP listeners on the local address and port named by a Nat123VisitorEty, and hands
 * each accepted TCP client or UDP sender to a Nat123VisitorSrcUser whose parent endpoint is the
 * entity's cname server. Start compares the entity with the last bound ip and port, stops the old
 * listeners when they differ, and then, under lockObj, opens listeners once per isListennerStart
 * cycle and reports status through SetHeadMsgText. TCP accepts run as a BeginAcceptTcpClient chain
 * that rearms itself, and UDP runs as a BeginReceiveFrom chain that rearms itself, with UDP
 * senders cached in udpUsers by "address:port". Stop closes both listener lists and resets the
 * flags so that a later Start reopens them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetComm;
using NetComm.Biz;
using Java.Lang;
using NetComm.PureTcp;



namespace NetComm.Nat123Visitor
{
    public class Nat123VisitorServer
    {

        /// <summary>
        /// Must be assigned before Start. Start, the UDP open and receive paths and
        /// OutPureServerListenner all read this field rather than a parameter.
        /// </summary>
        public Nat123VisitorEty visitorEty;

        /// <summary>
        /// Optional status callback. When it is null, no status or access messages are built or
        /// sent.
        /// </summary>
        public Action<string> SetHeadMsgText;



        /// <summary>
        /// Endpoint of the last successful open. With these defaults a first Start usually counts
        /// as a change and calls Stop, which does nothing on the empty lists.
        /// </summary>
        public string ip = "127.10.1.1";
        public int port = 0;
        //最后訪問時間
        public DateTime lastComTime = DateTime.Now;

        public bool isOpened = false;
        public object lockObj = new object();
        /// <summary>
        /// 监听成功后，与udp的启动监
        /// 听
        /// 使
        /// 用
        /// 互
        /// 斥
        /// </summary>
        bool isListennerStart = false;


        /// <summary>
        /// Status text built by the last Start that had a callback set.
        /// </summary>
        public string tagMsg = "";

        /// <summary>
        /// Counts accepted TCP clients and appears only in log messages.
        /// </summary>
        int acceptCount = 0;


        /// <summary>
        /// UDP senders keyed by remote "address:port", so each sender keeps its own relay while all
        /// of them share the one listening socket.
        /// </summary>
        Dictionary<string, Nat123VisitorSrcUser> udpUsers = new Dictionary<string, Nat123VisitorSrcUser>();

        DotaConnector dotaConnector;

        public void Start()
        {


            isUdpShowMsg = false;
           // A changed address or port stops the old listeners, which clears the started flag,
           // so the lock block below opens listeners for the new endpoint.
           var isPortChange= visitorEty.realIP != ip || visitorEty.port != port.ToStringTry();
           if (isPortChange)
           {
               Stop();
           }

           lock (lockObj)
           {
               if (!this.isListennerStart)
               {

                   // 获取本机的IP地址  
                   string localIP = ST<TcpFunctionHelper>.Obj.GetLocalIPAddress();

                   var canListen = (visitorEty.realIP.StartsWith("127") || visitorEty.realIP == localIP) && visitorEty.port.ToIntTry() > 0;

                   if (canListen)
                   {
                       // Set before opening. Each failure path in OpenOutListenner and its helpers
                       // sets it back to false, so a later Start can retry.
                       isListennerStart = true;




                       ip = visitorEty.realIP;

                       port = visitorEty.port.ToIntTry();

                       OpenOutListenner(visitorEty);

                   }

               }
           }


            if (this.SetHeadMsgText!=null)
            {
                 tagMsg= "";
                if (isTcpOpen)
                {
                    tagMsg = "tcp已打开";
                }
                else if (visitorEty.realIP.StartsWith("127"))
                { tagMsg = "tcp端口被占用(请更换端口)"; }
                

                if (isUdpOpen)
                {
                    if (!tagMsg.IsEmpty())
                    {
                        tagMsg += "、udp已打开";
                    }
                    else
                    {
                         tagMsg = "udp已打开";
                    }
                  
                }
                else if (visitorEty.realIP.StartsWith("127"))
                {
                    if (!tagMsg.IsEmpty())
                    {
                        tagMsg += "、udp端口被占用(请更换端口)";
                    }
                    else
                    {
                        tagMsg =  "udp端口被占用(请更换端口)";
                    }
                 }

                // For a non-127 address where both protocols failed, the text stays empty and
                // nothing is sent.
                if (!tagMsg.IsEmpty())
                {
                    tagMsg = "\r\n[" + tagMsg + "]";
                    SetHeadMsgText(tagMsg);
                
                }
            
            }
           




        }

        /// <summary>
        /// 打开外网命令端口监听，和打洞
        /// </summary>
        /// <param name="item"></param>
        public void OpenOutListenner(Nat123VisitorEty item)
        {

            // This local variable hides the port field, so the field keeps the value Start
            // assigned.
            int port = 0;
            try
            {

                port = item.port.ToIntTry();
                // TCP errors are caught inside its own method, so the UDP open is still attempted
                // when TCP fails.
                Nat123VisitorTcpOpenOutPort(item, port);


                Nat123VisitorUdpOpenOutPort(item, port);












            }
            catch (System.Exception ex)
            {
                Loger.e("处理全端口映射打开外网端口出错" + port, ex);

                isListennerStart = false;
            }

        }





        void Nat123VisitorTcpOpenOutPort(Nat123VisitorEty user, int port)
        {

            {
                try
                {
                    Loger.i("全端口打开TCP端口" + user.realIP + ":" + port);
                    // Parse throws for a realIP that is not an IP literal. The catch below then
                    // clears isListennerStart.
                    IPAddress ip = IPAddress.Parse(user.realIP);

                    TcpListener tmpListener = new TcpListener(ip, port);
                 
                        // If the listener could not start, the accept call inside NetStartFunction
                        // throws, and this catch skips the two lines below. isTcpOpen then stays
                        // false.
                        NetStartFunction(user, tmpListener);
                        tcpListeners.Add(tmpListener);
                          this.   isTcpOpen = true;
            
                }
                catch (System.Exception ex)
                {
                      Loger.e("开启监听全端口出错,端口" + user.sitePort.ToStringTry(), ex);
                   isListennerStart = false;
                 
                }
          
            }
        }

        void NetStartFunction(Nat123VisitorEty user, TcpListener tmpListener)
        {

            try
            {
                tmpListener.Start();

            }
            catch (System.Exception ex)
            {

                Loger.e("tmpListener.Start()全端口启动监听出错" + user.sitePort
             + "目标端口" + (tmpListener.LocalEndpoint as IPEndPoint).Port, ex);
            }

            // The listener and its entity travel together as the async state, so AcceptCallback
            // can rearm the same listener and pass the entity on.
            KeyValuePair<TcpListener, Nat123VisitorEty> listenerState = new KeyValuePair<TcpListener, Nat123VisitorEty>(tmpListener, user);
            // BeginAcceptTcpClient throws on a listener that did not start, and that exception
            // reaches the caller's catch.
            tmpListener.BeginAcceptTcpClient(AcceptCallback, listenerState);
        }






        /// <summary>
        /// 外网完整端口服务
        /// </summary>
        /// <param name="user"></param>
        /// <param name="client"></param>
        /// <remarks></remarks>
        void OutPureServerListenner(Nat123VisitorEty user, TcpClient client, bool isRealTouch)
        {

            // isRealTouch is not read here.
            Loger.d("开始全端口异步接收数据" + acceptCount);

            if (this.SetHeadMsgText != null)
            {
                // Sent on every accepted TCP connection. UDP reports only its first datagram per
                // Start.
                string tcpMsg = System.DateTime.Now.ToString() + "=>TCP端口访问";
                this.SetHeadMsgText(tcpMsg);
            }

            // The parent endpoint is the entity's cname server marked as main. The new user relays
            // the client's traffic toward it.
            IpPort parentEty = new IpPort();

            parentEty.ip = visitorEty.cnameServer;
            parentEty.port = visitorEty.cnameServerPort;
            parentEty.isMain = "true";
            Nat123VisitorSrcUser tmpUser = new Nat123VisitorSrcUser(
                       parentEty,
                       client, user);

            // Receiving is queued on ProccessWorkQueue instead of running on the accept thread, so
            // AcceptCallback can return and rearm quickly.
            ST<ProccessWorkQueue>.Obj.Enque(tmpUser.BeginRecieve, "全端口外端口BeginRecieve");

            Loger.d("完成全端口异步接收数据" + acceptCount);

        }


        /// <summary>
        /// Set by the open methods, cleared by Stop, and read by Start's status text. Start resets
        /// isUdpShowMsg so that the first UDP datagram after each Start is reported.
        /// </summary>
        bool isTcpOpen = false;
        bool isUdpOpen = false;
        bool isUdpShowMsg = false;

        /// <summary>
        /// 处理使用这个端口的外网的用户。
        /// 开始接收外网端口用户数据，
        /// </summary>
        /// <param name="asyncResult">监听器与访问者信息</param>

        void AcceptCallback(IAsyncResult asyncResult)
        {

            try
            {
                var listenerState =
                     (KeyValuePair<TcpListener, Nat123VisitorEty>)
                     asyncResult.AsyncState;
                var listen = listenerState.Key;
                var user = listenerState.Value;



                try
                {
                    // After Stop closes the listener, this call throws, and the catch below
                    // handles it.
                    TcpClient client = listen.EndAcceptTcpClient(asyncResult);
                    Loger.d("全端口开始接收用户" + acceptCount);

                    OutPureServerListenner(user, client, true);



                    Loger.d("全端口完成接收用户" + acceptCount);
                    acceptCount++;
                    Loger.d("全端口外网OutPureServerListenner完成端口监听外网端口" + user.sitePort);



                    // Rearmed only after the hand-off, so each listener has one pending accept at
                    // a time.
                    listen.BeginAcceptTcpClient(AcceptCallback, listenerState);
                }
                catch (System.Exception exInner)
                {
                    // Failures raised from Socket.EndAccept, which include a stopped listener,
                    // wait 100 ms. Other failures wait 1 s. Both then try to rearm.
                    if (exInner.StackTrace.ToStringTry().Contains("System.Net.Sockets.Socket.EndAccept("))
                    {
                        Loger.d("全端口OutAcceptCallback完成端口接受连接出错");

                        Thread.Sleep(100);
                    }
                    else
                    {

                        Loger.e("外网完整端口处理接受用户出错休息一会", exInner);

                        Thread.Sleep(1000);
                    }





                    Loger.d("全端口ex中外网OutPureServerListenner完成端口监听外网端口" + user.sitePort);

                    try
                    {
                        // On a stopped listener this throws. The nested handler tries once more,
                        // and if that also throws the outer catch logs it and the accept chain
                        // ends.
                        listen.BeginAcceptTcpClient(AcceptCallback, listenerState);
                    }
                    catch (System.Exception ex2)
                    {
                        if (ex2.StackTrace.ToStringTry().Contains("System.Net.Sockets.Socket.EndAccept("))
                        {
                            Loger.d("全端口二次OutAcceptCallback完成端口接受连接出错");

                            Thread.Sleep(100);
                        }
                        else
                        {
                            Loger.e("全端口二次外网完整端口处理接受用户出错休息一会", exInner);

                            Thread.Sleep(1000);
                        }

                        listen.BeginAcceptTcpClient(AcceptCallback, listenerState);
                    }


                }


            }


            catch (System.Exception ex)
            {


                Loger.e("全端口外网完成端口AcceptCallback出错", ex);
            }
        }

        /// <summary>
        /// 打开UDP端口，监听端口数据
        /// </summary>
        /// <param name="user"></param>
        /// <param name="port"></param>
        void Nat123VisitorUdpOpenOutPort(Nat123VisitorEty user, int port)
        {
            try
            {
                try
                {
                    // When the port is 6112, a copy of the entity with port 56112 is registered in
                    // Nat123VisitorConfig, and UDP is handed to a DotaConnector instead of the
                    // socket below. If this branch throws, the error is logged and the generic UDP
                    // bind runs instead.
                    if (port==6112)
                    {
                        Nat123VisitorEty newEty = new Nat123VisitorEty();
                        newEty.natIP = user.natIP;
                        newEty.port = user.port;
                        newEty.realIP = user.realIP;
                        newEty.port = "56112";
                        newEty.site = user.site;
                        // Built after the port is overwritten, so the config key ends in ":56112".
                        // For example, site "a.b" gives "a.b:56112".
                        newEty.sitePort = newEty.site + ":" + newEty.port;
                        newEty.cnameServer = user.cnameServer;
                        newEty.cnameServerPort = user.cnameServerPort;
                        newEty.inIp = user.inIp;
                        newEty.uid = user.uid;
                        newEty.isCanLanVisit = user.isCanLanVisit;


                        ST<Nat123VisitorConfig>.Obj.AddItem( newEty.sitePort ,newEty, false);



                        this.dotaConnector = new DotaConnector();
                        dotaConnector.StartDotaConnector(user.realIP, port);
                      

                        // The return skips the generic bind, so udpListennerSocket gets no socket
                        // for this port.
                        this.isUdpOpen = true;
                        
                        return;
                    }
                }
                catch (System.Exception ex)
                {

                    Loger.e("处理dota连机出错",ex);

                }
                IPAddress ip = IPAddress.Parse(user.realIP);

                var socketUdp = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);

                //直接忽略锡歌恩
                uint IOC_IN = 0x80000000;
                uint IOC_VENDOR = 0x18000000;
                // SIO_UDP_CONNRESET is assembled from its flag parts; passing false turns off the
                // Windows behaviour where an ICMP port-unreachable makes the next ReceiveFrom
                // throw, which would otherwise break the receive loop below. Only Windows has it.
                uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;
                if (OperatingSystem.IsWindows())
                {
                    socketUdp.IOControl((int)SIO_UDP_CONNRESET, new[] { Convert.ToByte(false) }, null);
                }


                Loger.i("全端口打开UDP端口" + user.realIP + ":" + port);
                var ep = new System.Net.IPEndPoint(ip, port);
                // Bind throws when the port is in use. The outer catch then leaves isUdpOpen
                // false, and Start reports the port as busy for 127 addresses.
                socketUdp.Bind(ep);




                // One SocketBuffer per socket carries the socket, the receive buffer and the
                // remote EndPoint through every receive. Because the next receive is issued only
                // at the end of the callback, datagrams are processed one at a time.
                SocketBuffer buffer = new SocketBuffer
                {
                    mySocket = socketUdp,

                    visitorEty = visitorEty
                };

                // The first receive is issued before the socket is recorded, so a datagram can
                // arrive before isUdpOpen is set.
                BeginRecieve(buffer);

                udpListennerSocket.Add(socketUdp);
                this.isUdpOpen = true;




            }
            catch (System.Exception ex2)
            {

                Loger.e("全端口UDP开启监听出错,端口" + visitorEty.port.ToStringTry(), ex2);
                isListennerStart = false;


            }




        }
        /// <summary>
        /// 使用BeginRecieve接受数据
        /// </summary>
        /// <param name="socketBuffer"></param>
        void BeginRecieve(SocketBuffer socketBuffer)
        {
            //udp收数据
            try
            {
                // A failure here, for example on a socket closed by Stop, is only logged and no
                // receive is reissued, which ends the UDP chain.
                socketBuffer.mySocket.BeginReceiveFrom(socketBuffer.buffer, 0, socketBuffer.buffer.Length,
                System.Net.Sockets.SocketFlags.None, ref socketBuffer.EndPoint, recvAsyncCallBack, socketBuffer);

            }
            catch (System.Exception ex)
            {

                Loger.e("全端口udp BeginRecieve接收数据出错",ex);
            }
        }





        /// <summary>
        /// 连接用户，暂时发送数据
        /// </summary>
        /// <param name="result">外网与我SocketBuffer</param>
        private void recvAsyncCallBack(System.IAsyncResult result)
        {


          
            if (this.SetHeadMsgText!=null)
            {
                // Together with the reset in Start, this limits UDP access notices to one per
                // Start.
                if (!isUdpShowMsg)
                {
                    string udpMsg = System.DateTime.Now.ToString() + "=>UDP端口访问";
                    this.SetHeadMsgText(udpMsg);
                }

                isUdpShowMsg = true;
            
            }




            System.Net.Sockets.Socket socket = null;
            int size = 0;
            //接收到远程用户发来的数据
            //声明一个SocketBuffer对象tagBuffer用来接收这个远程用户的连接断开或者数据接收
            //将处于这个异步操作的状态(Current()),缓冲区(Buffer)从回调函数的参数result中读取出来，分别赋值给Tag,Current,
            //buffer变量

            SocketBuffer tagBuffer = result.AsyncState as SocketBuffer;
            socket = tagBuffer.mySocket;



            try
            {
                // EndReceiveFrom overwrites tagBuffer.EndPoint with the sender and returns how
                // many bytes of tagBuffer.buffer are valid.
                size = socket.EndReceiveFrom(result, ref tagBuffer.EndPoint);

                //*** 远端发来的数据已经存储在tagBuffer.Buffer里 ***

                //这个是切割，用来获取Buffer的有效数据
                byte[] buffer = new byte[size];
                // The payload is copied because tagBuffer.buffer is reused by the next receive.
                System.Array.Copy(tagBuffer.buffer, buffer, size);


                System.Net.IPEndPoint clientipe = tagBuffer.EndPoint as System.Net.IPEndPoint;
                var inIP = clientipe.Address + ":" + clientipe.Port;


                IpPort parentEty = new IpPort();

                parentEty.ip = visitorEty.cnameServer;
                parentEty.port = visitorEty.cnameServerPort;
                parentEty.isMain = "true";
                Nat123VisitorSrcUser tmpUser = null;

                // A new sender gets a user built on the shared tagBuffer, so its replies go out
                // through the listening socket. A known sender idle for more than 15 minutes by
                // lastCommTime is replaced: an idle time of 20 minutes rebuilds it, and 10 minutes
                // reuses it.
                if (!udpUsers.ContainsKey(inIP))
                {
                    tmpUser = new Nat123VisitorSrcUser(tagBuffer,
                         parentEty, visitorEty);
                    udpUsers.Add(inIP, tmpUser);

                }
                else
                {
                    tmpUser = udpUsers[inIP];
                    if ((DateTime.Now - tmpUser.lastCommTime).TotalMinutes > 15)
                    {
                        tmpUser = new Nat123VisitorSrcUser(tagBuffer,
                     parentEty, visitorEty);
                        udpUsers[inIP] = tmpUser;

                    }
                }


                // Passes the copied payload and its length to the relay for this sender.
                tmpUser.Communicate(null, false, true, buffer, size);
            }
            catch (System.Exception ex)
            {

                // Errors are logged and the receive is still reissued afterwards. Once Stop has
                // closed the socket, that reissue fails in BeginRecieve, which ends the chain.
                Loger.e("全端口udp recvAsyncCallBack接收数据出错", ex);
            }


            //继续接收下一次数据
            BeginRecieve(tagBuffer);
        }



        /// <summary>
        /// 关闭所有udp端口监听，和tcp监听端口
        /// </summary>
        public void Stop()
        {
            // Each close is wrapped in its own try, so one failure does not keep the remaining
            // listeners open.
            foreach (var item in tcpListeners)
            {
                try
                {
                    item.Stop();

                }
                catch (System.Exception ex)
                {
                    Loger.e("访问者tcpListenner.Stop出错", ex);
                }
            }

           foreach (var item in udpListennerSocket)
            {
                try
                {
                    item.Close();

                }
                catch (System.Exception ex)
                {
                    Loger.e("访问者tcpListenner.Stop出错", ex);
                }
            }

            // Cleared so the next Start opens the listeners again and the status does not report
            // closed ports as open; UDP senders are dropped because they reply through the closed
            // socket.
            isListennerStart = false;
            isTcpOpen = false;
            isUdpOpen = false;
            udpUsers.Clear();
          
        }



        /// <summary>
        /// Every TCP listener and bound UDP socket that was opened is kept here for Stop to close.
        /// </summary>
        List<TcpListener> tcpListeners = new List<TcpListener>();
        List<Socket> udpListennerSocket = new List<Socket>();

 
    }
}
