/*
 * Round-trips an EtyMessage through the whole codec: TcpMessageCreator builds the outgoing bytes,
 * ProtoDataHelper.ProccessEx splits them into frames, and TcpMessageAnalyser first reads the frame
 * header as an EtyBase and then reads the message body. The tests check that every field comes
 * back equal and that the server and client creators stamp different message ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NetComm.Tests
{
    public class EtyMessageCodecTests : TestBase
    {
        /// <summary>
        /// Builds one message for device "13800138000" with serial number 42, requires exactly one
        /// frame back from the buffer, and returns both the parsed header (through etyBase) and the
        /// rebuilt message.
        /// </summary>
        private static EtyMessage RoundTrip(TcpMessageCreator creator, EtyMessage sent, out EtyBase etyBase)
        {
            var buf = creator.GetSendMessageByEty("13800138000", 42, sent).ToList();
            var frames = ST<ProtoDataHelper>.Obj.ProccessEx(ref buf);
            Assert.Single(frames);
            etyBase = ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(frames[0]);
            return ST<TcpMessageAnalyser>.Obj.GetEtyMessageByEtyBase(etyBase);
        }

        [Fact]
        public void EveryFieldComesBackEqual()
        {
            // The uid holds assorted byte values, including zero. The content is 300 bytes
            // counting 0 to 255 and then wrapping to 0 to 43. The list holds an empty entry and
            // entries with commas, semicolons, tildes and braces. All of these must come back byte
            // for byte.
            var sent = new EtyMessage
            {
                funId = "login{z}",
                byteUid = new byte[] { 0x7E, 0x7D, 0x7A, 0x7B, 0x00 },
                byteContent = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray(),
                msgContentList = new List<string> { "中文内容", "", "a,b;c", "~}|{z" },
            };
            var got = RoundTrip(ST<TcpMessageCreator>.Obj, sent, out var etyBase);

            // The server-side creator stamps this message id, and the client-side test checks a
            // different one.
            Assert.Equal("8EEA", etyBase.msgId);
            Assert.Equal("13800138000", got.devNum);
            Assert.Equal(42, got.recieveSN);
            Assert.Equal(sent.funId, got.funId);
            // operateTime and operateNum are left at their defaults, so equality shows that the
            // defaults survive the trip too.
            Assert.Equal(sent.operateTime, got.operateTime);
            Assert.Equal(sent.operateNum, got.operateNum);
            Assert.Equal(sent.byteUid, got.byteUid);
            Assert.Equal(sent.byteContent, got.byteContent);
            Assert.Equal(sent.msgContentList, got.msgContentList);
        }

        [Fact]
        public void ClientCreatorUsesItsOwnMessageIdAndEmptyLeadingFieldKeepsPositions()
        {
            // funId is empty yet comes before the content fields, so the list entry "x" must still
            // land in the list and not shift into funId.
            var sent = new EtyMessage { funId = "", msgContentList = new List<string> { "x" } };
            var got = RoundTrip(new TcpMessageCreator { isClient = true }, sent, out var etyBase);

            Assert.Equal("0DDA", etyBase.msgId);
            Assert.Equal("", got.funId);
            Assert.Equal(sent.operateTime, got.operateTime);
            Assert.Equal(sent.operateNum, got.operateNum);
            Assert.Equal(new[] { "x" }, got.msgContentList);
        }
    }
}
