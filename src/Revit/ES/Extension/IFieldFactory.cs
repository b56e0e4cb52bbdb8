using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Revit.ES.Extension
{
    /// <summary>
    /// Creates a schema field from a property of a RevitESExtension entity type.
    /// </summary>
    public interface IFieldFactory
    {
        /// <summary>
        /// Adds a field for the given property to the schema being built.
        /// </summary>
        /// <param name="schemaBuilder">The <see cref="SchemaBuilder"/> receiving the field.</param>
        /// <param name="propertyInfo">The property the field describes.</param>
        /// <returns>The created <see cref="FieldBuilder"/>.</returns>
        FieldBuilder CreateField(SchemaBuilder schemaBuilder, PropertyInfo propertyInfo);
    }
}
