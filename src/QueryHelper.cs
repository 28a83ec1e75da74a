/*
 * Turns incoming HTTP requests for the historian service into query objects:
 * HistorianQueryParameter, SummaryQueryParameter, ProcessValueQueryArgs, and the tag search and
 * suggest parameter types. There are two inputs. A "sql" query-string value holds a T-SQL SELECT,
 * which the ScriptDom parser reads; its WHERE clause is rewritten as OData filter text and its TOP
 * and column list are pulled out. An OData filter tree is walked with explicit stacks to gather
 * FQN tags and time bounds. A second path flattens and/or/not trees into a dictionary of
 * AND-groups joined by OR, applying De Morgan's rules for negation. Skip tokens, either JSON or
 * pipe-delimited, are decoded back into continuation state. The class has no fields, so every
 * method works only on the objects passed to it.
 */
using ElleLix.Historian.Models;
using ElleLix.Historian.OData.Extensions;
using ElleLix.Historian.OData.Helpers;
using ElleLix.Historian.OData.Properties;
using ElleLix.Historian.OData.V1.Entities;
using ElleLix.Tracing;
using Microsoft.Data.OData;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;
using Microsoft.Data.Schema.ScriptDom;
using Microsoft.Data.Schema.ScriptDom.Sql;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;
using TimeZoneConverter;

namespace ElleLix.Historian.OData
{
    /// <summary>
    ///  Helper methods for building historian queries.
    /// </summary>
    public static class QueryHelper
    {
        #region public methods

        /// <summary>
        /// Process SQL Binary Expression.
        /// </summary>
        /// <param name="binaryexp">Binary Expression for SQL.</param>
        /// <param name="query">Historian Query Object.</param>
        /// <returns>Odata filter stirng.</returns>
        public static string ProcessSQLBinaryExpression(BinaryExpression binaryexp, ref HistorianQueryParameter query)
        {
            StringBuilder filterstring = new StringBuilder();
            // Both operands are resolved before anything is appended. When an operand is itself a
            // BinaryExpression, GetFirstExpression and GetSecondExpression call back into this
            // method, so an AND/OR tree is flattened depth-first into text. Any query-option
            // assignment found anywhere in the tree is written onto query along the way.
            String firstexpression = GetFirstExpression(binaryexp, ref query);
            String secondexpression = GetSecondExpression(binaryexp, ref query);

            // The cast is " datetimeoffset" when either side is the bare text "datetime" in any
            // case, and a single space otherwise. For WHERE DateTime >= 'T' the general branch
            // below emits "DateTime ge datetimeoffset'T' ", where 'T' is the literal's token text
            // as returned by SQLParser.GetNodeTokenText.
            string cast = GetExpressionCast(firstexpression, secondexpression);

            // This branch covers a column named DateTime written on the right, as in 'T' <
            // DateTime. Here the cast goes in front of the left operand, giving "
            // datetimeoffset'T' lt DateTime ".
            if (secondexpression.ToLower() == "datetime")
            {
                filterstring.Append(cast);
                filterstring.Append(firstexpression);
                filterstring.Append(' ');
                filterstring.Append(ToODataOperator(binaryexp.BinaryExpressionType));
                filterstring.Append(' ');
                filterstring.Append(secondexpression);
                filterstring.Append(' ');
            }
            else if (firstexpression.ToLower() == "retrievalmode"
                || firstexpression.ToLower() == "resolution"
                || firstexpression.ToLower() == "timedeadband"
                || firstexpression.ToLower() == "valuedeadband"
                || firstexpression.ToLower() == "qualityrule"
                || firstexpression.ToLower() == "interpolationtype"
                || firstexpression.ToLower() == "version"
                || firstexpression.ToLower() == "option")
            {
                // A predicate whose left side names one of the listed retrieval settings is not a
                // filter. Its value is stored on query and nothing is appended, so this call
                // returns an empty string. The parent level then takes one of the single-operand
                // branches below and drops the joining operator. For example, FQN = 'a' AND
                // RetrievalMode = 'Cyclic' yields just "FQN eq 'a' ".
                ProcessQueryOption(query, firstexpression, secondexpression);
            }
            else if (!string.IsNullOrWhiteSpace(secondexpression) && !string.IsNullOrWhiteSpace(firstexpression))
            {
                // General case: left text, a space, the OData operator, the cast (a space or "
                // datetimeoffset"), the right text, and a trailing space. The leaf FQN = 'a' gives
                // "FQN eq 'a' ". An AND over two such leaves gives "FQN eq 'a'  and  FQN eq 'b' ";
                // the doubled spaces come from the trailing space of each child.
                filterstring.Append(firstexpression);
                filterstring.Append(' ');
                filterstring.Append(ToODataOperator(binaryexp.BinaryExpressionType));
                filterstring.Append(cast);
                filterstring.Append(secondexpression);
                filterstring.Append(' ');
            }
            else if (!string.IsNullOrWhiteSpace(firstexpression))
            {
                // Only the left side has text, usually because the right side was consumed as a
                // query option. The left side passes through alone and the operator is dropped.
                filterstring.Append(firstexpression);
            }
            else if (!string.IsNullOrWhiteSpace(secondexpression))
            {
                // Mirror of the previous case: only the right side has text, so it passes through
                // and the operator is dropped.
                filterstring.Append(secondexpression);
            }

            return filterstring.ToString();
        }

        /// <summary>
        /// Process SQL Binary Expression.
        /// </summary>
        /// <param name="binaryexp">Binary Expression.</param>
        /// <param name="query">Historian Query Object.</param>
        /// <returns>Fliter string for Odata.</returns>
        public static string ProcessSQLBinaryExpressionV2(BinaryExpression binaryexp, ref HistorianQueryParameter query)
        {
            // Same walk as ProcessSQLBinaryExpression, with three differences. It recurses through
            // the V2 helpers. The cast is always a single space, so no datetimeoffset prefix is
            // written. "version" is absent from the option list, so a Version predicate stays in
            // the filter text instead of setting query.Version.
            StringBuilder filterstring = new StringBuilder();
            String firstexpression = GetFirstExpressionV2(binaryexp, ref query);
            String secondexpression = GetSecondExpressionV2(binaryexp, ref query);

            // The cast stays a single space in every branch, so DateTime literals are written
            // without a type prefix.
            string cast = " ";

            if (secondexpression.ToLower() == "datetime")
            {
                filterstring.Append(cast);
                filterstring.Append(firstexpression);
                filterstring.Append(' ');
                filterstring.Append(ToODataOperator(binaryexp.BinaryExpressionType));
                filterstring.Append(' ');

                // Surrounding single quotes are removed from the right operand only when the left
                // operand is the DateTime column. Any other right operand is copied as it is.
                if (firstexpression.ToUpperInvariant() == "DATETIME")
                {
                    filterstring.Append(secondexpression.Trim('\''));
                }
                else
                {
                    filterstring.Append(secondexpression);
                }

                filterstring.Append(' ');
            }
            else if (firstexpression.ToLower() == "retrievalmode"
                || firstexpression.ToLower() == "resolution"
                || firstexpression.ToLower() == "timedeadband"
                || firstexpression.ToLower() == "valuedeadband"
                || firstexpression.ToLower() == "qualityrule"
                || firstexpression.ToLower() == "interpolationtype"
                || firstexpression.ToLower() == "option")
            {
                ProcessQueryOption(query, firstexpression, secondexpression);
            }
            else if (!string.IsNullOrWhiteSpace(secondexpression) && !string.IsNullOrWhiteSpace(firstexpression))
            {
                filterstring.Append(firstexpression);
                filterstring.Append(' ');
                filterstring.Append(ToODataOperator(binaryexp.BinaryExpressionType));
                filterstring.Append(cast);

                // For DateTime >= 'T' this branch produces "DateTime ge T ": the quotes are
                // trimmed so the value lands unquoted, whereas other comparisons such as FQN = 'a'
                // keep their quotes.
                if (firstexpression.ToUpperInvariant() == "DATETIME")
                {
                    filterstring.Append(secondexpression.Trim('\''));
                }
                else
                {
                    filterstring.Append(secondexpression);
                }

                filterstring.Append(' ');
            }
            else if (!string.IsNullOrWhiteSpace(firstexpression))
            {
                filterstring.Append(firstexpression);
            }
            else if (!string.IsNullOrWhiteSpace(secondexpression))
            {
                filterstring.Append(secondexpression);
            }

            return filterstring.ToString();
        }

        /// <summary>
        /// Process SQL TOP statement.
        /// </summary>
        /// <param name="query">SQL Query expression.</param>
        /// <param name="sqlTop">Is TOP statement provided.</param>
        /// <returns>Number of rows.</returns>
        public static uint ProcessSQLTop(QueryExpression query, ref bool sqlTop)
        {
            // The query expression is read as a QuerySpecification, the plain SELECT form, and its
            // TOP clause is taken from there. A null TopRowFilter means the statement has no TOP.
            TopRowFilter toprow = (query as QuerySpecification).TopRowFilter;

            // sqlTop acts as a once-only flag. If a caller has already set it, the default page
            // size is returned even when a TOP clause exists, and the flag is left unchanged.
            if (toprow != null && !sqlTop)
            {
                if (toprow.Percent)
                {
                    throw new Exception("Top Percentage Expression is not supported");
                }

                string toptext = SQLParser.GetNodeTokenText(toprow.Expression);

                // TOP (50) and TOP 50 both become "50". Trim removes every leading and trailing
                // parenthesis, so "((5))" also becomes "5". Convert.ToUInt32 then throws
                // FormatException for non-numeric text such as a variable, and OverflowException
                // for negative or oversized numbers.
                if ((toptext.Contains('(')) || (toptext.Contains(')')))
                {
                    char[] charsToTrim = { '(', ')' };
                    toptext = toptext.Trim(charsToTrim);
                }

                sqlTop = true;

                return Convert.ToUInt32(toptext);
            }
            else
            {
                // With no TOP, or with the flag already set, the count falls back to
                // CommonUtil.DefaultPageSize and sqlTop stays false.
                return CommonUtil.DefaultPageSize;
            }
        }

        /// <summary>
        /// Parse the top query skip token.
        /// </summary>
        /// <param name="skipToken">Skip Token Value.</param>
        /// <returns>Parsed skip token.</returns>
        public static Dictionary<string, object> ParseSummarySkipToken(string skipToken)
        {
            // Decodes a JSON skip token into a dictionary for summary paging. Blank input returns
            // null before any parsing.
            Dictionary<string, object> parsedSkipToken = null;

            if (string.IsNullOrWhiteSpace(skipToken))
            {
                return parsedSkipToken;
            }

            // Malformed JSON here is not caught by the try block below, so a JsonException from
            // this call reaches the caller.
            var token = JsonConvert.DeserializeObject<SkipToken>(skipToken);

            if (token != null)
            {
                // A token without an FQN is treated as unusable and yields null instead of a
                // partial dictionary.
                string fqnValue = token.FQN;

                if (string.IsNullOrWhiteSpace(fqnValue))
                {
                    return null;
                }

                DateTime lastValueDateTime;
                // EndDateTime is parsed with DateTime.TryParse under the current culture. A value
                // that fails to parse yields null.
                if (!DateTime.TryParse(token.EndDateTime, out lastValueDateTime))
                {
                    return null;
                }

                try
                {
                    // QueryParams is itself a JSON string nested inside the token, so it is
                    // deserialized a second time into the summary parameter type.
                    SummaryQueryParameter query = JsonConvert.DeserializeObject<SummaryQueryParameter>(token.QueryParams);

                    if (query == null)
                    {
                        return null;
                    }

                    // The keys are read back by name elsewhere and must match exactly, including
                    // "RetrievalInstace". The summary parameters are stored under
                    // "SummaryQueryParam", while ParseSkipToken uses "HistorianQueryParam" for the
                    // same slot.
                    parsedSkipToken = new Dictionary<string, object>()
                    {
                        { "Fqn", fqnValue },
                        { "LastValueTime", lastValueDateTime },
                        { "SummaryQueryParam", query },
                        { "QueryId", token.Qid },
                        { "RetrievalInstace", token.InstanceId },
                        { "SkipRows", token.SkipRows }
                    };
                }
                catch (Exception ex)
                {
                    // A fresh GUID tags the log entry so the failure can be found in the event
                    // log. The caller receives null, because the dictionary has not been assigned
                    // when the inner deserialization fails.
                    Guid errorid = Guid.NewGuid();
                    ElleLixEventSource.Log.Error(string.Format("Error deserializing the skip token query object, errorId:{0}\r\n{1}", errorid, ex), string.Empty);

                    return parsedSkipToken;
                }
            }

            return parsedSkipToken;
        }

        /// <summary>
        /// Build Filter from SQL string.
        /// </summary>
        /// <param name="request">HttpRequestMessage.</param>
        /// <param name="queryOptions">ODataQueryOptions.</param>
        /// <param name="rfilterOptions">Odata filter option.</param>
        /// <returns>HistorianQueryParameter.</returns>
        public static HistorianQueryParameter BuildFilterFromSQL(HttpRequestMessage request, ODataQueryOptions queryOptions, ref FilterQueryOption rfilterOptions)
        {
            // Flags that link the steps below. isSQLQuery switches off $top handling and enables
            // reading TOP from the skip token. isSqlTop records that the SQL statement carried an
            // explicit TOP clause.
            bool isSQLQuery = false;
            bool isSqlTop = false;

            // Defaults that ProcessQueryOption may overwrite when the SQL WHERE clause assigns
            // RetrievalMode, Version or the other options.
            var query = new HistorianQueryParameter()
            {
                RetrievalMode = "BestFit",
                Version = "Latest",
            };

            var queryargs = new ProcessValueQueryArgs();
            queryargs.ProcessValueOrder = HistorianPVOrder.Ascending;
            uint top = CommonUtil.DefaultPageSize;
            string filterstring = string.Empty;
            string selectstring = string.Empty;

            NameValueCollection queryParms = HttpUtility.ParseQueryString(request.RequestUri.Query);
            // One 500 response is shared by every validation step here. The step that fails fills
            // in Content and throws it as an HttpResponseException, so all errors from this method
            // reach the client as status 500 with a text body.
            var message = new HttpResponseMessage(HttpStatusCode.InternalServerError);

            // Keys are compared upper-cased, so "sql", "Sql" and "SQL" all start the SQL route.
            // Keys without a name arrive as null and are skipped by the comparison.
            foreach (string queryKey in queryParms.AllKeys)
            {
                // Make Keys case insensitive
                string key = queryKey?.ToUpperInvariant();

                // Check for SQL; if SQL present, parse out predicate and construct OData filter expression
                if (key == "SQL")
                {
                    // Fills filterstring, selectstring and top from the SQL text, and may set
                    // options on query. isSqlTop becomes true only when the statement had a TOP
                    // clause.
                    ParseSQLStatement(message, queryParms, queryKey, ref isSqlTop, ref query, out filterstring, out selectstring, out top);

                    queryargs.ProcessValueCount = top;

                    if (isSqlTop)
                    {
                        // The SQL TOP is recorded both on the query and in the request properties.
                        // Because SetUserQueryOptions adds "top" only when the key is absent, this
                        // value takes precedence over $top.
                        query.UserQueryOptions.Add("top", top);

                        // Add custom header for unlimited dataoflow
                        request.Properties.Add("top", top);
                    }

                    isSQLQuery = true;
                }
            }

            // Serialize the query options to internal property
            // Skip and Top are removed in ProcessTop and ProcessSkip, so the above query is captured and added
            if (selectstring != string.Empty)
            {
                // The SQL column list becomes a $select clause, built against the same OData
                // context and attached to the request. This makes the response project only those
                // columns.
                SelectExpandQueryOption selectQueryOption = new SelectExpandQueryOption(selectstring, string.Empty, queryOptions.Context);

                request.ODataProperties().SelectExpandClause = selectQueryOption.SelectExpandClause;
            }

            // A WHERE clause from SQL replaces any $filter sent with the request. With neither
            // present, filter stays null and no time bounds are set on queryargs.
            FilterQueryOption filter = queryOptions.Filter;

            if (!string.IsNullOrEmpty(filterstring))
            {
                filter = new FilterQueryOption(filterstring, queryOptions.Context);
            }

            if (filter != null)
            {
                int rrecursioncount = 0;

                // BuildQueryArgs turns the filter tree into groups of clauses and copies DateTime
                // comparisons into queryargs.StartDateTime and EndDateTime.
                if (!BuildQueryArgs(filter.FilterClause.Expression, ref queryargs, ref rrecursioncount))
                {
                    message.Content = new StringContent("Valid Filter Clause is not provided");
                    throw new HttpResponseException(message);
                }

                // The caller's filter option is replaced only when a filter exists; otherwise the
                // ref value passed in is left untouched.
                rfilterOptions = filter;
            }

            // $skip is applied before the skip token is read. A negative $skip raises the shared
            // 500 response.
            ProcessSkip(message, queryargs, queryOptions);

            bool isSkipToken;
            DateTime eventContinuationTime;
            Guid eventContinuationId;
            uint sqlTop;

            // Check SkipToken (rouding is different in Skiptoken-different end-values would cause different queries)
            CheckSkipToken(message, queryargs, queryOptions, ref isSQLQuery, out isSkipToken, out eventContinuationTime, out eventContinuationId, out sqlTop);

            // On a follow-up page of a SQL query, the original TOP comes back from the third
            // segment of the skip token and replaces both the local top and the per-page count.
            if (isSkipToken && isSQLQuery)
            {
                top = queryargs.ProcessValueCount = sqlTop;
            }

            // $top is honoured only for non-SQL requests. A SQL statement controls its own row
            // count through TOP.
            if (!isSQLQuery)
            {
                ProcessTop(message, queryargs, queryOptions);
            }

            // When the SQL TOP is at least the default page size, the full count is carried in a
            // $top on the request URI and the per-page count is clipped to the page size. With a
            // page size P and TOP 5000 ≥ P, the URI gains $top=5000 and ProcessValueCount becomes
            // P, so the results come back in pages.
            if (isSqlTop && queryargs.ProcessValueCount >= CommonUtil.DefaultPageSize)
            {
                // Download all data.
                var uri = new UriBuilder(request.RequestUri) { Query = request.RequestUri.Query + "&$top=" };
                // An empty "$top=" is appended first and then replaced through the parsed
                // collection with Set, which leaves exactly one $top entry holding the value of
                // top.
                var extendQueryString = HttpUtility.ParseQueryString(uri.Query);
                extendQueryString.Set("$top", top.ToString());

                // Need to unescape Uri to remove %20 char from query param.
                uri.Query = Uri.UnescapeDataString(extendQueryString.ToString());
                // ToString re-encodes the collection, for example spaces as %20. Unescaping
                // restores the readable form before the rewritten URI is stored back on the
                // request.
                request.RequestUri = uri.Uri;
                queryargs.ProcessValueCount = CommonUtil.DefaultPageSize;
            }

            // Ordering is decided last and only changes ProcessValueOrder; the Ascending default
            // set above remains when no DateTime ordering is given.
            ProcessOrderBy(queryargs, queryOptions);

            // query.Top mirrors the final per-page count after the SQL TOP, skip-token and paging
            // adjustments above.
            query.Top = (int)queryargs.ProcessValueCount;

            return query;
        }

        /// <summary>
        /// Builds the query.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>Historian Query Object.</returns>
        public static HistorianQueryParameter BuildQuery(HttpRequestMessage request, FilterQueryOption filter)
        {
            // RetrievalMode starts as BestFit; SetHistorianQueryParameters may replace it from the
            // query string.
            var query = new HistorianQueryParameter()
            {
                RetrievalMode = "BestFit"
            };

            // Parse the rest of the parms defaults: RetrievalMode (best fit), Resolution (0), TimeDeadband (0), ValueDead band (0.0), Option (AUTOSUMMARYDATA)
            SetHistorianQueryParameters(request, query);

            // filter must not be null, because its FilterClause is read directly. The walk below
            // ignores the boolean structure of the tree.
            List<string> fullyQualifedTagNames = new List<string>();

            // value stack
            var valueStack = new Stack<SingleValueNode>();

            // Right is pushed before Left throughout the walk, so left-hand subtrees are visited
            // first.
            valueStack.Push(filter.FilterClause.Expression);

            while (valueStack.Count > 0)
            {
                SingleValueNode n = valueStack.Pop();

                // A ConvertNode only wraps a type conversion, so its source is pushed and examined
                // in its place.
                if (n is ConvertNode)
                {
                    valueStack.Push((n as ConvertNode).Source);
                }
                else if (n is BinaryOperatorNode)
                {
                    var b = n as BinaryOperatorNode;

                    switch (b.OperatorKind)
                    {
                        // And and Or are treated alike: both children are simply explored. For FQN
                        // eq 'A' or FQN eq 'B', both A and B are collected. Unary not nodes,
                        // function calls and other node kinds are popped and dropped.
                        case BinaryOperatorKind.And:
                            {
                                valueStack.Push(b.Right);
                                valueStack.Push(b.Left);
                                break;
                            }
                        case BinaryOperatorKind.Or:
                            {
                                valueStack.Push(b.Right);
                                valueStack.Push(b.Left);
                                break;
                            }
                        case BinaryOperatorKind.Equal: // eq
                            {
                                string propertyName = GetPropertyName(b.Left)?.ToUpperInvariant();
                                switch (propertyName)
                                {
                                    case "FQN":
                                        {
                                            // GetNodeValue returns null when the right side is not
                                            // a constant, and that null is added to the tag list.
                                            string tagName = GetNodeValue<string>(b.Right);
                                            fullyQualifedTagNames.Add(tagName);
                                            break;
                                        }

                                    default:
                                        {
                                            break;
                                        }
                                }

                                break;
                            }
                        // gt and ge move the start bound the same way, with no one-millisecond
                        // shift; ExtractEventArgs is the method that applies such a shift. Only a
                        // property named DateTime, matched in any case, counts.
                        case BinaryOperatorKind.GreaterThan: // gt
                        case BinaryOperatorKind.GreaterThanOrEqual: // ge
                            {
                                // Filter only by DateTime
                                if (string.Equals(GetPropertyName(b.Left), "DATETIME", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    QueryTimeHelper.UpdateStartDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                }

                                break;
                            }
                        case BinaryOperatorKind.LessThan: // lt
                        case BinaryOperatorKind.LessThanOrEqual: // le
                            {
                                // Filter only by DateTime
                                if (string.Equals(GetPropertyName(b.Left), "DATETIME", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    QueryTimeHelper.UpdateEndDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                }

                                break;
                            }
                    }
                }
            }

            // Sorting before Distinct gives a stable, ordered, duplicate-free list. Distinct is
            // evaluated lazily when the property is enumerated.
            fullyQualifedTagNames.Sort();

            query.FullyQualifiedTagNames = fullyQualifedTagNames.Distinct();

            // Runs after every bound from the filter has been applied, so it sees the final start
            // and end values and the DurationHours setting.
            QueryTimeHelper.UpdateQueryDateTime(query, isSummary: false);

            return query;
        }

        /// <summary>
        /// Parses the query string and sets the Historian Query lib parameters.
        /// </summary>
        /// <param name="request">The request containing the query string with the Historian Query lib parameters.</param>
        /// <param name="query">The Historian query object which will be used to make the runtime request.</param>
        /// <remarks>If there was no query string parameters available the corresponding query properties will be set to default values.
        /// If Retrieval Mode was not specified the query would only work for tables.</remarks>
        public static void SetHistorianQueryParameters(HttpRequestMessage request, HistorianQueryParameter query)
        {
            // Reads options from the raw query string, independently of the OData parser, so these
            // keys are matched in any letter case.
            NameValueCollection queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);

            // Make the Keys case insensitive
            foreach (string queryKey in queryParams.AllKeys)
            {
                string key = queryKey?.ToUpperInvariant();

                switch (key)
                {
                    case "RETRIEVALMODE":
                        // RetrievalMode is copied without validation; CheckQualityRule below
                        // relies on it not being null.
                        query.RetrievalMode = queryParams[queryKey];
                        break;

                    case "RESOLUTION":
                        double resolution;
                        // Numeric options are parsed with the current culture. Text that does not
                        // parse throws ArgumentException with a resource message, which fails the
                        // request instead of falling back to a default.
                        if (!double.TryParse(queryParams[queryKey], out resolution))
                        {
                            throw new ArgumentException(Resources.InvalidResolution);
                        }

                        query.Resolution = resolution;
                        break;

                    case "TIMEDEADBAND":
                        int timeDeadBand;
                        if (!int.TryParse(queryParams[queryKey], out timeDeadBand))
                        {
                            throw new ArgumentException(Resources.InvalidTimeDeadBand);
                        }

                        query.TimeDeadband = timeDeadBand;
                        break;

                    case "VALUEDEADBAND":
                        double valueDeadBand;
                        if (!double.TryParse(queryParams[queryKey], out valueDeadBand))
                        {
                            throw new ArgumentException(Resources.InvalidValueDeadBand);
                        }

                        query.ValueDeadband = valueDeadBand;
                        break;

                    case "OPTION":
                        query.Option = GetQueryOption(queryParams[queryKey]);
                        break;

                    case "QUALITYRULE":
                        query.QualityRule = queryParams[queryKey];
                        break;

                    case "INTERPOLATIONTYPE":
                        query.InterpolationType = queryParams[queryKey];
                        break;

                    case "VERSION":
                        query.Version = queryParams[queryKey];
                        break;

                    case "DURATIONHOURS":
                        int durationHours;
                        if (!int.TryParse(queryParams[queryKey], out durationHours))
                        {
                            throw new ArgumentException(Resources.InvalidDurationHours);
                        }

                        // Zero or a negative number of hours is rejected just like text that does
                        // not parse.
                        if (durationHours <= 0)
                        {
                            throw new ArgumentException(Resources.InvalidDurationHours);
                        }

                        query.DurationHours = durationHours;
                        break;

                    case "TAGFILTER":
                        query.TagFilter = queryParams[queryKey].ToString();
                        break;

                    case "QUERYTIMEOUT":
                        uint tSQLQueryTimeout;
                        // uint parsing rejects negative text outright.
                        if (!uint.TryParse(queryParams[queryKey], out tSQLQueryTimeout))
                        {
                            throw new ArgumentException(Resources.InvalidQueryTimeout);
                        }

                        // A timeout of 0 is accepted as is. Any other value must lie between 5000
                        // and 100000 inclusive, so 4999 throws and 5000 passes.
                        if (tSQLQueryTimeout != 0)
                        {
                            if (tSQLQueryTimeout < 5000 || tSQLQueryTimeout > 100000)
                            {
                                throw new ArgumentException(Resources.InvalidQueryTimeout);
                            }
                        }

                        query.QueryTimeout = tSQLQueryTimeout;
                        break;

                    default:
                        break;
                }
            }

            // Defaults are applied after the loop so that QualityRule can depend on the final
            // RetrievalMode, and so that an absent Version becomes "Latest".
            CheckQualityRule(query);
            CheckDataVersionRule(query);
        }

        /// <summary>
        /// Updates the summary query.
        /// </summary>
        /// <param name="queryParam">The summary query parameter.</param>
        /// <param name="select">The select option.</param>
        public static void UpdateSummaryQuery(SummaryQueryParameter queryParam, string select)
        {
            if (!string.IsNullOrWhiteSpace(select))
            {
                // Tokens are split on commas and are not trimmed. Thus "ANALOG,SPLIT" sets both
                // flags, while "ANALOG, SPLIT" sets only the analog flag, because " SPLIT" matches
                // no case.
                string[] selects = select.Split(',');

                foreach (string s in selects)
                {
                    switch (s.ToUpperInvariant())
                    {
                        case "ANALOG":
                            {
                                // Flags are only ever set to true here, never cleared, so a flag
                                // already true on queryParam stays true.
                                queryParam.IsEvaluateAnalogSummary = true;
                                break;
                            }

                        case "SPLIT":
                        case "CONTAINED":
                            {
                                queryParam.IsEvaluateStateSummary = true;
                                break;
                            }
                    }
                }
            }

            // If no select option was selected evaluate both
            if (!queryParam.IsEvaluateStateSummary && !queryParam.IsEvaluateAnalogSummary)
            {
                // When no token matches, or select is blank, both analog and state summaries are
                // evaluated.
                queryParam.IsEvaluateAnalogSummary = true;
                queryParam.IsEvaluateStateSummary = true;
            }

            QueryTimeHelper.ValidateQueryParameter(queryParam);
        }

        /// <summary>
        /// Removes the trailing "and" from a given query string.
        /// </summary>
        /// <param name="filterstring">Query string.</param>
        /// <returns>String after Trim of "and".</returns>
        public static string TrimAndOperator(string filterstring)
        {
            // Removes one or more trailing "and" words, matched in any case, trimming whitespace
            // after each removal. For example, "A eq 1 and B eq 2 and  and " becomes "A eq 1 and B
            // eq 2".
            StringBuilder newfilterstring = new StringBuilder();

            // Trim the predicate to remove trailing white spaces
            filterstring = filterstring.TrimEnd();

            // Keep removing the trailing and in recursion if there are more than one
            while (filterstring.EndsWith("and", StringComparison.CurrentCultureIgnoreCase))
            {
                // Clear the contents of builder
                newfilterstring.Clear();

                // find the last and operator
                int index = filterstring.LastIndexOf("and", StringComparison.CurrentCultureIgnoreCase);

                // Remove the last "and"
                newfilterstring.Append(filterstring.Substring(0, index));

                // Trim the predicate to remove trailing white spaces
                filterstring = newfilterstring.ToString().TrimEnd();
            }

            return filterstring;
        }

        /// <summary>
        /// Removes the boolean operators in the filter string if predicates are invalid.
        /// </summary>
        /// <param name="filterstring">Query string.</param>
        /// <param name="predicate">Boolean operator.</param>
        /// <param name="predicates">Array of boolean operators.</param>
        /// <returns>String after removing invalid boolean operators.</returns>
        public static string TrimPredicates(string filterstring, string predicate, string[] predicates)
        {
            // Splits on the whole word given by predicate, ignoring case, and joins the pieces
            // again. Blank pieces are skipped, which collapses doubled operators. For "a and and
            // b" with predicate "and", the pieces are "a ", " " and " b", and the result is "a
            // and b".
            string[] parts = Regex.Split(filterstring, @"\b" + predicate + @"\b", RegexOptions.IgnoreCase);
            StringBuilder newqueryString;
            newqueryString = new StringBuilder();

            for (int i = 0; i < parts.Length; i++)
            {
                string s = parts[i];

                if (s.Trim().ToLower() == string.Empty)
                {
                    continue;
                }

                // The operator is put back only between pieces, and only when the piece does not
                // already begin with one of the predicates, so an or/and that follows is not
                // doubled. It is reinserted in the caller's spelling, not the original case.
                if (i != 0)
                {
                    if (!StartsWithPredicate(parts[i], predicates))
                    {
                        newqueryString.Append(" ");
                        newqueryString.Append(predicate);
                    }
                }

                newqueryString.Append(s);
            }

            return newqueryString.ToString();
        }

        /// <summary>
        /// Builds the query.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <returns>Historian Query Object.</returns>
        public static HistorianQueryParameter BuildQuery(DataQueryParameter queryParam)
        {
            // Builds a raw-data query from a typed parameter object instead of the query string.
            // Each optional field overrides the BestFit default only when it has a value.
            HistorianQueryParameter query = new HistorianQueryParameter()
            {
                RetrievalMode = "BestFit"
            };

            if (!string.IsNullOrEmpty(queryParam.RetrievalMode))
            {
                query.RetrievalMode = queryParam.RetrievalMode;
            }

            if (queryParam.Resolution.HasValue)
            {
                query.Resolution = queryParam.Resolution.Value;
            }

            if (queryParam.TimeDeadband.HasValue)
            {
                query.TimeDeadband = queryParam.TimeDeadband.Value;
            }

            if (queryParam.ValueDeadband.HasValue)
            {
                query.ValueDeadband = queryParam.ValueDeadband.Value;
            }

            if (queryParam.DurationHours.HasValue)
            {
                query.DurationHours = queryParam.DurationHours.Value;
            }

            if (queryParam.QueryTimeout.HasValue)
            {
                // Same rule as the query-string path: 0 is accepted, and any other timeout must be
                // between 5000 and 100000 inclusive.
                query.QueryTimeout = queryParam.QueryTimeout.Value;
                if (query.QueryTimeout.Value != 0)
                {
                    if (query.QueryTimeout.Value < 5000 || query.QueryTimeout.Value > 100000)
                    {
                        throw new ArgumentException(Resources.InvalidQueryTimeout);
                    }
                }
            }

            // query.Top comes from CommonUtil.PreValidateTop. The caller's raw Top is also
            // recorded as a user option so that later $top handling does not override it.
            query.Top = CommonUtil.PreValidateTop(queryParam);

            if (queryParam.Top.HasValue)
            {
                query.UserQueryOptions.Add("top", queryParam.Top.Value);
            }

            query.Skip = CommonUtil.PreValidateSkip(queryParam);

            if (queryParam.StartDateTime.HasValue)
            {
                QueryTimeHelper.UpdateStartDateTime(query, queryParam.StartDateTime.Value);
            }

            if (queryParam.EndDateTime.HasValue)
            {
                QueryTimeHelper.UpdateEndDateTime(query, queryParam.EndDateTime.Value);
            }

            // Get the data version
            query.Version = GetDataVersion(queryParam.Version);

            // Get the query Option
            query.Option = GetQueryOption(queryParam.Option);

            // QualityRule is assigned before CheckQualityRule so that a blank value gets the
            // default that matches the RetrievalMode set above.
            query.QualityRule = queryParam.QualityRule;
            CheckQualityRule(query);

            query.InterpolationType = queryParam.InterpolationType;

            if (queryParam.FQN != null && queryParam.FQN.Any())
            {
                // Tags are de-duplicated and ordered with the default string comparer. When FQN is
                // null or empty, FullyQualifiedTagNames is not assigned here at all.
                query.FullyQualifiedTagNames = queryParam.FQN.Distinct().OrderBy(s => s);
            }

            QueryTimeHelper.UpdateQueryDateTime(query, isSummary: false);

            return query;
        }

        /// <summary>
        /// Gets the data version.
        /// </summary>
        /// <param name="dataVersion">The data version.</param>
        /// <returns>Data version as string.</returns>
        public static string GetDataVersion(string dataVersion)
        {
            // Blank input defaults to "Latest". Accepted values are returned exactly as passed,
            // for example "original" stays lowercase, so consumers must compare them without
            // regard to case.
            if (string.IsNullOrWhiteSpace(dataVersion))
            {
                return "Latest";
            }

            if (dataVersion.Equals("Latest", StringComparison.InvariantCultureIgnoreCase) ||
                dataVersion.Equals("Original", StringComparison.InvariantCultureIgnoreCase))
            {
                return dataVersion;
            }

            throw new ArgumentException(Resources.InvalidDataVersion);
        }

        /// <summary>
        /// Gets the query option.
        /// </summary>
        /// <param name="option">The option.</param>
        /// <returns>Optioni as string.</returns>
        public static string GetQueryOption(string option)
        {
            // Blank input defaults to "AUTOSUMMARYDATA". AUTOSUMMARYDATA and PRIMARYDATA are
            // returned in the caller's case, and anything else throws ArgumentException.
            if (string.IsNullOrWhiteSpace(option))
            {
                return "AUTOSUMMARYDATA";
            }

            if (option.Equals("AUTOSUMMARYDATA", StringComparison.InvariantCultureIgnoreCase)
                || option.Equals("PRIMARYDATA", StringComparison.InvariantCultureIgnoreCase))
            {
                return option;
            }

            throw new ArgumentException("Invalid query option, valid values are AUTOSUMMARYDATA or PRIMARYDATA");
        }

        /// <summary>
        /// Applies only the filter walk, which gathers FQN tags and DateTime bounds, to a query
        /// whose options were already set, for example from SQL; the query string is not read here.
        /// </summary>
        public static void BuildQueryForSQL(FilterQueryOption filter, HistorianQueryParameter query)
        {
            PrepareFilters(filter, query);
        }

        /// <summary>
        /// Builds the summary query.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="opts">The opts.</param>
        /// <param name="predefinedInterval">The predefined interval.</param>
        /// <returns>Historian summary query object.</returns>
        public static SummaryQueryParameter BuildSummaryQuery(HttpRequestMessage request, FilterQueryOption filter, ODataQueryOptions opts, string predefinedInterval = null)
        {
            // Summary queries default to Cyclic retrieval and Latest data. Only the keys handled
            // in the switch below are read; deadbands, quality rule and timeout keys are ignored
            // on this path.
            SummaryQueryParameter query = new SummaryQueryParameter()
            {
                RetrievalMode = "Cyclic",
                Version = "Latest",
            };

            // Parse the query options namelyResolution, Option and DurationHours
            NameValueCollection queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);

            foreach (string queryKey in queryParams.AllKeys)
            {
                string key = queryKey?.ToUpperInvariant();

                switch (key)
                {
                    case "RETRIEVALMODE":
                        {
                            query.RetrievalMode = queryParams[queryKey];
                            break;
                        }

                    case "RESOLUTION":
                        {
                            double resolution;
                            if (!double.TryParse(queryParams[queryKey], out resolution))
                            {
                                throw new ArgumentException(Resources.InvalidResolution);
                            }

                            query.Resolution = resolution;
                            break;
                        }

                    case "OPTION":
                        {
                            query.Option = GetQueryOption(queryParams[queryKey]);
                            break;
                        }

                    case "TIMEZONE":
                        {
                            query.TimeZone = queryParams[queryKey];
                            break;
                        }

                    case "VERSION":
                        {
                            // Unlike the raw-data query-string path, Version is validated here as
                            // it is read.
                            query.Version = GetDataVersion(queryParams[queryKey]);
                            break;
                        }

                    case "DURATIONHOURS":
                        {
                            int durationHours;
                            if (!int.TryParse(queryParams[queryKey], out durationHours))
                            {
                                throw new ArgumentException(Resources.InvalidDurationHours);
                            }
                            if (durationHours <= 0)
                            {
                                throw new ArgumentException(Resources.InvalidDurationHours);
                            }

                            query.DurationHours = durationHours;
                            break;
                        }

                    default:
                        {
                            break;
                        }
                }
            }

            List<string> fullyQualifedTagNames = new List<string>();

            // value stack
            var valueStack = new Stack<SingleValueNode>();

            // Same stack walk as BuildQuery, except that the time bounds come from properties
            // named StartDateTime and EndDateTime, matched in any case.
            valueStack.Push(filter.FilterClause.Expression);

            while (valueStack.Count > 0)
            {
                SingleValueNode n = valueStack.Pop();

                if (n is ConvertNode)
                {
                    valueStack.Push((n as ConvertNode).Source);
                }
                else if (n is BinaryOperatorNode)
                {
                    var b = n as BinaryOperatorNode;

                    switch (b.OperatorKind)
                    {
                        case BinaryOperatorKind.And:
                            {
                                valueStack.Push(b.Right);
                                valueStack.Push(b.Left);
                                break;
                            }
                        case BinaryOperatorKind.Or:
                            {
                                valueStack.Push(b.Right);
                                valueStack.Push(b.Left);
                                break;
                            }
                        case BinaryOperatorKind.Equal: // eq
                            {
                                var propertyName = GetPropertyName(b.Left)?.ToUpperInvariant();
                                switch (propertyName)
                                {
                                    case "FQN":
                                        {
                                            var tagName = GetNodeValue<string>(b.Right);
                                            fullyQualifedTagNames.Add(tagName);
                                            break;
                                        }

                                    // An equality on StartDateTime or EndDateTime sets that bound
                                    // directly, just as the comparison cases below do.
                                    case "STARTDATETIME":
                                        QueryTimeHelper.UpdateStartDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                        break;
                                    case "ENDDATETIME":
                                        QueryTimeHelper.UpdateEndDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                        break;
                                    default:
                                        break;
                                }

                                break;
                            }
                        case BinaryOperatorKind.GreaterThan: // gt
                        case BinaryOperatorKind.GreaterThanOrEqual: // ge
                            {
                                // The comparison direction is not examined: both StartDateTime gt
                                // T and StartDateTime lt T pass T to UpdateStartDateTime. Only the
                                // property name decides which bound is set.
                                switch (GetPropertyName(b.Left)?.ToUpperInvariant())
                                {
                                    case "STARTDATETIME":
                                        QueryTimeHelper.UpdateStartDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                        break;
                                    case "ENDDATETIME":
                                        QueryTimeHelper.UpdateEndDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                        break;
                                }
                                break;
                            }
                        case BinaryOperatorKind.LessThan: // lt
                        case BinaryOperatorKind.LessThanOrEqual: // le
                            {
                                switch (GetPropertyName(b.Left)?.ToUpperInvariant())
                                {
                                    case "STARTDATETIME":
                                        QueryTimeHelper.UpdateStartDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                        break;
                                    case "ENDDATETIME":
                                        QueryTimeHelper.UpdateEndDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                        break;
                                }

                                break;
                            }
                    }
                }
            }

            fullyQualifedTagNames.Sort();

            query.FullyQualifiedTagNames = fullyQualifedTagNames.Distinct();

            // A predefined interval (daily, hourly or minutely) takes the place of the usual date
            // calculation from the filter bounds.
            if (!string.IsNullOrWhiteSpace(predefinedInterval))
            {
                UpdatePredefinedSummaryQuery(query, predefinedInterval);
            }
            else
            {
                // Update the start and end date within the QueryParameter object based
                // on the filter statement and the other query parameters.
                QueryTimeHelper.UpdateQueryDateTime(query, isSummary: true);
            }

            // Update the summary query
            var select = opts.SelectExpand != null ? opts.SelectExpand.RawSelect : string.Empty;
            UpdateSummaryQuery(query, select);

            return query;
        }

        /// <summary>
        /// Builds the summary query.
        /// </summary>
        /// <param name="queryParam">The query parameter.</param>
        /// <returns>Historian summary query object.</returns>
        public static SummaryQueryParameter BuildSummaryQuery(DataQueryParameter queryParam)
        {
            // Builds a summary query from a typed parameter object. It mirrors the request-based
            // overload but also carries SliceBy, GroupBy and TimeZone.
            SummaryQueryParameter query = new SummaryQueryParameter()
            {
                RetrievalMode = "Cyclic"
            };

            if (!string.IsNullOrEmpty(queryParam.RetrievalMode))
            {
                query.RetrievalMode = queryParam.RetrievalMode;
            }

            if (queryParam.Resolution.HasValue)
            {
                query.Resolution = queryParam.Resolution.Value;
            }

            if (queryParam.DurationHours.HasValue)
            {
                query.DurationHours = queryParam.DurationHours.Value;
            }

            if (queryParam.QueryTimeout.HasValue)
            {
                // The same timeout rule applies: 0 is accepted, otherwise the value must be
                // between 5000 and 100000 inclusive.
                query.QueryTimeout = queryParam.QueryTimeout.Value;
                if (query.QueryTimeout.Value != 0)
                {
                    if (query.QueryTimeout.Value < 5000 || query.QueryTimeout.Value > 100000)
                    {
                        throw new ArgumentException(Resources.InvalidQueryTimeout);
                    }
                }
            }

            query.Top = CommonUtil.PreValidateTop(queryParam);

            if (queryParam.Top.HasValue)
            {
                query.UserQueryOptions.Add("top", queryParam.Top.Value);
            }

            query.Skip = CommonUtil.PreValidateSkip(queryParam);

            if (queryParam.StartDateTime.HasValue)
            {
                QueryTimeHelper.UpdateStartDateTime(query, queryParam.StartDateTime.Value);
            }

            if (queryParam.EndDateTime.HasValue)
            {
                QueryTimeHelper.UpdateEndDateTime(query, queryParam.EndDateTime.Value);
            }

            // Get the data version
            query.Version = GetDataVersion(queryParam.Version);

            // Get the query Option
            query.Option = GetQueryOption(queryParam.Option);

            if (queryParam.FQN != null && queryParam.FQN.Any())
            {
                query.FullyQualifiedTagNames = queryParam.FQN.Distinct().OrderBy(s => s);
            }

            // SliceBy and GroupBy are de-duplicated and sorted when present, and set to null
            // otherwise.
            query.SliceBy = queryParam.SliceBy != null ? queryParam.SliceBy.Distinct().OrderBy(s => s) : null;
            query.GroupBy = queryParam.GroupBy != null ? queryParam.GroupBy.Distinct().OrderBy(s => s) : null;

            query.TimeZone = queryParam.TimeZone;

            // A named predefined summary replaces the date calculation that UpdateQueryDateTime
            // would perform from the explicit bounds.
            if (!string.IsNullOrWhiteSpace(queryParam.PredefinedSummary))
            {
                UpdatePredefinedSummaryQuery(query, queryParam.PredefinedSummary);
            }
            else
            {
                // Update the start and end date within the QueryParameter object based
                // on the filter statement and the other query parameters.
                QueryTimeHelper.UpdateQueryDateTime(query, isSummary: true);
            }

            // Update the summary query
            var select = !string.IsNullOrWhiteSpace(queryParam.Select) ? queryParam.Select : string.Empty;
            UpdateSummaryQuery(query, select);

            return query;
        }

        /// <summary>
        /// Check for SQL in the request.
        /// </summary>
        /// <param name="request">Http Reqeust Message object.</param>
        /// <returns>True if SQL is present; Otherwise false.</returns>
        public static bool CheckforSQLFilter(HttpRequestMessage request)
        {
            // Returns true as soon as any key equals SQL in any case. The value is not inspected,
            // so "?sql=" with nothing after it still counts.
            bool issqlquery = false;
            NameValueCollection queryParms = HttpUtility.ParseQueryString(request.RequestUri.Query);

            foreach (string queryKey in queryParms.AllKeys)
            {
                // Make Keys case insensitive
                string key = queryKey?.ToUpperInvariant();

                // Check for SQL; if SQL present, parse out predicate and construct OData filter expression
                if (key == "SQL")
                {
                    issqlquery = true;
                }
            }

            return issqlquery;
        }

        /// <summary>
        /// Updates for predefined summary.
        /// </summary>
        /// <param name="summaryQuery">The summary query.</param>
        /// <param name="type">The type.</param>
        public static void UpdatePredefinedSummaryQuery(SummaryQueryParameter summaryQuery, string type)
        {
            // Matches DAILY, HOURLY or MINUTELY in any case and hands the query to the matching
            // QueryTimeHelper call, which sets the window for that interval.
            switch (type.ToUpperInvariant())
            {
                case "DAILY":
                    GetDailySummaryQuery(summaryQuery);
                    break;
                case "HOURLY":
                    GetHourlySummaryQuery(summaryQuery);
                    break;
                case "MINUTELY":
                    GetMinutelySummaryQuery(summaryQuery);
                    break;
                default:
                    summaryQuery = null;
                    break;
            }
        }

        /// <summary>
        /// Get nested nodes.
        /// </summary>
        /// <param name="inputNodes">Input nodes.</param>
        /// <param name="remainingNodes">Remaining nodes.</param>
        /// <param name="binaryOperatorNode">Binary expression node.</param>
        /// <param name="nestedNodes">Nested nodes.</param>
        /// <returns>True if there are nodes to process; False otherwise.</returns>
        /// <remarks>Processing of nodes, and their setup to produce an equavalent Odata filter. Setting up the nested lazy nodes.</remarks>
        public static bool GetFilterNodes(Stack<SingleValueNode> inputNodes, Stack<SingleValueNode> remainingNodes, BinaryOperatorNode binaryOperatorNode, Stack<SingleValueNode> nestedNodes)
        {
            // Distributes a conjunction over an OR node. All nodes left in inputNodes (unvisited
            // siblings) and remainingNodes (comparisons already collected) are folded into one
            // left-deep AND chain C. Then C and Left and C and Right are pushed, Left on top. For
            // A and (B or C) this yields the alternatives (A and B) and (A and C).
            bool hasNodes = false;
            if (inputNodes.Count > 0 || remainingNodes.Count > 0)
            {
                hasNodes = true;

                var binaryNode = (inputNodes.Count > 0) ? inputNodes.Pop() : remainingNodes.Pop();

                // Both stacks are drained completely, which ends the caller's loop in
                // GetNestedFilter. Any OR still nested inside C is left for a later pass of
                // ParseFilters.
                while (inputNodes.Count > 0)
                {
                    var rightNode = inputNodes.Pop();

                    binaryNode = PrepareBinaryOperatorNode(binaryNode, rightNode, BinaryOperatorKind.And);
                }

                while (remainingNodes.Count > 0)
                {
                    var rightNode = remainingNodes.Pop();

                    binaryNode = PrepareBinaryOperatorNode(binaryNode, rightNode, BinaryOperatorKind.And);
                }

                nestedNodes.Push(PrepareBinaryOperatorNode(binaryNode, binaryOperatorNode.Right, BinaryOperatorKind.And));
                nestedNodes.Push(PrepareBinaryOperatorNode(binaryNode, binaryOperatorNode.Left, BinaryOperatorKind.And));
            }

            // Returns false, with nothing pushed, only when both input stacks were empty.
            return hasNodes;
        }

        /// <summary>
        /// Gets the node value.
        /// </summary>
        /// <typeparam name="T">Type of value.</typeparam>
        /// <param name="node">single value node.</param>
        /// <returns>Value as T.</returns>
        public static T GetNodeValue<T>(SingleValueNode node)
        {
            // Reads a literal from a constant node, either bare or wrapped once in a ConvertNode.
            // Any other node yields default(T): null for string and a zero DateTimeOffset for
            // DateTimeOffset.
            T value;
            value = default(T);

            if (node is ConvertNode)
            {
                var temp = node as ConvertNode;
                if (temp.Source is ConstantNode)
                {
                    // The cast unboxes or converts the stored object, and throws
                    // InvalidCastException when the constant has another type, for example a
                    // DateTimeOffset requested as string.
                    value = (T)((temp.Source as ConstantNode).Value);
                }
            }

            if (node is ConstantNode)
            {
                value = (T)((node as ConstantNode).Value);
            }

            return value;
        }

        /// <summary>
        /// Parse OData Filters from ODataQueryOptions.
        /// </summary>
        /// <param name="queryArgs">Historian query args.</param>
        /// <param name="nodes">Single value nodes.</param>
        /// <param name="logicalOperator">Logical operator.</param>
        /// <param name="filters">ValueStack values.</param>
        /// <param name="rrecursionCount">Recurrsion count.</param>
        public static void ParseFilters(ref ProcessValueQueryArgs queryArgs, Stack<SingleValueNode> nodes, BinaryOperatorKind logicalOperator, out Dictionary<uint, List<ProcessFilterClause>> filters, ref int rrecursionCount)
        {
            // Converts a filter tree into disjunctive form. Each value in filters is a list of
            // clauses joined by AND, and the lists are joined by OR, keyed 0 to n-1.
            // logicalOperator says how comparisons met at this level join: Or opens a new group,
            // and And appends to group 0.
            var forOrNodes = new Stack<SingleValueNode>();
            var forAndNodes = new Stack<SingleValueNode>();
            rrecursionCount += 1;
            filters = new Dictionary<uint, List<ProcessFilterClause>>();

            while (nodes.Count > 0)
            {
                SingleValueNode node = nodes.Pop();
                if (node is ConvertNode)
                {
                    nodes.Push((node as ConvertNode).Source);
                }
                else if (node is BinaryOperatorNode)
                {
                    var binaryNode = node as BinaryOperatorNode;
                    switch (binaryNode.OperatorKind)
                    {
                        case BinaryOperatorKind.And:
                            {
                                // An AND whose subtree contains an OR is first distributed by
                                // GetNestedFilter into alternatives, which go to forOrNodes. A
                                // plain AND instead sends both children to forAndNodes, to be
                                // parsed with And semantics.
                                if (!GetNestedFilter(binaryNode, forOrNodes, ref rrecursionCount))
                                {
                                    forAndNodes.Push(binaryNode.Right);
                                    forAndNodes.Push(binaryNode.Left);
                                }

                                break;
                            }
                        case BinaryOperatorKind.Or:
                            {
                                forOrNodes.Push(binaryNode.Right);
                                forOrNodes.Push(binaryNode.Left);
                                break;
                            }
                        default:
                            {
                                // Leaf comparison: the property name comes from the left side, or
                                // from a left-hand constant when no property is found. AddFilters
                                // records the clause.
                                string name = GetPropertyName(binaryNode.Left);
                                name = AddFilters(logicalOperator, filters, binaryNode, name);
                                break;
                            }
                    }
                }

                // A not is rewritten with De Morgan's rules into an equivalent tree without the
                // not, which is pushed back and parsed like any other node.
                if (node is UnaryOperatorNode)
                {
                    nodes.Push(ExpandUnaryOperator(node, ref rrecursionCount));
                }

                Dictionary<uint, List<ProcessFilterClause>> forAndFilters = null;
                Dictionary<uint, List<ProcessFilterClause>> forOrFilters = null;

                // Child stacks are parsed recursively after every popped node, and their groups
                // are merged into filters right away. For DateTime ge T1 and DateTime le T2, this
                // gives a single group {0: [ge T1, le T2]}.
                if (forAndNodes.Count > 0)
                {
                    ParseFilters(ref queryArgs, forAndNodes, BinaryOperatorKind.And, out forAndFilters, ref rrecursionCount);
                }

                if (forOrNodes.Count > 0)
                {
                    ParseFilters(ref queryArgs, forOrNodes, BinaryOperatorKind.Or, out forOrFilters, ref rrecursionCount);
                }

                CombineFilters(logicalOperator, filters, forAndFilters, forOrFilters);
            }

            // rrecursionCount goes up on entry and down on exit, so it tracks the current nesting
            // depth across these recursive calls.
            rrecursionCount -= 1;
        }

        /// <summary>
        /// Prepare BinaryOperatorNodes.
        /// </summary>
        /// <param name="leftBinaryNode">Left binary node.</param>
        /// <param name="rightBinaryNode">Right binary node.</param>
        /// <param name="binaryOperatorKind">Binary operator kind.</param>
        /// <returns>Binary operator node.</returns>
        public static SingleValueNode PrepareBinaryOperatorNode(SingleValueNode leftBinaryNode, SingleValueNode rightBinaryNode, BinaryOperatorKind binaryOperatorKind = BinaryOperatorKind.And)
        {
            // Builds a fresh node and leaves both operands in place. BinaryOperatorNode derives
            // its result type from the operands, so both must be typed expression nodes.
            return new BinaryOperatorNode(binaryOperatorKind, leftBinaryNode, rightBinaryNode);
        }

        /// <summary>
        /// Prepare Binary operation nodes for lazy evaluations.
        /// </summary>
        /// <param name="notOperatorFlag">Negation flag.</param>
        /// <param name="logicalOperator">Logical operator type.</param>
        /// <param name="filterNodes">Filter nodes stack.</param>
        /// <param name="outputNodes">Output nodes stack.</param>
        public static void PrepareFilterNodes(bool notOperatorFlag, BinaryOperatorKind logicalOperator, Stack<SingleValueNode> filterNodes, Stack<SingleValueNode> outputNodes)
        {
            // Under an odd number of nots the joining operator is swapped by De Morgan's rules, so
            // And becomes Or and Or becomes And.
            var opearatorKind = notOperatorFlag ? GetNegationBinaryOperatorKind(logicalOperator) : logicalOperator;

            // Exactly two collected comparisons are merged into one node, the top of the stack
            // becoming the left operand, so filterNodes holds a single combined node afterwards.
            if (filterNodes != null && filterNodes.Count == 2)
            {
                var leftNode = filterNodes.Pop();
                var rightNode = filterNodes.Pop();
                filterNodes.Push(PrepareBinaryOperatorNode(leftNode, rightNode, opearatorKind));
            }
            else if (filterNodes != null && outputNodes != null && filterNodes.Count > 0 && outputNodes.Count > 0)
            {
                // One collected comparison plus a result from a child level are joined in the same
                // way.
                var leftNode = filterNodes.Pop();
                var rightNode = outputNodes.Pop();
                filterNodes.Push(PrepareBinaryOperatorNode(leftNode, rightNode, opearatorKind));
            }
            else if (outputNodes != null && outputNodes.Count > 0)
            {
                // With no comparison at this level, the child result is moved across unchanged.
                // This case lets a whole negated subtree pass back up through its parent's stack.
                filterNodes.Push(outputNodes.Pop());
            }
        }

        /// <summary>
        /// Builds the suggestions query.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Historian Suggest query.</returns>
        public static TagSuggestQueryParameters BuildSuggestQuery(HttpRequestMessage request)
        {
            // Query defaults to "*", and the keys q, searchfields, retrievefields and type are
            // matched in any case. Field lists are split on commas without trimming, so spaces
            // after commas stay part of the names.
            var suggestParams = new TagSuggestQueryParameters() { Query = "*" };

            // Parse the query options namelyResolution, Option and DurationHours
            NameValueCollection queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);

            foreach (string queryKey in queryParams.AllKeys)
            {
                if (queryKey == null)
                {
                    continue;
                }

                string key = queryKey.ToUpperInvariant();

                switch (key)
                {
                    case "Q":
                        {
                            suggestParams.Query = queryParams[queryKey];
                            break;
                        }

                    case "SEARCHFIELDS":
                        {
                            suggestParams.SearchFields = queryParams[queryKey].Split(new char[] { ',' });
                            break;
                        }

                    case "RETRIEVEFIELDS":
                        {
                            suggestParams.RetrieveFields = queryParams[queryKey].Split(new char[] { ',' });
                            break;
                        }

                    case "TYPE":
                        {
                            suggestParams.Type = queryParams[queryKey];
                            break;
                        }

                    default:
                        {
                            break;
                        }
                }
            }

            return suggestParams;
        }

        /// <summary>
        /// Parse the skip token.
        /// </summary>
        /// <param name="skipToken">Skip token.</param>
        /// <returns>Parsed skip token.</returns>
        public static Dictionary<string, object> ParseSkipToken(string skipToken)
        {
            // Same decoding as ParseSummarySkipToken, except that the inner parameters are read as
            // HistorianQueryParameter and stored under "HistorianQueryParam", the key that
            // CompareQuery reads.
            Dictionary<string, object> parsedSkipToken = null;

            if (string.IsNullOrWhiteSpace(skipToken))
            {
                return parsedSkipToken;
            }

            var token = JsonConvert.DeserializeObject<SkipToken>(skipToken);

            if (token != null)
            {
                string fqnValue = token.FQN;

                if (string.IsNullOrWhiteSpace(fqnValue))
                {
                    return null;
                }

                DateTime lastValueDateTime;
                if (!DateTime.TryParse(token.EndDateTime, out lastValueDateTime))
                {
                    return null;
                }

                try
                {
                    var query = JsonConvert.DeserializeObject<HistorianQueryParameter>(token.QueryParams);

                    if (query == null)
                    {
                        return null;
                    }

                    parsedSkipToken = new Dictionary<string, object>()
                    {
                        { "Fqn", fqnValue },
                        { "LastValueTime", lastValueDateTime },
                        { "HistorianQueryParam", query },
                        { "QueryId", token.Qid },
                        { "RetrievalInstace", token.InstanceId },
                        { "SkipRows", token.SkipRows }
                    };
                }
                catch (Exception ex)
                {
                    Guid errorid = Guid.NewGuid();
                    ElleLixEventSource.Log.Error(string.Format("Error deserializing the skip token query object, errorId:{0}\r\n{1}", errorid, ex), string.Empty);

                    return parsedSkipToken;
                }
            }

            return parsedSkipToken;
        }

        /// <summary>
        /// Sets the start and end time of the query arguments from a DateTime filter.
        /// </summary>
        /// <param name="queryArgs">Historian query args.</param>
        /// <param name="type">Comparison type.</param>
        /// <param name="value">Date time value.</param>
        public static void ExtractEventArgs(ref ProcessValueQueryArgs queryArgs, HistorianComparisionType type, object value)
        {
            // value must be a boxed DateTimeOffset; any other type throws InvalidCastException.
            // Bounds are stored as UTC DateTimes.
            var dateTimeValue = (DateTimeOffset)value;

            if (type == HistorianComparisionType.GreaterThan || type == HistorianComparisionType.GreaterThanEqual)
            {
                queryArgs.StartDateTime = DateTime.SpecifyKind(dateTimeValue.UtcDateTime, DateTimeKind.Utc);

                // Strict comparisons become inclusive bounds by shifting one millisecond. DateTime
                // gt T starts at T + 1 ms, and DateTime lt T ends at T − 1 ms; ge and le keep T
                // itself.
                if (type == HistorianComparisionType.GreaterThan)
                {
                    queryArgs.StartDateTime = queryArgs.StartDateTime.AddMilliseconds(1);
                }
            }
            else if (type == HistorianComparisionType.LessThan || type == HistorianComparisionType.LessThanEqual)
            {
                queryArgs.EndDateTime = DateTime.SpecifyKind(dateTimeValue.UtcDateTime, DateTimeKind.Utc);

                if (type == HistorianComparisionType.LessThan)
                {
                    queryArgs.EndDateTime = queryArgs.EndDateTime.AddMilliseconds(-1);
                }
            }

            // Equality sets both bounds to the same instant. NotEqual and other comparison types
            // leave queryArgs unchanged.
            if (type == HistorianComparisionType.Equal)
            {
                queryArgs.EndDateTime = DateTime.SpecifyKind(dateTimeValue.UtcDateTime, DateTimeKind.Utc);
                queryArgs.StartDateTime = queryArgs.EndDateTime;
            }
        }

        /// <summary>
        /// Builds the search query.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Historian search query.</returns>
        public static TagSearchQueryParameters BuildSearchQuery(HttpRequestMessage request)
        {
            // Query defaults to "*" and KeyFieldName to "All". The keys q, kv, kn and type are
            // matched in any case, and everything else is ignored.
            var searchParams = new TagSearchQueryParameters() { Query = "*", KeyFieldName = "All" };

            NameValueCollection queryParams = HttpUtility.ParseQueryString(request.RequestUri.Query);

            foreach (string queryKey in queryParams.AllKeys)
            {
                if (queryKey == null)
                {
                    continue;
                }

                switch (queryKey.ToUpperInvariant())
                {
                    case "Q":
                        {
                            searchParams.Query = queryParams[queryKey];
                            break;
                        }

                    case "KV":
                        {
                            searchParams.KeyValue = queryParams[queryKey];
                            break;
                        }

                    case "KN":
                        {
                            searchParams.KeyFieldName = queryParams[queryKey];
                            break;
                        }

                    case "TYPE":
                        {
                            searchParams.Type = queryParams[queryKey];
                            break;
                        }

                    default:
                        {
                            break;
                        }
                }
            }

            return searchParams;
        }

        /// <summary>
        /// Sets the default quality rule when none was provided.
        /// </summary>
        /// <param name="query">Historian query object.</param>
        public static void CheckQualityRule(HistorianQueryParameter query)
        {
            if (string.IsNullOrWhiteSpace(query.QualityRule))
            {
                // Only a blank rule is replaced: Counter retrieval, in any case, gets OPTIMISTIC
                // and every other mode gets EXTENDED. RetrievalMode must be non-null, because
                // Equals is called on it.
                query.QualityRule = query.RetrievalMode.Equals("Counter", StringComparison.InvariantCultureIgnoreCase) ? "OPTIMISTIC" : "EXTENDED";
            }
        }

        /// <summary>
        /// Sets the default data version when none was provided.
        /// </summary>
        /// <param name="query">Historian query object.</param>
        public static void CheckDataVersionRule(HistorianQueryParameter query)
        {
            // Only a blank Version is filled in. Other values are kept as they are, without the
            // validation done by GetDataVersion.
            if (string.IsNullOrWhiteSpace(query.Version))
            {
                query.Version = "Latest";
            }
        }
        #endregion public methods 

        #region internal methods
        internal static bool BuildQueryArgs(SingleValueNode filterNode, ref ProcessValueQueryArgs queryArgs, ref int rrecursionCount)
        {
            var valueStack = new Stack<SingleValueNode>();
            // The root is parsed as if under an OR, so a single top-level comparison forms its own
            // group 0. The resulting groups are then applied to queryArgs.
            valueStack.Push(filterNode);

            Dictionary<uint, List<ProcessFilterClause>> filters;
            ParseFilters(ref queryArgs, valueStack, BinaryOperatorKind.Or, out filters, ref rrecursionCount);

            return AddFilters(filters, ref queryArgs);
        }

        /// <summary>
        /// Determines whether [is current query different than saved skip token query] [the specified query].
        /// </summary>
        /// <param name="query">New Query.</param>
        /// <param name="parsedSkipToken">Paresed skip token.</param>
        /// <returns>Returns true if current query and skip token query differ; Returns false otherwise.</returns>
        internal static bool CompareQuery(HistorianQueryParameter query, Dictionary<string, object> parsedSkipToken)
        {
            // Reports whether a skip token belongs to a different query, in which case paging
            // cannot continue. The dictionary must come from ParseSkipToken, since it reads the
            // "HistorianQueryParam" and "Fqn" keys.
            var queryParams = parsedSkipToken["HistorianQueryParam"] as HistorianQueryParameter;

            if (!query.FullyQualifiedTagNames.Contains(parsedSkipToken["Fqn"]))
            {
                return true;
            }

            // Retrieval mode is compared without regard to case, while resolution and deadbands
            // must match exactly.
            if (query.RetrievalMode.ToUpperInvariant() != queryParams.RetrievalMode.ToUpperInvariant())
            {
                return true;
            }

            if (query.Resolution != queryParams.Resolution)
            {
                return true;
            }

            if (query.TimeDeadband != queryParams.TimeDeadband)
            {
                return true;
            }

            if (query.ValueDeadband != queryParams.ValueDeadband)
            {
                return true;
            }

            // The token's last value time must fall inside the query window, as tested by InRange.
            // StartTime and EndTime must have values, and .DateTime drops their offsets before the
            // comparison.
            if (!Convert.ToDateTime(parsedSkipToken["LastValueTime"]).InRange(query.StartTime.Value.DateTime, query.EndTime.Value.DateTime))
            {
                return true;
            }

            return false;
        }

        internal static SingleValueNode ExpandUnaryOperator(SingleValueNode node, ref int recursionCount)
        {
            // Starts with no negation and an Or context, and returns the single rewritten node.
            // Trace for not (x gt 1 and y eq 2): the not flips the flag, the AND's children become
            // x le 1 and y ne 2, and they are joined with Or to give (y ne 2) or (x le 1).
            var valueStack = new Stack<SingleValueNode>();
            valueStack.Push(node);

            Stack<SingleValueNode> filters;
            GetNegationNodes(valueStack, false, BinaryOperatorKind.Or, out filters, ref recursionCount);
            // When the not wraps something other than a binary or unary operator node, for example
            // a bare boolean property, no node is produced and Pop throws
            // InvalidOperationException.
            return filters.Pop();
        }

        /// <summary>
        /// Recursive core of the not expansion. filters collects the rewritten comparisons for this
        /// level, and notOperator records whether an odd number of nots applies here.
        /// </summary>
        internal static void GetNegationNodes(Stack<SingleValueNode> nodes, bool notOperator, BinaryOperatorKind logicalOperator, out Stack<SingleValueNode> filters, ref int recursionCount)
        {
            var forOrNodes = new Stack<SingleValueNode>();
            var opKind = logicalOperator;
            recursionCount += 1;
            filters = new Stack<SingleValueNode>();

            while (nodes.Count > 0)
            {
                SingleValueNode node = nodes.Pop();

                if (node is ConvertNode)
                {
                    nodes.Push((node as ConvertNode).Source);
                    // A conversion wrapper is unwrapped and the loop continues at once, so the
                    // merging step at the end of the loop body is skipped for it.
                    continue;
                }
                else if (node is BinaryOperatorNode)
                {
                    var binaryNode = node as BinaryOperatorNode;

                    switch (binaryNode.OperatorKind)
                    {
                        case BinaryOperatorKind.Or:
                        case BinaryOperatorKind.And:
                            {
                                // The children of And or Or go to a child stack, and opKind
                                // remembers which operator joined them, so the recursive call can
                                // join them again, negated if needed.
                                forOrNodes.Push(binaryNode.Right);
                                forOrNodes.Push(binaryNode.Left);
                                opKind = binaryNode.OperatorKind;
                                break;
                            }
                        default:
                            {
                                // Comparisons are rebuilt with the negated operator when the flag
                                // is set, so gt becomes le and eq becomes ne.
                                filters.Push(UpdateFilter(binaryNode, notOperator));
                                break;
                            }
                    }
                }

                if (node is UnaryOperatorNode)
                {
                    // Each not flips the flag. The flipped value stays in force for the rest of
                    // this level's loop, and any binary or unary operand is pushed to be rewritten
                    // under it.
                    notOperator = !notOperator;
                    var unaryNode = node as UnaryOperatorNode;

                    if (unaryNode.OperatorKind.CompareTo(UnaryOperatorKind.Not) == 0)
                    {
                        var kind = unaryNode.Operand.Kind;
                        switch (kind)
                        {
                            case QueryNodeKind.BinaryOperator:
                            case QueryNodeKind.UnaryOperator:
                                {
                                    nodes.Push(unaryNode.Operand);
                                    break;
                                }

                            default:
                                {
                                    break;
                                }
                        }
                    }
                }

                Stack<SingleValueNode> forOrFilters = null;

                if (forOrNodes.Count > 0)
                {
                    GetNegationNodes(forOrNodes, notOperator, opKind, out forOrFilters, ref recursionCount);
                }

                // Merges this pass's results. Two comparisons are joined, or a comparison is
                // joined with the child result, or the child result is moved up, using
                // logicalOperator, which is swapped when the flag is set.
                PrepareFilterNodes(notOperator, logicalOperator, filters, forOrFilters);
            }

            recursionCount -= 1;
        }


        internal static void SetUserQueryOptions(ODataQueryOptions opts, SummaryQueryParameter query)
        {
            // Records $top only when no "top" entry exists yet, so a TOP from SQL or from the
            // typed parameters takes precedence over $top.
            if (opts.Top != null && !query.UserQueryOptions.ContainsKey("top"))
            {
                query.UserQueryOptions.Add("top", opts.Top.Value);
            }
        }

        internal static void SetUserQueryOptions(ODataQueryOptions opts, HistorianQueryParameter query)
        {
            if (opts.Top != null && !query.UserQueryOptions.ContainsKey("top"))
            {
                query.UserQueryOptions.Add("top", opts.Top.Value);
            }
        }
        #endregion
        #region private methods
        private static string AddFilters(BinaryOperatorKind logicalOperator, Dictionary<uint, List<ProcessFilterClause>> filters, BinaryOperatorNode binaryNode, string property)
        {
            if (string.IsNullOrEmpty(property))
            {
                // When the left side is not a property, for example a literal compared with a
                // property, the left constant is used as the name. A null name adds nothing.
                property = GetNodeValue<string>(binaryNode.Left);
            }

            // The value is read without a type, so a DateTimeOffset stays boxed for
            // ExtractEventArgs. ToHistorianOperator throws for operators other than the six
            // comparisons.
            var compareValue = GetNodeValue<object>(binaryNode.Right);

            if (!string.IsNullOrEmpty(property))
            {
                var filter = new ProcessFilterClause()
                {
                    PropertyName = property,
                    ComparisonType = ToHistorianOperator(binaryNode.OperatorKind),
                    PropertyValue = compareValue
                };

                var filterList = new List<ProcessFilterClause>
                {
                    filter
                };

                // Under Or, or when no group exists yet, the clause opens a new group keyed by the
                // current count, which keeps the keys contiguous from 0. Under And it joins group
                // 0.
                if (logicalOperator == BinaryOperatorKind.Or || filters.Count == 0)
                {
                    filters.Add((uint)filters.Count, filterList);
                }
                else
                {
                    filters[0].Add(filter);
                }
            }
            return property;
        }

        private static bool AddFilters(Dictionary<uint, List<ProcessFilterClause>> filters, ref ProcessValueQueryArgs queryargs)
        {
            var index = 0;
            // Groups are read by index from 0 to Count − 1, which relies on every insertion using
            // filters.Count as its key.
            for (; index < filters.Count; index++)
            {
                foreach (var filter in filters[(uint)index])
                {
                    var propName = filter.PropertyName;
                    switch (propName)
                    {
                        // Only clauses on "DateTime", with exact case, affect the arguments; all
                        // other properties are ignored. Groups are applied in turn, so with
                        // DateTime ge T1 or DateTime ge T2, the start ends at T2.
                        case "DateTime":
                            {
                                ExtractEventArgs(ref queryargs, filter.ComparisonType, filter.PropertyValue);

                                break;
                            }

                        default:
                            break;
                    }
                }
            }

            // Returns true in every case; rejection only happens through exceptions thrown
            // earlier.
            return true;
        }

        private static void AddingMixedFilters(Dictionary<uint, List<ProcessFilterClause>> filters, Dictionary<uint, List<ProcessFilterClause>> forAndFilters, Dictionary<uint, List<ProcessFilterClause>> forOrFilters)
        {
            var index = 0;
            // Cross product of the two group sets. Each new group holds an OR group's clauses
            // followed by an AND group's clauses. Two AND groups and three OR groups give six new
            // groups, appended after any existing ones.
            for (; index < forAndFilters.Count; index++)
            {
                var orIndex = 0;
                for (; orIndex < forOrFilters.Count; orIndex++)
                {
                    var filterList = new List<ProcessFilterClause>();
                    filterList.AddRange(forOrFilters[(uint)orIndex]);

                    foreach (var filter in forAndFilters[(uint)index])
                    {
                        filterList.Add(filter);
                    }

                    filters.Add((uint)filters.Count, filterList);
                }
            }
        }

        private static void CheckSkipToken(HttpResponseMessage message, ProcessValueQueryArgs queryArgs, ODataQueryOptions queryOptions, ref bool isSQLQuery, out bool isSkipToken, out DateTime eventContinuationTime, out Guid eventContinuationId, out uint sqlTop)
        {
            isSkipToken = false;
            // Defaults describe "no continuation". The time falls back to the current start bound
            // so that the out value is always set.
            eventContinuationTime = queryArgs.StartDateTime;
            eventContinuationId = Guid.Empty;
            sqlTop = 0;

            if (queryOptions.RawValues.SkipToken != null && queryOptions.RawValues.SkipToken.Length > 0)
            {
                try
                {
                    // The plain-text token has the form time|guid for OData requests and
                    // time|guid|top for SQL requests. Both the time and the guid must parse, or
                    // the catch turns the exception into the shared 500 response.
                    string[] tokenVariable = queryOptions.RawValues.SkipToken.Split(new char[] { '|' });

                    if (tokenVariable.Length >= 2)
                    {
                        eventContinuationTime = DateTime.Parse(tokenVariable[0]);
                        eventContinuationId = Guid.Parse(tokenVariable[1]);

                        // For SQL requests the third segment is required: with only two segments,
                        // reading index 2 throws, and the catch reports it.
                        if (isSQLQuery)
                        {
                            sqlTop = Convert.ToUInt32(tokenVariable[2]);
                        }

                        isSkipToken = true;
                    }
                }
                catch (Exception ex)
                {
                    message.Content = new StringContent("Valid skipToken Clause is not provided" + ex.Message.ToString());
                    throw new HttpResponseException(message);
                }

                // A non-empty token with fewer than two segments never sets isSkipToken, and is
                // rejected here.
                if (!isSkipToken)
                {
                    message.Content = new StringContent("Valid skipToken Clause is not provided");
                    throw new HttpResponseException(message);
                }
            }
        }

        private static void CombineFilters(BinaryOperatorKind logicalOperator, Dictionary<uint, List<ProcessFilterClause>> filters, Dictionary<uint, List<ProcessFilterClause>> forAndFilters, Dictionary<uint, List<ProcessFilterClause>> forOrFilters)
        {
            // Joins the groups parsed from child stacks into filters. If both kinds exist,
            // MixFilters decides based on logicalOperator. If only OR groups exist, each is
            // appended as a separate alternative.
            if (forOrFilters != null && forOrFilters.Count > 0)
            {
                if (forAndFilters != null && forAndFilters.Count > 0)
                {
                    MixFilters(logicalOperator, filters, forAndFilters, forOrFilters);
                }
                else
                {
                    foreach (var item in forOrFilters)
                    {
                        filters.Add((uint)filters.Count, item.Value);
                    }
                }
            }
            else if (forAndFilters != null && forAndFilters.Count > 0)
            {
                // AND groups under an And parent are distributed: every clause of each AND group
                // is appended to every existing group. For example, {0:[A], 1:[B]} with AND group
                // [C] becomes {0:[A,C], 1:[B,C]}.
                if (filters.Count > 0 && logicalOperator == BinaryOperatorKind.And)
                {
                    var andIndex = 0;
                    for (; andIndex < forAndFilters.Count; andIndex++)
                    {
                        var orIndex = 0;
                        for (; orIndex < filters.Count; orIndex++)
                        {
                            foreach (var item in forAndFilters[(uint)andIndex])
                            {
                                filters[(uint)orIndex].Add(item);
                            }
                        }
                    }
                }
                else
                {
                    // Otherwise each AND group is appended as a new alternative, keyed by the
                    // running count.
                    foreach (var item in forAndFilters)
                    {
                        filters.Add((uint)filters.Count, item.Value);
                    }
                }
            }
        }

        private static void GetDailySummaryQuery(SummaryQueryParameter queryParam)
        {
            QueryTimeHelper.GetDailySummary(queryParam);
        }

        private static void GetHourlySummaryQuery(SummaryQueryParameter queryParam)
        {
            QueryTimeHelper.GetHourlySummaryQuery(queryParam);
        }

        private static void GetMinutelySummaryQuery(SummaryQueryParameter queryParam)
        {
            QueryTimeHelper.GetMinutelySummaryQuery(queryParam);
        }

        private static BinaryOperatorKind GetNegationBinaryOperatorKind(BinaryOperatorKind logicalOperator)
        {
            // Maps an operator to its logical negation by De Morgan's rules: ge becomes lt, eq
            // becomes ne, and And becomes Or. Kinds not listed return Or.
            BinaryOperatorKind negationOperator = BinaryOperatorKind.Or;
            switch (logicalOperator)
            {
                case BinaryOperatorKind.Or:
                    negationOperator = BinaryOperatorKind.And;
                    break;
                case BinaryOperatorKind.And:
                    negationOperator = BinaryOperatorKind.Or;
                    break;
                case BinaryOperatorKind.Equal:
                    negationOperator = BinaryOperatorKind.NotEqual;
                    break;
                case BinaryOperatorKind.NotEqual:
                    negationOperator = BinaryOperatorKind.Equal;
                    break;
                case BinaryOperatorKind.GreaterThan:
                    negationOperator = BinaryOperatorKind.LessThanOrEqual;
                    break;
                case BinaryOperatorKind.GreaterThanOrEqual:
                    negationOperator = BinaryOperatorKind.LessThan;
                    break;
                case BinaryOperatorKind.LessThan:
                    negationOperator = BinaryOperatorKind.GreaterThanOrEqual;
                    break;
                case BinaryOperatorKind.LessThanOrEqual:
                    negationOperator = BinaryOperatorKind.GreaterThan;
                    break;
            }

            return negationOperator;
        }

        private static bool GetNestedFilter(SingleValueNode inputNode, Stack<SingleValueNode> filterNodes, ref int recursionCount)
        {
            // Scans an AND subtree for an OR. When it finds one, it distributes the collected
            // comparisons over it into filterNodes and returns true. When it finds none it returns
            // false, and the comparisons gathered locally are discarded so the caller can split
            // the AND normally.
            bool hasNodes = false;
            var valueStack = new Stack<SingleValueNode>();
            var filters = new Stack<SingleValueNode>();
            valueStack.Push(inputNode);

            while (valueStack.Count > 0)
            {
                SingleValueNode node = valueStack.Pop();

                if (node is ConvertNode)
                {
                    valueStack.Push((node as ConvertNode).Source);
                }
                else if (node is BinaryOperatorNode)
                {
                    var binaryNode = node as BinaryOperatorNode;

                    if (binaryNode.OperatorKind.CompareTo(BinaryOperatorKind.And) == 0)
                    {
                        valueStack.Push(binaryNode.Right);
                        valueStack.Push(binaryNode.Left);
                    }
                    else if (binaryNode.OperatorKind.CompareTo(BinaryOperatorKind.Or) == 0)
                    {
                        // GetFilterNodes empties valueStack, so reaching the first OR ends this
                        // loop.
                        hasNodes = GetFilterNodes(valueStack, filters, binaryNode, filterNodes);
                    }
                    else
                    {
                        filters.Push(binaryNode);
                    }
                }
                else if (node is UnaryOperatorNode)
                {
                    // A not inside the AND is rewritten before scanning continues, so an OR
                    // produced by De Morgan's rules is also found.
                    valueStack.Push(ExpandUnaryOperator(node, ref recursionCount));
                }
                else
                {
                    filters.Push(node);
                }
            }

            return hasNodes;
        }

        /// <summary>
        /// Returns the declared name of a property access node, reached directly or through one
        /// ConvertNode. Any other node gives null, which callers treat as "no property".
        /// </summary>
        private static string GetPropertyName(SingleValueNode node)
        {
            if (node is ConvertNode)
            {
                ConvertNode cnvNode = node as ConvertNode;
                if (cnvNode.Source is SingleValuePropertyAccessNode)
                {
                    return (cnvNode.Source as SingleValuePropertyAccessNode).Property.Name;
                }
            }

            if (node is SingleValuePropertyAccessNode)
            {
                return (node as SingleValuePropertyAccessNode).Property.Name;
            }

            return null;
        }

        private static void MixFilters(BinaryOperatorKind logicalOperator, Dictionary<uint, List<ProcessFilterClause>> filters, Dictionary<uint, List<ProcessFilterClause>> forAndFilters, Dictionary<uint, List<ProcessFilterClause>> forOrFilters)
        {
            // Under Or, the AND groups and then the OR groups are all appended as separate
            // alternatives. Under And, each pair is combined through AddingMixedFilters.
            if (logicalOperator == BinaryOperatorKind.Or)
            {
                var index = 0;
                for (; index < forAndFilters.Count; index++)
                {
                    filters.Add((uint)filters.Count, forAndFilters[(uint)index]);
                }

                index = 0;
                for (; index < forOrFilters.Count; index++)
                {
                    filters.Add((uint)filters.Count, forOrFilters[(uint)index]);
                }
            }
            else
            {
                AddingMixedFilters(filters, forAndFilters, forOrFilters);
            }
        }

        private static bool ParseSQLStatement(HttpResponseMessage message, NameValueCollection queryParms, string key, ref bool isSqlTop, ref HistorianQueryParameter queryParam, out string filterstring, out string selectstring, out uint top)
        {
            // Parses with the SQL Server 2008 grammar. The argument true enables quoted
            // identifiers, so double-quoted names are read as column names.
            var sqlParser = new TSql100Parser(true);

            IList<ParseError> parseError;

            // The SQL text is the decoded query-string value stored under this key.
            TextReader queryReader = new StringReader(queryParms[key]);

            TSqlScript script = sqlParser.Parse(queryReader, out parseError) as TSqlScript;

            // Any syntax error yields a generic "Invalid SQL Query." response without the parser's
            // details.
            if (parseError.Count > 0)
            {
                message.Content = new StringContent("Invalid SQL Query.");
                throw new HttpResponseException(message);
            }

            try
            {
                // Only the first statement of the first batch is used. A non-SELECT makes the cast
                // yield null and the access throw, and the catch below then returns the full
                // exception text.
                QueryExpression qs = (script.Batches[0].Statements[0] as SelectStatement).QueryExpression;

                selectstring = SQLParser.ProcessSQLColumns(qs);

                filterstring = string.Empty;

                if ((qs as QuerySpecification).WhereClause != null)
                {
                    // The WHERE condition is read as a single BinaryExpression. Other condition
                    // forms make the cast throw, which is reported through the same catch.
                    BinaryExpression binaryexp = (BinaryExpression)(qs as QuerySpecification).WhereClause.SearchCondition;

                    filterstring = ProcessSQLBinaryExpression(binaryexp, ref queryParam);

                    // Defaults are applied after the WHERE clause has had a chance to set
                    // RetrievalMode, QualityRule and Version.
                    CheckQualityRule(queryParam);

                    CheckDataVersionRule(queryParam);


                    // Any trailing "and" words are removed so that the text can be parsed as an
                    // OData filter.
                    filterstring = TrimAndOperator(filterstring);
                }

                // TOP is read last; isSqlTop tells BuildFilterFromSQL whether to honour the
                // returned count.
                top = QueryHelper.ProcessSQLTop(qs, ref isSqlTop);
            }
            catch (Exception ex)
            {
                message.Content = new StringContent(ex.ToString());
                throw new HttpResponseException(message);
            }

            return true;
        }

        /// <summary>
        /// Same FQN and DateTime walk as in BuildQuery, applied to an existing query. Tags are
        /// sorted and de-duplicated, and the date window is recalculated at the end.
        /// </summary>
        private static void PrepareFilters(FilterQueryOption filter, HistorianQueryParameter query)
        {
            List<string> fullyQualifiedTagNames = new List<string>();

            // value stack
            var valueStack = new Stack<SingleValueNode>();

            valueStack.Push(filter.FilterClause.Expression);

            while (valueStack.Count > 0)
            {
                SingleValueNode n = valueStack.Pop();

                if (n is ConvertNode)
                {
                    valueStack.Push((n as ConvertNode).Source);
                }
                else if (n is BinaryOperatorNode)
                {
                    var b = n as BinaryOperatorNode;
                    var kind = b.OperatorKind;

                    switch (kind)
                    {
                        case BinaryOperatorKind.And:
                            {
                                valueStack.Push(b.Right);
                                valueStack.Push(b.Left);
                                break;
                            }

                        case BinaryOperatorKind.Or:
                            {
                                valueStack.Push(b.Right);
                                valueStack.Push(b.Left);
                                break;
                            }

                        case BinaryOperatorKind.Equal: // eq
                            {
                                string propName = GetPropertyName(b.Left)?.ToUpperInvariant();
                                switch (propName)
                                {
                                    case "FQN":
                                        {
                                            string tagName = GetNodeValue<string>(b.Right);
                                            fullyQualifiedTagNames.Add(tagName);
                                            break;
                                        }

                                    default:
                                        {
                                            break;
                                        }
                                }

                                break;
                            }
                        case BinaryOperatorKind.GreaterThan: // gt
                        case BinaryOperatorKind.GreaterThanOrEqual: // ge
                            {
                                // Filter only by DateTime
                                if (string.Equals(GetPropertyName(b.Left), "DATETIME", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    QueryTimeHelper.UpdateStartDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                }

                                break;
                            }
                        case BinaryOperatorKind.LessThan: // lt
                        case BinaryOperatorKind.LessThanOrEqual: // le
                            {
                                // Filter only by DateTime
                                if (string.Equals(GetPropertyName(b.Left), "DATETIME", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    QueryTimeHelper.UpdateEndDateTime(query, GetNodeValue<DateTimeOffset>(b.Right));
                                }

                                break;
                            }
                    }
                }
            }

            fullyQualifiedTagNames.Sort();

            query.FullyQualifiedTagNames = fullyQualifiedTagNames.Distinct();

            QueryTimeHelper.UpdateQueryDateTime(query, isSummary: false);
        }

        private static void ProcessOrderBy(ProcessValueQueryArgs queryArgs, ODataQueryOptions queryOptions)
        {
            if (queryOptions.OrderBy != null)
            {
                bool ascending = false;
                OrderByDirection direction = OrderByDirection.Ascending;
                // Only the first property node named "DateTime", with exact case, sets the
                // direction. Other property nodes are skipped. Any node that is not a property,
                // reached before that point, throws ODataException.
                foreach (OrderByNode orderByNode in queryOptions.OrderBy.OrderByNodes)
                {
                    var orderByPropertyNode = orderByNode as OrderByPropertyNode;
                    if (orderByPropertyNode != null)
                    {
                        if (orderByPropertyNode.Property.Name != "DateTime")
                        {
                            continue;
                        }

                        ascending = true;
                        direction = orderByNode.Direction;

                        break;
                    }

                    throw new ODataException("Only ordering by fixed properties is supported");
                }

                // Without a DateTime ordering the order set by the caller stays in force; for
                // BuildFilterFromSQL that is Ascending.
                if (ascending)
                {
                    if (direction == OrderByDirection.Ascending)
                    {
                        queryArgs.ProcessValueOrder = HistorianPVOrder.Ascending;
                    }
                    else if (direction == OrderByDirection.Descending)
                    {
                        queryArgs.ProcessValueOrder = HistorianPVOrder.Descending;
                    }
                }
            }
        }

        private static void ProcessSkip(HttpResponseMessage message, ProcessValueQueryArgs queryArgs, ODataQueryOptions queryOptions)
        {
            if (queryOptions.Skip != null)
            {
                // Negative values raise the shared 500 response. Non-negative values are stored as
                // uint.
                if (queryOptions.Skip.Value < 0)
                {
                    message.Content = new StringContent("Limit must have a non-negative value: Parameter 'Skip'");
                    throw new HttpResponseException(message);
                }

                queryArgs.SkipCount = (uint)queryOptions.Skip.Value;
            }
        }

        private static void ProcessTop(HttpResponseMessage message, ProcessValueQueryArgs queryArgs, ODataQueryOptions queryOptions)
        {
            if (queryOptions.Top != null)
            {
                // Same check for $top. The value becomes the per-page count that
                // BuildFilterFromSQL may later clip.
                if (queryOptions.Top.Value < 0)
                {
                    message.Content = new StringContent("Limit must have a non-negative value: Parameter 'Top'");
                    throw new HttpResponseException(message);
                }

                queryArgs.ProcessValueCount = (uint)queryOptions.Top.Value;
            }
        }

        private static bool StartsWithPredicate(string str, string[] predicates)
        {
            // The piece is trimmed on the left and lowercased, but the predicates are compared as
            // given, so they must be passed in lowercase. For example, " OR x" matches "or".
            return predicates.Any(s => str.TrimStart().ToLower().StartsWith(s));
        }

        private static HistorianComparisionType ToHistorianOperator(BinaryOperatorKind filterOperation)
        {
            // Maps the six OData comparisons to historian comparison types. Logical and arithmetic
            // operators throw, which rejects filters such as "a add b".
            HistorianComparisionType oper = HistorianComparisionType.Equal;

            switch (filterOperation)
            {
                case BinaryOperatorKind.Equal:
                    {
                        oper = HistorianComparisionType.Equal;
                        break;
                    }

                case BinaryOperatorKind.GreaterThan:
                    {
                        oper = HistorianComparisionType.GreaterThan;
                        break;
                    }

                case BinaryOperatorKind.GreaterThanOrEqual:
                    {
                        oper = HistorianComparisionType.GreaterThanEqual;
                        break;
                    }

                case BinaryOperatorKind.LessThan:
                    {
                        oper = HistorianComparisionType.LessThan;
                        break;
                    }

                case BinaryOperatorKind.LessThanOrEqual:
                    {
                        oper = HistorianComparisionType.LessThanEqual;
                        break;
                    }

                case BinaryOperatorKind.NotEqual:
                    {
                        oper = HistorianComparisionType.NotEqual;
                        break;
                    }

                default:
                    {
                        throw new Exception(string.Format("{0} operator is not supported", filterOperation));
                    }
            }

            return oper;
        }

        /// <summary>
        /// Odatas the operator.
        /// </summary>
        /// <param name="filterOperation">The filter operation.</param>
        /// <returns>Odata string operator.</returns>
        private static string ToODataOperator(BinaryExpressionType filterOperation)
        {
            string oper;

            // Both SQL spellings of inequality, <> and !=, map to "ne". Arithmetic and other
            // expression types throw, and ParseSQLStatement turns that into an error response.
            switch (filterOperation)
            {
                case BinaryExpressionType.Equals:
                    {
                        oper = "eq";
                        break;
                    }

                case BinaryExpressionType.GreaterThan:
                    {
                        oper = "gt";
                        break;
                    }

                case BinaryExpressionType.GreaterThanOrEqual:
                    {
                        oper = "ge";
                        break;
                    }

                case BinaryExpressionType.LessThan:
                    {
                        oper = "lt";
                        break;
                    }

                case BinaryExpressionType.LessThanOrEqual:
                    {
                        oper = "le";
                        break;
                    }

                case BinaryExpressionType.NotEqualToBrackets:
                case BinaryExpressionType.NotEqualToExclamation:
                    {
                        oper = "ne";
                        break;
                    }

                case BinaryExpressionType.And:
                    {
                        oper = "and";
                        break;
                    }

                case BinaryExpressionType.Or:
                    {
                        oper = "or";
                        break;
                    }

                default:
                    {
                        throw new Exception(string.Format("{0} operator is not supported", filterOperation));
                    }
            }

            return oper;
        }

        /// <summary>
        /// Updates the filter.
        /// </summary>
        /// <param name="binaryNode">The binary node.</param>
        /// <param name="notOperator">if set to <c>true</c> [not].</param>
        /// <returns>SingleValueNode.</returns>
        private static SingleValueNode UpdateFilter(BinaryOperatorNode binaryNode, bool notOperator)
        {
            // Builds a copy of the comparison with the same operands, negating the operator when
            // it sits under an odd number of nots. For example, not (DateTime gt T) becomes
            // DateTime le T.
            var operatorKind = notOperator ? GetNegationBinaryOperatorKind(binaryNode.OperatorKind) : binaryNode.OperatorKind;
            return PrepareBinaryOperatorNode(binaryNode.Left, binaryNode.Right, operatorKind);
        }

        /// <summary>
        /// Process query option.
        /// </summary>
        /// <param name="query">Query object.</param>
        /// <param name="firstexpression">First expression.</param>
        /// <param name="secondexpression">Second expression.</param>
        private static void ProcessQueryOption(HistorianQueryParameter query, String firstexpression, String secondexpression)
        {
            switch (firstexpression.ToLower())
            {
                case "retrievalmode":
                    // String options have every leading and trailing single quote stripped, so
                    // 'Cyclic' becomes Cyclic.
                    query.RetrievalMode = secondexpression.TrimEnd('\'').TrimStart('\'');
                    break;

                case "resolution":
                    double resolution;
                    // Numeric options are parsed as written: 5 parses, but a quoted '5' keeps its
                    // quotes and throws ArgumentException.
                    if (!double.TryParse(secondexpression, out resolution))
                    {
                        throw new ArgumentException(Resources.InvalidResolution);
                    }

                    query.Resolution = resolution;
                    break;

                case "timedeadband":
                    int timeDeadBand;
                    if (!int.TryParse(secondexpression, out timeDeadBand))
                    {
                        throw new ArgumentException(Resources.InvalidTimeDeadBand);
                    }

                    query.TimeDeadband = timeDeadBand;
                    break;

                case "valuedeadband":
                    double valueDeadBand;
                    if (!double.TryParse(secondexpression, out valueDeadBand))
                    {
                        throw new ArgumentException(Resources.InvalidValueDeadBand);
                    }

                    query.ValueDeadband = valueDeadBand;
                    break;

                case "qualityrule":
                    query.QualityRule = secondexpression.TrimEnd('\'').TrimStart('\'');
                    break;

                case "interpolationtype":
                    query.InterpolationType = secondexpression.TrimEnd('\'').TrimStart('\'');
                    break;

                case "version":
                    // Version and Option are stripped of quotes and then validated against their
                    // allowed values, throwing for anything else.
                    query.Version = GetDataVersion(secondexpression.TrimEnd('\'').TrimStart('\''));
                    break;

                case "option":
                    query.Option = GetQueryOption(secondexpression.TrimEnd('\'').TrimStart('\''));
                    break;

                default:
                    break;
            }
        }

        private static string GetSecondExpression(BinaryExpression binaryexp, ref HistorianQueryParameter query)
        {
            string secondexpression;
            // A leaf is turned into its token text by SQLParser. A nested binary expression is
            // converted recursively, with the same ref query so that option assignments reach it.
            if (!(binaryexp.SecondExpression is BinaryExpression))
            {
                secondexpression = SQLParser.GetNodeTokenText(binaryexp.SecondExpression);
            }
            else
            {
                secondexpression = ProcessSQLBinaryExpression(binaryexp.SecondExpression as BinaryExpression, ref query);
            }

            return secondexpression;
        }

        private static string GetFirstExpression(BinaryExpression binaryexp, ref HistorianQueryParameter query)
        {
            string firstexpression;
            if (!(binaryexp.FirstExpression is BinaryExpression))
            {
                firstexpression = SQLParser.GetNodeTokenText(binaryexp.FirstExpression);
            }
            else
            {
                firstexpression = ProcessSQLBinaryExpression(binaryexp.FirstExpression as BinaryExpression, ref query);
            }

            return firstexpression;
        }

        private static string GetSecondExpressionV2(BinaryExpression binaryexp, ref HistorianQueryParameter query)
        {
            string secondexpression;
            // V2 counterpart: nested expressions recurse into ProcessSQLBinaryExpressionV2,
            // keeping the whole tree on the V2 rules.
            if (!(binaryexp.SecondExpression is BinaryExpression))
            {
                secondexpression = SQLParser.GetNodeTokenText(binaryexp.SecondExpression);
            }
            else
            {
                secondexpression = ProcessSQLBinaryExpressionV2(binaryexp.SecondExpression as BinaryExpression, ref query);
            }

            return secondexpression;
        }

        private static string GetFirstExpressionV2(BinaryExpression binaryexp, ref HistorianQueryParameter query)
        {
            string firstexpression;
            if (!(binaryexp.FirstExpression is BinaryExpression))
            {
                firstexpression = SQLParser.GetNodeTokenText(binaryexp.FirstExpression);
            }
            else
            {
                firstexpression = ProcessSQLBinaryExpressionV2(binaryexp.FirstExpression as BinaryExpression, ref query);
            }

            return firstexpression;
        }

        private static string GetExpressionCast(string firstexpression, string secondexpression)
        {
            string cast;

            // Either operand being the bare name datetime, in any case, selects the datetimeoffset
            // prefix. Every other pair gets a single space.
            if (firstexpression.ToLower() == "datetime" || secondexpression.ToLower() == "datetime")
            {
                cast = " datetimeoffset";
            }
            else
            {
                cast = " ";
            }

            return cast;
        }
        #endregion
    }
}
