/*
 * Builds one extensible-storage field for each entity property and adds it to a SchemaBuilder
 * under the property's name. FieldFactory picks SimpleFieldCreator, ArrayFieldCreator or
 * MapFieldCreator to do the adding. When the stored type implements IRevitEntity, the creator
 * stores it as an Entity. It then points the field at the sub-schema GUID from that type's
 * SchemaAttribute.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Revit.ES.Extension.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Revit.ES.Extension
{
    /// <summary>
    /// Picks a creator from the property type. Generic types must be or implement IList&lt;T&gt; or
    /// IDictionary&lt;TKey,TValue&gt;. Any non-generic type, including a nested IRevitEntity,
    /// becomes a simple field.
    /// </summary>
    internal class FieldFactory : IFieldFactory
    {
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            IFieldFactory factory = null;

            var propertyType = propertyInfo.PropertyType;
            // For example List<string> reaches ArrayFieldCreator through its IList<string>
            // interface and Dictionary<string,int> reaches MapFieldCreator, while int? is generic
            // but matches neither and throws.
            if (propertyType.IsGenericType)
            {
                // The type itself, when it is one of the interfaces, or the first matching interface
                // wins. A type implementing both takes whichever one GetInterfaces returns first.
                foreach (var interfaces in new[] { propertyType }.Concat(propertyType.GetInterfaces()))
                {
                    if (interfaces.IsGenericType
                        && interfaces.GetGenericTypeDefinition() == typeof(IList<>))
                    {
                        factory = new ArrayFieldCreator();
                        break;
                    }
                    else if (interfaces.IsGenericType
                        && interfaces.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                    {
                        factory = new MapFieldCreator();
                        break;
                    }
                }
                // Any generic type that matches neither interface stops schema building here with
                // a NotSupportedException.
                if (factory == null)
                {
                    var stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine(string.Format("Type {0} does not supported.", propertyType));
                    stringBuilder.AppendLine("Only IList<T> and IDictionary<TKey, TValue> generic types are supproted");
                    throw new NotSupportedException(stringBuilder.ToString());
                }
            }
            else
            {
                factory = new SimpleFieldCreator();
            }

            return factory.CreateField(schemaBuilder, propertyInfo);
        }
    }

    internal class SimpleFieldCreator : IFieldFactory
    {
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            FieldBuilder fieldBuilder = null;

            // GetInterface matches the interface by its simple name, so any interface named
            // IRevitEntity counts.
            if (propertyInfo.PropertyType.GetInterface("IRevitEntity") != null)
            {
                var attributeExtractor = new AttributeExtractor<SchemaAttribute>();
                // A nested entity is stored as an Entity-typed simple field whose layout is given
                // by the sub-schema GUID set next.
                fieldBuilder = schemaBuilder.AddSimpleField(propertyInfo.Name, typeof(Entity));

                var schemaAttribute = attributeExtractor.GetAttribute(propertyInfo.PropertyType);
                fieldBuilder.SetSubSchemaGUID(schemaAttribute.GUID);
            }
            else
            {
                // Any other type is passed straight through, leaving it to SchemaBuilder to accept
                // or reject it.
                fieldBuilder = schemaBuilder.AddSimpleField(propertyInfo.Name, propertyInfo.PropertyType);               
            }

            return fieldBuilder;
        }
    }

    internal class ArrayFieldCreator : IFieldFactory
    {
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            FieldBuilder fieldBuilder = null;

            // The element type is the property type's own first generic argument, e.g. T for
            // List<T> or IList<T>.
            var subType = propertyInfo.PropertyType.GetGenericArguments()[0];
            if (subType.GetInterface("IRevitEntity") != null)
            {
                fieldBuilder = schemaBuilder.AddArrayField(propertyInfo.Name, typeof(Entity));

                var attributeExtractor = new AttributeExtractor<SchemaAttribute>();
                var schemaAttribute = attributeExtractor.GetAttribute(subType);

                fieldBuilder.SetSubSchemaGUID(schemaAttribute.GUID);
            }
            else
            {
                fieldBuilder = schemaBuilder.AddArrayField(propertyInfo.Name, subType);
            }

            return fieldBuilder;
        }
    }

    internal class MapFieldCreator : IFieldFactory
    {
        public FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo)
        {
            FieldBuilder fieldBuilder = null;

            // Key and value types are the property type's first and second generic arguments, e.g.
            // string and double for Dictionary<string,double>.
            var keyType = propertyInfo.PropertyType.GetGenericArguments()[0];
            var valueType = propertyInfo.PropertyType.GetGenericArguments()[1];           
           
            // Only the value type can be an entity; the key type is always passed to AddMapField
            // as it is.
            if (valueType.GetInterface("IRevitEntity") != null)
            {
                fieldBuilder = schemaBuilder.AddMapField(propertyInfo.Name, keyType, typeof(Entity));

                var attributeExtractor = new AttributeExtractor<SchemaAttribute>();
                var schemaAttribute = attributeExtractor.GetAttribute(valueType);

                fieldBuilder.SetSubSchemaGUID(schemaAttribute.GUID);
            }
            else
            {
                fieldBuilder = schemaBuilder.AddMapField(propertyInfo.Name, keyType, valueType);
            }
            fieldBuilder.NeedsSubSchemaGUID();

            return fieldBuilder;
        }
    }
}
