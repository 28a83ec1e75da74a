using ElleLix.Historian.Models;

namespace ElleLix.Historian.OData.V1
{
    /// <summary>
    /// Helpers about tags of the summary controllers (no Tags entity set exists in this back end).
    /// </summary>
    public static class TagsController
    {
        /// <summary>
        /// Tells whether the time zone of a summary query observes daylight saving time.
        /// </summary>
        /// <param name="query">The summary query.</param>
        /// <returns>True when the query has a time zone that observes DST.</returns>
        public static bool IsDSTAvailable(SummaryQueryParameter query)
        {
            return !string.IsNullOrWhiteSpace(query.TimeZone) && TimeZoneHelper.IsDSTTimeZone(query.TimeZone);
        }
    }
}
