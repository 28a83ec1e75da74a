/*
 * Serves process values over OData, either from URL query options (Get) or from a query object in
 * the request body (Post). Both actions build a HistorianQueryParameter, fetch a repository for
 * the current user, read values under a 30-second cancellation token and convert each model to a
 * ProcessValue entity. When the repository returns a continuation token, the raw token is kept in
 * the skip-token cache and only its lookup id is placed on the request properties. Get can also
 * resume from an encrypted skip token sent by the client, so paging state passes between calls
 * through that cache.
 */
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.ModelValidators;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;
using Microsoft.Data.Edm;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;

namespace ElleLix.Historian.OData.V1
{
    public class ProcessValuesController : ODataControllerBase
    {
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            EntityTypeConfiguration<ProcessValue> processValuesEntity = modelBuilder.EntitySet<ProcessValue>("ProcessValues").EntityType;
            // Both key calls are applied in this order, so a value is identified by its FQN
            // together with its DateTime.
            processValuesEntity.HasKey(processValue => processValue.FQN);
            processValuesEntity.HasKey(processValue => processValue.DateTime);
        }

        [ProcessQueryable]
        public async Task<IEnumerable<ProcessValue>> Get(ODataQueryOptions opts)
        {
            var lookupRequestCancellationTokenSource = new CancellationTokenSource();
            // 30000 ms, so the lookup token is cancelled 30 seconds after the request starts.
            lookupRequestCancellationTokenSource.CancelAfter(30000);

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // The request is counted before authorization, so rejected and failing calls are
            // counted too.
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();

            try
            {
                if (!this.IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                Dictionary<string, object> parsedSkipToken = null;
                Models.HistorianQueryParameter query = null;
                var skipTokenCache = CacheFactory.GetSkipTokenCache();
                // Spaces are turned back into '+' before decrypting, since query-string decoding
                // may turn '+' into spaces. A blank or missing $skiptoken leaves skipTokenId null,
                // which selects the filter path below.
                string skipTokenId = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));
                var filterOption = opts.Filter;

                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    // skipTokenId does not contain skipToken itself only the key for lookup so retriving actual SkipToken.
                    if (!skipTokenId.Contains("|"))
                    {
                        // The decrypted value is only a cache key here, and the stored token is
                        // read from the cache under that key.
                        var skipTokenValue = skipTokenCache.RetrieveSkipToken(skipTokenId);

                        if (string.IsNullOrEmpty(skipTokenValue))
                        {
                            // HIP-11396 - There is a possibility the query has been executed on a different instance than where the skip token was stored so storing the token again.
                            skipTokenId = Guid.NewGuid().ToString();
                        }

                        // An empty cached value is still passed to the parser. A null result is
                        // handled below as a tampered token.
                        parsedSkipToken = QueryHelper.ParseSkipToken(skipTokenValue);
                    }
                    else
                    {
                        // The skipTokenId contains the actual skip token when the size of token is very small and hence not stored. 
                        parsedSkipToken = QueryHelper.ParseSkipToken(skipTokenId);
                        // The inline token had no cache entry, so clearing the id makes the store
                        // step below create a new GUID key.
                        skipTokenId = null;

                    }

                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered");
                        // A token that cannot be parsed gives an empty result rather than an
                        // error.
                        return new ProcessValue[] { };
                    }

                    // The 'as' cast yields null if the stored entry has a different type.
                    query = parsedSkipToken["HistorianQueryParam"] as Models.HistorianQueryParameter;
                }

                else
                {
                    if (opts.Filter != null)
                    {
                        // If an OData $filter is present, it is turned directly into the historian
                        // query.
                        query = QueryHelper.BuildQuery(this.Request, filterOption);
                    }
                    else if (opts.Filter == null && QueryHelper.CheckforSQLFilter(this.Request))
                    {
                        // Without $filter, a SQL-style filter can supply one: filterOption is
                        // replaced through ref and then applied to the query.
                        query = QueryHelper.BuildFilterFromSQL(this.Request, opts, ref filterOption);
                        QueryHelper.BuildQueryForSQL(filterOption, query);
                    }
                    else if (opts.Filter == null)
                    {
                        // With no filter of either kind the request ends with 204. This exception
                        // also passes through the catch block below.
                        throw new HttpResponseException(HttpStatusCode.NoContent);
                    }
                }

                // HIP-16374: process value could be retrieved with sql filter but It should not be used with regular auto generated filter.
                if (!QueryHelper.CheckforSQLFilter(this.Request))
                {
                    // $top is applied only when the request carries no SQL-style filter. $skip and
                    // the other user options are applied in every case.
                    query.Top = opts.PreValidateTop();
                }

                query.Skip = opts.PreValidateSkip();
                QueryHelper.SetUserQueryOptions(opts, query);

                IProcessValueRepository processValueRepository = await RepositoryFactory.GetProcessValueRepositoryAsync(this.User);

                if (processValueRepository == null)
                {
                    ElleLixEventSource.Log.Trace("Process value Repository is null");
                    return new ProcessValue[] { };
                }
                query.QueryTimeout = 0; /* HIP-7156: No timeout from QA */
                // parsedSkipToken is null on a first page and carries the resume position on later
                // pages.
                var processValues = await processValueRepository.GetValues(lookupRequestCancellationTokenSource.Token, query, parsedSkipToken);

                // Cast to data values
                var dataValues = processValues.Select(v => ProcessValue.FromModel(v, query));

                // HIP-10091 : Store SkipToken to use with loadmore
                skipTokenCache = CacheFactory.GetSkipTokenCache();

                // Request.Properties is a dictionary, so each key is added only once per request.
                this.Request.Properties.Add("LicenseViolation", processValues.LicenseViolation);
                if (!string.IsNullOrEmpty(processValues.SkipToken))
                {
                    // Store the skip token for future calls
                    if (skipTokenId == null)
                    {
                        // The first page of a paged result gets a new GUID key. Later pages reuse
                        // the id they arrived with, so one cache entry moves forward page by page.
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    skipTokenCache.StoreSkipToken(skipTokenId, processValues.SkipToken);

                    // The client receives only the cache id, never the raw repository token.
                    this.Request.Properties.Add("SkipToken", skipTokenId);
                }
                else
                {
                    // No further pages remain, so the cached entry for this id is removed.
                    skipTokenCache.RemoveSkipToken(skipTokenId);
                }

                // The Select above is deferred, so FromModel runs for each value here, while the
                // array is built.
                return dataValues.ToArray();
            }
            catch (Exception ex)
            {
                // Every exception, including the Unauthorized and NoContent responses thrown
                // above, is passed to the common handler, and whatever it returns is thrown.
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving process values");
            }
            finally
            {
                // Cancelling after the work ends stops any operation still watching the token. The
                // finally block also runs on early returns.
                lookupRequestCancellationTokenSource.Cancel();
                stopwatch.Stop();

                // Elapsed time is recorded for every outcome: success, empty result or exception.
                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(stopwatch.Elapsed);
                ElleLixEventSource.Log.Trace("ProcessValue retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.");
            }
        }

        [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
        public async Task<IEnumerable<ProcessValue>> Post([FromBody] DataQueryParameter dataQueryParameter)
        {
            var lookupRequestCancellationTokenSource = new CancellationTokenSource();
            lookupRequestCancellationTokenSource.CancelAfter(30000);

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();

            try
            {
                if (!this.IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                Models.HistorianQueryParameter query = QueryHelper.BuildQuery(dataQueryParameter);
                IProcessValueRepository processValueRepository = await RepositoryFactory.GetProcessValueRepositoryAsync(this.User);

                if (processValueRepository == null)
                {
                    ElleLixEventSource.Log.Trace("Process value Repository is null");
                    return new ProcessValue[] { };
                }
                query.QueryTimeout = 0; /* HIP-7156: No timeout from QA */
                // Post always starts from the first page, because it passes no parsed skip token.
                var processValues = await processValueRepository.GetValues(lookupRequestCancellationTokenSource.Token, query, null);

                if (processValues == null)
                {
                    // A null result from the repository becomes an empty array.
                    return new ProcessValue[] { };
                }

                if (!string.IsNullOrWhiteSpace(dataQueryParameter.Select))
                {
                    // A select string from the body is parsed against the request's EDM model, and
                    // the resulting clause is set on the request so the serialized entities are
                    // projected to those properties.
                    var entityContext = new ODataQueryContext(this.Request.ODataProperties().Model, typeof(ProcessValue));
                    var expandClause = new SelectExpandQueryOption(dataQueryParameter.Select, string.Empty, entityContext);
                    this.Request.ODataProperties().SelectExpandClause = expandClause.SelectExpandClause;
                    this.Request.Properties.Add("select", dataQueryParameter.Select);
                }

                // Cast to data values
                var dataValues = processValues.AsEnumerable().Take(query.Top).Select(v => ProcessValue.FromModel(v, query));

                // HIP-10091 : Store SkipToken to use with loadmore
                var skipTokenCache = CacheFactory.GetSkipTokenCache();

                this.Request.Properties.Add("LicenseViolation", processValues.LicenseViolation);
                if (!string.IsNullOrEmpty(processValues.SkipToken))
                {
                    // Post never resumes a previous page, so every continuation token is stored
                    // under a new GUID.
                    string skipTokenId = Guid.NewGuid().ToString();
                    skipTokenCache.StoreSkipToken(skipTokenId, processValues.SkipToken);

                    this.Request.Properties.Add("SkipToken", skipTokenId);
                }

                if (dataQueryParameter.Top != null)
                {
                    // The requested top is stored only when the body supplied one.
                    this.Request.Properties.Add("top", dataQueryParameter.Top.Value);
                }

                return dataValues.ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving process values");
            }
            finally
            {
                lookupRequestCancellationTokenSource.Cancel();
                stopwatch.Stop();

                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(stopwatch.Elapsed);

                ElleLixEventSource.Log.Trace("ProcessValue retrieval took " + stopwatch.ElapsedMilliseconds + " milliseconds.");
            }
        }
    }
}
