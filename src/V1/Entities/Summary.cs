using System;
using System.Collections.Generic;
using System.Linq;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// The summary of a tag over an interval: analog statistics and the statistics of each state.
    /// </summary>
    public class Summary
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

        /// <summary>Gets or sets the analog statistics.</summary>
        public AnalogStatistics Analog { get; set; }

        /// <summary>Gets or sets the statistics of each state, counting states cut by the interval's ends.</summary>
        public IEnumerable<StateStatistics> Split { get; set; }

        /// <summary>Gets or sets the statistics of each state, counting only states wholly inside the interval.</summary>
        public IEnumerable<StateStatistics> Contained { get; set; }

        /// <summary>Gets or sets the raw values of the tag (navigation property).</summary>
        public IEnumerable<ProcessValue> Raw { get; set; }

        /// <summary>
        /// Makes the entity of a summary.
        /// </summary>
        /// <param name="model">The summary.</param>
        /// <returns>The entity.</returns>
        public static Summary FromModel(Models.SummaryValue model)
        {
            return new Summary
            {
                FQN = model.FQN,
                StartDateTime = model.StartDateTime,
                EndDateTime = model.EndDateTime,
                OpcQuality = model.OpcQuality,
                PercentGood = model.PercentGood,
                Analog = model.Analog == null ? null : AnalogStatistics.FromModel(model.Analog),
                Split = model.States?.Select(state => StateStatistics.FromModel(state, false)).ToArray(),
                Contained = model.States?.Select(state => StateStatistics.FromModel(state, true)).ToArray()
            };
        }
    }
}
