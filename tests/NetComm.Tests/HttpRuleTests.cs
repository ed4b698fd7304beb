using System.Text;
using NetComm.PureTcp;
using NetCommClient;
using NetCommClient.VirtualDriver;
using Xunit;

namespace NetComm.Tests
{
    public class HttpRuleTests : TestBase
    {
        private static HttpCacheProcessor NewProcessor(string visitSiteName) =>
            new HttpCacheProcessor(new ConfigItem
            {
                visitSiteName = visitSiteName,
                outSite = "site.example",
                outport = "80",
                tagIp = "远程127.0.0.1:5000",
                userName = "user-a",
            });

        private static HttpCacheProcessor Request(string visitSiteName, string text)
        {
            var p = NewProcessor(visitSiteName);
            var bytes = Encoding.UTF8.GetBytes(text);
            p.analyseRequest(ref bytes);
            return p;
        }

        private static HttpCacheProcessor Response(string text)
        {
            var p = NewProcessor("");
            var bytes = Encoding.UTF8.GetBytes(text);
            p.AnalyseResponse(ref bytes);
            return p;
        }

        [Fact]
        public void RequestLineAndHeadersFillTheParsedRequest()
        {
            var post = Request("site.example",
                "POST /shop/item.html?id=3&u=/x/y HTTP/1.1\r\nHost: 127.0.0.1:5000\r\nCookie: a=1; b=2\r\nContent-Length: 7\r\n\r\nname=ab").mss;
            Assert.Equal(RequestMethod.POST, post.dh);
            // The path is the folder part: the file name and the query are cut off.
            Assert.Equal("/shop", post.SspUX8ho4);
            Assert.Equal(".html", post.BECWD4UYV);
            Assert.Equal(7, post.TFRahPYn0);
            // A configured visit site name replaces the Host header.
            Assert.Equal("site.example", post.dl);
            Assert.Equal("a=1; b=2", post.ygoGwhUax.Trim());

            var get = Request("", "GET /js/app.js?v=1.2 HTTP/1.1\r\nHost:  127.0.0.1:5000 \r\n\r\n").mss;
            Assert.Equal(RequestMethod.GET, get.dh);
            Assert.Equal("/js", get.SspUX8ho4);
            // A dot after the '?' is not taken as the extension.
            Assert.Equal(".js", get.BECWD4UYV);
            Assert.Equal("127.0.0.1:5000", get.dl);
            Assert.Equal(0, get.TFRahPYn0);
            Assert.Null(get.ygoGwhUax);
        }

        [Fact]
        public void ResponseHeadersSetStatusLengthTypeAndBody()
        {
            var body = "<p>你好</p>";
            var ok = Response("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: 13\r\n\r\n" + body).mss;
            Assert.True(ok.ds);
            Assert.False(ok.dt);
            Assert.True(ok.ECwoWcUod);
            Assert.False(ok.D3qxFTgXA);
            Assert.Equal(13, ok.P6kLcUrmJ);
            Assert.Equal(Encoding.UTF8.GetBytes(body), ok.xd4wrMJ58);

            var chunked = Response("HTTP/1.1 404 Not Found\r\nTransfer-Encoding: chunked\r\nContent-Type: text/css\r\n\r\n1a\r\nabcdefghijklmnopqrstuvwxyz\r\n0\r\n\r\n").mss;
            Assert.False(chunked.ds);
            Assert.True(chunked.dt);
            Assert.True(chunked.D3qxFTgXA);
            Assert.False(chunked.ECwoWcUod);
            // Without Content-Length the first chunk size stands in for the length.
            Assert.True(chunked.du);
            Assert.Equal(0x1a, chunked.P6kLcUrmJ);
            Assert.Equal("1a\r\nabcdefghijklmnopqrstuvwxyz\r\n0\r\n\r\n", Encoding.UTF8.GetString(chunked.xd4wrMJ58));
        }
    }
}
