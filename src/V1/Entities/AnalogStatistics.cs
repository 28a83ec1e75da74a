using System;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// The analog statistics of a summary (complex type).
    /// </summary>
    public class AnalogStatistics
    {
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

        /// <summary>
        /// Makes the statistics of an analog summary.
        /// </summary>
        /// <param name="model">The analog summary.</param>
        /// <returns>The statistics.</returns>
        public static AnalogStatistics FromModel(Models.AnalogSummaryValue model)
        {
            return new AnalogStatistics
            {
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
