/*
 * Starts the background tunnel work once per process. OnStartCommand returns at once, and a
 * background thread then reads the saved login, opens a PureClientConnector for each distinct
 * tunnel server address, restores saved visitor ports, starts the UDP visitor library and starts
 * the control channel. Each stage has its own try block, so a logged failure does not stop the
 * next stage.
 */
using System;
using System.Threading;
using NetComm;
using NetComm.Biz;
using NetComm.Nat123Visitor;
using NetComm.PureTcp;
using UdpCenter.UdpLibVisitor;
using UitilityFrameX.IO;

namespace nat123client
{
    /// <summary>
    /// 后台服务：用已保存的登录信息启动隧道连接、控制通道、访问者端口和p2p
    /// </summary>
    public class MainService
    {
        private static bool hasStart = false;
        private static object lockStart = new object();

        /// <summary>
        /// 立即返回，工作在线程中进行；同一进程只启动一次
        /// </summary>
        public void OnStartCommand(object intent, object flags, int startId)
        {
            lock (lockStart)
            {
                // The check and the set happen together under lockStart, so only the first caller,
                // from Service1 or a successful login, starts the thread. The flag is never reset,
                // so every later call returns here.
                if (hasStart)
                {
                    return;
                }
                hasStart = true;
            }
            Thread th = new Thread(new ThreadStart(StartWork));
            th.IsBackground = true;
            th.Start();
        }

        private void StartWork()
        {
            try
            {
                // The value is "user,password,,,," as written at login. A value with no comma
                // gives the whole text as the user and an empty password.
                string[] info = Encoder.Instance.Decode(ExtFunction.RealFileKeyValue("encodeInfo", ".ec")).Split(',');
                string userName = info[0];
                string passWord = info.Length > 1 ? info[1] : "";
                string webIp = "webIp".FileKeyValueEx("", ".txt");
                string webPort = "webPort".FileKeyValueEx("", ".txt");
                StartPureClientConnector(webIp, webPort, userName, passWord);
                string noWebIP = "noWebIP".FileKeyValueEx("", ".txt");
                string noWebPort = "noWebPort".FileKeyValueEx("", ".txt");
                // The two addresses are compared as "ip:port" text, so equal pairs start one
                // connector, not two to the same server.
                if (noWebIP + ":" + noWebPort != webIp + ":" + webPort)
                {
                    StartPureClientConnector(noWebIP, noWebPort, userName, passWord);
                }
            }
            catch (Exception ex)
            {
                Loger.e("启动隧道连接出错", ex);
            }
            try
            {
                RestoreVisitorEntries(ST<Nat123VisitorConfig>.Obj);
                ST<UdpVisitorLib>.Obj.Start();
            }
            catch (Exception ex)
            {
                Loger.e("启动访问者端口出错", ex);
            }
            try
            {
                ClientConnector cc = ST<ClientConnector>.Obj;
                // StartAsyn does nothing if its thread already exists, as it does after
                // MainActivity.OnCreate.
                cc.StartAsyn();
                new ClientDAHelper(cc);
            }
            catch (Exception ex)
            {
                Loger.e("启动控制通道出错", ex);
            }
        }

        /// <summary>
        /// 恢复visitor.config中保存的访问者端口，状态信息写入日志
        /// </summary>
        public static void RestoreVisitorEntries(Nat123VisitorConfig config)
        {
            // Each saved entry gets a new Nat123VisitorServer that writes its header messages to
            // the log, and is added again under its "site:port" key.
            foreach (Nat123VisitorEty ety in config.GetAll())
            {
                ety.visitServer = new Nat123VisitorServer();
                ety.visitServer.SetHeadMsgText = (msg) => Loger.i(msg);
                config.AddItem(ety.site + ":" + ety.port, ety);
            }
        }

        private void StartPureClientConnector(string ip, string port, string userName, string passWord)
        {
            if (ip.IsEmpty() || port.ToIntTry() <= 0)
            {
                Loger.i("没有隧道服务器地址" + ip + ":" + port);
                return;
            }
            PureClientConnector pcc = new PureClientConnector();
            pcc.ip = ip;
            pcc.port = port.ToIntTry();
            pcc.userName = userName;
            pcc.passWord = passWord;
            pcc.StartAsyn();
            Loger.i("启动隧道连接" + ip + ":" + port);
        }
    }
}
