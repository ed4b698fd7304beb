/*
 * Tests the speed-up handling of a port-80 site mapping. HttpCacheProcessor rebuilds requests: it
 * inserts the visitor address, drops Accept-Encoding and undoes the cache path of rewritten links.
 * It rewrites HTML answers so asset links point at the speed-up address, then gzips or re-chunks
 * them again with corrected lengths. SpeedUpCacheHandler decides whether an answer is held, passed
 * on or turned into a redirect. SpeedUpHelper picks the speed-up address and a path's file type.
 * Every processor test calls analyseRequest, RebuildRequest, AnalyseResponse and then
 * RebuildResponse in that order. The stored settings the code reads are process-wide, so the
 * constructor resets them for each test and some tests overwrite them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NetComm.PureTcp;
using NetCommClient;
using NetCommClient.VirtualDriver;
using Xunit;

namespace NetComm.Tests
{
    /// <summary>
    /// Job 10: a port-80 mapping's web traffic through SpeedUpCacheHandler, HttpCacheProcessor and
    /// SpeedUpHelper.
    /// </summary>
    public class WebSpeedUpTests : TestBase
    {
        /// <summary>
        /// The page has one root-relative image and one root-relative link; the tests expect only
        /// the img src to be rewritten and the a href to stay as it is.
        /// </summary>
        private const string Page = "<html><head><title>t</title></head><body><img src=\"/img/a.png\" /><a href=\"/b.html\">b</a></body></html>";

        public WebSpeedUpTests()
        {
            // Settings are process-wide: the login of other tests stores isSpeedUp and the speed-up
            // address, so these are set here.
            "isSpeedUp".SaveFileValueByKeyAndType("true");
            "isClientCompress".SaveFileValueByKeyAndType("true");
            "speedUpDefaultIp".SaveFileValueByKeyAndType("http://speed.example");
            "isSpeedUpWebRedirectType".SaveFileValueByKeyAndType("-1");
            foreach (var key in new[] { "commonSetting", "webIpEx", "onlineIP", "defineSpeedUpIp", "forceSpeedUpIpPort" })
            {
                key.SaveFileValueByKeyAndType("");
            }
            // Clears the in-memory copy of defineSpeedUpIp as well as the stored value; the
            // address test does the same after each save of that key.
            ST<Melmeza.UitilityFrame.Config.KeyValueT<string>>.Obj.RemoveKeyInlock("defineSpeedUpIp");
        }

        private static ConfigItem Site(bool is80WebServer = false) => new ConfigItem
        {
            outport = "80",
            outSite = "site.example",
            visitSiteName = "site.example",
            tagIp = "远程10.1.2.3:5555",
            notConnectMsg = "本地127.0.0.1:40000远程127.0.0.1:14000",
            userName = "user-a",
            is80WebServer = is80WebServer,
        };

        private static string Text(byte[] b) => Encoding.UTF8.GetString(b);

        private static byte[] Gzip(string s)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(Encoding.UTF8.GetBytes(s));
            return ms.ToArray();
        }

        private static string Gunzip(byte[] b) => new StreamReader(new GZipStream(new MemoryStream(b), CompressionMode.Decompress)).ReadToEnd();

        /// <summary>
        /// Tries each start index from `from` up to the last place s fits and compares the bytes
        /// there, giving -1 when no match is found. For example, "cd" in "abcdef" gives 2. If s is
        /// longer than what is left, the range count is negative and Enumerable.Range throws.
        /// </summary>
        private static int Find(byte[] b, string s, int from = 0) =>
            Enumerable.Range(from, b.Length - s.Length + 1 - from).FirstOrDefault(i => b.Skip(i).Take(s.Length).SequenceEqual(Encoding.ASCII.GetBytes(s)), -1);

        /// <summary>
        /// The head keeps the blank line (the +4), and the body is everything after it.
        /// </summary>
        private static (string head, byte[] body) Split(byte[] response)
        {
            int at = Find(response, "\r\n\r\n") + 4;
            return (Text(response.Take(at).ToArray()), response.Skip(at).ToArray());
        }

        [Fact]
        public void PageThroughTheInnerLinkIsRewrittenAndAHeldAnswerGoesOutWhenTheNextRequestComes()
        {
            var requests = new ConcurrentQueue<string>();
            var answer = new ManualResetEventSlim();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The handler blocks on answer, for up to five seconds, so the test can inspect the
            // forwarded request before any answer exists.
            new Thread(() => Serve(listener, (ns, data) =>
            {
                string req = Text(data);
                requests.Enqueue(req);
                answer.Wait(5000);
                // The first answer names its length in lower case, so it is held as unfinished.
                string text = req.StartsWith("GET /page.html")
                    ? "HTTP/1.1 200 OK\r\ncontent-type: text/html; charset=utf-8\r\ncontent-length: " + Page.Length + "\r\n\r\n" + Page
                    : "HTTP/1.1 200 OK\r\nContent-Type: text/css\r\nContent-Length: 2\r\n\r\np{";
                ns.Write(Encoding.UTF8.GetBytes(text));
                return true;
            })) { IsBackground = true }.Start();

            var back = new List<byte>();
            // In P2P mode everything the user sends back to the visitor goes through this
            // function; the reading thread appends to back, so every access locks it.
            var pcu = new PureClientUser { isP2p = true, SendByte2VisitorP2pFunc = (b, u, i) => { lock (back) back.AddRange(b); return true; } };
            var tcp = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            var user = new InPureClientUser(null, tcp.GetStream(), tcp, "dev", pcu) { configItem = Site() };
            new Thread(user.RevieveThead) { IsBackground = true }.Start();
            try
            {
                user.SendByte(Encoding.UTF8.GetBytes("GET /page.html HTTP/1.1\r\nHost: site.example\r\nAccept-Encoding: gzip\r\n\r\n"));
                Assert.True(WaitUntil(() => requests.Count == 1, 5000));
                // lastCommTime is taken before the server is released, so a later value proves the
                // reading side has handled the answer.
                DateTime sent = user.lastCommTime;
                answer.Set();
                // The answer has been read (and held) once the reading side touches lastCommTime.
                Assert.True(WaitUntil(() => user.lastCommTime > sent, 5000));
                string first = requests.Single();
                Assert.StartsWith("GET /page.html HTTP/1.1\r\nX_FORWARDED_FOR: 10.1.2.3\r\nHost: site.example\r\n", first);
                Assert.DoesNotContain("Accept-Encoding", first);
                // Nothing has gone back yet: the page answer, whose lower-case content-length the
                // handler does not treat as finished, is being held.
                lock (back) Assert.Empty(back);

                // The next request is what releases the held page; waiting for the stylesheet body
                // "p{" at the end means both answers have arrived, page first.
                user.SendByte(Encoding.UTF8.GetBytes("GET /b.css HTTP/1.1\r\nHost: site.example\r\n\r\n"));
                Assert.True(WaitUntil(() => { lock (back) return Text(back.ToArray()).EndsWith("p{"); }, 5000));
                byte[] all;
                lock (back) all = back.ToArray();
                var (head, rest) = Split(all);
                // rest holds the rewritten page body followed by the second answer, so next is the
                // page body's length. The re-gzipped page must state exactly that in its
                // content-length.
                int next = Find(rest, "HTTP/1.1 200 OK\r\n");
                Assert.Contains("IsHtml: true", head);
                Assert.Contains("Set-Cookie: ", head);
                Assert.Contains("Content-Encoding: gzip", head);
                Assert.Contains("content-length: " + next + "\r\n", head);
                string html = Gunzip(rest.Take(next).ToArray());
                // The two [^/]+ segments are generated by the rewrite; the src becomes an absolute
                // speed-up URL while the anchor keeps its relative href.
                Assert.Matches("<img src=\"http://speed.example/nat123CacheFolder/[^/]+/[^/]+/img/a.png\" />", html);
                Assert.Contains("<a href=\"/b.html\">", html);
            }
            finally
            {
                user.StopCommunicate();
                listener.Stop();
            }
        }

        /// <summary>
        /// analyseRequest must run before RebuildRequest; the returned processor keeps the
        /// request's state for the Answer call.
        /// </summary>
        private static HttpCacheProcessor Request(string request, ConfigItem site, out byte[] rebuilt)
        {
            var p = new HttpCacheProcessor(site);
            rebuilt = Encoding.UTF8.GetBytes(request);
            p.analyseRequest(ref rebuilt);
            p.RebuildRequest(ref rebuilt);
            return p;
        }

        /// <summary>
        /// hasServerError is passed to RebuildResponse; with true the rewritten page gets the error
        /// mark checked in the chunked test.
        /// </summary>
        private static byte[] Answer(HttpCacheProcessor p, byte[] response, bool hasServerError = false)
        {
            p.AnalyseResponse(ref response);
            p.RebuildResponse(ref response, hasServerError);
            return response;
        }

        [Fact]
        public void RequestRebuildInsertsTheVisitorDropsAcceptEncodingAndUndoesTheSpeedUpPath()
        {
            Request("GET /x.html HTTP/1.1\r\nHost: site.example\r\nAccept-Encoding: gzip\r\nUser-Agent: t\r\n\r\n", Site(), out var plain);
            // X_FORWARDED_FOR goes straight after the request line, Accept-Encoding is removed,
            // and the other headers keep their order.
            Assert.Equal("GET /x.html HTTP/1.1\r\nX_FORWARDED_FOR: 10.1.2.3\r\nHost: site.example\r\nUser-Agent: t\r\n\r\n", Text(plain));

            // A link the page rewrite made comes back through the speed-up address: the cache part
            // of the path goes and the Host becomes the site again.
            string cookieId = new string('c', 32);
            // The cache folder and the two segments after it, here ABC and the 32-character id,
            // are stripped, and Host is set back to the site's own name.
            Request("GET /nat123CacheFolder/ABC/" + cookieId + "/img/a.png HTTP/1.1\r\nHost: speed.example\r\n\r\n", Site(), out var cached);
            Assert.Equal("GET /img/a.png HTTP/1.1\r\nX_FORWARDED_FOR: 10.1.2.3\r\nHost: site.example\r\n\r\n", Text(cached));
        }

        [Fact]
        public void ByteCutsAndJoinsKeepToTheirBounds()
        {
            var h = NetComm.ByteLib.ByteHelper.Instance;
            var b = Encoding.ASCII.GetBytes("abcdef");
            // Remove(b, 1, 3) drops three bytes from index 1, so "abcdef" becomes "a" + "ef"; a
            // count of 0 returns the same content.
            Assert.Equal("aef", Text(h.Remove(b, 1, 3)));
            Assert.Equal("abcdef", Text(h.Remove(b, 1, 0)));
            // No end marker: the rest after the start marker goes, or is taken, to the last byte.
            Assert.Equal("ab", Text(h.RemoveStartEnd(b, "cd", "x")));
            Assert.Equal("cdef", Text(h.GetStartEnd(b, "cd", "x")));
            var parts = new List<byte[]> { Encoding.ASCII.GetBytes("a"), new byte[0], Encoding.ASCII.GetBytes("b") };
            // The separator goes between every neighbouring pair, the empty part included, so "a",
            // "", "b" gives "a,,b"; with no separator the parts are simply joined.
            Assert.Equal("a,,b", Text(h.Join(parts, Encoding.ASCII.GetBytes(","))));
            Assert.Equal("ab", Text(h.Join(parts)));
        }

        [Fact]
        public void SharedServerTableGivesTheForcedSpeedUpAddress()
        {
            var c = UitilityFrameX.Tools.ByteDataConverter.Instance;
            string table = "<tmpDataSet><t><nets_userName>u</nets_userName><nets_cname>c</nets_cname><nets_speedupPort>81</nets_speedupPort>"
                + "<nets_Ips>10.0.0.5</nets_Ips><nets_inport>80</nets_inport><nets_canSpeedUp>1</nets_canSpeedUp><nets_IpsNotSpeedUp1></nets_IpsNotSpeedUp1></t></tmpDataSet>";
            // The closing tag last, or followed by another element.
            foreach (var text in new[] { table, table + "<more/>" })
            {
                "commonSetting".SaveFileValueByKeyAndType(c.SimpleEncodeString("netShareServers", 4) + "," + c.SimpleEncodeString(c.Byte2Hex(Encoding.Default.GetBytes(text), 0), 4));
                Assert.Equal("http://10.0.0.5:81", Global.GetSetting("forceSpeedUpIpPort", ""));
            }
        }

        [Fact]
        public void GzipPageIsRewrittenAndCompressedAgainWithItsLength()
        {
            var p = Request("GET /x.html HTTP/1.1\r\nHost: site.example\r\nAccept-Encoding: gzip\r\n\r\n", Site(), out _);
            byte[] gz = Gzip(Page);
            var head = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Encoding: gzip\r\nContent-Length: " + gz.Length + "\r\n\r\n");
            var (h, body) = Split(Answer(p, head.Concat(gz).ToArray()));
            // IsSpeedUpCount is inserted as the first header after the status line.
            Assert.StartsWith("HTTP/1.1 200 OK\r\nIsSpeedUpCount: ", h);
            Assert.Contains("IsHtml: true", h);
            // Content-Length is recomputed to the length of the compressed-again body, not the
            // original gz.Length.
            Assert.Contains("Content-Length: " + body.Length + "\r\n", h);
            Assert.Contains("http://speed.example/nat123CacheFolder/", Gunzip(body));

            // A gzip body that cannot be unpacked as it stands (chunked) passes unchanged.
            var chunked = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Encoding: gzip\r\nTransfer-Encoding: chunked\r\n\r\n" + gz.Length.ToString("x") + "\r\n")
                .Concat(gz).Concat(Encoding.UTF8.GetBytes("\r\n0\r\n\r\n")).ToArray();
            p = Request("GET /x.html HTTP/1.1\r\nHost: site.example\r\n\r\n", Site(), out _);
            // The whole answer is compared byte for byte, which shows nothing in a chunked gzip
            // answer is rewritten.
            Assert.Equal(chunked, Answer(p, chunked));
        }

        [Fact]
        public void AbsoluteSecureLinkIsLeftAsItIs()
        {
            var p = Request("GET /x.html HTTP/1.1\r\nHost: site.example\r\n\r\n", Site(), out _);
            string page = Page.Replace("</body>", "<img src=\"https://cdn.example/img/b.png\" /></body>");
            var (_, body) = Split(Answer(p, Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + page.Length + "\r\n\r\n" + page)));
            string html = Text(body);
            Assert.Contains("/nat123CacheFolder/", html);
            // Only root-relative links are moved to the cache folder; an absolute https link keeps
            // its host and scheme.
            Assert.Contains("<img src=\"https://cdn.example/img/b.png\" />", html);
        }

        [Fact]
        public void ChunkedPageBecomesOneChunkAndAServerErrorPageGetsTheErrorMark()
        {
            var p = Request("GET /x.html HTTP/1.1\r\nHost: site.example\r\n\r\n", Site(), out _);
            string chunked = "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nTransfer-Encoding: chunked\r\n\r\n" + Page.Length.ToString("x") + "\r\n" + Page + "\r\n0\r\n\r\n";
            var (h, body) = Split(Answer(p, Encoding.UTF8.GetBytes(chunked)));
            Assert.Contains("Transfer-Encoding: chunked", h);
            string text = Text(body);
            int size = text.IndexOf("\r\n");
            // The chunk size must equal the body length minus the hex size digits, their CRLF and
            // the 7-byte "\r\n0\r\n\r\n" ending. For example, a 200-byte body with the size "b7"
            // leaves 200 - 2 - 2 - 7 = 189 bytes of data, which is 0xbd, not 0xb7, so such an
            // answer would fail.
            Assert.Equal(body.Length - size - 2 - "\r\n0\r\n\r\n".Length, Convert.ToInt32(text.Substring(0, size), 16));
            Assert.EndsWith("</html>\r\n0\r\n\r\n", text);
            Assert.Contains("/nat123CacheFolder/", text);

            p = Request("GET /gone.html HTTP/1.1\r\nHost: site.example\r\n\r\n", Site(), out _);
            // With hasServerError set, the 404 keeps its status line, gets the mark appended to
            // its page, and its Content-Length follows the longer body.
            var (eh, ebody) = Split(Answer(p, Encoding.UTF8.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + Page.Length + "\r\n\r\n" + Page), true));
            Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", eh);
            Assert.Contains("Content-Length: " + ebody.Length + "\r\n", eh);
            Assert.EndsWith("<hr><center>galdaza</center></body></html>", Text(ebody));
        }

        [Fact]
        public void ArchiveAnswerPassesAtOnceAndAWebServerAssetBecomesTheSpeedUpRedirect()
        {
            // No stream or client is needed here; the handler uses the user only for its flags.
            var user = new InPureClientUser(null, null, null, "dev", new PureClientUser());
            var handler = new SpeedUpCacheHandler();
            var get = Encoding.UTF8.GetBytes("GET /files/pack.zip HTTP/1.1\r\nHost: site.example\r\n\r\n");
            Assert.False(handler.CacheStart(Site(), ref get, user));
            var part = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/zip\r\nContent-Length: 9000\r\n\r\nPK");
            var sent = part;
            // A zip answer passes at once and unchanged, even though only 2 of its 9000 announced
            // body bytes have arrived.
            Assert.False(handler.CacheSaveBytes(ref sent));
            Assert.Equal(part, sent);

            handler = new SpeedUpCacheHandler();
            get = Encoding.UTF8.GetBytes("GET /img/a.png HTTP/1.1\r\nHost: site.example\r\n\r\n");
            Assert.False(handler.CacheStart(Site(true), ref get, user));
            sent = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: image/png\r\nContent-Length: 9000\r\n\r\n");
            Assert.False(handler.CacheSaveBytes(ref sent));
            // For an image from a site marked as a web server, the answer is replaced by a 301
            // with a lower-case location header pointing into the cache folder and an empty body.
            // The user is also flagged.
            Assert.Matches("^HTTP/1.1 301 Moved fornat123\r\n(.+\r\n)*location: http://speed.example/nat123CacheFolder/[^/]+/[^/]+/img/a.png\r\nContent-Length: 0\r\n", Text(sent));
            Assert.True(user.isChange80WebServerStop);
        }

        [Fact]
        public void HeldAnswerLongerThanItsLengthIsSentWholeAsItIs()
        {
            var user = new InPureClientUser(null, null, null, "dev", new PureClientUser());
            var handler = new SpeedUpCacheHandler();
            var get = Encoding.UTF8.GetBytes("GET /x.html HTTP/1.1\r\nHost: site.example\r\n\r\n");
            Assert.False(handler.CacheStart(Site(), ref get, user));
            // Content-Length is 6 but only the three bytes "<p>" have arrived, so the handler
            // holds this part and returns true.
            var head = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 6\r\n\r\n<p>");
            var part = head;
            Assert.True(handler.CacheSaveBytes(ref part));
            var tail = Encoding.UTF8.GetBytes("</p><p>more</p>");
            part = tail;
            // The tail brings the body to 18 bytes, more than the announced 6; the handler stops
            // holding and gives back head and tail joined, unchanged.
            Assert.False(handler.CacheSaveBytes(ref part));
            Assert.Equal(head.Concat(tail).ToArray(), part);
        }

        [Fact]
        public void SpeedUpAddressComesFromTheOnlineDefinedHostElseTheDefaultList()
        {
            var helper = new SpeedUpHelper();
            var site = Site();
            "onlineIP".SaveFileValueByKeyAndType("10.0.0.2,10.0.0.3");
            "defineSpeedUpIp".SaveFileValueByKeyAndType("http://10.0.0.9;http://10.0.0.3:81");
            ST<Melmeza.UitilityFrame.Config.KeyValueT<string>>.Obj.RemoveKeyInlock("defineSpeedUpIp");
            Assert.Equal("http://10.0.0.3:81", helper.GetSpeedUpIp(site));

            // None of the defined hosts online: the default list, its online entry or else its last.
            "defineSpeedUpIp".SaveFileValueByKeyAndType("http://10.0.0.9");
            ST<Melmeza.UitilityFrame.Config.KeyValueT<string>>.Obj.RemoveKeyInlock("defineSpeedUpIp");
            "speedUpDefaultIp".SaveFileValueByKeyAndType("http://10.0.0.1;http://10.0.0.2:8080;http://10.0.0.4");
            Assert.Equal("http://10.0.0.2:8080", helper.GetSpeedUpIp(site));
            "onlineIP".SaveFileValueByKeyAndType("");
            // With no host online, the last entry of the default list is used.
            Assert.Equal("http://10.0.0.4", helper.GetSpeedUpIp(site));
            site.useIpIndex = "2";
            "onlineIP".SaveFileValueByKeyAndType("10.0.0.2,10.0.0.4");
            Assert.Equal("http://10.0.0.4", helper.GetSpeedUpIp(site));
        }

        [Fact]
        public void FileTypeIsTheExtensionBeforeTheQuery()
        {
            var helper = new SpeedUpHelper();
            Assert.Equal(".js", helper.GetFileType("/a/b.js?v=1.2"));
            // The query is cut off before the extension is taken, so the ".zip" inside it is
            // ignored; a path without a dot in its last segment gives "".
            Assert.Equal(".php", helper.GetFileType("/get.php?f=a.zip"));
            Assert.Equal(".png", helper.GetFileType("http://h/x/logo.png"));
            Assert.Equal("", helper.GetFileType("/a/b"));
        }
    }
}
