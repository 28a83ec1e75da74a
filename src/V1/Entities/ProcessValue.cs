using System;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// A value of a tag at a time.
    /// </summary>
    public class ProcessValue
    {
        /// <summary>Gets or sets the fully qualified name of the tag.</summary>
        public string FQN { get; set; }

        /// <summary>Gets or sets the time of the value.</summary>
        public DateTimeOffset DateTime { get; set; }

        /// <summary>Gets or sets the OPC quality.</summary>
        public int OpcQuality { get; set; }

        /// <summary>Gets or sets the numeric value; null for a string tag or no data.</summary>
        public double? Value { get; set; }

        /// <summary>Gets or sets the text value.</summary>
        public string Text { get; set; }

        /// <summary>
        /// Makes the entity of a value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="query">The query the value answers.</param>
        /// <returns>The entity.</returns>
        public static ProcessValue FromModel(Models.DataValue value, Models.HistorianQueryParameter query)
        {
            return new ProcessValue
            {
                FQN = value.FQN,
                DateTime = value.DateTime,
                OpcQuality = value.OpcQuality,
                Value = value.Value,
                Text = value.Text
            };
        }
    }
}
