using System;
using System.Collections.Generic;

namespace ElleLix.Historian.Models
{
    /// <summary>
    /// The results of a storage query: the items of one page and what the service says about them.
    /// </summary>
    /// <typeparam name="T">Type of the items.</typeparam>
    public class ResultCollection<T> : List<T>
    {
        /// <summary>
        /// Gets or sets the token that continues the query after this page; null or empty on the last page.
        /// </summary>
        public string SkipToken { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the query exceeded what the license allows.
        /// </summary>
        public bool LicenseViolation { get; set; }
    }

    /// <summary>
    /// A value of a tag at a time.
    /// </summary>
    public class DataValue
    {
        /// <summary>
        /// Gets or sets the fully qualified name of the tag.
        /// </summary>
        public string FQN { get; set; }

        /// <summary>
        /// Gets or sets the time of the value.
        /// </summary>
        public DateTimeOffset DateTime { get; set; }

        /// <summary>
        /// Gets or sets the OPC quality.
        /// </summary>
        public int OpcQuality { get; set; }

        /// <summary>
        /// Gets or sets the numeric value; null for a string tag or no data.
        /// </summary>
        public double? Value { get; set; }

        /// <summary>
        /// Gets or sets the text value (string tags, state texts).
        /// </summary>
        public string Text { get; set; }
    }

    /// <summary>
    /// The analog summary of a tag over an interval.
    /// </summary>
    public class AnalogSummaryValue
    {
        /// <summary>Gets or sets the fully qualified name of the tag.</summary>
        public string FQN { get; set; }

        /// <summary>Gets or sets the start of the interval.</summary>
        public DateTimeOffset StartDateTime { get; set; }

        /// <summary>Gets or sets the end of the interval.</summary>
        public DateTimeOffset EndDateTime { get; set; }

        /// <summary>Gets or sets the OPC quality of the summary.</summary>
        public int OpcQuality { get; set; }

        /// <summary>Gets or sets the percentage of the interval with good values.</summary>
        public double PercentGood { get; set; }

        /// <summary>Gets or sets the time-weighted average.</summary>
        public double? Average { get; set; }

        /// <summary>Gets or sets the number of values.</summary>
        public int Count { get; set; }

        /// <summary>Gets or sets the first value.</summary>
        public double? First { get; set; }

        /// <summary>Gets or sets the time of the first value.</summary>
        public DateTimeOffset? FirstDateTime { get; set; }

        /// <summary>Gets or sets the last value.</summary>
        public double? Last { get; set; }

        /// <summary>Gets or sets the time of the last value.</summary>
        public DateTimeOffset? LastDateTime { get; set; }

        /// <summary>Gets or sets the integral (value times seconds).</summary>
        public double? Integral { get; set; }

        /// <summary>Gets or sets the maximum.</summary>
        public double? Maximum { get; set; }

        /// <summary>Gets or sets the time of the maximum.</summary>
        public DateTimeOffset? MaxDateTime { get; set; }

        /// <summary>Gets or sets the minimum.</summary>
        public double? Minimum { get; set; }

        /// <summary>Gets or sets the time of the minimum.</summary>
        public DateTimeOffset? MinDateTime { get; set; }

        /// <summary>Gets or sets the standard deviation.</summary>
        public double? StdDev { get; set; }
    }

    /// <summary>
    /// The summary of one state of a tag over an interval; split counts the time of states cut by the
    /// interval's ends, contained only states wholly inside it. Durations are in milliseconds.
    /// </summary>
    public class StateSummaryValue
    {
        /// <summary>Gets or sets the fully qualified name of the tag.</summary>
        public string FQN { get; set; }

        /// <summary>Gets or sets the start of the interval.</summary>
        public DateTimeOffset StartDateTime { get; set; }

        /// <summary>Gets or sets the end of the interval.</summary>
        public DateTimeOffset EndDateTime { get; set; }

        /// <summary>Gets or sets the OPC quality of the summary.</summary>
        public int OpcQuality { get; set; }

        /// <summary>Gets or sets the state's value.</summary>
        public double? Value { get; set; }

        /// <summary>Gets or sets the state's text.</summary>
        public string Text { get; set; }

        /// <summary>Gets or sets the average time in the state (split).</summary>
        public double? Average { get; set; }

        /// <summary>Gets or sets the shortest time in the state (split).</summary>
        public double? Minimum { get; set; }

        /// <summary>Gets or sets the longest time in the state (split).</summary>
        public double? Maximum { get; set; }

        /// <summary>Gets or sets the total time in the state (split).</summary>
        public double? Total { get; set; }

        /// <summary>Gets or sets the percentage of the interval in the state (split).</summary>
        public double? Percent { get; set; }

        /// <summary>Gets or sets the number of occurrences of the state (split).</summary>
        public int Count { get; set; }

        /// <summary>Gets or sets the average time in the state (contained).</summary>
        public double? AverageContained { get; set; }

        /// <summary>Gets or sets the shortest time in the state (contained).</summary>
        public double? MinimumContained { get; set; }

        /// <summary>Gets or sets the longest time in the state (contained).</summary>
        public double? MaximumContained { get; set; }

        /// <summary>Gets or sets the total time in the state (contained).</summary>
        public double? TotalContained { get; set; }

        /// <summary>Gets or sets the percentage of the interval in the state (contained).</summary>
        public double? PercentContained { get; set; }

        /// <summary>Gets or sets the number of occurrences of the state (contained).</summary>
        public int CountContained { get; set; }

        /// <summary>Gets or sets the time the state was last entered.</summary>
        public DateTimeOffset? LastDateTime { get; set; }
    }

    /// <summary>
    /// The summary of a tag over an interval: analog statistics and the statistics of each state.
    /// </summary>
    public class SummaryValue
    {
        /// <summary>Gets or sets the fully qualified name of the tag.</summary>
        public string FQN { get; set; }

        /// <summary>Gets or sets the start of the interval.</summary>
        public DateTimeOffset StartDateTime { get; set; }

        /// <summary>Gets or sets the end of the interval.</summary>
        public DateTimeOffset EndDateTime { get; set; }

        /// <summary>Gets or sets the OPC quality of the summary.</summary>
        public int OpcQuality { get; set; }

        /// <summary>Gets or sets the percentage of the interval with good values.</summary>
        public double PercentGood { get; set; }

        /// <summary>Gets or sets the analog summary; null when not evaluated.</summary>
        public AnalogSummaryValue Analog { get; set; }

        /// <summary>Gets or sets the summary of each state; null when not evaluated.</summary>
        public IEnumerable<StateSummaryValue> States { get; set; }
    }
}
