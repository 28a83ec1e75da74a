namespace ElleLix.Historian.Models
{
    /// <summary>
    /// The metadata of a tag.
    /// </summary>
    public class Tag
    {
        /// <summary>Gets or sets the fully qualified name (source and tag name).</summary>
        public string FQN { get; set; }

        /// <summary>Gets or sets the data source of the tag.</summary>
        public string Source { get; set; }

        /// <summary>Gets or sets the name of the tag within its source.</summary>
        public string TagName { get; set; }

        /// <summary>Gets or sets the description.</summary>
        public string Description { get; set; }

        /// <summary>Gets or sets the engineering unit.</summary>
        public string EngUnit { get; set; }
    }

    /// <summary>
    /// A group of tags (or of groups).
    /// </summary>
    public class TagGroup
    {
        /// <summary>Gets or sets the id of the group.</summary>
        public string GroupID { get; set; }

        /// <summary>Gets or sets the id of the parent group; null for a root group.</summary>
        public string ParentID { get; set; }

        /// <summary>Gets or sets the name of the group.</summary>
        public string GroupName { get; set; }

        /// <summary>Gets or sets the type of the group.</summary>
        public string Type { get; set; }

        /// <summary>Gets or sets the scope of the group.</summary>
        public string Scope { get; set; }
    }

    /// <summary>
    /// A data source that tags come from.
    /// </summary>
    public class DataSource
    {
        /// <summary>Gets or sets the name of the data source.</summary>
        public string DataSourceName { get; set; }
    }

    /// <summary>
    /// A tag found by a search.
    /// </summary>
    public class TagSearch
    {
        /// <summary>Gets or sets the fully qualified name.</summary>
        public string FQN { get; set; }

        /// <summary>Gets or sets the data source.</summary>
        public string Source { get; set; }

        /// <summary>Gets or sets the tag name.</summary>
        public string TagName { get; set; }

        /// <summary>Gets or sets the text to display.</summary>
        public string DisplayText { get; set; }

        /// <summary>Gets or sets how well the tag matches the search.</summary>
        public double SearchRanking { get; set; }
    }

    /// <summary>
    /// A value of a field suggested for a search text.
    /// </summary>
    public class TagSuggest
    {
        /// <summary>Gets or sets the name of the field (such as "Source").</summary>
        public string FieldName { get; set; }

        /// <summary>Gets or sets the suggested value.</summary>
        public string Value { get; set; }
    }
}
