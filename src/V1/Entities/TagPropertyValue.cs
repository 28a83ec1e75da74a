using System.Collections.Generic;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// A value of a tag property (such as Source = 'X') and the tags that have it.
    /// </summary>
    public class TagPropertyValue
    {
        /// <summary>Gets or sets the name of the property.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the value.</summary>
        public string Value { get; set; }

        /// <summary>Gets or sets the tags that have the value (navigation property).</summary>
        public IEnumerable<Tag> Tags { get; set; }
    }
}
