// Stand-in for System.Web.Http.OData.Builder (Web API OData v3, Microsoft.AspNet.WebApi.OData 5.x), which no
// registry serves here: the model builder that turns entity sets, keys, navigation properties and complex types
// into the Microsoft.Data.Edm model. Only the members that the project calls; written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Web.Http.Routing;
using Microsoft.Data.Edm;

namespace System.Web.Http.OData.Builder
{
    /// <summary>Builds an EDM model from entity sets and complex types over CLR classes.</summary>
    public class ODataModelBuilder
    {
        private readonly List<EntitySetConfiguration> entitySets = new List<EntitySetConfiguration>();

        private readonly Dictionary<Type, StructuralTypeConfiguration> types = new Dictionary<Type, StructuralTypeConfiguration>();

        /// <summary>Adds an entity set of entities of type T.</summary>
        public EntitySetConfiguration<T> EntitySet<T>(string name) where T : class
        {
            EntitySetConfiguration<T> entitySet = new EntitySetConfiguration<T>(name, this.EntityType<T>());
            this.entitySets.Add(entitySet);
            return entitySet;
        }

        /// <summary>Adds the complex type T.</summary>
        public ComplexTypeConfiguration<T> ComplexType<T>() where T : class
        {
            StructuralTypeConfiguration type;
            if (!this.types.TryGetValue(typeof(T), out type))
            {
                type = new ComplexTypeConfiguration<T>();
                this.types.Add(typeof(T), type);
            }

            return (ComplexTypeConfiguration<T>)type;
        }

        /// <summary>
        /// Builds the model: every structural property of each type joins it, HasMany adds the navigation
        /// properties; the entity sets go into the container "Container".
        /// </summary>
        public IEdmModel GetEdmModel()
        {
            EdmModel model = new EdmModel("Container");
            Dictionary<Type, EdmStructuredType> edmTypes = new Dictionary<Type, EdmStructuredType>();
            foreach (StructuralTypeConfiguration type in this.types.Values)
            {
                EdmStructuredType edmType = new EdmStructuredType(type.ClrType, type.Kind);
                edmTypes.Add(type.ClrType, edmType);
                model.AddType(edmType);
            }

            Func<Type, IEdmSchemaType> findComplexType = clrType =>
            {
                EdmStructuredType edmType;
                return edmTypes.TryGetValue(clrType, out edmType) && edmType.TypeKind == EdmTypeKind.Complex ? edmType : null;
            };

            foreach (StructuralTypeConfiguration type in this.types.Values)
            {
                EdmStructuredType edmType = edmTypes[type.ClrType];
                foreach (PropertyInfo property in type.ClrType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!property.CanRead || property.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    NavigationPropertyConfiguration navigation = type.Navigations.FirstOrDefault(n => n.Name == property.Name);
                    if (navigation != null)
                    {
                        IEdmTypeReference target = new EdmTypeReference(edmTypes[navigation.TargetClrType], true);
                        edmType.AddProperty(new EdmProperty(edmType, property, new EdmTypeReference(new EdmCollectionType(target), true), EdmPropertyKind.Navigation));
                        continue;
                    }

                    IEdmTypeReference propertyType = EdmTypeResolver.GetTypeReference(property.PropertyType, findComplexType);
                    if (propertyType != null)
                    {
                        edmType.AddProperty(new EdmProperty(edmType, property, propertyType, EdmPropertyKind.Structural));
                    }
                }

                foreach (string key in type.Keys)
                {
                    edmType.AddKey(edmType.FindProperty(key));
                }
            }

            foreach (EntitySetConfiguration entitySet in this.entitySets)
            {
                EdmEntitySet edmEntitySet = new EdmEntitySet(entitySet.Name, edmTypes[entitySet.Type.ClrType]);
                model.AddEntitySet(edmEntitySet);
                model.SetAnnotationValue(edmEntitySet, entitySet.NavigationLinkBuilders);
            }

            return model;
        }

        /// <summary>Gets or adds the entity type T.</summary>
        internal EntityTypeConfiguration<T> EntityType<T>() where T : class
        {
            StructuralTypeConfiguration type;
            if (!this.types.TryGetValue(typeof(T), out type))
            {
                type = new EntityTypeConfiguration<T>(this);
                this.types.Add(typeof(T), type);
            }

            return (EntityTypeConfiguration<T>)type;
        }
    }

    /// <summary>An entity or complex type being configured.</summary>
    public abstract class StructuralTypeConfiguration
    {
        internal StructuralTypeConfiguration(Type clrType, EdmTypeKind kind)
        {
            this.ClrType = clrType;
            this.Kind = kind;
            this.Keys = new List<string>();
            this.Navigations = new List<NavigationPropertyConfiguration>();
        }

        internal Type ClrType { get; private set; }

        internal EdmTypeKind Kind { get; private set; }

        internal List<string> Keys { get; private set; }

        internal List<NavigationPropertyConfiguration> Navigations { get; private set; }

        /// <summary>Gets the property name of a lambda such as x => x.Name.</summary>
        internal static string GetPropertyName(LambdaExpression expression)
        {
            Expression body = expression.Body;
            if (body.NodeType == ExpressionType.Convert)
            {
                body = ((UnaryExpression)body).Operand;
            }

            return ((MemberExpression)body).Member.Name;
        }
    }

    /// <summary>An entity type being configured.</summary>
    public class EntityTypeConfiguration<T> : StructuralTypeConfiguration where T : class
    {
        private readonly ODataModelBuilder builder;

        internal EntityTypeConfiguration(ODataModelBuilder builder)
            : base(typeof(T), EdmTypeKind.Entity)
        {
            this.builder = builder;
        }

        /// <summary>The navigation properties added by HasMany.</summary>
        public IEnumerable<NavigationPropertyConfiguration> NavigationProperties
        {
            get { return this.Navigations; }
        }

        /// <summary>Adds a property to the key; called more than once, the key is composite.</summary>
        public EntityTypeConfiguration<T> HasKey<TKey>(Expression<Func<T, TKey>> keyDefinitionExpression)
        {
            string name = GetPropertyName(keyDefinitionExpression);
            if (!this.Keys.Contains(name))
            {
                this.Keys.Add(name);
            }

            return this;
        }

        /// <summary>Adds a navigation property to many entities of type TTarget (which joins the model).</summary>
        public NavigationPropertyConfiguration HasMany<TTarget>(Expression<Func<T, IEnumerable<TTarget>>> navigationPropertyExpression) where TTarget : class
        {
            this.builder.EntityType<TTarget>();
            NavigationPropertyConfiguration navigation = new NavigationPropertyConfiguration(GetPropertyName(navigationPropertyExpression), typeof(TTarget));
            this.Navigations.RemoveAll(n => n.Name == navigation.Name);
            this.Navigations.Add(navigation);
            return navigation;
        }
    }

    /// <summary>A complex type being configured.</summary>
    public class ComplexTypeConfiguration<T> : StructuralTypeConfiguration where T : class
    {
        internal ComplexTypeConfiguration()
            : base(typeof(T), EdmTypeKind.Complex)
        {
        }
    }

    /// <summary>A navigation property added by HasMany.</summary>
    public class NavigationPropertyConfiguration
    {
        internal NavigationPropertyConfiguration(string name, Type targetClrType)
        {
            this.Name = name;
            this.TargetClrType = targetClrType;
        }

        /// <summary>The name of the navigation property.</summary>
        public string Name { get; private set; }

        internal Type TargetClrType { get; private set; }
    }

    /// <summary>An entity set being configured.</summary>
    public abstract class EntitySetConfiguration
    {
        internal EntitySetConfiguration(string name, StructuralTypeConfiguration type)
        {
            this.Name = name;
            this.Type = type;
            this.NavigationLinkBuilders = new NavigationLinkBuilders();
        }

        /// <summary>The name of the entity set.</summary>
        public string Name { get; private set; }

        internal StructuralTypeConfiguration Type { get; private set; }

        internal NavigationLinkBuilders NavigationLinkBuilders { get; private set; }
    }

    /// <summary>An entity set of entities of type T being configured.</summary>
    public class EntitySetConfiguration<T> : EntitySetConfiguration where T : class
    {
        internal EntitySetConfiguration(string name, EntityTypeConfiguration<T> entityType)
            : base(name, entityType)
        {
            this.EntityType = entityType;
        }

        /// <summary>The entity type of the set.</summary>
        public EntityTypeConfiguration<T> EntityType { get; private set; }

        /// <summary>
        /// Registers how the link of a navigation property of each entity is built; the writer writes it as
        /// "Nav@odata.navigationLinkUrl" for every entity whose navigation property is not expanded.
        /// </summary>
        public EntitySetConfiguration<T> HasNavigationPropertyLink(NavigationPropertyConfiguration navigationProperty,
            Func<EntityInstanceContext<T>, IEdmProperty, Uri> navigationLinkFactory, bool followsConventions)
        {
            this.NavigationLinkBuilders[navigationProperty.Name] =
                (request, entity, property) => navigationLinkFactory(new EntityInstanceContext<T>(request, (T)entity), property);
            return this;
        }
    }

    /// <summary>An entity being written, handed to a navigation link factory.</summary>
    public class EntityInstanceContext<T>
    {
        internal EntityInstanceContext(HttpRequestMessage request, T entityInstance)
        {
            this.Request = request;
            this.EntityInstance = entityInstance;
            this.Url = request.GetUrlHelper();
        }

        /// <summary>The entity being written.</summary>
        public T EntityInstance { get; private set; }

        /// <summary>The request's URL helper (the controller's Url).</summary>
        public UrlHelper Url { get; private set; }

        /// <summary>The request being answered.</summary>
        public HttpRequestMessage Request { get; private set; }
    }

    /// <summary>The navigation link builders of an entity set by navigation property name; kept in the model.</summary>
    internal class NavigationLinkBuilders : Dictionary<string, Func<HttpRequestMessage, object, IEdmProperty, Uri>>
    {
    }

    /// <summary>Maps CLR types to EDM type references.</summary>
    internal static class EdmTypeResolver
    {
        /// <summary>
        /// The type reference of a primitive (or enum, or nullable) type, of a type that findType knows, or of a
        /// collection of those; null for anything else.
        /// </summary>
        public static IEdmTypeReference GetTypeReference(Type clrType, Func<Type, IEdmSchemaType> findType)
        {
            if (EdmPrimitiveType.IsPrimitive(clrType))
            {
                Type underlying = Nullable.GetUnderlyingType(clrType);
                return new EdmTypeReference(new EdmPrimitiveType(underlying ?? clrType), underlying != null || !clrType.IsValueType);
            }

            IEdmSchemaType schemaType = findType(clrType);
            if (schemaType != null)
            {
                return new EdmTypeReference(schemaType, true);
            }

            Type elementType = GetElementType(clrType);
            if (elementType != null)
            {
                IEdmTypeReference element = GetTypeReference(elementType, findType);
                if (element != null && element.TypeKind() != EdmTypeKind.Collection)
                {
                    return new EdmTypeReference(new EdmCollectionType(element), true);
                }
            }

            return null;
        }

        /// <summary>The T of an IEnumerable&lt;T&gt; type, or null.</summary>
        public static Type GetElementType(Type clrType)
        {
            if (clrType.IsGenericType && clrType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            {
                return clrType.GetGenericArguments()[0];
            }

            Type enumerable = clrType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? null : enumerable.GetGenericArguments()[0];
        }
    }
}
