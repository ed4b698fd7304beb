/*
 * Feeds raw HTTP text to HttpCacheProcessor and checks the parsed fields it leaves in mss.
 * Requests go through analyseRequest and responses through AnalyseResponse, each on a processor
 * built from a fixed ConfigItem whose visit site name is the only varying part. Covered are the
 * method, folder path, extension, length, host and cookie of requests, and the status, type,
 * length, chunking and body of responses.
 */
using System.Text;
using NetComm.PureTcp;
using NetCommClient;
using NetCommClient.VirtualDriver;
using Xunit;

namespace NetComm.Tests
{
    public class HttpRuleTests : TestBase
    {
        /// <summary>
        /// Only visitSiteName changes between tests; an empty one leaves the request's own Host
        /// header in place.
        /// </summary>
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
            // The bytes are passed by ref, so the processor may replace them, and the tests read
            // only mss.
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
            Assert.Equal(RequestMethod.POST, post.requestMethod);
            // The path is the folder part: the file name and the query are cut off.
            Assert.Equal("/shop", post.folderPath);
            Assert.Equal(".html", post.fileExtension);
            Assert.Equal(7, post.requestContentLength);
            // A configured visit site name replaces the Host header.
            Assert.Equal("site.example", post.host);
            // Trim is used because the stored cookie may keep spacing around the header value.
            Assert.Equal("a=1; b=2", post.cookie.Trim());

            var get = Request("", "GET /js/app.js?v=1.2 HTTP/1.1\r\nHost:  127.0.0.1:5000 \r\n\r\n").mss;
            Assert.Equal(RequestMethod.GET, get.requestMethod);
            Assert.Equal("/js", get.folderPath);
            // A dot after the '?' is not taken as the extension.
            Assert.Equal(".js", get.fileExtension);
            // The spaces around the Host value are trimmed away.
            Assert.Equal("127.0.0.1:5000", get.host);
            // With no Content-Length the length is 0, and with no Cookie header the cookie stays
            // null.
            Assert.Equal(0, get.requestContentLength);
            Assert.Null(get.cookie);
        }

        [Fact]
        public void ResponseHeadersSetStatusLengthTypeAndBody()
        {
            var body = "<p>你好</p>";
            // 13 is the UTF-8 size of the body: "<p>" is 3 bytes, the two Chinese characters are 6
            // and "</p>" is 4.
            var ok = Response("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: 13\r\n\r\n" + body).mss;
            Assert.True(ok.isOk);
            Assert.False(ok.isNotFound);
            Assert.True(ok.isHtml);
            Assert.False(ok.isChunked);
            Assert.Equal(13, ok.responseContentLength);
            Assert.Equal(Encoding.UTF8.GetBytes(body), ok.responseBodyBytes);

            // 0x1a is 26, the length of the alphabet chunk that follows.
            var chunked = Response("HTTP/1.1 404 Not Found\r\nTransfer-Encoding: chunked\r\nContent-Type: text/css\r\n\r\n1a\r\nabcdefghijklmnopqrstuvwxyz\r\n0\r\n\r\n").mss;
            Assert.False(chunked.isOk);
            Assert.True(chunked.isNotFound);
            Assert.True(chunked.isChunked);
            Assert.False(chunked.isHtml);
            // Without Content-Length the first chunk size stands in for the length.
            Assert.True(chunked.hasChunkedBody);
            Assert.Equal(0x1a, chunked.responseContentLength);
            // The chunk sizes and the closing zero chunk stay in the body; they are not decoded
            // away.
            Assert.Equal("1a\r\nabcdefghijklmnopqrstuvwxyz\r\n0\r\n\r\n", Encoding.UTF8.GetString(chunked.responseBodyBytes));
        }
    }
}
