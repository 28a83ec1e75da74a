/*
 * Serves an OData entity set whose entries pair the property name "Source" with a data source
 * name, with a Tags navigation listing that data source's tags. ConfigureEntity registers the set
 * and its composite key, and the actions answer reads against it. Data sources come from a
 * repository obtained for the current User. Tags are loaded through FetchTags, which resolves the
 * data source and then queries the tag repository with a Source filter while impersonating the
 * user. Paging skip tokens arrive encrypted and are decrypted before reaching a repository, and
 * GetTags stores the last returned FQN as the next token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Query;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.Repositories;
using System.Web.Http.Results;

namespace ElleLix.Historian.OData.V1
{
    /// <summary>
    /// Every action accepts only "Source" as the property name, so each entity's Value is a data
    /// source name.
    /// </summary>
    public class TagPropertyValuesController : ODataControllerBase
    {
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            var tagPropertyValues = modelBuilder.EntitySet<TagPropertyValue>("TagPropertyValues");
            var entity = tagPropertyValues.EntityType;
            // Two HasKey calls make the key composite (Name plus Value), so single entities are
            // addressed by both parts.
            entity.HasKey(tagPropertyValue => tagPropertyValue.Name);
            entity.HasKey(tagPropertyValue => tagPropertyValue.Value);
            entity.HasMany(tagProperyValue => tagProperyValue.Tags);

			var navigationPropertyPropertyNames = new string[] { "Tags" };
			BuildCompositeNavigationLink(tagPropertyValues, "Name", "Source", "Value", navigationPropertyPropertyNames);
        }

        #region API Methods
        
        [EnableQuery(AllowedArithmeticOperators = AllowedArithmeticOperators.None,
           AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.Equal | AllowedLogicalOperators.And,
           AllowedQueryOptions = AllowedQueryOptions.Select | AllowedQueryOptions.Expand | AllowedQueryOptions.Skip | AllowedQueryOptions.SkipToken | AllowedQueryOptions.Top | AllowedQueryOptions.Format, MaxNodeCount=1000)]
        public async Task<IEnumerable<TagPropertyValue>> Get(ODataQueryOptions opts)
        {
            try
            {
                var qureyExpand = string.Empty;
                // Spaces are turned back into '+' before decrypting, since a '+' in a query string
                // can arrive as a space after URL decoding; an absent or empty token becomes null.
                var skipToken = (opts.RawValues.SkipToken != null && opts.RawValues.SkipToken.Length > 0) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;

                if (opts.SelectExpand != null)
                {
                    qureyExpand = opts.SelectExpand.RawExpand;
                }

                int top = CommonUtil.PreValidateTop(opts);
                int skip = CommonUtil.PreValidateSkip(opts);

                var dataSourceRepo = await RepositoryFactory.GetDataSourceRepositoryAsync(User);
                // A missing repository yields an empty result, not an error.
                if (dataSourceRepo == null)
                    return new List<TagPropertyValue>();

                // The projection below reads this dictionary each time it is enumerated, so tags
                // added by the expand loop show up in the final ToArray.
                Dictionary<string, IEnumerable<Tag>> dict = new Dictionary<string, IEnumerable<Tag>>();

                // No filter is passed; the decrypted skip token, if any, goes on to the
                // repository, and skip and top are applied afterwards.
                var queryEntitesDS = dataSourceRepo.GetAll(null, skipToken);
                queryEntitesDS = this.ApplySkipAndTop(queryEntitesDS, skip, top);

                var query = queryEntitesDS.Select(ds => new Entities.TagPropertyValue
                {
                    Name = "Source",
                    Value = ds.DataSourceName,
                    Tags = dict.ContainsKey(ds.DataSourceName)
                            ? dict[ds.DataSourceName]
                            : new List<Tag>()
                });

                // Tags are loaded only when $expand is exactly "Tags"; any other expand text
                // leaves every entity with an empty Tags list.
                if (qureyExpand == "Tags")
                {
                    // Enumerating the query here runs the projection once while the dictionary is
                    // still empty; a data source name repeated in the page would make Add throw.
                    foreach (var tagPropValue in query)
                    {
                        dict.Add(tagPropValue.Value, await FetchTags(tagPropValue.Value));
                    }
                }

                return query.ToArray();
            }
            catch (Exception e)
            {
                // All failures, including HttpResponseExceptions raised above, are passed to
                // CommonExceptionHandler and its result is thrown.
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tag properties");
            }
        }

        public async Task<IHttpActionResult> Get([FromODataUri] string name,
                                       [FromODataUri] string value)
        {
            try
            {
                // The name check ignores case, so "source" and "SOURCE" are accepted.
                if (!string.Equals(name, "Source", StringComparison.InvariantCultureIgnoreCase))
                    throw new HttpResponseException(HttpStatusCode.BadRequest);

                var dataSourceRepo = await RepositoryFactory.GetDataSourceRepositoryAsync(User);
                // Both a missing repository and an unknown data source end as 204 No Content.
                if (dataSourceRepo == null)
                    throw new HttpResponseException(HttpStatusCode.NoContent);

                // The dictionary is never filled here, so the returned entity always has an empty
                // Tags list.
                Dictionary<string, IEnumerable<Tag>> dict = new Dictionary<string, IEnumerable<Tag>>();

                var dataSource = await dataSourceRepo.GetDataSourceByNameAsync(value);
                if (dataSource == null)
                    throw new HttpResponseException(HttpStatusCode.NoContent);

                TagPropertyValue tagPropertyValue = new TagPropertyValue
                {
                    Name = "Source",
                    Value = dataSource.DataSourceName,
                    Tags = dict.ContainsKey(dataSource.DataSourceName)
                                    ? dict[dataSource.DataSourceName]
                                    : new List<Tag>()
                };
                return Ok(tagPropertyValue);
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tag properties");
            }
        }

		[EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Format)]
		[AcceptVerbs("GET")]
		public async Task<IEnumerable<string>> CreateLink([FromODataUri] string name, [FromODataUri] string value, string navigationProperty)
		{
			// Unlike the other actions, this one has no try/catch, so its exceptions are not
			// routed through CommonExceptionHandler.
			if (!IsUserAuthorized())
			{
				throw new HttpResponseException(HttpStatusCode.Unauthorized);
			}

			if (name.ToUpperInvariant() != "Source".ToUpperInvariant())
			{
				throw new HttpResponseException(HttpStatusCode.BadRequest);
			}

			// Each tag's FQN is placed inside the quotes; for example FQN "A.B" gives base +
			// "/Historian/v1/Tags('A.B')".
			var url = GetBaseUrl() + "/Historian/v1/Tags('{0}')";
			
			return (await FetchTags(value)).Select(tag =>
				string.Format(url, tag.FQN)
			);
		}



		[EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Select | AllowedQueryOptions.Expand | AllowedQueryOptions.Skip | AllowedQueryOptions.SkipToken | AllowedQueryOptions.Top | AllowedQueryOptions.Format,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None,
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.Equal | AllowedLogicalOperators.And, MaxNodeCount=1000)]
        public async Task<IEnumerable<Tag>> GetTags([FromODataUri] string name,
                                            [FromODataUri] string value,
                                            ODataQueryOptions opts)
        {
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                if (name.ToUpperInvariant() != "Source".ToUpperInvariant())
                {
                    throw new HttpResponseException(HttpStatusCode.BadRequest);
                }

                int top = CommonUtil.PreValidateTop(opts);
                int skip = CommonUtil.PreValidateSkip(opts);
                // The same skip token decoding as the collection Get: spaces restored to '+', then
                // decrypted, or null when empty.
                var skipToken = (!String.IsNullOrEmpty(opts.RawValues.SkipToken)) ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+")) : null;

                // The token goes to the tag repository, and skip and top are applied to what it
                // returns.
                var skippedEntities = ApplySkipAndTop(await FetchTags(value, skipToken), skip, top);

                // Only when not on premise and the page is non-empty, the FQN of the last tag on
                // the page is stored in the request properties as the next skip token.
                if (!IsOnPremise && skippedEntities != null && skippedEntities.Count() > 0)
                {
                    Request.Properties.Add("SkipToken", skippedEntities.LastOrDefault().FQN);
                }
                return skippedEntities;
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving tags");
            }
        }
        #endregion
        #region Helper Methods
        /// <summary>
        /// Answers with the stored data source name for a key; a missing repository gives 400 and
        /// an unknown name 204 No Content.
        /// </summary>
        public async Task<IHttpActionResult> GetName([FromODataUri] string key)
        {
            var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(User);
            if (dataSourceRepository == null)
                throw new HttpResponseException(HttpStatusCode.BadRequest);

            var dataSource = await dataSourceRepository.GetDataSourceByNameAsync(key);
            if (dataSource == null)
            {
                throw new HttpResponseException(HttpStatusCode.NoContent);
            }
            else
            {
                return Ok(dataSource.DataSourceName);
            }
        }

        /// <summary>
        /// Same lookup as GetName, except an unknown name gives 404 Not Found instead of 204.
        /// </summary>
        public async Task<IHttpActionResult> GetValue([FromODataUri] string key)
        {
            var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(User);
            if (dataSourceRepository == null)
                throw new HttpResponseException(HttpStatusCode.BadRequest);

            var dataSource = await dataSourceRepository.GetDataSourceByNameAsync(key);
            if (dataSource == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(dataSource.DataSourceName);
            }
        }

        /// <summary>
        /// Resolves the data source first, so an unknown name ends as 204 before the tag repository
        /// is asked.
        /// </summary>
        private async Task<IEnumerable<Tag>> FetchTags([FromODataUri] string key, string skipToken = null)
        {
            var dataSourceRepository = await RepositoryFactory.GetDataSourceRepositoryAsync(User);
            if (dataSourceRepository == null)
                throw new HttpResponseException(HttpStatusCode.BadRequest);

            var dataSource = await dataSourceRepository.GetDataSourceByNameAsync(key);
            if (dataSource == null)
                throw new HttpResponseException(HttpStatusCode.NoContent);

            var tagRepository = await RepositoryFactory.GetTagRepositoryAsync(User);
            if (tagRepository == null)
                throw new HttpResponseException(HttpStatusCode.BadRequest);

            try
            {
                // Single quotes are doubled as in an OData string literal: a name Plant'A gives
                // "Source eq 'Plant''A'", and a null name gives "Source eq ''".
                var filterData = $"Source eq '{dataSource.DataSourceName?.Replace("'", "''")}'";

                // Impersonation wraps the repository call, and the finally block undoes it even
                // when GetAll throws.
                ImpersonateUser();
                return tagRepository.GetAll(filterData, skipToken).Select(Model => Tag.FromModel(Model));
            }
            finally
            {
                UndoImpersonateUser();
            }
        }
        #endregion
    }
}
