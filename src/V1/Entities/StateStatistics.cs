namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// The statistics of one state in a summary (complex type); durations in milliseconds.
    /// </summary>
    public class StateStatistics
    {
        /// <summary>Gets or sets the state's value.</summary>
        public double? Value { get; set; }

        /// <summary>Gets or sets the state's text.</summary>
        public string Text { get; set; }

        /// <summary>Gets or sets the average time in the state.</summary>
        public double? Average { get; set; }

        /// <summary>Gets or sets the shortest time in the state.</summary>
        public double? Minimum { get; set; }

        /// <summary>Gets or sets the longest time in the state.</summary>
        public double? Maximum { get; set; }

        /// <summary>Gets or sets the total time in the state.</summary>
        public double? Total { get; set; }

        /// <summary>Gets or sets the percentage of the interval in the state.</summary>
        public double? Percent { get; set; }

        /// <summary>Gets or sets the number of occurrences of the state.</summary>
        public int Count { get; set; }

        /// <summary>
        /// Makes the statistics of a state summary.
        /// </summary>
        /// <param name="model">The state summary.</param>
        /// <param name="contained">True for the statistics of the states wholly inside the interval; false for split.</param>
        /// <returns>The statistics.</returns>
        public static StateStatistics FromModel(Models.StateSummaryValue model, bool contained)
        {
            return new StateStatistics
            {
                Value = model.Value,
                Text = model.Text,
                Average = contained ? model.AverageContained : model.Average,
                Minimum = contained ? model.MinimumContained : model.Minimum,
                Maximum = contained ? model.MaximumContained : model.Maximum,
                Total = contained ? model.TotalContained : model.Total,
                Percent = contained ? model.PercentContained : model.Percent,
                Count = contained ? model.CountContained : model.Count
            };
        }
    }
}
