/*
 * Tests the peer-to-peer path between a visitor and a provider. One test runs the whole thing over
 * loopback. Others cover the visitor falling back to the relay when acknowledgements stall, the
 * provider forwarding packets in order under load, and the checks that skip p2p. The rest cover
 * the UDP client's registration and request/reply handling, and the removal of stopped connections
 * from the connection map. Some tests replace static hooks and the static p2pFailList on
 * Nat123VisitorSrcUser, so each restores them in a finally block. Settings are written with
 * SaveFileValueByKeyAndType before any component starts. Results are read from printed lines,
 * status callbacks, raw sockets and private fields reached by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using NetComm.Biz;
using NetComm.PureTcp;
using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NetComm.Nat123Visitor;
using TunnelServer;
using UdpCenter.UdpLibVisitor;
using Xunit;
using Encoder = UitilityFrameX.IO.Encoder;

namespace NetComm.Tests
{
    public class P2pTests : TestBase
    {
        [Fact]
        public void VisitorReachesTheProvidersServiceOverP2pWithOnlyRendezvousOnTheServer()
        {
            "webSite".SaveFileValueByKeyAndType("127.0.0.1");
            "p2p.127.0.0.1".SaveFileValueByKeyAndType("127.0.0.1");
            "encodeInfo".SaveFileValueByKeyAndType(Encoder.Instance.Encode("peer,pw,,,,"), ".ec");
            var service = new TcpListener(IPAddress.Parse("127.0.0.9"), 0);
            service.Start();
            // A background thread, so a stuck echo loop does not keep the test process alive.
            new Thread(() => StartFixture.EchoLoop(service)) { IsBackground = true }.Start();
            int port = ((IPEndPoint)service.LocalEndpoint).Port;
            // A concurrent queue, because the server's Print callback can run on threads other
            // than the test's.
            var printed = new ConcurrentQueue<string>();
            var config = new StandInConfig { controlPort = 0, tunnelPort = 0, relayPort = 0, p2pPort = 54 };
            var server = new StandInServer(config) { Print = printed.Enqueue };
            server.Start();
            try
            {
                new UdpVisitorLib().Start();
                // Registration happens asynchronously after the UDP visitor lib starts, so the
                // printed lines are polled for up to 10 s before the entry is added.
                Assert.True(SpinWait.SpinUntil(() => printed.Any(l => l.StartsWith("p2p: peer registered")), 10000));
                // The test later connects to realIP:port and expects the echo service at
                // inIp:port. cnameServerPort points at the server's relay port.
                var entry = new Nat123VisitorEty { site = "peer", port = port.ToString(), realIP = "127.0.0.10", uid = "peer", inIp = "127.0.0.9", cnameServer = "127.0.0.1", cnameServerPort = server.RelayPort.ToString() };
                new Nat123VisitorConfig().AddItem("peer:" + port, entry);
                // The listener for the new item comes up asynchronously. A SocketException means
                // it is not accepting yet, so connecting is retried for up to 10 s.
                Assert.True(SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.10", port).Close(); return true; } catch (SocketException) { return false; } }, 10000));

                using var visitor = new TcpClient("127.0.0.10", port);
                var ns = visitor.GetStream();
                // The 30 s timeout makes a stalled path fail the read instead of hanging the test.
                ns.ReadTimeout = 30000;
                // Round 0 sends 3000 'a' bytes and round 1 sends 3000 'b' bytes, so an echo of
                // stale data from the first round fails the second.
                for (int i = 0; i < 2; i++)
                {
                    var sent = Encoding.ASCII.GetBytes(new string((char)('a' + i), 3000));
                    ns.Write(sent, 0, sent.Length);
                    var got = new byte[sent.Length];
                    int read = 0;
                    while (read < got.Length) read += ns.Read(got, read, got.Length - read);
                    Assert.Equal(sent, got);
                }
                // The rendezvous must have been asked for the provider, and no line may show data
                // going through the relay.
                Assert.Contains(printed, l => l.Contains("asks for peer"));
                Assert.DoesNotContain(printed, l => l.StartsWith("relay") || l.StartsWith("relayed"));
            }
            finally
            {
                // Stopped in finally so a failed assertion does not leave the server or the
                // listener holding ports.
                server.Stop();
                service.Stop();
            }
        }

        /// <summary>
        /// Permits p2p but starves every send of acknowledgements until the visitor switches to
        /// relay mode. After that, all letters sent so far, and those sent later, must reach the
        /// relay in order after the visitor header.
        /// </summary>
        [Fact]
        public void AckTimeoutReplaysEverySentPacketThroughTheRelayBeforeNewData()
        {
            // relay plays the relay server. The local pair only produces the connected socket
            // accepted, which the user object takes as its local side.
            var relay = new TcpListener(IPAddress.Loopback, 0);
            var local = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            local.Start();
            using var visitor = new TcpClient("127.0.0.1", ((IPEndPoint)local.LocalEndpoint).Port);
            using var accepted = local.AcceptTcpClient();
            var entry = new Nat123VisitorEty { site = "peer", port = "1", realIP = "127.0.0.11", uid = "peer", cnameServer = "127.0.0.1", cnameServerPort = ((IPEndPoint)relay.LocalEndpoint).Port.ToString() };
            var switched = new ManualResetEventSlim();
            // The status callback signals the switch by matching the relay-mode message text.
            entry.visitServer.SetHeadMsgText = m => { if (m.Contains("已切换到转发模式")) switched.Set(); };
            Nat123VisitorSrcUser.p2pFailList.Add(entry.realIP);
            // Both hooks are static and shared with other tests. The old values are kept and put
            // back in finally, and meanwhile both report success without touching the network.
            var oldCheck = Nat123VisitorSrcUser.CheckIsCanP2pFunc;
            var oldSend = Nat123VisitorSrcUser.ProccessIpPortItem4p2pFunc;
            Nat123VisitorSrcUser.CheckIsCanP2pFunc = e => true;
            Nat123VisitorSrcUser.ProccessIpPortItem4p2pFunc = e => true;
            var sent = "";
            try
            {
                var user = new Nat123VisitorSrcUser(new IpPort { ip = "127.0.0.1", port = entry.cnameServerPort, isMain = "true" }, accepted, entry);
                // Every unacknowledged send then waits, as with a full window, while the fallback comes due.
                user.maxPacketWaitConfirmCount = 0;
                // after only counts iterations that end with switched set, so at least one more
                // letter is sent after the switch is seen. The 26-letter cap keeps the letters
                // within 'a'..'z' and ends the loop if the switch never happens.
                for (int after = 0; after < 2 && sent.Length < 26; after += switched.IsSet ? 1 : 0)
                {
                    var c = (char)('a' + sent.Length);
                    user.Communicate(null, false, false, new[] { (byte)c }, 1);
                    sent += c;
                }
                Assert.True(switched.IsSet);

                // The user connected to the relay during the fallback, and the listener holds that
                // connection until it is accepted here.
                using var relayed = relay.AcceptTcpClient();
                relayed.ReceiveTimeout = 5000;
                // The header is rebuilt from the same entry fields only to learn its length, which
                // is then skipped.
                var header = ST<VisitorRecieveHelper>.Obj.CreateVisitorByte(entry.site, entry.port, entry.realIP, false, true, false);
                var got = new byte[header.Length + sent.Length];
                int read = 0, n;
                // Reading stops at the expected length, at end of stream, or when the 5 s timeout
                // raises IOException. A short replay therefore shows up as a wrong string rather
                // than a hang.
                try { while (read < got.Length && (n = relayed.GetStream().Read(got, read, got.Length - read)) > 0) read += n; } catch (System.IO.IOException) { }
                // Math.Max covers the case where fewer bytes than the header arrived, which leaves
                // the data empty.
                var data = got.Skip(header.Length).Take(Math.Max(0, read - header.Length)).ToArray();
                // The same Encode transform is applied to the relayed bytes to get the plain
                // letters back.
                NetComm.Biz.ByteDecodeEncode.Encode(ref data);
                // Matching the whole string shows every letter arrived, each once, in send order,
                // including those sent before the switch.
                Assert.Equal(sent, Encoding.ASCII.GetString(data));
                user.StopCommunicate();
            }
            finally
            {
                Nat123VisitorSrcUser.CheckIsCanP2pFunc = oldCheck;
                Nat123VisitorSrcUser.ProccessIpPortItem4p2pFunc = oldSend;
                Nat123VisitorSrcUser.p2pFailList.Remove(entry.realIP);
                relay.Stop();
                local.Stop();
            }
        }

        /// <summary>
        /// A background thread feeds 50000 one-byte packets with indexes 1..50000 while this thread
        /// keeps running the forwarding check. Passing requires every index to be forwarded and no
        /// packet left buffered.
        /// </summary>
        [Fact]
        public void ProviderForwardsEveryP2pPacketWhileMoreArrive()
        {
            // isStop keeps the check from queueing itself again: this test runs it in a loop.
            var link = new PureClientUser { isP2p = true, isStop = true, SendEtyFunc = em => true };
            const int count = 50000;
            // Indexes start at 1, so a complete run leaves GetHasSendIndex equal to count.
            var arrive = new Thread(() => { for (int i = 1; i <= count; i++) link.SendByte2ObjectServerP2p(new byte[] { 1 }, "ToClient", i); });
            arrive.Start();
            // The 20 s deadline ends the loop if forwarding stalls, so the assertion below fails
            // instead of the test hanging.
            var end = DateTime.Now.AddSeconds(20);
            while (link.GetHasSendIndex() < count && DateTime.Now < end) link.CheckPacketAndSend2Object();
            // Joined before asserting, so that every packet has been handed over.
            arrive.Join();
            Assert.Equal(count, link.GetHasSendIndex());
            // An empty dictionary means nothing waits for a missing earlier index.
            Assert.Empty(link.dicRecPacketIndex2Bytes);
        }

        /// <summary>
        /// Covers two entries. One has no uid, and the p2p check refuses it with the relay-server
        /// status. The other prefers the relay, and ProccessIpPortItem4p2p returns false with the
        /// relay-preferred status.
        /// </summary>
        [Fact]
        public void EntryWithoutProviderOrPreferringTheRelayDoesNotTryP2p()
        {
            var lib = new UdpVisitorLib();
            var status = new ConcurrentQueue<string>();
            var entry = new Nat123VisitorEty { cnameServer = "127.0.0.1" };
            entry.visitServer.SetHeadMsgText = status.Enqueue;
            var ety = new Nat123VisitorEty4p2p { baseEty = entry };
            Assert.False(lib.CheckIsCanP2pFunc(ety));
            Assert.Contains(status, s => s.Contains("已切换到转发服务器"));

            entry.proxyFirst = true;
            entry.uid = "peer";
            var old = Nat123VisitorSrcUser.CheckIsCanP2pFunc;
            // Reaching the p2p check raises an exception carrying "p2p tried". The old hook is
            // restored in finally.
            Nat123VisitorSrcUser.CheckIsCanP2pFunc = e => throw new InvalidOperationException("p2p tried");
            try
            {
                var user = new Nat123VisitorSrcUser(new SocketBuffer { EndPoint = new IPEndPoint(IPAddress.Loopback, 1) }, new IpPort(), entry);
                Assert.False(user.ProccessIpPortItem4p2p(new byte[] { 1 }, new IpPort()));
            }
            finally
            {
                Nat123VisitorSrcUser.CheckIsCanP2pFunc = old;
            }
            Assert.Contains(status, s => s.Contains("优先使用了转发模式"));
        }

        /// <summary>A started p2p client whose rendezvous server is 127.0.0.1:serverPort.</summary>
        private static UdpCenter.MyUdpClient StartClient(int serverPort, bool isVisitor)
        {
            "webSite".SaveFileValueByKeyAndType("127.0.0.1");
            "p2p.127.0.0.1".SaveFileValueByKeyAndType("127.0.0.1");
            // port is the serverPort the caller passes, the port of its server socket.
            var client = new UdpCenter.MyUdpClient { isVisitor = isVisitor, port = serverPort };
            client.Start();
            return client;
        }

        /// <summary>
        /// The local port of a bound socket, used to address the loopback sockets in these tests.
        /// </summary>
        private static int PortOf(Socket s) => ((IPEndPoint)s.LocalEndPoint).Port;

        /// <summary>
        /// device plays a device talking to the client's own socket. Registration 8100 with content
        /// "42" must be answered under the same id with content starting 0001. A later 8200 request
        /// must be answered as 8001 from device number "42".
        /// </summary>
        [Fact]
        public void RegistrationIsAnsweredAndTheAssignedDeviceNumberIsKept()
        {
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            device.Client.ReceiveTimeout = 5000;
            var client = StartClient(PortOf(server.Client), false);
            var to = new IPEndPoint(IPAddress.Loopback, PortOf(client.mySocket));
            // Parses each datagram after unwrapping it with Proccess4Udp, skips other message ids,
            // and returns the first match. A receive waiting past the socket's 5 s timeout throws.
            Func<string, EtyBase> answer = msgId =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                for (var sw = System.Diagnostics.Stopwatch.StartNew(); sw.ElapsedMilliseconds < 5000;)
                {
                    var eb = ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(ST<ProtoDataHelper>.Obj.Proccess4Udp(device.Receive(ref from)));
                    if (eb.msgId == msgId) return eb;
                }
                return null;
            };
            var creator = new TcpMessageCreator();
            var register = creator.GetSendMessageByParam("0", 1, new byte[] { 0x81, 0x00 }, Encoding.ASCII.GetBytes("42"));
            device.Send(register, register.Length, to);
            // The ?. turns a missing answer into a failed assertion on null.
            Assert.StartsWith("0001", answer("8100")?.msgContent);

            var ask = creator.GetSendMessageByParam("0", 2, new byte[] { 0x82, 0x00 }, null);
            device.Send(ask, ask.Length, to);
            Assert.Equal("42", answer("8001")?.devNum);
        }

        /// <summary>
        /// Raw bytes must arrive at the server unchanged. Then both request forms, blocking and
        /// callback, must get their reply and leave no handler subscribed to the private
        /// OnRecieveMsg delegate.
        /// </summary>
        [Fact]
        public void MessagesReachTheServerAndRequestsLeaveNoReceiveHandlerBehind()
        {
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            server.Client.ReceiveTimeout = 5000;
            var client = StartClient(PortOf(server.Client), true);
            var from = new IPEndPoint(IPAddress.Any, 0);
            client.SendByte(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, server.Receive(ref from));

            var field = typeof(UdpCenter.MyUdpClient).GetField("OnRecieveMsg", BindingFlags.NonPublic | BindingFlags.Instance);
            // Counts the subscribers of the private delegate field. A null field counts as 0.
            Func<int> handlers = () => ((Delegate)field.GetValue(client))?.GetInvocationList().Length ?? 0;
            // Each request is answered, once it reached the server, the way the receive path hands on an answer.
            Func<EtyMessage, EtyMessage> answer = ask =>
            {
                Assert.Equal(ask.funId, ST<UdpMsgHelper>.Obj.GetEtyMessageByBytes(server.Receive(ref from)).funId);
                // The reply carries the request's operateNum and funId plus "Return". Getting the
                // same object back shows that the client paired it with the request.
                var reply = new EtyMessage { funId = ask.funId + "Return", operateNum = ask.operateNum };
                client.InvokeOnRecieveMsg(reply);
                return reply;
            };

            var ask1 = new EtyMessage { funId = "ask" };
            // Task.Run, because the blocking call waits for a reply that answer delivers from this
            // thread.
            var pending = Task.Run(() => client.SendMessageAndGetResult(ask1, 5000));
            Assert.Same(answer(ask1), pending.Result);
            Assert.Equal(0, handlers());

            var ask2 = new EtyMessage { funId = "ask" };
            EtyMessage got = null;
            // The callback form returns at once, and got is set when the reply arrives.
            client.SendMessageAndGetResult(ask2, m => got = m);
            var reply2 = answer(ask2);
            Assert.True(WaitUntil(() => got != null, 5000));
            Assert.Same(reply2, got);
            Assert.Equal(0, handlers());
        }

        /// <summary>
        /// Each opened connection adds one entry to the private connectId2User2 map. Stopping it,
        /// directly or by a data4p2p2VisitorStop message carrying its guid, must remove the entry.
        /// </summary>
        [Fact]
        public void StoppedP2pConnectionsLeaveTheConnectionMap()
        {
            var lib = new UdpVisitorLib();
            var map = (System.Collections.IDictionary)typeof(UdpVisitorLib).GetField("connectId2User2", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lib);
            var entry = new Nat123VisitorEty { uid = "peer" };
            Func<Nat123VisitorEty4p2p> open = () =>
            {
                var user = new Nat123VisitorSrcUser(new SocketBuffer { EndPoint = new IPEndPoint(IPAddress.Loopback, 1) }, new IpPort(), entry);
                // guid is the user's connectId, the value the stop message carries as its first
                // content item.
                var ety = new Nat123VisitorEty4p2p { baseEty = entry, srcUser = user, guid = user.connectId, byteRecieve = new byte[] { 1 } };
                lib.ProccessIpPortItem4p2pFunc(ety);
                Assert.Equal(1, map.Count);
                return ety;
            };

            lib.StopP2pFunc(open());
            Assert.Equal(0, map.Count);

            var stop = new EtyMessage { funId = "data4p2p2VisitorStop" };
            stop.msgContentList.Add(open().guid);
            lib.data4p2p2VisitorStop(stop);
            Assert.Equal(0, map.Count);
        }
    }
}
