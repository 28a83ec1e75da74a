namespace ElleLix.Historian.OData.V1.Entities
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

        /// <summary>
        /// Makes the entity of a tag.
        /// </summary>
        /// <param name="model">The tag.</param>
        /// <returns>The entity.</returns>
        public static Tag FromModel(Models.Tag model)
        {
            return new Tag
            {
                FQN = model.FQN,
                Source = model.Source,
                TagName = model.TagName,
                Description = model.Description,
                EngUnit = model.EngUnit
            };
        }
    }
}
