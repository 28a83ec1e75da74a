using System;
using System.Collections.Generic;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// The analog summary of a tag over an interval.
    /// </summary>
    public class AnalogSummary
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

        /// <summary>Gets or sets the integral.</summary>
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

        /// <summary>Gets or sets the raw values of the tag (navigation property).</summary>
        public IEnumerable<ProcessValue> Raw { get; set; }

        /// <summary>
        /// Makes the entity of an analog summary.
        /// </summary>
        /// <param name="model">The analog summary.</param>
        /// <returns>The entity.</returns>
        public static AnalogSummary FromModel(Models.AnalogSummaryValue model)
        {
            return new AnalogSummary
            {
                FQN = model.FQN,
                StartDateTime = model.StartDateTime,
                EndDateTime = model.EndDateTime,
                OpcQuality = model.OpcQuality,
                PercentGood = model.PercentGood,
                Average = model.Average,
                Count = model.Count,
                First = model.First,
                FirstDateTime = model.FirstDateTime,
                Last = model.Last,
                LastDateTime = model.LastDateTime,
                Integral = model.Integral,
                Maximum = model.Maximum,
                MaxDateTime = model.MaxDateTime,
                Minimum = model.Minimum,
                MinDateTime = model.MinDateTime,
                StdDev = model.StdDev
            };
        }
    }
}
