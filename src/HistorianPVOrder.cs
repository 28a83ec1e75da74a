namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Enumerated type defining historian predicate Order Types
    /// </summary>
    public enum HistorianPVOrder
    {
        /// <summary>
        /// Order in ascending order.
        /// </summary>
        Ascending = 0,

        /// <summary>
        /// Order in descending order.
        /// </summary>
        Descending = 1
    }
}
