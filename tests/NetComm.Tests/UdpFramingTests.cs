/*
 * Checks the UDP message layer. UdpMsgHelper packs an EtyMessage, a device number and a serial
 * into one framed datagram and unpacks it again. UdpFunctionHelper wraps each datagram in split
 * markers so that RemoveSplit can recover the datagrams from a byte stream cut at any point. The
 * second test shows that RemoveSplit keeps unfinished bytes inside its helper object between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetComm.Biz;
using Xunit;

namespace NetComm.Tests
{
    public class UdpFramingTests : TestBase
    {
        [Fact]
        public void CompactFrameRoundTripsAndRejectsTruncatedBuffer()
        {
            // The content holds the same byte values that open and close the frame, plus 0xFF, and
            // the string list includes non-ASCII text and an empty entry; all of these must
            // survive the round trip.
            var sent = new EtyMessage
            {
                funId = "udpOpen",
                byteUid = new byte[] { 1, 2, 3 },
                byteContent = new byte[] { 0x6E, 0x5E, 0x00, 0xFF },
                msgContentList = new List<string> { "中文", "", "127.0.0.1:5000" },
            };
            var h = ST<UdpMsgHelper>.Obj;
            var bytes = h.GetSendMessageByEty("1001", 9, sent);
            Assert.Equal(0x6E, bytes[0]);
            Assert.Equal(0x5E, bytes[bytes.Length - 1]);

            var got = h.GetEtyMessageByBytes(bytes);
            // Unpacking sets msgId to 8EEA and returns the serial and device number that were
            // passed to GetSendMessageByEty. operateTime, which is not set above, round-trips as
            // well.
            Assert.Equal("8EEA", got.msgId);
            Assert.Equal(9, got.recieveSN);
            Assert.Equal("1001", got.devNum);
            Assert.Equal(sent.funId, got.funId);
            Assert.Equal(sent.operateTime, got.operateTime);
            Assert.Equal(sent.byteUid, got.byteUid);
            Assert.Equal(sent.byteContent, got.byteContent);
            Assert.Equal(sent.msgContentList, got.msgContentList);

            // Dropping the last three bytes leaves the frame incomplete, and unpacking then throws
            // ArgumentException naming bytes.
            var cut = bytes.Take(bytes.Length - 3).ToArray();
            var ex = Assert.Throws<ArgumentException>(() => h.GetEtyMessageByBytes(cut));
            Assert.Equal("bytes", ex.ParamName);
        }

        [Fact]
        public void SplitMarkersJoinDatagramsAndRemoveSplitRecoversThemAcrossCalls()
        {
            var a = new byte[] { 0x8E, 0x01, 0x7B, 0x40 };
            // b starts with 0x00 and holds two 0x8E bytes in a row, the value a marker starts
            // with, so the content looks partly like a marker.
            var b = new byte[] { 0x00, 0x8E, 0x8E, 0xFF, 0x10 };
            var sa = (byte[])a.Clone();
            var sb = (byte[])b.Clone();
            var adder = new UdpFunctionHelper();
            adder.AddSplit(ref sa);
            adder.AddSplit(ref sb);
            // AddSplit puts the same marker before and after the data, so the marker is half of
            // the added bytes. For example, if sa were 8 bytes longer than the 4 bytes of a, the
            // marker would be 4 bytes.
            var marker = sa.Take((sa.Length - a.Length) / 2).ToArray();
            Assert.Equal(0x8E, marker[0]);
            Assert.Equal(marker, sa.Skip(a.Length + marker.Length));
            var stream = sa.Concat(sb).ToArray();

            var whole = stream;
            // One call on the whole stream gives both datagrams in order.
            var all = new UdpFunctionHelper().RemoveSplit(ref whole);
            Assert.Equal(new[] { a, b }, all);

            // Every cut point, including ones inside a marker, gives the same two datagrams.
            for (int cut = 1; cut < stream.Length; cut++)
            {
                // A fresh helper is used for each cut, and the p1 call alone cannot yield b. For
                // both datagrams to come back, r must keep the bytes of p1 after its last complete
                // datagram until the p2 call.
                var r = new UdpFunctionHelper();
                var p1 = stream.Take(cut).ToArray();
                var p2 = stream.Skip(cut).ToArray();
                var got = r.RemoveSplit(ref p1).Concat(r.RemoveSplit(ref p2)).ToList();
                Assert.Equal(new[] { a, b }, got);
            }
        }
    }
}
