// Stand-in for Microsoft.Data.Edm (the OData v3 entity data model library), which no registry serves here.
// Only the members that the project and the other stand-ins call; written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Data.Edm
{
    /// <summary>The kinds of EDM types.</summary>
    public enum EdmTypeKind
    {
        None,
        Primitive,
        Entity,
        Complex,
        Collection
    }

    /// <summary>The kinds of EDM properties.</summary>
    public enum EdmPropertyKind
    {
        Structural,
        Navigation
    }

    /// <summary>An EDM type.</summary>
    public interface IEdmType
    {
        EdmTypeKind TypeKind { get; }
    }

    /// <summary>A named type of the model's schema; ToString gives its full name.</summary>
    public interface IEdmSchemaType : IEdmType
    {
        string Name { get; }

        string Namespace { get; }

        /// <summary>The CLR type that the EDM type stands for.</summary>
        Type ClrType { get; }
    }

    /// <summary>An entity or complex type.</summary>
    public interface IEdmStructuredType : IEdmSchemaType
    {
        IEnumerable<IEdmProperty> Properties { get; }

        IEdmProperty FindProperty(string name);
    }

    /// <summary>An entity type.</summary>
    public interface IEdmEntityType : IEdmStructuredType
    {
        IEnumerable<IEdmProperty> Key { get; }
    }

    /// <summary>A collection type.</summary>
    public interface IEdmCollectionType : IEdmType
    {
        IEdmTypeReference ElementType { get; }
    }

    /// <summary>A reference to a type.</summary>
    public interface IEdmTypeReference
    {
        IEdmType Definition { get; }

        bool IsNullable { get; }
    }

    /// <summary>A reference to a collection type.</summary>
    public interface IEdmCollectionTypeReference : IEdmTypeReference
    {
    }

    /// <summary>A structural or navigation property.</summary>
    public interface IEdmProperty
    {
        string Name { get; }

        IEdmTypeReference Type { get; }

        IEdmStructuredType DeclaringType { get; }

        EdmPropertyKind PropertyKind { get; }

        /// <summary>The CLR property behind the EDM property.</summary>
        PropertyInfo ClrProperty { get; }
    }

    /// <summary>An entity set of the container.</summary>
    public interface IEdmEntitySet
    {
        string Name { get; }

        IEdmEntityType ElementType { get; }
    }

    /// <summary>The model: entity sets and schema types.</summary>
    public interface IEdmModel
    {
        string ContainerName { get; }

        /// <summary>Models this model refers to; none in the stand-in.</summary>
        IEnumerable<IEdmModel> ReferencedModels { get; }

        IEnumerable<IEdmEntitySet> EntitySets { get; }

        IEnumerable<IEdmSchemaType> SchemaTypes { get; }

        IEdmEntitySet FindEntitySet(string name);

        /// <summary>Finds the schema type of a CLR type, or null.</summary>
        IEdmSchemaType FindType(Type clrType);
    }

    /// <summary>Type reference helpers that the serializers call.</summary>
    public static class EdmTypeReferenceExtensions
    {
        public static EdmTypeKind TypeKind(this IEdmTypeReference type)
        {
            return type.Definition.TypeKind;
        }

        public static IEdmCollectionTypeReference AsCollection(this IEdmTypeReference type)
        {
            return type as IEdmCollectionTypeReference ?? new EdmTypeReference(type.Definition, type.IsNullable);
        }

        public static IEdmTypeReference ElementType(this IEdmCollectionTypeReference type)
        {
            return ((IEdmCollectionType)type.Definition).ElementType;
        }

        public static bool IsEntity(this IEdmTypeReference type)
        {
            return type.TypeKind() == EdmTypeKind.Entity;
        }
    }

    /// <summary>A type reference.</summary>
    public class EdmTypeReference : IEdmCollectionTypeReference
    {
        public EdmTypeReference(IEdmType definition, bool isNullable)
        {
            this.Definition = definition;
            this.IsNullable = isNullable;
        }

        public IEdmType Definition { get; private set; }

        public bool IsNullable { get; private set; }

        public override string ToString()
        {
            return this.Definition.ToString();
        }
    }

    /// <summary>A primitive type (Edm.String, Edm.Int32, ...).</summary>
    public class EdmPrimitiveType : IEdmSchemaType
    {
        private static readonly Dictionary<Type, string> Names = new Dictionary<Type, string>
        {
            { typeof(string), "String" }, { typeof(bool), "Boolean" }, { typeof(byte), "Byte" },
            { typeof(short), "Int16" }, { typeof(int), "Int32" }, { typeof(long), "Int64" },
            { typeof(uint), "Int64" }, { typeof(float), "Single" }, { typeof(double), "Double" },
            { typeof(decimal), "Decimal" }, { typeof(Guid), "Guid" }, { typeof(DateTime), "DateTime" },
            { typeof(DateTimeOffset), "DateTimeOffset" }, { typeof(TimeSpan), "Time" }, { typeof(object), "String" }
        };

        public EdmPrimitiveType(Type clrType)
        {
            this.ClrType = clrType;
            string name;
            this.Name = Names.TryGetValue(clrType, out name) ? name : "String";
        }

        public EdmTypeKind TypeKind
        {
            get { return EdmTypeKind.Primitive; }
        }

        public string Name { get; private set; }

        public string Namespace
        {
            get { return "Edm"; }
        }

        public Type ClrType { get; private set; }

        /// <summary>Whether a CLR type (nullable unwrapped) maps to a primitive type; enums count as strings.</summary>
        public static bool IsPrimitive(Type clrType)
        {
            clrType = Nullable.GetUnderlyingType(clrType) ?? clrType;
            return Names.ContainsKey(clrType) || clrType.IsEnum;
        }

        public override string ToString()
        {
            return this.Namespace + "." + this.Name;
        }
    }

    /// <summary>A collection type.</summary>
    public class EdmCollectionType : IEdmCollectionType
    {
        public EdmCollectionType(IEdmTypeReference elementType)
        {
            this.ElementType = elementType;
        }

        public EdmTypeKind TypeKind
        {
            get { return EdmTypeKind.Collection; }
        }

        public IEdmTypeReference ElementType { get; private set; }

        public override string ToString()
        {
            return "Collection(" + this.ElementType + ")";
        }
    }

    /// <summary>An entity or complex type over a CLR class; its full name is the CLR full name.</summary>
    public class EdmStructuredType : IEdmEntityType
    {
        private readonly List<IEdmProperty> properties = new List<IEdmProperty>();

        private readonly List<IEdmProperty> key = new List<IEdmProperty>();

        public EdmStructuredType(Type clrType, EdmTypeKind kind)
        {
            this.ClrType = clrType;
            this.TypeKind = kind;
        }

        public EdmTypeKind TypeKind { get; private set; }

        public string Name
        {
            get { return this.ClrType.Name; }
        }

        public string Namespace
        {
            get { return this.ClrType.Namespace; }
        }

        public Type ClrType { get; private set; }

        public IEnumerable<IEdmProperty> Properties
        {
            get { return this.properties; }
        }

        public IEnumerable<IEdmProperty> Key
        {
            get { return this.key; }
        }

        public IEdmProperty FindProperty(string name)
        {
            return this.properties.FirstOrDefault(p => p.Name == name);
        }

        public void AddProperty(IEdmProperty property)
        {
            this.properties.RemoveAll(p => p.Name == property.Name);
            this.properties.Add(property);
        }

        public void AddKey(IEdmProperty property)
        {
            if (!this.key.Contains(property))
            {
                this.key.Add(property);
            }
        }

        public override string ToString()
        {
            return this.ClrType.FullName;
        }
    }

    /// <summary>A property over a CLR property.</summary>
    public class EdmProperty : IEdmProperty
    {
        public EdmProperty(IEdmStructuredType declaringType, PropertyInfo clrProperty, IEdmTypeReference type, EdmPropertyKind kind)
        {
            this.DeclaringType = declaringType;
            this.ClrProperty = clrProperty;
            this.Type = type;
            this.PropertyKind = kind;
        }

        public string Name
        {
            get { return this.ClrProperty.Name; }
        }

        public IEdmTypeReference Type { get; private set; }

        public IEdmStructuredType DeclaringType { get; private set; }

        public EdmPropertyKind PropertyKind { get; private set; }

        public PropertyInfo ClrProperty { get; private set; }
    }

    /// <summary>An entity set.</summary>
    public class EdmEntitySet : IEdmEntitySet
    {
        public EdmEntitySet(string name, IEdmEntityType elementType)
        {
            this.Name = name;
            this.ElementType = elementType;
        }

        public string Name { get; private set; }

        public IEdmEntityType ElementType { get; private set; }
    }

    /// <summary>A model built by the model builder.</summary>
    public class EdmModel : IEdmModel
    {
        private readonly List<IEdmEntitySet> entitySets = new List<IEdmEntitySet>();

        private readonly List<IEdmSchemaType> schemaTypes = new List<IEdmSchemaType>();

        private readonly Dictionary<Tuple<object, Type>, object> annotations = new Dictionary<Tuple<object, Type>, object>();

        public EdmModel(string containerName)
        {
            this.ContainerName = containerName;
        }

        public string ContainerName { get; private set; }

        public IEnumerable<IEdmModel> ReferencedModels
        {
            get { return Enumerable.Empty<IEdmModel>(); }
        }

        public IEnumerable<IEdmEntitySet> EntitySets
        {
            get { return this.entitySets; }
        }

        public IEnumerable<IEdmSchemaType> SchemaTypes
        {
            get { return this.schemaTypes; }
        }

        public IEdmEntitySet FindEntitySet(string name)
        {
            return this.entitySets.FirstOrDefault(s => s.Name == name);
        }

        public IEdmSchemaType FindType(Type clrType)
        {
            clrType = Nullable.GetUnderlyingType(clrType) ?? clrType;
            return this.schemaTypes.FirstOrDefault(t => t.ClrType == clrType);
        }

        public void AddEntitySet(IEdmEntitySet entitySet)
        {
            this.entitySets.Add(entitySet);
        }

        public void AddType(IEdmSchemaType type)
        {
            this.schemaTypes.Add(type);
        }

        /// <summary>Attaches a value of type T to an element of the model (an entity set, a type, ...).</summary>
        public void SetAnnotationValue<T>(object element, T value)
        {
            this.annotations[Tuple.Create(element, typeof(T))] = value;
        }

        /// <summary>Gets the value of type T attached to an element, or the default of T.</summary>
        public T GetAnnotationValue<T>(object element)
        {
            object value;
            return this.annotations.TryGetValue(Tuple.Create(element, typeof(T)), out value) ? (T)value : default(T);
        }
    }
}
