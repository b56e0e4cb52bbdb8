using System;

namespace Revit.ES.Extension.Attributes
{
    /// <summary>
    /// Names the extensible storage schema of a Revit entity class by its GUID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class SchemaAttribute : Attribute
    {
        public SchemaAttribute(string guid, string schemaName)
        {
            this.GUID = new Guid(guid);
            this.SchemaName = schemaName;
        }

        public Guid GUID { get; }

        public string SchemaName { get; }

        public string Documentation { get; set; }
    }
}
