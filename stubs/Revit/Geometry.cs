// Stand-in for the Revit API (Autodesk.Revit.DB geometry): plain in-memory types with Revit's names, so the add-in runs outside Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l == 0 ? this : this / l; }
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
    }

    public class UV
    {
        public static readonly UV Zero = new UV(0, 0);
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class Transform
    {
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;

        Transform() { }

        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public Transform Inverse
        {
            get
            {
                // Rows of the inverse are the columns of the adjugate over the determinant.
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = a.DotProduct(b.CrossProduct(c));
                XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
                var inv = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
                };
                inv.Origin = inv.OfVector(Origin) * -1;
                return inv;
            }
        }

        public static Transform operator *(Transform left, Transform right) => new Transform
        {
            BasisX = left.OfVector(right.BasisX),
            BasisY = left.OfVector(right.BasisY),
            BasisZ = left.OfVector(right.BasisZ),
            Origin = left.OfPoint(right.Origin)
        };
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; private set; }
        public XYZ MaximumPoint { get; private set; }

        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }

        /// <summary>
        /// Bounds are compared exactly here; Revit's Contains takes a tolerance.
        /// </summary>
        public bool Contains(XYZ p) =>
            p.X >= MinimumPoint.X && p.Y >= MinimumPoint.Y && p.Z >= MinimumPoint.Z &&
            p.X <= MaximumPoint.X && p.Y <= MaximumPoint.Y && p.Z <= MaximumPoint.Z;
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    public abstract class GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public GeometryElement GetTransformed(Transform t) => new GeometryElement(objects.Select(o => Transformed(o, t)));

        static GeometryObject Transformed(GeometryObject o, Transform t)
        {
            switch (o)
            {
                case Mesh m: return new Mesh(m.Vertices.Select(t.OfPoint), m.Triangles, m.MaterialElementId) { AppearanceOverride = m.AppearanceOverride, DistributionOfNormals = m.DistributionOfNormals, UVs = m.UVs };
                case GeometryInstance gi: return new GeometryInstance(gi.Symbol, t * gi.Transform);
                case GeometryElement ge: return ge.GetTransformed(t);
                case Line l: return new Line(t.OfPoint(l.Origin));
                default: return o;
            }
        }
    }

    /// <summary>A family symbol's geometry placed by a transform.</summary>
    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(FamilySymbol symbol, Transform transform) { Symbol = symbol; Transform = transform; }
        public FamilySymbol Symbol { get; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => Symbol.SymbolGeometry;
        public GeometryElement GetInstanceGeometry() => Symbol.SymbolGeometry.GetTransformed(Transform);
    }

    public class MeshTriangle
    {
        readonly XYZ[] vertices;
        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { vertices = new[] { a, b, c }; }
        public XYZ get_Vertex(int index) => vertices[index];
    }

    /// <summary>
    /// Triangles over points, with one material. Normals follow DistributionOfNormals and are
    /// computed from the triangles. AppearanceOverride stands for a render appearance override on
    /// the surface.
    /// </summary>
    public class Mesh : GeometryObject
    {
        /// <summary>
        /// Meshes are built directly in this stub; Revit's Mesh has no public constructor and comes
        /// from existing geometry or a shape builder.
        /// </summary>
        public Mesh(IEnumerable<XYZ> vertices, IList<int[]> triangles, ElementId materialId)
        {
            Vertices = vertices.ToList();
            Triangles = triangles;
            MaterialElementId = materialId ?? ElementId.InvalidElementId;
        }

        public IList<XYZ> Vertices { get; }
        public IList<int[]> Triangles { get; }
        public ElementId MaterialElementId { get; }
        public int NumTriangles => Triangles.Count;
        public MeshTriangle get_Triangle(int i) => new MeshTriangle(Vertices[Triangles[i][0]], Vertices[Triangles[i][1]], Vertices[Triangles[i][2]]);

        public DistributionOfNormals DistributionOfNormals { get; set; } = DistributionOfNormals.OnEachFacet;
        public IList<UV> UVs { get; set; }
        public Visual.Asset AppearanceOverride { get; set; }
    }

    public abstract class Curve : GeometryObject { }

    public class Line : Curve
    {
        internal Line(XYZ origin) { Origin = origin; }
        /// <summary>
        /// Only the first endpoint is kept, so the line has no end and no length; Revit's bound
        /// line keeps both ends and throws when they are too close together.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1);
        public XYZ Origin { get; }
    }

    public class Arc : Curve
    {
        /// <summary>
        /// The points are ignored, and the arc holds no geometry, so it adds nothing to bounding
        /// boxes or exports; Revit builds the arc through the three points.
        /// </summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc) => new Arc();
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        Color() { }
        public static Color InvalidColorValue => new Color();
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
    }
}
