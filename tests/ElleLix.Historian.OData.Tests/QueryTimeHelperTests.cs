/*
 * Unit tests for the time-range rules: QueryTimeHelper.UpdateQueryDateTime completes a start and
 * end from whatever ends, duration and resolution a request gave, and
 * QueryHelper.UpdatePredefinedSummaryQuery aligns ranges to daily, hourly or minutely intervals.
 * Parse turns ISO strings into nullable DateTimeOffset inputs, and AssertTime checks each result,
 * requiring a UTC offset or accepting the word min for DateTimeOffset.MinValue. Tests with no
 * fixed end depend on the clock, so they bracket the result between boundaries computed by
 * NextBoundary before and after the call instead of comparing exact values.
 */
using System;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.Helpers;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    /// <summary>
    /// The time ranges of <see cref="QueryTimeHelper"/>: completing a range from its ends, duration and resolution,
    /// and the predefined daily, hourly and minutely ranges.
    /// </summary>
    public class QueryTimeHelperTests
    {
        /// <summary>
        /// Both ends given are kept, in UTC. A start alone keeps MinValue as the end unless a
        /// duration adds hours. For an end of 14:00+02:00 with resolution 60000 ms, value queries
        /// start one hour earlier (sixty intervals) and summaries one minute earlier (one
        /// interval). A duration wins over the resolution, a summary with only an end spans one
        /// hour, and no input at all leaves both ends at MinValue.
        /// </summary>
        [Theory]
        [InlineData("2020-01-01T02:00:00+02:00", "2020-01-01T05:00:00+02:00", 0, 0, false, "2020-01-01T00:00:00Z", "2020-01-01T03:00:00Z")]
        [InlineData("2020-01-01T02:00:00+02:00", null, null, 0, false, "2020-01-01T00:00:00Z", "min")]
        [InlineData("2020-01-01T02:00:00+02:00", null, 5, 0, false, "2020-01-01T00:00:00Z", "2020-01-01T05:00:00Z")]
        [InlineData(null, "2020-01-01T14:00:00+02:00", null, 60000, false, "2020-01-01T11:00:00Z", "2020-01-01T12:00:00Z")]
        [InlineData(null, "2020-01-01T12:00:00Z", 3, 0, false, "2020-01-01T09:00:00Z", "2020-01-01T12:00:00Z")]
        [InlineData(null, "2020-01-01T12:00:00Z", 3, 60000, true, "2020-01-01T09:00:00Z", "2020-01-01T12:00:00Z")]
        [InlineData(null, "2020-01-01T12:00:00Z", null, 0, true, "2020-01-01T11:00:00Z", "2020-01-01T12:00:00Z")]
        [InlineData(null, "2020-01-01T14:00:00+02:00", null, 60000, true, "2020-01-01T11:59:00Z", "2020-01-01T12:00:00Z")]
        [InlineData(null, null, null, 0, false, "min", "min")]
        public void UpdateQueryDateTimeCompletesTheRangeFromWhatIsGiven(string start, string end, int? duration, double resolution, bool isSummary, string expectedStart, string expectedEnd)
        {
            var query = new QueryTimeParameter { StartTime = Parse(start), EndTime = Parse(end), DurationHours = duration, Resolution = resolution };

            QueryTimeHelper.UpdateQueryDateTime(query, isSummary);

            AssertTime(expectedStart, query.StartTime.Value);
            AssertTime(expectedEnd, query.EndTime.Value);
        }

        [Fact]
        public void UpdateQueryDateTimeWithOnlyADurationEndsNow()
        {
            // With a duration and no ends, the end is taken from the current time, so the check
            // allows up to a minute of delay while the span must be exactly two hours.
            var query = new QueryTimeParameter { DurationHours = 2 };

            QueryTimeHelper.UpdateQueryDateTime(query, isSummary: true);

            Assert.InRange(DateTimeOffset.Now - query.EndTime.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Equal(TimeSpan.FromHours(2), query.EndTime.Value - query.StartTime.Value);
        }

        /// <summary>
        /// Rejected: a resolution of -1, a duration of 0 with an open range, and a negative
        /// duration with no ends; isSummary is left at its default.
        /// </summary>
        [Theory]
        [InlineData("2020-01-01T00:00:00Z", null, null, -1)]
        [InlineData("2020-01-01T00:00:00Z", null, 0, 0)]
        [InlineData(null, null, -2, 0)]
        public void ValidateQueryParameterRejectsANegativeResolutionAndANonPositiveDurationForAnOpenRange(string start, string end, int? duration, double resolution)
        {
            var query = new QueryTimeParameter { StartTime = Parse(start), EndTime = Parse(end), DurationHours = duration, Resolution = resolution };

            Assert.Throws<ArgumentException>(() => QueryTimeHelper.UpdateQueryDateTime(query));
        }

        /// <summary>
        /// With both ends on UTC midnight the range is kept and the resolution is a full day. With
        /// only a start, the end is the next boundary and the resolution shrinks to that partial
        /// interval: 06:00 to midnight is 18 h, 64800000 ms, and hourly 06:20 to 07:00 is 2400000.
        /// With only an end, the start is the previous boundary, or one interval earlier when the
        /// end sits on one. A duration sets the other end and keeps a full interval; interval names
        /// match in any case.
        /// </summary>
        [Theory]
        [InlineData("Daily", "2020-01-01T02:00:00+02:00", "2020-01-03T02:00:00+02:00", null, "2020-01-01T00:00:00Z", "2020-01-03T00:00:00Z", 86400000)]
        [InlineData("Daily", "2020-01-01T06:00:00Z", null, null, "2020-01-01T06:00:00Z", "2020-01-02T00:00:00Z", 64800000)]
        [InlineData("Daily", "2020-01-01T06:00:00Z", null, 48, "2020-01-01T06:00:00Z", "2020-01-03T06:00:00Z", 86400000)]
        [InlineData("Daily", null, "2020-01-02T06:00:00Z", null, "2020-01-02T00:00:00Z", "2020-01-02T06:00:00Z", 21600000)]
        [InlineData("Daily", null, "2020-01-02T00:00:00Z", null, "2020-01-01T00:00:00Z", "2020-01-02T00:00:00Z", 86400000)]
        [InlineData("Daily", null, "2020-01-03T06:00:00Z", 48, "2020-01-01T06:00:00Z", "2020-01-03T06:00:00Z", 86400000)]
        [InlineData("HOURLY", "2020-01-01T06:20:00Z", null, null, "2020-01-01T06:20:00Z", "2020-01-01T07:00:00Z", 2400000)]
        [InlineData("Hourly", "2020-01-01T06:00:00Z", null, null, "2020-01-01T06:00:00Z", "2020-01-01T07:00:00Z", 3600000)]
        [InlineData("Hourly", "2020-01-01T06:20:00Z", null, 3, "2020-01-01T06:20:00Z", "2020-01-01T09:20:00Z", 3600000)]
        [InlineData("Hourly", null, "2020-01-01T08:20:00+02:00", null, "2020-01-01T06:00:00Z", "2020-01-01T06:20:00Z", 1200000)]
        [InlineData("Hourly", null, "2020-01-01T06:00:00Z", null, "2020-01-01T05:00:00Z", "2020-01-01T06:00:00Z", 3600000)]
        [InlineData("Hourly", null, "2020-01-01T06:20:00Z", 3, "2020-01-01T03:20:00Z", "2020-01-01T06:20:00Z", 3600000)]
        [InlineData("Minutely", "2020-01-01T06:20:30Z", null, null, "2020-01-01T06:20:30Z", "2020-01-01T06:21:00Z", 30000)]
        [InlineData("Minutely", "2020-01-01T06:20:00Z", null, null, "2020-01-01T06:20:00Z", "2020-01-01T06:21:00Z", 60000)]
        [InlineData("Minutely", "2020-01-01T06:20:30Z", null, 1, "2020-01-01T06:20:30Z", "2020-01-01T07:20:30Z", 60000)]
        [InlineData("Minutely", null, "2020-01-01T06:20:30Z", null, "2020-01-01T06:20:00Z", "2020-01-01T06:20:30Z", 30000)]
        [InlineData("Minutely", null, "2020-01-01T06:20:00Z", null, "2020-01-01T06:19:00Z", "2020-01-01T06:20:00Z", 60000)]
        [InlineData("Minutely", null, "2020-01-01T06:20:30Z", 1, "2020-01-01T05:20:30Z", "2020-01-01T06:20:30Z", 60000)]
        public void PredefinedSummariesAlignTheRangeAndTheResolutionToTheirInterval(string interval, string start, string end, int? duration, string expectedStart, string expectedEnd, double expectedResolution)
        {
            var query = new SummaryQueryParameter { StartTime = Parse(start), EndTime = Parse(end), DurationHours = duration };

            QueryHelper.UpdatePredefinedSummaryQuery(query, interval);

            AssertTime(expectedStart, query.StartTime.Value);
            AssertTime(expectedEnd, query.EndTime.Value);
            Assert.Equal(expectedResolution, query.Resolution);
        }

        /// <summary>
        /// Without ends, the range ends at the next boundary after now; daily defaults to a week
        /// (24 × 7 = 168 hours), hourly to 24 hours and minutely to one hour, daily raises 5 hours
        /// to 24, and given durations of one interval or more are kept.
        /// </summary>
        [Theory]
        [InlineData("Daily", null, 1440, 24 * 7)]
        [InlineData("Daily", 5, 1440, 24)]
        [InlineData("Daily", 48, 1440, 48)]
        [InlineData("Hourly", null, 60, 24)]
        [InlineData("Hourly", 3, 60, 3)]
        [InlineData("Minutely", null, 1, 1)]
        [InlineData("Minutely", 2, 1, 2)]
        public void PredefinedSummariesWithoutEndsEndAtTheNextIntervalBoundary(string interval, int? duration, int intervalMinutes, int expectedHours)
        {
            var query = new SummaryQueryParameter { DurationHours = duration };
            // Taken before the call; together with the boundary computed after it, the range still
            // holds if the clock crosses a boundary during the call.
            DateTime before = NextBoundary(intervalMinutes);

            QueryHelper.UpdatePredefinedSummaryQuery(query, interval);

            Assert.InRange(query.EndTime.Value.UtcDateTime, before.AddMilliseconds(-1), NextBoundary(intervalMinutes));
            // Duration takes the absolute difference, so the span may differ from the expected
            // hours by at most 1 ms either way.
            Assert.InRange((query.EndTime.Value - query.StartTime.Value - TimeSpan.FromHours(expectedHours)).Duration(), TimeSpan.Zero, TimeSpan.FromMilliseconds(1));
        }

        private static DateTime NextBoundary(int intervalMinutes)
        {
            long ticks = DateTime.UtcNow.Ticks;
            long interval = TimeSpan.FromMinutes(intervalMinutes).Ticks;
            // Floors the current tick count to a multiple of the interval and adds one interval,
            // so 06:20 with a 60-minute interval gives 07:00; the ticks are UTC, matching the
            // comparison against UtcDateTime.
            return new DateTime(ticks - (ticks % interval) + interval);
        }

        private static DateTimeOffset? Parse(string time)
        {
            return time == null ? (DateTimeOffset?)null : DateTimeOffset.Parse(time);
        }

        private static void AssertTime(string expected, DateTimeOffset actual)
        {
            // The word min marks DateTimeOffset.MinValue, the value left where no end can be
            // derived.
            if (expected == "min")
            {
                Assert.Equal(DateTimeOffset.MinValue, actual);
                return;
            }

            Assert.Equal(DateTimeOffset.Parse(expected), actual);
            // Equality ignores the offset, so the UTC offset is asserted on its own.
            Assert.Equal(TimeSpan.Zero, actual.Offset);
        }
    }
}
