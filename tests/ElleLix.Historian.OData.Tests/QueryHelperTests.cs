/*
 * Unit tests for QueryHelper, the static code that turns OData query options, SQL text and skip
 * tokens into historian query parameters. Two query contexts are built once from the EDM model
 * that the ProcessValues and Summary controllers configure, so filters are parsed against the
 * entity types the service exposes. Most tests build a request with Request, parse a $filter or
 * full ODataQueryOptions against one of these contexts, call a QueryHelper method and compare the
 * fields of the resulting HistorianQueryParameter or SummaryQueryParameter. ParseFilters output is
 * flattened by Render into one sorted string, and skip tokens are built by Token as SkipToken
 * objects serialised with Json.NET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Query;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.V1;
using ElleLix.Historian.OData.V1.Entities;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;
using Newtonsoft.Json;
using Xunit;

namespace ElleLix.Historian.OData.Tests
{
    /// <summary>
    /// The rules of <see cref="QueryHelper"/>: filters and SQL into historian queries, the historian options, skip tokens.
    /// </summary>
    public class QueryHelperTests
    {
        /// <summary>
        /// Static so each model is built once for the class; CreateContext lets the controller's
        /// own ConfigureEntity fill the builder.
        /// </summary>
        private static readonly ODataQueryContext ValuesContext = CreateContext(ProcessValuesController.ConfigureEntity, typeof(ProcessValue));

        private static readonly ODataQueryContext SummaryContext = CreateContext(SummaryController.ConfigureEntity, typeof(Summary));

        [Fact]
        public void BuildQueryTakesSortedDistinctTagsAndTheWidestTimeRangeInUtc()
        {
            // The query string carries historian options outside OData, which BuildQuery is
            // expected to copy into RetrievalMode and Resolution.
            HttpRequestMessage request = Request("RetrievalMode=Full&Resolution=500");
            // The tag list repeats B and the four time bounds overlap; for example ge 03:00+02:00
            // and gt 04:00+02:00 give starts of 01:00 and 02:00 UTC, and the asserted start is the
            // earlier one, so the widest range wins.
            var filter = new FilterQueryOption(
                "(FQN eq 'B' or FQN eq 'A') and FQN eq 'B' and Value gt 3"
                + " and DateTime ge datetimeoffset'2020-01-01T03:00:00+02:00' and DateTime gt datetimeoffset'2020-01-01T04:00:00+02:00'"
                + " and DateTime lt datetimeoffset'2020-01-02T02:00:00+02:00' and DateTime le datetimeoffset'2020-01-02T03:00:00+02:00'",
                ValuesContext);

            HistorianQueryParameter query = QueryHelper.BuildQuery(request, filter);

            // Tags come out without duplicates and in ordinal order, A before B.
            Assert.Equal(new[] { "A", "B" }, query.FullyQualifiedTagNames);
            Assert.Equal(new DateTimeOffset(2020, 1, 1, 1, 0, 0, TimeSpan.Zero), query.StartTime);
            // DateTimeOffset equality compares instants only, so the offset is checked on its own
            // to prove the value was converted to UTC.
            Assert.Equal(TimeSpan.Zero, query.StartTime.Value.Offset);
            // The end bounds lt 02:00+02:00 and le 03:00+02:00 are 00:00 and 01:00 UTC; the later
            // one is expected.
            Assert.Equal(new DateTimeOffset(2020, 1, 2, 1, 0, 0, TimeSpan.Zero), query.EndTime);
            Assert.Equal("Full", query.RetrievalMode);
            Assert.Equal(500, query.Resolution);
        }

        [Fact]
        public void BuildSummaryQueryReadsStartAndEndAndTheSelectedSummaries()
        {
            // $select=Analog asks for the analog summary only, and StartDateTime and EndDateTime
            // bound the range in place of DateTime.
            HttpRequestMessage request = Request("$select=Analog&Version=Original&$filter=FQN eq 'A' and StartDateTime ge datetimeoffset'2020-01-01T00:00:00Z' and EndDateTime le datetimeoffset'2020-01-01T06:00:00Z'");
            var opts = new ODataQueryOptions(SummaryContext, request);

            SummaryQueryParameter query = QueryHelper.BuildSummaryQuery(request, opts.Filter, opts);

            Assert.Equal(new[] { "A" }, query.FullyQualifiedTagNames);
            Assert.Equal(new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero), query.StartTime);
            Assert.Equal(new DateTimeOffset(2020, 1, 1, 6, 0, 0, TimeSpan.Zero), query.EndTime);
            Assert.Equal("Original", query.Version);
            Assert.True(query.IsEvaluateAnalogSummary);
            Assert.False(query.IsEvaluateStateSummary);

            // With the Daily interval and no $select, the resolution becomes one day in
            // milliseconds (24 × 3600 × 1000 = 86400000) and both summary kinds are evaluated.
            SummaryQueryParameter daily = QueryHelper.BuildSummaryQuery(Request(string.Empty), opts.Filter, new ODataQueryOptions(SummaryContext, Request(string.Empty)), "Daily");

            Assert.Equal(86400000, daily.Resolution);
            Assert.True(daily.IsEvaluateAnalogSummary && daily.IsEvaluateStateSummary);
        }

        /// <summary>
        /// Each expected string holds one group per disjunct joined by |, with the clauses of a
        /// group joined by &amp;, and times shown as their UTC hour. The third row distributes and
        /// over or, so both groups hold FQN Equal A. The not rows push negation inward: not (a and
        /// b) gives separate groups of negated clauses, not (a or b) one group, comparisons flip
        /// (lt to ge, gt to le, eq to ne), and a double not cancels.
        /// </summary>
        [Theory]
        [InlineData("DateTime ge datetimeoffset'2020-01-01T01:00:00Z' and FQN eq 'A'", "DateTime GreaterThanEqual 01 & FQN Equal A")]
        [InlineData("FQN eq 'A' or FQN eq 'B'", "FQN Equal A | FQN Equal B")]
        [InlineData("FQN eq 'A' and (DateTime lt datetimeoffset'2020-01-01T01:00:00Z' or DateTime gt datetimeoffset'2020-01-01T02:00:00Z')", "DateTime GreaterThan 02 & FQN Equal A | DateTime LessThan 01 & FQN Equal A")]
        [InlineData("not (DateTime lt datetimeoffset'2020-01-01T01:00:00Z')", "DateTime GreaterThanEqual 01")]
        [InlineData("not (FQN eq 'A' and DateTime gt datetimeoffset'2020-01-01T02:00:00Z')", "DateTime LessThanEqual 02 | FQN NotEqual A")]
        [InlineData("not (FQN eq 'A' or FQN eq 'B')", "FQN NotEqual A & FQN NotEqual B")]
        [InlineData("not (not (FQN ne 'A'))", "FQN NotEqual A")]
        public void ParseFiltersGivesOneGroupOfClausesForEachOrOfTheNegatedAndNestedFilter(string filter, string expected)
        {
            // ParseFilters takes args and the recursion counter by ref; the stack starts with the
            // root of the parsed filter expression.
            var args = new ProcessValueQueryArgs();
            var nodes = new Stack<SingleValueNode>();
            nodes.Push(new FilterQueryOption(filter, ValuesContext).FilterClause.Expression);
            int recursion = 0;

            // Starting with Or makes the root expression open the first group.
            QueryHelper.ParseFilters(ref args, nodes, BinaryOperatorKind.Or, out Dictionary<uint, List<ProcessFilterClause>> filters, ref recursion);

            Assert.Equal(expected, Render(filters));
            // The recursion counter must be back at zero once the tree is walked, so each nested
            // call undoes its own increment.
            Assert.Equal(0, recursion);
        }

        [Fact]
        public void BuildFilterFromSqlTurnsTheWhereClauseIntoTheFilterAndTheOptions()
        {
            // The SQL option holds a whole statement; its WHERE clause is expected to become an
            // OData filter, with historian options such as RetrievalMode moved out of it into the
            // parameters.
            HttpRequestMessage request = Request("SQL=SELECT TOP 10 FQN, DateTime, Value FROM History WHERE FQN = 'A' AND DateTime > '2020-01-01' AND RetrievalMode = 'Full'");
            // Starts null and is filled through the ref parameter.
            FilterQueryOption filter = null;

            HistorianQueryParameter query = QueryHelper.BuildFilterFromSQL(request, new ODataQueryOptions(ValuesContext, request), ref filter);

            Assert.Equal("Full", query.RetrievalMode);
            // EXTENDED is expected although the statement doesn't name a quality rule, unlike the
            // OPTIMISTIC default that SetHistorianQueryParameters fills below.
            Assert.Equal("EXTENDED", query.QualityRule);
            Assert.Equal(10, query.Top);
            // TOP 10 is kept both as Top and, as an unsigned value, under the lower-case key top
            // in UserQueryOptions.
            Assert.Equal(10u, query.UserQueryOptions["top"]);
            // The pattern allows extra whitespace where the RetrievalMode clause was cut out, and
            // expects = and > to become eq and gt, with the date wrapped as a datetimeoffset
            // literal.
            Assert.Matches(@"^FQN eq 'A'\s+and\s+DateTime gt\s+datetimeoffset'2020-01-01'$", filter.RawValue.Trim());

            HistorianQueryParameter values = new HistorianQueryParameter();
            // BuildQueryForSQL reads tags and times from the generated filter into a fresh
            // parameter object; a date-only literal is expected to give midnight UTC.
            QueryHelper.BuildQueryForSQL(filter, values);
            Assert.Equal(new[] { "A" }, values.FullyQualifiedTagNames);
            Assert.Equal(new DateTime(2020, 1, 1), values.StartTime.Value.UtcDateTime);

            // A statement with no columns, table or condition must fail as an
            // HttpResponseException, the exception type that carries an HTTP error response.
            HttpRequestMessage bad = Request("SQL=SELECT FROM WHERE");
            Assert.Throws<HttpResponseException>(() => QueryHelper.BuildFilterFromSQL(bad, new ODataQueryOptions(ValuesContext, bad), ref filter));
        }

        [Fact]
        public void SetHistorianQueryParametersReadsTheOptionsAndFillsTheDefaults()
        {
            // RetrievalMode is preset to BestFit to show that a retrievalmode option, written in
            // lower case here, replaces an existing value.
            var query = new HistorianQueryParameter { RetrievalMode = "BestFit" };

            // QualityRule and Version are not given, so the defaults OPTIMISTIC and Latest are
            // expected; QueryTimeout=0 is accepted, although 4999 is rejected by the next test.
            QueryHelper.SetHistorianQueryParameters(Request("retrievalmode=Counter&TimeDeadband=100&ValueDeadband=2.5&Option=PRIMARYDATA&DurationHours=2&QueryTimeout=0&InterpolationType=Linear"), query);

            Assert.Equal("Counter", query.RetrievalMode);
            Assert.Equal("OPTIMISTIC", query.QualityRule);
            Assert.Equal("Latest", query.Version);
            Assert.Equal(100, query.TimeDeadband);
            Assert.Equal(2.5, query.ValueDeadband);
            Assert.Equal("PRIMARYDATA", query.Option);
            Assert.Equal(2, query.DurationHours);
            Assert.Equal(0u, query.QueryTimeout);
            Assert.Equal("Linear", query.InterpolationType);
        }

        /// <summary>
        /// Each row breaks one rule: non-numeric Resolution, ValueDeadband or DurationHours, a
        /// fractional TimeDeadband, DurationHours of 0, QueryTimeout of -1, 4999 or 100001, and an
        /// Option outside the accepted names.
        /// </summary>
        [Theory]
        [InlineData("Resolution=fast")]
        [InlineData("TimeDeadband=1.5")]
        [InlineData("ValueDeadband=much")]
        [InlineData("DurationHours=two")]
        [InlineData("DurationHours=0")]
        [InlineData("QueryTimeout=-1")]
        [InlineData("QueryTimeout=4999")]
        [InlineData("QueryTimeout=100001")]
        [InlineData("Option=SOMEDATA")]
        public void SetHistorianQueryParametersRejectsBadValues(string option)
        {
            Assert.Throws<ArgumentException>(() => QueryHelper.SetHistorianQueryParameters(Request(option), new HistorianQueryParameter { RetrievalMode = "BestFit" }));
        }

        /// <summary>
        /// Each row gives the expected results of GetDataVersion and GetQueryOption for one input,
        /// with null meaning an ArgumentException; null input gives the defaults Latest and
        /// AUTOSUMMARYDATA, matched values come back in the caller's casing, and Newest is accepted
        /// by neither.
        /// </summary>
        [Theory]
        [InlineData(null, "Latest", "AUTOSUMMARYDATA")]
        [InlineData("original", "original", null)]
        [InlineData("primarydata", null, "primarydata")]
        [InlineData("Newest", null, null)]
        public void DataVersionAndQueryOptionAcceptTheirValuesAndDefaultsOnly(string value, string version, string option)
        {
            if (version == null)
            {
                Assert.Throws<ArgumentException>(() => QueryHelper.GetDataVersion(value));
            }
            else
            {
                Assert.Equal(version, QueryHelper.GetDataVersion(value));
            }

            if (option == null)
            {
                Assert.Throws<ArgumentException>(() => QueryHelper.GetQueryOption(value));
            }
            else
            {
                Assert.Equal(option, QueryHelper.GetQueryOption(value));
            }
        }

        /// <summary>
        /// Only the trailing and, here in upper case and padded with spaces, is removed; the ands
        /// between terms stay.
        /// </summary>
        [Theory]
        [InlineData("FQN eq 'A' and DateTime gt x and  AND ", "FQN eq 'A' and DateTime gt x")]
        [InlineData("FQN eq 'A'", "FQN eq 'A'")]
        public void TrimAndOperatorDropsOnlyTrailingAnds(string filter, string expected)
        {
            Assert.Equal(expected, QueryHelper.TrimAndOperator(filter));
        }

        [Fact]
        public void TrimPredicatesSplitsAtWholeOperatorsOnly()
        {
            // The value Sandbox contains the letters of and, so splitting on a bare substring
            // would cut the tag name; the predicate is expected to stay whole.
            Assert.StartsWith("FQN eq 'Sandbox'", QueryHelper.TrimPredicates("FQN eq 'Sandbox' and Value gt 1", "and", new[] { "and", "or" }));
        }

        [Fact]
        public void SkipTokensRoundTripTheirQuery()
        {
            // The token carries these objects as JSON text in QueryParams, and parsing is expected
            // to rebuild typed parameter objects from it.
            var values = new HistorianQueryParameter { RetrievalMode = "Cyclic", Resolution = 1000, FullyQualifiedTagNames = new[] { "A" } };
            var summaries = new SummaryQueryParameter { TimeZone = "UTC", IsEvaluateAnalogSummary = true };

            // Both parsers return dictionaries whose keys rename the SkipToken fields: FQN becomes
            // Fqn, EndDateTime becomes LastValueTime and Qid becomes QueryId.
            Dictionary<string, object> token = QueryHelper.ParseSkipToken(Token("A", "2020-01-01T05:00:00Z", JsonConvert.SerializeObject(values)));
            Dictionary<string, object> summaryToken = QueryHelper.ParseSummarySkipToken(Token("A", "2020-01-01T05:00:00Z", JsonConvert.SerializeObject(summaries)));

            Assert.Equal("A", token["Fqn"]);
            // LastValueTime is a DateTime that may be in local time, so it is converted to UTC
            // before it is compared with 05:00.
            Assert.Equal(new DateTime(2020, 1, 1, 5, 0, 0), ((DateTime)token["LastValueTime"]).ToUniversalTime());
            Assert.Equal("q1", token["QueryId"]);
            Assert.Equal(3, token["SkipRows"]);
            var query = (HistorianQueryParameter)token["HistorianQueryParam"];
            Assert.Equal("Cyclic", query.RetrievalMode);
            Assert.Equal(1000, query.Resolution);
            Assert.Equal(new[] { "A" }, query.FullyQualifiedTagNames);
            var summary = (SummaryQueryParameter)summaryToken["SummaryQueryParam"];
            Assert.Equal("UTC", summary.TimeZone);
            Assert.True(summary.IsEvaluateAnalogSummary);
        }

        /// <summary>
        /// Rows: a missing FQN, an end time that is not a date, QueryParams that deserialise to
        /// null, and truncated JSON; each must make both parsers return null instead of throwing.
        /// </summary>
        [Theory]
        [InlineData(null, "2020-01-01T05:00:00Z", "{}")]
        [InlineData("A", "yesterday", "{}")]
        [InlineData("A", "2020-01-01T05:00:00Z", "null")]
        [InlineData("A", "2020-01-01T05:00:00Z", "{\"Resolution\":")]
        public void TamperedSkipTokensAreRefused(string fqn, string endDateTime, string queryParams)
        {
            string token = Token(fqn, endDateTime, queryParams);

            Assert.Null(QueryHelper.ParseSkipToken(token));
            Assert.Null(QueryHelper.ParseSummarySkipToken(token));
        }

        /// <summary>
        /// Builds the EDM model the way the service does, through the controller's configuration
        /// delegate.
        /// </summary>
        private static ODataQueryContext CreateContext(Action<ODataModelBuilder> configure, Type elementType)
        {
            var builder = new ODataModelBuilder();
            configure(builder);
            return new ODataQueryContext(builder.GetEdmModel(), elementType);
        }

        private static HttpRequestMessage Request(string query)
        {
            return new HttpRequestMessage(HttpMethod.Get, "http://localhost/Historian/v1/ProcessValues?" + query);
        }

        private static string Token(string fqn, string endDateTime, string queryParams)
        {
            // Qid, InstanceId and SkipRows are fixed, so only the FQN, the end time and the query
            // JSON vary between tests.
            return JsonConvert.SerializeObject(new SkipToken { FQN = fqn, EndDateTime = endDateTime, QueryParams = queryParams, Qid = "q1", InstanceId = "i1", SkipRows = 3 });
        }

        private static string Render(Dictionary<uint, List<ProcessFilterClause>> filters)
        {
            // Clauses within a group and the groups themselves are sorted ordinally, so the string
            // depends neither on Dictionary order nor on the order in which ParseFilters emits
            // clauses; DateTimeOffset values show as their two-digit UTC hour.
            IEnumerable<string> groups = filters.Values.Select(group => string.Join(" & ", group.Select(clause =>
                clause.PropertyName + " " + clause.ComparisonType + " "
                + (clause.PropertyValue is DateTimeOffset time ? time.UtcDateTime.ToString("HH") : clause.PropertyValue)).OrderBy(text => text, StringComparer.Ordinal)));
            return string.Join(" | ", groups.OrderBy(text => text, StringComparer.Ordinal));
        }
    }
}
