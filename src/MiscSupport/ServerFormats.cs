using log4net;
using System;
using System.Globalization;

namespace CyleNia.MiscSupport
{
    public static class ServerFormats
    {
        #region TimeZone calibration

        public static DateTime ToUtc(this DateTime dt)
        {
            // Throws if dt has kind Local and CurrentTimeZone is not TimeZoneInfo.Local.
            return TimeZoneInfo.ConvertTimeToUtc(dt, CurrentTimeZone);
        }

        public static DateTime? ToUtc(this DateTime? dt)
        {
            if (!dt.HasValue)
                return dt;

            return TimeZoneInfo.ConvertTimeToUtc(dt.Value, CurrentTimeZone);
        }

        public static DateTime FromUtc(this DateTime dt)
        {
            // Throws unless dt has kind Utc or Unspecified.
            return TimeZoneInfo.ConvertTimeFromUtc(dt, CurrentTimeZone);
        }

        public static DateTime? FromUtc(this DateTime? dt)
        {
            if (!dt.HasValue)
                return dt;

            return TimeZoneInfo.ConvertTimeFromUtc(dt.Value, CurrentTimeZone);
        }

        public static DateTime FromIANA(DateTime dateTime, string sourceTimeZone)
        {
            // Forces Unspecified kind so ConvertTime treats the value as wall time in the source
            // zone rather than applying its Kind.
            var originalSpec = DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
            // TimeZoneConverter accepts IANA ids such as "America/New_York" and maps them to
            // Windows zones.
            var originalTimeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo(sourceTimeZone);
            return TimeZoneInfo.ConvertTime(originalSpec, originalTimeZone, CurrentTimeZone);
        }
        #endregion

        /// <summary>
        /// The epoch that time_t values are counted from.
        /// </summary>
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Every conversion in this class goes through this zone, so changing it changes how all
        /// times on the wire are read and written.
        /// </summary>
        public static TimeZoneInfo CurrentTimeZone = TimeZoneInfo.Local;

        public static long ToTimeT(DateTime? dt)
        {
            if (dt == null)
                return 0;
            // Ticks are copied with an Unspecified kind so the value is taken as wall time in
            // CurrentTimeZone, whatever its Kind was. Example: 1970-01-01 00:00:01 with a UTC
            // CurrentTimeZone gives 1.
            return (long)Math.Round((TimeZoneInfo.ConvertTimeToUtc(new DateTime(dt.Value.Ticks, DateTimeKind.Unspecified), CurrentTimeZone) - ServerFormats.UnixEpoch).TotalSeconds);
        }

        /// <summary>
        /// Convert a time_t value to something C# can understand, taking into account the different epochs.
        /// </summary>
        /// <param name="timeT">
        /// This is a time since the UNIX epoch, but in seconds.  Not milliseconds,
        /// not nanoseconds, not relative to 1601, etc.  This is what we put on the
        /// wire.
        /// </param>
        /// <returns>An equivalent DateTime in the current time zone, or null if it
        /// can't be converted.</returns>
        public static DateTime? FromTimeT(long timeT)
        {
            try
            {
                // Zero and negative times mean "no value", so pre-1970 times cannot be decoded.
                if (timeT <= 0)
                {
                    return null;
                }
                // Ten million ticks per second; for example, timeT 60 gives 600,000,000 ticks.
                long ticks = timeT * TimeSpan.TicksPerSecond;
                if(ticks > TimeSpan.MaxValue.Ticks)
                {
                    // handle overflow conditions
                    return null;
                }
                if (ticks * TimeSpan.TicksPerSecond < TimeSpan.MinValue.Ticks)
                {
                    // handle underflow conditions
                    return null;
                }
                if (ticks <= 0)
                {
                    return null;
                }
                TimeSpan sinceEpoch = new TimeSpan(ticks);
                Int64 resultTicks = UnixEpoch.Ticks + sinceEpoch.Ticks;
                if (resultTicks > DateTime.MaxValue.Ticks)
                {
                    // handle overflow conditions
                    return null;
                }
                if (resultTicks < DateTime.MinValue.Ticks)
                {
                    // handle underflow conditions
                    return null;
                }
                // The wire value is UTC seconds; it is returned as wall time in CurrentTimeZone.
                return TimeZoneInfo.ConvertTimeFromUtc(UnixEpoch + sinceEpoch, CurrentTimeZone);
            }
            catch
            {
                // handle any other abnormal conditions
                return null;
            }
        }


        /// <summary>This function decodes Date/Time fields sent from the server.  They will either be in the
        /// format returned by FromTimeT or as (now obsolete) floating point fields in Excel's time format.</summary>
        /// <returns>The decoded value or null if it couldn't be decoded.</returns>
        public static DateTime? DecodeServerTime(string source)
        {
            if (Int64.TryParse(source, out long timeT))
            {
                return FromTimeT(timeT);
            }
            else
            {
                if (TryParse(source, out double excel))
                {
                    // Excel counts days from 1899-12-30, so day 25569 is the Unix epoch and the
                    // fraction is the time of day.
                    return FromTimeT((long)Math.Round((excel - 25569) * 86400));
                }
            }

            return null;
        }
        #region Time Zone

        public static DateTime Now
        {
            get
            {
                // DateTime.Now has Local kind, so it is converted from the machine's zone into
                // CurrentTimeZone.
                return TimeZoneInfo.ConvertTime(DateTime.Now, CurrentTimeZone);
            }
        }

        public static DateTime Today
        {
            get
            {
                var now = Now;
                // The result has Unspecified kind and a time of midnight.
                return new DateTime(now.Year, now.Month, now.Day);
            }
        }
        #endregion


        public static bool TryParse(string source, out double result)
        {
            // Invariant culture: "." is always the decimal point and "," a thousands separator, so
            // "1,234.5" reads as 1234.5.
            return Double.TryParse(
                source,
                System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out result);
        }

        public static bool TryParse(string source, out int result)
        {
            return Int32.TryParse(
                source,
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out result);
        }

        public static bool TryParse(string source, out long result)
        {
            return Int64.TryParse(
                source,
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out result);
        }

        public static bool TryParse(string source, out decimal result)
        {
            return Decimal.TryParse(
                source,
                System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture,
                out result);
        }

        public static string ToString(double source)
        {
            return source.ToString(CultureInfo.InvariantCulture);
        }
        public static string ToString(double? source)
        {
            if (source == null)
                return "";
            return ((double)source).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Try to parse a string for a number, but also look for
        /// abbreviations indicating a multiplier.
        /// Examples:
        /// "3,000" as a number.
        /// "3,000 K" as a number. Note that both spaces and case insensitive.
        /// "3,000 M" as a number
        /// "3,000 B" as a number
        /// </summary>
        /// <param name="source"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryParseWithAbbreviations(string source, out double result)
        { 
            // first, normalize
            string normal = source.ToUpperInvariant();
            // next, get the numeric part
            char[] delimiters = {' ', 'K', 'M', 'B'};
            result = 0;
            // Splitting on the suffix letters leaves only the number. Input such as "1K2" yields
            // two parts and is rejected.
            string[] numbers = normal.Split(
                delimiters, StringSplitOptions.RemoveEmptyEntries);
            if (numbers.Length == 1)
            {
                double factor = FactorTextBoxText(normal);
                // Parsed with the current culture, unlike the TryParse overloads above.
                if (Double.TryParse(numbers[0], out double temp))
                {
                    result = temp * factor;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The number coming out should be multiplied by this factor.
        /// For example "1.25 M" should be multiplied by 1,000,000.
        /// There are no commas to worry about.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static double FactorTextBoxText(string text)
        {
            text = text.ToUpperInvariant();
            double result = 1;
            // Checked in K, M, B order, so the first matching letter present decides the factor.
            // Example: "3,000 M" gives 3,000,000,000.
            if (text.Contains("K"))
            {
                result = 1000;
            }
            else if (text.Contains("M"))
            {
                result = 1000000;
            }
            else if (text.Contains("B"))
            {
                result = 1000000000;
            }
            return result;
        }


        /// <summary>
        /// This function takes a double and formats it for javascript using the invariant culture.
        /// </summary>
        /// <param name="d">The number to format.</param>
        /// <param name="format">The format of the number.</param>
        /// <returns>A new string, formatted for javascript.</returns>
        public static string ToJavascriptString(this double d, string format = "")
        {
            if (!string.IsNullOrEmpty(format))
            {
                return d.ToString(format, CultureInfo.InvariantCulture);
            }
            else
            {
                return d.ToString(CultureInfo.InvariantCulture);
            }
        }


        /// <summary>
        /// Convert any old C# DateTime to Javascript time. 
        /// This function takes a DateTime and returns the number of milliseconds since 1/1/1970 00:00 z (iso).
        /// </summary>
        /// <param name="dateTime">The date and time to convert.</param>
        /// <returns>The equivalent Javascript time stamp.</returns>
        public static long ToJavascriptMs(this DateTime dateTime)
        {
            TimeSpan ts = dateTime.Subtract(UnixEpoch);
            // Subtracting ignores Kind, so Local or Unspecified values are treated as if they were
            // UTC.
            return (long)ts.TotalMilliseconds;
        }
    }
}
