/*
 * Reports dynamic domain resolution data, read from local setting files, to a server through a
 * ClientConnector. The constructor subscribes to the connector's connect event, waits for a
 * connection, then queues an endless loop that calls SendDmMsg roughly every three seconds. The
 * connect handler only raises a flag, which the next loop pass consumes to force a send followed
 * by delayed repeat sends. The cached key, value and count fields persist between passes, and
 * comparing them with fresh file reads decides when to send.
 */
using System;
using NetComm.MyTheadPools;
using System.Text;
using Melmeza.UitilityFrame;
using Java.Lang;

namespace NetComm.Biz
{
    /// <summary>
    /// 客户端动态域名辅助
    /// </summary>
    public class ClientDAHelper
    {
        ClientConnector cc;
        string dmLocalSettings = "DmLocalSettings";
        string hardCode = "";
        /// <summary>
        /// eKey, eValue and daCount keep the values from the last pass that got past the checks,
        /// and SendDmMsg sends whenever a fresh read differs from them.
        /// </summary>
        string eKey = "a";
        string eValue = "";
        string daCount = "";
        public object lockObj = new object();
        /// <summary>
        /// 上次发送时间
        /// </summary>
        public DateTime lastSendTime = DateTime.Now;

        /// <summary>
        /// 是否已经发送过
        /// </summary>
        bool isFristSend = false;
        /// <summary>
        /// 重连init
        /// </summary>
        bool reconnectInit = false;
        /// <summary>
        /// 客户端动态域名辅助
        /// </summary>
        /// <param name="cc"></param>
        public ClientDAHelper(ClientConnector cc)
        {
            try
            {
               
                // The hardware id is read once here and sent as the fourth item of every message.
                hardCode = ST<TcpFunctionHelper>.Obj.GetHardwareId();
                this.cc = cc;
                // The handler is subscribed before the loop starts, so a connection made during
                // the wait below still sets the reconnect flag.
                cc.OnConnect += OnConnectInit;
                StartCheckThreadStart();
            }
            catch (System.Exception er)
            {
                // If the hardware id lookup throws, the event is not subscribed and no check loop
                // is started.
                Loger.e("DAHelper初始化出错", er);
            }
        }
        /// <summary>
        /// 连接时执行的初始化
        /// </summary>
        public void OnConnectInit()
        {
            Loger.i("重连发送DA信息");
            Loger.i("是子服务器,直接发送动态解析");
            // Only a flag is set here, so the event returns at once; the loop thread picks it up
            // on its next SendDmMsg pass.
            reconnectInit = true;
        }
        /// <summary>
        /// 启动检查的线程
        /// 这么做能避免第一次启动或者断线后重连后的时间差
        /// </summary>
        public void StartCheckThreadStart()
        {
            // This blocks the caller for at most ten one-second waits, and the loop is queued
            // whether or not the connection came up.
            for (int i = 0; i < 10; i++)
            {
                if(cc.isConnect==false)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    break;
                }
            }

            ST<MyThreadPool>.Obj.QueueUserWorkItem2Thead(CheckState);
        }
        
        public void CheckState()
        {
            // The loop never ends, and each failure is logged and swallowed so that monitoring
            // continues on the next pass.
            while (true)
            {
                try
                {
                    SendDmMsg();
                    
                }
                catch (System.Exception er)
                {
                    Loger.e("动态域名解析监控出错", er);
                }
                Thread.Sleep(3*1000);
            }
        }

        /// <summary>
        /// 发送动态域名消息
        /// </summary>
        public void SendDmMsg()
        {
            // The switch is reread on every pass, so disabling it takes effect within one cycle.
            if (ExtFunction.ToBoolTry(ExtFunction.FileKeyValueEx("isEnableDmDns", true.ToString(), ".txt")) == false)
            {
                Loger.d("动态域名解析已被禁用");
                return;
            }
            bool sendReconnectMsg = false;
            try
            {
                if (reconnectInit)
                {
                    // Backdating by a day makes elapsedMinutes about 1440, which forces a send
                    // unless autoCommitDaIpMin is set higher than that.
                    lastSendTime = DateTime.Now.AddDays(-1);
                    reconnectInit = false;
                    sendReconnectMsg = true;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
            catch (System.Exception er)
            {
                Loger.e("da重连sleep处理出错", er);
            }
            try
            {
                lock (lockObj)
                {
                    string _eKey = ExtFunction.RealFileKeyValue(dmLocalSettings, ".txt");
                    string _eValue = ExtFunction.RealFileKeyValue("encodeInfo", ".ec");
                    string _daCount = ExtFunction.RealFileKeyValue("daCount", ".txt");
                    //如果是0的话,肯定是解析失败的,不发送
                    if (ExtFunction.ToIntTry(_daCount) == 0)
                    {
                        // Caching a zero count means a later nonzero count will differ from it and
                        // trigger a send.
                        daCount = _daCount;
                        return;
                    }
                    //如果编码数据为空,就返回
                    if (ExtFunction.IsEmpty(_eValue))
                    {
                        eValue = _eValue;
                        return;
                    }
                    double elapsedMinutes = (DateTime.Now - lastSendTime).TotalMinutes;
                    // The interval is in minutes, like elapsedMinutes. An unparseable value or
                    // anything below 2, such as "0", becomes 1 minute.
                    int mnus= ExtFunction.ToIntTry(Global.SettingValue("autoCommitDaIpMin", "10"));
                    if (mnus < 2)
                    {
                        mnus = 1;
                    }
                    //判断DA的信息是否有变化，
                    if (eKey != _eKey || eValue != _eValue || daCount != _daCount || elapsedMinutes > mnus)
                    {
                        // A count change after the first send waits 15 seconds while holding
                        // lockObj.
                        if (daCount != _daCount && isFristSend)
                        {
                            Thread.Sleep(15000);
                        }
                        isFristSend = true;
                        //设置最后发送时间
                        lastSendTime = DateTime.Now;
                        eKey = _eKey;
                        eValue = _eValue;
                        daCount = _daCount;
                        Loger.i("开始发送动态域名解析消息"+elapsedMinutes);
                        EtyMessage mm = new EtyMessage();
                        mm.funId = "setDAInfo";
                        string decodeValue = UitilityFrameX.IO.Encoder.Instance.Decode(_eValue);
                        string[] parms = decodeValue.Split(new char[] {','} );
                                
                                              
                        // At least six comma-separated fields are needed; fields 2 and 3 are not
                        // sent, and the raw encoded value goes last.
                        if (parms.Length > 5)
                        {
                            mm.msgContentList.Add(parms[0]);
                            mm.msgContentList.Add(parms[1]);
                            mm.msgContentList.Add("services");
                            mm.msgContentList.Add(hardCode);
                            mm.msgContentList.Add(eKey);
                            mm.msgContentList.Add(parms[4]);
                            mm.msgContentList.Add(parms[5]);
                            mm.msgContentList.Add(_eValue);
                           
                            cc.SendMessage(mm,true);

                            //如果是重连后的发送,就延时后再次发送
                            if (sendReconnectMsg)
                            {
                                sendReconnectMsg = false;
                                // 如果这是第3次或以上登录,延时5秒后再次发送
                                if (Global.subUserCount >= 3)
                                {
                                    Thread.Sleep(5 * 1000);
                                    cc.SendMessage(mm, true);
                                }
                                //然后再等待一段时间后重新发送DA信息
                                int daReconnectSleepSecond = ExtFunction.ToIntTry(Global.SettingValue("daReconnectSleepSecond", "30"));
                                // Random.Next excludes its upper bound, so the default 30 becomes
                                // 60 to 89 seconds.
                                daReconnectSleepSecond += new Random().Next(30, 60);
                                Loger.i("动态域名解析等待秒数"+daReconnectSleepSecond);
                                Thread.Sleep(1000 * daReconnectSleepSecond);
                                cc.SendMessage(mm,true);
                            }
                        }
                    }
                }
            }
            catch (System.Exception er)
            {
                Loger.e("SendDmMsg出错", er);
            }
            
        }
    }
}
