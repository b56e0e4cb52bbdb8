/*
 * Holds one placed occurrence of an element: its integer id, the transform applied to it and a tag
 * naming where it came from.
 */
using Autodesk.Revit.DB;

namespace CyviVex
{
    public class Instance
    {
        public int ElementId;
        public Transform Transform;
        public string Source;

        public Instance(int id, Transform t, string s)
        {
            ElementId = id;
            Transform = t;
            Source = s;
        }
    }
};
