// Stand-in for the query options of System.Web.Http.OData (Web API OData v3), which no registry serves here:
// ODataQueryOptions (bound as an action parameter), its context, the raw values and each option ($filter,
// $orderby, $top, $skip, $select/$expand). Only the members that the project and the other stand-ins call;
// written from those callers and from the documented behaviour of Web API OData v3.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Metadata;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Query.Validators;
using Microsoft.Data.Edm;
using Microsoft.Data.OData;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;

namespace System.Web.Http.OData.Query
{
    /// <summary>The OData query options of a request ($filter, $orderby, $top, $skip, $select, $expand, ...).</summary>
    [ODataQueryParameterBinding]
    public class ODataQueryOptions
    {
        /// <summary>Reads the query options from the request's query string.</summary>
        public ODataQueryOptions(ODataQueryContext context, HttpRequestMessage request)
        {
            this.Context = context;
            this.Request = request;
            this.RawValues = new ODataRawQueryOptions();

            foreach (KeyValuePair<string, string> pair in request.GetQueryNameValuePairs())
            {
                switch (pair.Key)
                {
                    case "$filter":
                        this.RawValues.Filter = pair.Value;
                        this.Filter = new FilterQueryOption(pair.Value, context);
                        break;
                    case "$orderby":
                        this.RawValues.OrderBy = pair.Value;
                        this.OrderBy = new OrderByQueryOption(pair.Value, context);
                        break;
                    case "$top":
                        this.RawValues.Top = pair.Value;
                        this.Top = new TopQueryOption(pair.Value, context);
                        break;
                    case "$skip":
                        this.RawValues.Skip = pair.Value;
                        this.Skip = new SkipQueryOption(pair.Value, context);
                        break;
                    case "$select":
                        this.RawValues.Select = pair.Value;
                        break;
                    case "$expand":
                        this.RawValues.Expand = pair.Value;
                        break;
                    case "$inlinecount":
                        this.RawValues.InlineCount = pair.Value;
                        break;
                    case "$format":
                        this.RawValues.Format = pair.Value;
                        break;
                    case "$skiptoken":
                        this.RawValues.SkipToken = pair.Value;
                        break;
                }
            }

            if (this.RawValues.Select != null || this.RawValues.Expand != null)
            {
                this.SelectExpand = new SelectExpandQueryOption(this.RawValues.Select, this.RawValues.Expand, context);
            }
        }

        /// <summary>Gets the model and element type the options apply to.</summary>
        public ODataQueryContext Context { get; private set; }

        /// <summary>Gets the request the options were read from.</summary>
        public HttpRequestMessage Request { get; private set; }

        /// <summary>Gets the raw text of each option.</summary>
        public ODataRawQueryOptions RawValues { get; private set; }

        /// <summary>Gets $filter, or null.</summary>
        public FilterQueryOption Filter { get; private set; }

        /// <summary>Gets $select and $expand, or null when both are absent.</summary>
        public SelectExpandQueryOption SelectExpand { get; private set; }

        /// <summary>Gets $orderby, or null.</summary>
        public OrderByQueryOption OrderBy { get; private set; }

        /// <summary>Gets $top, or null.</summary>
        public TopQueryOption Top { get; private set; }

        /// <summary>Gets $skip, or null.</summary>
        public SkipQueryOption Skip { get; private set; }

        /// <summary>Checks that each option present is allowed and valid; ODataException otherwise.</summary>
        public virtual void Validate(ODataValidationSettings validationSettings)
        {
            if (this.Filter != null)
            {
                ValidateAllowed(AllowedQueryOptions.Filter, validationSettings);
                this.Filter.Validate(validationSettings);
            }

            if (this.RawValues.Expand != null)
            {
                ValidateAllowed(AllowedQueryOptions.Expand, validationSettings);
            }

            if (this.RawValues.Select != null)
            {
                ValidateAllowed(AllowedQueryOptions.Select, validationSettings);
            }

            if (this.SelectExpand != null)
            {
                // parses the lists; an unknown property throws
                SelectExpandClause clause = this.SelectExpand.SelectExpandClause;
            }

            if (this.RawValues.InlineCount != null)
            {
                ValidateAllowed(AllowedQueryOptions.InlineCount, validationSettings);
            }

            if (this.OrderBy != null)
            {
                ValidateAllowed(AllowedQueryOptions.OrderBy, validationSettings);
                IList<OrderByNode> nodes = this.OrderBy.OrderByNodes; // parses; ODataException when invalid
            }

            if (this.Skip != null)
            {
                ValidateAllowed(AllowedQueryOptions.Skip, validationSettings);
                int skip = this.Skip.Value; // ODataException when not a non-negative integer
            }

            if (this.Top != null)
            {
                ValidateAllowed(AllowedQueryOptions.Top, validationSettings);
                int top = this.Top.Value; // ODataException when not a non-negative integer
            }

            if (this.RawValues.Format != null)
            {
                ValidateAllowed(AllowedQueryOptions.Format, validationSettings);
            }

            if (this.RawValues.SkipToken != null)
            {
                ValidateAllowed(AllowedQueryOptions.SkipToken, validationSettings);
            }
        }

        /// <summary>
        /// Applies $filter, $orderby, $skip and $top, then the page size. With EnsureStableOrdering, a query that is
        /// cut without $orderby is ordered by the entity's key first.
        /// </summary>
        public virtual IQueryable ApplyTo(IQueryable query, ODataQuerySettings querySettings)
        {
            if (this.Filter != null)
            {
                query = this.Filter.ApplyTo(query, querySettings);
            }

            var entityType = this.Context.ElementType as IEdmEntityType;
            bool cut = this.Skip != null || this.Top != null || querySettings.PageSize.HasValue;
            if (this.OrderBy != null)
            {
                query = this.OrderBy.ApplyTo(query, querySettings);
            }
            else if (cut && querySettings.EnsureStableOrdering && entityType != null && entityType.Key.Any())
            {
                OrderByClause byKey = null;
                foreach (IEdmProperty key in entityType.Key.Reverse())
                {
                    byKey = new OrderByClause(byKey, new SingleValuePropertyAccessNode(key), OrderByDirection.Ascending);
                }

                query = QueryBinder.OrderBy(query, byKey);
            }

            if (this.Skip != null)
            {
                query = this.Skip.ApplyTo(query, querySettings);
            }

            if (this.Top != null)
            {
                query = this.Top.ApplyTo(query, querySettings);
            }

            if (querySettings.PageSize.HasValue)
            {
                query = QueryBinder.Take(query, querySettings.PageSize.Value);
            }

            return query;
        }

        private static void ValidateAllowed(AllowedQueryOptions option, ODataValidationSettings validationSettings)
        {
            if ((validationSettings.AllowedQueryOptions & option) != option)
            {
                throw new ODataException(string.Format(
                    CultureInfo.InvariantCulture,
                    "Query option '{0}' is not allowed. To allow it, set the 'AllowedQueryOptions' property on EnableQueryAttribute or QueryValidationSettings.",
                    option));
            }
        }
    }

    /// <summary>The raw text of each query option; null when absent.</summary>
    public class ODataRawQueryOptions
    {
        /// <summary>Gets $filter.</summary>
        public string Filter { get; internal set; }

        /// <summary>Gets $orderby.</summary>
        public string OrderBy { get; internal set; }

        /// <summary>Gets $top.</summary>
        public string Top { get; internal set; }

        /// <summary>Gets $skip.</summary>
        public string Skip { get; internal set; }

        /// <summary>Gets $select.</summary>
        public string Select { get; internal set; }

        /// <summary>Gets $expand.</summary>
        public string Expand { get; internal set; }

        /// <summary>Gets $inlinecount.</summary>
        public string InlineCount { get; internal set; }

        /// <summary>Gets $format.</summary>
        public string Format { get; internal set; }

        /// <summary>Gets $skiptoken.</summary>
        public string SkipToken { get; internal set; }
    }

    /// <summary>The model and the element type that query options apply to.</summary>
    public class ODataQueryContext
    {
        /// <summary>Initializes a new instance of the <see cref="ODataQueryContext"/> class.</summary>
        public ODataQueryContext(IEdmModel model, Type elementClrType)
        {
            this.Model = model;
            this.ElementClrType = elementClrType;
            this.ElementType = model == null || elementClrType == null ? null : model.FindType(elementClrType);
        }

        /// <summary>Gets the model.</summary>
        public IEdmModel Model { get; private set; }

        /// <summary>Gets the CLR element type.</summary>
        public Type ElementClrType { get; private set; }

        /// <summary>Gets the EDM element type, or null when the model does not hold it.</summary>
        public IEdmType ElementType { get; private set; }
    }

    /// <summary>$filter.</summary>
    public class FilterQueryOption
    {
        private FilterClause filterClause;

        /// <summary>Initializes a new instance of the <see cref="FilterQueryOption"/> class.</summary>
        public FilterQueryOption(string rawValue, ODataQueryContext context)
        {
            this.RawValue = rawValue;
            this.Context = context;
            this.Validator = new FilterQueryValidator();
        }

        /// <summary>Gets the context.</summary>
        public ODataQueryContext Context { get; private set; }

        /// <summary>Gets the raw text.</summary>
        public string RawValue { get; private set; }

        /// <summary>Gets or sets the validator that Validate uses.</summary>
        public FilterQueryValidator Validator { get; set; }

        /// <summary>Gets the parsed filter; parsed on first use, ODataException when it does not parse.</summary>
        public FilterClause FilterClause
        {
            get
            {
                if (this.filterClause == null)
                {
                    this.filterClause = ExpressionParser.ParseFilter(this.RawValue, this.Context.ElementType as IEdmStructuredType);
                }

                return this.filterClause;
            }
        }

        /// <summary>Validates the filter with the validator.</summary>
        public void Validate(ODataValidationSettings validationSettings)
        {
            this.Validator.Validate(this, validationSettings);
        }

        /// <summary>Keeps the elements that satisfy the filter.</summary>
        public IQueryable ApplyTo(IQueryable query, ODataQuerySettings querySettings)
        {
            return QueryBinder.Where(query, this.FilterClause);
        }
    }

    /// <summary>$select and $expand.</summary>
    public class SelectExpandQueryOption
    {
        private SelectExpandClause selectExpandClause;

        /// <summary>Initializes a new instance of the <see cref="SelectExpandQueryOption"/> class.</summary>
        public SelectExpandQueryOption(string select, string expand, ODataQueryContext context)
        {
            this.RawSelect = select;
            this.RawExpand = expand;
            this.Context = context;
        }

        /// <summary>Gets the context.</summary>
        public ODataQueryContext Context { get; private set; }

        /// <summary>Gets the raw $select.</summary>
        public string RawSelect { get; private set; }

        /// <summary>Gets the raw $expand.</summary>
        public string RawExpand { get; private set; }

        /// <summary>Gets the parsed lists; parsed on first use, ODataException for a name the element type lacks.</summary>
        public SelectExpandClause SelectExpandClause
        {
            get
            {
                if (this.selectExpandClause == null)
                {
                    this.selectExpandClause = new SelectExpandClause(this.Parse(this.RawSelect, false), this.Parse(this.RawExpand, true));
                }

                return this.selectExpandClause;
            }
        }

        private IEnumerable<string> Parse(string list, bool navigationOnly)
        {
            var type = this.Context.ElementType as IEdmStructuredType;
            var names = (list ?? string.Empty).Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
            foreach (string name in names)
            {
                IEdmProperty property = type == null ? null : type.FindProperty(name);
                bool found = navigationOnly ? property != null && property.PropertyKind == EdmPropertyKind.Navigation : name == "*" || property != null;
                if (!found)
                {
                    throw new ODataException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Could not find a {0}property named '{1}' on type '{2}'.",
                        navigationOnly ? "navigation " : string.Empty,
                        name,
                        type));
                }
            }

            return names;
        }
    }

    /// <summary>$orderby.</summary>
    public class OrderByQueryOption
    {
        private OrderByClause orderByClause;

        private IList<OrderByNode> orderByNodes;

        /// <summary>Initializes a new instance of the <see cref="OrderByQueryOption"/> class.</summary>
        public OrderByQueryOption(string rawValue, ODataQueryContext context)
        {
            this.RawValue = rawValue;
            this.Context = context;
        }

        /// <summary>Gets the context.</summary>
        public ODataQueryContext Context { get; private set; }

        /// <summary>Gets the raw text.</summary>
        public string RawValue { get; private set; }

        /// <summary>Gets the parsed clause (the first item, chained by ThenBy); parsed on first use.</summary>
        public OrderByClause OrderByClause
        {
            get
            {
                if (this.orderByClause == null)
                {
                    this.orderByClause = ExpressionParser.ParseOrderBy(this.RawValue, this.Context.ElementType as IEdmStructuredType);
                }

                return this.orderByClause;
            }
        }

        /// <summary>Gets the items as property nodes; ODataException when an item is not a property.</summary>
        public IList<OrderByNode> OrderByNodes
        {
            get
            {
                if (this.orderByNodes == null)
                {
                    var nodes = new List<OrderByNode>();
                    for (OrderByClause clause = this.OrderByClause; clause != null; clause = clause.ThenBy)
                    {
                        var property = clause.Expression as SingleValuePropertyAccessNode;
                        if (property == null)
                        {
                            throw new ODataException("Only ordering by properties is supported for non-primitive collections. Expressions are not supported.");
                        }

                        nodes.Add(new OrderByPropertyNode(property.Property, clause.Direction));
                    }

                    this.orderByNodes = nodes;
                }

                return this.orderByNodes;
            }
        }

        /// <summary>Orders the query by the items.</summary>
        public IQueryable ApplyTo(IQueryable query, ODataQuerySettings querySettings)
        {
            return QueryBinder.OrderBy(query, this.OrderByClause);
        }
    }

    /// <summary>An item of $orderby.</summary>
    public abstract class OrderByNode
    {
        /// <summary>Initializes a new instance of the <see cref="OrderByNode"/> class.</summary>
        protected OrderByNode(OrderByDirection direction)
        {
            this.Direction = direction;
        }

        /// <summary>Gets the direction.</summary>
        public OrderByDirection Direction { get; private set; }
    }

    /// <summary>An item of $orderby that is a property.</summary>
    public class OrderByPropertyNode : OrderByNode
    {
        /// <summary>Initializes a new instance of the <see cref="OrderByPropertyNode"/> class.</summary>
        public OrderByPropertyNode(IEdmProperty property, OrderByDirection direction)
            : base(direction)
        {
            this.Property = property;
        }

        /// <summary>Gets the property.</summary>
        public IEdmProperty Property { get; private set; }
    }

    /// <summary>$top.</summary>
    public class TopQueryOption
    {
        /// <summary>Initializes a new instance of the <see cref="TopQueryOption"/> class.</summary>
        public TopQueryOption(string rawValue, ODataQueryContext context)
        {
            this.RawValue = rawValue;
            this.Context = context;
        }

        /// <summary>Gets the context.</summary>
        public ODataQueryContext Context { get; private set; }

        /// <summary>Gets the raw text.</summary>
        public string RawValue { get; private set; }

        /// <summary>Gets the value; ODataException when it is not a non-negative integer.</summary>
        public int Value
        {
            get { return ParseCount(this.RawValue, "$top"); }
        }

        /// <summary>Takes the first Value elements.</summary>
        public IQueryable ApplyTo(IQueryable query, ODataQuerySettings querySettings)
        {
            return QueryBinder.Take(query, this.Value);
        }

        /// <summary>Parses the value of $top or $skip.</summary>
        internal static int ParseCount(string rawValue, string option)
        {
            int value;
            if (!int.TryParse(rawValue, NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                throw new ODataException(string.Format(
                    CultureInfo.InvariantCulture,
                    "Invalid value '{0}' for {1} query option found. The {1} query option requires a non-negative integer value.",
                    rawValue,
                    option));
            }

            return value;
        }
    }

    /// <summary>$skip.</summary>
    public class SkipQueryOption
    {
        /// <summary>Initializes a new instance of the <see cref="SkipQueryOption"/> class.</summary>
        public SkipQueryOption(string rawValue, ODataQueryContext context)
        {
            this.RawValue = rawValue;
            this.Context = context;
        }

        /// <summary>Gets the context.</summary>
        public ODataQueryContext Context { get; private set; }

        /// <summary>Gets the raw text.</summary>
        public string RawValue { get; private set; }

        /// <summary>Gets the value; ODataException when it is not a non-negative integer.</summary>
        public int Value
        {
            get { return TopQueryOption.ParseCount(this.RawValue, "$skip"); }
        }

        /// <summary>Skips the first Value elements.</summary>
        public IQueryable ApplyTo(IQueryable query, ODataQuerySettings querySettings)
        {
            return QueryBinder.Skip(query, this.Value);
        }
    }

    /// <summary>
    /// Binds an ODataQueryOptions action parameter: the element type is that of the action's return type
    /// (Task&lt;IEnumerable&lt;T&gt;&gt; gives T), else that of the request's OData path.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Parameter)]
    public sealed class ODataQueryParameterBindingAttribute : ParameterBindingAttribute
    {
        /// <inheritdoc/>
        public override HttpParameterBinding GetBinding(HttpParameterDescriptor parameter)
        {
            return new ODataQueryParameterBinding(parameter);
        }

        /// <summary>Gets the element type of a collection type (a Task's result unwrapped), or null; a string is no collection.</summary>
        internal static Type GetElementType(Type type)
        {
            if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                type = type.GetGenericArguments()[0];
            }

            if (type == null || type == typeof(string))
            {
                return null;
            }

            Type enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? null : enumerable.GetGenericArguments()[0];
        }

        private class ODataQueryParameterBinding : HttpParameterBinding
        {
            public ODataQueryParameterBinding(HttpParameterDescriptor descriptor)
                : base(descriptor)
            {
            }

            public override Task ExecuteBindingAsync(ModelMetadataProvider metadataProvider, HttpActionContext actionContext, CancellationToken cancellationToken)
            {
                HttpRequestMessage request = actionContext.Request;
                Type elementType = GetElementType(this.Descriptor.ActionDescriptor.ReturnType) ?? GetPathElementType(request);
                var context = new ODataQueryContext(request.ODataProperties().Model, elementType);
                this.SetValue(actionContext, new ODataQueryOptions(context, request));
                return Task.FromResult(0);
            }

            private static Type GetPathElementType(HttpRequestMessage request)
            {
                var path = request.ODataProperties().Path;
                IEdmType type = path == null ? null : path.EdmType;
                var collection = type as IEdmCollectionType;
                if (collection != null)
                {
                    type = collection.ElementType.Definition;
                }

                var schemaType = type as IEdmSchemaType;
                return schemaType == null ? null : schemaType.ClrType;
            }
        }
    }
}
