using System;
using System.Collections.Generic;

namespace ElleLix.Historian.Models
{
    /// <summary>
    /// A click of a user on a chart.
    /// </summary>
    public class ChartClickEvent
    {
        /// <summary>Gets or sets the user.</summary>
        public string User { get; set; }

        /// <summary>Gets or sets the id of the favorite the chart shows.</summary>
        public string FavoriteId { get; set; }

        /// <summary>Gets or sets the fully qualified name of the tag clicked.</summary>
        public string FQN { get; set; }

        /// <summary>Gets or sets the time of the click.</summary>
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// A news item.
    /// </summary>
    public class News
    {
        /// <summary>Gets or sets the id.</summary>
        public string Id { get; set; }

        /// <summary>Gets or sets the properties of the item.</summary>
        public IDictionary<string, object> Properties { get; set; }
    }
}
