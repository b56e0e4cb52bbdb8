/*
 * Two material kinds as enum values: Color (0) and Diffuse (1).
 */
using Autodesk.Revit.DB;

namespace CyviVex
{
    public enum MaterialType
    {
        Color,
        Diffuse,
    }
}
