/*
 * Checks the TryParse helpers MyInt32, MyFloat, MyDouble and MyDateTime. Strings made by ToString
 * in the current culture must parse back to the same value. The explicit style-and-culture
 * overload must read hex. Decimals given to the integer parser, trailing units, empty text and
 * non-dates must be rejected, and a failed parse must reset the out value to 0 or
 * DateTime.MinValue.
 */
using System;
using System.Globalization;
using CommsLibrary;
using DraveLia;
using Xunit;

namespace Tests
{
    public class ParseHelperTests
    {
        [Fact]
        public void ParseHelpersReadTheCurrentCultureAndTakeZeroAsIs()
        {
            Assert.True(MyInt32.TryParse("-42", out int whole));
            Assert.Equal(-42, whole);
            // With NumberStyles.HexNumber, "1F" is read as 16 + 15 = 31.
            Assert.True(MyInt32.TryParse("1F", NumberStyles.HexNumber, CultureInfo.InvariantCulture, out whole));
            Assert.Equal(31, whole);
            Assert.False(MyInt32.TryParse("4.2", out whole));

            Assert.True(MyFloat.TryParse("0", out float single));
            Assert.Equal(0, single);
            // 12.5f.ToString() uses the current culture's decimal separator, so this checks that
            // the helper parses in that same culture.
            Assert.True(MyFloat.TryParse(12.5f.ToString(), out single));
            Assert.Equal(12.5f, single);
            Assert.False(MyFloat.TryParse("12.5 mW", out single));
            // The earlier 12.5 is not kept after the failed parse; the out value goes back to 0.
            Assert.Equal(0, single);

            Assert.True(MyDouble.TryParse("0", out double number));
            Assert.Equal(0, number);
            Assert.True(MyDouble.TryParse(0.001.ToString(), out number));
            Assert.Equal(0.001, number);
            Assert.False(MyDouble.TryParse("", out number));

            DateTime when = new DateTime(2024, 3, 5, 14, 30, 0);
            // The default ToString keeps only whole seconds, and the time used has none below
            // that, so the round trip is exact.
            Assert.True(MyDateTime.TryParse(when.ToString(), out DateTime parsed));
            Assert.Equal(when, parsed);
            Assert.False(MyDateTime.TryParse("not a date", out parsed));
            Assert.Equal(DateTime.MinValue, parsed);
        }
    }
}
