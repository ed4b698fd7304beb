/*
 * Pins the outputs of the utility conversion helpers: try-style parsers that fall back instead of
 * throwing, regex and index-range replacement, byte-width string truncation, database value
 * reading, full-width to half-width conversion, the 16-bit car type code, Base64, MD5 and
 * reversible encoding, hex-coded XML to table rows, object serialisation with gzip, and the GBK
 * encoding. Each test is self-contained apart from the time zone test, which changes the process
 * TZ variable and restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Melmeza.UitilityFrame.IO;
using Melmeza.UitilityFrame.Tools;
using UitilityFrameX.Jp;
using UitilityFrameX.Tools;
using Xunit;
using Encoder = UitilityFrameX.IO.Encoder;

namespace NetComm.Tests
{
    public class ConversionTests : TestBase
    {
        [Fact]
        public void TryConversionsGiveAFallbackInsteadOfThrowing()
        {
            // The try parsers return a default on bad or null input: "x1" and a null object both
            // give 0 rather than an exception.
            Assert.Equal(12, "12".ToIntTry());
            Assert.Equal(0, "x1".ToIntTry());
            Assert.Equal(0, ((object)null).ToIntTry());
            Assert.Equal(1.5f, "1.5".ToFloatTry());
            Assert.True("True".ToBoolTry());
            // Only a boolean word parses as true here, so the digit "1" gives false.
            Assert.False("1".ToBoolTry());
            Assert.Equal("是", true.ToYesNo());
            // ToYesNoNum treats only "1" as yes, so the word "yes" maps to the no text.
            Assert.Equal("是", "1".ToYesNoNum());
            Assert.Equal("否", "yes".ToYesNoNum());
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), "2024-01-02 03:04:05".ToDateTimeTry());
            // An unparsable date falls back to DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, "not a date".ToDateTimeTry());
            Assert.Equal("20240102", new DateTime(2024, 1, 2).ToyyyyMMddTry());
            // The HTML date form is the RFC 1123 layout with a GMT suffix, and an Unspecified kind
            // is printed as is.
            Assert.Equal("Tue, 02 Jan 2024 00:00:00 GMT", new DateTime(2024, 1, 2).ToHtmlDateTimeTry());
        }

        [Fact]
        public void HtmlDateOfALocalTimeIsItsGmtTime()
        {
            var tz = Environment.GetEnvironmentVariable("TZ");
            // The new TZ value only takes effect after the cached local zone is cleared, and the
            // finally block restores and clears again so other tests see the usual zone.
            Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai"); // UTC+8, so local and GMT differ
            TimeZoneInfo.ClearCachedData();
            try
            {
                var local = new DateTime(2024, 1, 2, 8, 30, 0, DateTimeKind.Local);
                // 08:30 local at UTC+8 is 00:30 GMT, so the helper must convert a Local kind to
                // universal time before formatting.
                Assert.Equal("Tue, 02 Jan 2024 00:30:00 GMT", local.ToHtmlDateTimeTry());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ReplaceHelpersSwapGivenRangesLeftToRight()
        {
            Assert.Equal("Hello", "Hello".ReplaceRegEx("l+", "L")); // notdo defaults to true
            Assert.Equal("HeLo", "HeLLo".ReplaceRegEx("l+", "L", false));
            // Each Match is cast to Group so the same list can drive both the string and
            // StringBuilder overloads of ReplaceGroups.
            var ms = Regex.Matches("a=1;b=22;", @"\d+").Cast<Match>().Select(m => (Group)m).ToList();
            // The replacements are longer than or equal to the matches, so each later group must
            // be placed using offsets shifted by the earlier ones, e.g. "22" becomes "YY" at the
            // right spot after "1" became "X".
            Assert.Equal("a=X;b=YY;", "a=1;b=22;".ReplaceGroups(ms, new List<string> { "X", "YY" }));
            Assert.Equal("a=X;b=YY;", new StringBuilder("a=1;b=22;").ReplaceGroups(ms, new List<string> { "X", "YY" }).ToString());
            // Start index 2 with length 2 removes "cd" from "abcdef", giving "ab" + "-" + "ef".
            Assert.Equal("ab-ef", "abcdef".ReplaceGroup(2, 2, "-"));
            // On "abcd" the same range runs to the end, so nothing follows the dash.
            Assert.Equal("ab-", new StringBuilder("abcd").ReplaceGroup(2, 2, "-").ToString());
        }

        [Fact]
        public void FirstStringCountsChineseAsTwoBytes()
        {
            // With a Chinese character counted as two, "ab中" uses exactly 4, and "..." marks that
            // more text was cut.
            Assert.Equal("ab中...", "ab中文cd".GetFirstString(4));
            // Text already within the limit comes back with no "...".
            Assert.Equal("ab", "ab".GetFirstString(4));
            Assert.Equal("ab", "ab中文".GetFirstStringEx(4)); // Ex keeps what stays strictly under the length
            // ExEx returns the whole string even though its two-byte count is 8, which is over the
            // limit of 6.
            Assert.Equal("ab中文cd", "ab中文cd".GetFirstStringExEx(6));
            // Two bytes hold exactly one Chinese character, so "中" is kept and the rest is
            // dropped.
            Assert.Equal("中", "中文abc".GetFirstStringExEx(2));
        }

        [Fact]
        public void ConverterReadsDbValuesAndMakesFullWidthHalfWidth()
        {
            var c = Converter.Instance;
            // Trailing spaces are trimmed before parsing, and a DBNull or null input yields 0 or
            // the empty string instead of throwing.
            Assert.Equal(42, c.GetIntValueByObject("42  "));
            Assert.Equal(0, c.GetIntValueByObject(DBNull.Value));
            Assert.Equal(2.5, c.GetDoubleValueByObject("2.5"));
            Assert.Equal("", c.GetStringValueByObject(null));
            // Full-width letters, digits and punctuation map to ASCII, and the ideographic space
            // becomes a plain space.
            Assert.Equal("AB12 ,x", c.ToDBC("ＡＢ１２　，ｘ"));
        }

        [Fact]
        public void CarTypesRoundTripThroughSixteenBits()
        {
            var h = CarTypeHelper.Instance;
            var bits = h.GetBinaryCarType(new List<string> { "A1", "C1", "C5" });
            // Each known type owns one position in the 16-character string: A1 sets index 0, C1
            // sets index 10 and C5 sets index 15.
            Assert.Equal("1000000000100001", bits);
            // Decoding returns the types in reverse position order, so C5 comes first.
            Assert.Equal(new[] { "C5", "C1", "A1" }, h.GetCarTypeListByBinary(bits));
            // A string that is not 16 characters long decodes to an empty list.
            Assert.Empty(h.GetCarTypeListByBinary("101"));
        }

        [Fact]
        public void Base64AndEncoderRoundTrip()
        {
            var b = new Base64Helper();
            // The string is encoded as UTF-8 before Base64, so 3 bytes per Chinese character plus
            // "a" make 7 bytes and one padding "=" pair.
            Assert.Equal("5Lit5paHYQ==", b.StringToBase64String("中文a"));
            Assert.Equal("中文a", b.Base64StringToString("5Lit5paHYQ=="));
            Assert.Equal(new byte[] { 0, 255, 7 }, b.Base64ToBytes(b.toBase64(new byte[] { 0, 255, 7 })));
            Assert.Matches("^[0-9]{6}$", b.RandNumber(6));

            var e = Encoder.Instance;
            // This is the standard MD5 of "abc" in lower-case hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", e.Md5("abc"));
            var secret = e.Encode("口令 secret");
            Assert.NotEqual("口令 secret", secret);
            Assert.Equal("口令 secret", e.Decode(secret));
            // Decode returns the empty string instead of throwing when the input is not valid
            // Base64.
            Assert.Equal("", e.Decode("not base64!"));
        }

        [Fact]
        public void TableRowByAMissingColumnNameIsNull()
        {
            // The XML carries a trailing space and is passed to GetBuyInfoTable as the hex of its
            // UTF-8 bytes.
            var xml = "<tmpDataSet><t><a>1</a><b>2</b></t></tmpDataSet> ";
            var row = NetComm.Global.GetBuyInfoTable(ByteDataConverter.Instance.Byte2Hex(Encoding.UTF8.GetBytes(xml), 0)).Rows[0];
            Assert.Equal("1", row["a"]);
            Assert.Equal("2", row["b"]);
            // Indexing a row by a column the table lacks yields null here instead of throwing.
            Assert.Null(row["c"]);
        }

        [Fact]
        public void ByteSerialRoundTripsObjectsAndGzip()
        {
            var list = new List<string> { "a", "中" };
            Assert.Equal(list, (List<string>)ByteSerial.ByteArrayToObject(ByteSerial.ObjectToByteArray(list)));

            var data = Encoding.UTF8.GetBytes(new string('z', 2000) + "尾");
            var packed = ByteSerial.Compress(data);
            // 2000 repeated characters compress well, so the gzip output must be shorter than the
            // input.
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, ByteSerial.Decompress(packed));
            var plain = new byte[] { 1, 2, 3 };
            // Input that is not gzip data comes back as the same array instance when the second
            // argument is left out.
            Assert.Same(plain, ByteSerial.Decompress(plain));
            // With true as the second argument, the same non-gzip input throws instead.
            Assert.ThrowsAny<Exception>(() => ByteSerial.Decompress(plain, true));
        }

        [Fact]
        public void Nat123EncodingIsGbk()
        {
            var gbk = Nat123Encoding.Default;
            // Code page 936 is the GBK code page, which encodes "中" as two bytes and "A" as one.
            Assert.Equal(936, gbk.CodePage);
            Assert.Equal(new byte[] { 0xD6, 0xD0, 0x41 }, gbk.GetBytes("中A"));
            Assert.Equal("中A", gbk.GetString(new byte[] { 0xD6, 0xD0, 0x41 }));
            // GB2312 decodes the same two bytes to the same character, so data from either
            // encoding reads alike.
            Assert.Equal("中", Encoding.GetEncoding("GB2312").GetString(new byte[] { 0xD6, 0xD0 }));
        }
    }
}
