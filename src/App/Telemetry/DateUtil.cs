namespace App.Telemetry {
    using System;
    using System.Text.RegularExpressions;
    using CarSetups;

    /// <summary>
    /// Static class for extending Date functionality.
    /// </summary>
    public static class DateUtil {
        /// <summary>
        /// Parse a string for a Date.
        /// Null if could not parse.
        /// </summary>
        public static SessionAttempt? ParseTimestamp(string stringDate) {
            if (stringDate == null) {
                Log.InvalidArgument();
                return default(SessionAttempt?);
            }
            // The pattern is not anchored, so it may match anywhere in the string and extra
            // surrounding text is accepted. In .NET, \d also matches non-ASCII digits, which
            // int.Parse rejects; that case ends in the catch below.
            var checkValid = new Regex(@"(\d{4})-(\d{2})-(\d{2}) (\d{2}):(\d{2}):(\d{2})");
            var match = checkValid.Match(stringDate);
            if (!match.Success) {
                Log.Error("Not a valid string: " + stringDate);
                return default(SessionAttempt?);
            }
            try {
                var year = int.Parse(match.Groups[1].Value);
                // Two digits are at most 99, so sbyte.Parse cannot overflow. Out-of-range fields
                // like month 13 are left to IsValid.
                var month = sbyte.Parse(match.Groups[2].Value);
                var day = sbyte.Parse(match.Groups[3].Value);
                var hour = sbyte.Parse(match.Groups[4].Value);
                var minute = sbyte.Parse(match.Groups[5].Value);
                var second = sbyte.Parse(match.Groups[6].Value);
                var date = new SessionAttempt(year, month, day, hour, minute, second);
                if (!date.IsValid()) {
                    Log.Error("Date is not vaild: " + stringDate);
                    return default(SessionAttempt?);
                }
                return date;
            } catch (Exception) {
                Log.Error("Could not parse string: " + stringDate);
                return default(SessionAttempt?);
            }
        }

        /// <summary>
        /// Create a string of the date relative to the current year.
        /// forTextBox is set to true for a format that can be put into a single textbox.
        /// Pass a value for currentYear to base results on that instead of the current time.
        /// </summary>
        public static string FormatDate(CalendarDate date, bool forTextBox, int? currentYear = default(int?)) {
            int relativeYear;
            if (currentYear.HasValue) {
                relativeYear = currentYear.Value;
            } else {
                relativeYear = CalendarDate.Now().Year;
            }
            // The year is omitted only for dates in relativeYear. Parts are not zero-padded: month
            // 3, day 7 gives "3/7" for a textbox and "7/3" otherwise.
            if (relativeYear == date.Year) {
                if (forTextBox) {
                    // Month/Day
                    return date.Month.ToString() + "/" + date.Day.ToString();
                }
                // Day/Month
                return date.Day.ToString() + "/" + date.Month.ToString();
            }
            // The last two digits of the year. Example: 2019 gives 19, 1998 gives 98.
            var year2Digits = date.Year % 100;
            if (forTextBox) {
                // Month/Day/Year
                return date.Month.ToString() + "/" + date.Day.ToString() + "/" + year2Digits.ToString();
            }
            // Day/Month/Year
            return date.Day.ToString() + "/" + date.Month.ToString() + "/" + year2Digits.ToString();
        }
    }
}
