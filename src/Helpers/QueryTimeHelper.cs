/*
 * Normalizes a QueryTimeParameter in place so it carries a concrete StartTime, EndTime and
 * Resolution before a query runs. UpdateQueryDateTime validates, then splits on which of the two
 * times were supplied: both are converted to UTC, and a missing bound is derived from
 * DurationHours, a one-hour default, or the current time. GetDailySummary, GetHourlySummaryQuery
 * and GetMinutelySummaryQuery first set Resolution to one day, hour or minute in milliseconds and
 * follow the same four-way split. Their private helpers snap a missing bound to a day, hour or
 * minute boundary through extension methods such as EndOfDay, RoundUp and WeekDown. When only one
 * bound was given, those helpers may overwrite Resolution with the whole span between the bounds.
 */
using ElleLix.Historian.Models;
using System;

namespace ElleLix.Historian.OData.Helpers
{
    /// <summary>
    /// Utility class to update query start time, end time and resolution properties.
    /// </summary>
    public static class QueryTimeHelper
    {
        /// <summary>
        /// Validates the query parameter.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <exception cref="System.ArgumentException">
        /// InvalidResolution
        /// or
        /// InvalidDurationHours.
        /// </exception>
        public static void ValidateQueryParameter(QueryTimeParameter queryParam)
        {
            // Only negative resolutions are rejected; zero passes and later selects the one-hour
            // default in UpdateSummaryQueryStartTime.
            if (queryParam.Resolution < 0)
            {
                throw new ArgumentException(Properties.Resources.InvalidResolution);
            }

            if (queryParam.DurationHours != null)
            {
                // A non-positive DurationHours is only an error when a bound is missing, because
                // with both times supplied the duration is never read; e.g. DurationHours 0 with
                // only StartTime set throws.
                if (queryParam.DurationHours.Value <= 0 && (queryParam.StartTime == null || queryParam.EndTime == null))
                {
                    throw new ArgumentException(Properties.Resources.InvalidDurationHours);
                }
            }
        }

        /// <summary>
        /// Update End Date Time considering Query dateTimeOffset.
        /// </summary>
        /// <param name="query">Query containing specific parameters for time and duration selection.</param>
        /// <param name="dateTimeOffset">Start time from query.</param>
        public static void UpdateEndDateTime(QueryTimeParameter query, DateTimeOffset dateTimeOffset)
        {
            // After this step EndTime is never null, and the check below can only move it later,
            // so the window ends no earlier than dateTimeOffset.
            if (query.EndTime == null)
            {
                query.EndTime = dateTimeOffset;
            }

            // Compares the DateTime clock readings, which drop the offset; e.g. EndTime
            // 10:00+02:00 against 09:00+00:00 is kept even though it is the earlier instant.
            if (query.EndTime.Value.DateTime < dateTimeOffset.DateTime)
            {
                query.EndTime = dateTimeOffset;
            }
        }

        /// <summary>
        /// Updates Start Date Time considering Query dateTimeOffset.
        /// </summary>
        /// <param name="query">Query containing specific parameters for time and duration selection.</param>
        /// <param name="dateTimeOffset">Start time from query.</param>
        public static void UpdateStartDateTime(QueryTimeParameter query, DateTimeOffset dateTimeOffset)
        {
            // Mirror of UpdateEndDateTime: StartTime can only move earlier, so the window starts
            // no later than dateTimeOffset, compared by clock reading without offset.
            if (query.StartTime == null)
            {
                query.StartTime = dateTimeOffset;
            }

            if (dateTimeOffset.DateTime < query.StartTime.Value.DateTime)
            {
                query.StartTime = dateTimeOffset;
            }
        }

        /// <summary>
        /// Updates Start/End time for query.
        /// </summary>
        /// <param name="queryParam">Query containing specific parameters for time and duration selection.</param>
        /// <param name="isSummary"> Indicating calling of Summary </param>
        public static void UpdateQueryDateTime(QueryTimeParameter queryParam, bool isSummary = false)
        {
            // A null query is left untouched and is not validated.
            if (queryParam == null)
            {
                return;
            }

            // Validate Query parameter
            QueryTimeHelper.ValidateQueryParameter(queryParam);

            // With both bounds supplied, DurationHours is ignored and only the UTC conversion
            // happens.
            if (queryParam.StartTime != null && queryParam.EndTime != null)
            {
                // UtcDateTime yields a DateTime of kind Utc, so the stored DateTimeOffset keeps
                // the same instant with a zero offset.
                queryParam.StartTime = queryParam.StartTime.Value.UtcDateTime;
                queryParam.EndTime = queryParam.EndTime.Value.UtcDateTime;
            }
            else if (queryParam.StartTime != null)
            {
                // Only a start was given, so the end is derived from it.
                QueryTimeHelper.UpdateEndTime(queryParam);
            }
            else if (queryParam.EndTime != null)
            {
                // Only an end was given; the summary variant falls back to Resolution instead of a
                // fixed hour when no positive duration is set.
                if (isSummary)
                {
                    QueryTimeHelper.UpdateSummaryQueryStartTime(queryParam);
                }
                else
                {
                    QueryTimeHelper.UpdateStartTime(queryParam);
                }
            }
            else
            {
                // Neither bound was given, so both come from DurationHours relative to now, or
                // both become DateTimeOffset.MinValue.
                QueryTimeHelper.UpdateStartAndEndTime(queryParam);
            }
        }

        /// <summary>
        /// Updates the start/End date time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        public static void UpdateSummaryQueryStartTime(QueryTimeParameter queryParam)
        {
            // The cast throws InvalidOperationException if EndTime is null, so callers must set
            // EndTime first, as UpdateQueryDateTime does.
            queryParam.EndTime = ((DateTimeOffset)queryParam.EndTime).UtcDateTime;

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                // e.g. EndTime 12:00 UTC with DurationHours 3 gives StartTime 09:00 UTC.
                queryParam.StartTime = queryParam.EndTime.Value.AddHours(-queryParam.DurationHours.Value);
            }
            else if (queryParam.Resolution == 0)
            {
                queryParam.StartTime = queryParam.EndTime.Value.AddHours(-1);
            }
            else
            {
                // The window becomes one interval of Resolution milliseconds; e.g. Resolution
                // 60000 puts StartTime one minute before EndTime.
                queryParam.StartTime = queryParam.EndTime.Value.AddMilliseconds(-queryParam.Resolution);
            }
        }

        /// <summary>
        /// Gets the daily summary.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        public static void GetDailySummary(QueryTimeParameter queryParam)
        {
            // Update resolution to daily in millisecond 
            queryParam.Resolution = 1000 * 60 * 60 * 24;

            // Both bounds supplied: they are only converted to UTC, and Resolution stays at one
            // day. No validation runs on this path, so a non-positive DurationHours reaches the
            // helpers, which treat it like a missing one.
            if (queryParam.StartTime != null && queryParam.EndTime != null)
            {
                queryParam.StartTime = queryParam.StartTime.Value.UtcDateTime;
                queryParam.EndTime = queryParam.EndTime.Value.UtcDateTime;
            }
            else if (queryParam.StartTime != null)
            {
                // Only a start: the end is derived by whole days or by the end of the start's day.
                QueryTimeHelper.UpdateDailySummaryEndTime(queryParam);
            }
            else if (queryParam.EndTime != null)
            {
                // Only an end: the start is derived by whole days or by the start of the end's
                // day.
                QueryTimeHelper.UpdateDailySummaryStartTime(queryParam);
            }
            else
            {
                // No bounds: the window ends at the end of the current UTC day.
                QueryTimeHelper.UpdateDailySummaryStartAndEndTime(queryParam);
            }
        }

        /// <summary>
        /// Gets the hourly summary.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        public static void GetHourlySummaryQuery(QueryTimeParameter queryParam)
        {
            // Update resolution to hourly in millisecond 
            queryParam.Resolution = 1000 * 60 * 60;

            // Both bounds supplied: they are only converted to UTC, and Resolution stays at one
            // hour.
            if (queryParam.StartTime != null && queryParam.EndTime != null)
            {
                queryParam.StartTime = queryParam.StartTime.Value.UtcDateTime;
                queryParam.EndTime = queryParam.EndTime.Value.UtcDateTime;
            }
            else if (queryParam.StartTime != null)
            {
                QueryTimeHelper.UpdateHourlySummaryEndTime(queryParam);
            }
            else if (queryParam.EndTime != null)
            {
                QueryTimeHelper.UpdateHourlySummaryStartTime(queryParam);
            }
            else
            {
                QueryTimeHelper.UpdateHourlySummaryStartAndEndTime(queryParam);
            }
        }

        /// <summary>
        /// Gets the minutely summary.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        public static void GetMinutelySummaryQuery(QueryTimeParameter queryParam)
        {
            // Update resolution to minute in millisecond 
            queryParam.Resolution = 1000 * 60;

            // Both bounds supplied: they are only converted to UTC, and Resolution stays at one
            // minute.
            if (queryParam.StartTime != null && queryParam.EndTime != null)
            {
                queryParam.StartTime = queryParam.StartTime.Value.UtcDateTime;
                queryParam.EndTime = queryParam.EndTime.Value.UtcDateTime;
            }
            else if (queryParam.StartTime != null)
            {
                QueryTimeHelper.UpdateMinutelySummaryEndTime(queryParam);
            }
            else if (queryParam.EndTime != null)
            {
                QueryTimeHelper.UpdateMinutelySummaryStartTime(queryParam);
            }
            else
            {
                QueryTimeHelper.UpdateMinutelySummaryStartAndEndTime(queryParam);
            }
        }

        /// <summary>
        /// Updates the start date time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateStartTime(QueryTimeParameter queryParam)
        {
            queryParam.EndTime = queryParam.EndTime.Value.UtcDateTime;

            // A missing or non-positive duration falls back to a one-hour window ending at
            // EndTime.
            if (queryParam.DurationHours == null || queryParam.DurationHours.Value <= 0)
            {
                queryParam.StartTime = queryParam.EndTime.Value.AddHours(-1);
            }
            else
            {
                queryParam.StartTime = queryParam.EndTime.Value.AddHours(-queryParam.DurationHours.Value);
            }
        }

        /// <summary>
        /// Updates the End date/time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateEndTime(QueryTimeParameter queryParam)
        {
            queryParam.StartTime = queryParam.StartTime.Value.UtcDateTime;

            if (queryParam.DurationHours == null || queryParam.DurationHours.Value <= 0)
            {
                // Without a positive duration, EndTime is set to DateTimeOffset.MinValue rather
                // than being derived from StartTime.
                queryParam.EndTime = DateTimeOffset.MinValue;
            }
            else
            {
                // e.g. StartTime 08:00 UTC with DurationHours 2 gives EndTime 10:00 UTC.
                queryParam.EndTime = queryParam.StartTime.Value.AddHours(queryParam.DurationHours.Value);
            }
        }

        /// <summary>
        /// Updates the start/End date time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateStartAndEndTime(QueryTimeParameter queryParam)
        {
            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                // DateTimeOffset.Now carries the local offset; unlike the other branches, nothing
                // here converts it to UTC.
                queryParam.EndTime = DateTimeOffset.Now;
                queryParam.StartTime = queryParam.EndTime.Value.AddHours(-queryParam.DurationHours.Value);
            }
            else
            {
                // Without a positive duration, both bounds become DateTimeOffset.MinValue.
                queryParam.EndTime = queryParam.StartTime = DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// Updates the daily summary start date/time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <exception cref="System.NullReferenceException">queryParam.</exception>
        private static void UpdateDailySummaryStartAndEndTime(QueryTimeParameter queryParam)
        {
            // get date time till end of today
            queryParam.EndTime = DateTime.UtcNow.Date.EndOfDay();

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                if (queryParam.DurationHours.Value / 24 > 0)
                {
                    // Math.Round uses round-half-to-even by default: DurationHours 36 gives 1.5
                    // and steps back 2 days, while 60 gives 2.5 and also steps back 2 days.
                    queryParam.StartTime = queryParam.EndTime.Value.AddDays(-Math.Round(queryParam.DurationHours.Value / 24.0));
                }
                else
                {
                    // The window shrinks to the single day before the end of today.
                    queryParam.StartTime = queryParam.EndTime.Value.AddDays(-1);
                }
            }
            else
            {
                // With no duration, the start comes from WeekDown on the end's clock time.
                // Resolution is not recomputed here and stays at one day.
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.WeekDown();
            }
        }

        /// <summary>
        /// Updates the daily summary start date time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <exception cref="System.NullReferenceException">queryParam.</exception>
        private static void UpdateDailySummaryStartTime(QueryTimeParameter queryParam)
        {
            queryParam.EndTime = queryParam.EndTime.Value.UtcDateTime;

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                // Durations of at least 24 hours step back whole rounded days and return early,
                // keeping Resolution at one day.
                if (queryParam.DurationHours.Value >= 24)
                {
                    queryParam.StartTime = queryParam.EndTime.Value.AddDays(-Math.Round(queryParam.DurationHours.Value / 24.0));
                    return;
                }
            }

            // Shorter or missing durations anchor the start to StartOfDay of the end's clock time
            // instead.
            queryParam.StartTime = queryParam.EndTime.Value.DateTime.StartOfDay();

            // When StartOfDay returns the end itself, the window would be empty, so the start
            // moves back one full day.
            if (queryParam.StartTime.Value.DateTime == queryParam.EndTime.Value.DateTime)
            {
                queryParam.StartTime = queryParam.EndTime.Value.AddDays(-1);
            }

            // Resolution spans the whole window, so one summary interval covers it; e.g. if
            // StartOfDay yields 00:00, an end of 15:30 gives 55,800,000 ms.
            queryParam.Resolution = (queryParam.EndTime.Value.DateTime - queryParam.StartTime.Value.DateTime).TotalMilliseconds;
        }

        /// <summary>
        /// Updates the daily summary end date time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <exception cref="System.NullReferenceException">queryParam.</exception>
        private static void UpdateDailySummaryEndTime(QueryTimeParameter queryParam)
        {
            queryParam.StartTime = queryParam.StartTime.Value.UtcDateTime;

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                if (queryParam.DurationHours.Value >= 24)
                {
                    // e.g. a start of 06:00 with DurationHours 48 ends two days later at 06:00,
                    // and Resolution stays at one day.
                    queryParam.EndTime = queryParam.StartTime.Value.AddDays(Math.Round(queryParam.DurationHours.Value / 24.0));
                    return;
                }
                else
                {
                    // Durations under 24 hours are not added; the end is EndOfDay of the start's
                    // date, the same as when no duration is set.
                    queryParam.EndTime = queryParam.StartTime.Value.DateTime.Date.EndOfDay();
                }
            }
            else
            {
                queryParam.EndTime = queryParam.StartTime.Value.DateTime.Date.EndOfDay();
            }

            
            // Resolution becomes the span from start to end of that day, so a single interval
            // covers the rest of the day.
            queryParam.Resolution = (queryParam.EndTime.Value.DateTime - queryParam.StartTime.Value.DateTime).TotalMilliseconds;
        }

        /// <summary>
        /// Updates the hourly summary start/End date time; the end time is the current time rounded up to the next hour.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateHourlySummaryStartAndEndTime(QueryTimeParameter queryParam)
        {
            // round current time up to the next hour
            queryParam.EndTime = DateTime.UtcNow.RoundUp(new TimeSpan(1, 0, 0));

            // e.g. per the comment above, 10:20 now gives an end of 11:00; DurationHours 3 then
            // starts at 08:00, and Resolution stays at one hour.
            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.AddHours(-queryParam.DurationHours.Value);
            }
            else
            {
                // With no duration, the start comes from DayDown on the rounded end, and
                // Resolution is not recomputed.
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.DayDown();
            }
        }

        /// <summary>
        /// Updates the start date/time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateHourlySummaryStartTime(QueryTimeParameter queryParam)
        {
            queryParam.EndTime = queryParam.EndTime.Value.UtcDateTime;

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                // A positive duration steps back whole hours and returns early, keeping Resolution
                // at one hour.
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.AddHours(-queryParam.DurationHours.Value);
                return;
            }
            else
            {
                // RoundUp is called with a negative one-hour span to get the start from the end;
                // the result depends on how RoundUp treats a negative interval.
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.RoundUp(new TimeSpan(-1, 0, 0));
                // If rounding leaves the start equal to the end, the start moves back one hour so
                // the window is not empty.
                if (queryParam.StartTime.Value.DateTime == queryParam.EndTime.Value.DateTime)
                {
                    queryParam.StartTime = queryParam.EndTime.Value.AddHours(-1);
                }
            }

            // Resolution becomes the whole window, giving one interval from start to end.
            queryParam.Resolution = (queryParam.EndTime.Value.DateTime - queryParam.StartTime.Value.DateTime).TotalMilliseconds;
        }

        /// <summary>
        /// Updates the End date/time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateHourlySummaryEndTime(QueryTimeParameter queryParam)
        {
            queryParam.StartTime = queryParam.StartTime.Value.UtcDateTime;

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                // A positive duration adds whole hours and returns early, keeping Resolution at
                // one hour.
                queryParam.EndTime = queryParam.StartTime.Value.DateTime.AddHours(queryParam.DurationHours.Value);
                return;
            }
            else
            {
                queryParam.EndTime = queryParam.StartTime.Value.DateTime.RoundUp(new TimeSpan(1, 0, 0));
                // A start already on an hour boundary rounds to itself, so the end moves one hour
                // later to keep the window non-empty.
                if (queryParam.StartTime.Value.DateTime == queryParam.EndTime.Value.DateTime)
                {
                    queryParam.EndTime = queryParam.EndTime.Value.AddHours(1);
                }
            }

            // e.g. if RoundUp takes 09:15 to 10:00, Resolution becomes 2,700,000 ms, one 45-minute
            // interval.
            queryParam.Resolution = (queryParam.EndTime.Value.DateTime - queryParam.StartTime.Value.DateTime).TotalMilliseconds;
        }

        /// <summary>
        /// Updates the minutely summary start/End date time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateMinutelySummaryStartAndEndTime(QueryTimeParameter queryParam)
        {
            // round current time up to the next minute
            queryParam.EndTime = DateTime.UtcNow.RoundUp(new TimeSpan(0, 1, 0));

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                // DurationHours is converted to minutes; e.g. 2 hours steps back 120 minutes from
                // the rounded end, and Resolution stays at one minute.
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.AddMinutes(-(queryParam.DurationHours.Value * 60));
            }
            else
            {
                // With no duration, the start comes from HourDown on the rounded end, and
                // Resolution is not recomputed.
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.HourDown();
            }
        }

        /// <summary>
        /// Updates the minutely summary start date time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateMinutelySummaryStartTime(QueryTimeParameter queryParam)
        {
            queryParam.EndTime = queryParam.EndTime.Value.UtcDateTime;

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                // A positive duration steps back that many minutes times 60 and returns early,
                // keeping Resolution at one minute.
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.AddMinutes(-(queryParam.DurationHours.Value * 60));
                return;
            }
            else
            {
                // RoundUp with a negative one-minute span derives the start from the end, as in
                // the hourly variant.
                queryParam.StartTime = queryParam.EndTime.Value.DateTime.RoundUp(new TimeSpan(0, -1, 0));
                // Equal bounds would form an empty window, so the start moves back one minute.
                if (queryParam.StartTime.Value.DateTime == queryParam.EndTime.Value.DateTime)
                {
                    queryParam.StartTime = queryParam.EndTime.Value.AddMinutes(-1);
                }
            }

            // Resolution becomes the whole span between the two bounds.
            queryParam.Resolution = (queryParam.EndTime.Value.DateTime - queryParam.StartTime.Value.DateTime).TotalMilliseconds;
        }

        /// <summary>
        /// Updates the minutely summary End date/time.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        private static void UpdateMinutelySummaryEndTime(QueryTimeParameter queryParam)
        {
            queryParam.StartTime = queryParam.StartTime.Value.UtcDateTime;

            if (queryParam.DurationHours != null && queryParam.DurationHours.Value > 0)
            {
                // A positive duration adds DurationHours times 60 minutes and returns early,
                // keeping Resolution at one minute.
                queryParam.EndTime = queryParam.StartTime.Value.DateTime.AddMinutes(queryParam.DurationHours.Value * 60);
                return;
            }
            else
            {
                // e.g. if RoundUp takes 09:15:20 to 09:16:00, the window is 40 seconds and
                // Resolution becomes 40,000 ms.
                queryParam.EndTime = queryParam.StartTime.Value.DateTime.RoundUp(new TimeSpan(0, 1, 0));
                // A start already on a minute boundary rounds to itself, so the end moves one
                // minute later.
                if (queryParam.StartTime.Value.DateTime == queryParam.EndTime.Value.DateTime)
                {
                    queryParam.EndTime = queryParam.EndTime.Value.AddMinutes(1);
                }
            }

            queryParam.Resolution = (queryParam.EndTime.Value.DateTime - queryParam.StartTime.Value.DateTime).TotalMilliseconds;
        }
    }
}
