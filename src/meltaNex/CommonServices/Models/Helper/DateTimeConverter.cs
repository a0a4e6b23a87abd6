/*
 * Reformats install dates into the yyyy-MM-dd form and parses date-time strings into values
 * labelled as UTC. TransformInstallDateFormat tries the compact yyyyMMdd form first and passes any
 * other input to TryParseDateExact. That method tries a wider list of formats and yields an empty
 * string when none fits. Both use the invariant culture, so results do not depend on the machine's
 * locale. GetUTCDateTime works on its own and returns a fixed fallback value instead of failing.
 */
using System;
using System.Globalization;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    internal class DateTimeConverter
    {
        /// <summary>
        /// Returns the reformatted date or an empty string, and never the input unchanged. For
        /// example, an eight-digit year-month-day string gains dashes after the year and month.
        /// </summary>
        internal static string TransformInstallDateFormat(string installedDate)
        {
            try
            {
                string[] inFormat = { "yyyyMMdd" };
                DateTime parsedDate;
                // DateTimeStyles.None makes leading or trailing spaces fail the parse, so such
                // input goes to the wider list, which rejects it too and yields an empty string.
                if (DateTime.TryParseExact(installedDate, inFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                {
                    installedDate = parsedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                else
                {
                    installedDate = TryParseDateExact(installedDate);
                }
            }
            catch (FormatException e)
            {
                var logger = Logger.Instance();
                // The error is logged and the wider format list is still tried, so the caller gets
                // a date or an empty string rather than the exception.
                logger?.Log(ICSEventId.ICS0129, nameof(DateTimeConverter) + "." + nameof(TransformInstallDateFormat), e.Message, EventKind.Technical, LogLevel.Error,
                    e);
                installedDate = TryParseDateExact(installedDate);
            }
            return installedDate;
        }

        internal static string TryParseDateExact(string installedDate)
        {
            // Formats are tried in array order, so an eight-digit string that is a valid yyyyMMdd
            // date is read that way before ddMMyyyy is considered.
            string[] inFormat = { "yyyyMMdd", "ddMMyyyy", "dd.MM.yyyy", "MM/dd/yyyy" };
            if (DateTime.TryParseExact(installedDate, inFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
            {
                installedDate = parsedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                // Failure is signalled by string.Empty, not null, so callers must test for an
                // empty result.
                installedDate = string.Empty;
            }
            return installedDate;
        }

        /// <summary>
        /// On success the parsed clock value is kept and only its Kind is set to Utc, with no
        /// offset applied. On failure the fallback value is returned with Kind Unspecified, which
        /// is how a failed parse differs from a real input of the same value.
        /// </summary>
        internal static DateTime GetUTCDateTime(string dateTimeAsString, string[] formats)
        {
            var dateTime = new DateTime(1980, 1, 1); // DateTime has to be specified, so choose 01.01.1980, which has no special meaning.

            if (DateTime.TryParseExact(dateTimeAsString, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parseDateTime))
            {
                dateTime = parseDateTime;
                dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            }
            return dateTime;
        }
    }
}
