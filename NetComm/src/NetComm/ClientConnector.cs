/*
 * Keeps one control connection to the server and routes messages over it. StartAsyn starts a
 * single KeepConnect thread. While there is no connection, that thread calls Connect; while
 * connected, it sends a heartbeat every heartBagIntevals seconds (default 45). Connect opens the
 * socket, builds a ClientUser with its own receive thread, sends the registration packet and
 * raises OnConnect. InvokeOnRecieveMsg raises OnRecieveMsg, and SendMessageAndGetResult subscribes
 * to it to pair a request with its reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetComm.Biz;

namespace NetComm
{
    /// <summary>
    /// 控制通道连接器：连接服务器，注册，发送心跳包，断线重连
    /// </summary>
    public class ClientConnector
    {
        public string ip = ExtFunction.FileKeyValueEx("webSite", "relayhub.example", ".txt");
        public int port = ExtFunction.FileKeyValueEx("serverPort", "14100", ".txt").ToIntTry();
        public bool isConnect = false;
        public string connectUid = "";
        public ClientUser clientUser = null;

        /// <summary>
        /// 每次连接成功后触发
        /// </summary>
        public event Action OnConnect;

        /// <summary>
        /// 事件：接收到消息事件
        /// </summary>
        public event OnRecieveMsgHandler OnRecieveMsg;

        private Thread th;

        public void StartAsyn()
        {
            // Returns when the thread already exists, so a later call, such as MainService's after
            // MainActivity's, starts no second loop.
            if (th != null)
            {
                return;
            }
            th = new Thread(new ThreadStart(KeepConnect));
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// 保持连接：断开时重连，连接时按heartBagIntevals发送心跳包
        /// </summary>
        private void KeepConnect()
        {
            DateTime lastHeartTime = DateTime.Now;
            while (true)
            {
                try
                {
                    // clientUser is copied to a local so the null check and the heartbeat send use
                    // the same object even if Connect replaces it.
                    ClientUser user = clientUser;
                    if (!isConnect || user == null)
                    {
                        if (!Connect())
                        {
                            // A failed attempt waits 5 s plus the 1 s sleep at the end of the
                            // loop, so retries come about every 6 s. lastHeartTime is reset after
                            // every attempt, so the first heartbeat comes one full interval after
                            // connecting.
                            Thread.Sleep(5000);
                        }
                        lastHeartTime = DateTime.Now;
                    }
                    else if ((DateTime.Now - lastHeartTime).TotalSeconds >= Global.SettingValue("heartBagIntevals", "45").ToIntTry())
                    {
                        lastHeartTime = DateTime.Now;
                        user.SendByte(ST<TcpMessageCreator>.Obj2.GetHeartBag(user.devNum, user.sendSN), "控制通道心跳包");
                    }
                }
                catch (Exception ex)
                {
                    Loger.e("控制通道保持连接出错", ex);
                }
                Thread.Sleep(1000);
            }
        }

        private bool Connect()
        {
            try
            {
                string connectIp = ST<TcpFunctionHelper>.Obj.GetIPByHostName(ip, false);
                TcpClient tcpClient = new TcpClient();
                // Any failure here, such as a text that is not a numeric address or a refused
                // connection, is logged and returns false, so KeepConnect tries again.
                tcpClient.Connect(IPAddress.Parse(connectIp), port);
                ST<TcpMessageCreator>.Obj2.isClient = true;
                ClientUser user = new ClientUser(this, tcpClient.GetStream(), tcpClient, "thisdevNum".FileKeyValueEx("0", ".txt"));
                user.connectUid = Guid.NewGuid().ToString("n");
                connectUid = user.connectUid;
                clientUser = user;
                isConnect = true;
                // The receive thread starts before the registration packet is sent, so the answer
                // to it has a reader.
                Thread rt = new Thread(new ThreadStart(user.RevieveThead));
                rt.IsBackground = true;
                rt.Start();
                user.SendByte(ST<TcpMessageCreator>.Obj2.GetRegBag(user.devNum, user.sendSN, ST<BizCommonFunction>.Obj.GetInitInfo()), "注册");
                Loger.i(ip + ":" + port + "控制通道已连接");
                if (OnConnect != null)
                {
                    OnConnect();
                }
                return true;
            }
            catch (Exception ex)
            {
                Loger.e(ip + ":" + port + "控制通道连接出错", ex);
                return false;
            }
        }

        /// <summary>
        /// 发送消息，isWaitConnect为true时未连接先等待连接（最多10秒）
        /// </summary>
        public bool SendMessage(EtyMessage msg, bool isWaitConnect = false)
        {
            // Waits only when isWaitConnect is true and there is no connection, in 1 s steps, at
            // most 10 times.
            for (int i = 0; isWaitConnect && !isConnect && i < 10; i++)
            {
                Thread.Sleep(1000);
            }
            ClientUser user = clientUser;
            if (!isConnect || user == null)
            {
                Loger.d("控制通道未连接,不能发送" + msg.funId);
                return false;
            }
            user.SendEty(msg);
            return true;
        }

        /// <summary>
        /// 发送消息并等待funId为msgSend.funId + "Return"且operateNum相同的回复，超时返回null
        /// </summary>
        public EtyMessage SendMessageAndGetResult(EtyMessage msgSend, int timeOut)
        {
            EtyMessage result = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            // A reply matches when its funId is the request's funId plus "Return" (login gives
            // loginReturn) and its operateNum is the same.
            OnRecieveMsgHandler handler = (msg) =>
            {
                if (msg.funId == msgSend.funId + "Return" && msg.operateNum == msgSend.operateNum)
                {
                    result = msg;
                    mre.Set();
                }
            };
            // Subscribing before sending means a quick reply cannot be missed. The handler is
            // removed whether or not a reply came, and when SendMessage fails the wait is skipped
            // and null is returned at once.
            OnRecieveMsg += handler;
            if (SendMessage(msgSend, true))
            {
                mre.WaitOne(timeOut);
            }
            OnRecieveMsg -= handler;
            return result;
        }

        public void InvokeOnRecieveMsg(EtyMessage ety)
        {
            try
            {
                if (OnRecieveMsg != null)
                {
                    // An exception from a subscriber is logged here instead of reaching the
                    // caller; it also stops the subscribers after it in this call.
                    OnRecieveMsg(ety);
                }
            }
            catch (Exception ex)
            {
                Loger.e("InvokeOnRecieveMsg处理出错", ex);
            }
        }
    }
}
