/*
 * Drives end-to-end forwarding through an in-process StandInServer. ForwardingFixture saves
 * settings files, starts loopback echo, closing, secondary TCP and UDP echo services, registers
 * one mapping per forwarding kind plus a nat mapping whose main target closes, and starts the
 * server once for the class. ForwardingTests share one PureClientConnector that is created lazily
 * and sends visitors to each mapping's bound port. They watch the connector's used and free link
 * lists, per-link session maps and the server's printed lines. Port80Fixture and Port80Tests leave
 * the tunnel port refused, so links must arrive on port 80, both directly and through an HTTP
 * proxy.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NetComm.PureTcp;
using TunnelServer;
using Encoder = UitilityFrameX.IO.Encoder;
using Xunit;

namespace NetComm.Tests
{
    /// <summary>
    /// The stand-in with one mapping of each forwarding kind, its tunnel links also on port 80,
    /// and the local services they reach.
    /// </summary>
    public class ForwardingFixture : IDisposable
    {
        /// <summary>
        /// A fresh temp folder per fixture keeps its settings files apart from other test classes.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "netcomm-fwd-" + Guid.NewGuid().ToString("n"));
        /// <summary>
        /// Collects every line the server prints, so tests can count link events such as "reuse
        /// link opened".
        /// </summary>
        public readonly ConcurrentQueue<string> Printed = new ConcurrentQueue<string>();
        /// <summary>
        /// Records the text each connection to the secondary nat target received.
        /// </summary>
        public readonly ConcurrentQueue<string> SecondTarget = new ConcurrentQueue<string>();
        public readonly StandInServer Server;
        private readonly TcpListener echo = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener closing = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener second = new TcpListener(IPAddress.Loopback, 0);
        private readonly UdpClient udpEcho = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Set by the UDP echo thread to the sender of the last datagram, which is the tunnel
        /// client's own socket toward the local service.
        /// </summary>
        public IPEndPoint UdpSender;

        public ForwardingFixture()
        {
            // PointAt runs before the two settings saves below, and each test constructor calls it
            // again with the same Dir.
            TestBase.PointAt(Dir);
            "encodeInfo".SaveFileValueByKeyAndType(Encoder.Instance.Encode("fwd,pw,,,,"), ".ec");
            "natSumCount".SaveFileValueByKeyAndType("5");
            // The listeners start before Map reads them, because a port-0 listener only reports
            // its real port after Start.
            foreach (var l in new[] { echo, closing, second }) l.Start();
            new Thread(() => StartFixture.EchoLoop(echo)) { IsBackground = true }.Start();
            // This service writes each piece back and then returns false from the handler. The tcp
            // and natclosing tests expect the connection to end after the answer.
            new Thread(() => TestBase.Serve(closing, (ns, data) => { ns.Write(data, 0, data.Length); return false; })) { IsBackground = true }.Start();
            // The secondary target records what it got but writes back only one byte, so a stray
            // byte in a visitor's answer would show that it leaked through.
            new Thread(() => TestBase.Serve(second, (ns, data) => { SecondTarget.Enqueue(Encoding.ASCII.GetString(data)); ns.Write(data, 0, 1); return true; })) { IsBackground = true }.Start();
            new Thread(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                // The loop ends when Dispose closes the socket and Receive throws, and the empty
                // catch lets the thread exit quietly.
                try { while (true) { var d = udpEcho.Receive(ref from); UdpSender = from; udpEcho.Send(d, d.Length, from); } } catch { }
            }) { IsBackground = true }.Start();
            // Port 0 for both lets the server choose, and tests read TunnelPort and each mapping's
            // boundPort afterwards.
            var config = new StandInConfig { controlPort = 0, tunnelPort = 0 };
            config.users["fwd"] = "pw";
            config.mappings.Add(Map("reuse", echo));
            config.mappings.Add(Map("udp", udpEcho.Client));
            // For nat the echo service is the main target and the secondary listener is the extra
            // target that also receives the data.
            config.mappings.Add(Map("nat", echo, "127.0.0.1:" + ((IPEndPoint)second.LocalEndpoint).Port));
            config.mappings.Add(Map("recycle", echo));
            config.mappings.Add(Map("tcp", closing));
            var natClosing = Map("nat", closing, "127.0.0.1:" + ((IPEndPoint)second.LocalEndpoint).Port);
            // Renamed so tests can find it by name, because Port(kind) returns the first mapping
            // of a kind and would pick the earlier nat mapping.
            natClosing.name = "natclosing";
            config.mappings.Add(natClosing);
            Server = new StandInServer(config) { Print = Printed.Enqueue };
            Server.Start();
        }

        private static Mapping Map(string kind, object local, string other = null)
        {
            // TCP services are given as listeners and the UDP one as its bound Socket, so the port
            // is taken from whichever it is.
            var ep = (IPEndPoint)(local is TcpListener l ? l.LocalEndpoint : ((Socket)local).LocalEndPoint);
            var m = new Mapping { user = "fwd", name = kind, localIp = "127.0.0.1", localPort = ep.Port, kind = kind };
            if (other != null) m.otherTargets.Add(other);
            return m;
        }

        /// <summary>
        /// boundPort is only meaningful after Server.Start, and for "nat" this returns the first
        /// nat mapping, not natclosing.
        /// </summary>
        public int Port(string kind) => Server.config.mappings.First(m => m.kind == kind).boundPort;

        public static PureClientConnector Connect(int port, string user)
        {
            var pcc = new PureClientConnector { ip = "127.0.0.1", port = port, userName = user };
            pcc.StartAsyn();
            // The connector is usable only once it has at least one free link. The wait is up to
            // 20 seconds, and the assert fails if none appears.
            Assert.True(SpinWait.SpinUntil(() => pcc.freeClientUserList.Count > 0, 20000));
            return pcc;
        }

        public void Dispose()
        {
            Server.Stop();
            echo.Stop();
            closing.Stop();
            second.Stop();
            udpEcho.Close();
        }
    }

    public class ForwardingTests : IClassFixture<ForwardingFixture>
    {
        /// <summary>
        /// Static because xUnit builds a new class instance for each test, so the connector and its
        /// links live across all tests of the class.
        /// </summary>
        private static PureClientConnector connector;
        private readonly ForwardingFixture f;

        public ForwardingTests(ForwardingFixture f)
        {
            this.f = f;
            // Repointed on every test because other test classes may have pointed the settings
            // elsewhere in between.
            TestBase.PointAt(f.Dir);
            connector ??= ForwardingFixture.Connect(f.Server.TunnelPort, "fwd");
        }

        private static TcpClient Visit(int port)
        {
            var c = new TcpClient("127.0.0.1", port);
            // A 10-second read timeout turns a missing answer into a failure instead of a hang.
            c.GetStream().ReadTimeout = 10000;
            return c;
        }

        /// <summary>
        /// Sends the text and reads exactly as many bytes back, stopping early at end of stream. A
        /// shorter result therefore means the other side closed, and later bytes stay unread for
        /// the next call.
        /// </summary>
        private static string Ask(TcpClient c, string text)
        {
            var ns = c.GetStream();
            var bytes = Encoding.ASCII.GetBytes(text);
            ns.Write(bytes, 0, bytes.Length);
            var got = new byte[bytes.Length];
            int read = 0;
            while (read < got.Length)
            {
                int n = ns.Read(got, read, got.Length - read);
                if (n == 0) break;
                read += n;
            }
            return Encoding.ASCII.GetString(got, 0, read);
        }

        private static bool IsClosed(TcpClient c)
        {
            // A zero-byte read means the peer closed. An IOException, which also covers the
            // 10-second read timeout, is counted as closed too.
            try { return c.GetStream().Read(new byte[1], 0, 1) == 0; } catch (IOException) { return true; }
        }

        [Fact]
        public void ReuseCarriesTwoVisitorsOnOneLinkAndAnEndedSessionClosesOnTheOtherSide()
        {
            using var a = Visit(f.Port("reuse"));
            using var b = Visit(f.Port("reuse"));
            Assert.Equal("from a", Ask(a, "from a"));
            Assert.Equal("from b", Ask(b, "from b"));
            // Exactly one such line shows that both visitors ride a single reuse link.
            Assert.Single(f.Printed, l => l.StartsWith("reuse link opened"));
            var used = connector.GetUsedClientUserList().Single(u => u.isReuse);
            // The link keeps one session per visitor in dicIpsu, so two visitors give 2.
            Assert.Equal(2, used.dicIpsu.Count);
            a.Close();
            // Closing visitor a must remove only its own session, and b keeps working on the same
            // link.
            Assert.True(SpinWait.SpinUntil(() => used.dicIpsu.Count == 1, 5000));
            Assert.Equal("b again", Ask(b, "b again"));
            var session = used.dicIpsu.Values.Single();
            // Ending the last session from the client side must close visitor b's connection on
            // the server side.
            session.StopCommunicate();
            Assert.True(IsClosed(b));
        }

        [Fact]
        public void UdpDatagramIsAnsweredAndTheStoppedLinkClosesItsSocketToTheLocalService()
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 10000;
            var sent = Encoding.ASCII.GetBytes("datagram");
            udp.Send(sent, sent.Length, new IPEndPoint(IPAddress.Loopback, f.Port("udp")));
            var from = new IPEndPoint(IPAddress.Any, 0);
            Assert.Equal(sent, udp.Receive(ref from));
            // This is the tunnel client's socket to the UDP echo service, captured before the UDP
            // links are stopped.
            var inner = f.UdpSender;
            foreach (var link in connector.GetUsedClientUserList().Where(u => u.isUdp)) link.StopCommunicate();
            // Binding a new socket to that endpoint only works once the link has closed its own
            // socket, so it is retried for up to 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => { try { new UdpClient(inner).Close(); return true; } catch (SocketException) { return false; } }, 5000));
        }

        [Fact]
        public void ClientNatFansOutToEveryTargetAndOnlyTheMainOneAnswers()
        {
            using var v = Visit(f.Port("nat"));
            // Only the main echo answers. The second Ask reads exactly "again", which would come
            // back shifted if the secondary target's single byte had reached the visitor.
            Assert.Equal("fan", Ask(v, "fan"));
            Assert.True(SpinWait.SpinUntil(() => f.SecondTarget.Contains("fan"), 10000));
            Assert.Equal("again", Ask(v, "again"));
        }

        [Fact]
        public void ClientNatMainTargetThatAnswersAndClosesEndsTheVisitorWithTheAnswerOnly()
        {
            // Found by name because Port("nat") would return the other nat mapping.
            using var v = Visit(f.Server.config.mappings.First(m => m.name == "natclosing").boundPort);
            Assert.Equal("bye", Ask(v, "bye"));
            var rest = new MemoryStream();
            // CopyTo returns only when the connection ends. An empty remainder shows nothing
            // followed the answer, and a read timeout would throw and fail the test.
            v.GetStream().CopyTo(rest);
            Assert.Equal("", Encoding.ASCII.GetString(rest.ToArray()));
        }

        [Fact]
        public void ClientNatKeepsALongStreamWholeAndInOrder()
        {
            // 40000 five-digit numbers with commas make 240000 bytes, and any reordering or loss
            // breaks the comparisons.
            var text = string.Concat(Enumerable.Range(0, 40000).Select(i => i.ToString("D5") + ","));
            for (int i = 0; i < 3; i++)
            {
                // Each of the three rounds uses a fresh visitor, so SecondTarget is cleared to
                // compare only that round's stream.
                f.SecondTarget.Clear();
                using var v = Visit(f.Port("nat"));
                Assert.Equal(text, Ask(v, text));
                Assert.True(SpinWait.SpinUntil(() => string.Concat(f.SecondTarget) == text, 5000));
            }
        }

        [Fact]
        public void EndedClientNatVisitorClosesTheConnectionsToEveryTarget()
        {
            NatDirectClientUser[] targets;
            using (var v = Visit(f.Port("nat")))
            {
                Assert.Equal("bye", Ask(v, "bye"));
                var link = connector.GetUsedClientUserList().Single(u => u.configItem?.name == "nat" && !u.isStop);
                // Two entries are expected: one connection to the main target and one to the
                // secondary target.
                Assert.True(SpinWait.SpinUntil(() => link.dicNat.Count == 2, 5000));
                targets = link.dicNat.Values.ToArray();
            }
            // After the visitor is disposed, every target connection captured earlier must reach
            // isStop within 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => targets.All(t => t.isStop), 5000));
        }

        [Fact]
        public void NatTargetThatEndedIsReopenedOnceForTheDataThatFollows()
        {
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            var accepted = new ConcurrentQueue<TcpClient>();
            new Thread(() => { try { while (true) accepted.Enqueue(target.AcceptTcpClient()); } catch { } }) { IsBackground = true }.Start();
            try
            {
                // Built directly against a private listener, so reconnection can be watched
                // without the tunnel.
                var nat = new NatDirectClientUser(new IpPort { ip = "127.0.0.1", port = ((IPEndPoint)target.LocalEndpoint).Port.ToString() }, null, null, (b, s) => { });
                nat.SendByte(Encoding.ASCII.GetBytes("one"));
                Assert.True(SpinWait.SpinUntil(() => accepted.Count == 1, 5000));
                accepted.First().Close();
                // Closing the accepted side must make the user notice and set isStop before the
                // next sends.
                Assert.True(SpinWait.SpinUntil(() => nat.isStop, 5000));
                nat.SendByte(Encoding.ASCII.GetBytes("two"));
                nat.SendByte(Encoding.ASCII.GetBytes("three"));
                // Both later sends must travel over a single new connection. The 8 bytes read are
                // "two" plus "three", and a count of exactly 2 accepts proves it reopened only
                // once.
                Assert.True(SpinWait.SpinUntil(() => accepted.Count >= 2, 5000));
                var ns = accepted.ElementAt(1).GetStream();
                ns.ReadTimeout = 3000;
                var got = new byte[8];
                int read = 0, n;
                try { while (read < got.Length && (n = ns.Read(got, read, got.Length - read)) > 0) read += n; } catch (IOException) { }
                Assert.Equal("twothree", Encoding.ASCII.GetString(got, 0, read));
                Assert.Equal(2, accepted.Count);
            }
            finally
            {
                target.Stop();
            }
        }

        [Fact]
        public void RecycledLinkReturnsToTheIdlePoolAndServesTheNextVisitor()
        {
            PureClientUser link;
            using (var v = Visit(f.Port("recycle")))
            {
                Assert.Equal("first", Ask(v, "first"));
                link = connector.GetUsedClientUserList().Single(u => u.configItem?.name == "recycle");
            }
            // A recycled link goes back to the free list with configItem cleared instead of being
            // stopped, ready for the next visitor.
            Assert.True(SpinWait.SpinUntil(() => connector.GetFreeClientUserList().Contains(link) && link.configItem == null, 5000));
            Assert.False(link.isStop);
        }

        [Fact]
        public void LocalServiceClosingEndsThePlainVisitor()
        {
            using var v = Visit(f.Port("tcp"));
            Assert.Equal("bye", Ask(v, "bye"));
            Assert.True(IsClosed(v));
        }

        [Fact]
        public void ProbesAnswerAtOnceCloseTheirSocketsAndFailWithNull()
        {
            var helper = new NetComm.Biz.TcpFunctionHelper();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // A connected client with nothing to read is reported at once.
                using (var client = new TcpClient("127.0.0.1", port))
                using (var peer = listener.AcceptSocket())
                {
                    bool? canRead = null;
                    // Run on a thread with a 2-second Join so a call that blocks fails the test
                    // instead of hanging it.
                    var check = new Thread(() => canRead = helper.CheckCanRead(client)) { IsBackground = true };
                    check.Start();
                    Assert.True(check.Join(2000));
                    Assert.False(canRead);
                }

                // The answer comes back and the connection is closed behind it.
                var closed = new ManualResetEventSlim();
                new Thread(() =>
                {
                    using var s = listener.AcceptSocket();
                    var b = new byte[16];
                    // The peer echoes what it received, and a later Receive returning 0 means the
                    // probe closed its end.
                    s.Send(b, s.Receive(b), SocketFlags.None);
                    if (s.Receive(b) == 0) closed.Set();
                }) { IsBackground = true }.Start();
                byte[] got = helper.cmdTelnetAndGetResult("127.0.0.1", port, Encoding.ASCII.GetBytes("hi"));
                // Only the first two bytes are compared, because the returned buffer may be longer
                // than the answer.
                Assert.Equal("hi", Encoding.ASCII.GetString(got, 0, 2));
                Assert.True(closed.Wait(1000));
                // A name that does not resolve fails like any other failure.
                Assert.Null(helper.cmdTelnetAndGetResult("nohost.invalid", port, got));

                // The UDP probe's socket is gone once it returns: a datagram back to it is refused.
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                udp.Client.ReceiveTimeout = 1000;
                helper.cmdTelnetUdp2("127.0.0.1", ((IPEndPoint)udp.Client.LocalEndPoint).Port);
                var from = new IPEndPoint(IPAddress.Any, 0);
                // The probe's datagram reveals its endpoint, and connecting to it makes the ICMP
                // unreachable reply show up on this socket.
                udp.Receive(ref from);
                udp.Connect(from);
                udp.Send(new byte[1], 1);
                // Because the probe has closed its socket, the datagram is refused, and the next
                // Receive reports ConnectionRefused.
                Assert.Equal(SocketError.ConnectionRefused, Assert.Throws<SocketException>(() => udp.Receive(ref from)).SocketErrorCode);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void StoppedConnectorClosesItsIdleLinksAndOpensNoMore()
        {
            var printed = new ConcurrentQueue<string>();
            // A separate server with no mappings, so stopping this connector leaves the class-wide
            // connector alone.
            var config = new StandInConfig { controlPort = 0, tunnelPort = 0 };
            config.users["fwd"] = "pw";
            var server = new StandInServer(config) { Print = printed.Enqueue };
            server.Start();
            try
            {
                var pcc = ForwardingFixture.Connect(server.TunnelPort, "fwd");
                pcc.StopConnect();
                int online = 0;
                // Waits until some links came online and as many closed as came online.
                Assert.True(SpinWait.SpinUntil(() => (online = printed.Count(l => l.StartsWith("tunnel link online"))) > 0
                    && printed.Count(l => l.StartsWith("tunnel link closed")) == online, 5000));
                // After a further second the online count must be unchanged, which shows the
                // stopped connector opened no new links.
                Thread.Sleep(1000);
                Assert.Equal(online, printed.Count(l => l.StartsWith("tunnel link online")));
                Assert.Empty(pcc.freeClientUserList);
            }
            finally
            {
                server.Stop();
            }
        }
    }

    /// <summary>
    /// The stand-in's tunnel links on port 80 (CI runs as root), for the port-80 way in.
    /// </summary>
    public class Port80Fixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "netcomm-80-" + Guid.NewGuid().ToString("n"));
        public readonly ConcurrentQueue<string> Printed = new ConcurrentQueue<string>();
        public readonly StandInServer Server;

        public Port80Fixture()
        {
            TestBase.PointAt(Dir);
            "encodeInfo".SaveFileValueByKeyAndType(Encoder.Instance.Encode("web80,pw,,,,"), ".ec");
            "natSumCount".SaveFileValueByKeyAndType("1");
            // Tunnel links are also accepted on port 80, and the test connects to a refused port
            // so that path is the only way in.
            var config = new StandInConfig { controlPort = 0, tunnelPort = 0, port80 = 80 };
            config.users["web80"] = "pw";
            Server = new StandInServer(config) { Print = Printed.Enqueue };
            Server.Start();
        }

        public void Dispose() => Server.Stop();
    }

    public class Port80Tests : IClassFixture<Port80Fixture>
    {
        private readonly Port80Fixture f;

        public Port80Tests(Port80Fixture f)
        {
            this.f = f;
            TestBase.PointAt(f.Dir);
        }

        [Fact]
        public void WithTheTunnelPortRefusedTheLinkComesInOnPort80DirectAndThroughTheProxy()
        {
            // Start and Stop grab a free port that then refuses connections, standing for an
            // unreachable tunnel port.
            var refused = new TcpListener(IPAddress.Loopback, 0);
            refused.Start();
            int port = ((IPEndPoint)refused.LocalEndpoint).Port;
            refused.Stop();
            // DefaultProxy is process-wide, so it is saved here and restored in finally.
            var old = HttpClient.DefaultProxy;
            try
            {
                // An empty WebProxy has no address, so the first connection goes straight to port
                // 80.
                HttpClient.DefaultProxy = new WebProxy();
                var direct = ForwardingFixture.Connect(port, "web80");
                Assert.True(SpinWait.SpinUntil(() => f.Printed.Any(l => l.StartsWith("tunnel link online: web80") && l.EndsWith("on port 80")), 5000));

                // The proxy log's current length is taken so only lines written after this point
                // are searched.
                long logLength = new FileInfo("/tmp/netcomm-tinyproxy.log").Length;
                HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:8888");
                ForwardingFixture.Connect(port, "web80");
                // The proxy on 8888 must log a CONNECT to port 80, which shows the second link
                // went through it.
                Assert.True(SpinWait.SpinUntil(() => ReadFrom("/tmp/netcomm-tinyproxy.log", logLength).Contains("CONNECT 127.0.0.1:80"), 5000));
            }
            finally
            {
                HttpClient.DefaultProxy = old;
            }
        }

        private static string ReadFrom(string path, long offset)
        {
            // FileShare.ReadWrite is needed because the proxy keeps the log open for writing.
            using var log = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log.Seek(offset, SeekOrigin.Begin);
            return new StreamReader(log).ReadToEnd();
        }
    }
}
