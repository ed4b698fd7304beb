/*
 * Runs the program end to end against StandInServer. StartFixture writes the settings the program
 * reads at start, then calls MainActivity.OnCreate once. Each test logs in through LoginActivity
 * and then checks the console text it captured, the lines the server printed, or the traffic sent
 * through the tunnel. All tests share one fixture and so one control connection, which means a
 * test that changes the connector's port must put it back for the tests after it.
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
using TunnelServer;
using Xunit;

namespace NetComm.Tests
{
    /// <summary>
    /// The stand-in server on free ports, a local echo service, and the program prepared as
    /// MainActivity does it, pointed at the stand-in. Shared by the start tests: the control
    /// connector and MainService live once per process, so this fixture is made once.
    /// </summary>
    public class StartFixture : IDisposable
    {
        /// <summary>
        /// This is its own folder, apart from TestBase's, because the fixture outlives every test;
        /// each test points the program back at it in its constructor.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "netcomm-start-" + Guid.NewGuid().ToString("n"));
        /// <summary>
        /// Every line StandInServer prints, queued from the server's threads and polled by
        /// WasPrinted.
        /// </summary>
        public readonly ConcurrentQueue<string> Printed = new ConcurrentQueue<string>();
        public readonly StandInServer Server;
        public readonly TcpListener Echo = new TcpListener(IPAddress.Loopback, 0);

        public StartFixture()
        {
            TestBase.PointAt(Dir);
            Echo.Start();
            new Thread(() => EchoLoop(Echo)) { IsBackground = true }.Start();
            // Port 0 lets the server pick free ports, which ControlPort and TunnelPort report once
            // Start has run.
            var config = new StandInConfig { controlPort = 0, tunnelPort = 0, daCount = "1" };
            config.users["demo"] = "demo123";
            // This single mapping forwards to the echo listener, and the visitor test reads its
            // boundPort to connect as a visitor.
            config.mappings.Add(new Mapping { user = "demo", name = "echo", localIp = "127.0.0.1", localPort = ((IPEndPoint)Echo.LocalEndpoint).Port });
            Server = new StandInServer(config) { Print = Printed.Enqueue };
            Server.Start();
            "webSite".SaveFileValueByKeyAndType("127.0.0.1");
            "p2p.127.0.0.1".SaveFileValueByKeyAndType("127.0.0.1");
            "serverPort".SaveFileValueByKeyAndType(Server.ControlPort.ToString());
            "heartBagIntevals".SaveFileValueByKeyAndType("1");
            // The settings above are written first so that OnCreate starts against the server's
            // control port and uses the short heartbeat interval.
            new MainActivity().OnCreate();
        }

        /// <summary>
        /// Writes each received chunk straight back and keeps the connection open.
        /// </summary>
        public static void EchoLoop(TcpListener listener) =>
            TestBase.Serve(listener, (ns, data) => { ns.Write(data, 0, data.Length); return true; });

        public bool WasPrinted(string text, int ms)
        {
            // Polls every 50 ms until a printed line contains text or ms milliseconds pass. Lines
            // printed before the call also count, so a line left by an earlier test matches too.
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!Printed.Any(l => l.Contains(text)))
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the Serve loop behind
            // EchoLoop.
            Server.Stop();
            Echo.Stop();
        }
    }

    public class StartTests : IClassFixture<StartFixture>
    {
        private readonly StartFixture f;

        public StartTests(StartFixture f)
        {
            this.f = f;
            // xUnit creates a new instance of this class for each test, so every test points the
            // process-wide folder back at the fixture's, undoing any other class's TestBase.
            TestBase.PointAt(f.Dir);
        }

        private static bool Login(string user, string password) => Login(user, password, out _);

        /// <summary>
        /// Console.Out is restored in finally even if the login throws, and printed is set either
        /// way; the result is the value btnDl_Click returns.
        /// </summary>
        private static bool Login(string user, string password, out string printed)
        {
            var output = new StringWriter();
            var old = Console.Out;
            Console.SetOut(output);
            try
            {
                var login = new LoginActivity();
                login.OnCreate(user, password);
                return login.btnDl_Click();
            }
            finally
            {
                Console.SetOut(old);
                printed = output.ToString();
            }
        }

        [Fact]
        public void WrongPasswordIsRefusedWithTheServersReasonAndTheLoginCleared()
        {
            // A refused login shows the server's reason on the console, the server prints the
            // refusal, and the stored login under encodeInfo with .ec stays empty.
            Assert.False(Login("demo", "bad", out var printed));
            Assert.Contains("wrong password", printed);
            Assert.True(f.WasPrinted("login refused (wrong password): demo", 1000));
            Assert.Equal("", ExtFunction.RealFileKeyValue("encodeInfo", ".ec"));
        }

        [Fact]
        public void NoReplyMeansTheServerCannotBeReached()
        {
            // This listener is started but never accepts or answers, so a login sent to it gets no
            // reply.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var cc = ST<ClientConnector>.Obj;
            try
            {
                // The startup connection must be up first; after the port is switched and the
                // connection dropped, the login below has to connect again, this time to the
                // silent port.
                Assert.True(SpinWait.SpinUntil(() => cc.isConnect, 10000));
                cc.port = ((IPEndPoint)silent.LocalEndpoint).Port;
                cc.clientUser.StopCommunicate();
                Assert.False(Login("demo", "demo123", out var printed));
                Assert.Contains("cannot reach the server", printed);
            }
            finally
            {
                // Puts back the real port and drops the connection to the silent one, so later
                // tests connect to the server again.
                cc.port = f.Server.ControlPort;
                cc.clientUser?.StopCommunicate();
                silent.Stop();
            }
        }

        [Fact]
        public void RightLoginBringsTheLinksUpAndForwardsAVisitorToTheLocalService()
        {
            Assert.True(Login("demo", "demo123"));
            // A successful login stores the server's tunnel port under webPort.
            Assert.Equal(f.Server.TunnelPort.ToString(), "webPort".FileKeyValueEx(""));
            // Waits until the server counts at least one idle link for demo before any visitor
            // connects.
            Assert.True(SpinWait.SpinUntil(() => f.Server.IdleLinkCount("demo") > 0, 15000));
            // Two visitors in turn, so forwarding is checked beyond the first connection.
            for (int i = 0; i < 2; i++)
            {
                using var visitor = new TcpClient("127.0.0.1", f.Server.config.mappings[0].boundPort);
                var ns = visitor.GetStream();
                ns.ReadTimeout = 10000;
                var sent = Encoding.ASCII.GetBytes("visitor " + i);
                ns.Write(sent, 0, sent.Length);
                var got = new byte[sent.Length];
                int read = 0;
                while (read < got.Length) read += ns.Read(got, read, got.Length - read);
                Assert.Equal(sent, got);
            }
        }

        [Fact]
        public void ControlChannelRegistersHeartbeatsAndReportsDynamicDns()
        {
            Assert.True(Login("demo", "demo123"));
            // The dynamic DNS report carries the user name and the password, and it gets the
            // longest wait of the three.
            Assert.True(f.WasPrinted("control: registered", 5000));
            Assert.True(f.WasPrinted("control: heartbeat", 5000));
            Assert.True(f.WasPrinted("control: setDAInfo received for demo,demo123", 15000));
        }

        [Fact]
        public void HideRelaunchesTheProgramWithTheUserNameOnlyAndDoesNotWaitForIt()
        {
            // A mode word as first argument is no relaunch command: the default one runs ("mono" here
            // is a stand-in that records what it was given), with the user name and not the password.
            var bin = Path.Combine(f.Dir, "bin");
            // Each script written into bin appends its own name and arguments to this file, so the
            // file records what the program ran.
            var ran = Path.Combine(f.Dir, "ran");
            Directory.CreateDirectory(bin);
            foreach (var name in new[] { "mono", "autologin" })
            {
                File.WriteAllText(Path.Combine(bin, name), "#!/bin/sh\necho " + name + " \"$@\" >> " + ran + "\n");
                File.SetUnixFileMode(Path.Combine(bin, name), (UnixFileMode)0x1ed);
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            var (oldIn, oldOut) = (Console.In, Console.Out);
            // bin goes first on PATH so these scripts are found before any other command of the
            // same name; the ':' separator is the Unix one. PATH and the console are restored in
            // finally.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            // Feeds h as the console input the launcher reads.
            Console.SetIn(new StringReader("h\n"));
            Console.SetOut(new StringWriter());
            try
            {
                ConsoleLauncher.Program.Main(new[] { "autologin", "demo", "demo123" });
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            // Only one line was recorded: the autologin script never ran, and the default command
            // received the user name but not the password.
            Assert.Equal("mono nat123linux.sh autologin demo", File.ReadAllText(ran).Trim());

            // A program the relaunch leaves in the background does not hold the shell's caller.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The trailing & puts sleep in the background, so the call has to return well before
            // its 3 seconds are up.
            ConsoleLauncher.Program.RunShellCommand("sleep 3 &");
            Assert.True(sw.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public void LoginFrameOnTheControlChannelIsAnswered()
        {
            // Drives a ClientUser directly over a loopback socket pair, using a new
            // ClientConnector rather than the fixture's shared one.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                using var server = listener.AcceptTcpClient();
                var user = new ClientUser(new ClientConnector(), client.GetStream(), client, "0");
                // RevieveThead reads and answers frames on its own thread while the test plays the
                // server end.
                new Thread(user.RevieveThead) { IsBackground = true }.Start();
                var ns = server.GetStream();
                ns.ReadTimeout = 5000;
                // The frame is built with the same TcpMessageCreator the client uses, and carries
                // the bytes 81 00 and the number 7.
                ns.Write(ST<TcpMessageCreator>.Obj.GetSendMessageByParam("0", 7, new byte[] { 0x81, 0x00 }, null));

                var buf = new System.Collections.Generic.List<byte>();
                var read = new byte[1024];
                // ProccessEx is called on buf by ref before and after each read, and the loop
                // stops once it yields a frame. A closed stream (n of 0) fails the test instead of
                // looping forever.
                var frames = ST<ProtoDataHelper>.Obj.ProccessEx(ref buf);
                while (frames.Count == 0)
                {
                    int n = ns.Read(read, 0, read.Length);
                    Assert.True(n > 0);
                    buf.AddRange(read.Take(n));
                    frames = ST<ProtoDataHelper>.Obj.ProccessEx(ref buf);
                }
                var reply = ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(frames[0]);
                Assert.Equal("8100", reply.msgId);
                Assert.StartsWith("000700", reply.msgContent);
                user.StopCommunicate();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ServiceHostRunsWhileALoginIsStored()
        {
            Assert.True(Login("demo", "demo123"));
            // OnStart is expected to block while a login is stored: the thread must still be
            // running after one second and must end once encodeInfo is emptied.
            var host = new Thread(() => new GarvaDor.Service1().OnStart(null)) { IsBackground = true };
            host.Start();
            Assert.False(host.Join(1000));
            "encodeInfo".SaveFileValueByKeyAndType("", ".ec");
            Assert.True(host.Join(15000));
        }
    }
}
