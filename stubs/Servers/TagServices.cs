// Stand-in for the historian's tag services: the tag search service (search and suggest over the tags' metadata)
// and the metadata store of tags, tag groups and data sources, over the shared HistorianData. A tag belongs to a
// group when its Source is the group's name. Skip tokens: in the cloud the key (FQN, group id) after which a page
// continues; on-premise (ODataControllerBase.IsOnPremise) the tag and group stores page by offsets instead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData;
using ElleLix.Historian.Repositories;

namespace ElleLix.Historian.Stubs
{
    /// <summary>
    /// The tag search service: finds tags whose FQN, TagName, Description or Source match a text, and suggests
    /// the field values that match one.
    /// </summary>
    public class TagSearchService : ISearchServiceRepository
    {
        /// <summary>
        /// The fields of a tag that a search matches.
        /// </summary>
        private static readonly PropertyInfo[] SearchedFields = new[] { "FQN", "TagName", "Description", "Source" }.Select(Field).ToArray();

        /// <summary>
        /// The fields of a tag whose values can be suggested.
        /// </summary>
        private static readonly string[] SuggestedFields = { "FQN", "Source", "TagName", "Description", "EngUnit" };

        private readonly HistorianData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="TagSearchService"/> class.
        /// </summary>
        /// <param name="data">The data searched.</param>
        public TagSearchService(HistorianData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the tags that match a search, best ranked first (then by FQN), one page of query.Top at a time.
        /// </summary>
        /// <param name="query">The search; its skip token is the FQN of the previous page's last tag.</param>
        /// <returns>The matches; the skip token is set when more follow.</returns>
        public Task<ResultCollection<TagSearch>> GetSearchDocuments(TagSearchQueryParameters query)
        {
            IEnumerable<Tag> tags = this.Documents(query.Type);
            if (!string.IsNullOrEmpty(query.KeyFieldName) && !string.Equals(query.KeyFieldName, "All", StringComparison.OrdinalIgnoreCase) && query.KeyValue != null)
            {
                PropertyInfo key = Field(query.KeyFieldName);
                tags = tags.Where(tag => string.Equals((string)key.GetValue(tag), query.KeyValue, StringComparison.OrdinalIgnoreCase));
            }

            var ranked = tags
                .Select(tag => new { Tag = tag, Ranking = SearchedFields.Max(field => Rank((string)field.GetValue(tag), query.Query)) })
                .Where(match => match.Ranking > 0)
                .OrderByDescending(match => match.Ranking)
                .ThenBy(match => match.Tag.FQN, StringComparer.Ordinal)
                .ToList();

            int start = query.SkipToken == null ? 0 : ranked.FindIndex(match => match.Tag.FQN == query.SkipToken) + 1;
            if (start == 0 && query.SkipToken != null)
            {
                start = ranked.Count;
            }

            var result = new ResultCollection<TagSearch>();
            result.AddRange(ranked.Skip(start).Take(query.Top).Select(match => new TagSearch
            {
                FQN = match.Tag.FQN,
                Source = match.Tag.Source,
                TagName = match.Tag.TagName,
                DisplayText = string.IsNullOrEmpty(match.Tag.Description) ? match.Tag.FQN : match.Tag.FQN + " - " + match.Tag.Description,
                SearchRanking = match.Ranking
            }));

            if (result.Count > 0 && start + result.Count < ranked.Count)
            {
                result.SkipToken = result.Last().FQN;
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Gets the distinct values of the query's search fields (all suggested fields when none are named) that
        /// match its text, best ranked first, at most query.Top of them.
        /// </summary>
        /// <param name="query">The suggestion query.</param>
        /// <returns>The suggestions.</returns>
        public Task<IEnumerable<TagSuggest>> GetSuggestDocuments(TagSuggestQueryParameters query)
        {
            List<PropertyInfo> fields = (query.SearchFields == null || !query.SearchFields.Any() ? SuggestedFields : query.SearchFields)
                .Select(name => Field(name.Trim()))
                .ToList();
            List<Tag> tags = this.Documents(query.Type).ToList();

            IEnumerable<TagSuggest> suggestions = fields
                .SelectMany((field, order) => tags
                    .Select(tag => (string)field.GetValue(tag))
                    .Where(value => !string.IsNullOrEmpty(value))
                    .Distinct()
                    .Select(value => new { Suggest = new TagSuggest { FieldName = field.Name, Value = value }, Ranking = Rank(value, query.Query), Order = order }))
                .Where(match => match.Ranking > 0)
                .OrderByDescending(match => match.Ranking)
                .ThenBy(match => match.Order)
                .ThenBy(match => match.Suggest.Value, StringComparer.Ordinal)
                .Take(query.Top)
                .Select(match => match.Suggest)
                .ToList();

            return Task.FromResult(suggestions);
        }

        /// <summary>
        /// Ranks how well a field's value matches a search text: 3 equal, 2 starts with it, 1 contains it, 0 not
        /// at all (case-insensitive; '*' at either end of the text is a wildcard, "*" alone matches all with 1).
        /// </summary>
        private static double Rank(string value, string text)
        {
            string term = (text ?? "*").Trim().Trim('*');
            if (term.Length == 0)
            {
                return 1;
            }

            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            return string.Equals(value, term, StringComparison.OrdinalIgnoreCase) ? 3
                : value.StartsWith(term, StringComparison.OrdinalIgnoreCase) ? 2
                : value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ? 1
                : 0;
        }

        /// <summary>
        /// Gets the text field of a tag by name (case-insensitive).
        /// </summary>
        private static PropertyInfo Field(string name)
        {
            PropertyInfo field = typeof(Tag).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (field == null || field.PropertyType != typeof(string))
            {
                throw new ArgumentException("Unknown tag field: " + name);
            }

            return field;
        }

        /// <summary>
        /// Gets the documents of a type: the tags for "TAG" or no type, none for another type.
        /// </summary>
        private IEnumerable<Tag> Documents(string type)
        {
            return type == null || string.Equals(type, "TAG", StringComparison.OrdinalIgnoreCase) ? this.data.Tags : Enumerable.Empty<Tag>();
        }
    }

    /// <summary>
    /// The metadata store of tags.
    /// </summary>
    public class TagStore : ITagRepository
    {
        private readonly HistorianData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="TagStore"/> class.
        /// </summary>
        /// <param name="data">The data read.</param>
        public TagStore(HistorianData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the tags that match a filter, by FQN, after the skip token (cloud: an FQN; on-premise: an offset).
        /// </summary>
        /// <param name="filter">A filter such as "Source eq 'x'"; null for all.</param>
        /// <param name="skipToken">Where the previous page ended; null for the first page.</param>
        /// <returns>The tags.</returns>
        public IEnumerable<Tag> GetAll(string filter, string skipToken)
        {
            return After(this.Filter(filter), skipToken).ToList();
        }

        /// <summary>
        /// Gets a page of the tags that match a filter (and, given a group id, whose Source is that group's name).
        /// On-premise the skip token is an offset and skip and top apply here; in the cloud the skip token is the
        /// FQN after which to continue and the caller applies the skip, so the first skip + top tags are returned.
        /// </summary>
        /// <param name="filter">A filter such as "Source eq 'x'"; null for all.</param>
        /// <param name="skipToken">Where the previous page ended; null for the first page.</param>
        /// <param name="top">The number of tags wanted.</param>
        /// <param name="skip">The number of tags to skip.</param>
        /// <param name="groupId">The id of the group whose tags are wanted; null for any.</param>
        /// <returns>The tags.</returns>
        public IEnumerable<Tag> GetAllTags(string filter, string skipToken, int top, int skip, string groupId)
        {
            IEnumerable<Tag> tags = this.Filter(filter);
            if (groupId != null)
            {
                TagGroup group = this.data.TagGroups.FirstOrDefault(g => g.GroupID == groupId);
                tags = group == null ? Enumerable.Empty<Tag>() : tags.Where(tag => tag.Source == group.GroupName);
            }

            tags = After(tags, skipToken);
            return (ODataControllerBase.IsOnPremise ? tags.Skip(skip).Take(top) : tags.Take(skip + top)).ToList();
        }

        /// <summary>
        /// Gets a tag by its fully qualified name.
        /// </summary>
        /// <param name="fullyQualifiedName">The fully qualified name.</param>
        /// <param name="includeExtendedProperties">Not used: the tags have no extended properties here.</param>
        /// <returns>The tag, or null.</returns>
        public Task<Tag> GetTagByFullyQualifiedNameAsync(string fullyQualifiedName, bool includeExtendedProperties)
        {
            return Task.FromResult(this.data.Tags.FirstOrDefault(tag => tag.FQN == fullyQualifiedName));
        }

        /// <summary>
        /// Gets tags by their fully qualified names.
        /// </summary>
        /// <param name="fullyQualifiedNames">The fully qualified names.</param>
        /// <param name="includeExtendedProperties">Not used: the tags have no extended properties here.</param>
        /// <returns>The tag of each name, null where there is none.</returns>
        public IEnumerable<Tag> GetTagByFullyQualifiedNames(IEnumerable<string> fullyQualifiedNames, bool includeExtendedProperties)
        {
            return fullyQualifiedNames.Select(name => this.data.Tags.FirstOrDefault(tag => tag.FQN == name)).ToList();
        }

        /// <summary>
        /// Continues after a skip token: on-premise an offset, in the cloud the FQN of the previous page's last tag.
        /// </summary>
        private static IEnumerable<Tag> After(IEnumerable<Tag> tags, string skipToken)
        {
            if (string.IsNullOrEmpty(skipToken))
            {
                return tags;
            }

            return ODataControllerBase.IsOnPremise
                ? tags.Skip(int.Parse(skipToken))
                : tags.Where(tag => string.CompareOrdinal(tag.FQN, skipToken) > 0);
        }

        /// <summary>
        /// Gets the tags that match a filter, by FQN.
        /// </summary>
        private IEnumerable<Tag> Filter(string filter)
        {
            return TableFilter.Apply(this.data.Tags, filter, StringComparison.Ordinal).OrderBy(tag => tag.FQN, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The store of tag groups.
    /// </summary>
    public class TagGroupStore : ITagGroupRepository
    {
        private readonly HistorianData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="TagGroupStore"/> class.
        /// </summary>
        /// <param name="data">The data read.</param>
        public TagGroupStore(HistorianData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets tag groups by id. Cloud: those that match a filter, after the group id of the skip token.
        /// On-premise: the children of the group whose id is the filter (null: the root groups), after an offset.
        /// </summary>
        /// <param name="filter">Cloud: a filter such as "GroupName eq 'x'", null for all. On-premise: the id of the parent group, null for the root.</param>
        /// <param name="skipToken">Cloud: the id of the previous page's last group. On-premise: the number of groups to skip.</param>
        /// <returns>The groups.</returns>
        public IEnumerable<TagGroup> GetAll(string filter, string skipToken)
        {
            IEnumerable<TagGroup> groups = this.data.TagGroups.OrderBy(group => group.GroupID, StringComparer.Ordinal);
            if (ODataControllerBase.IsOnPremise)
            {
                return groups
                    .Where(group => string.IsNullOrEmpty(filter) ? string.IsNullOrEmpty(group.ParentID) : group.ParentID == filter)
                    .Skip(string.IsNullOrEmpty(skipToken) ? 0 : int.Parse(skipToken))
                    .ToList();
            }

            groups = TableFilter.Apply(groups, filter, StringComparison.Ordinal);
            return (string.IsNullOrEmpty(skipToken) ? groups : groups.Where(group => string.CompareOrdinal(group.GroupID, skipToken) > 0)).ToList();
        }

        /// <summary>
        /// Gets a tag group by its id.
        /// </summary>
        /// <param name="groupId">The id.</param>
        /// <returns>The group, or null.</returns>
        public Task<TagGroup> GetTagGroupByIdAsync(string groupId)
        {
            return Task.FromResult(this.data.TagGroups.FirstOrDefault(group => group.GroupID == groupId));
        }
    }

    /// <summary>
    /// The store of data sources.
    /// </summary>
    public class DataSourceStore : IDataSourceRepository
    {
        private readonly HistorianData data;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSourceStore"/> class.
        /// </summary>
        /// <param name="data">The data read.</param>
        public DataSourceStore(HistorianData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the data sources that match a filter, by name, after the name of the skip token.
        /// </summary>
        /// <param name="filter">A filter such as "DataSourceName eq 'x'"; null for all.</param>
        /// <param name="skipToken">The name the previous page ended with; null for the first page.</param>
        /// <returns>The data sources.</returns>
        public IEnumerable<DataSource> GetAll(string filter, string skipToken)
        {
            return TableFilter.Apply(this.data.DataSources, filter, StringComparison.Ordinal)
                .Where(source => string.IsNullOrEmpty(skipToken) || string.CompareOrdinal(source.DataSourceName, skipToken) > 0)
                .OrderBy(source => source.DataSourceName, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Gets a data source by its name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The data source, or null.</returns>
        public Task<DataSource> GetDataSourceByNameAsync(string name)
        {
            return Task.FromResult(this.data.DataSources.FirstOrDefault(source => source.DataSourceName == name));
        }
    }
}
