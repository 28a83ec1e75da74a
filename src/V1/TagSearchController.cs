/*
 * Serves tag search over OData. Get queries the search service for documents of type TAG and maps
 * them to TagSearch entities, while GetTag resolves one result's FQN key into the full Tag through
 * the tag repository. Paging works through an encrypted skip token read from the request and a
 * next token stored in Request.Properties. Both actions check authorization before a repository is
 * created. Search requests and retrieval time feed the Historian performance counters.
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
    public class TagSearchController : ODataControllerBase
    {
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // TagSearch entities are keyed by FQN, which is the key GetTag receives, and they
            // expose Tag as a navigation property.
            var resource = modelBuilder.EntitySet<TagSearch>("TagSearch");
            var entityType = resource.EntityType;
            entityType.HasKey<string>(tagSearch => tagSearch.FQN);

            // Add binding for Tag navigation property
            entityType.HasMany<Tag>(tagSearch => tagSearch.Tag);

            // Add navigation link to the tag search entity model with /Tag on it
            BuildNavigationLink(resource, "FQN", new string[] { "Tag" });
        }

        /// <summary>
        /// $skip and $inlinecount are removed from the allowed options, so paging relies on the
        /// skip token. Filters may use only and, or and eq, with no arithmetic, and at most 1000
        /// nodes.
        /// </summary>
        [EnableQuery(
            AllowedQueryOptions = AllowedQueryOptions.Supported & ~AllowedQueryOptions.Skip & ~AllowedQueryOptions.InlineCount,
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None,
            MaxNodeCount = 1000
            )]
        public async Task<IEnumerable<TagSearch>> Get(ODataQueryOptions opts)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            HistorianPerformanceCounter.RecordTagSearchRetrievalRequest();

            try
            {
                // Get search service repository
                ISearchServiceRepository repository = await this.GetSearchServiceRepository();

                // With no search repository for the user, an empty result is returned rather than
                // an error.
                if (repository == null)
                    return new TagSearch[] { };

                // Build the query
                var query = QueryHelper.BuildSearchQuery(Request);
                query.Type = "TAG";

                // Set the Top criterion
                int top = query.Top = CommonUtil.PreValidateTop(opts);

                // Replacing spaces with '+' restores plus signs that query-string decoding turns
                // into spaces, before the token is decrypted.
                query.SkipToken = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null 
                        : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ","+"));

                // Get Tags
                var results = await repository.GetSearchDocuments(query);
                // This projection is deferred, so Count, LastOrDefault and ToArray below each
                // enumerate it again.
                IEnumerable<TagSearch> tagSearchResult = results.Select(t => TagSearch.FromModel(t));

                // A token from the search service wins. Otherwise, off premise, the FQN of the
                // last result fetched, taken before ApplySkipAndTop runs, becomes the token. Add
                // throws if the key is already present.
                if (!String.IsNullOrWhiteSpace(results.SkipToken))
                {
                    Request.Properties.Add("SkipToken", results.SkipToken);
                }
                else if (!IsOnPremise && tagSearchResult != null && tagSearchResult.Count() > 0)
                {
                    Request.Properties.Add("SkipToken", tagSearchResult.LastOrDefault().FQN);
                }

                // $skip is not allowed on this action, so a skip of zero is passed together with
                // the validated top.
                tagSearchResult = ApplySkipAndTop(tagSearchResult, 0, top);

                return tagSearchResult.ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tag search results");
            }
            finally
            {
                HistorianPerformanceCounter.RecordTagSearchRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace("Search retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.");
            }
        }

        [EnableQuery(
            AllowedQueryOptions = AllowedQueryOptions.Supported & ~AllowedQueryOptions.InlineCount,
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None,
            MaxNodeCount = 1000
            )]
        public async Task<IEnumerable<Tag>> GetTag([FromODataUri]string key, ODataQueryOptions opts)
        {
            // This is called before the try, so an Unauthorized error here bypasses
            // CommonExceptionHandler and the finally block.
            ITagRepository tagRepository = await this.GetTagRepository();

            try
            {
                if (tagRepository == null)
                    throw new HttpResponseException(HttpStatusCode.NotFound);

                // Impersonation starts only after the repository check; UndoImpersonateUser in the
                // finally block ends it whichever way the try exits.
                ImpersonateUser();
                var fqn = DecodeKeyValue(key);
                var tag = await tagRepository.GetTagByFullyQualifiedNameAsync(fqn, false);

                // An unknown FQN raises NotFound, which then passes through CommonExceptionHandler
                // like any other error.
                if (tag == null)
                    throw new HttpResponseException(HttpStatusCode.NotFound);

                return new Tag[] {Tag.FromModel(tag)};
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving tags from search");
            }
            finally
            {
                UndoImpersonateUser();
            }

        }

        private async Task<ISearchServiceRepository> GetSearchServiceRepository()
        {
            if (!this.IsUserAuthorized())
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            return await RepositoryFactory.GetSearchServiceRepositoryAsync(User);
        }

        private async Task<ITagRepository> GetTagRepository()
        {
            if (!this.IsUserAuthorized())
                throw new HttpResponseException(HttpStatusCode.Unauthorized);

            return await RepositoryFactory.GetTagRepositoryAsync(User);
        }
    }
}
