using Autodesk.Revit.DB;
using GLTF.Math;

namespace CyviVex
{
    public static class Extensions
    {
        public static Matrix4x4 ToMatrix(this Transform t, bool swapYZ = false)
        {
            if (swapYZ)
            {
                // we need to convert from feet to meters here too
                return new Matrix4x4(
                    (float)t.BasisX.X, (float)t.BasisX.Z, (float)(-1.0 * t.BasisX.Y), 0,
                    (float)t.BasisZ.X, (float)t.BasisZ.Z, (float)(-1.0 * t.BasisZ.Y), 0,
                    (float)(-1.0 * t.BasisY.X), (float)(-1.0 * t.BasisY.Z), (float)t.BasisY.Y, 0,
                    (float)(t.Origin.X * 0.3048), (float)(t.Origin.Z * 0.3048), (float)(-1.0 * (t.Origin.Y * 0.3048)), 1
                );
            }
            else
            {
                return new Matrix4x4(
                    (float)t.BasisX.X, (float)t.BasisX.Y, (float)t.BasisX.Z, 0,
                    (float)t.BasisY.X, (float)t.BasisY.Y, (float)t.BasisY.Z, 0,
                    (float)t.BasisZ.X, (float)t.BasisZ.Y, (float)t.BasisZ.Z, 0,
                    (float)(t.Origin.X * 0.3048), (float)(t.Origin.Y * 0.3048), (float)(t.Origin.Z * 0.3048), 1);
            }

        }

        public static Vector3 SwapYZ(this Vector3 v3)
        {
            return new Vector3(v3.X, v3.Z, -1.0f * v3.Y);
        }

        public static BoundingBoxXYZ SwapYZ(this BoundingBoxXYZ xyz)
        {
            return new BoundingBoxXYZ()
            {
                Min = new XYZ(xyz.Min.X, xyz.Min.Z, -1.0 * xyz.Max.Y),
                Max = new XYZ(xyz.Max.X, xyz.Max.Z, -1.0 * xyz.Min.Y)
            };
        }
    }
}
