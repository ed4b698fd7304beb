// Stand-in for the remote tunnel server (not the real server): it serves, on 127.0.0.1, only what
// the client calls, reusing the library's own framing, encoding and parsing classes, and computes
// every answer from what it receives and from its config. One printed line per event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using System.Threading;
using NetComm;
using NetComm.Biz;
using NetComm.Nat123Visitor;
using NetComm.PureTcp;

namespace TunnelServer
{
    /// <summary>
    /// One tunnel link from the client: idle (heartbeats answered) until a visitor takes it.
    /// </summary>
    public class TunnelLink
    {
        public TcpClient client;
        public NetworkStream stream;
        public string user;
        public volatile bool closed;
        /// <summary>Set while a visitor uses the link: what to do with the client's data.</summary>
        public volatile Action<byte[]> onData;
        public volatile Action onClose;
        /// <summary>Data after the control string goes without byte inversion (field 11).</summary>
        public bool raw;
        /// <summary>Reuse links: visitor sessions by funId, and the frame buffer.</summary>
        public Dictionary<string, Socket> sessions = new Dictionary<string, Socket>();
        public List<byte> frames = new List<byte>();

        public void Write(byte[] plain, bool invert = true)
        {
            byte[] bytes = (byte[])plain.Clone();
            if (invert)
            {
                ByteDecodeEncode.Encode(ref bytes);
            }
            lock (this)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public void Close()
        {
            closed = true;
            try { client.Close(); } catch { }
            onClose?.Invoke();
        }
    }

    public class StandInServer
    {
        public StandInConfig config;
        public int ControlPort;
        public int TunnelPort;
        public int RelayPort;
        public Action<string> Print = Console.WriteLine;

        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<TunnelLink> idleLinks = new List<TunnelLink>();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<Action> stopActions = new List<Action>();
        private readonly Dictionary<Mapping, TunnelLink> reuseLinks = new Dictionary<Mapping, TunnelLink>();
        private readonly TcpMessageCreator creator = new TcpMessageCreator();
        private readonly TcpMessageAnalyser analyser = new TcpMessageAnalyser();
        private volatile bool stopped;
        private int sendSN;

        public StandInServer(StandInConfig config)
        {
            this.config = config;
        }

        public void Start()
        {
            ControlPort = Listen(config.controlPort, ServeControl);
            TunnelPort = Listen(config.tunnelPort, ServeTunnelLink);
            Print("control port " + ControlPort + ", tunnel port " + TunnelPort);
            if (config.relayPort >= 0)
            {
                RelayPort = Listen(config.relayPort, ServeRelay);
                Print("visitor relay port " + RelayPort);
            }
            if (config.p2pPort > 0)
            {
                ListenRendezvous();
                Print("p2p rendezvous on udp port " + config.p2pPort);
            }
            if (config.port80 > 0)
            {
                Listen(config.port80, ServeTunnelLink);
                Print("tunnel links also on port " + config.port80);
            }
            foreach (Mapping m in config.mappings)
            {
                Mapping map = m;
                map.boundPort = map.kind == "udp" ? ListenUdp(map) : Listen(map.publicPort, c => ServeVisitor(map, c));
                Print("mapping " + map.name + " (" + map.kind + ") of " + map.user + ": public port " + map.boundPort + " -> " + map.localIp + ":" + map.localPort);
            }
        }

        public void Stop()
        {
            stopped = true;
            lock (listeners)
            {
                listeners.ForEach(l => l.Stop());
            }
            lock (clients)
            {
                clients.ForEach(c => { try { c.Close(); } catch { } });
            }
            stopActions.ForEach(a => a());
        }

        public int IdleLinkCount(string user)
        {
            lock (idleLinks)
            {
                return idleLinks.Count(l => l.user == user);
            }
        }

        private int Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (listeners)
            {
                listeners.Add(listener);
            }
            Thread th = new Thread(() =>
            {
                while (!stopped)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); } catch { break; }
                    lock (clients)
                    {
                        clients.Add(c);
                    }
                    Thread one = new Thread(() =>
                    {
                        try { serve(c); }
                        catch (Exception ex) { if (!stopped) Print("connection error: " + ex.Message); }
                        finally { c.Close(); }
                    });
                    one.IsBackground = true;
                    one.Start();
                }
            });
            th.IsBackground = true;
            th.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        #region control channel
        private void ServeControl(TcpClient c)
        {
            NetworkStream ns = c.GetStream();
            List<byte> buffer = new List<byte>();
            byte[] read = new byte[4096];
            int n;
            while ((n = ns.Read(read, 0, read.Length)) > 0)
            {
                buffer.AddRange(read.Take(n));
                foreach (string hex in ST<ProtoDataHelper>.Obj.ProccessEx(ref buffer))
                {
                    EtyBase eb = analyser.GetEtyBaseByHexString(hex);
                    byte[] reply = null;
                    if (eb.msgId == "0100")
                    {
                        Print("control: registered " + UitilityFrameX.Tools.ByteDataConverter.Instance.HexToStr(eb.msgContent).Split('|')[0]);
                        reply = creator.GetSendMessageByParam("0", sendSN++, new byte[] { 0x81, 0x00 }, null);
                    }
                    else if (eb.msgId == "0002")
                    {
                        Print("control: heartbeat");
                        reply = creator.GetServerCommonReply("0", sendSN++, eb.recieveSN);
                    }
                    else if (eb.msgId == "0DDA")
                    {
                        reply = OnMessage(analyser.GetEtyMessageByEtyBase(eb));
                    }
                    if (reply != null)
                    {
                        ns.Write(reply, 0, reply.Length);
                    }
                }
            }
        }

        private byte[] OnMessage(EtyMessage em)
        {
            if (em.funId == "login")
            {
                EtyMessage ret = Login(em.msgContentList.Count > 0 ? em.msgContentList[0] : "");
                ret.funId = "loginReturn";
                ret.operateNum = em.operateNum;
                return creator.GetSendMessageByEty("0", sendSN++, ret);
            }
            if (em.funId == "setDAInfo")
            {
                Print("control: setDAInfo received for " + string.Join(",", em.msgContentList.Take(2)));
                return null;
            }
            Print("control: message " + em.funId);
            return null;
        }

        /// <summary>
        /// The reply list as the client's Global.SaveServerIpPortInfo reads it, then natSumCount,
        /// natWebCount and daCount. A user with a web mapping gets speed-up and compression on, and
        /// as speed-up address (speedUpDefaultIp) that mapping's public port under the name
        /// localhost, which differs from the site's name 127.0.0.1 as a speed-up host does.
        /// </summary>
        private EtyMessage Login(string initInfo)
        {
            EtyMessage ret = new EtyMessage();
            string user;
            string reason = CheckUser(initInfo, out user);
            ret.msgContentList.Add(reason);
            if (reason == "ok")
            {
                string port = TunnelPort.ToString();
                Mapping web = config.mappings.FirstOrDefault(m => m.user == user && (m.kind == "web" || m.kind == "webserver"));
                string speedUp = (web != null).ToString().ToLower();
                ret.msgContentList.AddRange(new[] { "127.0.0.1", port, "127.0.0.1", port, "", "", "", "", "", web == null ? "" : "http://localhost:" + web.boundPort, speedUp, speedUp, "", "" });
                ret.msgContentList.Add(config.mappings.Count(m => m.user == user).ToString());
                ret.msgContentList.Add(config.natWebCount);
                ret.msgContentList.Add(config.daCount);
            }
            Print("login " + (reason == "ok" ? "accepted" : "refused (" + reason + ")") + ": " + user);
            return ret;
        }

        /// <summary>
        /// initInfo is "user|version|encodeInfo|..."; encodeInfo holds "user,password,...".
        /// </summary>
        private string CheckUser(string initInfo, out string user)
        {
            string[] parts = initInfo.Split('|');
            user = parts[0];
            string[] login = parts.Length > 2 ? UitilityFrameX.IO.Encoder.Instance.Decode(parts[2]).Split(',') : new string[0];
            if (!config.users.ContainsKey(user))
            {
                return "user " + user + " does not exist";
            }
            if (login.Length < 2 || login[0] != user || login[1] != config.users[user])
            {
                return "wrong password";
            }
            return "ok";
        }
        #endregion

        #region tunnel links
        private void ServeTunnelLink(TcpClient c)
        {
            TunnelLink link = new TunnelLink { client = c, stream = c.GetStream() };
            byte[] read = new byte[4096];
            int n = link.stream.Read(read, 0, read.Length);
            byte[] first = read.Take(n).ToArray();
            ByteDecodeEncode.Encode(ref first);
            string init = Nat123Encoding.Default.GetString(first);
            int headerEnd = init.IndexOf("\r\n\r\n");
            if (headerEnd >= 0)
            {
                init = init.Substring(headerEnd + 4);
            }
            string reason = CheckUser(init, out link.user);
            if (reason != "ok")
            {
                Print("tunnel link refused (" + reason + "): " + link.user);
                return;
            }
            lock (idleLinks)
            {
                idleLinks.Add(link);
            }
            Print("tunnel link online: " + link.user + " " + c.Client.RemoteEndPoint + " on port " + ((IPEndPoint)c.Client.LocalEndPoint).Port);
            byte[] heart = ST<PureConfig>.Obj.heartArray;
            try
            {
                while ((n = link.stream.Read(read, 0, read.Length)) > 0)
                {
                    byte[] data = read.Take(n).ToArray();
                    if (!link.raw)
                    {
                        ByteDecodeEncode.Encode(ref data);
                    }
                    Action<byte[]> onData = link.onData;
                    if (onData != null)
                    {
                        onData(data);
                    }
                    else if (data.SequenceEqual(heart))
                    {
                        link.Write(heart);
                        Print("tunnel link heartbeat answered: " + link.user);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (idleLinks)
                {
                    idleLinks.Remove(link);
                }
                link.Close();
                Print("tunnel link closed: " + link.user);
            }
        }

        private TunnelLink TakeIdleLink(string user)
        {
            for (int i = 0; i < 100 && !stopped; i++)
            {
                lock (idleLinks)
                {
                    TunnelLink link = idleLinks.FirstOrDefault(l => l.user == user && !l.closed);
                    if (link != null)
                    {
                        idleLinks.Remove(link);
                        return link;
                    }
                }
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// name|inip|inport|outSite|outport|tagIp|isClientNat|targets|isReuse|compress|connectCount|
        /// isNotEncode|id|visitSiteName|useIpIndex|showAdIndex|version|isUdp|is80WebServer, then "|"
        /// and the heartbeat bytes.
        /// </summary>
        public static string ControlText(Mapping map, string visitor, int outport)
        {
            string nat = (map.kind == "nat").ToString().ToLower();
            string targets = nat == "true" ? string.Join(",", new[] { map.localIp + ":" + map.localPort + ":true" }.Concat(map.otherTargets.Select(t => t + ":false"))) : "";
            bool web = map.kind == "web" || map.kind == "webserver";
            return string.Join("|", map.name, map.localIp, map.localPort, "127.0.0.1", web ? 80 : outport,
                "远程" + visitor, nat, targets, (map.kind == "reuse").ToString().ToLower(), "false", "4", nat, map.name, "127.0.0.1", "0", "0",
                BizCommonFunction.version, (map.kind == "udp").ToString().ToLower(), (map.kind == "webserver").ToString().ToLower());
        }

        public static byte[] ControlString(Mapping map, string visitor, int outport)
        {
            byte[] head = Nat123Encoding.Default.GetBytes(ControlText(map, visitor, outport) + "|");
            return head.Concat(ST<PureConfig>.Obj.heartArray).ToArray();
        }
        #endregion

        #region public ports
        private void ServeVisitor(Mapping map, TcpClient visitor)
        {
            string from = visitor.Client.RemoteEndPoint.ToString();
            Print("visitor connected to " + map.name + " from " + from);
            if (map.kind == "reuse")
            {
                ServeReuseVisitor(map, visitor, from);
                return;
            }
            TunnelLink link = TakeIdleLink(map.user);
            if (link == null)
            {
                Print("no tunnel link online for " + map.user);
                return;
            }
            Socket vs = visitor.Client;
            link.raw = map.kind == "nat";
            // Shutdown, not Close: closing while Pump still reads the visitor resets the connection
            // and drops the answer's tail that is still queued for the visitor.
            link.onClose = () => { try { vs.Shutdown(SocketShutdown.Send); } catch { } };
            link.onData = data =>
            {
                vs.Send(data);
                Print("relayed " + data.Length + " bytes link -> visitor");
            };
            link.Write(ControlString(map, from, map.boundPort));
            Pump(visitor, data => link.Write(data, !link.raw));
            Print("visitor closed: " + from);
            if (map.kind == "recycle" && !link.closed)
            {
                link.onData = null;
                link.onClose = null;
                link.Write(ST<PureConfig>.Obj.heartArray);
                lock (idleLinks)
                {
                    idleLinks.Add(link);
                }
                Print("tunnel link recycled: " + link.user);
                return;
            }
            link.Close();
        }

        private void Pump(TcpClient visitor, Action<byte[]> toLink)
        {
            NetworkStream ns = visitor.GetStream();
            byte[] read = new byte[4096];
            int n;
            try
            {
                while ((n = ns.Read(read, 0, read.Length)) > 0)
                {
                    toLink(read.Take(n).ToArray());
                    Print("relayed " + n + " bytes visitor -> link");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Visitor relay: the VisitorRecieveHelper header names the mapping's port; the visitor's
        /// data (inverted when the header says so) goes on through that mapping's tunnel link, and
        /// the answer comes back as it is (inverted when the header asks for it).
        /// </summary>
        private void ServeRelay(TcpClient c)
        {
            NetworkStream ns = c.GetStream();
            byte[] got = new byte[0];
            byte[] read = new byte[4096];
            List<string> header = null;
            int n;
            while (header == null && (n = ns.Read(read, 0, read.Length)) > 0)
            {
                got = got.Concat(read.Take(n)).ToArray();
                header = ST<VisitorRecieveHelper>.Obj.RebuilConfigItemByReiceveByte(ref got);
            }
            if (header == null || header.Count < 6)
            {
                return;
            }
            bool isUdp = bool.Parse(header[3]), sendEncode = bool.Parse(header[4]), recieveEncode = bool.Parse(header[5]);
            Print("relay visitor for " + header[0] + ":" + header[1] + (isUdp ? " udp" : "") + " from " + c.Client.RemoteEndPoint);
            Mapping map = config.mappings.FirstOrDefault(m => m.boundPort.ToString() == header[1] && (m.kind == "udp") == isUdp);
            TunnelLink link = map == null ? null : TakeIdleLink(map.user);
            if (link == null)
            {
                Print("no mapping or tunnel link online for port " + header[1]);
                return;
            }
            Socket rs = c.Client;
            link.onClose = () => { try { rs.Shutdown(SocketShutdown.Send); } catch { } };
            link.onData = data =>
            {
                if (recieveEncode)
                {
                    ByteDecodeEncode.Encode(ref data);
                }
                rs.Send(data);
                Print("relayed " + data.Length + " bytes link -> relay visitor");
            };
            link.Write(ControlString(map, c.Client.RemoteEndPoint.ToString(), map.boundPort));
            Action<byte[]> up = data =>
            {
                if (sendEncode)
                {
                    ByteDecodeEncode.Encode(ref data);
                }
                link.Write(data);
            };
            if (got.Length > 0)
            {
                up(got);
            }
            Pump(c, up);
            link.Close();
        }

        /// <summary>
        /// Reuse mapping: one link carries every visitor as a session of 8EEA/0DDA frames keyed by
        /// funId; the session's first message carries its control string in operateNum.
        /// </summary>
        private void ServeReuseVisitor(Mapping map, TcpClient visitor, string from)
        {
            TunnelLink link;
            lock (reuseLinks)
            {
                if (!reuseLinks.TryGetValue(map, out link) || link.closed)
                {
                    link = TakeIdleLink(map.user);
                    if (link == null)
                    {
                        Print("no tunnel link online for " + map.user);
                        return;
                    }
                    TunnelLink reuse = link;
                    reuse.onData = data => OnReuseData(reuse, data);
                    reuse.onClose = () => { lock (reuse.sessions) reuse.sessions.Values.ToList().ForEach(v => v.Close()); };
                    reuse.Write(ControlString(map, from, map.boundPort));
                    reuseLinks[map] = reuse;
                    Print("reuse link opened: " + map.user);
                }
            }
            string sid = Guid.NewGuid().ToString("n");
            lock (link.sessions)
            {
                link.sessions[sid] = visitor.Client;
            }
            SendSession(link, sid, ControlText(map, from, map.boundPort), new byte[0]);
            Print("session " + sid + " opened for " + from);
            Pump(visitor, data => SendSession(link, sid, null, data));
            lock (link.sessions)
            {
                link.sessions.Remove(sid);
            }
            SendSession(link, sid, "stop", new byte[0]);
            Print("session " + sid + " stopped by visitor");
        }

        private void SendSession(TunnelLink link, string sid, string operateNum, byte[] data)
        {
            EtyMessage em = new EtyMessage();
            em.funId = sid;
            em.byteContent = data;
            if (operateNum != null)
            {
                em.operateNum = operateNum;
            }
            link.Write(creator.GetSendMessageByEty("0", sendSN++, em));
        }

        private void OnReuseData(TunnelLink link, byte[] data)
        {
            link.frames.AddRange(data);
            foreach (string hex in ST<ProtoDataHelper>.Obj.ProccessEx(ref link.frames))
            {
                EtyBase eb = analyser.GetEtyBaseByHexString(hex);
                if (eb.msgId == "0002")
                {
                    link.Write(creator.GetHeartBag("0", sendSN++));
                    Print("reuse link heartbeat answered: " + link.user);
                    continue;
                }
                EtyMessage em = analyser.GetEtyMessageByEtyBase(eb);
                Socket visitor;
                lock (link.sessions)
                {
                    link.sessions.TryGetValue(em.funId, out visitor);
                }
                if (visitor == null)
                {
                    continue;
                }
                if (em.operateNum == "stop")
                {
                    visitor.Close();
                    Print("session " + em.funId + " stopped by client");
                }
                else if (em.byteContent.Length > 0)
                {
                    visitor.Send(em.byteContent);
                    Print("relayed " + em.byteContent.Length + " bytes session " + em.funId + " -> visitor");
                }
            }
        }

        /// <summary>
        /// p2p rendezvous: records the address each side registers from (SendInitInfo, under the
        /// user of its init info) and answers ConnectServerClient with the address of the side
        /// it names.
        /// </summary>
        private void ListenRendezvous()
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, config.p2pPort));
            Dictionary<string, IPEndPoint> registered = new Dictionary<string, IPEndPoint>();
            UdpMsgHelper udpMsg = new UdpMsgHelper();
            Thread th = new Thread(() =>
            {
                while (!stopped)
                {
                    IPEndPoint from = null;
                    EtyMessage em;
                    try
                    {
                        byte[] datagram = udp.Receive(ref from);
                        if (datagram[0] != 0x6E)
                        {
                            continue;//心跳包
                        }
                        em = udpMsg.GetEtyMessageByBytes(datagram);
                    }
                    catch
                    {
                        if (stopped) break;
                        continue;
                    }
                    if (em.funId == "SendInitInfo")
                    {
                        string user = em.msgContentList[0].Split('|')[0];
                        registered[user] = from;
                        Print("p2p: " + user + " registered from " + from);
                    }
                    else if (em.funId == "ConnectServerClient")
                    {
                        string uid = em.msgContentList[0];
                        EtyMessage ret = new EtyMessage { funId = "ConnectServerClientReturn", operateNum = em.operateNum };
                        IPEndPoint other;
                        if (registered.TryGetValue(uid, out other))
                        {
                            ret.msgContentList.AddRange(new[] { "ok", other.Address.ToString(), other.Port.ToString(), uid });
                        }
                        else
                        {
                            ret.msgContentList.Add(uid + " is not online");
                        }
                        byte[] reply = udpMsg.GetSendMessageByEty("0", 0, ret);
                        udp.Send(reply, reply.Length, from);
                        Print("p2p: " + from + " asks for " + uid + ": " + (other == null ? "not online" : other.ToString()));
                    }
                }
            });
            th.IsBackground = true;
            th.Start();
            stopActions.Add(udp.Close);
        }

        /// <summary>
        /// UDP mapping: each sender gets its own link; datagrams go wrapped in UdpFunctionHelper's
        /// markers.
        /// </summary>
        private int ListenUdp(Mapping map)
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, map.publicPort));
            int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            Dictionary<string, TunnelLink> links = new Dictionary<string, TunnelLink>();
            Thread th = new Thread(() =>
            {
                while (!stopped)
                {
                    IPEndPoint from = null;
                    byte[] datagram;
                    try { datagram = udp.Receive(ref from); } catch { if (stopped) break; continue; }
                    string key = from.ToString();
                    TunnelLink link;
                    if (!links.TryGetValue(key, out link) || link.closed)
                    {
                        link = TakeIdleLink(map.user);
                        if (link == null)
                        {
                            Print("no tunnel link online for " + map.user);
                            continue;
                        }
                        UdpFunctionHelper split = new UdpFunctionHelper();
                        IPEndPoint to = from;
                        link.onData = data =>
                        {
                            foreach (byte[] d in split.RemoveSplit(ref data))
                            {
                                udp.Send(d, d.Length, to);
                                Print("relayed " + d.Length + " bytes udp link -> " + to);
                            }
                        };
                        link.Write(ControlString(map, key, port));
                        links[key] = link;
                        Print("udp visitor " + key + " on " + map.name);
                    }
                    new UdpFunctionHelper().AddSplit(ref datagram);
                    link.Write(datagram);
                    Print("relayed udp datagram " + key + " -> link");
                }
            });
            th.IsBackground = true;
            th.Start();
            stopActions.Add(udp.Close);
            return port;
        }
        #endregion
    }
}
