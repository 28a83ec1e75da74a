using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.Models.DataSubscriptionManagement;

namespace ElleLix.Historian.Repositories
{
    /// <summary>
    /// Retrieves process values from the historian's storage.
    /// </summary>
    public interface IProcessValueRepository
    {
        /// <summary>
        /// Gets the values of the query's tags in its time range, one page at a time.
        /// </summary>
        /// <param name="cancellationToken">Cancels the retrieval.</param>
        /// <param name="query">The query.</param>
        /// <param name="parsedSkipToken">Where the previous page ended (QueryHelper.ParseSkipToken); null for the first page.</param>
        /// <returns>The values, with the skip token of the next page when cut.</returns>
        Task<ResultCollection<DataValue>> GetValues(CancellationToken cancellationToken, HistorianQueryParameter query, Dictionary<string, object> parsedSkipToken);
    }

    /// <summary>
    /// Computes summaries (analog and state) from the historian's storage.
    /// </summary>
    public interface ISummaryRepository
    {
        /// <summary>
        /// Gets the summaries of the query's tags per resolution interval.
        /// </summary>
        /// <param name="cancellationToken">Cancels the retrieval.</param>
        /// <param name="query">The query.</param>
        /// <returns>The summaries.</returns>
        Task<ResultCollection<SummaryValue>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query);
    }

    /// <summary>
    /// Computes analog summaries from the historian's storage.
    /// </summary>
    public interface IAnalogSummaryRepository
    {
        /// <summary>
        /// Gets the analog summaries of the query's tags per resolution interval, one page at a time.
        /// </summary>
        /// <param name="cancellationToken">Cancels the retrieval.</param>
        /// <param name="query">The query.</param>
        /// <param name="parsedSkipToken">Where the previous page ended (QueryHelper.ParseSummarySkipToken); null for the first page.</param>
        /// <returns>The summaries, with the skip token of the next page when cut.</returns>
        Task<ResultCollection<AnalogSummaryValue>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query, Dictionary<string, object> parsedSkipToken);
    }

    /// <summary>
    /// Computes state summaries from the historian's storage.
    /// </summary>
    public interface IStateSummaryRepository
    {
        /// <summary>
        /// Gets the state summaries of the query's tags per resolution interval and state, one page at a time.
        /// </summary>
        /// <param name="cancellationToken">Cancels the retrieval.</param>
        /// <param name="query">The query.</param>
        /// <param name="parsedSkipToken">Where the previous page ended (QueryHelper.ParseSummarySkipToken); null for the first page.</param>
        /// <returns>The summaries, with the skip token of the next page when cut.</returns>
        Task<ResultCollection<StateSummaryValue>> GetValues(CancellationToken cancellationToken, SummaryQueryParameter query, Dictionary<string, object> parsedSkipToken = null);
    }

    /// <summary>
    /// Searches the tag search service.
    /// </summary>
    public interface ISearchServiceRepository
    {
        /// <summary>
        /// Gets the documents that match a search.
        /// </summary>
        /// <param name="query">The search.</param>
        /// <returns>The matches, with the skip token of the next page when cut.</returns>
        Task<ResultCollection<TagSearch>> GetSearchDocuments(TagSearchQueryParameters query);

        /// <summary>
        /// Gets the field values suggested for a text.
        /// </summary>
        /// <param name="query">The suggestion query.</param>
        /// <returns>The suggestions.</returns>
        Task<IEnumerable<TagSuggest>> GetSuggestDocuments(TagSuggestQueryParameters query);
    }

    /// <summary>
    /// Reads the metadata of tags.
    /// </summary>
    public interface ITagRepository
    {
        /// <summary>
        /// Gets the tags that match a filter.
        /// </summary>
        /// <param name="filter">An OData filter such as "Source eq 'x'"; null for all.</param>
        /// <param name="skipToken">The FQN the previous page ended with; null for the first page.</param>
        /// <returns>The tags.</returns>
        IEnumerable<Tag> GetAll(string filter, string skipToken);

        /// <summary>
        /// Gets a page of the tags that match a filter, or of the tags of a group.
        /// </summary>
        /// <param name="filter">An OData filter such as "Source eq 'x'"; null for all.</param>
        /// <param name="skipToken">The FQN the previous page ended with; null for the first page.</param>
        /// <param name="top">The number of tags to return.</param>
        /// <param name="skip">The number of tags to skip.</param>
        /// <param name="groupId">The id of the group whose tags are wanted (on-premise); null for any.</param>
        /// <returns>The tags.</returns>
        IEnumerable<Tag> GetAllTags(string filter, string skipToken, int top, int skip, string groupId);

        /// <summary>
        /// Gets a tag by its fully qualified name.
        /// </summary>
        /// <param name="fullyQualifiedName">The fully qualified name.</param>
        /// <param name="includeExtendedProperties">Whether the tag's extended properties are read too.</param>
        /// <returns>The tag, or null.</returns>
        Task<Tag> GetTagByFullyQualifiedNameAsync(string fullyQualifiedName, bool includeExtendedProperties);

        /// <summary>
        /// Gets tags by their fully qualified names.
        /// </summary>
        /// <param name="fullyQualifiedNames">The fully qualified names.</param>
        /// <param name="includeExtendedProperties">Whether the tags' extended properties are read too.</param>
        /// <returns>The tag of each name, null where there is none.</returns>
        IEnumerable<Tag> GetTagByFullyQualifiedNames(IEnumerable<string> fullyQualifiedNames, bool includeExtendedProperties);
    }

    /// <summary>
    /// Reads tag groups.
    /// </summary>
    public interface ITagGroupRepository
    {
        /// <summary>
        /// Gets tag groups.
        /// </summary>
        /// <param name="filter">Cloud: an OData filter, null for all. On-premise: the id of the parent group, null for the root.</param>
        /// <param name="skipToken">Cloud: where the previous page ended. On-premise: the number of groups to skip.</param>
        /// <returns>The groups.</returns>
        IEnumerable<TagGroup> GetAll(string filter, string skipToken);

        /// <summary>
        /// Gets a tag group by its id.
        /// </summary>
        /// <param name="groupId">The id.</param>
        /// <returns>The group, or null.</returns>
        Task<TagGroup> GetTagGroupByIdAsync(string groupId);
    }

    /// <summary>
    /// Reads the data sources of tags.
    /// </summary>
    public interface IDataSourceRepository
    {
        /// <summary>
        /// Gets data sources.
        /// </summary>
        /// <param name="filter">An OData filter; null for all.</param>
        /// <param name="skipToken">The name the previous page ended with; null for the first page.</param>
        /// <returns>The data sources.</returns>
        IEnumerable<DataSource> GetAll(string filter, string skipToken);

        /// <summary>
        /// Gets a data source by its name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The data source, or null.</returns>
        Task<DataSource> GetDataSourceByNameAsync(string name);
    }

    /// <summary>
    /// The table of tenants.
    /// </summary>
    public interface ITenantRepository
    {
        /// <summary>
        /// Adds a tenant.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <returns>The task.</returns>
        Task CreateAsync(Tenant tenant);

        /// <summary>
        /// Gets a tenant by its id.
        /// </summary>
        /// <param name="tenantId">The id.</param>
        /// <returns>The tenant, or null.</returns>
        Task<Tenant> GetTenantAsync(Guid tenantId);

        /// <summary>
        /// Gets the tenants that match a filter.
        /// </summary>
        /// <param name="filter">A filter such as "RowKey eq 'id'" or "TenantName eq 'x'"; null for all.</param>
        /// <param name="skipToken">Where the previous page ended; null for the first page.</param>
        /// <returns>The tenants.</returns>
        IEnumerable<Tenant> GetAll(string filter, string skipToken);

        /// <summary>
        /// Sets properties of a tenant.
        /// </summary>
        /// <param name="partitionKey">The partition of the tenant's row.</param>
        /// <param name="rowKey">The row key: the tenant's id.</param>
        /// <param name="values">The values by property name.</param>
        /// <returns>The task.</returns>
        Task MergeAsync(string partitionKey, string rowKey, IDictionary<string, object> values);
    }

    /// <summary>
    /// The store of data subscriptions.
    /// </summary>
    public interface IDataSubscriptionRepository
    {
        /// <summary>
        /// Gets the data subscriptions of a tenant.
        /// </summary>
        /// <param name="queryParameter">The tenant and the cancellation token.</param>
        /// <returns>The data subscriptions.</returns>
        Task<IEnumerable<DataSubscription>> GetAllForTenantAsync(DataSubscriptionQueryParameter queryParameter);

        /// <summary>
        /// Gets a data subscription of a tenant.
        /// </summary>
        /// <param name="tenantId">The id of the tenant.</param>
        /// <param name="dataSubscriptionId">The id of the data subscription.</param>
        /// <param name="cancellationToken">Cancels the read.</param>
        /// <returns>The data subscription, or null.</returns>
        Task<DataSubscription> GetDataSubscriptionByIdAsync(string tenantId, string dataSubscriptionId, CancellationToken cancellationToken);

        /// <summary>
        /// Stores a data subscription.
        /// </summary>
        /// <param name="dataSubscription">The data subscription.</param>
        /// <returns>The task.</returns>
        Task CreateAsync(DataSubscription dataSubscription);

        /// <summary>
        /// Removes a data subscription of a tenant.
        /// </summary>
        /// <param name="tenantId">The id of the tenant.</param>
        /// <param name="dataSubscriptionId">The id of the data subscription.</param>
        /// <returns>The task.</returns>
        Task DeleteAsync(string tenantId, string dataSubscriptionId);
    }

    /// <summary>
    /// Reads the system parameters of the historian's runtime database.
    /// </summary>
    public interface ISystemParameterRepository
    {
        /// <summary>
        /// Gets the system parameters that match a filter.
        /// </summary>
        /// <param name="filter">An OData filter; null for all.</param>
        /// <returns>The system parameters.</returns>
        IEnumerable<SystemParameter> GetAll(string filter);

        /// <summary>
        /// Gets a system parameter by its name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The system parameter, or null.</returns>
        Task<SystemParameter> GetSystemParameterByNameAsync(string name);
    }
}
