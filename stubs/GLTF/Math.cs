// Stand-in for the GLTF serialization library (GLTF.Math): the vector and matrix types the exporter uses.
namespace GLTF.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public class Matrix4x4
    {
        /// <summary>
        /// The 16 values in constructor order, column by column as glTF's "matrix" wants them.
        /// </summary>
        public float[] Values { get; }

        public Matrix4x4(float m11, float m21, float m31, float m41, float m12, float m22, float m32, float m42,
            float m13, float m23, float m33, float m43, float m14, float m24, float m34, float m44)
        {
            Values = new[] { m11, m21, m31, m41, m12, m22, m32, m42, m13, m23, m33, m43, m14, m24, m34, m44 };
        }
    }
}
