/*
 * Keeps a pool of outgoing TCP links (PureClientUser) to one server address. The links sit in a
 * free list and a used list, and the shown code changes those lists only under userQueueLock.
 * StartAsyn starts a thread that makes one connection attempt, plus two loops that sleep about
 * heartBagInteval seconds per pass. One loop closes stale free links, sends heartbeats on free
 * links and drops idle used links; the other sends heartbeats on reused used links and closes
 * those idle past twice the interval. The first call to the inner Connect starts KeepFreeConnect,
 * which tops free links up to keepFreeeConnectCount every 100 ms. Each connect tries the
 * configured port and port 80, with and without a proxy, in an order set by the static
 * isUse80Connect flag, and StopConnect sets isStop so each loop ends at its next check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using NetComm.Biz;
using NetComm.WebServer;
using UitilityFrameX.Tools;
 namespace NetComm.PureTcp
 {   public class PureClientConnector
   {


        /// <summary>
        /// Passed unchanged, together with passWord and devNum, into every PureClientUser that the
        /// inner Connect creates.
        /// </summary>
        public string userName = "melmeza";
        public string passWord = "";
        /// <summary>
        /// The inner Connect sets ReuseAddress and binds each new socket to localPort only when
        /// this is true and localPort differs from its default of 123; otherwise the system picks
        /// the local port.
        /// </summary>
        public bool isRepeatUse = false;
        public int localPort = 123;

        public TcpMessageCreator tcpMessageCreator=null;
        public TcpMessageAnalyser tcpMessageAnalyser = null;

        public Queue<EtyMessage> MsgQueue = new Queue<EtyMessage>();
        public bool isConnect = false;
        public string devNum = "10000000000";
        /// <summary>
        /// Server host or address. The inner Connect overwrites it with the result of
        /// GetIPByHostName before each attempt, and the vipExtIps, extIpPortBuy and onlyWebIp
        /// settings are matched against it by substring.
        /// </summary>
        public string ip = "127.0.0.1";
        public int port = 14000;
        /// <summary>
        /// AddFreeUserInLock puts every new link here, and RecieveNewUser moves it to
        /// usedClientUserList. To iterate, use the copies from GetFreeClientUserList and
        /// GetUsedClientUserList rather than these fields.
        /// </summary>
        public List<PureClientUser> freeClientUserList = new List<PureClientUser>();
        public List<PureClientUser> usedClientUserList = new List<PureClientUser>();
        /// <summary>
        /// Target number of free links. KeepFreeConnect raises it by one when the pool was empty
        /// and an attempt succeeded. ConnectTimes resets it to 1 on any failed attempt.
        /// CheckIsOutOnline lowers it by the number of stale links, but not below the
        /// pureClientKeepFreeConnectCount setting or 1.
        /// </summary>
        public int keepFreeeConnectCount = 1;
        /// <summary>
        /// Seconds between passes of both check loops. GetHeartBagInteval refreshes it from the
        /// heartBagIntevals setting, and it is also the base of the reused-link timeout, which is
        /// twice this value.
        /// </summary>
        public int heartBagInteval = 60;

        /// <summary>
        /// Each inner Connect sets isOutInConverted when the address was mapped to an inner
        /// address. Only then does CheckIsOutOnline probe the server into isOutOnline, which
        /// IsPureClientConnected reports.
        /// </summary>
        public bool isOutInConverted = false;
        public bool isOutOnline = true;

        /// <summary>
        /// Last encoded user info, so GetUserInfoEncodeString can tell when it changed.
        /// </summary>
        private string heartBagUserInfo="";


        /// <summary>
        /// Hour of the previous Connect() call made while in port-80 mode, used to retry the
        /// configured port once per new hour.
        /// </summary>
        private int prevHour = DateTime.Now.Hour;

        /// <summary>
        /// Starts one minute in the past so that, before any link exists, IsPureClientConnected
        /// reports false at once (60 s is more than 15 s).
        /// </summary>
        public DateTime lastOnlineTime = DateTime.Now.AddMinutes(-1);
        /// <summary>
        /// Serialises the connection attempts made by the starter thread, KeepFreeConnect and
        /// CheckIsOutOnline, so the bind, address rewrite and mode flags are handled by one attempt
        /// at a time.
        /// </summary>
        private object connectLock = new object();
        private object userQueueLock = new object();
        private Random random = new Random();

        /// <summary>
        /// Static, so it is shared by every instance: true when the latest successful link went to
        /// port 80. It decides the attempt order in Connect() and one heartbeat case in
        /// CheckIsOutOnline.
        /// </summary>
        private static bool isUse80Connect = false;

        /// <summary>
        /// When set, KeepFreeConnect makes a single 50-second pause and then clears the flag.
        /// </summary>
        public bool isLongerSleep = false;

        /// <summary>
        /// All four are background threads, so they do not keep the process alive. thCheck is
        /// created by the first inner Connect rather than by StartAsyn.
        /// </summary>
        private Thread th;
        private Thread thCheck;
        private Thread thCheckIsOutOnline;
        private Thread thCheckSendHeartBag;
        /// <summary>
        /// Checked at the top of each loop pass and in ConnectTimes; once true, no new pass or
        /// attempt begins.
        /// </summary>
        private bool isStop = false;

        /// <summary>
        /// Proxy choice tried first for port 80. It is updated after a success only when the
        /// previous success was also on port 80.
        /// </summary>
        private bool isUse80GlobalConnect = true;

    

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartAsyn()
        {
            // None of the threads is joined. StartConnect makes one attempt and exits, and the
            // other two loop until isStop.
            th = new Thread(new ThreadStart(StartConnect));
            th.IsBackground = true;
            th.Start();

            thCheckIsOutOnline = new Thread(new ThreadStart(CheckIsOutOnline));
            thCheckIsOutOnline.IsBackground = true;
            thCheckIsOutOnline.Start();


            thCheckSendHeartBag = new Thread(new ThreadStart(CheckAndKeepConnectAndSendHeartBag));
            thCheckSendHeartBag.IsBackground = true;
            thCheckSendHeartBag.Start();

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsTimeOutWhthClose(PureClientUser user)
        {
            // Example: with heartBagInteval at 45 the limit is 90 s, so a link whose last traffic
            // was 100 s ago is stopped and the thread then sleeps 1 s.
            double ts = (DateTime.Now - user.lastCommTime).TotalSeconds;
            int upperTime = heartBagInteval * 2;
            if (ts > upperTime)
            {
                Loger.d(string.Format("过久不通讯关闭连接,上次通讯时间{0},超时时间{1}", user.lastCommTime.ToString(), upperTime));
                user.StopCommunicate();
                Java.Lang.Thread.Sleep(1000);
                return true;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckAndKeepConnectAndSendHeartBag()
        {
            while (!isStop)
            {
                GetHeartBagInteval();
                // The interval is refreshed before sleeping, so each pass waits the current
                // setting.
                Java.Lang.Thread.Sleep(1000 * heartBagInteval);
                List<PureClientUser> usedUserList = GetUsedClientUserList();
                {
                    int index = 0;
                    // Sends are throttled in blocks of 100. With 250 used links, sleepStep is 3
                    // and sleepTime is 10000 ms, so the loop pauses after the 100th and 200th
                    // heartbeat, about 20 s in all. index counts only reused links, while
                    // sleepStep counts every used link.
                    int sleepStep = usedUserList.Count / 100 + 1;
                    int sleepTime = 30000 / sleepStep;
                    // This local value is non-empty only on the pass after the encoded user info
                    // changed, so the info goes out with heartbeats once per change; on other
                    // passes an empty string is sent.
                    string heartBagUserInfo = GetUserInfoEncodeString();
                    foreach (PureClientUser user in usedUserList)
                    {
                        // Only links flagged isReuse get heartbeats and the timeout check here.
                        // Other used links are handled by the idle check in CheckIsOutOnline.
                        if (!user.isReuse)
                        {
                            continue;
                        }
                        index++;

                        byte[] buffer = ST<TcpMessageCreator>.Obj2.GetHeartBagWidthString("11111111111", 0, heartBagUserInfo);
                        user.SendByte(buffer, "复用连接发送心跳包", "");
                        if (index % 100 == 0)
                        {
                            Java.Lang.Thread.Sleep(sleepTime);
                        }

                        // Runs after the send, so a link past twice the interval still gets one
                        // heartbeat before StopCommunicate.
                        IsTimeOutWhthClose(user);

                    }
                }

            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetHeartBagInteval()
        {
            int _heartBagInteval = Global.SettingValue("heartBagIntevals", "45").ToIntTry();
            // Example: a setting of 0 or 20000 gives 30 s, while the default text gives 45 s.
            if (_heartBagInteval <= 0 | _heartBagInteval > 10000)
            {
                _heartBagInteval = 30;
            }
            this.heartBagInteval = _heartBagInteval;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetUserInfoEncodeString()
        {
            string info = "";

            // Reads the encodeInfo key from an .ec file and encodes it. If the result differs from
            // the cached value, it is cached and returned once; an unchanged value returns an
            // empty string.
            string encodeInfo = ExtFunction.FileKeyValue("encodeInfo", ".ec");

            info = ByteDataConverter.Instance.SimpleEncodeString(encodeInfo, 2);


            if (heartBagUserInfo != info)
            {
                heartBagUserInfo = info;
                Loger.d("更新了用户信息");
                return heartBagUserInfo;
            }

            return "";
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckIsOutOnline()
        {
            while (!isStop)
            {
                // The first sleep uses whatever heartBagInteval holds at that moment, which is 60
                // until one of the loops refreshes it.
                Java.Lang.Thread.Sleep(1000 * heartBagInteval);
                try
                {
                    // The telnet probe runs only when the last connection went through an
                    // out-to-in address mapping and outInConvertedIsCheckOutOnline is true, which
                    // is the default.
                    bool isCheckOutOnline = Global.SettingValue("outInConvertedIsCheckOutOnline", "true").ToBoolTry();
                    if (isCheckOutOnline)
                    {
                        if (this.isOutInConverted)
                        {
                            this.isOutOnline = ST<TcpFunctionHelper>.Obj.cmdTelnet(this.ip, this.port, "", false);
                        }
                    }

                }
                catch (System.Exception ex)
                {
                    Loger.e("处理内网网ip是否在线出错", ex);
                }

                try
                {
                    Loger.i(this.ip + "保持数" + keepFreeeConnectCount + "检查连接，空闲" + freeClientUserList.Count + "已用连接数" + usedClientUserList.Count);
                    //保持数、心跳间隔、关闭连接间隔;
                    GetHeartBagInteval();

                    // Minutes a free link may go without any traffic; the default is 8, and values
                    // below 1 or above 10000 fall back to 8.
                    int clearClientIdleNotCommTimeOutMin = Global.SettingValue("clientStopConnectNotCommTimeOutMin", "8").ToIntTry();
                    if (clearClientIdleNotCommTimeOutMin < 1 | clearClientIdleNotCommTimeOutMin > 10000)
                    {
                        clearClientIdleNotCommTimeOutMin = 8;
                    }

                    // Minutes a free link may go without receiving data; the default is 13, and
                    // out-of-range values fall back to 8.
                    int clientStopConnectNotRecieveTimeOutMin = Global.SettingValue("clientStopConnectNotRecieveTimeOutMin", "13").ToIntTry();
                    if (clientStopConnectNotRecieveTimeOutMin < 1 | clientStopConnectNotRecieveTimeOutMin > 10000)
                    {
                        clientStopConnectNotRecieveTimeOutMin = 8;
                    }


                    List<PureClientUser> clientList = GetFreeClientUserList();
                    List<PureClientUser> clientNotCommList = new List<PureClientUser>();

                    foreach (PureClientUser user in clientList)
                    {
                        // A link is stale when it has been idle longer than the first limit or,
                        // failing that, when nothing was received for longer than the second.
                        // Example: with limits of 8 and 13, a link idle 3 minutes but silent for
                        // 14 is listed.
                        double ts = (DateTime.Now - user.lastCommTime).TotalMinutes;
                        if (ts > clearClientIdleNotCommTimeOutMin)
                        {
                            clientNotCommList.Add(user);
                        }
                        else
                        {
                            //用于检测服务断开通讯
                            double ts2 = (DateTime.Now - user.lastRecieveTime).TotalMinutes;
                            if (ts2 > clientStopConnectNotRecieveTimeOutMin)
                            {
                                clientNotCommList.Add(user);

                                Loger.d(user.devNum + "过久没有接收到数据" + user.lastRecieveTime);
                            }
                        }

                    }


                    if (clientNotCommList.Count > 0)
                    {
                        // Example: a target of 5 with 2 stale links gives 3. If
                        // pureClientKeepFreeConnectCount is 4, the target becomes 4 instead, and
                        // it never drops below 1.
                        int needKeepFreeConnect = keepFreeeConnectCount - clientNotCommList.Count;
                        int minFreeConnectCount = Global.SettingValue("pureClientKeepFreeConnectCount", "1").ToIntTry();
                        if (needKeepFreeConnect < minFreeConnectCount)
                        {
                            needKeepFreeConnect = minFreeConnectCount;
                        }

                        if (needKeepFreeConnect < 1)
                        {
                            needKeepFreeConnect = 1;
                        }
                        this.keepFreeeConnectCount = needKeepFreeConnect;

                        // When every free link is stale, one new link is opened through the full
                        // fallback chain before any is closed, so the free list is not left empty.
                        if (clientList.Count == clientNotCommList.Count)
                        {
                            bool isOk = Connect();
                            Loger.d("关闭超时连接前先建立连接是否成功" + isOk);

                        }

                        int closedCount = 0;

                        foreach (PureClientUser user in clientNotCommList)
                        {
                            // Both limits are at least 1 minute, so every listed link passes this
                            // test and is closed.
                            bool isOutTime = (DateTime.Now - user.lastRecieveTime).TotalMinutes > 1
                                            || (DateTime.Now - user.lastCommTime).TotalMinutes > 1;
                            if (isOutTime)
                            {
                                user.StopCommunicate();
                            
                                Loger.d(user.devNum + "客户端超时没有通讯，关闭连接");
                                closedCount++;
                            }

                        }

                        Loger.i(this.ip + "超时没通讯" + clientNotCommList.Count + "关闭连接数" + closedCount);
                    }


                    // Heartbeats on free links are sent when isPureClientSendHearBag or
                    // isPureClientSendHearBagNew is true; otherwise only when one of the cases
                    // below applies.
                    bool isPureClientSendHearBag = Global.SettingValue("isPureClientSendHearBag", "true").ToBoolTry();
                    bool isPureClientSendHearBagNew = Global.SettingValue("isPureClientSendHearBagNew", "true").ToBoolTry();
                    if (!isPureClientSendHearBag)
                    {
                        if (isPureClientSendHearBagNew)
                        {
                            isPureClientSendHearBag = isPureClientSendHearBagNew;
                        }
                    }

                   

                    try
                    {
                        if (!isPureClientSendHearBag )
                        {
                            // In port-80 mode, the is80NatPureClientSendHearBag setting decides,
                            // with a default of true.
                            if(isUse80Connect)
                            {
                                //是80端口服务器，客户端是代理模式。自动发送心跳包
                                bool is80 = Global.SettingValue("is80NatPureClientSendHearBag", true.ToString()).ToBoolTry();
                                isPureClientSendHearBag = is80;

                            }
                                

                        }

                        if (!isPureClientSendHearBag)
                        {
                            // Applies only when yingJiIsEnable (default true) and isYingJi
                            // (default false) are both true.
                            bool isYingJi = Global.SettingValue("yingJiIsEnable", "true").ToBoolTry();
                            if (isYingJi)
                            {
                                bool yingJiIsServer = Global.SettingValue("isYingJi", "false").ToBoolTry();
                                if (yingJiIsServer)
                                {
                                    isPureClientSendHearBag = true;
                                }
                            }
                        }


                        if (!isPureClientSendHearBag) 
                        {
                            bool isVipSendHeartBag = Global.SettingValue("isEnableVipSendHeartBag", "true").ToBoolTry();
                            if (isVipSendHeartBag)
                            {
                                string extIpPortBuy = Global.SettingValue("extIpPortBuy", "");
                                string vipExtIps = Global.SettingValue("vipExtIps", "");

                                // Contains is a substring test on the raw setting text, and port
                                // 14001 qualifies on its own.
                                if (extIpPortBuy.Contains(ip) || port == 14001 || vipExtIps.Contains(ip))
                                {
                                    isPureClientSendHearBag = true;
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Loger.e("处理是否发送心跳包出错", ex);
                    }

                    // continue skips both the free-link heartbeats and the used-link idle check
                    // below, so with heartbeats off this loop closes no idle used links.
                    if (!isPureClientSendHearBag)
                    {
                        continue;
                    }

                    // The free list is read again so that links added or removed since the stale
                    // check are reflected.
                    clientList = GetFreeClientUserList();
                    {
                        int index = 0;
                        int sleepStep = clientList.Count / 100 + 1;
                        int sleepTime = 30000 / sleepStep;
                        foreach (PureClientUser user in clientList)
                        {
                            index++;
                            // A fresh copy of heartArray is made for each send, so no two sends
                            // share a buffer.
                            byte[] buffer = ST<PureConfig>.Obj.heartArray.ToList<byte>().ToArray();

                            // Links that have a configItem get no heartbeat here, but index still
                            // counts them for the 100-link throttle.
                            if (user.configItem == null)
                            {
                                user.SendByte(buffer, "空闲连接发送心跳包", "");
                            }
                            if (index % 100 == 0)
                            {
                                Java.Lang.Thread.Sleep(sleepTime);
                            }
                        }

                        try
                        {
                            List<PureClientUser> usedUserList = GetUsedClientUserList();
                            // Used links idle longer than clientStopUsedConnectNotCommMinute are
                            // stopped, whether or not they are reused. The default is 15, and
                            // values below 1 become 15.
                            int clearClientWorkingNotCommTimeOutMin = Global.SettingValue("clientStopUsedConnectNotCommMinute", "15").ToIntTry();
                            if (clearClientWorkingNotCommTimeOutMin < 1)
                            {
                                clearClientWorkingNotCommTimeOutMin = 15;
                            }
                            foreach (PureClientUser user in usedUserList)
                            {
                                double ts = (DateTime.Now - user.lastCommTime).TotalMinutes;
                                if (ts > clearClientWorkingNotCommTimeOutMin)
                                {
                                    Loger.d(user.devNum + "断开已用过久不通讯连接" + ts);
                                    user.StopCommunicate();
                                }

                            }
                        }
                        catch (System.Exception ex)
                        {
                            Loger.e("断开已用连接出错", ex);
                        }

                    }
                }
                catch (System.Exception ex)
                {
                    Loger.e("SendHeartBag检测连接和发送心跳包出错", ex);
                }

            }
        }


    

        /// <summary>
        /// Returns a copy taken under userQueueLock, so callers can iterate while other threads add
        /// or remove links.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<PureClientUser> GetFreeClientUserList()
        {
            lock (userQueueLock)
            {
                return new List<PureClientUser>(this.freeClientUserList);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<PureClientUser> GetUsedClientUserList()
        {
            lock (userQueueLock)
            {
                return new List<PureClientUser>(this.usedClientUserList);
            }
        }

        /// <summary>
        /// Moves a link from the free list to the used list. Calling it twice, or for a link never
        /// in the free list, still leaves exactly one entry in the used list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecieveNewUser(PureClientUser user)
        {
            lock (userQueueLock)
            {
                if (this.freeClientUserList.Contains(user))
                {
                    this.freeClientUserList.Remove(user);
                }

                if (!this.usedClientUserList.Contains(user))
                {
                    this.usedClientUserList.Add(user);
                }

            }
        }

        /// <summary>
        /// Takes the link out of whichever list holds it; a link in neither list is ignored.
        /// RemovePureServerUserInLock does the same thing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveUser(PureClientUser user)
        {
            lock (userQueueLock)
            {
                if (this.freeClientUserList.Contains(user))
                {
                    this.freeClientUserList.Remove(user);
                }

                if (this.usedClientUserList.Contains(user))
                {
                    this.usedClientUserList.Remove(user);
                }
            }
        }

        /// <summary>
        /// Makes one attempt through the fallback chain and returns. Later connections come from
        /// KeepFreeConnect, which this first attempt starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartConnect()
        {
            this.Connect();
        }


        [MethodImpl(MethodImplOptions.NoInlining)]

        private bool Connect()
        {
            if (isUse80Connect)
            {
                // In port-80 mode, the first call in a new hour switches the mode off so the
                // configured port is tried first again. prevHour is updated only while in port-80
                // mode. The method returns true when any attempt in the chain succeeds.
                int hour = DateTime.Now.Hour;
                if (hour != prevHour)
                {
                    Loger.d("偿试非80端口是否通，以便优先使用14000端口进行连接");
                    isUse80Connect = false;
                }
                this.prevHour = hour;
            }

            if (isUse80Connect)
            {
               
                // A connectSelect value of 0 or 1 also puts the configured port first.
                int mode = ExtFunction.FileKeyValueEx("connectSelect", "", ".txt").ToIntTry();
                if (mode == 1 || mode == 0)
                {
                    isUse80Connect = false;
                    Loger.d("没有设置使用代理所以使用非80端口连接" + mode);
                }
               
            }

            Boolean ret = false;
            if (!isUse80Connect)
            {

                // Each later attempt runs only if the earlier ones failed. The two port-80
                // attempts differ only in whether the proxy Uri from RebuildHeader may be used,
                // and the choice in isUse80GlobalConnect goes first.
                if (!ret)
                {

                    ret = Connect(false, false);
                    Loger.d("14000连接结果" + ret);
                 
                }

                if (!ret)
                {
                    ret = Connect(true, isUse80GlobalConnect);
                    Loger.d("80是否代理" + isUse80GlobalConnect + "连接结果" + ret);
                }

                if (!ret)
                {
                    ret = Connect(true, !isUse80GlobalConnect);
                    Loger.d("80是否代理" + isUse80GlobalConnect + "连接结果" + ret);
                }


            }
            else
            {
                // In port-80 order: the preferred proxy choice, then the opposite choice, then the
                // configured port. Example: with isUse80GlobalConnect false, the attempts are (80,
                // no proxy), (80, proxy), then the configured port.
                if (!ret)
                {
                    ret = Connect(true, isUse80GlobalConnect);
                    Loger.d("80是否代理" + isUse80GlobalConnect + "连接结果" + ret);
                }

    

                if (!ret)
                {
                    ret = Connect(true, !isUse80GlobalConnect);
                    Loger.d("14000连接结果" + ret);
                    Loger.d("80是否代理" + isUse80GlobalConnect + "连接结果" + ret);
                }

                if (!ret)
                {
                    ret = Connect(false, false);
                    Loger.d("14000连接结果" + ret);
                }

            }


            return ret;
        }




        public bool IsPureClientConnected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                try
                {
                    // With links present, the getter refreshes lastOnlineTime and returns true, or
                    // returns isOutOnline when the address was mapped. With no links, it stays
                    // true for 15 s after links were last seen, then returns false. Any exception
                    // reports connected.
                    int count = GetCount();
                    if (count > 0)
                    {
                        this.lastOnlineTime = DateTime.Now;
                        if (this.isOutInConverted)
                        {
                            return this.isOutOnline;
                        }
                        return true;
                    }
                    else
                    {
                        double ts = (DateTime.Now - this.lastOnlineTime).TotalSeconds;
                        if (ts > 15)
                        {
                            return false;
                        }
                        return true;
                    }
                }
                catch (System.Exception ex)
                {
                    Loger.e("IsPureClientConnected出错", ex);
                    return true;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Boolean Connect(bool is80Port, bool isUseProxy)
        {
            // These checks run before connectLock is taken, so their 15-second sleep does not
            // block other attempts. A skipped attempt returns false but still starts
            // KeepFreeConnect.
            bool isNeedConnect = true;
            try
            {
                if (Global.SettingValue("noConnectWhenNoNat", "true").ToBoolTry())
                {
                    // With noConnectWhenNoNat on (the default), a natSumCount of 0 or less skips
                    // the attempt. For an ip listed in onlyWebIp, natWebCount is read first via
                    // FileKeyValueEx and then via RealFileKeyValue, and the attempt is skipped
                    // only when both give 0 or less.
                    int natSumCount = ExtFunction.FileKeyValueEx("natSumCount", "", ".txt").ToIntTry();
                    if (natSumCount <= 0)
                    {
                        Loger.d("没有任何映射不连接" + ip);
                        isNeedConnect = false;
                        Java.Lang.Thread.Sleep(1000 * 15);
                    }
                    else
                    {

                        bool isNeedDoWeb = Global.SettingValue("onlyWebIp", "").Contains(ip);
                        if (isNeedDoWeb)
                        {
                            int natWebCount = ExtFunction.FileKeyValueEx("natWebCount", "", ".txt").ToIntTry();
                            if (natWebCount <= 0)
                            {
                                natWebCount = ExtFunction.RealFileKeyValue("natWebCount", ".txt").ToIntTry();
                                if (natWebCount <= 0)
                                {
                                    Loger.d("因为不需要不连接" + ip);
                                    isNeedConnect = false;
                                    Java.Lang.Thread.Sleep(1000 * 15);
                                }
                            }
                        }



                    }
                }
            }
            catch (System.Exception ex)
            {
                Loger.e("处理不连接80服务器出错", ex);
            }


            lock (connectLock)
            {


                Boolean ret = true;
                bool isConnected = false;
                try
                {
                    ST<TcpMessageCreator>.Obj2.isClient = true;
                    if (isNeedConnect)
                    {
                        TcpClient tcpClient = null;
                        try
                        {
                            DateTime connectStartTime = DateTime.Now;
                            tcpClient = new TcpClient(AddressFamily.InterNetwork);


                            if (isRepeatUse)
                            {
                                if (localPort != 123)
                                {
                                    IPEndPoint iep = new IPEndPoint(IPAddress.Any, localPort);

                                    tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                                    tcpClient.Client.Bind(iep);
                                }
                            }
                       
                            // this.ip is overwritten with the resolved value, so later matches
                            // against the setting lists use that value.
                            ip = ST<TcpFunctionHelper>.Obj.GetIPByHostName(ip, false);
                            Loger.d("连接" + ip);
                            int outConvertInPort = port;
                            string outConvertInIp = ip;
                            bool isOutIp2InIpConvert = false;

                            // When out2InIpListIsEnable is true and getInIpByOutIp returns a
                            // different address, the connection goes to that address.
                            // isOutInConverted records this for the online probe.
                            if (Global.SettingValue("out2InIpListIsEnable", "false").ToBoolTry())
                            {
                                string inIp = ST<TcpFunctionHelper>.Obj.getInIpByOutIp(outConvertInIp);
                                if (outConvertInIp != inIp)
                                {
                                    Loger.i(outConvertInIp + "外网ip转内网ip" + inIp);
                                    outConvertInIp = inIp;
                                    isOutIp2InIpConvert = true;
                                }
                            }
                            this.isOutInConverted = isOutIp2InIpConvert;

                            // A port-80 attempt keeps the address, mapped or not, and replaces
                            // only the port with 80.
                            if (is80Port)
                            {
                                outConvertInPort = 80;
                            }

                            string initiateExtInitInfo = "";
                            bool isProxy = false;
                            if (is80Port)
                            {
                                // For port 80 an extra header block is passed by ref to
                                // RebuildHeader, which may rewrite it and return a Uri. When that
                                // Uri names a different host or port, the connection goes there
                                // only if isUseProxy is set, and isProxy records that.
                                initiateExtInitInfo = "NAT123_IS_14000: true\r\n\r\n";

                                Uri uri = ST<WebContentConvert>.Obj.RebuildHeader(ref initiateExtInitInfo, this.ip);
                                if (uri != null)
                                {

                                    if (uri.Host != outConvertInIp || uri.Port != outConvertInPort)
                                    {
                                        if (isUseProxy)
                                        {
                                            Loger.d("有设置代理，此次通过代理直连80");
                                            isProxy = true;
                                            outConvertInIp = uri.Host;
                                            outConvertInPort = uri.Port;
                                        }
                                        else
                                        {
                                            Loger.d("有设置代理，但是此次偿试不通过代理直连80");
                                        }
                                    }

                                }

                            }


                            // IPAddress.Parse throws on anything that is not a literal address.
                            // That, like any connect failure, lands in the catch and yields false.
                            tcpClient.Connect(IPAddress.Parse(outConvertInIp), outConvertInPort);



                            isConnected = true;


                            System.Net.Sockets.NetworkStream ns = tcpClient.GetStream();

                           

                            // The stream and client are handed to the new link. Its receive loop
                            // is queued on the shared pool, and the link then joins the free list.
                            PureClientUser user = new PureClientUser(this,
                                ns, tcpClient, devNum, userName, passWord, initiateExtInitInfo, is80Port, isProxy);

                            ST<NetComm.MyTheadPools.MyThreadPool>.Obj.QueueUserWorkItem(new WaitCallback(user.RevieveThead));

                            AddFreeUserInLock(user);

                            Loger.d(this.ip + ":" + this.port + "转换后ip" + outConvertInIp + ":" + outConvertInPort + "建立连接用时" + (DateTime.Now - connectStartTime).TotalMilliseconds);

                            // isUse80GlobalConnect changes only when the previous success was
                            // already on port 80, which is tested before isUse80Connect is
                            // overwritten. Example: after a success on the configured port, a
                            // success on port 80 through a proxy leaves isUse80GlobalConnect
                            // unchanged and sets isUse80Connect to true.
                            if (isUse80Connect)
                            {
                                isUse80GlobalConnect = isProxy;
                                Loger.d("80连接成功，使用代理情况" + isUseProxy);
                            }
                            isUse80Connect = is80Port;

                        }
                        catch (System.Exception ex)
                        {
                            Loger.e("连接发生异常", ex);
                            if (tcpClient != null)
                            {
                                tcpClient.Close();
                            }
                            // isConnected is true only when the TCP connect itself succeeded and a
                            // later step threw. The thread then waits connectSendInitFailSleep
                            // seconds (default 60) while still holding connectLock, which delays
                            // every other attempt.
                            if (isConnected)
                            {
                                Loger.i("已连接但发送初始化信息失败" + this.ip);
                                int tryConnectFailSleepTimeSec = ExtFunction.FileKeyValueEx<int>("connectSendInitFailSleep", "60", ".txt", 2);
                                Java.Lang.Thread.Sleep(tryConnectFailSleepTimeSec * 1000);
                            }
                            ret = false;

                        }
                    }
                    else
                    {
                        ret = false;
                    }


                    // Started by the first attempt, whatever its outcome. After StopConnect sets
                    // thCheck to null, isStop keeps it from being started again.
                    if (this.thCheck == null && !isStop)
                    {
                        this.thCheck = new Thread(new ThreadStart(KeepFreeConnect));
                        this.thCheck.IsBackground = true;
                        this.thCheck.Start();
                    }
                    
                }
                catch (System.Exception ex)
                {
                    Loger.e("连接发生异常", ex);
                    ret = false;
                }
                return ret;
            }
        }

        /// <summary>
        /// There is no duplicate check, so adding the same link twice puts it in the free list
        /// twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddFreeUserInLock(PureClientUser PureClientUser)
        {
            lock (userQueueLock)
            {
                this.freeClientUserList.Add(PureClientUser);
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopConnect()
        {
            // The keepers are stopped first (each loop ends at its next pass, as threads cannot
            // be aborted on this runtime), so that no keeper reopens links while the pool is
            // being torn down. Only free links are closed and cleared; used links remain in their
            // list.
            try
            {
                isStop = true;
                th = null;
                thCheck = null;
                this.thCheckIsOutOnline = null;
                this.thCheckSendHeartBag = null;




                Loger.d("关闭连接");
                // StopCommunicate runs on a copy outside userQueueLock, so the lock is not held
                // while links shut down. Clear then empties the list in one step.
                List<PureClientUser> freeUserList = new List<PureClientUser>();
                lock (userQueueLock)
                {
                    freeUserList = new List<PureClientUser>(this.freeClientUserList);
                }

                foreach (PureClientUser user in freeUserList)
                {
                    user.StopCommunicate();
                }

                lock (userQueueLock)
                {
                    this.freeClientUserList.Clear();
                }
            }
            catch (System.Exception ex)
            {
                Loger.e("关闭连接发生异常", ex);
            }

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCount()
        {
            // The free count plus the size of a snapshot of the used list; for example, 2 free and
            // 3 used give 5.
            int count = this.freeClientUserList.Count;
            List<PureClientUser> list = GetUsedClientUserList(); 
            foreach (PureClientUser client in list)
            {
                count++;
            }

            return count;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void KeepFreeConnect()
        {
            while (!isStop)
            {
                // Passes run every 100 ms. A pass that connects is slowed by the attempts
                // themselves and by the failure wait in ConnectTimes.
                Java.Lang.Thread.Sleep(100);


                try
                {
                    // The flag is cleared before sleeping, so the next pass runs normally.
                    if (this.isLongerSleep)
                    {
                        Loger.i(this.ip + "isLongerSleep" + this.port);
                        this.isLongerSleep = false;
                        Java.Lang.Thread.Sleep(50000);
                    }

                    int oldFreeCount = this.freeClientUserList.Count;

                    bool isConnectedOnce = false;

                    // When isEanble80Nat14000 is true (the default), top-up attempts use the full
                    // fallback chain; when false, they use only the configured port without a
                    // proxy.
                    bool isLongConnectIsUse80 = Global.SettingValue("isEanble80Nat14000", true.ToString()).ToBoolTry() ;

                    List<PureClientUser> freeUserList = new List<PureClientUser>();
                    if (keepFreeeConnectCount < 1)
                    {
                        keepFreeeConnectCount = 1;
                    }
                    // Reused used links count toward the target. Example: a target of 3 with 1
                    // free link and 1 reused used link gives needCount 1, so one attempt is made.
                    int needCount = keepFreeeConnectCount - this.freeClientUserList.Count;
                    List<PureClientUser> pureClientUserList = GetUsedClientUserList();
                    foreach(PureClientUser pureClientUser in pureClientUserList)
                    {
                        if (pureClientUser.isReuse)
                        {
                            needCount--;
                        }
                    }


                    int forCount = 0;

                    if (needCount > 0)
                    {
                        ConnectTimes(ref isConnectedOnce, isLongConnectIsUse80, needCount, ref forCount);
                    }
                    else
                    {
                        // When the target is already met, CheckNeedDoNeverUsedConnect may still
                        // ask for one extra link.
                        bool isNeedDoNeverUseConnect = CheckNeedDoNeverUsedConnect();

                        if (isNeedDoNeverUseConnect)
                        {
                            Loger.i(this.ip + "CheckNeedDoNeverUsedConnect连接");
                            ConnectTimes(ref isConnectedOnce, isLongConnectIsUse80, 1, ref forCount);
                        }
                    }

                    // The target grows by one only when the pass began with no free links and at
                    // least one attempt succeeded, up to maxAutoConnectCount (default 20).
                    // Example: a target of 1, an empty pool and one success give 2.
                    if (oldFreeCount == 0 && isConnectedOnce)
                    {
                        int doMaxCount = Global.SettingValue("maxAutoConnectCount", "20").ToIntTry();
                        if (this.keepFreeeConnectCount < doMaxCount)
                        {
                            this.keepFreeeConnectCount = this.keepFreeeConnectCount + 1;
                            Loger.d(this.ip + "增加保持空闲连接数" + this.keepFreeeConnectCount);
                        }
                    }

                }
                catch (System.Exception ex)
                {
                    Loger.e("保持空闲连接数出错", ex);
                }

            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectTimes(ref bool isConnectedOnce, bool isLongConnectIsUse80, int connectCount, ref int forCount)
        {
            // Makes up to connectCount attempts, stopping early on isStop or at the first failure.
            for (int i = 0; i < connectCount && !isStop; i++)
            {
                bool isOk = false;
                if (!isLongConnectIsUse80)
                {
                    isOk = Connect(false, false);
                }
                else
                {
                    isOk = Connect();
                }

                forCount++;

                if (!isOk)
                {
                    // A failure resets the free target to 1, then waits 5 s plus Random.Next(1, N)
                    // seconds. N is connectFailRandomWaiteTime (default 20; out-of-range values
                    // become 60), so with 20 the wait is 6 to 24 s.
                    this.keepFreeeConnectCount = 1;

                    int randomWaiteTimeSec = Global.SettingValue("connectFailRandomWaiteTime", "20").ToIntTry();
                    if (randomWaiteTimeSec <= 0 || randomWaiteTimeSec > 10000)
                    {
                        randomWaiteTimeSec = 60;
                    }
                    int sleepTime = random.Next(1, randomWaiteTimeSec);
                    Java.Lang.Thread.Sleep((5 + sleepTime) * 1000);

                    Loger.i(this.ip + "pcc连接错误休息" + sleepTime);
                    break;
                }

                // Reached only after a success, so isConnectedOnce tells KeepFreeConnect that at
                // least one attempt worked. forCount also counts failed attempts.
                isConnectedOnce = true;
            }
        }









        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemovePureServerUserInLock(PureClientUser su)
        {
            lock (userQueueLock)
            {
                if (this.freeClientUserList.Contains(su))
                {
                    this.freeClientUserList.Remove(su);
                }

                if (this.usedClientUserList.Contains(su))
                {
                    this.usedClientUserList.Remove(su);
                }
 
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckNeedDoNeverUsedConnect()
        {
            try
            {
                bool isVipIp = false;
                try
                {
                    string vipExtIps = Global.SettingValue("vipExtIps", "");
                    if (vipExtIps.Contains(this.ip))
                    {
                        isVipIp = true;
                    }
                }
                catch (System.Exception ex)
                {
                    Loger.e("处理备用ip出错判断出错", ex);
                }
                // Applies only to port 14001 or to an ip found by substring in vipExtIps. The
                // check must be enabled, and the free list must hold fewer links than
                // neverUseConnectCountCheckMaxCounts (default 50; 0 or less means no cap).
                if (this.port == 14001 || isVipIp)
                {
                    bool isNeverUseCheckEnable = Global.SettingValue("neverUseConnectCountCheckIsEnable", "true").ToBoolTry();
                    int maxMaxConnectCount = Global.SettingValue("neverUseConnectCountCheckMaxCounts", "50").ToIntTry();
                    List<PureClientUser> freeUserList = GetFreeClientUserList();
                    if (isNeverUseCheckEnable && (freeUserList.Count < maxMaxConnectCount || maxMaxConnectCount <= 0))
                    {
                        //统计没有用过的连接数
                        int neverUserConnectCount = 0;
                        foreach (PureClientUser user in freeUserList)
                        {
                            if (user.isNeverUseConnect)
                            {
                                neverUserConnectCount++;
                            }
                        }
                        // Returns true when no free link still has isNeverUseConnect, so
                        // KeepFreeConnect opens one spare. Example: 10 free links, all used
                        // before, gives true; a single never-used link gives false, as do errors.
                        if (neverUserConnectCount == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Loger.e("CheckNeverUsedConnect检查出错", ex);
            }

            return false;
        }


    }
}
