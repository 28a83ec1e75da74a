// Stand-in for System.Web.Http.OData.Formatter.Serialization (Web API OData v3, Microsoft.AspNet.WebApi.OData 5.x)
// and for Microsoft.Data.OData.ODataFeed, which no registry serves here: the serializers that turn feeds, entries,
// complex values, primitive values and collections into OData v3 JSON ("JSON light", minimal metadata).
// Only the members that the project calls or derives from; written from those callers and from the OData v3 format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using System.Web.Http.Routing;
using System.Xml;
using Microsoft.Data.Edm;
using Microsoft.Data.OData;
using Microsoft.Data.OData.Query.SemanticAst;
using Newtonsoft.Json.Linq;

namespace Microsoft.Data.OData
{
    /// <summary>The feed-level values of a feed being written.</summary>
    public class ODataFeed
    {
        /// <summary>Written as "odata.count" when set.</summary>
        public long? Count { get; set; }

        /// <summary>Written as "odata.nextLink" when set.</summary>
        public Uri NextPageLink { get; set; }
    }

    /// <summary>The service document: the names of the entity sets.</summary>
    public class ODataWorkspace
    {
        /// <summary>A service document of the given entity sets.</summary>
        public ODataWorkspace(IEnumerable<string> collections)
        {
            this.Collections = collections.ToList();
        }

        /// <summary>The entity set names.</summary>
        public IList<string> Collections { get; private set; }
    }
}

namespace System.Web.Http.OData.Formatter.Serialization
{
    /// <summary>What a serializer needs to know about the response being written.</summary>
    public class ODataSerializerContext
    {
        /// <summary>The request being answered.</summary>
        public HttpRequestMessage Request { get; set; }

        /// <summary>The model of the route.</summary>
        public IEdmModel Model { get; set; }

        /// <summary>The request's URL helper, which builds every link.</summary>
        public UrlHelper Url { get; set; }

        /// <summary>The $select/$expand of the top-level entries, or null (all properties, nothing expanded).</summary>
        public SelectExpandClause SelectExpandClause { get; set; }

        /// <summary>The absolute URL of $metadata with a fragment, built through the request's URL helper.</summary>
        internal string MetadataLink(string fragment)
        {
            return this.Url.Link(this.Request.ODataProperties().RouteName, new Dictionary<string, object> { { "odataPath", "$metadata" } }) + "#" + fragment;
        }

        /// <summary>The entity set whose entities are of the given type, or null.</summary>
        internal IEdmEntitySet FindEntitySet(IEdmType entityType)
        {
            return this.Model.EntitySets.FirstOrDefault(s => s.ElementType == entityType);
        }
    }

    /// <summary>Gives the serializer of an EDM type.</summary>
    public abstract class ODataSerializerProvider
    {
        /// <summary>The serializer that writes values of the EDM type.</summary>
        public abstract ODataEdmTypeSerializer GetEdmTypeSerializer(IEdmTypeReference edmType);
    }

    /// <summary>The serializers of this stand-in: entries, feeds, complex values, primitives, collections.</summary>
    public class DefaultODataSerializerProvider : ODataSerializerProvider
    {
        /// <inheritdoc />
        public override ODataEdmTypeSerializer GetEdmTypeSerializer(IEdmTypeReference edmType)
        {
            switch (edmType.TypeKind())
            {
                case EdmTypeKind.Entity:
                    return new ODataEntityTypeSerializer(this);
                case EdmTypeKind.Complex:
                    return new ODataComplexTypeSerializer(this);
                case EdmTypeKind.Collection:
                    return edmType.AsCollection().ElementType().IsEntity()
                        ? (ODataEdmTypeSerializer)new ODataFeedSerializer(this)
                        : new ODataCollectionSerializer(this);
                default:
                    return new ODataPrimitiveSerializer(this);
            }
        }
    }

    /// <summary>Writes values of an EDM type: a whole payload, or a value inside one.</summary>
    public abstract class ODataEdmTypeSerializer
    {
        /// <summary>A serializer that asks the provider for the serializers of nested values.</summary>
        protected ODataEdmTypeSerializer(ODataSerializerProvider serializerProvider)
        {
            this.SerializerProvider = serializerProvider;
        }

        /// <summary>The provider of the serializers of nested values.</summary>
        public ODataSerializerProvider SerializerProvider { get; private set; }

        /// <summary>The whole response payload, with "odata.metadata".</summary>
        public abstract JObject CreatePayload(object graph, IEdmTypeReference type, ODataSerializerContext writeContext);

        /// <summary>The value as written inside a payload.</summary>
        public abstract JToken CreateODataValue(object graph, IEdmTypeReference type, ODataSerializerContext writeContext);
    }

    /// <summary>Writes entries: their selected properties, expanded navigations inline, navigation links.</summary>
    public class ODataEntityTypeSerializer : ODataEdmTypeSerializer
    {
        /// <summary>A serializer that asks the provider for the serializers of nested values.</summary>
        public ODataEntityTypeSerializer(ODataSerializerProvider serializerProvider)
            : base(serializerProvider)
        {
        }

        /// <inheritdoc />
        public override JObject CreatePayload(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            IEdmEntitySet entitySet = writeContext.FindEntitySet(type.Definition);
            JObject entry = (JObject)this.CreateODataValue(graph, type, writeContext);
            entry.AddFirst(new JProperty("odata.metadata", writeContext.MetadataLink(entitySet == null ? type.Definition.ToString() : entitySet.Name + "/@Element")));
            return entry;
        }

        /// <inheritdoc />
        public override JToken CreateODataValue(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            if (graph == null)
            {
                return JValue.CreateNull();
            }

            IEdmEntitySet entitySet = writeContext.FindEntitySet(type.Definition);
            NavigationLinkBuilders linkBuilders = entitySet == null ? null : ((EdmModel)writeContext.Model).GetAnnotationValue<NavigationLinkBuilders>(entitySet);
            SelectExpandClause clause = writeContext.SelectExpandClause;
            JObject entry = new JObject();
            foreach (IEdmProperty property in ((IEdmEntityType)type.Definition).Properties)
            {
                if (clause != null && clause.IsWritten(property))
                {
                    // Expanded navigations are written inline with all their properties.
                    ODataSerializerContext context = property.PropertyKind == EdmPropertyKind.Navigation
                        ? new ODataSerializerContext { Request = writeContext.Request, Model = writeContext.Model, Url = writeContext.Url }
                        : writeContext;
                    entry.Add(property.Name, this.CreatePropertyValue(graph, property, context));
                }
                else if (property.PropertyKind == EdmPropertyKind.Structural && clause == null)
                {
                    entry.Add(property.Name, this.CreatePropertyValue(graph, property, writeContext));
                }
                else if (property.PropertyKind == EdmPropertyKind.Navigation && linkBuilders != null && linkBuilders.ContainsKey(property.Name)
                    && (clause == null || clause.AllSelected || clause.SelectedProperties.Contains(property.Name)))
                {
                    Uri link = linkBuilders[property.Name](writeContext.Request, graph, property);
                    if (link != null)
                    {
                        entry.Add(property.Name + "@odata.navigationLinkUrl", link.IsAbsoluteUri ? link.AbsoluteUri : link.OriginalString);
                    }
                }
            }

            return entry;
        }

        private JToken CreatePropertyValue(object graph, IEdmProperty property, ODataSerializerContext writeContext)
        {
            object value = property.ClrProperty.GetValue(graph);
            if (value == null)
            {
                return property.PropertyKind == EdmPropertyKind.Navigation ? (JToken)new JArray() : JValue.CreateNull();
            }

            return this.SerializerProvider.GetEdmTypeSerializer(property.Type).CreateODataValue(value, property.Type, writeContext);
        }
    }

    /// <summary>Writes feeds: "odata.metadata", "odata.count", "value", "odata.nextLink".</summary>
    public class ODataFeedSerializer : ODataEdmTypeSerializer
    {
        /// <summary>A serializer that asks the provider for the serializers of nested values.</summary>
        public ODataFeedSerializer(ODataSerializerProvider serializerProvider)
            : base(serializerProvider)
        {
        }

        /// <summary>
        /// The feed-level values (count, next page link) of the feed; feedInstance is the list of the entities
        /// (an IEnumerable&lt;object&gt; that can be enumerated more than once). Here: none.
        /// </summary>
        public virtual ODataFeed CreateODataFeed(IEnumerable feedInstance, IEdmCollectionTypeReference feedType, ODataSerializerContext writeContext)
        {
            return new ODataFeed();
        }

        /// <inheritdoc />
        public override JObject CreatePayload(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            List<object> entities = ((IEnumerable)graph).Cast<object>().ToList();
            IEdmCollectionTypeReference feedType = type.AsCollection();
            ODataFeed feed = this.CreateODataFeed(entities, feedType, writeContext);
            IEdmEntitySet entitySet = writeContext.FindEntitySet(feedType.ElementType().Definition);
            JObject payload = new JObject();
            payload.Add("odata.metadata", writeContext.MetadataLink(entitySet == null ? type.Definition.ToString() : entitySet.Name));
            if (feed.Count.HasValue)
            {
                // OData v3 JSON writes Int64 values as strings.
                payload.Add("odata.count", feed.Count.Value.ToString(CultureInfo.InvariantCulture));
            }

            payload.Add("value", this.CreateODataValue(entities, type, writeContext));
            if (feed.NextPageLink != null)
            {
                payload.Add("odata.nextLink", feed.NextPageLink.IsAbsoluteUri ? feed.NextPageLink.AbsoluteUri : feed.NextPageLink.OriginalString);
            }

            return payload;
        }

        /// <summary>The entries as an array (the "value" of a feed, or an expanded navigation).</summary>
        public override JToken CreateODataValue(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            IEdmTypeReference elementType = type.AsCollection().ElementType();
            ODataEdmTypeSerializer entrySerializer = this.SerializerProvider.GetEdmTypeSerializer(elementType);
            return new JArray(((IEnumerable)graph).Cast<object>().Select(e => entrySerializer.CreateODataValue(e, elementType, writeContext)));
        }
    }

    /// <summary>Writes complex values as objects of their properties.</summary>
    public class ODataComplexTypeSerializer : ODataEdmTypeSerializer
    {
        /// <summary>A serializer that asks the provider for the serializers of nested values.</summary>
        public ODataComplexTypeSerializer(ODataSerializerProvider serializerProvider)
            : base(serializerProvider)
        {
        }

        /// <inheritdoc />
        public override JObject CreatePayload(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            JObject value = (JObject)this.CreateODataValue(graph, type, writeContext);
            value.AddFirst(new JProperty("odata.metadata", writeContext.MetadataLink(type.Definition.ToString())));
            return value;
        }

        /// <inheritdoc />
        public override JToken CreateODataValue(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            if (graph == null)
            {
                return JValue.CreateNull();
            }

            JObject value = new JObject();
            foreach (IEdmProperty property in ((IEdmStructuredType)type.Definition).Properties)
            {
                object propertyValue = property.ClrProperty.GetValue(graph);
                value.Add(property.Name, propertyValue == null
                    ? JValue.CreateNull()
                    : this.SerializerProvider.GetEdmTypeSerializer(property.Type).CreateODataValue(propertyValue, property.Type, writeContext));
            }

            return value;
        }
    }

    /// <summary>Writes collections of primitive or complex values: {"odata.metadata":"...#Collection(Edm.String)","value":[...]}.</summary>
    public class ODataCollectionSerializer : ODataEdmTypeSerializer
    {
        /// <summary>A serializer that asks the provider for the serializers of nested values.</summary>
        public ODataCollectionSerializer(ODataSerializerProvider serializerProvider)
            : base(serializerProvider)
        {
        }

        /// <inheritdoc />
        public override JObject CreatePayload(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            return new JObject
            {
                { "odata.metadata", writeContext.MetadataLink(type.Definition.ToString()) },
                { "value", this.CreateODataValue(graph, type, writeContext) }
            };
        }

        /// <inheritdoc />
        public override JToken CreateODataValue(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            IEdmTypeReference elementType = type.AsCollection().ElementType();
            ODataEdmTypeSerializer elementSerializer = this.SerializerProvider.GetEdmTypeSerializer(elementType);
            return new JArray(((IEnumerable)graph).Cast<object>().Select(e => e == null ? JValue.CreateNull() : elementSerializer.CreateODataValue(e, elementType, writeContext)));
        }
    }

    /// <summary>
    /// Writes primitive values: {"odata.metadata":"...#Edm.String","value":...}; enums as their names, dates in
    /// ISO 8601, Int64 and Decimal as strings (OData v3 JSON).
    /// </summary>
    public class ODataPrimitiveSerializer : ODataEdmTypeSerializer
    {
        /// <summary>A serializer that asks the provider for the serializers of nested values.</summary>
        public ODataPrimitiveSerializer(ODataSerializerProvider serializerProvider)
            : base(serializerProvider)
        {
        }

        /// <inheritdoc />
        public override JObject CreatePayload(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            IEdmType edmType = graph == null || !EdmPrimitiveType.IsPrimitive(graph.GetType()) ? type.Definition : new EdmPrimitiveType(graph.GetType());
            return new JObject
            {
                { "odata.metadata", writeContext.MetadataLink(edmType.ToString()) },
                { "value", this.CreateODataValue(graph, type, writeContext) }
            };
        }

        /// <inheritdoc />
        public override JToken CreateODataValue(object graph, IEdmTypeReference type, ODataSerializerContext writeContext)
        {
            if (graph == null)
            {
                return JValue.CreateNull();
            }

            if (graph is Enum || graph is Guid)
            {
                return graph.ToString();
            }

            if (graph is DateTimeOffset)
            {
                DateTimeOffset value = (DateTimeOffset)graph;
                string text = value.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture);
                return value.Offset == TimeSpan.Zero ? text.Substring(0, text.Length - 6) + "Z" : text;
            }

            if (graph is DateTime)
            {
                return ((DateTime)graph).ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            }

            if (graph is TimeSpan)
            {
                return XmlConvert.ToString((TimeSpan)graph);
            }

            if (graph is long || graph is uint || graph is decimal)
            {
                return Convert.ToString(graph, CultureInfo.InvariantCulture);
            }

            if (graph is double || graph is float)
            {
                double value = Convert.ToDouble(graph, CultureInfo.InvariantCulture);
                if (double.IsNaN(value))
                {
                    return "NaN";
                }

                if (double.IsInfinity(value))
                {
                    return value > 0 ? "INF" : "-INF";
                }
            }

            return new JValue(graph);
        }
    }
}
