/*
 * Maps objects whose properties carry [Field] onto Revit extensible storage entities and back.
 * Entity's generic Set and Get are closed with MakeGenericMethod over types chosen at run time.
 * Writing asks the schema creator for the type's schema and then stores each non-null property
 * according to its field's container kind. Reading builds the object and fills each property from
 * its field. ToStored and FromStored are where nested entities change form, so objects nested at
 * any depth are converted recursively. The reflected methods are looked up once, in static fields.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Revit.ES.Extension.ElementExtensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Revit.ES.Extension
{
    /// <summary>
    /// Copies the [Field] properties of a Revit entity into an Entity of its schema and back.
    /// Nested IRevitEntity values, alone or in lists and maps, become entities of their own schema.
    /// Null properties are not stored, and a field never set reads back as the property's default.
    /// </summary>
    public class EntityConverter : IEntityConverter
    {
        /// <summary>
        /// Entity has several Set and Get overloads. These pick the generic ones taking a Field, so
        /// they can be closed over a stored type. If the overloads ever matched none or more than
        /// one, Single would throw when the type is initialized.
        /// </summary>
        static readonly MethodInfo set = typeof(Entity).GetMethods().Single(m => m.Name == "Set"
            && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(Field));
        static readonly MethodInfo get = typeof(Entity).GetMethods().Single(m => m.Name == "Get"
            && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Field));
        /// <summary>
        /// Lists go through EntityExtension.SetWrapper with one generic argument and maps through
        /// the one with two, instead of Entity.Set.
        /// </summary>
        static readonly MethodInfo setList = SetWrapper(1);
        static readonly MethodInfo setMap = SetWrapper(2);

        private readonly ISchemaCreator schemaCreator;

        public EntityConverter(ISchemaCreator schemaCreator)
        {
            this.schemaCreator = schemaCreator;
        }

        public TRevitEntity Convert<TRevitEntity>(Entity entity) where TRevitEntity : class, IRevitEntity
        {
            return (TRevitEntity)Convert(typeof(TRevitEntity), entity);
        }

        public Entity Convert(IRevitEntity revitEntity)
        {
            var type = revitEntity.GetType();
            var entity = new Entity(schemaCreator.CreateSchema(type));

            foreach (var property in SchemaCreator.FieldProperties(type))
            {
                var value = property.GetValue(revitEntity);
                // A null property writes nothing to its field.
                if (value == null)
                    continue;

                var field = entity.Schema.GetField(property.Name);
                // For example, List<Door> with Door an IRevitEntity gives [Entity], and
                // Dictionary<string, double> gives [string, double].
                var storedTypes = StoredTypes(property.PropertyType);
                switch (field.ContainerType)
                {
                    case ContainerType.Simple:
                        // ToStored turns a nested IRevitEntity into an Entity of its own schema,
                        // so a tree of objects is written depth first.
                        set.MakeGenericMethod(storedTypes).Invoke(entity, new[] { field, ToStored(value) });
                        break;
                    case ContainerType.Array:
                        // The items are copied into a new List of the stored element type, with
                        // nested entities converted one by one.
                        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(storedTypes));
                        foreach (var item in (IEnumerable)value)
                            list.Add(ToStored(item));
                        setList.MakeGenericMethod(storedTypes).Invoke(null, new object[] { entity, field, list });
                        break;
                    // Any container kind other than Simple or Array is handled as a map. Keys are
                    // copied unchanged, and only values go through ToStored.
                    default:
                        var map = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(storedTypes));
                        foreach (DictionaryEntry pair in (IDictionary)value)
                            map.Add(pair.Key, ToStored(pair.Value));
                        setMap.MakeGenericMethod(storedTypes).Invoke(null, new object[] { entity, field, map });
                        break;
                }
            }

            return entity;
        }

        object Convert(Type type, Entity entity)
        {
            // Activator.CreateInstance needs a public parameterless constructor. Properties
            // skipped below keep the values that constructor gives them.
            var revitEntity = Activator.CreateInstance(type);

            foreach (var property in SchemaCreator.FieldProperties(type))
            {
                var field = entity.Schema.GetField(property.Name);
                var propertyType = property.PropertyType;
                var storedTypes = StoredTypes(propertyType);
                object value;
                switch (field.ContainerType)
                {
                    case ContainerType.Simple:
                        // For a nested entity, Get returns an Entity, and FromStored converts it
                        // to the property's type.
                        value = FromStored(get.MakeGenericMethod(storedTypes).Invoke(entity, new object[] { field }), propertyType);
                        break;
                    case ContainerType.Array:
                        // The list is read as IList of the stored type and copied into a List of
                        // the property's first generic argument, with nested entities converted
                        // back.
                        var storedList = (IEnumerable)get.MakeGenericMethod(typeof(IList<>).MakeGenericType(storedTypes)).Invoke(entity, new object[] { field });
                        if (storedList == null)
                            continue;
                        var itemType = propertyType.GetGenericArguments()[0];
                        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                        foreach (var item in storedList)
                            list.Add(FromStored(item, itemType));
                        value = list;
                        break;
                    default:
                        var storedMap = (IDictionary)get.MakeGenericMethod(typeof(IDictionary<,>).MakeGenericType(storedTypes)).Invoke(entity, new object[] { field });
                        if (storedMap == null)
                            continue;
                        var valueType = propertyType.GetGenericArguments()[1];
                        // The new dictionary is built with the property's own generic arguments,
                        // so keys keep their declared type and only values are converted back.
                        var map = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(propertyType.GetGenericArguments()));
                        foreach (DictionaryEntry pair in storedMap)
                            map.Add(pair.Key, FromStored(pair.Value, valueType));
                        value = map;
                        break;
                }

                // Any Simple value is assigned, even a null that FromStored returned.
                property.SetValue(revitEntity, value);
            }

            return revitEntity;
        }

        object ToStored(object value)
        {
            return value is IRevitEntity revitEntity ? Convert(revitEntity) : value;
        }

        object FromStored(object value, Type type)
        {
            // Values other than Entity, such as numbers or strings, pass through unchanged.
            if (!(value is Entity entity))
                return value;

            // An Entity that reports itself not valid becomes null instead of an object built from
            // an empty entity.
            return entity.IsValid() ? Convert(type, entity) : null;
        }

        /// <summary>
        /// The property's value types as the entity stores them: its own type or its generic
        /// arguments, with Entity in place of an IRevitEntity.
        /// </summary>
        static Type[] StoredTypes(Type propertyType)
        {
            var types = propertyType.IsGenericType ? propertyType.GetGenericArguments() : new[] { propertyType };
            // The IRevitEntity check is applied to each argument on its own, and any other type is
            // stored as declared.
            return types.Select(t => typeof(IRevitEntity).IsAssignableFrom(t) ? typeof(Entity) : t).ToArray();
        }

        static MethodInfo SetWrapper(int genericArguments)
        {
            // The match relies on the name, the generic argument count and exactly three
            // parameters. A second overload of the same shape would make Single throw.
            return typeof(EntityExtension).GetMethods().Single(m => m.Name == "SetWrapper"
                && m.GetGenericArguments().Length == genericArguments && m.GetParameters().Length == 3);
        }
    }
}
