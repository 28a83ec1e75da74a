using System;
using System.Collections.Generic;

namespace ElleLix.Historian.Models
{
    /// <summary>
    /// The time range of a historian query: start, end, resolution and duration.
    /// </summary>
    public class QueryTimeParameter
    {
        /// <summary>
        /// Gets or sets the start of the time range.
        /// </summary>
        public DateTimeOffset? StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end of the time range.
        /// </summary>
        public DateTimeOffset? EndTime { get; set; }

        /// <summary>
        /// Gets or sets the resolution in milliseconds (0: none).
        /// </summary>
        public double Resolution { get; set; }

        /// <summary>
        /// Gets or sets the duration in hours that completes a range of which only one end is given.
        /// </summary>
        public int? DurationHours { get; set; }
    }

    /// <summary>
    /// A query of process values; serialized into skip tokens and read back.
    /// </summary>
    public class HistorianQueryParameter : QueryTimeParameter
    {
        /// <summary>
        /// Gets or sets the fully qualified names of the tags to query.
        /// </summary>
        public IEnumerable<string> FullyQualifiedTagNames { get; set; }

        /// <summary>
        /// Gets or sets the retrieval mode (BestFit, Cyclic, Delta, Full, Counter, ...).
        /// </summary>
        public string RetrievalMode { get; set; }

        /// <summary>
        /// Gets or sets the minimum time in milliseconds between two values.
        /// </summary>
        public int TimeDeadband { get; set; }

        /// <summary>
        /// Gets or sets the minimum change of value in percent.
        /// </summary>
        public double ValueDeadband { get; set; }

        /// <summary>
        /// Gets or sets the query option (AUTOSUMMARYDATA or PRIMARYDATA).
        /// </summary>
        public string Option { get; set; }

        /// <summary>
        /// Gets or sets the quality rule.
        /// </summary>
        public string QualityRule { get; set; }

        /// <summary>
        /// Gets or sets the interpolation type.
        /// </summary>
        public string InterpolationType { get; set; }

        /// <summary>
        /// Gets or sets the data version (Latest or Original).
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the tag filter.
        /// </summary>
        public string TagFilter { get; set; }

        /// <summary>
        /// Gets or sets the query timeout in milliseconds (0: none).
        /// </summary>
        public uint? QueryTimeout { get; set; }

        /// <summary>
        /// Gets or sets the number of values to return.
        /// </summary>
        public int Top { get; set; }

        /// <summary>
        /// Gets or sets the number of values to skip.
        /// </summary>
        public int Skip { get; set; }

        /// <summary>
        /// Gets or sets the query options the user gave (such as "top").
        /// </summary>
        public Dictionary<string, object> UserQueryOptions { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// A query of summary values; serialized into skip tokens and read back.
    /// </summary>
    public class SummaryQueryParameter : QueryTimeParameter, ICloneable
    {
        /// <summary>
        /// Gets or sets the fully qualified names of the tags to summarize.
        /// </summary>
        public IEnumerable<string> FullyQualifiedTagNames { get; set; }

        /// <summary>
        /// Gets or sets the retrieval mode.
        /// </summary>
        public string RetrievalMode { get; set; }

        /// <summary>
        /// Gets or sets the query option (AUTOSUMMARYDATA or PRIMARYDATA).
        /// </summary>
        public string Option { get; set; }

        /// <summary>
        /// Gets or sets the data version (Latest or Original).
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the time zone the intervals are aligned to.
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// Gets or sets the properties the summaries are sliced by.
        /// </summary>
        public IEnumerable<string> SliceBy { get; set; }

        /// <summary>
        /// Gets or sets the properties the summaries are grouped by.
        /// </summary>
        public IEnumerable<string> GroupBy { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether analog summaries are computed.
        /// </summary>
        public bool IsEvaluateAnalogSummary { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether state summaries are computed.
        /// </summary>
        public bool IsEvaluateStateSummary { get; set; }

        /// <summary>
        /// Gets or sets the query timeout in milliseconds (0: none).
        /// </summary>
        public uint? QueryTimeout { get; set; }

        /// <summary>
        /// Gets or sets the number of summaries to return.
        /// </summary>
        public int Top { get; set; }

        /// <summary>
        /// Gets or sets the number of summaries to skip.
        /// </summary>
        public int Skip { get; set; }

        /// <summary>
        /// Gets or sets the query options the user gave (such as "top").
        /// </summary>
        public Dictionary<string, object> UserQueryOptions { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Copies the query.
        /// </summary>
        /// <returns>A copy of the query.</returns>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Where a paged query stopped; the storage service hands it out as JSON and reads it back.
    /// </summary>
    public class SkipToken
    {
        /// <summary>
        /// Gets or sets the tag the last page ended in.
        /// </summary>
        public string FQN { get; set; }

        /// <summary>
        /// Gets or sets the time of the last value returned.
        /// </summary>
        public string EndDateTime { get; set; }

        /// <summary>
        /// Gets or sets the query, serialized as JSON.
        /// </summary>
        public string QueryParams { get; set; }

        /// <summary>
        /// Gets or sets the id of the query.
        /// </summary>
        public string Qid { get; set; }

        /// <summary>
        /// Gets or sets the id of the retrieval instance that ran the query.
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// Gets or sets the number of rows already returned at EndDateTime.
        /// </summary>
        public int SkipRows { get; set; }
    }

    /// <summary>
    /// A tag search: q, kn, kv and type of the request.
    /// </summary>
    public class TagSearchQueryParameters
    {
        /// <summary>
        /// Gets or sets the text searched for ("*": everything).
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Gets or sets the field the key value must match ("All": none).
        /// </summary>
        public string KeyFieldName { get; set; }

        /// <summary>
        /// Gets or sets the value the key field must have.
        /// </summary>
        public string KeyValue { get; set; }

        /// <summary>
        /// Gets or sets the type of document searched for (such as "TAG").
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the number of results to return.
        /// </summary>
        public int Top { get; set; }

        /// <summary>
        /// Gets or sets where the previous page ended.
        /// </summary>
        public string SkipToken { get; set; }
    }

    /// <summary>
    /// A tag suggestion query: q, searchFields, retrieveFields and type of the request.
    /// </summary>
    public class TagSuggestQueryParameters
    {
        /// <summary>
        /// Gets or sets the text suggestions are made for ("*": everything).
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Gets or sets the fields whose values are suggested.
        /// </summary>
        public IEnumerable<string> SearchFields { get; set; }

        /// <summary>
        /// Gets or sets the fields returned.
        /// </summary>
        public IEnumerable<string> RetrieveFields { get; set; }

        /// <summary>
        /// Gets or sets the type of document suggested from (such as "TAG").
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the number of suggestions to return.
        /// </summary>
        public int Top { get; set; }

        /// <summary>
        /// Gets or sets where the previous page ended.
        /// </summary>
        public string SkipToken { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a search summary is included.
        /// </summary>
        public bool IncludeSearchSummary { get; set; }
    }
}
