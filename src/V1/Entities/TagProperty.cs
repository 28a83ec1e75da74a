namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// A property of tags.
    /// </summary>
    public class TagProperty
    {
        /// <summary>Gets or sets the name of the property.</summary>
        public string Name { get; set; }
    }
}
