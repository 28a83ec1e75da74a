namespace ElleLix.Historian.Models
{
    /// <summary>
    /// A system parameter of the historian's runtime database.
    /// </summary>
    public class SystemParameter
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the value.</summary>
        public string Value { get; set; }
    }
}
