/*
 * Projects a search-index tag hit into the OData TagSearch entity, copying its identifying,
 * display and ranking fields.
 */
using System.Collections.Generic;
using System.Web;

using ElleLix.Historian.Models;

namespace ElleLix.Historian.OData.V1.Entities
{
    public class TagSearch
    {
        public string FQN { get; set; }
        public string Source { get; set; }
        public string TagName { get; set; }
        public string DisplayText { get; set; }
        public double SearchRanking { get; set; }

        public IEnumerable<Tag> Tag { get; set; }

        internal static TagSearch FromModel(Models.TagSearch model)
        {
            // Unlike the other FromModel mappers, a null model maps to null rather than an empty
            // entity. The Tag collection is never set here and stays null.
            if (model == null)
                return null;

            return new TagSearch()
            {
                FQN = model.FQN,
                Source = model.Source,
                TagName = model.TagName,
                DisplayText = model.DisplayText,
                SearchRanking = model.SearchRanking
            };
        }
    }
}
