/*
 * Checks the shared ByteDataConverter instance in three areas. The first is hex conversion with a
 * start position, and the second is high-byte-first integer packing that reads back. The third is
 * a keyed string encoding whose output is only upper-case hex digits and decodes back to the
 * input.
 */
using UitilityFrameX.Tools;
using Xunit;

namespace NetComm.Tests
{
    public class ByteDataConverterTests : TestBase
    {
        [Fact]
        public void HexRoundTripIsUpperCaseWithoutSeparators()
        {
            var c = ByteDataConverter.Instance;
            // Start position 1 skips the leading 0x00, so three bytes become the six digits
            // "7EABFF" with no separators.
            var hex = c.Byte2Hex(new byte[] { 0x00, 0x7e, 0xab, 0xff }, 1);
            Assert.Equal("7EABFF", hex);
            // Argument 2 passes over the leading "7E", so only AB and FF are decoded.
            Assert.Equal(new byte[] { 0xab, 0xff }, c.Hex2Byte(hex, 2));
            Assert.Equal("ab", c.HexToStr("6162"));
        }

        [Fact]
        public void IntegersAreWrittenHighByteFirstAndReadBack()
        {
            var c = ByteDataConverter.Instance;
            Assert.Equal(new byte[] { 0x12, 0x34 }, c.ConvertInt16ToBytes(0x1234));
            // With false the bytes come out 01 02 03 04, which is the same high-byte-first order
            // as the Int16 case.
            var b = c.ConvertInt32ToBytes(0x01020304, false);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, b);
            Assert.Equal(0x01020304, c.ConvertBytesToInt32(b));
            Assert.Equal(-5, c.ConvertBytesToInt32(c.ConvertInt32ToBytes(-5, false)));
        }

        [Fact]
        public void SimpleEncodeIsKeyedReversibleAndListSafe()
        {
            var c = ByteDataConverter.Instance;
            // The text mixes a semicolon, comma, space and non-ASCII characters, and the hex-only
            // pattern below shows none of them survive encoding.
            var text = "netShareServers;a,b 中文";
            var enc = c.SimpleEncodeString(text, 4);
            Assert.Matches("^[0-9A-F]+$", enc);
            // A different key gives a different encoding of the same text.
            Assert.NotEqual(enc, c.SimpleEncodeString(text, 2));
            Assert.Equal(text, c.SimpleDecodeString(enc, 4));
            Assert.Equal(text, c.SimpleDecodeString(c.SimpleEncodeString(text)));
        }
    }
}
