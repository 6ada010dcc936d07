/*
 * Turns strings in the form "dddd-dd-dd dd:dd:dd" into DateTime values of kind Utc. Parse throws
 * on bad input and TryParse returns false instead. Both methods match the whole string against one
 * regex and pass each two-digit group through TrimLeadingZero before int.Parse.
 */
using System;
using System.Text.RegularExpressions;

namespace RENRILIO.CoreLib.Utils
{
    /// <summary>
    /// Позволяет преобразовывать строки
    /// </summary>
    internal static class DateTimeParser
    {
        /// <summary>
        /// The anchors and fixed digit counts make the whole string match or fail; a month written
        /// as 7 instead of 07, or a T instead of the space, fails.
        /// </summary>
        private static readonly Regex _dateTimeRegex = new Regex(@"^(\d\d\d\d)-(\d\d)-(\d\d) (\d\d):(\d\d):(\d\d)$");
        /// <summary>
        /// Every group from _dateTimeRegex has two digits, so this check passes for each field that
        /// Parse and TryParse hand over.
        /// </summary>
        private static readonly Regex _twoDigitsRegex = new Regex(@"^(\d\d)$");

        /// <summary>
        /// Служит для преобразования RUDateTime в DateTime
        /// </summary>
        /// <param name="data">Строка для преобразования</param>
        public static DateTime Parse(string data)
        {
            var match = _dateTimeRegex.Match(data);

            if (match.Success)
            {
                var year = int.Parse(match.Groups[1].Value);
                // TrimLeadingZero turns "07" into "7" and leaves "10" as it is.
                var month = int.Parse(TrimLeadingZero(match.Groups[2].Value));
                var day = int.Parse(TrimLeadingZero(match.Groups[3].Value));
                var hour = int.Parse(TrimLeadingZero(match.Groups[4].Value));
                var minute = int.Parse(TrimLeadingZero(match.Groups[5].Value));
                var second = int.Parse(TrimLeadingZero(match.Groups[6].Value));

                // Digits that match but name no real date, such as month 13 or hour 25, make this
                // constructor throw ArgumentOutOfRangeException rather than InvalidCastException.
                return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
            }
            throw new InvalidCastException("Не получается преобразовать строку " + data + "в DateTime");
        }

        /// <summary>
        /// Служит для преобразования RUDateTime в DateTime
        /// </summary>
        /// <param name="data">Строка для преобразования</param>
        public static bool TryParse(string data, out DateTime result)
        {
            // The regex checks only the digit count, so an impossible calendar value such as
            // month 13 is caught from the DateTime constructor and gives false.
            var match = _dateTimeRegex.Match(data);

            if (match.Success)
            {
                var year = int.Parse(match.Groups[1].Value);
                var month = int.Parse(TrimLeadingZero(match.Groups[2].Value));
                var day = int.Parse(TrimLeadingZero(match.Groups[3].Value));
                var hour = int.Parse(TrimLeadingZero(match.Groups[4].Value));
                var minute = int.Parse(TrimLeadingZero(match.Groups[5].Value));
                var second = int.Parse(TrimLeadingZero(match.Groups[6].Value));

                try
                {
                    result = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
                    return true;
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
            // Both a failed match and a rejected calendar value end here with the default
            // DateTime.
            result = default(DateTime);
            return false;
        }

        /// <summary>
        /// Only the first character is dropped when it is '0', so "00" becomes "0"; any input that
        /// is not exactly two digits throws InvalidCastException.
        /// </summary>
        private static string TrimLeadingZero(string numbers)
        {
            if (_twoDigitsRegex.IsMatch(numbers))
            {
                if (numbers[0] == '0')
                    return numbers.Substring(1);
                else return numbers;
            }
            throw new InvalidCastException("Не получается преобразовать строку " + numbers + "в int32");
        }
    }

}
