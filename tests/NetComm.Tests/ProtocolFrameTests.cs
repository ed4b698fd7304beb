/*
 * Tests the 7E-framed protocol. Frames are built with TcpMessageCreator, cut from a byte buffer by
 * ProccessEx and parsed by TcpMessageAnalyser, and the 7A/7B field encoding of ProtoDataHelper is
 * checked as well. ProccessEx takes the buffer by ref and returns whole frames as hex. Bytes it
 * consumed leave the buffer and an incomplete tail stays for the next call. ParseOne requires
 * exactly one frame with nothing left over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UitilityFrameX.Tools;
using Xunit;

namespace NetComm.Tests
{
    public class ProtocolFrameTests : TestBase
    {
        private static string Hex(byte[] b) => ByteDataConverter.Instance.Byte2Hex(b, 0);

        private static List<string> Split(List<byte> buf) => ST<ProtoDataHelper>.Obj.ProccessEx(ref buf);

        /// <summary>
        /// Used only for frames expected to stand alone.
        /// </summary>
        private static EtyBase ParseOne(byte[] frame)
        {
            var buf = frame.ToList();
            var hex = ST<ProtoDataHelper>.Obj.ProccessEx(ref buf);
            Assert.Single(hex);
            Assert.Empty(buf);
            return ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(hex[0]);
        }

        [Fact]
        public void HeartAndRegBagsCarryTheirHeaderFields()
        {
            var c = ST<TcpMessageCreator>.Obj;
            // A heart bag with serial 0x1234 must start and end with 0x7E and parse as msgId 0002
            // with no body.
            var heart = c.GetHeartBag("13800138000", 0x1234);
            Assert.Equal(0x7E, heart[0]);
            Assert.Equal(0x7E, heart[heart.Length - 1]);
            var ety = ParseOne(heart);
            Assert.Equal("0002", ety.msgId);
            Assert.Equal("13800138000", ety.devNum);
            Assert.Equal(0x1234, ety.recieveSN);
            Assert.Equal(0, ety.msgLength);
            Assert.Equal("", ety.msgContent);

            // A registration without text carries 26 bytes of FF. With "abc" the body is the ASCII
            // bytes 616263.
            ety = ParseOne(c.GetRegBag("0", 5));
            Assert.Equal("0100", ety.msgId);
            Assert.Equal("0", ety.devNum);
            Assert.Equal(26, ety.msgLength);
            Assert.Equal(string.Concat(Enumerable.Repeat("FF", 26)), ety.msgContent);

            Assert.Equal("616263", ParseOne(c.GetRegBag("7", 5, "abc")).msgContent);
        }

        [Fact]
        public void EscapeBytesInHeaderAndContentSurvive()
        {
            // The content holds 7E and 7D, and also the literal pairs 7D 01 and 7D 02, which must
            // not be read as escapes on the way back.
            var content = new byte[] { 0x7E, 0x7D, 0x01, 0x7D, 0x02, 0x7E, 0x7E };
            // 0x7E7D as serial number puts both escape bytes in the header too.
            var frame = ST<TcpMessageCreator>.Obj.GetSendMessageByParam("1", 0x7E7D, new byte[] { 0x8E, 0xEA }, content);
            // Only the opening and closing 7E remain, so every 7E inside the frame was escaped.
            Assert.Equal(2, frame.Count(b => b == 0x7E));
            // 7E becomes 7D02 and 7D becomes 7D01, so content starting 7E 7D yields 7D027D01.
            Assert.Contains("7D027D01", Hex(frame));

            // Parsing undoes the escapes, so id, serial, length and content all match what was
            // built.
            var ety = ParseOne(frame);
            Assert.Equal("8EEA", ety.msgId);
            Assert.Equal(0x7E7D, ety.recieveSN);
            Assert.Equal(content.Length, ety.msgLength);
            Assert.Equal(Hex(content), ety.msgContent);
        }

        [Fact]
        public void BufferYieldsWholeFramesAndKeepsThePartialOne()
        {
            var c = ST<TcpMessageCreator>.Obj;
            var f1 = c.GetHeartBag("1", 1);
            var f2 = c.GetRegBag("2", 2, "x");
            var f3 = c.GetRegBag("3", 3, "tail");
            var buf = new List<byte>();
            buf.AddRange(f1);
            buf.AddRange(f2);
            // Two whole frames plus only the first 6 bytes of the third.
            buf.AddRange(f3.Take(6));

            var frames = Split(buf);
            Assert.Equal(2, frames.Count);
            Assert.Equal("1", ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(frames[0]).devNum);
            // 78 is the hex of the body "x".
            Assert.Equal("78", ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(frames[1]).msgContent);
            // The partial tail must be left in the buffer unchanged.
            Assert.Equal(f3.Take(6), buf);

            // Once the rest arrives, the next call returns the third frame whole and empties the
            // buffer.
            buf.AddRange(f3.Skip(6));
            frames = ST<ProtoDataHelper>.Obj.ProccessEx(ref buf);
            Assert.Single(frames);
            Assert.Equal(Hex(f3), frames[0]);
            Assert.Empty(buf);
        }

        [Fact]
        public void CorruptChecksumIsDroppedAndNextFrameStillParses()
        {
            var c = ST<TcpMessageCreator>.Obj;
            var bad = c.GetRegBag("1", 1, "abc");
            // The checksum is the byte before the closing 7E; 0x10 flips it without making 7E/7D.
            bad[bad.Length - 2] ^= 0x10;
            var good = c.GetHeartBag("2", 2);
            // The garbage bytes 00 11 come before the bad frame. Both are dropped and the buffer
            // is emptied.
            var buf = new List<byte> { 0x00, 0x11 };
            buf.AddRange(bad);
            buf.AddRange(good);

            var frames = Split(buf);
            Assert.Single(frames);
            Assert.Equal(Hex(good), frames[0]);
            Assert.Empty(buf);

            // After lost sync the closing 7E of a cut frame sits right before the next frame's 7E.
            buf = new List<byte> { 0x11, 0x7E };
            // The stray 7E followed by the frame's own 7E must not give an empty or shifted frame,
            // only the good one.
            buf.AddRange(good);
            frames = Split(buf);
            Assert.Single(frames);
            Assert.Equal(Hex(good), frames[0]);
            Assert.Empty(buf);
        }

        [Fact]
        public void FieldEncodingEscapesSeparatorBytesAndDecodesBack()
        {
            var p = ST<ProtoDataHelper>.Obj;
            // 0x7A separates fields, 0x7B escapes: 7B -> 7B01, 7A -> 7B02. Fields 3 and 4 are raw bytes.
            var enc = p.EncodeString(new object[] { "z", "{", "a", new byte[] { 0x7A, 0x7B }, new byte[0], "中文" });
            // Traced: "z" is 7A and becomes 7B02, "{" is 7B and becomes 7B01, "a" stays 61. The
            // bytes 7A 7B become 7B027B01, and the empty array leaves nothing between two
            // separators. The two Chinese characters take two bytes each.
            Assert.Equal("7B02" + "7A" + "7B01" + "7A" + "61" + "7A" + "7B027B01" + "7A" + "" + "7A" + "D6D0CEC4", Hex(enc));

            var dec = p.DecodeString(Hex(enc));
            // Decoding returns strings and byte arrays by position, so fields 3 and 4 come back as
            // byte[].
            Assert.Equal(new object[] { "z", "{", "a", new byte[] { 0x7A, 0x7B }, new byte[0], "中文" }, dec);

            // A fixed seed makes a failing case reproducible.
            var rnd = new Random(7);
            for (int n = 0; n < 200; n++)
            {
                var b3 = new byte[rnd.Next(0, 12)];
                var b4 = new byte[rnd.Next(0, 12)];
                rnd.NextBytes(b3);
                rnd.NextBytes(b4);
                // Biased towards the escape bytes and their nibbles.
                for (int i = 0; i < b4.Length; i++) if (rnd.Next(3) == 0) b4[i] = (byte)(0x7A + rnd.Next(2));
                // Round trip with byte fields 3 and 4 and a last string made of the escape
                // characters.
                var back = p.DecodeString(Hex(p.EncodeString(new object[] { "f", "t", "n", b3, b4, "{z}" })));
                Assert.Equal(b3, (byte[])back[3]);
                Assert.Equal(b4, (byte[])back[4]);
                Assert.Equal("{z}", back[5]);
            }

            // 7A and 7B count only as whole bytes, not as the nibbles of two neighbouring bytes.
            var b = new byte[] { 0x17, 0xB0, 0x27, 0xA0 };
            // The hex 17B027A0 contains "7B02" and "7A" across byte boundaries, but the bytes are
            // copied unchanged. Only the whole byte "{" becomes 7B01.
            Assert.Equal("66" + "7A" + "74" + "7A" + "6E" + "7A" + "17B027A0" + "7A" + "" + "7A" + "7B01", Hex(p.EncodeString(new object[] { "f", "t", "n", b, new byte[0], "{" })));
            // Field 4 "07B02F" decodes to the bytes 07 B0 2F, not to an escape. Field 5 "78"
            // decodes to "x".
            var split = p.DecodeString("66" + "7A" + "74" + "7A" + "6E" + "7A" + "17B027A0" + "7A" + "07B02F" + "7A" + "78");
            Assert.Equal(6, split.Length);
            Assert.Equal(b, (byte[])split[3]);
            Assert.Equal(new byte[] { 0x07, 0xB0, 0x2F }, (byte[])split[4]);
            Assert.Equal("x", split[5]);
        }
    }
}
