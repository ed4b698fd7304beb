/*
 * Checks two network helpers against throwaway loopback listeners. EmailHelper.sendmail must reach
 * the SMTP host named by the stored sSMTPHost setting. NetHelper.GetWebPage must decode a body
 * encoded with Nat123Encoding.Default, and must give an empty string once nothing listens. Each
 * server runs on a background task, records what the client sent and returns it, and the test
 * awaits that with a ten-second limit. The finally blocks stop the listeners and save an empty
 * sSMTPHost again, because stored settings outlive the test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Melmeza.UitilityFrame.Tools;
using Xunit;

namespace NetComm.Tests
{
    public class WebAndMailTests : TestBase
    {
        [Fact]
        public async Task SendmailDeliversToTheConfiguredSmtpHost()
        {
            // SmtpClient's port is never set, so it is always 25; only the host is configurable.
            var listener = new TcpListener(IPAddress.Loopback, 25);
            // The listener is started before the server task and the mail call, so the port is
            // already bound when the client connects; Start throws if port 25 is already taken.
            listener.Start();
            try
            {
                // AcceptTcpClient blocks, so the fake server runs on a pool thread while this
                // thread drives the client.
                var server = Task.Run(() => Smtp(listener));
                "sSMTPHost".SaveFileValueByKeyAndType("127.0.0.1");
                Assert.Equal("127.0.0.1", "sSMTPHost".FileKeyValueEx("")); // never the built-in public default
                var ok = new EmailHelper().sendmail("a@test.local", "A", "b@test.local", "B", "hello", "<b>你好</b>");
                Assert.True(ok);
                // WaitAsync throws TimeoutException after ten seconds, so a stuck dialogue fails
                // the test instead of hanging it.
                var s = await server.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Contains("MAIL FROM:<a@test.local>", s);
                Assert.Contains("RCPT TO:<b@test.local>", s);
                Assert.Contains("Subject: hello", s);
                Assert.Contains("charset=gb2312", s);
                Assert.Contains("<b>=C4=E3=BA=C3</b>", s); // 你好 in GB2312, quoted-printable
            }
            finally
            {
                listener.Stop();
                "sSMTPHost".SaveFileValueByKeyAndType("");
            }
        }

        /// <summary>
        /// Plays a minimal SMTP server. It greets with 220 and answers every command with 250,
        /// except DATA, which gets 354 and switches to collecting message lines. Collecting ends at
        /// a lone "." with a 250 reply. Every received line is added to the returned transcript
        /// with a '\n' after it.
        /// </summary>
        static string Smtp(TcpListener listener)
        {
            using var c = listener.AcceptTcpClient();
            // With this timeout a stalled client makes ReadLine throw, so the task faults rather
            // than blocking forever.
            c.ReceiveTimeout = 10000;
            var r = new StreamReader(c.GetStream(), Encoding.ASCII);
            // SMTP lines end in CRLF, and AutoFlush sends each reply at once so the client is
            // never left waiting on a buffered answer.
            var w = new StreamWriter(c.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            var seen = new StringBuilder();
            w.WriteLine("220 127.0.0.1 ready");
            bool data = false; // the client sends no QUIT (EmailHelper never disposes SmtpClient), so stop after the message
            for (string line; (line = r.ReadLine()) != null;)
            {
                seen.Append(line).Append('\n');
                if (data) { if (line == ".") { w.WriteLine("250 queued"); break; } continue; }
                // Only the first four letters are compared, upper-cased, so "MAIL FROM:<…>"
                // becomes "MAIL" and a lower-case "data" still matches DATA; lines shorter than
                // four characters are compared whole.
                var cmd = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                if (cmd == "DATA") { data = true; w.WriteLine("354 go on"); }
                else w.WriteLine("250 ok");
            }
            return seen.ToString();
        }

        [Fact]
        public async Task GetWebPageDecodesGb2312AndGivesEmptyOnFailure()
        {
            const string html = "<html>你好，世界</html>";
            // Port 0 lets the system choose a free port, read back from LocalEndpoint below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                var server = Task.Run(() =>
                {
                    using var c = listener.AcceptTcpClient();
                    var s = c.GetStream();
                    var req = new StringBuilder();
                    var buf = new byte[1024];
                    while (!req.ToString().Contains("\r\n\r\n")) req.Append(Encoding.ASCII.GetString(buf, 0, s.Read(buf, 0, buf.Length)));
                    // The header names no charset, so getting back exactly html shows GetWebPage
                    // decodes with this same encoding.
                    var body = Nat123Encoding.Default.GetBytes(html);
                    // Content-Length counts the encoded bytes, not the characters of html.
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    s.Write(head, 0, head.Length);
                    s.Write(body, 0, body.Length);
                    return req.ToString();
                });
                Assert.Equal(html, new NetHelper().GetWebPage("http://127.0.0.1:" + port + "/p"));
                Assert.StartsWith("GET /p HTTP/1.1", await server.WaitAsync(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                listener.Stop();
            }
            // After Stop the connection is refused, and GetWebPage is expected to return "" rather
            // than throw.
            Assert.Equal("", new NetHelper().GetWebPage("http://127.0.0.1:" + port + "/p")); // nothing listens now
        }
    }
}
