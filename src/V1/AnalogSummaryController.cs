/*
 * Serves analog summary values, and the raw process values behind them, over OData Web API.
 * ConfigureEntity registers the AnalogSummary set with a three-part key and a Raw navigation. The
 * two Get actions and Post read summaries from the analog summary repository, and GetRaw reads
 * process values for one FQN key. Each of these read actions sets a 30-second cancellation token,
 * checks authorization, and builds its query from the request or from a cached skip token. It then
 * calls the repository and publishes any next-page token id and the license flag through
 * Request.Properties. Raw expansion, CreateLink and the single-property actions all reuse GetRaw
 * or the keyed Get with freshly built query options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.ModelValidators;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;
using Microsoft.Data.Edm;
using Microsoft.Data.OData;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;

namespace ElleLix.Historian.OData.V1
{
    /// <summary>
    /// OData controller for the AnalogSummary entity set; its only instance field is the lock used
    /// by the parallel DST split in Post.
    /// </summary>
    public class AnalogSummaryController : ODataControllerBase
    {
        /// <summary>
        /// Called with the model builder to register the AnalogSummary entity set, its key and its
        /// Raw navigation, so that the actions below can bind OData query options against that
        /// model.
        /// </summary>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            var analogSummaryConfiguration = modelBuilder.EntitySet<AnalogSummary>(nameof(AnalogSummary));
            var analogSummaryEntity = analogSummaryConfiguration.EntityType;
            // Each HasKey call adds one more property to the key rather than replacing it, so the
            // three calls give a composite key of FQN, StartDateTime and EndDateTime: one tag has
            // one summary row per interval.
            analogSummaryEntity.HasKey(summaryValue => summaryValue.FQN);
            analogSummaryEntity.HasKey(summaryValue => summaryValue.StartDateTime);
            analogSummaryEntity.HasKey(summaryValue => summaryValue.EndDateTime);
            // Raw is a collection navigation; its values come from GetRaw, either directly or
            // through ExpandRawFromSummary when $expand names it.
            analogSummaryEntity.HasMany(analogSummary => analogSummary.Raw);
            
            // Hands the Raw navigation together with the FQN property to BuildNavigationLink;
            // another navigation property would need its name added to this array as well.
            var tagNavigationProperties = new[] { nameof(AnalogSummary.Raw) };
            BuildNavigationLink(analogSummaryConfiguration, nameof(AnalogSummary.FQN), tagNavigationProperties);
        }

        /// <summary>
        /// Guards the shared result list in GetAnalogSummaryByDSTValues, where up to five parallel
        /// range queries add their summaries.
        /// </summary>
        private readonly object syncObject = new object();

        /// <summary>
        /// Creates Navigation link for the navigation parameter.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="navigationProperty">Navigation property to create the link</param>
        /// <param name="opts">Odata query options</param>
        /// <returns>collection of tag update Urls</returns>
        [HttpGet]
        [EnableQuery(AllowedQueryOptions =
            AllowedQueryOptions.Format)]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri]string key, string navigationProperty, 
            ODataQueryOptions opts)
        {
            // The incoming options are bound to AnalogSummary, so a new set is built on the same
            // EDM model but for ProcessValue, the element type GetRaw works with.
            ODataQueryOptions odataQueryOptions = new ODataQueryOptions(new ODataQueryContext(opts.Context.Model,
                typeof(ProcessValue)), Request);
            // Format template where {0} takes the summary key and {1} each raw value's FQN; with
            // key "Tank1.Level" and navigationProperty "Raw", each value gives
            // ".../Historian/v1/AnalogSummary('Tank1.Level')/Raw('Tank1.Level')", since GetRaw
            // filters on that FQN.
            var url = this.GetBaseUrl() + "/Historian/v1/AnalogSummary('{0}')/" + navigationProperty + "('{1}')";
            // One link per raw value in GetRaw's page; GetRaw also sets its license and skip token
            // properties on this request as a side effect.
            return (await GetRaw(key, odataQueryOptions)).Select(value => string.Format(url, key, value.FQN));
        }

        [ProcessQueryable]
        public async Task<IEnumerable<AnalogSummary>> Get(ODataQueryOptions opts)
        {
            // The token cancels itself after 30000 ms (30 seconds) and is passed to the repository
            // call; the finally block cancels it in any case when the action ends.
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30000);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                // Authorization is checked before any skip token is decrypted or the cache is
                // touched; the Unauthorized exception still passes through the catch block below.
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);                    
                }

                Dictionary<string, object> parsedSkipToken = null;
                // Raw $expand text, or empty when no $select/$expand was sent; an empty value
                // later skips ExpandRawFromSummary.
                var queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;
                // A '+' in a query string arrives as a space, so spaces are turned back into '+'
                // before the encrypted token is decrypted into a cache id.
                string skipTokenId = !String.IsNullOrWhiteSpace(opts.RawValues.SkipToken)
                    ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"))
                    : null;
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();

                SummaryQueryParameter query;

                // A client skip token takes precedence over $filter: the stored query is resumed,
                // and a filter sent with a continuation request is not consulted.
                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    // The cache maps the decrypted id to the serialized continuation state saved
                    // when the previous page was served.
                    var skipTokenSerialized = cacheService.RetrieveSkipToken(skipTokenId);

                    if (String.IsNullOrEmpty(skipTokenSerialized))
                    {
                        // On a cache miss the id is replaced with a fresh GUID, which is the key
                        // any next page from this request would be stored under.
                        skipTokenId = Guid.NewGuid().ToString();
                        
                    }

                    parsedSkipToken = QueryHelper.ParseSummarySkipToken(skipTokenSerialized);

                    // A null parse result is treated as a tampered token: it is traced and an
                    // empty array is returned without calling the repository.
                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", "");
                        return new AnalogSummary[0];
                    }

                    // The original summary query is restored from the parsed token; the as-cast
                    // gives null if that entry holds another type.
                    query = parsedSkipToken["SummaryQueryParam"] as
                        SummaryQueryParameter;
                }
                else if (opts.Filter != null)
                {
                    // Without a skip token the query is built from $filter; a request with neither
                    // ends in 204 NoContent below.
                    var filter = opts.Filter;
                    query = QueryHelper.BuildSummaryQuery(Request, filter, opts);
                }
                else
                {
                    throw new HttpResponseException(HttpStatusCode.NoContent);
                }

                // Top and Skip come from the current request options even on continuation pages,
                // and then the remaining user options are applied to the query.
                query.Top = CommonUtil.PreValidateTop(opts);
                query.Skip = CommonUtil.PreValidateSkip(opts);
                QueryHelper.SetUserQueryOptions(opts, query);

                // The repository is resolved for the current user; when none is returned the
                // action answers with an empty result rather than an error.
                var repository = await RepositoryFactory.GetAnalogSummaryRepositoryAsync(User);
                if (repository == null)
                {
                    return new AnalogSummary[0];
                }
                // QueryTimeout is set to 0 on each summary query just before it reaches the
                // repository, here and in the other summary read paths.
                query.QueryTimeout = 0;
                // parsedSkipToken is null on a first page and holds the parsed continuation state
                // otherwise, so the repository can resume where the last page ended.
                var result = await repository.GetValues(tokenSource.Token, query, parsedSkipToken);
                // Lazy projection; it runs when the array is built or when ExpandRawFromSummary
                // enumerates it.
                var webApiResult = result.AsEnumerable().Select(AnalogSummary.FromModel);
                // Add throws on a duplicate key, so this relies on the property not existing yet;
                // GetRaw uses the indexer because it may run after this line on the same request
                // during expansion.
                Request.Properties.Add("LicenseViolation",
                        result.LicenseViolation);
                // A non-empty token means more data remains: its state is cached under the
                // client's id, or under a new GUID on a first page, and the id is exposed as the
                // "SkipToken" request property. With no further page, the cache entry is removed.
                if (!string.IsNullOrEmpty(result.SkipToken))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();                        
                    }

                    cacheService.StoreSkipToken(skipTokenId, result.SkipToken);
                    Request.Properties.Add("SkipToken", skipTokenId);
                }
                else
                {
                    cacheService.RemoveSkipToken(skipTokenId);
                }

                // Materialized inside the try block so repository and conversion errors reach the
                // catch; when $expand is present, raw values are attached first.
                return string.IsNullOrEmpty(queryExpand) ? webApiResult.ToArray() : (await ExpandRawFromSummary(webApiResult, queryExpand, opts)).ToArray();
            }
            catch (Exception e)
            {
                // Every exception, including the HttpResponseException thrown above, is converted
                // by CommonExceptionHandler, and the converted exception is what gets thrown.
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving analog summary values");
            }
            finally
            {
                // Cancelling here stops any work still tied to the token, and the elapsed time is
                // traced even when the action failed.
                tokenSource.Cancel();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Analog summary values retrieval took " +
                                            stopwatch.ElapsedMilliseconds + " milliseconds.", "");
            }
        }

        [EnableQuery(AllowedQueryOptions =
                AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select
                             | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken, 
                AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And
                             | AllowedLogicalOperators.Equal | AllowedLogicalOperators.GreaterThan
                             | AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThan
                             | AllowedLogicalOperators.LessThanOrEqual,
                AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
                
        public async Task<IEnumerable<AnalogSummary>> Get([FromODataUri]string key, ODataQueryOptions opts)
        {
            // Same 30-second token, timing and authorization pattern as the collection Get, but
            // the query is limited to the tag named by the key.
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30000);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                Dictionary<string, object> parsedSkipToken = null;
                var queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;
                string skipTokenId = !String.IsNullOrWhiteSpace(opts.RawValues.SkipToken)
                    ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"))
                    : null;
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();

                SummaryQueryParameter query;

                // As in the collection Get, a cached continuation wins over the key and filter,
                // since the stored query already carries the original FQN restriction.
                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    var skipTokenSerialized = cacheService.RetrieveSkipToken(skipTokenId);

                    if (String.IsNullOrEmpty(skipTokenSerialized))
                    {
                        skipTokenId = Guid.NewGuid().ToString();

                    }

                    parsedSkipToken = QueryHelper.ParseSummarySkipToken(skipTokenSerialized);

                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", "");
                        return new AnalogSummary[0];
                    }

                    query = parsedSkipToken["SummaryQueryParam"] as
                        SummaryQueryParameter;
                }
                else
                {
                    // The key is decoded and escaped for OData before it is quoted, so a quote
                    // inside a tag name cannot end the string literal early.
                    var tagFilterClause = "FQN eq '" + ODataControllerBase.DecodeKeyValue(key).EscapeODataFilter() + "'";

                    // The user filter is wrapped in parentheses so that an "or" inside it stays
                    // under the FQN restriction: key "Tank1" with $filter "A or B" gives "FQN eq
                    // 'Tank1' and (A or B)".
                    var filterValue = (opts.Filter == null) ? tagFilterClause :
                        $"{tagFilterClause} and ({opts.Filter.RawValue})";

                    // The combined text becomes a new FilterQueryOption on the original context,
                    // so it is parsed against the AnalogSummary model just like a client filter.
                    var updatedFilterOption = new FilterQueryOption(filterValue, opts.Context);
                    query = QueryHelper.BuildSummaryQuery(Request, updatedFilterOption, opts);
                }

                // This action goes straight from query building to the repository; Top, Skip and
                // SetUserQueryOptions are applied only in the collection Get.
                var repository = await RepositoryFactory.GetAnalogSummaryRepositoryAsync(User);
                if (repository == null)
                {
                    return new AnalogSummary[0];
                }
                query.QueryTimeout = 0;
                var result = await repository.GetValues(tokenSource.Token, query, parsedSkipToken);
                var webApiResult = result.AsEnumerable().Select(AnalogSummary.FromModel);
                Request.Properties.Add("LicenseViolation",
                        result.LicenseViolation);
                // Same paging rule as the collection Get: the continuation is cached and its id is
                // published, or the entry is dropped when the repository reports no further page.
                if (!string.IsNullOrEmpty(result.SkipToken))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    cacheService.StoreSkipToken(skipTokenId, result.SkipToken);
                    Request.Properties.Add("SkipToken", skipTokenId);
                }
                else
                {
                    cacheService.RemoveSkipToken(skipTokenId);
                }

                return string.IsNullOrEmpty(queryExpand) ? webApiResult.ToArray() : (await ExpandRawFromSummary(webApiResult, queryExpand, opts)).ToArray();
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving analog summary values");
            }
            finally
            {
                tokenSource.Cancel();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Analog summary values retrieval took " +
                                            stopwatch.ElapsedMilliseconds + " milliseconds.", "");
            }
        }

        /// <summary>
        /// Gets analog summary calculated values from archive tags.
        /// </summary>
        /// <param name="dataQueryParameter">Query parameter for reading analog summary values.</param>
        /// <returns>Analog summary value collection</returns>
        /// <remarks>
        /// Returns the summary values list calculated for the given time interval received through request.
        /// Possible error status codes returned by the request due to model validation error are,
        /// 400 Bad Request.
        /// Other possible error status code returned are,
        /// 404 Not Found, 500 Internal Server Error
        /// </remarks>
        [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
        public async Task<IEnumerable<AnalogSummary>> Post([FromBody]DataQueryParameter dataQueryParameter)
        {
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30000);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }
                // The query comes from the validated request body, not from OData options, so no
                // skip token is read here; a continuation can only be produced, not consumed.
                var query = QueryHelper.BuildSummaryQuery(dataQueryParameter);
                var repository = await RepositoryFactory.GetAnalogSummaryRepositoryAsync(User);
                if (repository == null)
                {
                    return new AnalogSummary[0];
                }
                IEnumerable<AnalogSummary> webApiResult = null;
                // Fetch analog summary values from DST boundaries separately
                if (!String.IsNullOrWhiteSpace(dataQueryParameter.PredefinedSummary) &&
                    dataQueryParameter.PredefinedSummary.Equals("DAILY",
                        StringComparison.InvariantCultureIgnoreCase) &&
                    TagsController.IsDSTAvailable(query))
                {                    
                    webApiResult = GetAnalogSummaryByDSTValues(query, tokenSource.Token, repository);
                }
                else
                {
                    // Single repository call for the whole interval, with the usual zero
                    // QueryTimeout and no continuation state.
                    query.QueryTimeout = 0;
                    var result = await repository.GetValues(tokenSource.Token, query, null);
                    webApiResult = result.AsEnumerable().Select(AnalogSummary.FromModel);
                    var cacheService = CacheFactory.GetSkipTokenCache();
                    Request.Properties.Add("LicenseViolation",
                        result.LicenseViolation);
                    if (!string.IsNullOrEmpty(result.SkipToken))
                    {
                        // Post always creates a new GUID for a next page, since it has no incoming
                        // id to reuse.
                        var skipTokenId = Guid.NewGuid().ToString();
                        cacheService.StoreSkipToken(skipTokenId, result.SkipToken);
                        Request.Properties.Add("SkipToken", skipTokenId);
                    }
                }

                if (webApiResult == null)
                {
                    return new AnalogSummary[0];
                }

                // $select from the body is parsed against the AnalogSummary model with an empty
                // expand and set as the request's SelectExpandClause for the OData formatter; the
                // raw text is also kept under "select".
                if (!String.IsNullOrWhiteSpace(dataQueryParameter.Select))
                {
                    var summaryODataContext = new ODataQueryContext(Request.ODataProperties().Model,
                        typeof(AnalogSummary));
                    var summarySelectExpandQuery = new SelectExpandQueryOption(
                        dataQueryParameter.Select, string.Empty, summaryODataContext);
                    Request.ODataProperties().SelectExpandClause = summarySelectExpandQuery.SelectExpandClause;
                    Request.Properties.Add("select", dataQueryParameter.Select);
                }

                // Top is only recorded as the "top" request property; the returned array is not
                // trimmed here.
                if (dataQueryParameter.Top.HasValue)
                {
                    Request.Properties.Add("top", dataQueryParameter.Top.Value);
                }

                return webApiResult.ToArray();
            }
            catch (Exception e)
            {
                throw CommonUtil.CommonExceptionHandler(e, "Error retrieving analog summary values");
            }
            finally
            {
                tokenSource.Cancel();
                stopwatch.Stop();
                ElleLixEventSource.Log.Trace("Analog summary values retrieval took " +
                                            stopwatch.ElapsedMilliseconds + " milliseconds.", "");
            }
        }


        [ProcessQueryable]
        public async Task<IEnumerable<ProcessValue>> GetRaw([FromODataUri]string key, ODataQueryOptions opts)
        {
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(30000);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // The request counter is recorded before the try and the retrieval time in finally, so
            // failed and unauthorized calls are counted and timed too.
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                Dictionary<string, object> parsedSkipToken = null;
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();
                string skipTokenId = !String.IsNullOrWhiteSpace(opts.RawValues.SkipToken)
                    ? ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"))
                    : null;
                HistorianQueryParameter query;

                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    string skipTokenSerialized;
                    // A decrypted value without '|' is a cache id. A value containing '|' is used
                    // as the serialized state itself, and the id is cleared so that a further page
                    // gets a new GUID.
                    if (!skipTokenId.Contains("|"))
                    {
                        skipTokenSerialized = cacheService.RetrieveSkipToken(skipTokenId);
                        if (string.IsNullOrEmpty(skipTokenSerialized))
                        {
                            skipTokenId = Guid.NewGuid().ToString();
                        }
                    }
                    else
                    {
                        skipTokenSerialized = skipTokenId;
                        skipTokenId = null;
                    }

                    // Uses the process value parser and reads "HistorianQueryParam", not the
                    // summary entries used by the summary actions.
                    parsedSkipToken = QueryHelper.ParseSkipToken(skipTokenSerialized);
                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered", "");
                        return new ProcessValue[0];
                    }

                    query = parsedSkipToken["HistorianQueryParam"] as HistorianQueryParameter;
                }
                else
                {
                    // Same key handling as the keyed Get: the decoded, escaped FQN clause is ANDed
                    // with any client filter in parentheses.
                    var filterClause = "FQN eq '" + ODataControllerBase.DecodeKeyValue(key).EscapeODataFilter() + "'";
                    var filterValue = (opts.Filter == null) ? filterClause : $"{filterClause} and ({opts.Filter.RawValue})";

                    var updatedFilterOption = new FilterQueryOption(filterValue, opts.Context);
                    query = QueryHelper.BuildQuery(Request, updatedFilterOption);
                }

                query.Top = CommonUtil.PreValidateTop(opts);
                query.Skip = CommonUtil.PreValidateSkip(opts);
                QueryHelper.SetUserQueryOptions(opts, query);

                // Process values come from their own repository; with none for this user, an empty
                // list is returned.
                var repository = await RepositoryFactory.GetProcessValueRepositoryAsync(User);
                if (repository == null)
                {
                    return new List<ProcessValue>();
                }
                var result = await repository.GetValues(tokenSource.Token, query, parsedSkipToken);
                // Indexer assignment overwrites an existing entry, so GetRaw can run on a request
                // where Get already added LicenseViolation, as during expansion, without a
                // duplicate-key exception.
                Request.Properties["LicenseViolation"] =
                        result.LicenseViolation;
                if (!string.IsNullOrEmpty(result.SkipToken))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    cacheService.StoreSkipToken(skipTokenId, result.SkipToken);
                    // The id is set on opts.Request, which is the controller request in
                    // CreateLink, but a separate message when ExpandRawFromSummary builds the
                    // options, so there it lands on that message.
                    opts.Request.Properties["SkipToken"] = skipTokenId;
                }
                else
                {
                    cacheService.RemoveSkipToken(skipTokenId);
                }

                // The active query is passed to each conversion together with the model value.
                return
                    result.AsEnumerable()
                        .Select(
                            v =>
                                ProcessValue.FromModel(v,
                                    query)).ToArray();
            }
            catch (Exception exception)
            {
                throw CommonUtil.CommonExceptionHandler(exception, "Error retrieving process values");
            }
            finally
            {
                tokenSource.Cancel();
                stopwatch.Stop();
                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Runs the keyed Get with options built for Summary and returns the FQN of the first
        /// summary, or 404 when the tag has no summary rows.
        /// </summary>
        public async Task<IHttpActionResult> GetFQN([FromODataUri]string key)
        {
            var opts = BuildSummaryQueryOptions();
            var summaries = await Get(key, opts);
            var singleSummary = summaries.FirstOrDefault();
            return singleSummary == null ? (IHttpActionResult)NotFound() : Ok(singleSummary.FQN);
        }

        /// <summary>
        /// Runs GetRaw for the key with ProcessValue options built from the current request and
        /// returns the DateTime of the first value, or 404 when the page is empty.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueDateTime([FromODataUri]string key)
        {
            var opts = BuildProcessValueQueryOptions();
            var values = await GetRaw(key, opts);
            // GetRaw returns a materialized array or list, so Any and First read the same values
            // without a second repository call.
            return values.Any() ? Ok(values.First().DateTime) : (IHttpActionResult)NotFound();
        }        

        /// <summary>
        /// Same pattern as GetProcessValueDateTime, returning the first value's FQN.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueFQN([FromODataUri]string key)
        {
            var opts = BuildProcessValueQueryOptions();
            var values = await GetRaw(key, opts);
            return values.Any() ? Ok(values.First().FQN) : (IHttpActionResult)NotFound();
        }

        /// <summary>
        /// Same pattern, returning the first value's OpcQuality.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueOpcQuality([FromODataUri]string key)
        {
            var opts = BuildProcessValueQueryOptions();
            var values = await GetRaw(key, opts);
            return values.Any() ? Ok(values.First().OpcQuality) : (IHttpActionResult)NotFound();
        }

        /// <summary>
        /// Same pattern, returning the first value's Text.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueText([FromODataUri]string key)
        {
            var opts = BuildProcessValueQueryOptions();
            var values = await GetRaw(key, opts);
            return values.Any() ? Ok(values.First().Text) : (IHttpActionResult)NotFound();
        }

        /// <summary>
        /// Same pattern, returning the first value's Value.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueValue([FromODataUri]string key)
        {
            var opts = BuildProcessValueQueryOptions();
            var values = await GetRaw(key, opts);
            return values.Any() ? Ok(values.First().Value) : (IHttpActionResult)NotFound();
        }

        /// <summary>
        /// Binds options to ProcessValue using the EDM model stored on the request under
        /// "MS_EdmModel"; passing Request means the current query string is parsed into them.
        /// </summary>
        private ODataQueryOptions BuildProcessValueQueryOptions()
        {
            return new ODataQueryOptions(
                new ODataQueryContext(this.Request.Properties["MS_EdmModel"] as IEdmModel,
                    typeof (ProcessValue)),
                Request);
        }

        /// <summary>
        /// Gets the analog summary values by DST boundary.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="token">The cancellation token.</param>
        /// <param name="analogSummaryRepository">The analog summary repository.</param>
        /// <returns></returns>
        private IEnumerable<AnalogSummary> GetAnalogSummaryByDSTValues(SummaryQueryParameter query,
            CancellationToken token, IAnalogSummaryRepository analogSummaryRepository)
        {
            // The time zone named in the query picks the helper, which splits the query into
            // ranges at DST boundaries, each a tuple of start, end and resolution.
            var timeZoneHelper = new TimeZoneHelper(TimeZoneHelper.GetTimeZoneName(query.TimeZone));
            var resolutionFromDST = timeZoneHelper.ConvertToRanges(query);
            List<AnalogSummary> resultSummaries = new List<AnalogSummary>();
            // Up to five ranges are queried at once; each gets its own clone, so setting start,
            // end and resolution for one range cannot change another running query.
            Parallel.ForEach(resolutionFromDST, new ParallelOptions() { MaxDegreeOfParallelism = 5 }, (queryRange) =>
            {
               var summaryQueryParameter = (SummaryQueryParameter)query.Clone();
                summaryQueryParameter.StartTime = queryRange.Item1;
                summaryQueryParameter.EndTime = queryRange.Item2;
                summaryQueryParameter.Resolution = queryRange.Item3;
                summaryQueryParameter.QueryTimeout = 0;
                // The async repository call is blocked on inside the parallel body, and every
                // range shares Post's token, so its 30-second limit covers all of them.
                var summaries = Task.Run(() => analogSummaryRepository.GetValues(token, summaryQueryParameter, null))
                    .GetAwaiter().GetResult()
                    .Select(summaryValue => AnalogSummary.FromModel(summaryValue));
                // List<T> is not thread-safe, so AddRange runs under syncObject; the lazy Select,
                // and with it FromModel, also runs inside the lock.
                lock (syncObject)
                {
                    resultSummaries.AddRange(summaries);
                }
            });
            // Ranges finish in any order, so the combined list is sorted by StartDateTime; the
            // sort is lazy and runs when Post calls ToArray.
            return resultSummaries.OrderBy(summary => summary.StartDateTime);
        }

        /// <summary>
        /// Build Odata query options for Summary
        /// </summary>
        /// <returns></returns>
        private ODataQueryOptions BuildSummaryQueryOptions()
        {
            // Bound to Summary rather than AnalogSummary, using the request's EDM model and its
            // query string.
            return new ODataQueryOptions(
                new ODataQueryContext(Request.Properties["MS_EdmModel"] as IEdmModel, typeof (Summary)),
                Request);
        }

        /// <summary>
        /// Appends Analog Summaries
        /// </summary>
        /// <param name="result">Analog summary results.</param>
        /// <param name="expand">Expand string.</param>
        /// <param name="opts">Query options of the summaries (the raw lookups take only their model).</param>
        /// <returns>Appended analog summaries</returns>
        private async Task<IEnumerable<AnalogSummary>> ExpandRawFromSummary(IEnumerable<AnalogSummary> result,
            string expand, ODataQueryOptions opts)
        {
            // Caches raw values per FQN, so several summary intervals of the same tag lead to a
            // single GetRaw call.
            var dictRaw = new Dictionary<string, IEnumerable<ProcessValue>>();
            // The raw lookups get a new GET message holding only the path, without a query string,
            // so the summary's $filter, $top or $skiptoken are not applied to raw values; only the
            // EDM model is shared.
            var options = new ODataQueryOptions(new ODataQueryContext(opts.Context.Model, typeof(ProcessValue)),
                new HttpRequestMessage(HttpMethod.Get, Request.RequestUri.GetLeftPart(UriPartial.Path)));

            foreach (var summary in result)
            {
                // A substring test on the raw expand text; the GetRaw calls run one after another,
                // in result order.
                if (expand.Contains(nameof(AnalogSummary.Raw)) && !dictRaw.ContainsKey(summary.FQN))
                {
                    dictRaw.Add(summary.FQN, await GetRaw(summary.FQN, options));
                }
            }

            // Builds new objects copying every summary field, with Raw taken from the cache or an
            // empty list when not expanded; result is enumerated again here, so its lazy
            // projection runs a second time.
            return result.Select(summary => new AnalogSummary()
            {
                FQN = summary.FQN,
                Raw = !dictRaw.ContainsKey(summary.FQN) ? new List<ProcessValue>() : dictRaw[summary.FQN],
                StartDateTime = summary.StartDateTime,
                EndDateTime = summary.EndDateTime,
                OpcQuality = summary.OpcQuality,
                PercentGood = summary.PercentGood,
                Average = summary.Average,
                Count = summary.Count,
                First = summary.First,
                FirstDateTime = summary.FirstDateTime,
                Last = summary.Last,
                LastDateTime = summary.LastDateTime,
                Integral = summary.Integral,
                MaxDateTime = summary.MaxDateTime,
                Maximum = summary.Maximum,
                MinDateTime = summary.MinDateTime,
                Minimum = summary.Minimum,
                StdDev = summary.StdDev
            });
        }

    }
}
