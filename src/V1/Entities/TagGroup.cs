using System.Collections.Generic;

namespace ElleLix.Historian.OData.V1.Entities
{
    /// <summary>
    /// A group of tags and of other groups.
    /// </summary>
    public class TagGroup
    {
        /// <summary>Gets or sets the id of the group.</summary>
        public string GroupID { get; set; }

        /// <summary>Gets or sets the id of the parent group.</summary>
        public string ParentID { get; set; }

        /// <summary>Gets or sets the name of the group.</summary>
        public string GroupName { get; set; }

        /// <summary>Gets or sets the type of the group.</summary>
        public string Type { get; set; }

        /// <summary>Gets or sets the scope of the group.</summary>
        public string Scope { get; set; }

        /// <summary>Gets or sets the tags of the group (navigation property).</summary>
        public IEnumerable<Tag> Tags { get; set; }

        /// <summary>Gets or sets the groups in the group (navigation property).</summary>
        public IEnumerable<TagGroup> Groups { get; set; }

        /// <summary>
        /// Makes the entity of a tag group, without its tags and groups.
        /// </summary>
        /// <param name="model">The tag group.</param>
        /// <returns>The entity.</returns>
        public static TagGroup FromModel(Models.TagGroup model)
        {
            return new TagGroup
            {
                GroupID = model.GroupID,
                ParentID = model.ParentID,
                GroupName = model.GroupName,
                Type = model.Type,
                Scope = model.Scope
            };
        }
    }
}
