/*
 * Property attribute for entity fields that holds a documentation string and a Revit unit type,
 * which starts as UT_Undefined until set.
 */
using System;

namespace Revit.ES.Extension.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class FieldAttribute : Attribute
    {
        public FieldAttribute()
        {
            this.UnitType = Autodesk.Revit.DB.UnitType.UT_Undefined;
        }
       
        public string Documentation
        {
            get;
            set;
        }

        public Autodesk.Revit.DB.UnitType UnitType
        {
            get;
            set;
        }
    }
}
