namespace Revit.ES.Extension
{
    /// <summary>
    /// Provides basic functionality for all Extensible Strorage Entities.
    /// </summary>
    public interface IRevitEntity
    {
    }
}
