/*
 * Element extension methods that store, read and remove an IRevitEntity object in Revit extensible
 * storage. The schema is found by the GUID in the type's SchemaAttribute. SetEntity converts the
 * object to an Entity through an EntityConverter built on a SchemaCreator, GetEntity converts a
 * stored Entity back the same way, and DeleteEntity removes it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Revit.ES.Extension.Attributes;
using System;

namespace Revit.ES.Extension.ElementExtensions
{
    public static class RevitEntityElementExtension
    {
        public static void SetEntity<TRevitEntity>(this Element element, TRevitEntity revitEntity) where TRevitEntity : class, IRevitEntity
        {
            var schemaCreator = new SchemaCreator();
            IEntityConverter converter = new EntityConverter(schemaCreator);

            var entity = converter.Convert(revitEntity);

            // Element.SetEntity replaces any entity already stored for the same schema and, as
            // with any model change, needs an open transaction.
            element.SetEntity(entity);
        }

        public static TRevitEntity GetEntity<TRevitEntity>(this Element element) where TRevitEntity : class, IRevitEntity
        {
            var revitEntityType = typeof(TRevitEntity);

            var attributeExtractor = new AttributeExtractor<SchemaAttribute>();
            var schemaAttribute = attributeExtractor.GetAttribute(revitEntityType);

            // No known schema with this GUID means nothing of this type can be stored on the
            // element, so null is returned.
            var schema = Schema.Lookup(schemaAttribute.GUID);
            if (schema == null)
                return default(TRevitEntity);

            var entity = element.GetEntity(schema);
            // An element holding no data for the schema gives back an entity that is not valid;
            // both this and null give null.
            if (entity == null || !entity.IsValid())
                return default(TRevitEntity);

            var schemaCreator = new SchemaCreator();
            IEntityConverter converter = new EntityConverter(schemaCreator);

            var revitEntity = converter.Convert<TRevitEntity>(entity);

            return revitEntity;
        }

        public static bool DeleteEntity<TRevitEntity>(this Element element) where TRevitEntity : class, IRevitEntity
        {
            var revitEntityType = typeof(TRevitEntity);

            var attributeExtractor = new AttributeExtractor<SchemaAttribute>();
            var schemaAttribute = attributeExtractor.GetAttribute(revitEntityType);

            var schema = Schema.Lookup(schemaAttribute.GUID);
            // An unknown schema returns false; otherwise the result is whatever
            // Element.DeleteEntity reports.
            if (schema == null)
                return false;

            return element.DeleteEntity(schema);
        }
    }
}
