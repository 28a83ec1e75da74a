namespace ElleLix.Historian.OData.Helpers
{
    /// <summary>
    /// String helpers.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// Escapes a value for a string literal of an OData filter: doubles each single quote.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The escaped value.</returns>
        public static string EscapeODataFilter(this string value)
        {
            return value.Replace("'", "''");
        }
    }
}
