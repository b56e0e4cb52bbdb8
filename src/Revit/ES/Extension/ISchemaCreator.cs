using System;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Revit.ES.Extension
{
    /// <summary>
    /// ISchemaCreator creates a Revit Schema object from a RevitESExtension entity type.
    /// </summary>
    public interface ISchemaCreator
    {
        /// <summary>
        /// Creates a schema using the provided <see cref="Type"/>.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> to create the schema from.</param>
        /// <returns>A <see cref="Schema"/>.</returns>
        Schema CreateSchema(Type type);
    }
}
