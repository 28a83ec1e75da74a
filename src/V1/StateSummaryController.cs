/*
 * Serves OData reads of state summary intervals and of the raw process values beneath them. Each
 * collection or keyed action first builds a query parameter, either from the URL filter, an FQN
 * key, a POST body or a cached continuation. It then gets a repository for the current User from
 * RepositoryFactory and maps the results with FromModel. It leaves LicenseViolation and SkipToken
 * in Request.Properties for later stages to read. Paging works through the skip token cache: the
 * client's decrypted token is a cache key whose stored value is the repository's own continuation.
 * The property actions (GetFQN, GetProcessValue*) just call Get or GetRaw and return one field of
 * the first result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.V1.Entities;
using System.Web.Http.OData;
using ElleLix.Historian.Repositories;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Tracing;
using System.Web.Http;
using System.ComponentModel.DataAnnotations;
using System.Web.Http.OData.Query;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using StateSummary = ElleLix.Historian.OData.V1.Entities.StateSummary;
using ProcessValue = ElleLix.Historian.OData.V1.Entities.ProcessValue;
using Summary = ElleLix.Historian.OData.V1.Entities.Summary;

namespace ElleLix.Historian.OData.V1
{
    /// <summary>
    /// OData controller for the StateSummary entity set; its only instance state is the lock object
    /// shared by the parallel range queries of one request.
    /// </summary>
    public class StateSummaryController : ODataControllerBase
    {
        /// <summary>
        /// Lets the Parallel.ForEach bodies in GetStateSummaryByDSTValues append to one shared List
        /// one at a time, since List is not thread-safe for concurrent AddRange.
        /// </summary>
        private readonly object syncObject = new object();

        /// <summary>
        /// Adds configuration for the State Summary entity to the ODataModelBuilder
        /// </summary>
        /// <param name="modelBuilder"></param>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            // The entity set name "StateSummary" is the route segment the actions below answer to,
            // as in StateSummary('SourceID.TagName').
            var entitySetConfig = modelBuilder.EntitySet<StateSummary>("StateSummary");

            var entityType = entitySetConfig.EntityType;
            // The three HasKey calls build up one composite key of FQN, StartDateTime and
            // EndDateTime, so one tag yields many entities, one per summary interval.
            entityType.HasKey(summaryValue => summaryValue.FQN);
            entityType.HasKey(summaryValue => summaryValue.StartDateTime);
            entityType.HasKey(summaryValue => summaryValue.EndDateTime);
            // Declares Raw as a collection navigation property; BuildNavigationLink then ties the
            // link to the FQN value, which is the key that GetRaw and CreateLink take.
            entityType.HasMany(stateSummary => stateSummary.Raw);

            BuildNavigationLink(entitySetConfig, "FQN", "Raw");
        }

        /// <summary>
        /// GET method for retrieving multiple tags summary values from the route "State Summary"
        /// </summary>
        /// <param name="opts"></param>
        /// <returns>IEnumerable<StateSummary></returns>
        [ProcessQueryable]
        public async Task<IEnumerable<StateSummary>> Get(ODataQueryOptions opts)
        {
            // Requests cancel after 30 seconds; the token goes to the repository call, and the
            // finally block cancels it once the request is done either way.
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30 * 1000);

            var watchRetrieval = new Stopwatch();
            watchRetrieval.Start();

            try
            {
                // The check sits inside the try, so the Unauthorized exception also passes through
                // CommonExceptionHandler before it leaves the method.
                if (!IsUserAuthorized())
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);

                Dictionary<string, object> parsedSkipToken = null;

                // Empty when neither $select nor $expand was given; at the end this decides
                // whether Raw values get loaded for each summary.
                var queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;

                // Check for new skip token ID.
                var skipToken = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken)
                    ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"))
                    : null;

                // The skip token decrypted just above is only a cache key; the cache maps it to
                // the repository's continuation string. Spaces are turned back into '+' before
                // decryption because a '+' in a query string decodes to a space.
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();
                SummaryQueryParameter query;

                // If a skip token was requested, then parse skipToken and return response.                
                if (!string.IsNullOrEmpty(skipToken))
                {
                    // An empty result means the key is unknown or its entry is gone from the
                    // cache.
                    var skipTokenValue = cacheService.RetrieveSkipToken(skipToken);
                    // A fresh GUID replaces the dead key so any continuation stored later gets a
                    // new entry; if the parse below then yields null, the request ends with an
                    // empty array instead.
                    if (string.IsNullOrEmpty(skipTokenValue))
                    {
                        //Requesting a new skipToken.  In case the token was expired or tampered.
                        skipToken = Guid.NewGuid().ToString();
                    }

                    // The parsed dictionary holds the saved query and whatever the repository
                    // needs to resume; it is passed to GetValues unchanged.
                    parsedSkipToken = QueryHelper.ParseSummarySkipToken(skipTokenValue);

                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace(string.Format("Skip token tampered"), string.Empty);
                        return new StateSummary[0];
                    }

                    // Continuation pages reuse the query saved with the first page, so their
                    // filter and time range come from the cache and not from the current URL.
                    query = parsedSkipToken["SummaryQueryParam"] as SummaryQueryParameter;
                }
                else if(opts.Filter != null)
                {
                    // First page: the query comes from $filter. With neither a token nor a
                    // $filter, the NoContent exception below is passed through
                    // CommonExceptionHandler like any other error.
                    query = QueryHelper.BuildSummaryQuery(Request, opts.Filter, opts);
                }
                else
                {
                    throw new HttpResponseException(HttpStatusCode.NoContent);
                }

                // Top and Skip always come from the current request, so they apply to continuation
                // pages too, on top of the cached query.
                query.Top = CommonUtil.PreValidateTop(opts);
                query.Skip = CommonUtil.PreValidateSkip(opts);

                // Copies the remaining user query options from opts onto the query before it goes
                // to the repository.
                QueryHelper.SetUserQueryOptions(opts, query);

                // The repository is resolved per User; a null result ends the request with an
                // empty array, not an error.
                var stateSummaryRepository = await RepositoryFactory.GetStateSummaryRepositoryAsync(User);

                if (stateSummaryRepository == null)
                    return new StateSummary[] { }; // Returning an empty list since there is no better way to notify the client of a non-existing tag request right now

                // timeout is not necessary due to the count limit.
                query.QueryTimeout = 0;

                // parsedSkipToken is null on a first page and tells the repository where to resume
                // on later ones.
                var queryResults = await stateSummaryRepository.GetValues(tokenSource.Token, query, parsedSkipToken);

                // Select is lazy, so FromModel runs only when the sequence is enumerated, by
                // ToArray below or inside ExpandRawFromSummary.
                var stateSummaries = queryResults.AsEnumerable().Select(summaryValue =>
                {
                    return StateSummary.FromModel(summaryValue);
                });

                // Add on the request property dictionary throws if the key already exists, so this
                // runs only once per request here.
                Request.Properties.Add("LicenseViolation", queryResults.LicenseViolation);

                // The repository returned a continuation, so more pages remain. An incoming key is
                // reused so the client's token stays valid; a first page gets a new GUID.
                if (!string.IsNullOrEmpty(queryResults.SkipToken))
                {
                    if (skipToken == null) {
                        // Required to keep paging for the new query going
                        skipToken = Guid.NewGuid().ToString();
                    }
                    // The repository continuation is stored under the key, and only the key is
                    // handed on in the "SkipToken" property for the next-page link.
                    cacheService.StoreSkipToken(skipToken, queryResults.SkipToken);
                    Request.Properties.Add("SkipToken", skipToken);
                }
                else
                {
                    // No further pages, so the cache entry for this key is dropped; on a first
                    // page skipToken is still null here.
                    cacheService.RemoveSkipToken(skipToken);
                }

                // With no expand requested, the summaries are returned as is; otherwise Raw is
                // filled for each FQN before returning.
                if (string.IsNullOrEmpty(queryExpand))
                {
                    return stateSummaries.ToArray();
                }
                else
                {
                    return (await ExpandRawFromSummary(stateSummaries, queryExpand, opts)).ToArray();
                }
            }
            catch (Exception e)
            {
                // Every exception, including the HttpResponseExceptions thrown above, is converted
                // by CommonExceptionHandler and rethrown.
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving summary values");
            }
            finally
            {
                // Runs after the results are fully materialized by ToArray or the awaited expand,
                // so cancelling here cuts off no pending work of this request.
                tokenSource.Cancel();

                watchRetrieval.Stop();

                // Elapsed time is logged whether the request succeeded, returned early or failed.
                ElleLixEventSource.Log.Trace($"State summary values retrieval took {watchRetrieval.ElapsedMilliseconds} milliseconds.", string.Empty);
            }
        }

        /// <summary>
        /// GET method for retrieving a particular tag's state summary values from the route "State Summary('SourceID.TagName')"
        /// </summary>
        /// <param name="key">URI encoded value of FQN</param>
        /// <param name="opts"></param>
        /// <returns>IEnumerable<StateSummary></returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken,
            AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal | AllowedLogicalOperators.GreaterThan | AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThan | AllowedLogicalOperators.LessThanOrEqual,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None,
            MaxNodeCount = 1000)]
        public async Task<IEnumerable<StateSummary>> Get([FromODataUri] string key, ODataQueryOptions opts)
        {
            // Same flow as the collection Get, except the query is built from the FQN key. Unlike
            // that Get, it does not apply $top, $skip or SetUserQueryOptions.
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30 * 1000);

            var watchRetrieval = new Stopwatch();
            watchRetrieval.Start();


            try
            {
                // Failing authorization raises Unauthorized inside the try, so
                // CommonExceptionHandler sees it too.
                if (!IsUserAuthorized())
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);

                Dictionary<string, object> parsedSkipToken = null;

                // Non-empty only when $select or $expand was supplied; the end of the method loads
                // Raw values on that condition.
                var queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;

                // Check for new skip token ID.
                var skipToken = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken)
                    ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"))
                    : null;

                // As in the collection Get, the decrypted token is a cache key and the cache holds
                // the repository continuation.
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();
                SummaryQueryParameter query;

                // If a skip token was requested, then parse skipToken and return response.                
                if (!string.IsNullOrEmpty(skipToken))
                {
                    // A missing entry gets a fresh GUID key; a null parse then returns an empty
                    // array.
                    var skipTokenValue = cacheService.RetrieveSkipToken(skipToken);
                    if (string.IsNullOrEmpty(skipTokenValue))
                    {
                        //Requesting a new skipToken.  In case the token was expired or tampered.
                        skipToken = Guid.NewGuid().ToString();
                    }

                    // Continuation state for the repository, including the saved query under
                    // "SummaryQueryParam".
                    parsedSkipToken = QueryHelper.ParseSummarySkipToken(skipTokenValue);

                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace(string.Format("Skip token tampered"), string.Empty);
                        return new StateSummary[0];
                    }

                    // Continuation pages take the cached query and ignore the key and filter in
                    // the URL.
                    query = parsedSkipToken["SummaryQueryParam"] as SummaryQueryParameter;
                }
                else
                {
                    // client is wrapping the query string values with single quote already.
                    var fqn = StringExtension.EscapeODataFilter(DecodeKeyValue(key));
                    // For key S.T and $filter "StartDateTime gt X" this builds "FQN eq 'S.T' and
                    // (StartDateTime gt X)". The parentheses keep an "or" in the user filter from
                    // widening the match past this FQN.
                    var filterOption = new FilterQueryOption("FQN eq '" + fqn + "'" + (opts.Filter == null ? "" : " and (" + opts.Filter.RawValue + ")") , opts.Context);

                    // The combined filter then goes through the same query builder as the
                    // collection Get.
                    query = QueryHelper.BuildSummaryQuery(Request, filterOption, opts);

                }

                // A null repository for this User produces an empty array rather than an error.
                var stateSummaryRepository = await RepositoryFactory.GetStateSummaryRepositoryAsync(User);

                if (stateSummaryRepository == null)
                    return new StateSummary[] { }; // Returning an empty list since there is no better way to notify the client of a non-existing tag request right now

                // timeout is not necessary due to the count limit.
                query.QueryTimeout = 0;               

                // Parsed skip token is null on a first page.
                var queryResults = await stateSummaryRepository.GetValues(tokenSource.Token, query, parsedSkipToken);

                // Method group form of the same lazy FromModel projection used in the collection
                // Get.
                var stateSummaries = queryResults.AsEnumerable().Select(StateSummary.FromModel);

                // Added once per request; Add would throw on a second add of the same key.
                Request.Properties.Add("LicenseViolation", queryResults.LicenseViolation);

                // More pages remain: keep the incoming key or make a new one, and store the
                // repository continuation under it.
                if (!string.IsNullOrEmpty(queryResults.SkipToken))
                {
                    if (skipToken == null) {
                        // Required to keep paging for the new query going
                        skipToken = Guid.NewGuid().ToString();
                    }
                    // Only the GUID key is exposed in the "SkipToken" property; the repository
                    // value stays in the cache.
                    cacheService.StoreSkipToken(skipToken, queryResults.SkipToken);
                    Request.Properties.Add("SkipToken", skipToken);
                }
                else
                {
                    // Last page: drop the cache entry; skipToken may be null on a single-page
                    // result.
                    cacheService.RemoveSkipToken(skipToken);
                }

                // Raw values are loaded only when an expand or select was given.
                if (string.IsNullOrEmpty(queryExpand))
                {
                    return stateSummaries.ToArray();
                }
                else
                {
                    return (await ExpandRawFromSummary(stateSummaries, queryExpand, opts)).ToArray();
                }
            }
            catch (Exception e)
            {
                // All failures are converted by CommonExceptionHandler and rethrown.
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving state summary values");
            }
            finally
            {
                // The timeout token is cancelled once the request ends, on any path.
                tokenSource.Cancel();

                watchRetrieval.Stop();

                ElleLixEventSource.Log.Trace($"State summary values retrieval took {watchRetrieval.ElapsedMilliseconds} milliseconds.", string.Empty);
            }
        }

        /// <summary>
        /// POST method for retrieving multiple tags state summary values from the route "State Summary".
        /// A POST request can be used to get around the URI size limit imposed by many web server/browsers such as IIS by default.
        /// 
        /// Example POST body:
        /// {
        ///   "FQNList":["source:idvFQN1_Source:idv_Tagname", "FQN2_Source:idv_Tagname"], // Semicolon delimited list of FQN.  Required.
        ///   "SummaryType":["Average"],  // Required.
        ///   "PercentGood":["80"],
        ///   "SummaryDuration":["10"],
        ///   "ValueSampleDuration":["1"],
        ///   "StartTime":"05/24/2015 10:00:00",
        ///   "EndTime":"05/24/2015 10:30:00",
        ///   "RetrievalMode":"Sampled",
        ///   "StepBoundaryMode":"Outside",
        ///   "PredefinedSummary":"Hourly",
        ///   "SortOrder":"Ascending"
        /// }
        /// 
        /// </summary>
        /// <param name="dataQueryParameter"></param>
        /// <returns>IEnumerable<StateSummary></returns>
        [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
        public async Task<IEnumerable<StateSummary>> Post([FromBody] DataQueryParameter dataQueryParameter)
        {
            // The body has been checked by DataQueryParameterValidator, through ValidateModel,
            // before this method runs. POST requests always start a new query and never read a
            // skip token.
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30 * 1000);

            var watchRetrieval = new Stopwatch();
            watchRetrieval.Start();
            
            try
            {
                // Unauthorized is raised inside the try and goes through CommonExceptionHandler.
                if (!IsUserAuthorized())
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);

                // The whole query is built from the body, with no URL filter involved.
                var query = QueryHelper.BuildSummaryQuery(dataQueryParameter);

                // A null repository for this User means an empty result.
                var stateSummaryRepository = await RepositoryFactory.GetStateSummaryRepositoryAsync(User);

                if (stateSummaryRepository == null)
                    return new StateSummary[] { }; // Returning an empty list since there is no better way to notify the client of a non-existing tag request right now

                IEnumerable<StateSummary> stateSummaries = null;

                // Daily predefined summaries are split into separate time ranges when
                // TagsController.IsDSTAvailable accepts the query. That path sets neither the
                // LicenseViolation nor the SkipToken property.
                if (!string.IsNullOrWhiteSpace(dataQueryParameter.PredefinedSummary) &&
                     dataQueryParameter.PredefinedSummary.Equals("DAILY", StringComparison.InvariantCultureIgnoreCase) &&
                     TagsController.IsDSTAvailable(query))
                {
                    // This call blocks on parallel range queries and returns results already
                    // ordered by StartDateTime.
                    stateSummaries = GetStateSummaryByDSTValues(query, tokenSource.Token, stateSummaryRepository);
                }
                else
                {
                    // timeout is not necessary due to the count limit.
                    query.QueryTimeout = 0;

                    // One repository call for the whole range; no skip token is passed because
                    // POST has none.
                    var queryResults = await stateSummaryRepository.GetValues(tokenSource.Token, query);

                    stateSummaries = queryResults.AsEnumerable().Select(summaryValue =>
                    {
                        return StateSummary.FromModel(summaryValue);
                    });
                    

                    // A POST has no incoming token, so each continuation is stored under a new
                    // GUID key.
                    ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();
                    // Only this branch reports the license flag.
                    Request.Properties.Add("LicenseViolation", queryResults.LicenseViolation);
                    if (!string.IsNullOrEmpty(queryResults.SkipToken))
                    {
                        // The client pages onward through GET with this key, which then finds the
                        // query saved in the cache.
                        var skipToken = Guid.NewGuid().ToString();
                        cacheService.StoreSkipToken(skipToken, queryResults.SkipToken);
                        Request.Properties.Add("SkipToken", skipToken);
                    }

                }

                if (stateSummaries == null)
                    return new StateSummary[] { };

                // A Select in the body is not applied by the OData query filter. It is parsed
                // against the StateSummary type, and the resulting clause is set on the request so
                // output is shaped as if $select had been in the URL.
                if (!string.IsNullOrWhiteSpace(dataQueryParameter.Select))
                {
                    //HACK:Since the Select post parameter does not get processed by the OData filter.
                    //   Need to add Select as a query option to the URL request.
                    ODataQueryContext context = new ODataQueryContext(Request.ODataProperties().Model, typeof(StateSummary));
                    // Passing an empty expand string limits this option to the selection alone.
                    SelectExpandQueryOption select = new SelectExpandQueryOption(dataQueryParameter.Select, string.Empty, context);
                    Request.ODataProperties().SelectExpandClause = select.SelectExpandClause;
                    // The raw select text is also kept in the request properties for later stages
                    // to read.
                    Request.Properties.Add("select", dataQueryParameter.Select);
                }

                // Top from the body is not applied here; it is only recorded in the "top" request
                // property.
                if (dataQueryParameter.Top.HasValue)
                {
                    Request.Properties.Add("top", dataQueryParameter.Top.Value);
                }

                // ToArray forces the lazy projection, or the sort in the DST path, before the
                // finally block runs.
                return stateSummaries.ToArray();
            }
            catch (Exception e)
            {
                // Converted by CommonExceptionHandler and rethrown, as in the GET actions.
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving state summary values");
            }
            finally
            {
                // Cancels the timeout token once the results are materialized or the request has
                // failed.
                tokenSource.Cancel();

                watchRetrieval.Stop();

                ElleLixEventSource.Log.Trace($"State summary values retrieval took {watchRetrieval.ElapsedMilliseconds} milliseconds.", string.Empty);
            }
        }

        /// <summary>
        /// GET method for retrieving a particular tag's raw values from the route "State Summary('SourceID.TagName')/Raw"
        /// </summary>
        /// <param name="key">URI encoded value of FQN</param>
        /// <param name="opts"></param>
        /// <returns>IEnumerable<ProcessValue></returns>
        [ProcessQueryable]
        public async Task<IEnumerable<ProcessValue>> GetRaw([FromODataUri] string key, ODataQueryOptions opts)
        {
            // Raw values for one FQN. This action serves the Raw navigation and is also called by
            // ExpandRawFromSummary, CreateLink and the ProcessValue property actions.
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30 * 1000);

            var watchRetrieval = new Stopwatch();
            watchRetrieval.Start();

            // Counts the request before authorization, so rejected calls are counted too; the
            // matching time is recorded in finally.
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();

            try
            {
                if (!IsUserAuthorized())
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);

                HistorianQueryParameter query;
                Dictionary<string, object> parsedSkipToken = null;
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();

                // Check for new skip token ID.
                var skipToken = !string.IsNullOrWhiteSpace(opts.RawValues.SkipToken)
                    ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"))
                    : null;

                // If a skip token was requested, then parse skipToken and return response.                
                if (!string.IsNullOrEmpty(skipToken))
                {
                    // A token without "|" is a cache key, as in the summary actions; a token
                    // containing "|" is parsed directly as a continuation.
                    if (!skipToken.Contains("|"))
                    {
                        // An empty lookup result means the key is unknown or expired; the key is
                        // then replaced by a new GUID.
                        var skipTokenValue = cacheService.RetrieveSkipToken(skipToken);
                        if (string.IsNullOrEmpty(skipTokenValue))
                        {
                            //Requesting a new skipToken.  In case the token was expired or tampered.
                            skipToken = Guid.NewGuid().ToString();
                        }
                        // Uses the plain ParseSkipToken, whose dictionary holds the query under
                        // "HistorianQueryParam", not the summary variant.
                        parsedSkipToken = QueryHelper.ParseSkipToken(skipTokenValue);
                    }
                    else
                    {
                        parsedSkipToken = QueryHelper.ParseSkipToken(skipToken);
                        // With skipToken now null, any further continuation from this page is
                        // cached under a new GUID, and the removal below gets a null key.
                        skipToken = null;   // This is a historian skip token, we do not want to store it in the user cache, so we null it out.
                    }

                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace(string.Format("Skip token tampered"), string.Empty);
                        // An unparsable token ends the request with an empty array instead of an
                        // error.
                        return new ProcessValue[0];
                    }

                    // Continuation pages reuse the cached query and ignore the key and filter in
                    // the URL.
                    query = parsedSkipToken["HistorianQueryParam"] as HistorianQueryParameter;
                }
                else
                {
                    // client is wrapping the query string values with single quote already.
                    var fqn = StringExtension.EscapeODataFilter(DecodeKeyValue(key));
                    // Same FQN-plus-parenthesized-filter text as the keyed summary Get, here built
                    // for a process value query.
                    var filterOption = new FilterQueryOption("FQN eq '" + fqn + "'" + (opts.Filter == null ? "" : " and (" + opts.Filter.RawValue + ")"), opts.Context);

                    // BuildQuery, not BuildSummaryQuery, is used because raw values are a process
                    // value query.
                    query = QueryHelper.BuildQuery(Request, filterOption);
                }

                // Top and Skip from the current request override the query values on every page,
                // cached or new.
                query.Top = CommonUtil.PreValidateTop(opts);
                query.Skip = CommonUtil.PreValidateSkip(opts);
                QueryHelper.SetUserQueryOptions(opts, query);

                // The process value repository is resolved separately, per User, from the summary
                // repository.
                var processValueRepository = await RepositoryFactory.GetProcessValueRepositoryAsync(User);
                
                // A null repository returns an empty list, so an expand shows no raw data instead
                // of failing.
                if (processValueRepository == null)
                    return new List<ProcessValue>(); // Returning an empty list the user does not have access to raw data

                // Resumes from parsedSkipToken when present, otherwise starts the query from the
                // beginning.
                var queryResults = await processValueRepository.GetValues(tokenSource.Token, query, parsedSkipToken);

                // The indexer overwrites instead of throwing. When this runs inside
                // ExpandRawFromSummary after Get has already added the key, the flag from the raw
                // query replaces the summary one.
                Request.Properties["LicenseViolation"] = queryResults.LicenseViolation;
                // More raw pages remain; the continuation is kept in the cache under a key, old or
                // new.
                if (!string.IsNullOrEmpty(queryResults.SkipToken))
                {
                    if (skipToken == null)
                    {
                        // Required to keep paging for the new query going
                        skipToken = Guid.NewGuid().ToString();
                    }
                    cacheService.StoreSkipToken(skipToken, queryResults.SkipToken);
                    // Written to opts.Request, which differs from the controller's Request when
                    // ExpandRawFromSummary passes options built on a separate request message.
                    opts.Request.Properties["SkipToken"] = skipToken;
                }
                else
                {
                    // No further raw pages, so the cache entry for this key is removed.
                    cacheService.RemoveSkipToken(skipToken);
                }

                // FromModel also receives the query, and the array is built before the finally
                // block cancels the token.
                return queryResults.AsEnumerable().Select(v => ProcessValue.FromModel(v, query)).ToArray();
            }
            catch (Exception e)
            {
                // Converted by CommonExceptionHandler with a process value message and rethrown.
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving process values");
            }
            finally
            {
                // Cancels the timeout token and records the retrieval time in the performance
                // counter instead of the trace log.
                tokenSource.Cancel();

                watchRetrieval.Stop();
                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(watchRetrieval.Elapsed);
            }
        }

        /// <summary>
        /// GET method for performing a deep link of ProcessValue nested under StateSummary in the Odata Model with the uri route of "State Summary('SourceID.TagName')/Raw/$ref
        /// </summary>
        /// <param name="key">URI encoded value of FQN</param>
        /// <param name="navigationProperty">The raw process value navigation property</param>
        /// <param name="opts"></param>
        /// <returns>IEnumerable<string></returns>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Format)]
        [AcceptVerbs("GET")]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri] string key, string navigationProperty, ODataQueryOptions opts)
        {
            
            // Rebinds the current request to the ProcessValue type so GetRaw applies its query
            // options against that entity rather than StateSummary.
            var newOptions = new ODataQueryOptions(new ODataQueryContext(opts.Context.Model, typeof(ProcessValue)), Request);
            opts.Context.Model.ReferencedModels.Where(mod => mod.GetType() == typeof(ProcessValue));

            // For key S.T, navigation Raw and value FQN S.T, the formatted link reads base +
            // "/Historian/v1/StateSummary('S.T')/Raw('S.T')".
            var Url = GetBaseUrl() + "/Historian/v1/StateSummary('{0}')/" + navigationProperty + "('{1}')";

            // Yields one link per raw value GetRaw returns; an empty result gives an empty list of
            // links.
            return (await GetRaw(key, newOptions)).Select(value =>
            {
                return string.Format(Url, key, value.FQN);
            });
        }

        public async Task<IHttpActionResult> GetFQN([FromODataUri] string key)
        {
            // Options come from the current request, so its own query string applies to this Get
            // call.
            var opts = BuildSummaryQueryOptions();
            // Runs the full keyed Get, including authorization and skip token handling, only to
            // read one field.
            var result = await Get(key, opts);
            // NotFound when no interval matched; otherwise the FQN of the first one.
            if (!result.Any())
                return NotFound();
            return Ok(result.First().FQN);

        }

        public async Task<IHttpActionResult> GetProcessValueFQN([FromODataUri] string key)
        {
            // Built for the ProcessValue type from the current request's query string.
            var opts = BuildProcessValueQueryOptions();
            // Runs the full GetRaw, including authorization, paging and the cache, and returns the
            // first value's FQN.
            var result = await GetRaw(key, opts);
            if (!result.Any())
                return NotFound();
            return Ok(result.First().FQN);
        }

        /// <summary>
        /// Like the FQN action, but returns the first raw value's DateTime.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueDateTime([FromODataUri] string key)
        {
            ODataQueryOptions opts = BuildProcessValueQueryOptions();
            // An empty raw result maps to NotFound instead of an empty body.
            var result = await GetRaw(key, opts);
            if (!result.Any())
                return NotFound();
            return Ok(result.First().DateTime);
        }

        /// <summary>
        /// Returns the OpcQuality of the first raw value, or NotFound if none matched.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueOpcQuality([FromODataUri] string key)
        {
            var opts = BuildProcessValueQueryOptions();
            // Goes through the complete GetRaw flow, so a skip token in the URL is honored here as
            // well.
            var result = await GetRaw(key, opts);
            if (!result.Any())
                return NotFound();
            return Ok(result.First().OpcQuality);
        }

        /// <summary>
        /// Returns the Text of the first raw value, or NotFound when the result is empty.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueText([FromODataUri] string key)
        {
            var opts = BuildProcessValueQueryOptions();
            var result = await GetRaw(key, opts);
            if (!result.Any())
                return NotFound();
            return Ok(result.First().Text);
        }

        /// <summary>
        /// Returns the Value of the first raw value, or NotFound when the result is empty.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueValue([FromODataUri] string key)
        {
            var opts = BuildProcessValueQueryOptions();
            var result = await GetRaw(key, opts);
            if (!result.Any())
                return NotFound();
            return Ok(result.First().Value);
        }

        #region Private Helper methods

        /// <summary>
        /// The time zone named on the query drives how the daily range is split into sub-ranges.
        /// </summary>
        private IEnumerable<StateSummary> GetStateSummaryByDSTValues(SummaryQueryParameter query, CancellationToken token, IStateSummaryRepository stateSummaryRepository)
        {
            TimeZoneHelper timeZoneHelper = new TimeZoneHelper(TimeZoneHelper.GetTimeZoneName(query.TimeZone));

            // Each tuple is a start time, end time and resolution that replace the values on a
            // clone of the query.
            List<Tuple<DateTime, DateTime, double>> queryDateRanges = timeZoneHelper.ConvertToRanges(query);
            List<StateSummary> resultSummaries = new List<StateSummary>();

            // Runs at most five range queries at once; the blocking calls inside hold thread pool
            // threads until their repository calls finish.
            Parallel.ForEach(queryDateRanges, new ParallelOptions() { MaxDegreeOfParallelism = 5 }, queryRange =>
            {
                // Each range gets its own clone, so the parallel bodies never overwrite one shared
                // query's times.
                SummaryQueryParameter parallelQuery = (SummaryQueryParameter)query.Clone();
                parallelQuery.StartTime = queryRange.Item1;
                parallelQuery.EndTime = queryRange.Item2;
                parallelQuery.Resolution = queryRange.Item3;

                // timeout is not necessary due to the count limit.
                parallelQuery.QueryTimeout = 0;

                // Blocks on the async repository call. The projection is lazy, so FromModel
                // actually runs inside the lock, during AddRange.
                var queryResultsPerDSTRange = Task.Run(() => stateSummaryRepository.GetValues(token, parallelQuery)).Result.Select(summaryValue => StateSummary.FromModel(summaryValue));

                // Serializes appends to the shared list; the shared token still cancels every
                // range after 30 seconds.
                lock (syncObject)
                {
                    resultSummaries.AddRange(queryResultsPerDSTRange);
                }
            });

            // Ranges finish in any order, so results are sorted by StartDateTime; the sort is lazy
            // and runs when Post calls ToArray.
            return resultSummaries.OrderBy(summary => summary.StartDateTime);

        }

        private async Task<IEnumerable<StateSummary>> ExpandRawFromSummary(IEnumerable<StateSummary> result, string expand, ODataQueryOptions opts)
        {
            // Caches raw values per FQN, so a tag with many intervals is queried once, not once
            // per interval.
            Dictionary<string, IEnumerable<ProcessValue>> dictRaw = new Dictionary<string, IEnumerable<ProcessValue>>();

            // The new request carries only the path of the current URI, without the query string.
            // GetRaw then sees no client $filter, $top or $skiptoken and returns raw values for
            // the FQN alone.
            ODataQueryOptions options = new ODataQueryOptions(new ODataQueryContext(opts.Context.Model, typeof(ProcessValue)),
                new HttpRequestMessage(HttpMethod.Get, Request.RequestUri.GetLeftPart(UriPartial.Path)));

            // Raw values are fetched one FQN after another, each awaited before the next; "Raw" is
            // matched as a substring of the expand text.
            foreach (StateSummary stateSummary in result)
            {
                if (expand.Contains("Raw") && !dictRaw.ContainsKey(stateSummary.FQN))
                {
                    dictRaw.Add(stateSummary.FQN, await GetRaw(stateSummary.FQN, options));
                }

            }

            // Enumerates result a second time, so its lazy FromModel projection runs again. The
            // output is new StateSummary objects with Raw attached, an empty list where none was
            // loaded.
            return result.Select(stateSummary =>
            {
                var tempStateSummary = new StateSummary()
                {
                    FQN = stateSummary.FQN,
                    Raw = dictRaw.ContainsKey(stateSummary.FQN) ? dictRaw[stateSummary.FQN] : (new List<ProcessValue>())
                };
                // Every other property is copied across so the expanded entity matches the source
                // interval except for Raw.
                tempStateSummary.StartDateTime = stateSummary.StartDateTime;
                tempStateSummary.EndDateTime = stateSummary.EndDateTime;
                tempStateSummary.OpcQuality = stateSummary.OpcQuality;
                tempStateSummary.Value = stateSummary.Value;
                tempStateSummary.Text = stateSummary.Text;
                tempStateSummary.Average = stateSummary.Average;
                tempStateSummary.Minimum = stateSummary.Minimum;
                tempStateSummary.Maximum = stateSummary.Maximum;
                tempStateSummary.Total = stateSummary.Total;
                tempStateSummary.Percent = stateSummary.Percent;
                tempStateSummary.Count = stateSummary.Count;
                tempStateSummary.AverageContained = stateSummary.AverageContained;
                tempStateSummary.MinimumContained = stateSummary.MinimumContained;
                tempStateSummary.MaximumContained = stateSummary.MaximumContained;
                tempStateSummary.TotalContained = stateSummary.TotalContained;
                tempStateSummary.PercentContained = stateSummary.PercentContained;
                tempStateSummary.CountContained = stateSummary.CountContained;
                // The projection is lazy; callers materialize it with ToArray.
                tempStateSummary.LastDateTime = stateSummary.LastDateTime;
                return tempStateSummary;

            });
        }

        /// <summary>
        /// Function for building ODataQueryOptions for state summary related Odata actions.
        /// </summary>
        /// <returns>ODataQueryOptions</returns>
        private ODataQueryOptions BuildSummaryQueryOptions()
        {
            // create a dummy ODataQueryOptions
            var context = new ODataQueryContext(Request.Properties["MS_EdmModel"] as Microsoft.Data.Edm.IEdmModel, typeof(Summary));
            // The EDM model is read from the "MS_EdmModel" request property; the options read the
            // current request's query string for the Summary type.
            return new ODataQueryOptions(context, Request);
        }

        /// <summary>
        /// Function for building ODataQueryOptions for process value related Odata actions.
        /// </summary>
        /// <returns>ODataQueryOptions</returns>
        private ODataQueryOptions BuildProcessValueQueryOptions()
        {
            // create a dummy ODataQueryOptions
            var context = new ODataQueryContext(Request.Properties["MS_EdmModel"] as Microsoft.Data.Edm.IEdmModel, typeof(ProcessValue));
            // Same as the summary builder, but binds the options to ProcessValue for the
            // GetRaw-based property actions.
            return new ODataQueryOptions(context, Request);
        }
        #endregion Private Helper methods

    }
}
