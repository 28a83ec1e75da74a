// Stand-in for System.Web.Http.OData.Formatter (Web API OData v3, Microsoft.AspNet.WebApi.OData 5.x), which no
// registry serves here: the media type formatters that write OData payloads (JSON light feeds, entries, values;
// the service document in AtomPub XML or JSON; $metadata in CSDL XML) for requests that the OData route matched.
// They never read. Only the members that the project calls; written from those callers and from OData v3.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http.OData.Builder;
using System.Web.Http.OData.Extensions;
using System.Web.Http.OData.Formatter.Serialization;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Edm;
using Microsoft.Data.OData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Web.Http.OData.Formatter
{
    /// <summary>Creates the OData formatters.</summary>
    public static class ODataMediaTypeFormatters
    {
        /// <summary>
        /// The JSON formatter (feeds, entries, values, JSON service document) and the XML formatter (AtomPub
        /// service document, CSDL $metadata), to be put before the other formatters.
        /// </summary>
        public static IList<ODataMediaTypeFormatter> Create(ODataSerializerProvider serializerProvider)
        {
            // The library's Create returns one formatter for each OData payload kind, Atom among
            // them; this stub returns only these two, so Atom feeds and entries are written by
            // neither.
            return new List<ODataMediaTypeFormatter>
            {
                new ODataMediaTypeFormatter(serializerProvider, false, "application/json"),
                new ODataMediaTypeFormatter(serializerProvider, true, "application/xml", "application/atomsvc+xml")
            };
        }
    }

    /// <summary>Writes OData payloads, as JSON or as XML, for requests of the OData route.</summary>
    public class ODataMediaTypeFormatter : MediaTypeFormatter
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly ODataSerializerProvider serializerProvider;

        private readonly bool xml;

        private readonly HttpRequestMessage request;

        internal ODataMediaTypeFormatter(ODataSerializerProvider serializerProvider, bool xml, params string[] mediaTypes)
        {
            this.serializerProvider = serializerProvider;
            this.xml = xml;
            foreach (string mediaType in mediaTypes)
            {
                this.SupportedMediaTypes.Add(new MediaTypeHeaderValue(mediaType));
            }

            this.SupportedEncodings.Add(Utf8);
        }

        private ODataMediaTypeFormatter(ODataMediaTypeFormatter formatter, HttpRequestMessage request)
            : base(formatter)
        {
            this.serializerProvider = formatter.serializerProvider;
            this.xml = formatter.xml;
            this.request = request;
        }

        /// <summary>An instance that writes for the given request.</summary>
        public override MediaTypeFormatter GetPerRequestFormatterInstance(Type type, HttpRequestMessage request, MediaTypeHeaderValue mediaType)
        {
            return new ODataMediaTypeFormatter(this, request);
        }

        /// <inheritdoc />
        public override bool CanReadType(Type type)
        {
            // This stub always returns false. The library's formatter reads request bodies, such
            // as entries posted or put to an entity set, through its deserializers. Here the
            // bodies of those requests are left to the other formatters.
            return false;
        }

        /// <summary>
        /// For a request of the OData route: the XML formatter writes $metadata and the service document; the JSON
        /// one writes the service document and whatever the model can type (entities, complex values, primitives,
        /// collections of them).
        /// </summary>
        public override bool CanWriteType(Type type)
        {
            IEdmModel model = this.request == null ? null : this.request.ODataProperties().Model;
            if (model == null)
            {
                return false;
            }

            if (type == typeof(ODataWorkspace))
            {
                return true;
            }

            if (typeof(IEdmModel).IsAssignableFrom(type))
            {
                return this.xml;
            }

            return !this.xml && GetEdmTypeReference(model, type) != null;
        }

        /// <inheritdoc />
        public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext)
        {
            IEdmModel model = this.request.ODataProperties().Model;
            ODataSerializerContext writeContext = new ODataSerializerContext
            {
                Request = this.request,
                Model = model,
                Url = this.request.GetUrlHelper(),
                SelectExpandClause = this.request.ODataProperties().SelectExpandClause
            };

            ODataWorkspace workspace = value as ODataWorkspace;
            if (value is IEdmModel)
            {
                WriteXml(CsdlWriter.Write((IEdmModel)value), writeStream);
            }
            else if (workspace != null && this.xml)
            {
                WriteXml(WriteServiceDocument(workspace, writeContext), writeStream);
            }
            else if (workspace != null)
            {
                WriteJson(
                    new JObject
                    {
                        { "odata.metadata", writeContext.MetadataLink(string.Empty).TrimEnd('#') },
                        { "value", new JArray(workspace.Collections.Select(c => new JObject { { "name", c }, { "url", c } })) }
                    },
                    writeStream);
            }
            else
            {
                IEdmTypeReference edmType = GetEdmTypeReference(model, type);
                WriteJson(this.serializerProvider.GetEdmTypeSerializer(edmType).CreatePayload(value, edmType, writeContext), writeStream);
            }

            return Task.FromResult(0);
        }

        private static IEdmTypeReference GetEdmTypeReference(IEdmModel model, Type type)
        {
            return EdmTypeResolver.GetTypeReference(type, model.FindType);
        }

        /// <summary>The AtomPub service document: one collection per entity set, under xml:base = the service root.</summary>
        private static XDocument WriteServiceDocument(ODataWorkspace workspace, ODataSerializerContext writeContext)
        {
            XNamespace app = "http://www.w3.org/2007/app";
            XNamespace atom = "http://www.w3.org/2005/Atom";
            string serviceRoot = writeContext.Url.Link(writeContext.Request.ODataProperties().RouteName, new Dictionary<string, object> { { "odataPath", string.Empty } });
            return new XDocument(
                new XElement(
                    app + "service",
                    new XAttribute(XNamespace.Xml + "base", serviceRoot),
                    new XAttribute("xmlns", app.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "atom", atom.NamespaceName),
                    new XElement(
                        app + "workspace",
                        new XElement(atom + "title", "Default"),
                        workspace.Collections.Select(c => new XElement(app + "collection", new XAttribute("href", c), new XElement(atom + "title", c))))));
        }

        private static void WriteXml(XDocument document, Stream writeStream)
        {
            using (XmlWriter writer = XmlWriter.Create(writeStream, new XmlWriterSettings { Encoding = Utf8, CloseOutput = false }))
            {
                document.Save(writer);
            }
        }

        private static void WriteJson(JObject payload, Stream writeStream)
        {
            using (StreamWriter streamWriter = new StreamWriter(writeStream, Utf8, 4096, true))
            using (JsonTextWriter writer = new JsonTextWriter(streamWriter))
            {
                payload.WriteTo(writer);
            }
        }
    }

    /// <summary>Writes the model as CSDL (OData v3 $metadata).</summary>
    internal static class CsdlWriter
    {
        private static readonly XNamespace Edmx = "http://schemas.microsoft.com/ado/2007/06/edmx";

        private static readonly XNamespace Metadata = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        private static readonly XNamespace Edm = "http://schemas.microsoft.com/ado/2009/11/edm";

        /// <summary>
        /// One schema per namespace with its entity types (key, properties, navigation properties), complex
        /// types and associations; the entity container with the entity sets in the schema "Default".
        /// </summary>
        public static XDocument Write(IEdmModel model)
        {
            XElement dataServices = new XElement(
                Edmx + "DataServices",
                new XAttribute(XNamespace.Xmlns + "m", Metadata.NamespaceName),
                new XAttribute(Metadata + "DataServiceVersion", "3.0"),
                new XAttribute(Metadata + "MaxDataServiceVersion", "3.0"));

            foreach (IGrouping<string, IEdmStructuredType> types in model.SchemaTypes.OfType<IEdmStructuredType>().GroupBy(t => t.Namespace))
            {
                XElement schema = Schema(types.Key);
                foreach (IEdmStructuredType type in types)
                {
                    schema.Add(WriteType(type));
                }

                foreach (IEdmProperty navigation in types.SelectMany(t => t.Properties).Where(p => p.PropertyKind == EdmPropertyKind.Navigation))
                {
                    schema.Add(new XElement(
                        Edm + "Association",
                        new XAttribute("Name", AssociationName(navigation)),
                        new XElement(Edm + "End", new XAttribute("Type", TargetType(navigation)), new XAttribute("Role", navigation.Name), new XAttribute("Multiplicity", "*")),
                        new XElement(Edm + "End", new XAttribute("Type", navigation.DeclaringType.ToString()), new XAttribute("Role", navigation.Name + "Partner"), new XAttribute("Multiplicity", "0..1"))));
                }

                dataServices.Add(schema);
            }

            XElement container = new XElement(
                Edm + "EntityContainer",
                new XAttribute("Name", model.ContainerName),
                new XAttribute(Metadata + "IsDefaultEntityContainer", "true"),
                model.EntitySets.Select(s => new XElement(Edm + "EntitySet", new XAttribute("Name", s.Name), new XAttribute("EntityType", s.ElementType.ToString()))));
            XElement containerSchema = Schema("Default");
            containerSchema.Add(container);
            dataServices.Add(containerSchema);

            return new XDocument(
                new XElement(
                    Edmx + "Edmx",
                    new XAttribute("Version", "1.0"),
                    new XAttribute(XNamespace.Xmlns + "edmx", Edmx.NamespaceName),
                    dataServices));
        }

        private static XElement Schema(string name)
        {
            return new XElement(Edm + "Schema", new XAttribute("Namespace", name), new XAttribute("xmlns", Edm.NamespaceName));
        }

        private static XElement WriteType(IEdmStructuredType type)
        {
            XElement element = new XElement(Edm + (type.TypeKind == EdmTypeKind.Entity ? "EntityType" : "ComplexType"), new XAttribute("Name", type.Name));
            IEdmEntityType entityType = type as IEdmEntityType;
            List<IEdmProperty> key = entityType != null ? entityType.Key.ToList() : new List<IEdmProperty>();
            if (type.TypeKind == EdmTypeKind.Entity && key.Count > 0)
            {
                element.Add(new XElement(Edm + "Key", key.Select(p => new XElement(Edm + "PropertyRef", new XAttribute("Name", p.Name)))));
            }

            foreach (IEdmProperty property in type.Properties)
            {
                if (property.PropertyKind == EdmPropertyKind.Navigation)
                {
                    element.Add(new XElement(
                        Edm + "NavigationProperty",
                        new XAttribute("Name", property.Name),
                        new XAttribute("Relationship", property.DeclaringType.Namespace + "." + AssociationName(property)),
                        new XAttribute("ToRole", property.Name),
                        new XAttribute("FromRole", property.Name + "Partner")));
                }
                else
                {
                    XElement propertyElement = new XElement(Edm + "Property", new XAttribute("Name", property.Name), new XAttribute("Type", property.Type.ToString()));
                    if (!property.Type.IsNullable || key.Contains(property))
                    {
                        propertyElement.Add(new XAttribute("Nullable", "false"));
                    }

                    element.Add(propertyElement);
                }
            }

            return element;
        }

        private static string AssociationName(IEdmProperty navigation)
        {
            return navigation.DeclaringType.Name + "_" + navigation.Name;
        }

        private static string TargetType(IEdmProperty navigation)
        {
            return navigation.Type.AsCollection().ElementType().Definition.ToString();
        }
    }
}
