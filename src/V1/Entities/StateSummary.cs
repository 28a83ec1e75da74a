using System;
using System.Collections.Generic;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// The summary of one state of a tag over an interval; split counts states cut by the interval's ends,
    /// contained only states wholly inside it. Durations in milliseconds.
    /// </summary>
    public class StateSummary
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

        /// <summary>Gets or sets the raw values of the tag (navigation property).</summary>
        public IEnumerable<ProcessValue> Raw { get; set; }

        /// <summary>
        /// Makes the entity of a state summary.
        /// </summary>
        /// <param name="model">The state summary.</param>
        /// <returns>The entity.</returns>
        public static StateSummary FromModel(Models.StateSummaryValue model)
        {
            return new StateSummary
            {
                FQN = model.FQN,
                StartDateTime = model.StartDateTime,
                EndDateTime = model.EndDateTime,
                OpcQuality = model.OpcQuality,
                Value = model.Value,
                Text = model.Text,
                Average = model.Average,
                Minimum = model.Minimum,
                Maximum = model.Maximum,
                Total = model.Total,
                Percent = model.Percent,
                Count = model.Count,
                AverageContained = model.AverageContained,
                MinimumContained = model.MinimumContained,
                MaximumContained = model.MaximumContained,
                TotalContained = model.TotalContained,
                PercentContained = model.PercentContained,
                CountContained = model.CountContained,
                LastDateTime = model.LastDateTime
            };
        }
    }
}
