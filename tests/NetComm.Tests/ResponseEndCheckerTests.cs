/*
 * Tests IsResponseEndChecker.CheckByte, which says whether buffered HTTP response bytes form a
 * complete response. Check turns text into UTF-8 bytes, runs the checker with the merge flag, and
 * returns the result, the length-equal flag and the possibly rewritten text.
 */
using System;
using System.Text;
using NetComm.Cache;
using Xunit;

namespace NetComm.Tests
{
    public class ResponseEndCheckerTests : TestBase
    {
        private static bool Check(string text, out bool lengthEqual, bool modify = false) =>
            Check(text, out lengthEqual, out _, modify);

        private static bool Check(string text, out bool lengthEqual, out string after, bool modify)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            lengthEqual = false;
            var done = new IsResponseEndChecker().CheckByte(ref bytes, modify, ref lengthEqual);
            after = Encoding.UTF8.GetString(bytes);
            return done;
        }

        [Fact]
        public void ContentLengthResponseIsCompleteOnlyWithTheWholeBody()
        {
            // Content-Length counts bytes, and each of 你 and 好 is 3 UTF-8 bytes. 你 (3) is
            // incomplete, 你好 (6) is complete with lengthEqual set, and 你好! (7) is complete with
            // lengthEqual false.
            const string head = "HTTP/1.1 200 OK\r\nContent-Length: 6\r\n\r\n";
            Assert.False(Check(head + "你", out var eq));
            Assert.False(eq);
            Assert.True(Check(head + "你好", out eq));
            Assert.True(eq);
            Assert.True(Check(head + "你好!", out eq));
            Assert.False(eq);
            // Other statuses are not inspected.
            Assert.True(Check("HTTP/1.1 404 Not Found\r\nContent-Length: 6\r\n\r\n", out eq));
        }

        [Fact]
        public void ChunkedResponseIsCompleteAtTheZeroChunkAndCanBeMerged()
        {
            const string head = "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n";
            // Not complete until the zero-size chunk and its closing CRLF have arrived.
            Assert.False(Check(head + "5\r\nhel", out _));
            Assert.False(Check(head + "5\r\nhello\r\n", out _));
            Assert.False(Check(head + "5\r\nhello\r\n6\r\n world\r\n", out _));

            var full = head + "5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n";
            Assert.True(Check(full, out _, out var same, false));
            Assert.Equal(full, same);
            // With merging, the 5- and 6-byte chunks become one chunk of 11 bytes, written in hex
            // as b.
            Assert.True(Check(full, out _, out var merged, true));
            Assert.Equal(head + "b\r\nhello world\r\n0\r\n\r\n", merged);
        }
    }
}
