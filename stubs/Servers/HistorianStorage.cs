// Stand-in for the historian's storage and retrieval service (the service is not rebuilt here): it answers the
// process value, summary, analog summary and state summary queries from the raw values of HistorianData,
// computes the summaries per resolution interval, and pages the results with the service's JSON skip tokens.
// No interpolation engine: every retrieval mode gets the raw values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// The historian's storage and retrieval service over the raw values of <see cref="HistorianData"/>.
    /// </summary>
    /// <remarks>
    /// Rows are ordered by FQN, then time (then state). A page holds at most Top rows (the default page size when
    /// Top is 0) and never takes the rows returned past the user's total "top" (UserQueryOptions). When rows remain,
    /// the page carries the JSON of a <see cref="SkipToken"/>: FQN and time of its last row, the query, and in
    /// SkipRows the number of rows returned so far. The nextLink does not carry $skip, so the token's query keeps
    /// the first page's Skip as UserQueryOptions["skip"]; a continued query starts at that skip plus SkipRows.
    /// </remarks>
    public class HistorianStorage : IProcessValueRepository, ISummaryRepository, IAnalogSummaryRepository, IStateSummaryRepository
    {
        private const int GoodQuality = 192;

        private const int UncertainQuality = 64;

        private const int BadQuality = 0;

        private readonly HistorianData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="HistorianStorage"/> class.
        /// </summary>
        /// <param name="data">The data whose raw values are served.</param>
        public HistorianStorage(HistorianData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the raw values of the query's tags with StartTime &lt;= DateTime &lt;= EndTime (an EndTime of
        /// DateTimeOffset.MinValue is open-ended), one page at a time.
        /// </summary>
        Task<ResultCollection<DataValue>> IProcessValueRepository.GetValues(CancellationToken cancellationToken, HistorianQueryParameter query, Dictionary<string, object> parsedSkipToken)
        {
            var tags = new HashSet<string>(query.FullyQualifiedTagNames ?? Enumerable.Empty<string>());
            DateTimeOffset start = query.StartTime ?? DateTimeOffset.MinValue;
            DateTimeOffset end = IsOpen(query.EndTime) ? DateTimeOffset.MaxValue : query.EndTime.Value;
            List<DataValue> rows = this.data.Values
                .Where(value => tags.Contains(value.FQN) && value.DateTime >= start && value.DateTime <= end)
                .OrderBy(value => value.FQN, StringComparer.Ordinal)
                .ThenBy(value => value.DateTime)
                .ToList();

            return Task.FromResult(Page(rows, value => value.FQN, value => value.DateTime, query, query.Top, query.Skip, query.UserQueryOptions, parsedSkipToken));
        }

        /// <summary>
        /// Gets per tag and interval the summary: OPC quality and percent good, the analog summary when
        /// IsEvaluateAnalogSummary, the state summaries when IsEvaluateStateSummary.
        /// </summary>
        Task<ResultCollection<SummaryValue>> ISummaryRepository.GetValues(CancellationToken cancellationToken, SummaryQueryParameter query)
        {
            List<SummaryValue> rows = this.Summarize(query, (fqn, start, end, values, stays) => new[]
            {
                new SummaryValue
                {
                    FQN = fqn,
                    StartDateTime = start,
                    EndDateTime = end,
                    OpcQuality = Quality(values.Select(value => value.OpcQuality == GoodQuality)),
                    PercentGood = PercentGood(values),
                    Analog = query.IsEvaluateAnalogSummary ? Analog(fqn, start, end, values) : null,
                    States = query.IsEvaluateStateSummary ? States(fqn, start, end, stays).ToList() : null
                }
            });

            return Task.FromResult(Page(rows, row => row.FQN, row => row.EndDateTime, query, query.Top, query.Skip, query.UserQueryOptions, null));
        }

        /// <summary>
        /// Gets the analog summary of each tag per interval, one page at a time.
        /// </summary>
        Task<ResultCollection<AnalogSummaryValue>> IAnalogSummaryRepository.GetValues(CancellationToken cancellationToken, SummaryQueryParameter query, Dictionary<string, object> parsedSkipToken)
        {
            List<AnalogSummaryValue> rows = this.Summarize(query, (fqn, start, end, values, stays) => new[] { Analog(fqn, start, end, values) });
            return Task.FromResult(Page(rows, row => row.FQN, row => row.EndDateTime, query, query.Top, query.Skip, query.UserQueryOptions, parsedSkipToken));
        }

        /// <summary>
        /// Gets the state summaries of each tag per interval and state, one page at a time.
        /// </summary>
        Task<ResultCollection<StateSummaryValue>> IStateSummaryRepository.GetValues(CancellationToken cancellationToken, SummaryQueryParameter query, Dictionary<string, object> parsedSkipToken)
        {
            List<StateSummaryValue> rows = this.Summarize(query, (fqn, start, end, values, stays) => States(fqn, start, end, stays));
            return Task.FromResult(Page(rows, row => row.FQN, row => row.EndDateTime, query, query.Top, query.Skip, query.UserQueryOptions, parsedSkipToken));
        }

        private static bool IsOpen(DateTimeOffset? time)
        {
            return time == null || time.Value == DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Cuts one page out of the ordered rows and writes the skip token of the next page when rows remain.
        /// </summary>
        private static ResultCollection<T> Page<T>(List<T> rows, Func<T, string> fqnOf, Func<T, DateTimeOffset> timeOf, object query, int top, int skip, Dictionary<string, object> userQueryOptions, Dictionary<string, object> parsedSkipToken)
        {
            object option;
            int returned = parsedSkipToken == null ? 0 : (int)parsedSkipToken["SkipRows"];
            int firstSkip = parsedSkipToken == null ? skip : (userQueryOptions.TryGetValue("skip", out option) ? Convert.ToInt32(option) : 0);
            long limit = userQueryOptions.TryGetValue("top", out option) ? Convert.ToInt64(option) - returned : long.MaxValue;
            int pageSize = top > 0 ? top : CommonUtil.DefaultPageSize;

            var page = new ResultCollection<T>();
            page.AddRange(rows.Skip(firstSkip + returned).Take((int)Math.Max(0, Math.Min(pageSize, limit))));

            if (firstSkip + returned + page.Count < rows.Count && page.Count < limit)
            {
                JObject queryJson = JObject.FromObject(query);
                queryJson["UserQueryOptions"]["skip"] = firstSkip;
                T last = page[page.Count - 1];
                page.SkipToken = JsonConvert.SerializeObject(new SkipToken
                {
                    FQN = fqnOf(last),
                    EndDateTime = timeOf(last).ToString("o", CultureInfo.InvariantCulture),
                    QueryParams = queryJson.ToString(Formatting.None),
                    Qid = parsedSkipToken == null ? Guid.NewGuid().ToString() : parsedSkipToken["QueryId"] as string,
                    InstanceId = nameof(HistorianStorage),
                    SkipRows = returned + page.Count
                });
            }

            return page;
        }

        /// <summary>
        /// Gives the OPC quality of values: good when all are good, uncertain when some are, bad otherwise.
        /// </summary>
        private static int Quality(IEnumerable<bool> good)
        {
            return good.Any() && good.All(isGood => isGood) ? GoodQuality : good.Any(isGood => isGood) ? UncertainQuality : BadQuality;
        }

        private static double PercentGood(List<DataValue> values)
        {
            return values.Count == 0 ? 0 : 100.0 * values.Count(value => value.OpcQuality == GoodQuality) / values.Count;
        }

        /// <summary>
        /// Computes the analog summary of the values of an interval: statistics over the values that have a
        /// number; Average is their mean (not time-weighted), StdDev their population standard deviation, and
        /// Integral the trapezoid rule over seconds between consecutive values (no value before the first or
        /// after the last one is assumed).
        /// </summary>
        private static AnalogSummaryValue Analog(string fqn, DateTimeOffset start, DateTimeOffset end, List<DataValue> values)
        {
            List<DataValue> numbers = values.Where(value => value.Value.HasValue).ToList();
            var summary = new AnalogSummaryValue
            {
                FQN = fqn,
                StartDateTime = start,
                EndDateTime = end,
                OpcQuality = Quality(values.Select(value => value.OpcQuality == GoodQuality)),
                PercentGood = PercentGood(values),
                Count = numbers.Count
            };

            if (numbers.Count == 0)
            {
                return summary;
            }

            DataValue minimum = numbers.Aggregate((least, value) => value.Value < least.Value ? value : least);
            DataValue maximum = numbers.Aggregate((most, value) => value.Value > most.Value ? value : most);
            double average = numbers.Average(value => value.Value.Value);

            summary.First = numbers[0].Value;
            summary.FirstDateTime = numbers[0].DateTime;
            summary.Last = numbers[numbers.Count - 1].Value;
            summary.LastDateTime = numbers[numbers.Count - 1].DateTime;
            summary.Minimum = minimum.Value;
            summary.MinDateTime = minimum.DateTime;
            summary.Maximum = maximum.Value;
            summary.MaxDateTime = maximum.DateTime;
            summary.Average = average;
            summary.StdDev = Math.Sqrt(numbers.Average(value => Math.Pow(value.Value.Value - average, 2)));
            summary.Integral = numbers.Zip(numbers.Skip(1), (from, to) => (from.Value.Value + to.Value.Value) / 2 * (to.DateTime - from.DateTime).TotalSeconds).Sum();
            return summary;
        }

        /// <summary>
        /// Computes the summary of each state that the tag is in during an interval (ordered by Value, then Text).
        /// Split figures count every stay that overlaps the interval, cut at the interval's ends; contained figures
        /// count only stays that start and end inside it. Durations are in milliseconds; LastDateTime is the latest
        /// entry into the state among those stays.
        /// </summary>
        private static IEnumerable<StateSummaryValue> States(string fqn, DateTimeOffset start, DateTimeOffset end, List<Stay> stays)
        {
            double length = (end - start).TotalMilliseconds;
            return stays
                .Where(stay => stay.Start < end && stay.End > start)
                .GroupBy(stay => Tuple.Create(stay.First.Value, stay.First.Value.HasValue ? null : stay.First.Text))
                .OrderBy(state => state.Key.Item1)
                .ThenBy(state => state.Key.Item2, StringComparer.Ordinal)
                .Select(state =>
                {
                    List<double> split = state.Select(stay => ((stay.End < end ? stay.End : end) - (stay.Start > start ? stay.Start : start)).TotalMilliseconds).ToList();
                    List<double> contained = state.Where(stay => stay.Start >= start && stay.End <= end).Select(stay => (stay.End - stay.Start).TotalMilliseconds).ToList();
                    return new StateSummaryValue
                    {
                        FQN = fqn,
                        StartDateTime = start,
                        EndDateTime = end,
                        OpcQuality = Quality(state.Select(stay => stay.Good)),
                        Value = state.Key.Item1,
                        Text = state.Last().First.Text,
                        Count = split.Count,
                        Total = split.Sum(),
                        Percent = 100 * split.Sum() / length,
                        Minimum = split.Min(),
                        Maximum = split.Max(),
                        Average = split.Average(),
                        CountContained = contained.Count,
                        TotalContained = contained.Sum(),
                        PercentContained = 100 * contained.Sum() / length,
                        MinimumContained = contained.Count == 0 ? (double?)null : contained.Min(),
                        MaximumContained = contained.Count == 0 ? (double?)null : contained.Max(),
                        AverageContained = contained.Count == 0 ? (double?)null : contained.Average(),
                        LastDateTime = state.Max(stay => stay.Start)
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Makes the rows of each tag (in FQN order) and resolution interval (in time order) of a summary query.
        /// The intervals run from StartTime to EndTime (an open start is the first value of the tags, an open end
        /// is now) in steps of Resolution milliseconds, the last one cut at EndTime; a resolution of 0 is one
        /// interval. An interval holds the values with start &lt;= DateTime &lt; end. Tags without values get no rows.
        /// </summary>
        private List<T> Summarize<T>(SummaryQueryParameter query, Func<string, DateTimeOffset, DateTimeOffset, List<DataValue>, List<Stay>, IEnumerable<T>> rowsOf)
        {
            var tags = new HashSet<string>(query.FullyQualifiedTagNames ?? Enumerable.Empty<string>());
            Dictionary<string, List<DataValue>> valuesByTag = this.data.Values
                .Where(value => tags.Contains(value.FQN))
                .GroupBy(value => value.FQN)
                .ToDictionary(tag => tag.Key, tag => tag.OrderBy(value => value.DateTime).ToList());
            var rows = new List<T>();
            if (valuesByTag.Count == 0)
            {
                return rows;
            }

            DateTimeOffset start = IsOpen(query.StartTime) ? valuesByTag.Values.Min(values => values[0].DateTime) : query.StartTime.Value;
            DateTimeOffset end = IsOpen(query.EndTime) ? DateTimeOffset.UtcNow : query.EndTime.Value;
            double step = query.Resolution > 0 ? query.Resolution : (end - start).TotalMilliseconds;
            var bounds = new List<Tuple<DateTimeOffset, DateTimeOffset>>();
            for (long index = 0; ; index++)
            {
                DateTimeOffset from = start.AddTicks((long)(index * step * TimeSpan.TicksPerMillisecond));
                DateTimeOffset to = start.AddTicks((long)((index + 1) * step * TimeSpan.TicksPerMillisecond));
                if (from >= end)
                {
                    break;
                }

                bounds.Add(Tuple.Create(from, to < end ? to : end));
            }

            foreach (KeyValuePair<string, List<DataValue>> tag in valuesByTag.OrderBy(tag => tag.Key, StringComparer.Ordinal))
            {
                List<Stay> stays = Stay.Of(tag.Value);
                foreach (Tuple<DateTimeOffset, DateTimeOffset> bound in bounds)
                {
                    List<DataValue> values = tag.Value.Where(value => value.DateTime >= bound.Item1 && value.DateTime < bound.Item2).ToList();
                    rows.AddRange(rowsOf(tag.Key, bound.Item1, bound.Item2, values, stays));
                }
            }

            return rows;
        }

        /// <summary>
        /// A stay of a tag in one state: from a value to the next value whose state (Value, or Text when there is
        /// no Value) differs; the last stay has no end (DateTimeOffset.MaxValue).
        /// </summary>
        private class Stay
        {
            /// <summary>Gets or sets the value that entered the state.</summary>
            public DataValue First { get; set; }

            /// <summary>Gets or sets the time the state was entered.</summary>
            public DateTimeOffset Start { get; set; }

            /// <summary>Gets or sets the time the state was left.</summary>
            public DateTimeOffset End { get; set; }

            /// <summary>Gets or sets a value indicating whether every value of the stay has good quality.</summary>
            public bool Good { get; set; }

            /// <summary>
            /// Gives the stays of a tag's values.
            /// </summary>
            /// <param name="values">The values of the tag in time order.</param>
            /// <returns>The stays in time order.</returns>
            public static List<Stay> Of(List<DataValue> values)
            {
                var stays = new List<Stay>();
                foreach (DataValue value in values)
                {
                    Stay current = stays.LastOrDefault();
                    bool sameState = current != null && current.First.Value == value.Value && (value.Value.HasValue || current.First.Text == value.Text);
                    if (sameState)
                    {
                        current.Good &= value.OpcQuality == GoodQuality;
                        continue;
                    }

                    if (current != null)
                    {
                        current.End = value.DateTime;
                    }

                    stays.Add(new Stay { First = value, Start = value.DateTime, End = DateTimeOffset.MaxValue, Good = value.OpcQuality == GoodQuality });
                }

                return stays;
            }
        }
    }
}
