using System.Collections.Generic;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// A value of a field suggested for a search text, with links to the search, the tags and further suggestions.
    /// </summary>
    public class TagSuggest
    {
        /// <summary>Gets or sets the name of the field (such as "Source", or "FQN" for a tag).</summary>
        public string FieldName { get; set; }

        /// <summary>Gets or sets the suggested value.</summary>
        public string Value { get; set; }

        /// <summary>Gets or sets the tags found for the value (navigation property).</summary>
        public IEnumerable<TagSearch> Search { get; set; }

        /// <summary>Gets or sets the tags that have the value (navigation property).</summary>
        public IEnumerable<Tag> Tags { get; set; }

        /// <summary>Gets or sets the suggestions within the value (navigation property).</summary>
        public IEnumerable<TagSuggest> ExpandSuggest { get; set; }

        /// <summary>
        /// Makes the entity of a suggestion.
        /// </summary>
        /// <param name="model">The suggestion.</param>
        /// <returns>The entity.</returns>
        public static TagSuggest FromModel(Models.TagSuggest model)
        {
            return new TagSuggest { FieldName = model.FieldName, Value = model.Value };
        }

        /// <summary>
        /// Makes the suggestion of a tag found by a search: the field FQN with the tag's name.
        /// </summary>
        /// <param name="model">The tag found.</param>
        /// <returns>The entity.</returns>
        public static TagSuggest FromModel(Models.TagSearch model)
        {
            return new TagSuggest { FieldName = "FQN", Value = model.FQN };
        }
    }
}
