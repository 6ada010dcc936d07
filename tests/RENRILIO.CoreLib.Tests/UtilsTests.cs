/*
 * These tests cover the static helpers in RENRILIO.CoreLib.Utils, which are pure functions and
 * need no database. Converter turns text into RENRILIOId, IdConverter moves numbers between the
 * BigId and UlongId forms, and BytesParser packs text into a byte buffer and reads it back. Each
 * test checks successful conversions first and then the failing inputs.
 */
using System;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Utils;
using Xunit;

namespace RENRILIO.CoreLib.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void Converter_ParsesGuidNumberAndList_AndConvertThrowsOnBadText()
        {
            var guid = Guid.NewGuid();
            // A Guid string and a plain decimal both parse, and the result is compared with ==
            // straight against the Guid and the ulong.
            Assert.True(Converter.TryParseRENRILIOId(guid.ToString(), out var fromGuid));
            Assert.True(fromGuid == guid);
            Assert.True(Converter.TryParseRENRILIOId("42", out var fromNumber));
            Assert.True(fromNumber == 42UL);
            // The bracketed form parses to the two-part id, and Value keeps the original text
            // "[1,2]".
            Assert.Equal(new RENRILIOId(1, 2), Converter.Convert("[1,2]"));
            Assert.Equal("[1,2]", Converter.Convert("[1,2]").Value);

            // A failed parse returns false and sets the out value to RENRILIOId.Empty, while
            // Convert throws InvalidCastException on the same text.
            Assert.False(Converter.TryParseRENRILIOId("not an id", out var bad));
            Assert.Equal(RENRILIOId.Empty, bad);
            Assert.False(Converter.TryParseRENRILIOId(null, out _));
            Assert.Throws<InvalidCastException>(() => Converter.Convert("not an id"));

            // For the nullable variant, null counts as success with a null result, while
            // unparsable text still fails.
            Assert.True(Converter.TryParseRENRILIOIdNullable(null, out var none));
            Assert.Null(none);
            Assert.True(Converter.TryParseRENRILIOIdNullable("7", out var seven));
            Assert.True(seven.Value == 7UL);
            Assert.False(Converter.TryParseRENRILIOIdNullable("x", out _));
        }

        [Fact]
        public void IdConverter_ConvertsBetweenBigIdAndUlongId()
        {
            // lib 12, id 345: BigId 120000345, UlongId 3450012.
            Assert.Equal(120000345UL, IdConverter.GetBigId(12, 345));
            Assert.Equal(3450012UL, IdConverter.GetUlongId(12, 345));
            // Each conversion is checked in both directions and from both numeric and string
            // input, against the two numbers in the example above.
            Assert.Equal(3450012UL, IdConverter.ConvertBigIdToUlongId(120000345UL));
            Assert.Equal(3450012UL, IdConverter.ConvertBigIdToUlongId("120000345"));
            Assert.Equal(120000345UL, IdConverter.ConvertUlongIdToBigId(3450012UL));
            Assert.Equal(120000345UL, IdConverter.ConvertUlongIdToBigId("3450012"));
            Assert.Equal((ushort)12, IdConverter.ExtractLibFromBigId("120000345"));
            Assert.Equal(345U, IdConverter.ExtractIdFromBigId(120000345UL));
            Assert.Equal((ushort)12, IdConverter.ExtractLibFromUlongId(3450012UL));
            Assert.Equal(345U, IdConverter.ExtractIdFromUlongId("3450012"));
            // Non-numeric text is rejected with FormatException rather than a false result.
            Assert.Throws<FormatException>(() => IdConverter.ParseBigId("abc"));
        }

        [Fact]
        public void BytesParser_RoundTripsUtf8Text_AndRejectsUnknownEncoding()
        {
            var bytes = BytesParser.ConvertTextByUTF8("abc");
            // The expected buffer is the three leading bytes the parser writes, followed by the
            // UTF-8 bytes of "abc".
            Assert.Equal(new byte[] { 1, 3, 0, 0x61, 0x62, 0x63 }, bytes);
            // Cyrillic text checks that multi-byte UTF-8 characters survive the round trip.
            Assert.True(BytesParser.TryGetText(BytesParser.ConvertTextByUTF8("Пациент"), out var text));
            Assert.Equal("Пациент", text);

            // An unrecognised buffer makes TryGetText return false with an empty string; a
            // two-byte buffer also fails.
            Assert.False(BytesParser.TryGetText(new byte[] { 2, 1, 0, 0x61 }, out var none));
            Assert.Equal(string.Empty, none);
            Assert.False(BytesParser.TryGetText(new byte[] { 1, 1 }, out _));
            // Text of 65536 characters throws OverflowException instead of producing a buffer.
            Assert.Throws<OverflowException>(() => BytesParser.ConvertTextByUTF8(new string('a', 65536)));
        }
    }
}
