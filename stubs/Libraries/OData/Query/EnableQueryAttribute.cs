// Stand-in for EnableQueryAttribute of System.Web.Http.OData (Web API OData v3), which no registry serves here:
// the action filter that validates the query options of a request and applies them to the action's result.
// Only the members that the project calls; written from those callers and the documented behaviour.
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query;
using Microsoft.Data.OData;

namespace System.Web.Http.OData
{
    /// <summary>
    /// Applies the query options of the request to the collection an action returns: validates them with the
    /// attribute's settings (ValidateQuery), then applies $filter, $orderby, $skip and $top (ApplyQuery). For a
    /// single object only $select/$expand are kept. An invalid query gives 400 with the error's message.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class EnableQueryAttribute : ActionFilterAttribute
    {
        private readonly ODataValidationSettings validationSettings = new ODataValidationSettings();

        private readonly ODataQuerySettings querySettings = new ODataQuerySettings();

        /// <summary>Gets or sets the largest number of nodes of the $filter tree (default 100).</summary>
        public int MaxNodeCount
        {
            get { return this.validationSettings.MaxNodeCount; }
            set { this.validationSettings.MaxNodeCount = value; }
        }

        /// <summary>Gets or sets the arithmetic operators allowed in $filter.</summary>
        public AllowedArithmeticOperators AllowedArithmeticOperators
        {
            get { return this.validationSettings.AllowedArithmeticOperators; }
            set { this.validationSettings.AllowedArithmeticOperators = value; }
        }

        /// <summary>Gets or sets the functions allowed in $filter.</summary>
        public AllowedFunctions AllowedFunctions
        {
            get { return this.validationSettings.AllowedFunctions; }
            set { this.validationSettings.AllowedFunctions = value; }
        }

        /// <summary>Gets or sets the logical operators allowed in $filter.</summary>
        public AllowedLogicalOperators AllowedLogicalOperators
        {
            get { return this.validationSettings.AllowedLogicalOperators; }
            set { this.validationSettings.AllowedLogicalOperators = value; }
        }

        /// <summary>Gets or sets the query options allowed.</summary>
        public AllowedQueryOptions AllowedQueryOptions
        {
            get { return this.validationSettings.AllowedQueryOptions; }
            set { this.validationSettings.AllowedQueryOptions = value; }
        }

        /// <summary>Gets or sets whether constants become parameters (no effect on in-memory queries).</summary>
        public bool EnableConstantParameterization
        {
            get { return this.querySettings.EnableConstantParameterization; }
            set { this.querySettings.EnableConstantParameterization = value; }
        }

        /// <summary>Gets or sets whether a result cut without $orderby is ordered by key first.</summary>
        public bool EnsureStableOrdering
        {
            get { return this.querySettings.EnsureStableOrdering; }
            set { this.querySettings.EnsureStableOrdering = value; }
        }

        /// <summary>Gets or sets the largest number of results; 0 for no limit.</summary>
        public int PageSize
        {
            get { return this.querySettings.PageSize ?? 0; }
            set { this.querySettings.PageSize = value > 0 ? value : (int?)null; }
        }

        /// <summary>Applies the query to the action's result; an ODataException gives 400.</summary>
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            HttpResponseMessage response = actionExecutedContext.Response;
            var content = response == null || !response.IsSuccessStatusCode ? null : response.Content as ObjectContent;
            if (content == null || content.Value == null || content.Value is string)
            {
                return;
            }

            HttpRequestMessage request = actionExecutedContext.Request;
            try
            {
                Type elementType = ODataQueryParameterBindingAttribute.GetElementType(content.Value.GetType());
                var context = new ODataQueryContext(request.ODataProperties().Model, elementType ?? content.Value.GetType());
                var queryOptions = new ODataQueryOptions(context, request);
                this.ValidateQuery(request, queryOptions);

                if (elementType != null)
                {
                    content.Value = this.ApplyQuery(Queryable.AsQueryable((IEnumerable)content.Value), queryOptions);
                }
                else if (queryOptions.SelectExpand != null)
                {
                    request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
                }
            }
            catch (ODataException ex)
            {
                actionExecutedContext.Response = request.CreateErrorResponse(HttpStatusCode.BadRequest, ex.Message);
            }
        }

        /// <summary>Validates the query options with the attribute's settings.</summary>
        public virtual void ValidateQuery(HttpRequestMessage request, ODataQueryOptions queryOptions)
        {
            queryOptions.Validate(this.validationSettings);
        }

        /// <summary>Keeps the $select/$expand clause for the writer and applies $filter, $orderby, $skip and $top.</summary>
        public virtual IQueryable ApplyQuery(IQueryable queryable, ODataQueryOptions queryOptions)
        {
            if (queryOptions.SelectExpand != null)
            {
                queryOptions.Request.ODataProperties().SelectExpandClause = queryOptions.SelectExpand.SelectExpandClause;
            }

            return queryOptions.ApplyTo(queryable, this.querySettings);
        }
    }
}
