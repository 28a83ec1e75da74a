/*
 * Serves tag suggestions over OData, along with the navigations that hang off each suggestion. Get
 * queries the search service for suggestion documents. GetSearch, GetExpandSuggest and GetTags
 * take a suggestion's FieldName and Value back in, turn them into a key filter on a search query,
 * and return matching search hits, further suggestions or full Tag records. Every action checks
 * authorization before creating a repository and validates $top. GetSearch and GetTags hand a
 * paging token on through Request.Properties, and GetTags impersonates the caller while reading
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Query;

using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.V1;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;

namespace ElleLix.Historian.OData.V1
{
    public class TagSuggestController : ODataControllerBase
    {
        // Request Header Action Keys
        private const string IncludeSearchSummaryHeader = "X-Include-SearchSummary";

        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            var resource = modelBuilder.EntitySet<TagSuggest>("TagSuggest");
            var entityType = resource.EntityType;
            
            // Value alone is the declared key, while the navigation links below are built from
            // both FieldName and Value, which are the two parameters the navigation actions take.
            entityType.HasKey<string>(tagSuggest => tagSuggest.Value);

            // Add bindings for navigation properties that referenced from the data
            entityType.HasMany<TagSearch>(tagSuggest => tagSuggest.Search);
            entityType.HasMany<Tag>(tagSuggest => tagSuggest.Tags);
            entityType.HasMany<TagSuggest>(tagSuggest => tagSuggest.ExpandSuggest);

            // Add binding for composite navigation links to the Tags
            BuildSearchCompositeNavigationLink(resource, "FieldName", "Value", new [] { "Tags" });

            // Add binding for composite navigation links to the Search
            BuildSearchCompositeNavigationLink(resource, "FieldName", "Value", new string[] { "Search" }, "?$orderby=SearchRanking desc");

            // Add binding for ExpandSuggest
            BuildSearchCompositeNavigationLink(resource, "FieldName", "Value", new string[] { "ExpandSuggest" }, "?$orderby=SearchRanking desc");
        }

        /// <summary>
        /// Unlike the other actions, query options here are governed by the custom
        /// TagSuggestQueryable attribute rather than EnableQuery.
        /// </summary>
        [TagSuggestQueryable]
        public async Task<IEnumerable<TagSuggest>> Get(ODataQueryOptions opts)
        {
            // The stopwatch is started before the try, so the finally records elapsed time even
            // when the repository call throws.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            HistorianPerformanceCounter.RecordTagSuggestRetrievalRequest();

            try
            {
                // Get search service repository
                ISearchServiceRepository repository = await this.GetSearchServiceRepository();

                if (repository == null)
                    return new TagSuggest[]{ };

                // Set the Top criterion
                int top = CommonUtil.PreValidateTop(opts);

                // Build the query
                var query = QueryHelper.BuildSuggestQuery(Request);
                // Top is validated before the query is built and then copied onto it; unlike the
                // navigation actions, Get applies no cap of 101.
                query.Top = top;

                // Spaces go back to '+' because query-string decoding turns plus signs into
                // spaces; the token is decrypted only when one is present.
                query.SkipToken = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null
                        : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));

                // Get headers.
                ReadHeaderInfo(query);
                
                // ReadHeaderInfo has already set IncludeSearchSummary on the query by this point.
                // No skip token is stored on the request here; the results are only mapped to
                // TagSuggest.
                return (await repository.GetSuggestDocuments(query)).Select(TagSuggest.FromModel).ToArray();
            }
            catch (Exception ex)
            {
                // Every failure, including Unauthorized from GetSearchServiceRepository, goes
                // through CommonExceptionHandler, and its result is what gets thrown.
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag suggest results");
            }
            finally
            {
                HistorianPerformanceCounter.RecordTagSuggestRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace("Suggest retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.");
            }
        }

        // GET: Default/$metadata#TagSuggest('fieldName|value')/Search
        [EnableQuery(
            AllowedQueryOptions = AllowedQueryOptions.Supported & ~AllowedQueryOptions.Skip & ~AllowedQueryOptions.InlineCount,
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None,
            MaxNodeCount = 1000
            )]
        public async Task<IEnumerable<TagSearch>> GetSearch([FromODataUri]string fieldName, [FromODataUri] string value, ODataQueryOptions opts)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // This is counted as a tag search request and timed on the same counters
            // TagSearchController uses.
            HistorianPerformanceCounter.RecordTagSearchRetrievalRequest();

            try
            {
                ISearchServiceRepository repository = await this.GetSearchServiceRepository();

                if (repository == null)
                    return new TagSearch[] { };

                // Set the Top criterion
                int top = CommonUtil.PreValidateTop(opts);
                // Top is capped at 101: a validated top of 500 becomes 101, while 20 stays 20.
                top = top > 101 ? 101 : top;


                var query = QueryHelper.BuildSearchQuery(Request);
                query.Type = "TAG";
                // The pair from the suggestion link becomes a key filter on the search, and the
                // value goes through DecodeKeyValue first.
                query.KeyFieldName = fieldName;
                query.KeyValue = DecodeKeyValue(value);
                query.Top = top;
                query.SkipToken = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null
                        : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));


                // Get Tags
                var results = await repository.GetSearchDocuments(query);
                IEnumerable<TagSearch> tagSearchResult = results.Select(TagSearch.FromModel);

                // The same token rule as TagSearchController.Get applies: the service's token if
                // there is one, otherwise, off premise, the FQN of the last result before
                // ApplySkipAndTop.
                if (!String.IsNullOrWhiteSpace(results.SkipToken))
                {
                    Request.Properties.Add("SkipToken", results.SkipToken);
                }
                else if (!IsOnPremise && tagSearchResult != null && tagSearchResult.Count() > 0)
                {
                    Request.Properties.Add("SkipToken", tagSearchResult.LastOrDefault().FQN);
                }

                // $skip is disallowed here too, so only a zero skip and the capped top are passed.
                tagSearchResult = ApplySkipAndTop(tagSearchResult, 0, top);

                return tagSearchResult.ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag search from suggest results");
            }
            finally
            {
                HistorianPerformanceCounter.RecordTagSearchRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace("Search retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.");
            }

        }

        [EnableQuery(
            AllowedQueryOptions = AllowedQueryOptions.Supported & ~AllowedQueryOptions.Skip & ~AllowedQueryOptions.InlineCount,
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None,
            MaxNodeCount = 1000
            )]
        public async Task<IEnumerable<TagSuggest>> GetExpandSuggest([FromODataUri]string fieldName, [FromODataUri] string value, ODataQueryOptions opts)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // This is also recorded on the tag search counters, not the suggest ones.
            HistorianPerformanceCounter.RecordTagSearchRetrievalRequest();

            try
            {
                ISearchServiceRepository repository = await this.GetSearchServiceRepository();

                if (repository == null)
                    return new TagSuggest[] { };

                // Set the Top criterion
                int top = CommonUtil.PreValidateTop(opts);
                top = top > 101 ? 101 : top;

                // The query is built as a search query with the same key filter, but the hits are
                // projected to TagSuggest, and no skip token is read or stored for this action.
                var query = QueryHelper.BuildSearchQuery(Request);
                query.KeyFieldName = fieldName;
                query.KeyValue = DecodeKeyValue(value);
                query.Top = top;

                IEnumerable<TagSuggest> result = (await repository.GetSearchDocuments(query)).Select(TagSuggest.FromModel);
                result = ApplySkipAndTop(result, 0, top);

                return result.ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag search from suggest results");
            }
            finally
            {
                HistorianPerformanceCounter.RecordTagSearchRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace("Expand Suggest retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.");
            }

        }

        // GET: Default/$metadata#TagSuggest('fieldName|value')/Tags
        [EnableQuery(
            AllowedQueryOptions = AllowedQueryOptions.Supported & ~AllowedQueryOptions.Skip & ~AllowedQueryOptions.InlineCount,
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None,
            MaxNodeCount = 1000
            )]
        public async Task<IEnumerable<Tag>> GetTags([FromODataUri]string fieldName, [FromODataUri] string value, ODataQueryOptions opts)
        {
            // This is fetched before the try, so an Unauthorized error here skips
            // CommonExceptionHandler and the finally block.
            ITagRepository tagRepository = await this.GetTagRepository();

            try
            {
                ISearchServiceRepository repository = await this.GetSearchServiceRepository();

                // No search service, no need to process the request further
                if (repository == null || tagRepository == null)
                {
                    return new Tag[] { };
                }

                List<string> fqns = new List<string>();
                string skipToken = string.Empty;

                int top = CommonUtil.PreValidateTop(opts);
                top = top > 101 ? 101 : top;

                // An FQN key, matched case-insensitively (so "fqn" also counts), is looked up
                // directly with no search and leaves skipToken empty. Any other field name is
                // first resolved to FQNs through a TAG search.
                if (fieldName.ToUpperInvariant() == "FQN")
                {
                    fqns.Add(DecodeKeyValue(value));
                }
                else
                {
                    var query = QueryHelper.BuildSearchQuery(Request);
                    query.Type = "TAG";
                    top = CommonUtil.PreValidateTop(opts);
                    top = top > 101 ? 101 : top;

                    query.KeyFieldName = fieldName;
                    query.KeyValue = DecodeKeyValue(value);
                    query.Top = top;

                    query.SkipToken = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null
                        : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));

                    // Get Tags
                    var results = await repository.GetSearchDocuments(query);
                    // Only the FQNs of the hits are kept; the full tags are read from the tag
                    // repository below.
                    fqns = results.Select(t => t.FQN).ToList();

                    skipToken = results.SkipToken;
                }

                // Impersonation covers only the tag repository read, not the search above.
                ImpersonateUser();
                // Null entries for FQNs that have no tag are dropped. Where and Select are
                // deferred, so the projection runs on Count, LastOrDefault and ToArray, all before
                // the finally block undoes impersonation.
                IEnumerable<Tag> tagResult = tagRepository.GetTagByFullyQualifiedNames(fqns, false).Where(tag => tag != null).Select(t => Tag.FromModel(t));
                
                // A token from the search wins. For an FQN key the token is empty, so off premise
                // the last tag's FQN is stored instead.
                if (!String.IsNullOrWhiteSpace(skipToken))
                {
                    Request.Properties.Add("SkipToken", skipToken);
                }
                else if (!IsOnPremise && tagResult != null && tagResult.Count() > 0)
                {
                    Request.Properties.Add("SkipToken", tagResult.LastOrDefault().FQN);
                }

                tagResult = ApplySkipAndTop(tagResult, 0, top);

                return tagResult.ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tags from suggest results");
            }
            finally
            {
                UndoImpersonateUser();
            }

        }

        /// <summary>
        /// Sets IncludeSearchSummary on the query with this precedence. Non-empty SearchFields
        /// force false. Otherwise, the first X-Include-SearchSummary header value is used if
        /// bool.TryParse accepts it, so "False" gives false. A missing or unparsable header, such
        /// as "yes", leaves the default of true.
        /// </summary>
        private void ReadHeaderInfo(Models.TagSuggestQueryParameters tagSuggestQueryParamaters)
        {

            // Note, if we have searchFields, no search summary is included.
            if (tagSuggestQueryParamaters.SearchFields != null && tagSuggestQueryParamaters.SearchFields.Count() > 0)
            {
                tagSuggestQueryParamaters.IncludeSearchSummary = false;
                return;
            }

            // See if other values have been set.
            bool includeSearchSummary;
            // Only the first header value is read; any extra values are ignored.
            if (Request.Headers.Contains(IncludeSearchSummaryHeader) &&
               bool.TryParse(Request.Headers.GetValues(IncludeSearchSummaryHeader).First(), out includeSearchSummary))
            {
                tagSuggestQueryParamaters.IncludeSearchSummary = includeSearchSummary;
                return;
            }

            // Default to true
            tagSuggestQueryParamaters.IncludeSearchSummary = true;
        }

        private async Task<ISearchServiceRepository> GetSearchServiceRepository()
        {
            // Authorization is checked before the factory is asked for a repository, so an
            // unauthorized caller never receives one.
            if (!IsUserAuthorized())
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            return await RepositoryFactory.GetSearchServiceRepositoryAsync(User);
        }

        private async Task<ITagRepository> GetTagRepository()
        {
            // This is the same check for the tag repository; GetTags calls it outside its try
            // block.
            if (!IsUserAuthorized())
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            return await RepositoryFactory.GetTagRepositoryAsync(User);
        }
    }
}
