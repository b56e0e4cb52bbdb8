/*
 * Extension methods that forward list and dictionary values to Entity.Set with the type argument
 * fixed to IList<T> or IDictionary<TKey,TValue>. A List<T> or Dictionary argument is therefore set
 * as its interface type rather than its concrete type. The overloads that take a DisplayUnitType
 * pass the unit on for fields that carry units.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Revit.ES.Extension.Attributes;
using System.Collections.Generic;

namespace Revit.ES.Extension.ElementExtensions
{
    public static class EntityExtension
    {
        public static void SetWrapper<T>(this Entity entity, Field field, IList<T> value)
        {
            entity.Set<IList<T>>(field, value);
        }

        public static void SetWrapper<T>(this Entity entity, Field field, IList<T> value, DisplayUnitType displayUnitType)
        {
            entity.Set<IList<T>>(field, value, displayUnitType);
        }

        public static void SetWrapper<TKey, TValue>(this Entity entity, Field field, IDictionary<TKey, TValue> value)
        {
            entity.Set<IDictionary<TKey, TValue>>(field, value);
        }        

        public static void SetWrapper<TKey, TValue>(this Entity entity, Field field, IDictionary<TKey, TValue> value, DisplayUnitType displayUnitType)
        {
            entity.Set<IDictionary<TKey, TValue>>(field, value, displayUnitType);
        }
    }
}
