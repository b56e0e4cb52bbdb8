using Autodesk.Revit.DB.ExtensibleStorage;
using Revit.ES.Extension.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Revit.ES.Extension
{
    /// <summary>
    /// Builds the schema named by the type's SchemaAttribute, one field per [Field] property. A
    /// schema already registered under that GUID is returned as it is.
    /// </summary>
    public class SchemaCreator : ISchemaCreator
    {
        public Schema CreateSchema(Type type)
        {
            var schemaAttribute = new AttributeExtractor<SchemaAttribute>().GetAttribute(type);

            var schema = Schema.Lookup(schemaAttribute.GUID);
            if (schema != null)
                return schema;

            var schemaBuilder = new SchemaBuilder(schemaAttribute.GUID);
            schemaBuilder.SetSchemaName(schemaAttribute.SchemaName);
            // Revit refuses null documentation.
            if (schemaAttribute.Documentation != null)
                schemaBuilder.SetDocumentation(schemaAttribute.Documentation);

            var fieldFactory = new FieldFactory();
            var fieldExtractor = new AttributeExtractor<FieldAttribute>();
            foreach (var property in FieldProperties(type))
            {
                var fieldBuilder = fieldFactory.CreateField(schemaBuilder, property);

                var documentation = fieldExtractor.GetAttribute(property).Documentation;
                if (documentation != null)
                    fieldBuilder.SetDocumentation(documentation);
            }

            return schemaBuilder.Finish();
        }

        /// <summary>
        /// The [Field] properties of the type: the schema's fields, and what EntityConverter copies.
        /// </summary>
        internal static IEnumerable<PropertyInfo> FieldProperties(Type type)
        {
            return type.GetProperties().Where(p => p.IsDefined(typeof(FieldAttribute), false));
        }
    }
}
