// Stand-in for parts of Microsoft.Data.OData and System.Web.Http.OData (Web API OData v3), which no registry
// serves here: the request's OData properties, the path, the select/expand clause and the OData errors.
// Only the members that the project and the other stand-ins call; written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.Data.Edm;
using Microsoft.Data.OData.Query.SemanticAst;
using System.Web.Http.OData.Routing;

namespace Microsoft.Data.OData
{
    /// <summary>An error in an OData request or payload; answered with 400.</summary>
    public class ODataException : InvalidOperationException
    {
        public ODataException(string message)
            : base(message)
        {
        }

        public ODataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>An OData error payload.</summary>
    public class ODataError
    {
        public string ErrorCode { get; set; }

        public string Message { get; set; }
    }
}

namespace Microsoft.Data.OData.Query.SemanticAst
{
    /// <summary>The parsed $select and $expand: which properties are written, which navigations are expanded.</summary>
    public class SelectExpandClause
    {
        public SelectExpandClause(IEnumerable<string> selectedProperties, IEnumerable<string> expandedProperties)
        {
            this.SelectedProperties = (selectedProperties ?? Enumerable.Empty<string>()).ToList();
            this.ExpandedProperties = (expandedProperties ?? Enumerable.Empty<string>()).ToList();
        }

        /// <summary>Property names of $select; empty, or holding "*", when all are selected.</summary>
        public IList<string> SelectedProperties { get; private set; }

        /// <summary>Navigation property names of $expand.</summary>
        public IList<string> ExpandedProperties { get; private set; }

        public bool AllSelected
        {
            get { return this.SelectedProperties.Count == 0 || this.SelectedProperties.Contains("*"); }
        }

        /// <summary>Whether the writer writes this property: selected, or expanded when a navigation.</summary>
        public bool IsWritten(IEdmProperty property)
        {
            if (property.PropertyKind == EdmPropertyKind.Navigation)
            {
                return this.ExpandedProperties.Contains(property.Name);
            }

            return this.AllSelected || this.SelectedProperties.Contains(property.Name);
        }
    }
}

namespace System.Web.Http.OData.Routing
{
    /// <summary>The parsed OData path of a request below the route prefix.</summary>
    public class ODataPath
    {
        public ODataPath(IEnumerable<string> segments, IEdmEntitySet entitySet, IEdmType edmType)
        {
            this.Segments = segments.ToList();
            this.EntitySet = entitySet;
            this.EdmType = edmType;
        }

        /// <summary>The segments as written: "Summary('A')", "Raw", "$links", ...</summary>
        public IList<string> Segments { get; private set; }

        /// <summary>The entity set of the first segment, or null (service document, $metadata).</summary>
        public IEdmEntitySet EntitySet { get; private set; }

        /// <summary>The type that the whole path addresses (a collection type for a feed), or null.</summary>
        public IEdmType EdmType { get; private set; }

        public override string ToString()
        {
            return string.Join("/", this.Segments);
        }
    }
}

namespace System.Web.Http.OData.Extensions
{
    /// <summary>Gives a request's OData properties.</summary>
    public static class HttpRequestMessageExtensions
    {
        public static HttpRequestMessageProperties ODataProperties(this HttpRequestMessage request)
        {
            return new HttpRequestMessageProperties(request);
        }

        /// <summary>Creates an error response that carries an OData error.</summary>
        public static HttpResponseMessage CreateErrorResponse(this HttpRequestMessage request, System.Net.HttpStatusCode statusCode, Microsoft.Data.OData.ODataError oDataError)
        {
            return request.CreateResponse(statusCode, oDataError);
        }
    }

    /// <summary>The OData properties of a request, kept in its Properties.</summary>
    public class HttpRequestMessageProperties
    {
        private const string ModelKey = "MS_EdmModel";

        private const string SelectExpandClauseKey = "MS_SelectExpandClause";

        private const string PathKey = "MS_ODataPath";

        private const string RouteNameKey = "MS_ODataRouteName";

        private readonly HttpRequestMessage request;

        public HttpRequestMessageProperties(HttpRequestMessage request)
        {
            this.request = request;
        }

        public IEdmModel Model
        {
            get { return this.Get<IEdmModel>(ModelKey); }
            set { this.request.Properties[ModelKey] = value; }
        }

        public SelectExpandClause SelectExpandClause
        {
            get { return this.Get<SelectExpandClause>(SelectExpandClauseKey); }
            set { this.request.Properties[SelectExpandClauseKey] = value; }
        }

        public ODataPath Path
        {
            get { return this.Get<ODataPath>(PathKey); }
            set { this.request.Properties[PathKey] = value; }
        }

        public string RouteName
        {
            get { return this.Get<string>(RouteNameKey); }
            set { this.request.Properties[RouteNameKey] = value; }
        }

        private T Get<T>(string key) where T : class
        {
            object value;
            return this.request.Properties.TryGetValue(key, out value) ? value as T : null;
        }
    }
}
