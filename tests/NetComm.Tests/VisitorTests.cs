/*
 * Tests the visitor side. Each Nat123VisitorEty added to a Nat123VisitorConfig listens on its
 * realIP and port, and relays through the server's RelayPort to a local service of user vis.
 * VisitorFixture starts the local services and the server once and logs a tunnel client in as vis.
 * Each test uses its own 127.0.0.x address, so entries left listening by one test do not clash
 * with another's on the same port. WhenStarted turns an entry's head message into a semaphore for
 * tests that must wait for the entry to finish opening.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using nat123client;
using NetComm.Nat123Visitor;
using NetComm.PureTcp;
using TunnelServer;
using Xunit;
using Encoder = UitilityFrameX.IO.Encoder;

namespace NetComm.Tests
{
    /// <summary>
    /// The stand-in with its visitor relay, a tunnel client logged in as the mappings' user, and
    /// the local services: TCP and UDP echo on one public port number, a silent FTP control port,
    /// a mapping to a closed port, and the game's 56112.
    /// </summary>
    public class VisitorFixture : IDisposable
    {
        /// <summary>
        /// Before anything starts, the constructor stores the encoded login for vis and a
        /// natSumCount in this folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "netcomm-vis-" + Guid.NewGuid().ToString("n"));
        public readonly StandInServer Server;
        /// <summary>
        /// The public ports the server's mappings use, plus DeadPort, the port bound for a mapping
        /// whose local port has nothing listening.
        /// </summary>
        public readonly int EchoPort, FtpPort, FtpDataPort, DeadPort;
        private readonly TcpListener echo = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener ftp = new TcpListener(IPAddress.Loopback, 0);
        private readonly UdpClient udpEcho = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public VisitorFixture()
        {
            TestBase.PointAt(Dir);
            "encodeInfo".SaveFileValueByKeyAndType(Encoder.Instance.Encode("vis,pw,,,,"), ".ec");
            "natSumCount".SaveFileValueByKeyAndType("5");
            echo.Start();
            ftp.Start();
            new Thread(() => StartFixture.EchoLoop(echo)) { IsBackground = true }.Start();
            // FreePort reserves nothing: it returns a port that was free a moment ago. The FTP
            // test expects a visitor entry to open this port.
            FtpDataPort = FreePort();
            var passive = Encoding.ASCII.GetBytes(string.Format("227 Entering Passive Mode (127,0,0,3,{0},{1}).\r\n", FtpDataPort / 256, FtpDataPort % 256));
            // Answers every chunk it receives with that passive reply.
            new Thread(() => TestBase.Serve(ftp, (ns, data) => { ns.Write(passive, 0, passive.Length); return true; })) { IsBackground = true }.Start();
            new Thread(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                // Echoes each datagram back to its sender until Dispose closes the socket, which
                // makes Receive throw and ends the loop.
                try { while (true) { var d = udpEcho.Receive(ref from); udpEcho.Send(d, d.Length, from); } } catch { }
            }) { IsBackground = true }.Start();
            EchoPort = FreePort();
            FtpPort = FreePort();
            int udpEchoPort = ((IPEndPoint)udpEcho.Client.LocalEndPoint).Port;
            var config = new StandInConfig { controlPort = 0, tunnelPort = 0, relayPort = 0 };
            config.users["vis"] = "pw";
            // The TCP and UDP echo mappings share EchoPort as their public port, so one entry on
            // that port serves both kinds.
            config.mappings.Add(new Mapping { user = "vis", name = "echo", localIp = "127.0.0.1", localPort = ((IPEndPoint)echo.LocalEndpoint).Port, publicPort = EchoPort });
            config.mappings.Add(new Mapping { user = "vis", name = "uecho", localIp = "127.0.0.1", localPort = udpEchoPort, publicPort = EchoPort, kind = "udp" });
            config.mappings.Add(new Mapping { user = "vis", name = "ftp", localIp = "127.0.0.1", localPort = ((IPEndPoint)ftp.LocalEndpoint).Port, publicPort = FtpPort });
            // No publicPort is given, so the server picks one; it is read back from boundPort
            // below.
            config.mappings.Add(new Mapping { user = "vis", name = "dead", localIp = "127.0.0.1", localPort = FreePort() });
            // The game mapping uses the fixed public port 56112, which the game test relays
            // through.
            config.mappings.Add(new Mapping { user = "vis", name = "game", localIp = "127.0.0.1", localPort = udpEchoPort, publicPort = 56112, kind = "udp" });
            Server = new StandInServer(config);
            Server.Print = _ => { };
            Server.Start();
            DeadPort = config.mappings.Single(m => m.name == "dead").boundPort;
            // Logs a tunnel client in as vis so the server can reach the local services.
            ForwardingFixture.Connect(Server.TunnelPort, "vis");
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Builds an entry at realIP and port that reaches site vis through the server's relay port
        /// on loopback; AddItem starts it.
        /// </summary>
        public Nat123VisitorEty Entry(string realIP, int port) => new Nat123VisitorEty
        {
            site = "vis", port = port.ToString(), realIP = realIP, cnameServer = "127.0.0.1", cnameServerPort = Server.RelayPort.ToString()
        };

        public void Dispose()
        {
            Server.Stop();
            echo.Stop();
            ftp.Stop();
            udpEcho.Close();
        }
    }

    public class VisitorTests : IClassFixture<VisitorFixture>
    {
        private readonly VisitorFixture f;

        public VisitorTests(VisitorFixture f)
        {
            this.f = f;
            TestBase.PointAt(f.Dir);
        }

        private static TcpClient ConnectWhenListening(string ip, int port)
        {
            TcpClient c = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // Retries refused connections for up to 10 seconds, until the entry's listener is
                // up.
                try { c = new TcpClient(ip, port); return true; } catch (SocketException) { return false; }
            }, 10000));
            c.GetStream().ReadTimeout = 10000;
            return c;
        }

        private static string Read(TcpClient c, int count)
        {
            var got = new byte[count];
            int read = 0, n;
            while (read < count && (n = c.GetStream().Read(got, read, count - read)) > 0) read += n;
            return Encoding.UTF8.GetString(got, 0, read);
        }

        [Fact]
        public void TcpAndUdpClientsOnTheEntryReachTheLocalServiceThroughTheRelay()
        {
            new Nat123VisitorConfig().AddItem("vis:" + f.EchoPort, f.Entry("127.0.0.2", f.EchoPort));
            using var tcp = ConnectWhenListening("127.0.0.2", f.EchoPort);
            tcp.GetStream().Write(Encoding.ASCII.GetBytes("tcp hello"));
            Assert.Equal("tcp hello", Read(tcp, 9));

            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 10000;
            udp.Send(Encoding.ASCII.GetBytes("udp hello"), 9, new IPEndPoint(IPAddress.Parse("127.0.0.2"), f.EchoPort));
            var from = new IPEndPoint(IPAddress.Any, 0);
            Assert.Equal("udp hello", Encoding.ASCII.GetString(udp.Receive(ref from)));
        }

        private static string UdpEcho(UdpClient udp, string ip, int port, string text)
        {
            udp.Send(Encoding.ASCII.GetBytes(text), text.Length, new IPEndPoint(IPAddress.Parse(ip), port));
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.ASCII.GetString(udp.Receive(ref from));
        }

        /// <summary>Released each time a Start of the entry (or of its LAN copy) has finished opening.</summary>
        private static SemaphoreSlim WhenStarted(Nat123VisitorEty entry)
        {
            var started = new SemaphoreSlim(0);
            entry.visitServer.SetHeadMsgText = m => { if (m.Contains("tcp已打开")) started.Release(); };
            return started;
        }

        [Fact]
        public void TwoUdpClientsOfOneEntryEachGetTheirOwnAnswer()
        {
            var entry = f.Entry("127.0.0.26", f.EchoPort);
            var started = WhenStarted(entry); // the UDP socket opens after the TCP listener
            new Nat123VisitorConfig().AddItem("vis:" + f.EchoPort, entry);
            // UDP datagrams sent before the socket opens would be lost, so the test waits for the
            // open message first.
            Assert.True(started.Wait(10000));
            using var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var b = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            a.Client.ReceiveTimeout = b.Client.ReceiveTimeout = 10000;
            var to = new IPEndPoint(IPAddress.Parse("127.0.0.26"), f.EchoPort);
            a.Send(Encoding.ASCII.GetBytes("from a"), 6, to);
            b.Send(Encoding.ASCII.GetBytes("from b"), 6, to);
            var from = new IPEndPoint(IPAddress.Any, 0);
            // Each client gets back only its own text, so the entry keeps replies apart by sender.
            Assert.Equal("from a", Encoding.ASCII.GetString(a.Receive(ref from)));
            Assert.Equal("from b", Encoding.ASCII.GetString(b.Receive(ref from)));
        }

        [Fact]
        public void StoppedEntryListensAgainWhenStartedAndAnswersItsUdpClient()
        {
            var entry = f.Entry("127.0.0.21", f.EchoPort);
            var started = WhenStarted(entry);
            new Nat123VisitorConfig().AddItem("vis:" + f.EchoPort, entry);
            Assert.True(started.Wait(10000));
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 10000;
            Assert.Equal("udp 1", UdpEcho(udp, "127.0.0.21", f.EchoPort, "udp 1"));

            // Stop and then Start on the same entry: new TCP connections and the UDP client from
            // before must both work again.
            entry.visitServer.Stop();
            entry.visitServer.Start();
            using var tcp = ConnectWhenListening("127.0.0.21", f.EchoPort);
            tcp.GetStream().Write(Encoding.ASCII.GetBytes("again"));
            Assert.Equal("again", Read(tcp, 5));
            Assert.Equal("udp 2", UdpEcho(udp, "127.0.0.21", f.EchoPort, "udp 2"));
        }

        [Fact]
        public void EntryMovedToAnotherAddressReleasesTheOldOne()
        {
            var config = new Nat123VisitorConfig();
            var entry = f.Entry("127.0.0.22", f.EchoPort);
            var started = WhenStarted(entry);
            config.AddItem("vis:" + f.EchoPort, entry);
            Assert.True(started.Wait(10000));

            // Re-adding the same key with a new realIP moves the entry, and started is released
            // again by the new start.
            entry.realIP = "127.0.0.23";
            config.AddItem("vis:" + f.EchoPort, entry);
            Assert.True(started.Wait(10000));
            using var tcp = ConnectWhenListening("127.0.0.23", f.EchoPort);
            tcp.GetStream().Write(Encoding.ASCII.GetBytes("moved"));
            Assert.Equal("moved", Read(tcp, 5));
            // The old address refuses TCP and its UDP port can be bound again, so both sockets
            // were released.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.22", f.EchoPort));
            new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.22"), f.EchoPort)).Close();
        }

        [Fact]
        public void RemovedEntryReleasesItsLanCopyToo()
        {
            // With isCanLanVisit set, a second copy of the entry listens on lanIp, so two started
            // signals are waited for, one per copy.
            var config = new Nat123VisitorConfig { lanIp = "127.0.0.24" };
            var entry = f.Entry("127.0.0.25", f.EchoPort);
            entry.isCanLanVisit = true;
            var started = WhenStarted(entry);
            config.AddItem("vis:" + f.EchoPort, entry);
            Assert.True(started.Wait(10000) && started.Wait(10000));
            ConnectWhenListening("127.0.0.24", f.EchoPort).Close();

            config.RemoveItem("vis:" + f.EchoPort);
            // Removing the key empties dicSitePort2Nat123VisitorConfigList2 and closes both
            // copies' listeners.
            Assert.Empty(config.dicSitePort2Nat123VisitorConfigList2);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.24", f.EchoPort));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.25", f.EchoPort));
        }

        [Fact]
        public void SavedEntryListensAgainAfterARestart()
        {
            var before = new Nat123VisitorConfig();
            var entry = f.Entry("127.0.0.6", f.EchoPort);
            before.AddItem("vis:" + f.EchoPort, entry);
            ConnectWhenListening("127.0.0.6", f.EchoPort).Close();
            // Stopping frees the address, so RestoreVisitorEntries, given a new config, must start
            // the saved entry again.
            entry.visitServer.Stop();

            MainService.RestoreVisitorEntries(new Nat123VisitorConfig());
            using var tcp = ConnectWhenListening("127.0.0.6", f.EchoPort);
            tcp.GetStream().Write(Encoding.ASCII.GetBytes("restored"));
            Assert.Equal("restored", Read(tcp, 8));
        }

        [Fact]
        public void ServerSideErrorShowsTheErrorPage()
        {
            var entry = f.Entry("127.0.0.7", f.DeadPort);
            entry.visitServer.SetHeadMsgText = _ => { };
            new Nat123VisitorConfig().AddItem("vis:" + f.DeadPort, entry);
            using var tcp = ConnectWhenListening("127.0.0.7", f.DeadPort);
            // The mapped local port has no listener, so the entry answers with an HTML error page
            // in an HTTP 200 reply.
            var page = Read(tcp, 200);
            Assert.StartsWith("HTTP/1.1 200 OK\r\n\r\n<!DOCTYPE html", page);
        }

        [Fact]
        public void FtpPassiveReplyPointsAtTheEntryAndItsDataPortListens()
        {
            new Nat123VisitorConfig().AddItem("vis:" + f.FtpPort, f.Entry("127.0.0.5", f.FtpPort));
            using var control = ConnectWhenListening("127.0.0.5", f.FtpPort);
            control.GetStream().Write(Encoding.ASCII.GetBytes("PASV\r\n"));
            var expected = string.Format("227 Entering Passive Mode (127,0,0,5,{0},{1}).", f.FtpDataPort / 256, f.FtpDataPort % 256);
            Assert.Equal(expected, Read(control, expected.Length));
            ConnectWhenListening("127.0.0.5", f.FtpDataPort).Close();
        }

        [Fact]
        public void GamePort6112PacketIsRelayedThroughTheServersPort56112()
        {
            // The test binds local port 6112, and the entry for port 6112 also listens on 56112.
            using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6112));
            game.Client.ReceiveTimeout = 10000;
            new Nat123VisitorConfig().AddItem("vis:6112", f.Entry("127.0.0.4", 6112));
            ConnectWhenListening("127.0.0.4", 56112).Close();
            var packet = Encoding.ASCII.GetBytes("game packet");
            var connector = new IPEndPoint(IPAddress.Parse("127.0.0.4"), 5119);
            var from = new IPEndPoint(IPAddress.Any, 0);
            // Keeps resending until an echo arrives, since the relay path may not be ready at
            // first; the reply must come from the connector's address.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                game.Send(packet, packet.Length, connector);
                try { return game.Receive(ref from).SequenceEqual(packet); } catch (SocketException) { return false; }
            }, 15000));
            Assert.Equal(connector.Address, from.Address);
        }

        [Fact]
        public void P2pPacketsAreKeptUntilAckedAndResentOnRequest()
        {
            // Built with no running relay, so only the user's packet bookkeeping is exercised.
            var user = new Nat123VisitorSrcUser(new SocketBuffer { EndPoint = new IPEndPoint(IPAddress.Loopback, 1) }, new IpPort(), new Nat123VisitorEty());
            for (int i = 1; i <= 5; i++) user.AddPacket(i, new[] { (byte)i });
            // An ack with false drops only that packet, while an ack with true drops every packet
            // up to it, so only 5 remains.
            user.RecieveAck(2, false);
            Assert.Null(user.GetPacket(2));
            Assert.NotNull(user.GetPacket(1));
            user.RecieveAck(4, true);
            Assert.Equal(new[] { 5 }, user.dicSendPacketIndex2Bytes.Keys);

            // The static resend function is shared by all users, so it is swapped for one that
            // records the entry and restored in finally.
            var old = Nat123VisitorSrcUser.ProccessIpPortItem4p2pFunc;
            Nat123VisitorEty4p2p resent = null;
            Nat123VisitorSrcUser.ProccessIpPortItem4p2pFunc = ety => { resent = ety; return true; };
            try
            {
                user.data4VistorReSendReq(5);
                // Packet 3 has already been acked and is not resent, so the recorded entry is
                // still the resend of packet 5 with its data.
                user.data4VistorReSendReq(3);
            }
            finally
            {
                Nat123VisitorSrcUser.ProccessIpPortItem4p2pFunc = old;
            }
            Assert.Equal(5, resent.packetIndexSend);
            Assert.Equal(new byte[] { 5 }, resent.byteRecieve);
        }
    }
}
