using System;
using System.Collections.Concurrent;
using System.Linq;
using NetComm.PureTcp;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
            new Thread(() => StartFixture.EchoLoop(service)) { IsBackground = true }.Start();
            int port = ((IPEndPoint)service.LocalEndpoint).Port;
            var printed = new ConcurrentQueue<string>();
            var config = new StandInConfig { controlPort = 0, tunnelPort = 0, relayPort = 0, p2pPort = 54 };
            var server = new StandInServer(config) { Print = printed.Enqueue };
            server.Start();
            try
            {
                new UdpVisitorLib().Start();
                Assert.True(SpinWait.SpinUntil(() => printed.Any(l => l.StartsWith("p2p: peer registered")), 10000));
                var entry = new Nat123VisitorEty { site = "peer", port = port.ToString(), realIP = "127.0.0.10", uid = "peer", inIp = "127.0.0.9", cnameServer = "127.0.0.1", cnameServerPort = server.RelayPort.ToString() };
                new Nat123VisitorConfig().AddItem("peer:" + port, entry);
                Assert.True(SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.10", port).Close(); return true; } catch (SocketException) { return false; } }, 10000));

                using var visitor = new TcpClient("127.0.0.10", port);
                var ns = visitor.GetStream();
                ns.ReadTimeout = 30000;
                for (int i = 0; i < 2; i++)
                {
                    var sent = Encoding.ASCII.GetBytes(new string((char)('a' + i), 3000));
                    ns.Write(sent, 0, sent.Length);
                    var got = new byte[sent.Length];
                    int read = 0;
                    while (read < got.Length) read += ns.Read(got, read, got.Length - read);
                    Assert.Equal(sent, got);
                }
                Assert.Contains(printed, l => l.Contains("asks for peer"));
                Assert.DoesNotContain(printed, l => l.StartsWith("relay") || l.StartsWith("relayed"));
            }
            finally
            {
                server.Stop();
                service.Stop();
            }
        }

        [Fact]
        public void ProviderForwardsEveryP2pPacketWhileMoreArrive()
        {
            // isStop keeps the check from queueing itself again: this test runs it in a loop.
            var link = new PureClientUser { isP2p = true, isStop = true, SendEtyFunc = em => true };
            const int count = 50000;
            var arrive = new Thread(() => { for (int i = 1; i <= count; i++) link.SendByte2ObjectServerP2p(new byte[] { 1 }, "ToClient", i); });
            arrive.Start();
            var end = DateTime.Now.AddSeconds(20);
            while (link.GetHasSendIndex() < count && DateTime.Now < end) link.CheckPacketAndSend2Object();
            arrive.Join();
            Assert.Equal(count, link.GetHasSendIndex());
            Assert.Empty(link.dicRecPacketIndex2Bytes);
        }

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
    }
}
