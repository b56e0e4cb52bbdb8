using Autodesk.Revit.DB;

namespace CyviVex
{
    /// <summary>
    /// One mesh vertex. Normal stays null until set, which OnPolymesh uses to tell a vertex whose
    /// normal is still free from one that must be duplicated.
    /// </summary>
    public class WVertex
    {
        public XYZ Position;
        public XYZ Normal;
        public UV UV;

        public WVertex()
        {
        }

        public WVertex(XYZ position, XYZ normal, UV uv)
        {
            Position = position;
            Normal = normal;
            UV = uv;
        }

        public WVertex Copy()
        {
            return new WVertex(Position, Normal, UV);
        }
    }
}
