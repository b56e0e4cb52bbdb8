using Autodesk.Revit.DB.ExtensibleStorage;

namespace Revit.ES.Extension
{
    /// <summary>
    /// Converts an Extensible Storage entity from/to a Revit entity.
    /// </summary>
    public interface IEntityConverter
    {
        /// <summary>
        /// Converts an Autodesk Revit extensible storage <see cref="Entity"/> into a RevitESExtension Revit entity.
        /// </summary>
        /// <typeparam name="TRevitEntity">The Revit entity type to use, which matches the schema typed that the entity is to use.</typeparam>
        /// <param name="entity">The <see cref="Entity"/> to convert.</param>
        /// <returns>A RevitESExtension entity that is a match for the extensible storage element.</returns>
        TRevitEntity Convert<TRevitEntity>(Entity entity) where TRevitEntity : class, IRevitEntity;
        /// <summary>
        /// Converts a RevitESExtension Revit entity into an Autodesk Revit extensible storage <see cref="Entity"/>.
        /// </summary>
        /// <param name="revitEntity">The Revit entity to convert.</param>
        /// <returns>A RevitESExtension entity that is a match for the extensible storage element.</returns>
        Entity Convert(IRevitEntity revitEntity);
    }
}
