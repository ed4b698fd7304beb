/*
 * Checks that VisitorRecieveHelper reads a header made by CreateVisitorByte back into its six
 * fields and cuts it from the buffer, leaving the data that followed.
 */
using System;
using System.Linq;
using System.Text;
using NetComm.Nat123Visitor;
using Xunit;

namespace NetComm.Tests
{
    public class VisitorHeaderTests : TestBase
    {
        [Fact]
        public void HeaderIsParsedOnceCompleteAndCutFromTheFollowingData()
        {
            var h = ST<VisitorRecieveHelper>.Obj;
            var header = h.CreateVisitorByte("site.example", "8080", "127.0.0.1", true, false, true);
            var payload = Encoding.UTF8.GetBytes("GET / HTTP/1.1\r\n\r\n");
            var all = header.Concat(payload).ToArray();

            // A header still missing its end marker is left untouched for the next read.
            var part = all.Take(header.Length - 5).ToArray();
            // before keeps the original array reference, so Assert.Same shows the ref argument was
            // not replaced.
            var before = part;
            Assert.Null(h.RebuilConfigItemByReiceveByte(ref part));
            Assert.Same(before, part);

            var items = h.RebuilConfigItemByReiceveByte(ref all);
            // The boolean fields come back as their ToString text, True and False.
            Assert.Equal(new[] { "site.example", "8080", "127.0.0.1", "True", "False", "True" }, items);
            Assert.Equal(payload, all);

            // Data with no header gives null and is left as it was.
            var plain = (byte[])payload.Clone();
            Assert.Null(h.RebuilConfigItemByReiceveByte(ref plain));
            Assert.Equal(payload, plain);
        }
    }
}
