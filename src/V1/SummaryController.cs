/*
 * Serves the Summary OData entity set. The collection GET, keyed GET and POST build a summary
 * query, run it against a per-user summary repository and map the results to Summary entities.
 * When $expand is given, Raw process values are attached. GetRaw serves the Raw navigation
 * property and pages process values through an encrypted skip token that maps to a cached
 * continuation token. GetRaw is also reused by CreateLink, the expand helper and the
 * single-property accessors. Every query path checks authorization first, starts a 30 second
 * cancellation timer and a stopwatch, and routes failures through the common exception handler.
 */
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.ModelValidators;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Historian.Repositories;
using ElleLix.Tracing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using System.Web.Http.OData;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;
using System.Web.Http.OData.Routing;
using System.Web.Http.Results;
using FromUriAttribute = System.Web.Http.FromUriAttribute;

namespace ElleLix.Historian.OData.V1
{
    public class SummaryController : ODataControllerBase
    {
        /// <summary>
        /// Registers the two statistics complex types and the Summary entity set. Each HasKey call
        /// adds a key property, so the key is FQN, StartDateTime and EndDateTime together. Raw is
        /// declared as a collection navigation, and the set, the FQN property name and the Raw name
        /// are then handed to BuildNavigationLink.
        /// </summary>
        public static void ConfigureEntity(ODataModelBuilder modelBuilder)
        {
            modelBuilder.ComplexType<AnalogStatistics>();
            modelBuilder.ComplexType<StateStatistics>();
            var summary = modelBuilder.EntitySet<Summary>("Summary");
            var entityMap = summary.EntityType;
            entityMap.HasKey((Summary summaryValue) => summaryValue.FQN);
            entityMap.HasKey((Summary summaryValue) => summaryValue.StartDateTime);
            entityMap.HasKey((Summary summaryValue) => summaryValue.EndDateTime);
            entityMap.HasMany(summaryValue => summaryValue.Raw);                     //Enable $Ref on "Raw" navigation property
            var navProp = new[] { "Raw" };
            BuildNavigationLink(summary, "FQN", navProp);
        }

        /// <summary>
        /// Answers link requests for a summary. Each raw process value of the keyed summary becomes
        /// a URL. For example, key A.B with navigationProperty Raw and a value whose FQN is A.B
        /// gives base/Historian/v1/Summary('A.B')/Raw('A.B').
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Format)]
        [AcceptVerbs("GET")]
        public async Task<IEnumerable<string>> CreateLink([FromODataUri] string key, string navigationProperty, ODataQueryOptions opts)
        {
            // The incoming options are typed for Summary. GetRaw needs options built against
            // ProcessValue on the same request, so that its filter and paging options parse
            // against raw values.
            var odataOps = new ODataQueryOptions(new ODataQueryContext(opts.Context.Model, typeof(ProcessValue)), Request);

            var baseUrl = GetBaseUrl();
            var url = baseUrl + "/Historian/v1/Summary('{0}')/" + navigationProperty + "('{1}')";

            // GetRaw is awaited once here, while the Select is lazy and formats each URL only when
            // the result is enumerated.
            return (await GetRaw(key, odataOps)).Select(value => string.Format(url, key, value.FQN));
        }
        #region summary get methods

        /// <summary>
        /// Collection GET. A $filter is required; the filter and options are turned into a summary
        /// query, and Raw is expanded only when $expand text is present.
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Format,
            AllowedLogicalOperators = AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThanOrEqual | AllowedLogicalOperators.GreaterThan | AllowedLogicalOperators.LessThan | AllowedLogicalOperators.Equal | AllowedLogicalOperators.And | AllowedLogicalOperators.Or,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<Summary>> Get(ODataQueryOptions opts)
        {
            // The token fires after 30 seconds or is cancelled in finally, whichever comes first.
            // Because query.QueryTimeout is set to 0 below, this token is the bound on the
            // repository call.
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }
                var existingFilterQueryOption = opts.Filter;
                // Holds the raw $expand text, or empty when no $select or $expand was sent.
                // Non-empty text sends the results through ExpandRawFromSummary.
                string queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;
                if (existingFilterQueryOption == null)
                {
                    // A request without $filter is answered with 204 instead of running an
                    // unbounded summary query. This exception also passes through the catch block
                    // and CommonExceptionHandler.
                    throw new HttpResponseException(HttpStatusCode.NoContent);
                }

                var query = QueryHelper.BuildSummaryQuery(Request, existingFilterQueryOption, opts);

                var repository = await RepositoryFactory.GetSummaryRepositoryAsync(User);

                if (repository == null)
                {
                    // When no summary repository exists for the user, the result is empty rather
                    // than an error.
                    return new Summary[0];
                }

                //Setting the timeout as infinite for OData
                query.QueryTimeout = 0;

                var summaryValues = await repository.GetValues(cancellationTokenSource.Token, query);

                // Stores the repository's license-violation flag on the request so it is available
                // after this method returns.
                Request.Properties.Add("LicenseViolation", summaryValues.LicenseViolation);

                // This is a lazy projection. ExpandRawFromSummary enumerates it once in its loop
                // and again in its Select, so FromModel runs per pass.
                var summaries = summaryValues.Select(Summary.FromModel);
                Summary[] fetchRaws;
                //If raw is present in $expand then fetch the values for raw and construct during response
                if (string.IsNullOrEmpty(queryExpand))
                {
                    fetchRaws = summaries.ToArray();
                }
                else
                {
                    fetchRaws = (await this.ExpandRawFromSummary(summaries, queryExpand, opts)).ToArray();
                }

                return fetchRaws;
            }
            catch (Exception ex)
            {
                //Throw an Http exception for OData
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving summary values");
            }
            finally
            {
                // Cancelling here ends the 30 second timer once the request is done, whether it
                // succeeded or threw.
                cancellationTokenSource.Cancel();
                stopWatch.Stop();
                ElleLixEventSource.Log.Trace("Summary values retrieval took " + stopWatch.ElapsedMilliseconds + " milliseconds.");
            }
        }

        /// <summary>
        /// Keyed GET. The key becomes an FQN equality filter, so unlike the collection GET no
        /// $filter is required; any $filter given is combined with it.
        /// </summary>
        [EnableQuery(AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.Format,
            AllowedLogicalOperators = AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThanOrEqual | AllowedLogicalOperators.GreaterThan | AllowedLogicalOperators.LessThan | AllowedLogicalOperators.Equal | AllowedLogicalOperators.And | AllowedLogicalOperators.Or,
            AllowedArithmeticOperators = AllowedArithmeticOperators.None, MaxNodeCount = 1000)]
        public async Task<IEnumerable<Summary>> Get([FromODataUri] string key, ODataQueryOptions opts)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                // The decoded key is escaped and placed in a quoted literal. With key Area1.Temp
                // and $filter Value gt 5, the effective filter is FQN eq 'Area1.Temp' and (Value
                // gt 5). The parentheses keep an or in the user filter inside the FQN condition.
                var fqnFilter = "FQN eq '" + DecodeKeyValue(key).EscapeODataFilter() + "'";
                var effectiveQuery = opts.Filter == null ? fqnFilter : fqnFilter + " and (" + opts.Filter.RawValue + ")";

                string queryExpand = opts.SelectExpand != null ? opts.SelectExpand.RawExpand : string.Empty;

                // A new FilterQueryOption parsed from the combined text is used in place of the
                // request's own filter.
                var query = QueryHelper.BuildSummaryQuery(Request, new FilterQueryOption(effectiveQuery, opts.Context), opts);

                var repository = await RepositoryFactory.GetSummaryRepositoryAsync(User);
                if (repository == null)
                {
                    return new Summary[0];
                }

                //Setting the timeout as infinite for OData
                query.QueryTimeout = 0;

                var summaryValues = await repository.GetValues(cancellationTokenSource.Token, query);

                Request.Properties.Add("LicenseViolation", summaryValues.LicenseViolation);

                var summaries = summaryValues.Select(Summary.FromModel);
                Summary[] fetchRaws;
                //If raw is present in $expand then fetch the values for raw and construct during response
                if (string.IsNullOrEmpty(queryExpand))
                {
                    fetchRaws = summaries.ToArray();
                }
                else
                {
                    fetchRaws = (await this.ExpandRawFromSummary(summaries, queryExpand, opts)).ToArray();
                }

                return fetchRaws;
            }
            catch (Exception ex)
            {
                //Throw an Http exception for OData
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving summary values");
            }
            finally
            {
                cancellationTokenSource.Cancel();
                stopWatch.Stop();
                ElleLixEventSource.Log.Trace("Summary values retrieval took " + stopWatch.ElapsedMilliseconds + " milliseconds.");
            }
        }

        /// <summary>
        /// Serves Summary(key)/Raw. It either resumes a paged query from a skip token or builds a
        /// new process value query filtered on the key's FQN. It then applies $top, $skip and the
        /// other user options, runs the query, and keeps any continuation token for the next page.
        /// </summary>
        [ProcessQueryable]
        public async Task<IEnumerable<ProcessValue>> GetRaw([FromODataUri] string key, ODataQueryOptions opts)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // Recorded before the authorization check, so rejected requests are counted too; their
            // elapsed time is recorded in finally.
            HistorianPerformanceCounter.RecordProcessValueRetrievalRequest();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }

                Dictionary<string, object> parsedSkipToken = null;
                Models.HistorianQueryParameter query = null;
                ISkipTokenCache cacheService = CacheFactory.GetSkipTokenCache();
                // Spaces are turned back into '+' before decrypting, restoring characters that
                // query-string decoding turns into spaces. With no $skiptoken, skipTokenId is null
                // and a new query is built.
                string skipTokenId = string.IsNullOrWhiteSpace(opts.RawValues.SkipToken) ? null : ODataEncryptDecryptHelper.Decrypt(opts.RawValues.SkipToken.Replace(" ", "+"));
                if (!string.IsNullOrEmpty(skipTokenId))
                {
                    string skipToken;
                    // A decrypted value without '|' is a cache id whose stored token is looked up.
                    // A value containing '|' is used directly as the token, leaving no id to
                    // reuse.
                    if (!skipTokenId.Contains("|"))
                    {
                        skipToken = cacheService.RetrieveSkipToken(skipTokenId);
                        if (string.IsNullOrEmpty(skipToken))
                        {
                            // When the cache has nothing for the id, a fresh id is made for
                            // storing the next token. The empty skipToken still reaches
                            // ParseSkipToken below.
                            skipTokenId = Guid.NewGuid().ToString();
                        }
                    }
                    else
                    {
                        skipToken = skipTokenId;
                        skipTokenId = null;
                    }

                    parsedSkipToken = QueryHelper.ParseSkipToken(skipToken);

                    // A token that fails to parse is traced and answered with an empty page rather
                    // than an error.
                    if (parsedSkipToken == null)
                    {
                        ElleLixEventSource.Log.Trace("Skip token tampered");
                        return new ProcessValue[0];
                    }

                    // Resuming reuses the query parameters carried in the token, so this request's
                    // key and $filter are not applied on this path.
                    query = parsedSkipToken["HistorianQueryParam"] as Models.HistorianQueryParameter;
                }
                else
                {
                    var fqnFilter = "FQN eq '" + DecodeKeyValue(key).EscapeODataFilter() + "'";
                    var effectiveQuery = opts.Filter == null ? fqnFilter : fqnFilter + " and (" + opts.Filter.RawValue + ")";

                    query = QueryHelper.BuildQuery(Request, new FilterQueryOption(effectiveQuery, opts.Context));
                }

                // Top and skip come from the current request on both paths, replacing any values
                // in a resumed query.
                query.Top = CommonUtil.PreValidateTop(opts);
                query.Skip = CommonUtil.PreValidateSkip(opts);
                QueryHelper.SetUserQueryOptions(opts, query);

                var repository = await RepositoryFactory.GetProcessValueRepositoryAsync(User);

                if (repository == null)
                {
                    return new List<ProcessValue>();
                }

                //Setting the timeout as infinite for OData
                query.QueryTimeout = 0;
                // The parsed token, null on a first page, is passed so the repository can continue
                // where the previous page stopped.
                var values = await repository.GetValues(cancellationTokenSource.Token, query, parsedSkipToken);

                // The indexer is used because several GetRaw calls can share one request, as in
                // ExpandRawFromSummary and CreateLink; Add would fail on the second call.
                Request.Properties["LicenseViolation"] = values.LicenseViolation;
                // A returned token means more rows remain. It is stored under the reused id or a
                // new one, and that id is put in Request.Properties. Without a token, the entry
                // for skipTokenId is removed; on a first page or a direct token, skipTokenId is
                // null here.
                if (!string.IsNullOrEmpty(values.SkipToken))
                {
                    if (skipTokenId == null)
                    {
                        skipTokenId = Guid.NewGuid().ToString();
                    }

                    cacheService.StoreSkipToken(skipTokenId, values.SkipToken);
                    Request.Properties["SkipToken"] = skipTokenId;
                }
                else
                {
                    cacheService.RemoveSkipToken(skipTokenId);
                }

                // ToArray converts every value now, inside the try, so conversion errors go
                // through the common exception handler.
                return values.AsEnumerable().Select(v => ProcessValue.FromModel(v, query)).ToArray();
            }
            catch (Exception ex)
            {
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving process values from Summary.GetRaw");
            }
            finally
            {
                cancellationTokenSource.Cancel();
                stopWatch.Stop();
                HistorianPerformanceCounter.RecordProcessValueRetrievalTime(stopWatch.Elapsed);
            }
        }
        #endregion

        #region summary post methods

        /// <summary>
        /// POST. The validated body is turned into a summary query. A null repository or a null
        /// result gives an empty array. An optional Select text narrows the returned properties.
        /// </summary>
        [ValidateModel("ElleLix.Historian.OData.ModelValidators.DataQueryParameterValidator")]
        public async Task<IEnumerable<Summary>> Post([FromBody] DataQueryParameter dataQueryParameter)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(30000);
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                if (!IsUserAuthorized())
                {
                    throw new HttpResponseException(HttpStatusCode.Unauthorized);
                }
                var query = QueryHelper.BuildSummaryQuery(dataQueryParameter);

                var repository = await RepositoryFactory.GetSummaryRepositoryAsync(User);

                if (repository == null)
                {
                    return new Summary[0];
                }

                //Setting the timeout as infinite for OData
                query.QueryTimeout = 0;
                var summaryValues = await repository.GetValues(cancellationTokenSource.Token, query);

                if (summaryValues == null)
                {
                    return new Summary[0];
                }

                Request.Properties.Add("LicenseViolation", summaryValues.LicenseViolation);

                if (!string.IsNullOrWhiteSpace(dataQueryParameter.Select))
                {
                    // The Select text is parsed against the Summary type of the request's EDM
                    // model. The resulting SelectExpandClause is set on the request's OData
                    // properties, so response serialization applies the selection.
                    var odatacontext = new ODataQueryContext(Request.ODataProperties().Model, typeof(Summary));
                    // Expand is passed as an empty string, so only a projection of Summary
                    // properties is built.
                    var selectExpandOption = new SelectExpandQueryOption(dataQueryParameter.Select, string.Empty, odatacontext);
                    Request.ODataProperties().SelectExpandClause = selectExpandOption.SelectExpandClause;
                    Request.Properties.Add("select", dataQueryParameter.Select);
                }

                return summaryValues.Select(summaryValue => Summary.FromModel(summaryValue)).ToArray();
            }
            catch (Exception ex)
            {
                //Throw an Http exception for OData
                throw CommonUtil.CommonExceptionHandler(ex, "Error retrieving summary values");
            }
            finally
            {
                cancellationTokenSource.Cancel();
                stopWatch.Stop();
                ElleLixEventSource.Log.Trace("Summary values retrieval took " + stopWatch.ElapsedMilliseconds + " milliseconds.");
            }
        }
        #endregion

        #region Summary single element methods

        /// <summary>
        /// Runs the keyed GET with Summary options parsed from this request, and returns the FQN of
        /// the first summary or 404 when there is none.
        /// </summary>
        public async Task<IHttpActionResult> GetFQN([FromODataUri] string key)
        {
            var opts = this.BuildSummaryQueryOptions();

            var summary = (await this.Get(key, opts)).FirstOrDefault();

            return summary == null ? (IHttpActionResult)this.NotFound() : this.Ok(summary.FQN);
        }

        /// <summary>
        /// Runs GetRaw for the key and returns the DateTime of the first process value, or 404 when
        /// GetRaw returns nothing.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueDateTime([FromODataUri] string key)
        {
            var opts = this.BuildProcessValueQueryOptions();

            var processValues = await this.GetRaw(key, opts);

            return processValues.Any() ? this.Ok(processValues.First().DateTime) : (IHttpActionResult)this.NotFound();
        }

        /// <summary>
        /// Runs GetRaw for the key and returns the FQN of the first process value, or 404 when
        /// GetRaw returns nothing.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueFQN([FromODataUri] string key)
        {
            var opts = this.BuildProcessValueQueryOptions();

            var processValues = await this.GetRaw(key, opts);

            return processValues.Any() ? this.Ok(processValues.First().FQN) : (IHttpActionResult)this.NotFound();
        }

        /// <summary>
        /// Returns the OpcQuality of the first raw value for the key, or 404 when there are none.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueOpcQuality([FromODataUri] string key)
        {
            var opts = this.BuildProcessValueQueryOptions();

            var processValues = await this.GetRaw(key, opts);

            return processValues.Any() ? this.Ok(processValues.First().OpcQuality) : (IHttpActionResult)this.NotFound();
        }

        /// <summary>
        /// Returns the Text of the first raw value for the key, or 404 when there are none.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueText([FromODataUri] string key)
        {
            var opts = this.BuildProcessValueQueryOptions();

            var processValues = await this.GetRaw(key, opts);

            return processValues.Any() ? this.Ok(processValues.First().Text) : (IHttpActionResult)this.NotFound();
        }

        /// <summary>
        /// Returns the Value of the first raw value for the key, or 404 when there are none.
        /// </summary>
        public async Task<IHttpActionResult> GetProcessValueValue([FromODataUri] string key)
        {
            var opts = this.BuildProcessValueQueryOptions();

            var processValues = await this.GetRaw(key, opts);

            return processValues.Any() ? this.Ok(processValues.First().Value) : (IHttpActionResult)this.NotFound();
        }
        /// <summary>
        /// Builds ProcessValue options over this request, using the EDM model stored under
        /// MS_EdmModel. The query string of the current request is parsed against ProcessValue.
        /// </summary>
        private ODataQueryOptions BuildProcessValueQueryOptions()
        {
            return new ODataQueryOptions(new ODataQueryContext(this.Request.Properties["MS_EdmModel"] as Microsoft.Data.Edm.IEdmModel, typeof(ProcessValue)), this.Request);
        }
        /// <summary>
        /// Builds options of the same kind as the method above, but typed for Summary, for use with
        /// the keyed GET.
        /// </summary>
        private ODataQueryOptions BuildSummaryQueryOptions()
        {
            return new ODataQueryOptions(new ODataQueryContext(this.Request.Properties["MS_EdmModel"] as Microsoft.Data.Edm.IEdmModel, typeof(Summary)), this.Request);
        }

        //splitting expand from summary
        private async Task<IEnumerable<Summary>> ExpandRawFromSummary(IEnumerable<Summary> result, string expand, ODataQueryOptions opts)
        {
            // Raw values are cached per FQN, so summaries for several time ranges of one FQN cause
            // a single GetRaw call.
            Dictionary<string, IEnumerable<ProcessValue>> dictRaw = new Dictionary<string, IEnumerable<ProcessValue>>();

            // These options wrap a new GET request for the path only, with no query string. The
            // caller's $filter, $top and $expand therefore do not limit the raw values, while
            // GetRaw still uses this.Request for everything else.
            var options = new ODataQueryOptions(new ODataQueryContext(opts.Context.Model, typeof(ProcessValue)),
                new HttpRequestMessage(HttpMethod.Get, this.Request.RequestUri.GetLeftPart(UriPartial.Path)));

            foreach(Summary s in result)
            {
                // The expand text is matched by substring, so any $expand mentioning Raw fetches
                // raw values. Otherwise every summary gets an empty Raw list.
                if(expand.Contains("Raw") && !dictRaw.ContainsKey(s.FQN))
                {
                    // The awaits run one after another: one GetRaw call per distinct FQN, each
                    // with its own 30 second timer.
                    dictRaw.Add(s.FQN, await GetRaw(s.FQN, options));
                }
            }

            // Builds new Summary objects that copy each field and attach the Raw values. The
            // result is lazy and is materialized by the caller's ToArray.
            return result.Select(summary => new Summary()
            {
                FQN = summary.FQN,
                Raw = dictRaw.ContainsKey(summary.FQN) == true ? dictRaw[summary.FQN] : new List<ProcessValue>(),
                StartDateTime = summary.StartDateTime,
                EndDateTime = summary.EndDateTime,
                OpcQuality = summary.OpcQuality,
                PercentGood = summary.PercentGood,
                Analog = summary.Analog,
                Split = summary.Split,
                Contained = summary.Contained
            });
        }

        #endregion

    }
}
