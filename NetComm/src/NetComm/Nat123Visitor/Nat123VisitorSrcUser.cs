/*
 * Bridges one outside visitor connection (TCP, or a single UDP sender) to an inner service, either
 * through a cname server relay connection or through a p2p path supplied by static callbacks.
 * Visitor bytes enter through Communicate, synchronously or by async receive, and go to
 * ProccessIpPortItem. The first pass picks the mode once: relay data is encoded and sent on the
 * NatDirectClientUser, while p2p data is numbered, kept until acknowledged and handed to
 * ProccessIpPortItem4p2pFunc. Replies come back through SendByteWithReturn (relay) or
 * SendByteWithReturn4p2p (p2p), where a recurring CheckPacketAndSend2Object tick puts p2p packets
 * in order, requests resends, sends acks and falls back to the relay when no ack arrives.
 * StopCommunicate ends the p2p session, closes the streams and is guarded by isStop so it runs
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using NetComm.PureTcp;
using System.Collections;
using NetComm.Biz;
using NetComm.ByteLib;

using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NetComm.Nat123Visitor
{
    /// <summary>
    /// Holds one visitor connection. The same instance serves both directions, so the send table,
    /// receive table and counters below are shared by the reading thread, the ack and reply
    /// callbacks and the queued check tick.
    /// </summary>
    public class Nat123VisitorSrcUser
    {
        /// <summary>
        /// nat目标连接
        /// </summary>
        public string originalHostName;
        public string originalUrl;

        public string thisUrlCookieId;

        public string thisUrlEncodeHostName;

        /// <summary>
        /// 外网访问用户名
        /// </summary>
        public string userName;
        /// <summary>
        /// 外网访问用户id
        /// </summary>
        public string userId;
        /// <summary>
        /// Null for the UDP constructor; TCP-only paths such as BeginRecieve and SendMsg depend on
        /// it and on ns.
        /// </summary>
        public TcpClient m_tcpClient;

        public NetworkStream ns;




        /// <summary>
        /// http连接中匹配当前url的规则
        /// </summary>
        public ConfigItem configItem;

        /// <summary>
        /// 当前url匹配的规则string配置
        /// </summary>
        public string configString;
        /// <summary>
        /// http连接中匹配当前url的url全转发父类规则
        /// </summary>
        public ConfigItem parentconfigItem;
        /// <summary>
        /// 找不到实际IP到时候 默认转发的地址
        /// </summary>
        public Nat123VisitorEty vEty;

        /// <summary>
        /// Address of the cname server used both to open the relay in InitCnamePort and as the
        /// target placed in every p2p entity.
        /// </summary>
        IpPort ipPort_cnameServer;

        /// <summary>
        /// Last entity passed to ProccessIpPortItem4p2pFunc, overwritten on each send or resend.
        /// </summary>
        Nat123VisitorEty4p2p ety4p2p;

        /// <summary>
        /// 1 检查是否可以建立p2p连接
        /// </summary>
        public static Func<Nat123VisitorEty4p2p, bool> CheckIsCanP2pFunc;

        /// <summary>
        /// 2处理包ip端口
        /// </summary>
        public static Func<Nat123VisitorEty4p2p, bool> ProccessIpPortItem4p2pFunc;

        /// <summary>
        /// 3 停止p2p
        /// </summary>
        public static Func<Nat123VisitorEty4p2p, bool> StopP2pFunc;

        /// <summary>
        /// 发送etymessage
        /// </summary>
        public static Func<EtyMessage, string, bool> SendEtyFunc;

        /// <summary>
        /// Used only on the UDP path; SendByteUdp writes every reply through its socket to its
        /// endpoint.
        /// </summary>
        public NetComm.PureTcp.SocketBuffer udpReplyBuffer;

        /// <summary>
        /// When true, relay-bound bytes are run through ByteDecodeEncode.Encode in place before
        /// sending; p2p packets skip this step.
        /// </summary>
        public bool isSendEncode = true;

        public bool isRecieveEncode = false;

        public bool isCanCache = true;



        NatDirectClientUser cnameServerUser;


        public bool isIp = false;


        /// <summary>
        /// 当前获取出口用户的索引
        /// </summary>
        public int currentOutUserIndex = 0;


        static int strcount = 0;



        /// <summary>
        /// TCP constructor. It ends by running one zero-byte pass through Communicate with isRead
        /// false, so the relay-or-p2p choice is made and, in relay mode, the relay connection is
        /// opened and the visitor init packet sent before any visitor data is read.
        /// </summary>
        public Nat123VisitorSrcUser(IpPort cnameServerIpPort, TcpClient m_tcpClient, Nat123VisitorEty vEty)
        {
            this.ipPort_cnameServer = cnameServerIpPort;

            this.vEty = vEty;
            this.m_tcpClient = m_tcpClient;

            if (m_tcpClient != null)
            {
                // Only taken when a client is given; a null client leaves ns null and any later
                // read or write throws into the catch blocks.
                ns = m_tcpClient.GetStream();
            }


            //获取包的源头
            devNum = ST<TcpFunctionHelper>.Obj.GetIpPortInfo(m_tcpClient);

            Communicate(null, false, false, null, 0);
        }

        //仅shutdown，会导致对端的socket无法移除，从而导致发送缓冲区满并且对端无法做正确处理，  所以必须在关闭之前，保证数据能发到对端.        
        public void StopCommunicate()
        {
            if (!isStop)
            {
                isStop = true;
                try
                {
                    if (isP2p)
                    {
                        StopP2p();
                    }

                    Loger.d(devNum, "关闭通讯");


                    if (ns != null)
                    {
                        //移除客户端连接
                        ns.Close();
                    }
                    if (m_tcpClient != null)
                    {
                        m_tcpClient.Close();
                    }
                }
                catch (Exception ex)
                {
                    Loger.e("关闭通讯发生异常", ex);

                }
            }
            else
            {
                Loger.d("OutPureServerUser已经关闭无需重复关闭");
                return;
            }
            // Each NatDirectClientUser in dicNat that is still running is stopped before the table
            // is cleared in a second lock.
            lock (dicNat)
            {
                foreach (var item in dicNat)
                {
                    if (item.Value.isStop == false)
                    {
                        item.Value.StopCommunicate();
                    }
                }
            }

            lock (dicNat)
            {
                dicNat.Clear();
            }
        }



        /// <summary>
        /// Thread-style entry point: reads synchronously until the stream returns zero bytes or
        /// throws, then stops the connection.
        /// </summary>
        public void Communicate(object o)
        {
            Communicate(o, true, false, null, 0);
        }

        /// <summary>
        /// Three modes. isRead with isSyn false loops on ns.Read. isRead with isSyn true handles
        /// the buffer given by ReadCallback once, then on the next pass calls BeginRecieve and
        /// returns, so async receives chain one at a time. isRead false handles the given buffer
        /// once and never stops the connection.
        /// </summary>
        public void Communicate(object o, bool isRead, bool isSyn, byte[] buffers, int bufferRead)
        {
            bool isBeginRead = false;
            bool isLoop = true;
            int readCount = 0;
            while (isLoop)
            {
                try
                {
                    if (isRead)
                    {
                        if (isBeginRead)
                        {
                            BeginRecieve();
                            return;
                        }

                        if (!isSyn)
                        {
                            // Synchronous read into fromNetBuffer; zero means the peer closed,
                            // which leaves the loop and reaches StopCommunicate below.
                            if ((readCount = ns.Read(fromNetBuffer, 0, fromNetBuffer.Length)) == 0)
                            {
                                Loger.d(devNum, "接收到零字节数据，连接断开");
                                //没读到数据就可以断开连接了
                                break;
                            }
                        }
                        else
                        {
                            if (buffers != null)
                            {
                                // From ReadCallback this is netRecieveBuffer, so after the first
                                // async receive both fields refer to the same array.
                                fromNetBuffer = buffers;
                            }
                            readCount = bufferRead;
                            isBeginRead = true;
                        }

                        // Covers the async case, where EndReceive returned 0 after the peer
                        // closed.
                        if (readCount == 0)
                        {
                            Loger.d(devNum, "接收到零字节数据，连接断开");
                            break;
                        }
                    }
                    else
                    {
                        isLoop = false;
                        if (buffers != null)
                        {
                            fromNetBuffer = buffers;
                        }
                        readCount = bufferRead;
                    }
                    lastCommTime = DateTime.Now;

                    // A fresh array of exactly readCount bytes, so later processing does not see
                    // the next receive overwrite the shared buffer. With readCount 0 this is an
                    // empty array, as in the constructor's pass.
                    var bytes = new byte[readCount];

                    if (readCount > 0 && fromNetBuffer != null)
                    {
                        Array.Copy(fromNetBuffer, bytes, readCount);
                    }


                    bool isSendFtp2Server = false;

                    string msgrecieve = UTF8Encoding.UTF8.GetString(bytes);

                    // The p2p ack-timeout fallback holds the same lock while it switches to the relay
                    // and replays the sent packets, so new data neither overtakes nor misses it.
                    lock (lockPackt)
                    {
                        ProccessIpPortItem(bytes, ipPort_cnameServer);
                    }
                }
                catch (Exception ex)
                {
                    // A forced disconnect during NetworkStream.Read is recognised by its stack
                    // trace text and logged as a debug line; any other failure is logged as an
                    // error. Both end the loop.
                    if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.NetworkStream.Read(Byte[] buffer, Int32 offset, Int32 size)"))
                    {
                        Loger.d(devNum, "读连接被强行断开");
                    }
                    //客户端读到零字节数据，连接断开
                    else
                    {
                        Loger.e("接收数据出错,连接断开", ex);
                    }
                    break;
                }
            }
            // Only reading passes own the connection's life; a one-shot pass with isRead false
            // leaves it open.
            if (isRead)
            {
                Loger.d("srcuserCommunicate中关闭连接");
                StopCommunicate();
            }
        }

        /// <summary>
        /// Sends one chunk of visitor data. p2p mode takes it first and returns; otherwise UDP data
        /// gets split framing, the relay is opened if needed, and non-empty data is encoded and
        /// sent. Any failure reports the error text in the header message, only when a cname server
        /// is configured, and then stops the whole connection.
        /// </summary>
        private void ProccessIpPortItem(byte[] bytes, IpPort ipPort)
        {
            try
            {
                if (ProccessIpPortItem4p2p(bytes, ipPort))
                {
                    return;
                }

                if (isUdp)
                {
                    // Adds framing to the outgoing UDP data in place; SendByteUdp undoes it with
                    // RemoveSplit on the replies.
                    udpFunctionHelper.AddSplit(ref bytes);
                }

                InitCnamePort(ipPort);

                // Empty input, such as the constructor's zero-byte pass, still opens the relay but
                // sends nothing.
                if (bytes.Length > 0)
                {
                    if (isSendEncode)
                    {
                        ByteDecodeEncode.Encode(ref bytes);
                    }
                    cnameServerUser.SendByte(bytes, "转发到NatTo");
                }

                return;

            }
            catch (Exception ex)
            {
                Loger.e(string.Format("在线程中处理NAT转发出错,ip{0},port{1}", ipPort.ip, ipPort.port), ex);
                if (vEty.visitServer.SetHeadMsgText != null)
                {
                    var msg = string.Format("连接别名服务器失败{0}:{1},错误消息{2}", ipPort.ip, ipPort.port, ex.Message);
                    //判断是不是中转线程出错
                    if (vEty.cnameServer.IsEmpty())
                    {
                    }
                    else
                    {
                        vEty.visitServer.SetHeadMsgText(msg);
                    }
                }

                Loger.d("src ProccessIpPortItem中关闭连接");

                StopCommunicate();
            }
        }

   
        /// <summary>
        /// Opens the relay connection lazily, once per visitor. OnCnameServerClosed and SendByte
        /// are passed to the NatDirectClientUser. Right after it is created, a visitor init packet
        /// built from vEty.site, vEty.port, vEty.realIP and isUdp is sent ahead of any visitor
        /// data.
        /// </summary>
        public void InitCnamePort(IpPort ipPort)
        {
            if (cnameServerUser == null)
            {
                cnameServerUser = new NatDirectClientUser(
                    ipPort, OnCnameServerClosed,
                    m_tcpClient,
                    SendByte, true
                    );

                //和原程序连上之后应该发一次类型包告诉远方
                var visitorInitByte = ST<VisitorRecieveHelper>.Obj.CreateVisitorByte(vEty.site, vEty.port, vEty.realIP, isUdp, true, false);
                cnameServerUser.SendByte(visitorInitByte, "");

            }
        }




        /// <summary>
        /// Wrapper that drops the result so SendByteWithReturn can be passed where a void byte
        /// sender is needed.
        /// </summary>
        public void SendByte(byte[] bytes, string dataType = "")
        {
            SendByteWithReturn(bytes, dataType);
        }

        /// <summary>
        /// nat原服务回发数据需要修正回到用户姿态
        /// </summary>
        /// <param name="bytes"></param>
        public bool SendByteWithReturn(byte[] bytes, string dataType = "")
        {
            // Each reply also sets hasHttpReturnData and isCheckedInnerErrorMsg and refreshes
            // lastCommTime before it is forwarded.
            try
            {

                hasHttpReturnData = true;
                isCheckedInnerErrorMsg = true;
                lastCommTime = DateTime.Now;

                // Only the first 100 forwarded TCP replies are inspected for an FTP passive reply
                // or the error marker, which limits the text checks to the start of a session.
                if (sendSN < 100)
                {
                    try
                    {



                        //227 Entering Passive Mode (127,0,0,1,193,51).
                        if (passiveModePrefix == null)
                        {
                            // The prefix bytes are looked up once and cached in passiveModePrefix
                            // for later replies.
                            passiveModePrefix = NetComm.ByteLib.StaticByteText.Instance.GetByName("227 ");
                        }
                        if (NetComm.ByteLib.ByteHelper.Instance.IsStartWith(bytes, passiveModePrefix))
                        {
                            var result = Nat123Encoding.Default.GetString(bytes);
                            var pattern = @"^227 Entering Passive Mode \((?<ipInfo>\d+,\d+,\d+,\d+,\d+,\d+)\)";

                            var match = Regex.Match(result, pattern);
                            if (match.Success)
                            {
                                var ipportstr = match.Groups["ipInfo"].Value;

                                var parts = ipportstr.Split(',');
                                var natIpParts = vEty.realIP.Split('.');
                                parts[0] = natIpParts[0];
                                parts[1] = natIpParts[1];
                                parts[2] = natIpParts[2];
                                parts[3] = natIpParts[3];


                                var newIpInfo = string.Join(",", parts);
                                result = result.ReplaceGroup(match.Groups["ipInfo"], newIpInfo);


                                var ftpport = parts[4].ToIntTry() * 256 + parts[5].ToIntTry();

                                // Registers a config entry for the data port under site:port,
                                // copying the connection settings of vEty, so a later visitor
                                // connection to that port can be mapped the same way.
                                Nat123VisitorEty ftpPortEty = new Nat123VisitorEty();
                                ftpPortEty.natIP = vEty.natIP;
                                ftpPortEty.port = vEty.port;
                                ftpPortEty.realIP = vEty.realIP;

                                // Overwrites the port copied two lines above with the passive data
                                // port.
                                ftpPortEty.port = ftpport.ToString();
                                ftpPortEty.site = vEty.site;
                                ftpPortEty.sitePort = ftpPortEty.site + ":" + ftpPortEty.port;

                                ftpPortEty.cnameServer = vEty.cnameServer;
                                ftpPortEty.cnameServerPort = vEty.cnameServerPort;
                                ftpPortEty.inIp = vEty.inIp;
                                ftpPortEty.uid = vEty.uid;
                                ftpPortEty.isCanLanVisit = vEty.isCanLanVisit;

                                ST<Nat123VisitorConfig>.Obj.AddItem(ftpPortEty.sitePort, ftpPortEty, false);


                                bytes = Encoding.UTF8.GetBytes(result);

                            }

                        }
                        else if (sendSN == 0)
                        {
                            // Only the very first reply is checked for the error marker. When it
                            // is found, the visitor gets an HTML error page instead of the raw
                            // bytes, the header message shows the error, and the method returns
                            // true without forwarding or advancing sendSN.
                            if (NetComm.ByteLib.ByteHelper.Instance.IsStartWith(bytes, NetComm.ByteLib.StaticByteText.Instance.GetByName("[nat123error2Show]:")))
                            {
                                var errorText = Nat123Encoding.Default.GetString(bytes);
                                errorText = errorText.Replace("[nat123error2Show]:", "");

                                vEty.visitServer.SetHeadMsgText("\r\np2p内网端口连接失败或异常:" + errorText);

                                // A template stored under the key natErrorHtml is used when
                                // present; an empty value falls back to the built-in natErrorHtml
                                // field.
                                var natErrorHtml = ExtFunction.FileKeyValueEx("natErrorHtml", "", ".txt");
                                if (natErrorHtml.IsEmpty())
                                {
                                    natErrorHtml = this.natErrorHtml;
                                }

                                errorText = errorText.Replace("[nat123error2Show]:", "");

                                natErrorHtml = natErrorHtml.Replace("{nat123titile}", "全端口映射" + vEty.sitePort);

                                natErrorHtml = natErrorHtml.Replace("{nat123error2Show}", errorText);
                                SendMsg(natErrorHtml);

                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.e("处理ftp出错", ex);
                    }
                }

                // UDP replies return here before sendSN++, so sendSN stays 0 on UDP and every
                // datagram goes through the checks above.
                if (this.isUdp)
                {
                    Loger.d(devNum, dataType);
                    SendByteUdp(bytes);
                    return true;
                }
                else
                {
                    ns.WriteAsy(bytes, 0, bytes.Length);
                }

                sendSN++;
                return true;
            }
            catch (Exception ex)
            {

                // Any failure while forwarding, detected or not as a forced disconnect by stack
                // trace text, stops the connection and reports false.
                if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.NetworkStream.Write(Byte[] buffer, Int32 offset, Int32 size)"))
                {
                    Loger.d(devNum, "写连接被强行断开");
                }
                else
                {
                    Loger.e("发送数据出错", ex);
                }

                Loger.d("src SendByteWithReturn中关闭连接");
                StopCommunicate();
                return false;
            }
        }



        /// <summary>
        /// 已收到过回发数据或已检查过内网错误信息
        /// </summary>
        private bool isCheckedInnerErrorMsg = false;

        /// <summary>
        /// 使用cname的如果连接内网失败这返回内网错误信息
        /// </summary>
        /// <param name="bytes"></param>
        private bool checkInnerErrorMsg(byte[] bytes)
        {
            // Checks only the first byte block seen while isCheckedInnerErrorMsg is false.
            // SendByteWithReturn sets that flag on every reply, so after the first reply this
            // returns false without looking.
            var isFunded = false;
            try
            {
                if (!isCheckedInnerErrorMsg)
                {
                    isCheckedInnerErrorMsg = true;

                    if (NetComm.ByteLib.ByteHelper.Instance.IsStartWith(bytes, NetComm.ByteLib.StaticByteText.Instance.GetByName("[nat123error2Show]:")))
                    {
                        var errorText = Nat123Encoding.Default.GetString(bytes);

                        var natErrorHtml = ExtFunction.FileKeyValueEx("natErrorHtml", "", ".txt");
                        if (natErrorHtml.IsEmpty())
                        {
                            natErrorHtml = this.natErrorHtml;
                        }

                        errorText = errorText.Replace("[nat123error2Show]:", "");

                        // The page title here is devNum, the visitor's source address, whereas
                        // SendByteWithReturn uses "全端口映射" plus vEty.sitePort.
                        natErrorHtml = natErrorHtml.Replace("{nat123titile}", devNum);

                        natErrorHtml = natErrorHtml.Replace("{nat123error2Show}", errorText);
                        SendMsg(natErrorHtml);
                        isFunded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("处理内网出错信息显示出错", ex);
            }
            return isFunded;
        }




        /// <summary>
        /// Writes a bare HTTP 200 status line, an empty header block and msg as the body, with no
        /// Content-Length, synchronously to the visitor stream. A failed write is logged but does
        /// not stop the connection.
        /// </summary>
        public void SendMsg(string msg)
        {
            try
            {
                var str = "HTTP/1.1 200 OK" + "\r\n" + "\r\n" + msg;
                byte[] sendBytes = UTF8Encoding.UTF8.GetBytes(str);

                ns.Write(sendBytes, 0, sendBytes.Length);
            }
            catch (Exception ex)
            {
                if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.NetworkStream.Write(Byte[] buffer, Int32 offset, Int32 size)"))
                {
                    Loger.d(devNum, "写连接被强行断开");
                }
                else
                {
                    Loger.e("发送错误信息后断开出错", ex);
                }
            }
        }

        public void SendErrorInfo(TcpClient client, string msg, string webName, ConfigItem configItem = null, string hostName = "")
        {
        }



        /// <summary>
        /// Starts one async receive into netRecieveBuffer; ReadCallback handles the result and
        /// Communicate starts the next, so at most one receive is pending per connection.
        /// </summary>
        public void BeginRecieve()
        {
            try
            {
                //因为服务器ftp上传文件时会主动发raw包需要用异步函数手动处理包但是一个http页面加载时会同事多次请求用完成端口可以没做限制这样大量用户时线程会挂住
                m_tcpClient.Client.BeginReceive(netRecieveBuffer, 0, netRecieveBuffer.Length, SocketFlags.None,
                    new AsyncCallback(ReadCallback), m_tcpClient.Client);
            }
            catch (Exception ex)
            {

                if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.Socket.BeginReceive("))
                {
                    Loger.d("src BeginRecieve中关闭连接");
                    Loger.d(devNum, "完成端口读连接被强行断开");
                }
                else
                {
                    Loger.e("完成端口开始接收数据出错", ex);
                }
                StopCommunicate();
            }
        }

        /// <summary>
        /// EndReceive gives the byte count, which Communicate treats as a close when it is 0; any
        /// exception here stops the connection.
        /// </summary>
        public void ReadCallback(IAsyncResult ar)
        {
            try
            {

                bytesRead = m_tcpClient.Client.EndReceive(ar);
                Communicate(null, true, true, netRecieveBuffer, bytesRead);
            }
            catch (Exception ex)
            {
                if (ex.StackTrace.ToStringTry().Contains("System.Net.Sockets.Socket.EndReceive("))
                {
                    Loger.d(devNum, "EndReceive完成端口读连接被强行断开");
                }
                else
                {
                    Loger.e("完成端口处理接收数据出错", ex);
                }
                Loger.d("src ReadCallback中关闭连接");
                StopCommunicate();
            }
        }

        #region  带网络波动的传输

        /// <summary>
        /// Built-in HTML for the error page. The {nat123titile} and {nat123error2Show} placeholders
        /// are replaced before the page is sent by SendMsg.
        /// </summary>
        public string natErrorHtml = @"<!DOCTYPE html PUBLIC '-//W3C//DTD XHTML 1.0 Transitional//EN' 'http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd'>
<html xmlns='http://www.w3.org/1999/xhtml'>
<head>
<meta http-equiv='Content-Type' content='text/html; charset=utf-8' />
<title>{nat123titile}故障检测页 - powered by galdaza</title>
<style type='text/css'>
.container{width:860px; height:500px;position:absolute;  margin-left:-430px; margin-top:-250px; top:50%;left:50%;padding:0px;font-size:14px; background:url(http://images.portmap-service.example/temple/images/bg.jpg); color:#414040; line-height:24px; font-family:'微软雅黑';}
.main{ width:680px; height:320px; border:1px solid #eba25e; margin:60px auto 0;padding-left:40px; }
.red{ color:#dd8002;}
.main h2{ font-size:22px; text-align:center; padding-top:12px;}
.main p a{ color:#333366;}
.main .case { text-align:center;}
.footer{ width:780px; _margin-top:20px;}
.footer .logo_box{ width:780px; height:27px; }
.footer h2{color:#dd8002; text-align:right;font-size:20px;}
.footer .logo_box img{ margin-left:30px; border:none\9; float:right;height:40px; }
</style>
</head>

<body>
<div class='container'>
    <div class='main'>
    	<h2>温馨提示：<span class='red'>{nat123titile}暂时无法访问</span></h2>
    	<p>可能原因一：{nat123error2Show}</p>
    	<p>可能原因二：您的端口映射配置不正确。</p>
    	<p>可能原因三：您的web或应用服务发生异常。</p>
        <p>本页面为默认提示页面，如网站或应用存在以上问题请及时进行处理。</p>
        <p>如需修改配置请登陆<a href='http://www.portmap-service.example/UsersLogin.jsp' target='_blank'>nat123登陆页</a> 
；如有疑问登录<a href='http://forum.portmap-service.example/' target='_blank'>nat123论坛</a> ；</p>
       
        <p>感谢你使用nat123服务！</p>
    </div>
     <div class='footer'>
    	<h2>nat123旗下网站</h2>
        <div class='logo_box'>
            <a href='http://www.portmap-service.example/'><img src='http://images.portmap-service.example/Content/logogw.gif' /></a>
            <a href='http://forum.portmap-service.example/'><img src='http://images.portmap-service.example/Content/logobbs.gif' /></a>
        </div>
    </div>
</div>
</body>
</html>
";

        /// <summary>
        /// 异步接收读到的字节数
        /// </summary>
        int bytesRead = 0;


        #endregion

        #region  4p2p支持

        #region 从回话开始

        /// <summary>
        /// 从回话启动
        /// </summary>
        bool isInSeesion = false;

        /// <summary>
        /// 是否使用p2p传输
        /// </summary>
        bool isP2p = false;

        #region 1 这个连接的guid

        /// <summary>
        /// Identifies this connection in every p2p entity, resend request and ack, so the peer can
        /// match messages to it.
        /// </summary>
        public string connectId = Guid.NewGuid().ToString("n");

        #endregion

        #region 2发送缓存

        /// <summary>
        /// 访问者 自己发送包号
        /// </summary>
        public int packetIndexSend = 0;

        #region 发包
        /// <summary>
        /// 访问者返回确认包号
        /// </summary>
        public int packetIndexSendAck = 0;

        /// <summary>
        /// 浏览器程序发送的包
        /// </summary>
        public int packetIndexRec = 0;

        #endregion

        #endregion



        /// <summary>
        /// 后续开启等待
        /// </summary>
        private readonly ManualResetEvent amreWaitConfirm = new ManualResetEvent(false);

        /// <summary>
        /// 访问者收到确认
        /// </summary>
        bool hasRecieveSendAck = false;


        /// <summary>
        /// 访问开始发送的时间
        /// </summary>
        DateTime visitorStartTime = DateTime.Now;


        /// <summary>
        /// Limit on unacknowledged sent packets before Visitor4p2pBufferIsFull starts waiting; the
        /// default setting is 45.
        /// </summary>
        public int maxPacketWaitConfirmCount = Global.SettingValue("maxPacketWaitConfirmCount", "45").ToIntTry();

        /// <summary>
        /// 编码包大小
        /// </summary>
        public int packetAmountK = Global.SettingValue("packetAmountK", "1").ToIntTry();


        /// <summary>
        /// Field that nothing in this class reads.
        /// </summary>
        DateTime lastSendTime = DateTime.Now;

        /// <summary>
        /// 需要发送关闭包
        /// </summary>
        public bool needSendStopP2p = true;

        /// <summary>
        /// 访问者应答时先不删除发包列表，延后删除
        /// </summary>
        public Dictionary<int, byte[]> dicSendPacketIndex2Bytes = new Dictionary<int, byte[]>();

        /// <summary>
        /// 发送包号队列
        /// </summary>
        public Queue<int> quPacketIndexs = new Queue<int>();

        /// <summary>
        /// 队列通用锁
        /// </summary>
        public object lockPacket = new object();

        /// <summary>
        /// 访问者上次收到包的时间
        /// </summary>
        DateTime lastRecieveTime = DateTime.Now;

        #endregion

        #region 3包处理

        /// <summary>
        /// 包通用锁
        /// </summary>
        private object lockPackt = new object();

        /// <summary>
        /// 服务端已接收的数据包
        /// </summary>
        public Dictionary<int, byte[]> dicRecPacketIndex2Bytes = new Dictionary<int, byte[]>();

        /// <summary>
        /// 已处理的包号
        /// </summary>
        public int hasProccessRecPacketIndex = 0;


        /// <summary>
        /// 包最大编号
        /// </summary>
        public int maxPacketIndex = 0;

        int isUnorder = 0;

        Dictionary<int, DateTime> dicPacketIndex2ResendTime = new Dictionary<int, DateTime>();


        #region 记录最后发的包
        /// <summary>
        /// 最后确认过的包号
        /// </summary>
        int lastAckSentIndex = 0;

        /// <summary>
        /// 最近转发出去还未确认的包号
        /// </summary>
        int maxRecievedIndex_flagSend = 0;

        /// <summary>
        /// 最后发送确认包的时间
        /// </summary>
        DateTime lastAckSendTime = DateTime.Now;

        /// <summary>
        /// 最后访问者自主发送最后一包的时间
        /// </summary>
        DateTime lastActSend = DateTime.Now;

        /// <summary>
        /// 已失败，通知切换模式
        /// </summary>
        bool hasNoticeChangeModel = false;

        /// <summary>
        /// Static and shared by every connection, keyed by vEty.realIP. Once an address is listed,
        /// later connections to it wait only 1 second instead of 10 for the first p2p ack before
        /// falling back.
        /// </summary>
        public static List<string> p2pFailList = new List<string>();

        string nat123VisitHostCooke = null;

        #endregion

        #endregion

        #endregion



        /// <summary>
        /// Target of the async receive. Both buffers start at 1 KB and are enlarged together when
        /// p2p is chosen.
        /// </summary>
        private byte[] netRecieveBuffer = new byte[1024];

        /// <summary>
        /// 同步读取网络数据的缓冲区
        /// </summary>
        private byte[] fromNetBuffer = new byte[1024];


        #region 包处理

        /// <summary>
        /// 丢包检测
        /// </summary>
        int sendLossTest = 0;


        /// <summary>
        /// 重发计数
        /// </summary>
        static WorkStatistic workStatisticResend = new WorkStatistic("重传次数");

        /// <summary>
        /// 服务器应答包
        /// </summary>
        static WorkStatistic workStatisticAck = new WorkStatistic("包确认次数");

        /// <summary>
        /// 通用处理类
        /// </summary>
        static ProccessWorkQueue proccessWorkQueue = new ProccessWorkQueue();

        #endregion

        #region 4p2提供方跳转核心参数
        public int connectType = -1;
        private UdpFunctionHelper udpFunctionHelper = new UdpFunctionHelper();
        #endregion

        #region  2核心程序处理

        /// <summary>
        /// Setting the ack index also signals amreWaitConfirm, waking a sender blocked in
        /// Visitor4p2pBufferIsFull.
        /// </summary>
        public int PacketIndexSendAck
        {
            get
            {
                return packetIndexSendAck;
            }
            set
            {
                packetIndexSendAck = value;
                amreWaitConfirm.Set();
            }
        }

        /// <summary>
        /// 处理http包
        /// </summary>
        public bool ProccessIpPortItem4p2p(byte[] byteRecieve, IpPort ipPort)
        {
            // The mode is decided only on the first call, when isInSeesion is still false. A
            // configured cname server with proxyFirst forces relay mode. Otherwise
            // CheckIsCanP2pFunc decides; when it is null, relay mode is kept. After that, every
            // call returns true for p2p, meaning the data was taken, and false so that
            // ProccessIpPortItem sends it on the relay.
            try
            {
                if (!isInSeesion)
                {


                    if (!vEty.cnameServer.IsEmpty())
                    {
                        if (vEty.proxyFirst)
                        {
                            //nat123优先模式，只用服务器转发，
                            isP2p = false;

                            isInSeesion = true;
                            vEty.visitServer.SetHeadMsgText("\r\n优先使用了转发模式");
                        }
                    }


                    if (!isInSeesion)
                    {


                        isInSeesion = true;


                        if (CheckIsCanP2pFunc != null)
                        {
                            hasRecieveSendAck = false;

                            var ety = getEty4p2p(byteRecieve, ipPort);
                            isP2p = CheckIsCanP2pFunc(ety);
                            Loger.d("是否可以使用p2p" + isP2p);
                            if (isP2p)
                            {

                                // Buffers are enlarged only if still at the default 1024 bytes
                                // (length below 1025) and packetAmountK is positive, for example
                                // packetAmountK 4 gives 4096-byte buffers. A receive already
                                // pending keeps the array it was started with.
                                if (fromNetBuffer.Length < 1025)
                                {
                                    if (packetAmountK > 0)
                                    {
                                        fromNetBuffer = new byte[1024 * packetAmountK];
                                        netRecieveBuffer = new byte[1024 * packetAmountK];
                                    }
                                }

                                visitorStartTime = DateTime.Now;

                                // Starts the check tick for this connection;
                                // CheckPacketAndSend2Object queues itself again until the
                                // connection stops.
                                proccessWorkQueue.Enque(CheckPacketAndSend2Object, "Nat123VisitorSrcUser4p2p检包排序重传", 0, true);
                            }
                        }
                    }
                }

                if (isP2p)
                {
                    Visitor4p2pBufferIsFull(byteRecieve, ipPort);

                    return true;
                }

            }
            catch (Exception ex)
            {
                Loger.e("ProccessIpPortItem4p2p出错", ex);
            }

            return false;
        }




        /// <summary>
        /// 初始化发包缓存
        /// </summary>
        private void Visitor4p2pBufferIsFull(byte[] bytes, IpPort ipPort)
        {
            // Back-pressure: while more than maxPacketWaitConfirmCount packets are unacknowledged,
            // waits up to 200 ms at a time for an ack signal. The counter breaks out after the
            // sixth wait (i reaches 6), so a sender blocks at most about 1.2 seconds before
            // sending anyway.
            if (dicSendPacketIndex2Bytes.Count > maxPacketWaitConfirmCount)
            {
                for (int i = 0; dicSendPacketIndex2Bytes.Count > maxPacketWaitConfirmCount; )
                {
                    Loger.d("未确认的包太多等待" + dicSendPacketIndex2Bytes.Count);

                    amreWaitConfirm.Reset();
                    amreWaitConfirm.WaitOne(200);
                    if (++i > 5)
                    {
                        break;
                    }
                }
            }

            // lastRecieveTime is refreshed only by RecieveAck, so 600 seconds without any ack ends
            // the connection.
            if ((DateTime.Now - lastRecieveTime).TotalSeconds > 600)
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

            // Packet indexes start at 1 and grow by one per chunk. The chunk is stored before it
            // is sent so a resend request or the relay fallback can still find it.
            packetIndexSend++;

            AddPacket(packetIndexSend, bytes);



            SendReal2Server(bytes, packetIndexSend);
        }

        /// <summary>
        /// 发送真正的包到源
        /// </summary>
        /// <param name="bts"></param>
        /// <param name="packetIndex"></param>
        private void SendReal2Server(byte[] bts, int packetIndex)
        {
            // Wraps the bytes with the connection id, UDP flag, cname server address and packet
            // index for the p2p callback.
            var ety = getEty4p2p(bts, ipPort_cnameServer, packetIndex);



            ProccessIpPortItem4p2pFunc(ety);



            ety4p2p = ety;

        }

        /// <summary>
        /// 停止p2p通讯
        /// </summary>
        /// <returns></returns>
        public bool StopP2p()
        {
            // Sends the p2p stop message at most once, because needSendStopP2p is cleared first.
            // It first polls once a second, up to 60 times, for the send table to empty. Returns
            // true only when the stop message was handed to StopP2pFunc.
            try
            {
                if (isP2p)
                {

                    if (StopP2pFunc != null)
                    {
                        //需要发送关闭包
                        if (needSendStopP2p)
                        {
                            //瞬间强制关闭连接可能导致数据传输失败，做等待操作
                            for (int i = 1; i <= 60; i++)
                            {
                                var waitcount = dicSendPacketIndex2Bytes.Count;
                                if (waitcount > 0)
                                {
                                    Loger.d(i + "访问者等待发送剩余包" + waitcount);
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    break;
                                }
                            }

                            needSendStopP2p = false;
                            var ety = getEty4p2p(null, ipPort_cnameServer);
                            StopP2pFunc(ety);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.e("StopP2p出错", ex);
            }
            return false;
        }


        /// <summary>
        /// packetIndexSend defaults to -1 for entities that carry no numbered data, such as the
        /// first mode check and the stop message.
        /// </summary>
        private Nat123VisitorEty4p2p getEty4p2p(byte[] byteRecieve, IpPort ipPort, int packetIndexSend = -1)
        {

            var ety = new Nat123VisitorEty4p2p();

            ety.baseEty = vEty;
            ety.ipPort = ipPort;

            if (byteRecieve != null)
            {
                ety.byteRecieve = byteRecieve;
            }
            ety.srcUser = this;

            ety.guid = connectId;
            ety.isUdp = isUdp;

            ety.packetIndexSend = packetIndexSend;

            return ety;
        }

        /// <summary>
        /// 内网被外网访问时回发数据
        /// 内网回发数据
        /// 到这里是从服务器回内网的数据
        /// </summary>
        /// <param name="bytes"></param>
        public bool SendByteWithReturn4p2p(byte[] bytes, string dataType = "", int packetIndex = 0)
        {
            // Replies from the p2p peer are only stored and acknowledged here. They reach the
            // visitor later, in index order, from CheckPacketAndSend2Object, and the result is
            // always true.
            try
            {
                #region 数据有效时处理这个包后续的重发包缓存

                AddRecPacket(packetIndex, bytes);

                #endregion
            }
            catch (Exception ex)
            {
                Loger.e("SendByteWithReturn4p2p出错", ex);
            }
            return true;
        }



        /// <summary>
        /// 需要重发某个包
        /// </summary>
        /// <param name="packet"></param>
        public void data4VistorReSendReq(int packet)
        {
            // Answers a peer resend request from the send table. An index already removed by an
            // ack is only logged.
            var packetBytes = GetPacket(packet);
            if (packetBytes != null)
            {

                SendReal2Server(packetBytes, packet);
            }
            else
            {
                Loger.d(connectId + "不存在需要重传的包号" + packet);
            }
        }

        /// <summary>
        /// 收到ack消息
        /// </summary>
        /// <param name="packetIndex"></param>
        /// <param name="isRange"></param>
        public void RecieveAck(int packetIndex, bool isRange)
        {
            // The first ack marks the p2p path as working, which stops the fallback timer in
            // CheckPacketAndSend2Object. isRange acks are cumulative; others remove a single
            // index.
            hasRecieveSendAck = true;


            if (isRange)
            {

                RemovePacketRange(packetIndex);
            }
            else
            {
                RemovePacket(packetIndex);
            }

            lastRecieveTime = DateTime.Now;

            amreWaitConfirm.Set();
        }

        /// <summary>
        /// 加入发送包
        /// </summary>
        /// <param name="packetIndex"></param>
        /// <param name="bts"></param>
        public void AddPacket(int packetIndex, byte[] bts)
        {
            // Dictionary.Add throws on a duplicate index; indexes come from the ever-increasing
            // packetIndexSend, so each is added once.
            lock (lockPacket)
            {

                dicSendPacketIndex2Bytes.Add(packetIndex, bts);
            }
        }

        /// <summary>
        /// 移除发送包
        /// </summary>
        /// <param name="packetIndex"></param>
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

        /// <summary>
        /// 获取发送包
        /// </summary>
        /// <param name="packetIndex"></param>
        /// <returns></returns>
        public byte[] GetPacket(int packetIndex)
        {
            lock (lockPacket)
            {

                if (dicSendPacketIndex2Bytes.ContainsKey(packetIndex))
                {
                    return dicSendPacketIndex2Bytes[packetIndex];
                }
                return null;
            }
        }



        /// <summary>
        /// 移除区间内的包
        /// </summary>
        /// <param name="packetIndex"></param>
        public void RemovePacketRange(int packetIndex)
        {


            // Keys are collected first because a Dictionary cannot be changed while it is
            // enumerated. Example: with keys 3, 4, 5 and 7 and an ack of 5, only 7 remains.
            lock (lockPacket)
            {
                List<int> lswantToremove = new List<int>();
                foreach (var kv in dicSendPacketIndex2Bytes)
                {
                    if (kv.Key <= packetIndex)
                    {
                        lswantToremove.Add(kv.Key);
                    }
                }


                foreach (var kv in lswantToremove)
                {
                    if (dicSendPacketIndex2Bytes.ContainsKey(kv))
                    {
                        dicSendPacketIndex2Bytes.Remove(kv);
                    }
                }
            }
        }

        /// <summary>
        /// 添加服务器发来的待处理包
        /// </summary>
        /// <param name="packetIndex"></param>
        public void AddRecPacket(int packetIndex, byte[] bytes)
        {
            string error = "";
            try
            {


                // Every arriving packet is acknowledged singly right away, even a duplicate or one
                // already delivered, so the peer can drop it from its own resend table.
                SendPacketAck(packetIndex, false);

                lock (lockPacket)
                {
                    // maxPacketIndex bounds the delivery scan and may run ahead of the contiguous
                    // data, which leaves gaps for the scan to find.
                    if (packetIndex > maxPacketIndex)
                    {
                        maxPacketIndex = packetIndex;
                    }

                    // Only packets above the delivered mark are kept. Example: with packets up to
                    // 10 delivered, a late copy of 8 is acked but dropped and logged as already
                    // forwarded.
                    if (packetIndex > hasProccessRecPacketIndex)
                    {
                        if (!dicRecPacketIndex2Bytes.ContainsKey(packetIndex))
                        {

                            dicRecPacketIndex2Bytes.Add(packetIndex, bytes);
                        }
                        else
                        {
                            error = connectId + "该包号已经存在于发送队列" + packetIndex;
                        }
                    }
                    else
                    {
                        error = connectId + "该包号已转发" + packetIndex;
                    }
                }

                if (!error.IsEmpty())
                {
                    Loger.d(error);
                }
            }
            catch (Exception ex)
            {
                Loger.e("AddRecPacket出错" + dicRecPacketIndex2Bytes.Count, ex);
            }
        }

        /// <summary>
        /// 移除接收包
        /// </summary>
        /// <param name="packetIndex"></param>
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

        /// <summary>
        /// 获取接收包
        /// </summary>
        /// <param name="packetIndex"></param>
        /// <returns></returns>
        public byte[] GetRecPacket(int packetIndex)
        {
            lock (lockPacket)
            {

                if (dicRecPacketIndex2Bytes.ContainsKey(packetIndex))
                {
                    return dicRecPacketIndex2Bytes[packetIndex];
                }
                return null;
            }
        }

        /// <summary>
        /// 设置最后发送
        /// </summary>
        /// <param name="index"></param>
        public void SetHasSendIndex(int index)
        {
            // The delivered mark is read and written under lockPacket because AddRecPacket
            // compares against it from the receiving thread.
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
        /// 丢包检查逻辑
        /// </summary>
        private void SendByteWithReturnCheckLoss(byte[] bytes, int packetIndex = 0)
        {
            // Logs when delivery skips an index; sendLossTest starts at 0, so the first delivered
            // index 1 passes silently.
            if (packetIndex - sendLossTest != 1)
            {
                Loger.d("丢包发生");
            }
            sendLossTest = packetIndex;

            SendByteWithReturn(bytes, "");
        }



        /// <summary>
        /// 检查包 作为定时检查 有包需要发送时发送
        /// </summary>
        public void CheckPacketAndSend2Object()
        {
            // Fallback check. It runs until hasNoticeChangeModel is set and acts only while no ack
            // has ever arrived. The wait is 10 seconds from visitorStartTime, or 1 second when
            // this realIP already failed before.
            if (!hasNoticeChangeModel)
            {
                if (!hasRecieveSendAck)
                {

                    var ts = DateTime.Now - visitorStartTime;

                    var waitSecondNumber = 10.0;

                    if (p2pFailList.Contains(vEty.realIP))
                    {
                        waitSecondNumber = 1;
                    }

                    if (ts.TotalSeconds >= waitSecondNumber)
                    {
                        // With a relay configured, the address is marked as failed and the
                        // connection switches to relay mode. Because no ack was received, nothing
                        // has been removed from the send table, so every index from 1 to the last
                        // sent is replayed in order through ProccessIpPortItem, which now opens
                        // the relay and sends there.
                        if (!vEty.cnameServer.IsEmpty())
                        {
                            if (!p2pFailList.Contains(vEty.realIP))
                            {
                                p2pFailList.Add(vEty.realIP);

                            }

                            Loger.i("p2p包过久不确认" + ts.TotalSeconds + "切换到转发模式");

                            if (vEty.visitServer.SetHeadMsgText != null)
                            {
                                vEty.visitServer.SetHeadMsgText("\r\np2p确认超时,已切换到转发模式");
                            }
                            // Taken by Communicate around each send, so the visitor's new data
                            // waits until the replay below is done.
                            lock (lockPackt)
                            {
                                isP2p = false;



                                var lastSentIndex = packetIndexSend;
                                for (int packetIndex = 1; packetIndex <= lastSentIndex; packetIndex++)
                                {


                                    var packetBytes = GetPacket(packetIndex);

                                    ProccessIpPortItem(packetBytes, ipPort_cnameServer);
                                }
                            }




                            hasNoticeChangeModel = true;
                            return;
                        }
                        else
                        {


                            // Without a relay only the header message is set; p2p stays active and
                            // the scan below keeps running.
                            Loger.i("p2p包过久不确认" + ts.TotalSeconds + "但没有转发模式");
                            if (vEty.visitServer.SetHeadMsgText != null)
                            {
                                vEty.visitServer.SetHeadMsgText("\r\np2p确认失败,请使用转发模式");
                            }
                            hasNoticeChangeModel = true;

                        }
                    }
                }
            }

            // Delivery scan from just past the delivered mark up to the highest index received.
            // Example: delivered mark 10, highest 15, with 11, 12, 14 and 15 present: 11 and 12
            // are sent to the visitor, 13 is recorded as missing, and 14 and 15 wait in the
            // receive table.
            var beginIndex = GetHasSendIndex();
            var endIndex = maxPacketIndex;


            //按包号顺序转发已收到的包，遇到缺失的包后只记录并请求重传
            var hasGap = false;
            var noRecieveNumber = 0;
            var sendNumber = 0;



            // Once a gap is found, hasGap stays true and later packets that have arrived are kept
            // in the receive table rather than sent, so the visitor never sees data out of order.
            // The scan stops after more than 20 missing indexes to bound the work done per tick.
            for (int i = beginIndex + 1; i <= endIndex; i++)
            {

                var recBytes = GetRecPacket(i);
                if (recBytes != null)
                {

                    if (!hasGap)
                    {

                        // The mark is advanced and the packet removed before sending, so a
                        // duplicate arriving meanwhile is rejected by AddRecPacket.
                        SetHasSendIndex(i);
                        maxRecievedIndex_flagSend = i;
                        RemoveRecPacket(i);

                        SendByteWithReturnCheckLoss(recBytes, i);
                        sendNumber++;
                        // A packet that was missing and has now arrived drops its resend timer.
                        if (dicPacketIndex2ResendTime.ContainsKey(i))
                        {
                            dicPacketIndex2ResendTime.Remove(i);
                        }
                    }
                }
                else
                {
                    //不存在收到的包
                    hasGap = true;
                    noRecieveNumber++;

                    // The first tick that sees a gap only records the time; resend requests start
                    // on later ticks.
                    if (!dicPacketIndex2ResendTime.ContainsKey(i))
                    {
                        dicPacketIndex2ResendTime.Add(i, DateTime.Now);
                    }
                    else
                    {
                        var oldTime = dicPacketIndex2ResendTime[i];

                        var ts = DateTime.Now - oldTime;
                        var ts2 = ts.TotalSeconds;


                        /*
                        服务端如果硬编码等待，会有以下弊端
                        等待时间过长就算只丢了最小包号那么对方网站已经在下载其它图片了浪费服务器连接数
                        如果这个包号是最后的包均匀硬编码等待没问题，但你无法判断，这个包此时无法判断是不是最后的包
                        */



                        if (ts2 >= 9
                            || (ts2 >= 2 && ts2 < 9 && (endIndex - i) >= 20)
                            || (ts2 >= 0.2 && ts2 < 2 && i - beginIndex < 5))
                        {
                            dicPacketIndex2ResendTime[i] = DateTime.Now.AddSeconds(10);


                            SendResendReq(i);

                            workStatisticResend.CalCount();
                        }
                    }

                    if (noRecieveNumber > 20)
                    {
                        break;
                    }
                }
            }




            //发送应答逻辑：转发了新包后，包号跨度大或超过100毫秒就给对方发确认
            if (maxRecievedIndex_flagSend > 0)
            {
                var needSendAck = true;
                if (maxRecievedIndex_flagSend - lastAckSentIndex <= 10)
                {
                    needSendAck = (DateTime.Now - lastAckSendTime).TotalMilliseconds > 100;
                }

                if (needSendAck)
                {
                    lastAckSentIndex = maxRecievedIndex_flagSend;
                    SendPacketAck(maxRecievedIndex_flagSend, true);
                    lastAckSendTime = DateTime.Now;
                    maxRecievedIndex_flagSend = 0;
                    workStatisticAck.CalCount();
                }
            }

            // When no ack has come for more than 3 seconds, the highest sent packet is resent, at
            // most once every 10 seconds. If that packet was already acked, data4VistorReSendReq
            // only logs.
            var currts = DateTime.Now - lastRecieveTime;
            var currt = currts.TotalSeconds;

            if (currt > 3)
            {
                var ts3 = DateTime.Now - lastActSend;
                if (ts3.TotalSeconds > 10)
                {


                    lastActSend = DateTime.Now;

                    Loger.d("主动重传最后一包" + packetIndexSend);

                    //主动发包
                    data4VistorReSendReq(packetIndexSend);
                }


            }

            // Requeues the tick with DateTime.Now.Ticks plus 50000 ticks, 5 ms, as its time value;
            // once isStop is set the loop ends.
            if (!isStop)
            {
                proccessWorkQueue.Enque(CheckPacketAndSend2Object, "PureClientUser4p2p检包排序重传", DateTime.Now.Ticks + 50000, true);
            }
        }

        /// <summary>
        /// 发送重传包请求
        /// </summary>
        /// <param name="packetIndex"></param>
        public bool SendResendReq(int packetIndex)
        {
            // Message content order is the connection id, then the missing packet index, sent to
            // vEty.uid.
            EtyMessage etyMessage = new EtyMessage();
            etyMessage.funId = "SendResendReq";
            etyMessage.msgContentList.Add(connectId);
            etyMessage.msgContentList.Add(packetIndex.ToString());

            Loger.d(connectId + "发送重传包号" + packetIndex);

            return SendEtyFunc(etyMessage, vEty.uid);
        }

        /// <summary>
        /// 发送应答包
        /// </summary>
        /// <param name="packetIndex"></param>
        private void SendPacketAck(int packetIndex, bool isback = false)
        {
            // isback is false for the single ack of each arriving packet in AddRecPacket and true
            // for the cumulative ack from the delivery scan; it travels as its string form after
            // the id and index.
            EtyMessage etyMessage = new EtyMessage();
            etyMessage.funId = "SendAck";
            etyMessage.msgContentList.Add(connectId);
            etyMessage.msgContentList.Add(packetIndex.ToString());
            etyMessage.msgContentList.Add(isback.ToString());

            Loger.d(connectId + "发送确认包号" + packetIndex + isback);

            SendEtyFunc(etyMessage, vEty.uid);


        }


        #endregion

        #region udp的发和收

        /// <summary>
        /// UDP constructor for one sender endpoint. Unlike the TCP constructor it does not call
        /// Communicate, so the mode choice and the relay open on the first ProccessIpPortItem call.
        /// </summary>
        public Nat123VisitorSrcUser(SocketBuffer asyncState, IpPort cnameIpPort, Nat123VisitorEty vEty)
        {
            isUdp = true;
            var endPoint = (IPEndPoint)asyncState.EndPoint;
            devNum = endPoint.Address.ToString() + ":" + endPoint.Port;
            // A buffer of its own: the listener's buffer takes the endpoint of every later sender.
            // The user only sends, so it keeps no receive buffer.
            udpReplyBuffer = new SocketBuffer { mySocket = asyncState.mySocket, EndPoint = endPoint, buffer = null };
            ipPort_cnameServer = cnameIpPort;
            this.vEty = vEty;
            Loger.d(devNum, "外网UDP连接");
        }

        public void SendByteUdp(byte[] bts)
        {
            try
            {
                // p2p replies are sent as one datagram. Relay replies may carry several framed
                // datagrams, which RemoveSplit separates so each goes out as its own datagram to
                // the sender.
                if (isP2p)
                {
                    udpReplyBuffer.mySocket.SendTo(bts, udpReplyBuffer.EndPoint);
                }
                else
                {
                    List<byte[]> splitBytes = udpFunctionHelper.RemoveSplit(ref bts);
                    foreach (var item in splitBytes)
                    {
                        udpReplyBuffer.mySocket.SendTo(item, udpReplyBuffer.EndPoint);
                    }
                }
            }
            catch (Exception ex)
            {
                string ipPortStr = "";
                try
                {
                    // The endpoint is read again only to put the sender's address into the error
                    // log; a failure there is logged separately.
                    var endPoint = udpReplyBuffer.EndPoint as IPEndPoint;
                    ipPortStr = endPoint.Address.ToString() + ":" + endPoint.Port;
                }
                catch (Exception ex2)
                {
                    Loger.e("获取源ip端口并转换出错", ex2);
                }
                Loger.e("SendByteUdp访问者回发数据给源程序出错" + ipPortStr, ex);
            }
        }

        /// <summary>
        /// 别名服务器连接关闭时关闭本连接
        /// </summary>
        private void OnCnameServerClosed()
        {
            // Skips the call once stopping has begun, so a relay closing during StopCommunicate
            // does not log a second stop.
            if (!isStop)
            {
                StopCommunicate();
            }
        }

        #endregion


        #region user增量
        /// <summary>
        /// 这个连接自己的mac
        /// </summary>
        public string outUid = Guid.NewGuid().ToString("n");

        #region 与包有关的属性
        /// <summary>
        /// 最后收到包的时间
        /// </summary>
        public DateTime lastCommTime = DateTime.Now;


        /// <summary>
        /// 设备id
        /// </summary>
        public string devNum = "未知客户端";

        /// <summary>
        /// 发送包号
        /// </summary>
        public int sendSN = 0;

        /// <summary>
        /// 已接收包号
        /// </summary>
        public int recieveSN = 0;
        #endregion



        #region 与包无关的client属性

        StringBuilder cn = new StringBuilder();
        #endregion

        #region 连接状态
        /// <summary>
        /// 用于发送原始记录
        /// </summary>
        public bool isStop = false;

        /// <summary>
        /// 用于nat转发
        /// </summary>
        public Dictionary<IpPort, NatDirectClientUser> dicNat = new Dictionary<IpPort, NatDirectClientUser>();

        #endregion

        #endregion

        #region 与客户端连接

        /// <summary>
        /// 否则会重复停止报文
        /// </summary>
        public bool needSendStop = true;

        public string thisHostName = "";


        /// <summary>
        /// Lazily filled cache for the FTP "227 " prefix bytes used by SendByteWithReturn.
        /// </summary>
        byte[] passiveModePrefix = null;


        byte[] bufferedBytes = null;


        byte[] bufferedBytes2 = null;



        /// <summary>
        /// 是否收到过数据
        /// </summary>
        public bool hasHttpReturnData = true;

        /// <summary>
        /// 是不是udp连接
        /// </summary>
        public bool isUdp = false;
        #endregion
    }
}
