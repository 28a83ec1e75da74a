// Stand-in for the routing of Web API OData v3 (System.Web.Http.OData.Routing and MapODataServiceRoute of
// System.Web.Http.OData.Extensions, Microsoft.AspNet.WebApi.OData 5.x), which no registry serves here: the OData
// route, the parsing of its path and the routing conventions that pick controller and action.
// Only the members that the project calls; written from those callers and from OData v3 URL conventions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Routing;
using System.Web.Http.Routing;
using Microsoft.Data.Edm;

namespace System.Web.Http.OData.Extensions
{
    /// <summary>Maps the OData route.</summary>
    public static class HttpConfigurationExtensions
    {
        /// <summary>
        /// Maps the route "routePrefix/{*odataPath}" over the model, and makes content negotiation ask every
        /// formatter for its per-request instance, so that the OData formatters see the request they write for.
        /// </summary>
        public static ODataRoute MapODataServiceRoute(this HttpConfiguration configuration, string routeName, string routePrefix, IEdmModel model)
        {
            ODataRoute route = new ODataRoute(routeName, routePrefix, model);
            configuration.Routes.Add(routeName, route);
            configuration.Services.Replace(typeof(IContentNegotiator), new PerRequestContentNegotiator(configuration.Services.GetContentNegotiator()));
            return route;
        }
    }
}

namespace System.Web.Http.OData.Routing
{
    /// <summary>
    /// The OData route: matches "routePrefix/{*odataPath}" when the path parses against the model, and puts the
    /// model, the path and the route name into the request, and controller, action and keys into the route values.
    /// </summary>
    public class ODataRoute : HttpRoute
    {
        private const string ODataPathKey = "odataPath";

        private readonly string routeName;

        private readonly string routePrefix;

        private readonly IEdmModel model;

        /// <summary>A route named routeName over the model under routePrefix.</summary>
        public ODataRoute(string routeName, string routePrefix, IEdmModel model)
            : base(routePrefix + "/{*" + ODataPathKey + "}", new HttpRouteValueDictionary { { ODataPathKey, RouteParameter.Optional } })
        {
            this.routeName = routeName;
            this.routePrefix = routePrefix;
            this.model = model;
        }

        /// <summary>Matches the request when its OData path parses; null otherwise (404).</summary>
        public override IHttpRouteData GetRouteData(string virtualPathRoot, HttpRequestMessage request)
        {
            IHttpRouteData routeData = base.GetRouteData(virtualPathRoot, request);
            if (routeData == null)
            {
                return null;
            }

            object odataPath;
            routeData.Values.TryGetValue(ODataPathKey, out odataPath);
            ODataPath path;
            IDictionary<string, object> values = ODataPathParser.Parse(this.model, odataPath as string ?? string.Empty, request.Method, out path);
            if (values == null)
            {
                return null;
            }

            foreach (KeyValuePair<string, object> value in values)
            {
                routeData.Values[value.Key] = value.Value;
            }

            HttpRequestMessageProperties properties = request.ODataProperties();
            properties.Model = this.model;
            properties.Path = path;
            properties.RouteName = this.routeName;
            return routeData;
        }

        /// <summary>Builds "routePrefix/{odataPath}" from the route value odataPath; null without it.</summary>
        public override IHttpVirtualPathData GetVirtualPath(HttpRequestMessage request, IDictionary<string, object> values)
        {
            object odataPath;
            if (values == null || !values.TryGetValue(ODataPathKey, out odataPath))
            {
                return null;
            }

            return new HttpVirtualPathData(this, this.routePrefix + "/" + odataPath);
        }
    }

    /// <summary>Parses an OData path and applies the routing conventions.</summary>
    internal static class ODataPathParser
    {
        /// <summary>
        /// Parses the path; gives the route values (controller, action, keys, navigationProperty), or null when
        /// the path does not parse.
        /// </summary>
        public static IDictionary<string, object> Parse(IEdmModel model, string odataPath, HttpMethod method, out ODataPath path)
        {
            path = null;
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<string> segments = Split(odataPath, '/').Where(s => s.Length > 0).ToList();
            if (segments.Count == 0 || (segments.Count == 1 && segments[0] == "$metadata"))
            {
                path = new ODataPath(segments, null, null);
                values["controller"] = "Metadata";
                values["action"] = segments.Count == 0 ? "GetServiceDocument" : "GetMetadata";
                return values;
            }

            string first = segments[0];
            int parenthesis = first.IndexOf('(');
            IEdmEntitySet entitySet = model.FindEntitySet(parenthesis < 0 ? first : first.Substring(0, parenthesis));
            if (entitySet == null)
            {
                return null;
            }

            values["controller"] = entitySet.Name;
            IEdmEntityType entityType = entitySet.ElementType;
            string verb = method.Method.Substring(0, 1).ToUpperInvariant() + method.Method.Substring(1).ToLowerInvariant();
            IEdmType edmType = null;
            if (parenthesis < 0)
            {
                if (segments.Count > 1)
                {
                    return null;
                }

                // Set: Get, Post.
                values["action"] = verb;
                edmType = new EdmCollectionType(new EdmTypeReference(entityType, false));
            }
            else
            {
                if (!first.EndsWith(")", StringComparison.Ordinal) || !ParseKeys(first.Substring(parenthesis + 1, first.Length - parenthesis - 2), values))
                {
                    return null;
                }

                if (segments.Count == 1)
                {
                    // Set(key): Get, Put, Delete, ...
                    values["action"] = verb;
                    edmType = entityType;
                }
                else if (segments.Count == 3 && segments[1] == "$links")
                {
                    // Set(key)/$links/Nav: CreateLink.
                    values["action"] = "CreateLink";
                    values["navigationProperty"] = segments[2];
                }
                else if (segments.Count == 2)
                {
                    // Set(key)/Nav or Set(key)/Property: Get{Nav}, Get{Property}.
                    values["action"] = "Get" + segments[1];
                    IEdmProperty property = entityType.FindProperty(segments[1]);
                    edmType = property == null ? null : property.Type.Definition;
                }
                else if (segments.Count == 3)
                {
                    // Set(key)/Nav/Property: Get{TargetType}{Property}, e.g. Summary('A')/Raw/Value -> GetProcessValueValue.
                    IEdmProperty navigation = entityType.FindProperty(segments[1]);
                    if (navigation == null || navigation.PropertyKind != EdmPropertyKind.Navigation)
                    {
                        return null;
                    }

                    IEdmStructuredType target = (IEdmStructuredType)navigation.Type.AsCollection().ElementType().Definition;
                    values["action"] = "Get" + target.Name + segments[2];
                    IEdmProperty property = target.FindProperty(segments[2]);
                    edmType = property == null ? null : property.Type.Definition;
                }
                else
                {
                    return null;
                }
            }

            path = new ODataPath(segments, entitySet, edmType);
            return values;
        }

        /// <summary>
        /// Parses "'A'" into key = A, and "Name='Source',Value='X'" into Name = Source, Value = X.
        /// </summary>
        private static bool ParseKeys(string keys, IDictionary<string, object> values)
        {
            List<string> parts = Split(keys, ',');
            foreach (string part in parts)
            {
                List<string> nameAndValue = Split(part, '=');
                if (nameAndValue.Count == 1 && parts.Count == 1)
                {
                    values["key"] = DecodeLiteral(part.Trim());
                }
                else if (nameAndValue.Count == 2 && nameAndValue[0].Trim().Length > 0)
                {
                    values[nameAndValue[0].Trim()] = DecodeLiteral(nameAndValue[1].Trim());
                }
                else
                {
                    return false;
                }
            }

            return parts.Count > 0;
        }

        /// <summary>
        /// Decodes a key literal to its text: 'x' -> x ('' -> '), guid'..', datetime'..', datetimeoffset'..' -> the
        /// text between the quotes; other literals (numbers) as written.
        /// </summary>
        private static string DecodeLiteral(string literal)
        {
            int quote = literal.IndexOf('\'');
            if (quote >= 0 && literal.Length >= quote + 2 && literal.EndsWith("'", StringComparison.Ordinal))
            {
                return literal.Substring(quote + 1, literal.Length - quote - 2).Replace("''", "'");
            }

            return literal;
        }

        /// <summary>Splits text at a separator that is not inside a quoted literal.</summary>
        private static List<string> Split(string text, char separator)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '\'')
                {
                    quoted = !quoted;
                }

                if (c == separator && !quoted)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else
                {
                    part.Append(c);
                }
            }

            parts.Add(part.ToString());
            return parts;
        }
    }

    /// <summary>Hands content negotiation the per-request instances of the formatters.</summary>
    internal class PerRequestContentNegotiator : IContentNegotiator
    {
        private readonly IContentNegotiator innerNegotiator;

        /// <summary>Wraps the negotiator that picks among the per-request instances.</summary>
        public PerRequestContentNegotiator(IContentNegotiator innerNegotiator)
        {
            this.innerNegotiator = innerNegotiator;
        }

        /// <inheritdoc />
        public ContentNegotiationResult Negotiate(Type type, HttpRequestMessage request, IEnumerable<MediaTypeFormatter> formatters)
        {
            return this.innerNegotiator.Negotiate(type, request, formatters.Select(f => f.GetPerRequestFormatterInstance(type, request, null)).ToList());
        }
    }
}
