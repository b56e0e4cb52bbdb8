// Stand-in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage): schemas registered in memory and entities kept on elements, with Revit's names.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum ContainerType { Simple, Array, Map }

    public class Field
    {
        internal Field(FieldBuilder builder)
        {
            FieldName = builder.Name;
            ContainerType = builder.ContainerType;
            Documentation = builder.Documentation;
        }

        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public string Documentation { get; }
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string name, ContainerType containerType, Type valueType)
        {
            Name = name;
            ContainerType = containerType;
            ValueType = valueType;
        }

        internal string Name { get; }
        internal ContainerType ContainerType { get; }
        internal Type ValueType { get; }
        internal string Documentation { get; private set; }

        public FieldBuilder SetDocumentation(string documentation) { Documentation = documentation; return this; }
        /// <summary>
        /// The GUID is ignored in this stub; Revit records it as the sub-schema of an Entity field.
        /// </summary>
        public FieldBuilder SetSubSchemaGUID(Guid guid) => this;
        public bool NeedsSubSchemaGUID() => ValueType == typeof(Entity);
    }

    public class SchemaBuilder
    {
        readonly Guid guid;
        readonly List<FieldBuilder> fields = new List<FieldBuilder>();
        string name;

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { name = schemaName; return this; }
        public SchemaBuilder SetDocumentation(string documentation) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(new FieldBuilder(fieldName, ContainerType.Simple, fieldType));
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(new FieldBuilder(fieldName, ContainerType.Array, fieldType));
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(new FieldBuilder(fieldName, ContainerType.Map, valueType));

        FieldBuilder Add(FieldBuilder field)
        {
            fields.Add(field);
            return field;
        }

        /// <summary>Registers the schema; a GUID can be registered once.</summary>
        public Schema Finish()
        {
            if (Schema.Lookup(guid) != null)
                throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
            var schema = new Schema(guid, name) { Fields = fields.Select(f => new Field(f)).ToList() };
            Schema.Registry[guid] = schema;
            return schema;
        }
    }

    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();

        internal Schema(Guid guid, string name)
        {
            GUID = guid;
            SchemaName = name;
        }

        internal List<Field> Fields { get; set; }
        public Guid GUID { get; }
        public string SchemaName { get; }

        public static Schema Lookup(Guid guid)
        {
            Schema schema;
            return Registry.TryGetValue(guid, out schema) ? schema : null;
        }

        public Field GetField(string fieldName) => Fields.FirstOrDefault(f => f.FieldName == fieldName);
    }

    /// <summary>Values of a schema's fields; one without a schema is invalid.</summary>
    public class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null;

        public void Set<FieldType>(Field field, FieldType value) => values[field.FieldName] = value;
        /// <summary>
        /// The display unit is ignored, and the value is stored as given; Revit converts it to
        /// internal units.
        /// </summary>
        public void Set<FieldType>(Field field, FieldType value, DisplayUnitType displayUnitType) => Set(field, value);

        public FieldType Get<FieldType>(Field field) => Get<FieldType>(field.FieldName);

        public FieldType Get<FieldType>(string fieldName)
        {
            object value;
            return values.TryGetValue(fieldName, out value) ? (FieldType)value : default(FieldType);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public Entity GetEntity(Schema schema)
        {
            Entity entity;
            // The stored object itself is returned, so Set on it changes the element before
            // SetEntity is called; in Revit, changes only reach the element through SetEntity.
            return Entities.TryGetValue(schema.GUID, out entity) ? entity : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            Document.CheckModifiable();
            Entities[entity.SchemaGUID] = entity;
        }

        public bool DeleteEntity(Schema schema)
        {
            Document.CheckModifiable();
            return Entities.Remove(schema.GUID);
        }
    }
}
