/*
 * Customizes how Web API OData queries are validated, applied and written out as feeds, and adds
 * DateTime helpers and query-argument holders. The two EnableQuery attributes restrict which query
 * options and operators a request may use, validate the query, and then apply $filter, $orderby
 * and the select/expand clause themselves; the tag-suggest attribute also caps results at 101.
 * ProcessODataSerializerProvider hands each entity collection to a new ProcessODataFeedSerializer.
 * That serializer picks a skip token per element type, encrypts it into a rebuilt query string,
 * and trims $top and $select to form the next-page link. GetToken must run first, because it sets
 * the count field that the link methods read.
 */
using Microsoft.Data.Edm;
using Microsoft.Data.OData;
using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.OData;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Formatter;
using System.Web.Http.OData.Formatter.Serialization;
using System.Web.Http.OData.Query;
using System.Web.Http.OData.Routing;
using System.Web.Http.Routing;
using ElleLix.Historian.OData;
using ElleLix.Historian.OData.V1.Entities;
using System.Collections.Generic;

namespace ElleLix.Historian
{
    /// <summary>
    /// Pairs a validation error message with the name of the property it concerns.
    /// </summary>
    public class EntityValidationResponse
    {
        /// <summary>
        /// Gets or sets the error message for the Validation Response.
        /// </summary>

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the PropertyName for the Validation Response.
        /// </summary>

        public string PropertyName { get; set; }
    }

    /// <summary>
    /// Query validator for Queries in Collection Controller
    /// </summary>
    public class ProcessQueryableAttribute : EnableQueryAttribute
    {
        /// <summary>
        /// $filter may not use arithmetic. Its logical operators are limited to and, or, equals and
        /// the four ordered comparisons, so ne and not are refused. The query tree may have at most
        /// 1000 nodes.
        /// </summary>
        public ProcessQueryableAttribute()
        {
            this.MaxNodeCount = 1000;
            this.AllowedArithmeticOperators = AllowedArithmeticOperators.None;
            this.AllowedFunctions = AllowedFunctions.AllFunctions;
            this.AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal | AllowedLogicalOperators.GreaterThan | AllowedLogicalOperators.GreaterThanOrEqual | AllowedLogicalOperators.LessThan | AllowedLogicalOperators.LessThanOrEqual;
            this.AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.Skip | AllowedQueryOptions.InlineCount | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken;
        }

        /// <summary>
        /// Validates twice. Validate runs first with local settings that only limit options,
        /// functions and node count. Then base.ValidateQuery checks the query again against the
        /// attribute's own settings from the constructor, which is where the operator limits are
        /// enforced. For TagExtendedProperties, the filter then has to pass the
        /// property-combination rules below.
        /// </summary>
        public override void ValidateQuery(HttpRequestMessage request, ODataQueryOptions queryOptions)
        {
            ODataValidationSettings validationSettings = new ODataValidationSettings()
            {
                AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.Skip | AllowedQueryOptions.InlineCount | AllowedQueryOptions.Format | AllowedQueryOptions.SkipToken,
                AllowedFunctions = AllowedFunctions.AllFunctions,
                MaxNodeCount = this.MaxNodeCount
            };

            queryOptions.Validate(validationSettings);

            RestrictiveFilterByQueryValidator filterByQueryValidator = null;

            // Validate only TagExtendedProperty Request Filter Query
            if (queryOptions.Filter != null && string.Equals(request.RequestUri.Segments[3], "TagExtendedProperties", StringComparison.InvariantCultureIgnoreCase))
            {
                // Matches the fourth path segment exactly. For "/api/odata/TagExtendedProperties"
                // the segments are "/", "api/", "odata/" and "TagExtendedProperties", so index 3
                // is the entity set. A trailing slash or a key segment does not match.
                filterByQueryValidator = new RestrictiveFilterByQueryValidator();
                // Must be attached before base.ValidateQuery, because QueryProperties is only read
                // after that validation pass has run through this validator.
                queryOptions.Filter.Validator = filterByQueryValidator;
            }

            base.ValidateQuery(request, queryOptions);

            // Rules for TagExtendedProperties filters. A filter naming a single property may only
            // use FQN. PropertyName needs Text or Value beside it, and Text or Value needs
            // PropertyName. For example, Value alone fails the first check, and FQN with
            // PropertyName fails the second. FQN with Value fails the third, while FQN,
            // PropertyName and Value passes.
            if (filterByQueryValidator != null && filterByQueryValidator.QueryProperties.Count > 0)
            {
                if (filterByQueryValidator.QueryProperties.Count == 1 && filterByQueryValidator.QueryProperties.FirstOrDefault() != "FQN")
                {
                    throw new Microsoft.Data.OData.ODataException("Filter with only " + filterByQueryValidator.QueryProperties.FirstOrDefault() + " is not valid");
                }
                else if (filterByQueryValidator.QueryProperties.Contains("PropertyName")
                && !filterByQueryValidator.QueryProperties.Contains("Text") && !filterByQueryValidator.QueryProperties.Contains("Value"))
                {
                    throw new Microsoft.Data.OData.ODataException("Filter with PropertyName should contain value/text property");
                }
                else if (filterByQueryValidator.QueryProperties.Contains("Value") || filterByQueryValidator.QueryProperties.Contains("Text"))
                {
                    if (!filterByQueryValidator.QueryProperties.Contains("PropertyName"))
                    {
                        throw new Microsoft.Data.OData.ODataException("Filter with value/text should contain PropertyName property");
                    }
                }
            }
        }

        /// <summary>
        /// Applies only $filter, then $orderby, and records the select/expand clause. $top, $skip
        /// and $skiptoken are not applied to the queryable here. The settings copy just the
        /// attribute's parameterization and stable-ordering flags.
        /// </summary>
        public override IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
        {
            ODataQuerySettings appliedQuerySettings = new ODataQuerySettings()
            {
                EnableConstantParameterization = this.EnableConstantParameterization,
                EnsureStableOrdering = this.EnsureStableOrdering,
            };

            // Apply the filters.
            if (queryOptions.Filter != null)
            {
                queryable = queryOptions.Filter.ApplyTo(queryable, appliedQuerySettings);
            }

            if (queryOptions.SelectExpand != null)
            {
                // The queryable is not projected, so its elements stay entity instances. The
                // clause is stored on the request so the serializer can limit the properties it
                // writes.
                queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
            }

            // Finally apply the OrderBy query.
            if (queryOptions.OrderBy != null)
            {
                // Ordering runs after filtering, so only the rows that pass the filter are sorted.
                queryable = queryOptions.OrderBy.ApplyTo(queryable, appliedQuerySettings);
            }

            return queryable;
        }
    }

    /// <summary>
    /// Query attribute for tag suggestions. It allows only and, or and equals in filters, and
    /// leaves $skip, $inlinecount and $skiptoken out of its own allowed options.
    /// </summary>
    public class TagSuggestQueryableAttribute : EnableQueryAttribute
    {
        public TagSuggestQueryableAttribute()
        {
            this.MaxNodeCount = 1000;
            this.AllowedArithmeticOperators = AllowedArithmeticOperators.None;
            this.AllowedLogicalOperators = AllowedLogicalOperators.Or | AllowedLogicalOperators.And | AllowedLogicalOperators.Equal;
            this.AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.Format;
        }

        public override void ValidateQuery(HttpRequestMessage request, ODataQueryOptions queryOptions)
        {
            // These local settings list $skip and $inlinecount. The base call that follows still
            // checks against the constructor's narrower list, so those options are refused there.
            ODataValidationSettings validationSettings = new ODataValidationSettings()
            {
                AllowedQueryOptions = AllowedQueryOptions.Filter | AllowedQueryOptions.Expand | AllowedQueryOptions.Select | AllowedQueryOptions.OrderBy | AllowedQueryOptions.Top | AllowedQueryOptions.Skip | AllowedQueryOptions.InlineCount | AllowedQueryOptions.Format,
                AllowedFunctions = AllowedFunctions.AllFunctions,
                MaxNodeCount = 1000
            };

            queryOptions.Validate(validationSettings);

            base.ValidateQuery(request, queryOptions);
        }

        public override IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
        {
            ODataQuerySettings appliedQuerySettings = new ODataQuerySettings();

            appliedQuerySettings.EnableConstantParameterization = this.EnableConstantParameterization;
            appliedQuerySettings.EnsureStableOrdering = this.EnsureStableOrdering;

            // Apply the filters.
            if (queryOptions.Filter != null)
            {
                queryable = queryOptions.Filter.ApplyTo(queryable, appliedQuerySettings);
            }

            if (queryOptions.SelectExpand != null)
            {
                queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
            }

            // Finally apply the OrderBy query.
            if (queryOptions.OrderBy != null)
            {
                queryable = queryOptions.OrderBy.ApplyTo(queryable, appliedQuerySettings);
            }

            // Limits results to 101 rows. With no $top, or with $top=500, the query is reapplied
            // with PageSize 101 and returns at most 101 rows. With $top=20, only Top is applied
            // and 20 rows come back.
            if (queryOptions.Top == null || queryOptions.Top.Value > 101)
            {
                queryable = queryOptions.ApplyTo(queryable, new ODataQuerySettings() { PageSize = 101 });
            }
            else
            {
                queryable = queryOptions.Top.ApplyTo(queryable, appliedQuerySettings);
            }

            return queryable;
        }
    }
}

namespace ElleLix.Historian.Extensions
{
    /// <summary>
    /// Serializer for Historian entity
    /// </summary>
    internal class ProcessODataEntityTypeSerializer : ODataEntityTypeSerializer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessODataEntityTypeSerializer" /> class.
        /// </summary>
        /// <param name="serializerProvider">The serializer provider.</param>
        public ProcessODataEntityTypeSerializer(ODataSerializerProvider serializerProvider)
            : base(serializerProvider)
        {
        }
    }

    /// <summary>
    /// Writes entity feeds and builds their next-page link. The provider creates a new instance for
    /// each serializer request, so count belongs to one serializer instance and is not shared with
    /// others.
    /// </summary>
    internal class ProcessODataFeedSerializer : ODataFeedSerializer
    {
        /// <summary>
        /// Default page size. It is used both to decide whether a page was full and as the offset
        /// step for on-premise tokens.
        /// </summary>
        private static readonly int PageSize = 5000;
        /// <summary>
        /// Full EDM type names, compared with the ToString of the feed's element type definition.
        /// </summary>
        private const string TAGSEARCH = "ElleLix.Historian.OData.V1.Entities.TagSearch";
        private const string TAGSUGGEST = "ElleLix.Historian.OData.V1.Entities.TagSuggest";
        private const string ANALOGSUMMARY = "ElleLix.Historian.OData.V1.Entities.AnalogSummary";
        private const string PROCESSVALUE = "ElleLix.Historian.OData.V1.Entities.ProcessValue";
        private const string STATESUMMARY = "ElleLix.Historian.OData.V1.Entities.StateSummary";
        /// <summary>
        /// Number of items in the current feed. GetToken sets it, and AdjustNextFeedLink,
        /// SetTopQueryParameter and GetSkipTokenForOnPremise read it.
        /// </summary>
        private int count = 0;

        public ProcessODataFeedSerializer(ODataSerializerProvider serializerProvider)
            : base(serializerProvider)
        {
        }

        public override Microsoft.Data.OData.ODataFeed CreateODataFeed(IEnumerable feedInstance, IEdmCollectionTypeReference feedType, System.Web.Http.OData.Formatter.Serialization.ODataSerializerContext writeContext)
        {
            Microsoft.Data.OData.ODataFeed feed = base.CreateODataFeed(feedInstance, feedType, writeContext);

            FormDataCollection formCollection = new FormDataCollection(writeContext.Request.RequestUri);

            // Runs before the link is built because it sets count. For tag suggestions it also
            // clears the next link that the base serializer may have set.
            string skipToken = this.GetToken(feedInstance, feedType, writeContext, feed);

            if (writeContext.Request.Properties.ContainsKey("MS_QueryNameValuePairs"))
            {
                // If $inlinecount is absent, FirstOrDefault yields a default pair whose Value is
                // null, so the comparison fails and no count is written. When it is "allpages",
                // the count is the size of this feed instance, found by enumerating it again.
                if ((writeContext.Request.Properties["MS_QueryNameValuePairs"] as IEnumerable<KeyValuePair<string, string>>).FirstOrDefault(t => t.Key == "$inlinecount").Value == "allpages")
                {
                    feed.Count = (feedInstance as IEnumerable<object>).Count();
                }
            }

            StringBuilder stringBuilderTemp = new StringBuilder();

            // An empty token, or "0", means no next-page link is added.
            if (!string.IsNullOrEmpty(skipToken) && skipToken != "0")
            {
                foreach (var item in formCollection)
                {
                    string key = item.Key;
                    string value = item.Value.ToString();
                    // Escapes names while keeping a leading "$". For example, "$filter" becomes
                    // "$" plus the escaped "filter".
                    if (key.Length > 0 && key[0] == '$')
                    {
                        key = "$" + Uri.EscapeDataString(key.Substring(1));
                    }
                    else
                    {
                        key = Uri.EscapeDataString(key);
                    }
                    value = Uri.EscapeDataString(value);
                    // Substring(1) drops the first character, so "$skiptoken" and "$skip" are left
                    // out. For "?$filter=x&$skip=10&$top=20" the builder holds
                    // "$filter=x&$top=20&" before the new token is added.
                    if (key.Substring(1) != "skiptoken" && key.Substring(1) != "skip")
                    {
                        stringBuilderTemp.Append(key);
                        stringBuilderTemp.Append('=');
                        stringBuilderTemp.Append(value);
                        stringBuilderTemp.Append('&');
                    }
                }

                if (!string.IsNullOrWhiteSpace(skipToken))
                {
                    // The token is passed through ODataEncryptDecryptHelper.Encrypt.
                    // GetSkipTokenForOnPremise decrypts it on the following request.
                    stringBuilderTemp.AppendFormat("$skiptoken={0}", ODataEncryptDecryptHelper.Encrypt(skipToken));
                }

                // Drops the separator left after the last copied pair when no token follows.
                if (stringBuilderTemp.ToString().EndsWith("&"))
                {
                    stringBuilderTemp = stringBuilderTemp.Remove(stringBuilderTemp.Length - 1, 1);
                }

                // Keeps the scheme, host and path of the current request and replaces only the
                // query.
                UriBuilder newUri = new UriBuilder(writeContext.Request.RequestUri)
                {
                    Query = stringBuilderTemp.ToString()
                };

                // AdjustNextFeedLink returns null when no further page should be offered.
                feed.NextPageLink = ODataControllerBase.ReplaceODataHost(writeContext.Request, this.AdjustNextFeedLink(newUri, writeContext, feedType));
            }

            return feed;
        }

        /// <summary>
        /// Adjusts the feed link for next page scenario
        /// </summary>
        /// <param name="uriBuilder">The uri builder.</param>
        /// <param name="writeContext">The write context.</param>
        private Uri AdjustNextFeedLink(UriBuilder uriBuilder, 
            ODataSerializerContext writeContext, 
            IEdmCollectionTypeReference feedType)
        {
            // Suggest and search feeds page by 101, matching the cap in
            // TagSuggestQueryableAttribute; every other type pages by 5000.
            int pageSize = PageSize;
            var elementTypeName = feedType.ElementType().Definition.ToString();
            if (elementTypeName == TAGSUGGEST || elementTypeName == TAGSEARCH)
            {
                pageSize = 101;
            }

            // For process values and summaries, the full-page check is skipped whenever the query
            // carries a skiptoken. UriBuilder.Query contains the token text, so the link goes
            // straight to the $select and $top adjustments.
            if ((elementTypeName == PROCESSVALUE ||
                elementTypeName == ANALOGSUMMARY || elementTypeName == STATESUMMARY) &&
                !string.IsNullOrEmpty(uriBuilder.Query) &&
                uriBuilder.Query.Contains("SkipToken".ToLower()))
            {
                this.SetSelectQueryParameter(uriBuilder, writeContext);
                return this.SetTopQueryParameter(uriBuilder, writeContext, pageSize);
            }

            // A feed smaller than the page size is treated as the last page. For example, 4999
            // tags gives no link, while 5000 tags keeps it.
            if (this.count == 0 || this.count < pageSize)
            {
                return null;
            }

            this.SetSelectQueryParameter(uriBuilder, writeContext);
            return this.SetTopQueryParameter(uriBuilder, writeContext, pageSize);
        }

        private void SetSelectQueryParameter(UriBuilder uriBuilder, ODataSerializerContext writeContext)
        {
            // A "select" value stored on the request properties replaces $select in the next link.
            // The rebuilt query is unescaped back into plain text.
            if (writeContext.Request.Properties.ContainsKey("select"))
            {
                var newQuery = HttpUtility.ParseQueryString(uriBuilder.Query);
                newQuery.Set("$select", writeContext.Request.Properties["select"].ToString());
                uriBuilder.Query = Uri.UnescapeDataString(newQuery.ToString());
            }
        }

        /// <summary>
        /// Sets the top query parameter.
        /// </summary>
        /// <param name="uriBuilder">The uri builder.</param>
        /// <param name="writeContext">The write context.</param>
        private Uri SetTopQueryParameter(UriBuilder uriBuilder, ODataSerializerContext writeContext, int pageSize)
        {
            // Lowers the remaining $top by one page. With $top=12000, a page size of 5000 and 5000
            // items, the link carries $top=7000. With $top=5000, or with a page smaller than the
            // page size, it returns null. A non-numeric $top makes int.Parse throw.
            var newQuery = HttpUtility.ParseQueryString(uriBuilder.Query);
            if (newQuery.AllKeys.Contains("$top"))
            {
                int top = int.Parse(newQuery["$top"]);
                if (top <= pageSize || (top > pageSize && this.count < pageSize))
                {
                    return null;
                }

                newQuery.Set("$top", (top - pageSize).ToString());
                uriBuilder.Query = Uri.UnescapeDataString(newQuery.ToString());
            }
            else if (writeContext.Request.Properties.ContainsKey("top"))
            {
                int top = Convert.ToInt32(writeContext.Request.Properties["top"]);
                if (top <= pageSize || (top > pageSize && this.count < pageSize))
                {
                    return null;
                }

                newQuery.Set("$top", (top - pageSize).ToString());
                uriBuilder.Query = Uri.UnescapeDataString(newQuery.ToString());
            }

            // With no $top from either source, the link is returned with its query unchanged.
            return uriBuilder.Uri;
        }

        /// <summary>
        /// Gets the last item in IEnumurable instance
        /// </summary>
        /// <param name="enumerator">The enumerator.</param>
        /// <returns>Last item in the collection</returns>
        private T GetLastItem<T>(IEnumerator enumerator) where T : class
        {
            // Walks the enumerator to its end to find the last element, then disposes it if it is
            // disposable. Elements wrapped by select/expand, whose type names contain
            // SelectAllAndExpand or SelectSome, are unwrapped through their Instance property. A
            // last element that is neither T nor such a wrapper yields null.
            T item = null;
            using (enumerator as IDisposable)
            {
                object obj = null;
                while (enumerator.MoveNext())
                {
                    obj = enumerator.Current;
                }

                if (obj != null)
                {
                    item = obj is T ? (T)obj : item;
                    var typeName = obj.GetType().Name;
                    if (typeName.Contains("SelectAllAndExpand") || typeName.Contains("SelectSome"))
                    {
                        item = (T)obj.GetType().GetProperty("Instance").GetValue(obj);
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// Gets the Tag Type specific token
        /// </summary>
        /// <param name="feedInstance">The IEnumerable feed instance</param>
        /// <param name="feedType">The IEdmCollectionTypeReference feedType</param>
        /// <param name="writeContext">The write context parameter</param>
        /// <param name="feed">The feed.</param>
        /// <returns>The appropriate skip token for the Tag Type</returns>
        private string GetToken(IEnumerable feedInstance,
            IEdmCollectionTypeReference feedType,
            ODataSerializerContext writeContext,
            ODataFeed feed)
        {
            // Chooses the token by element type. Tag uses the request's "SkipToken" property, then
            // an on-premise offset, then the last tag's FQN. TagGroup uses only the on-premise
            // offset. TagPropertyValue and TagProperty use the last item's Value or Name.
            // TagSearch uses the property, then the last FQN. Process values, extended properties
            // and summaries use only the request property. Any other type gets an empty token.
            string skipToken = string.Empty;
            System.Collections.IEnumerator feedInstanceEnum = feedInstance.GetEnumerator();
            var elementTypeName = feedType.ElementType().Definition.ToString();
            // Enumerates the feed once just to count it, before any last-item walk.
            this.count = (feedInstance as IEnumerable<object>).Count();
            switch (elementTypeName)
            {
                case "ElleLix.Historian.OData.V1.Entities.Tag":
                    if (writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        skipToken = writeContext.Request.Properties["SkipToken"] as string;
                    }
                    else if (ODataControllerBase.IsOnPremise)
                    {
                        skipToken = GetSkipTokenForOnPremise(writeContext);
                    }
                    else
                    {
                        Tag lastItem = this.GetLastItem<Tag>(feedInstanceEnum);
                        if (lastItem == null)
                        {
                            break;
                        }

                        skipToken = lastItem.FQN;
                    }

                    break;
                case "ElleLix.Historian.OData.V1.Entities.TagGroup":
                    if (ODataControllerBase.IsOnPremise)
                    {
                        skipToken = GetSkipTokenForOnPremise(writeContext);
                    }

                    break;
                case "ElleLix.Historian.OData.V1.Entities.TagPropertyValue":
                    TagPropertyValue tagPropertyValue = this.GetLastItem<TagPropertyValue>(feedInstanceEnum);
                    if (tagPropertyValue == null)
                    {
                        break;
                    }

                    skipToken = tagPropertyValue.Value;
                    break;
                case "ElleLix.Historian.OData.V1.Entities.TagProperty":
                    TagProperty tagProperty = this.GetLastItem<TagProperty>(feedInstanceEnum);
                    if (tagProperty == null)
                    {
                        break;
                    }

                    skipToken = tagProperty.Name;
                    break;
                case "ElleLix.Historian.OData.V1.Entities.ProcessValue":
                    if (writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        skipToken = writeContext.Request.Properties["SkipToken"] as string;
                    }

                    break;
                case "ElleLix.Historian.OData.V1.Entities.TagExtendedProperty":
                    if (writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        skipToken = writeContext.Request.Properties["SkipToken"] as string;
                    }

                    break;
                case TAGSEARCH:
                    if (writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        skipToken = writeContext.Request.Properties["SkipToken"] as string;
                    }
                    else
                    {
                        TagSearch tagSearch = this.GetLastItem<TagSearch>(feedInstanceEnum);
                        if (tagSearch == null)
                        {
                            break;
                        }

                        skipToken = tagSearch.FQN;
                    }

                    break;
                case TAGSUGGEST:
                    // Suggestions never page. The base feed's link is cleared, and the empty token
                    // stops CreateODataFeed from adding a new one.
                    feed.NextPageLink = null;
                    break;
                case ANALOGSUMMARY:
                    if (writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        skipToken = writeContext.Request.Properties["SkipToken"] as string;
                    }

                    break;
                case STATESUMMARY:
                    if (writeContext.Request.Properties.ContainsKey("SkipToken"))
                    {
                        skipToken = writeContext.Request.Properties["SkipToken"] as string;
                    }

                    break;
                default:
                    skipToken = string.Empty;
                    break;
            }
            return skipToken;
        }

        /// <summary>
        /// Builds an offset token. The offset is the item count if $top is given, otherwise
        /// PageSize, plus $skip, plus the decrypted previous token. With no options the first token
        /// is "5000", and the request carrying it gets "10000". With $top=200, 200 items and
        /// $skip=50 the token is "250".
        /// </summary>
        private string GetSkipTokenForOnPremise(ODataSerializerContext writeContext)
        {
            var queries = HttpUtility.ParseQueryString(writeContext.Request.RequestUri.Query);

            int offsetCount = 0;

            if (queries.AllKeys.Contains("$top"))
            {
                offsetCount += this.count;
            }
            else
            {
                offsetCount += PageSize;
            }

            if (queries.AllKeys.Contains("$skip"))
            {
                offsetCount += int.Parse(queries["$skip"]);
            }

            if (queries.AllKeys.Contains("$skiptoken"))
            {
                // Query-string decoding reads '+' as a space, so spaces are turned back into plus
                // signs before decrypting. A value that does not parse as an integer throws.
                offsetCount += int.Parse(ODataEncryptDecryptHelper.Decrypt(queries["$skiptoken"].Replace(" ", "+")));
            }

            return offsetCount.ToString();
        }
    }

    /// <summary>
    /// Extends DefaultODataSerializerProvider to return Historian Entity Type Serializer
    /// </summary>
    public class ProcessODataSerializerProvider : DefaultODataSerializerProvider
    {
        /// <summary>
        /// Gets the Edm type serializer.
        /// </summary>
        /// <param name="edmType">Type of the edm.</param>
        public override ODataEdmTypeSerializer GetEdmTypeSerializer(IEdmTypeReference edmType)
        {
            // Each entity collection gets a new feed serializer, so its count field starts fresh.
            // A single entity gets the entity serializer, which adds no behavior to its base. All
            // other types use the default serializers.
            if (edmType.TypeKind() == EdmTypeKind.Collection && edmType.AsCollection().ElementType().IsEntity())

            {
                return new ProcessODataFeedSerializer(this);
            }
            if (edmType.TypeKind() == EdmTypeKind.Entity)
            {
                return new ProcessODataEntityTypeSerializer(this);
            }

            return base.GetEdmTypeSerializer(edmType);
        }
    }
}

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Extension methods for DateTime
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Gets  date with StartOfDay
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Date</returns>
        public static DateTime StartOfDay(this DateTime value)
        {
            // Midnight at the start of the same day, keeping the Kind.
            return value.Date;
        }

        /// <summary>
        /// Gets date with EndOfDay
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Date</returns>
        public static DateTime EndOfDay(this DateTime value)
        {
            // Adds one day to the value itself rather than to its midnight. For example, 10:30
            // gives 10:30 on the next day, and only a midnight input gives the next midnight.
            return value.AddDays(1);
        }

        /// <summary>
        /// Gets date with WeekDown
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Date</returns>
        public static DateTime WeekDown(this DateTime value)
        {
            // Seven days back plus one tick. The window from this value up to the original value
            // then covers one week without touching the earlier boundary instant.
            return value.AddDays(-7).AddTicks(1);
        }

        /// <summary>
        /// Gets date with DayDown
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Date</returns>
        public static DateTime DayDown(this DateTime value)
        {
            // One day back plus one tick, giving a day-long window that excludes its earlier
            // boundary.
            return value.AddDays(-1).AddTicks(1);
        }

        public static DateTime HourDown(this DateTime value)
        {
            // One hour back plus one tick, the hourly form of DayDown.
            return value.AddHours(-1).AddTicks(1);
        }

        /// <summary>
        /// round date time up to the set timespan
        /// </summary>
        public static DateTime RoundUp(this DateTime value, TimeSpan d)
        {
            // Adds the ticks needed to reach the next multiple of d, with an outer modulo so exact
            // multiples stay unchanged. For d of 15 minutes, 10:07 gives 10:15 and 10:15 stays
            // 10:15. d must be positive, since zero ticks divides by zero. The result has
            // DateTimeKind.Unspecified.
            var delta = (d.Ticks - (value.Ticks % d.Ticks)) % d.Ticks;
            return new DateTime(value.Ticks + delta);
        }

        public static bool InRange(this DateTime dateToCheck, DateTime startDate, DateTime endDate)
        {
            // Half-open range that includes startDate and excludes endDate.
            return dateToCheck >= startDate && dateToCheck < endDate;
        }

        public static DateTime RounfOffToMilliseconds(this DateTime date)
        {
            // Drops ticks below one millisecond while keeping the Kind. For example, a time with
            // 123.4567 ms becomes 123 ms.
            return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, date.Millisecond, date.Kind);
        }
    }

    /// <summary>
    /// Contains filter settings for a given query options
    /// </summary>
    public class ProcessFilterClause
    {
        /// <summary>
        /// One comparison from a filter, pairing a property name and value with a
        /// HistorianComparisionType.
        /// </summary>
        public HistorianComparisionType ComparisonType { get; set; }

        public string PropertyName { get; set; }

        public object PropertyValue { get; set; }
    }

    /// <summary>
    /// Historian Value Query Args 
    /// </summary>
    public class ProcessValueQueryArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessValueQueryArgs" /> class.
        /// </summary>
        public ProcessValueQueryArgs()
        {
            // Defaults to the last 60 minutes in UTC, ascending, with no skip. The two UtcNow
            // reads are taken separately. ProcessValueCount receives int.MaxValue, which is
            // 2147483647, not uint.MaxValue.
            EndDateTime = DateTime.UtcNow;
            StartDateTime = DateTime.UtcNow.AddMinutes(-60);
            ProcessValueCount = int.MaxValue;
            ProcessValueOrder = HistorianPVOrder.Ascending;
            SkipCount = 0;
        }

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        public DateTime EndDateTime { get; set; }

        /// <summary>
        /// Gets or sets the numeric value that specifies the number of process values to return.
        /// </summary>
        public uint ProcessValueCount { get; set; }

        /// <summary>
        /// Gets or sets the process value order.
        /// </summary>
        public HistorianPVOrder ProcessValueOrder { get; set; }

        /// <summary>
        /// Gets or sets the numeric value that specifies the number of process values to skip.
        /// </summary>
        public uint SkipCount { get; set; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        public DateTime StartDateTime { get; set; }
    }
}
