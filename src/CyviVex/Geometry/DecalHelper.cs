/*
 * Builds a Component holding a flat two-triangle mesh for a decal, taken from its four-edge
 * outline in a given 3D view. ExportAsComponent creates the component in the shared field, fetches
 * the view's geometry and passes it to ExportGeometry. ExportGeometry writes into that same field,
 * so it must run only after the field is set. Corners are moved by the given transform, and that
 * transform also goes into the single instance.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CyviVex.Geometry
{
    public class DecalHelper 
    {
        private Component component;
        public Dictionary<ElementId, int> DecalDictionary;

        public DecalHelper()
        {
            DecalDictionary = new Dictionary<ElementId, int>();
        }

        /// <summary>
        /// Returns null only when the element has no geometry in the view. If the outline is
        /// rejected, the component is still returned with its instance but without faces.
        /// </summary>
        public Component ExportAsComponent(View3D view, Element element, int materialIndex, Transform transform)
        {
            component = new Component();
            component.Name = element.Name;
            component.CategoryId = (int)BuiltInCategory.OST_GenericModel;
            component.CategoryName = "Generic Models";

            var geometryElement = element.get_Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = false, View = view });
            if (geometryElement == null)
                return null;

            ExportGeometry(geometryElement, materialIndex, transform);
            component.Instances.Add(new Instance(element.Id.IntegerValue, transform, "Decals"));
            return component;
        }

        private void ExportGeometry(GeometryElement geometryElement, int materialId, Transform transform)
        {
            // Anything other than exactly four geometry objects is not treated as a quad outline.
            if (geometryElement.Count<GeometryObject>() != 4)
                return;

            List<XYZ> cornerPoints = new List<XYZ>();
            // Outlines whose second and fourth edges are both arcs are rejected before any corners
            // are collected.
            if (geometryElement.ToArray()[1].GetType() == typeof(Arc) && geometryElement.ToArray()[3].GetType() == typeof(Arc))
                return;

            // Corners follow the edge order in the geometry, and the indexing below needs four
            // Line edges: an outline with any other edge is skipped too.
            foreach (GeometryObject geometryObject in geometryElement)
            {
                if (geometryObject is Line line)
                    cornerPoints.Add(transform.OfPoint(line.Origin));
            }
            if (cornerPoints.Count != 4)
                return;

            // The list is registered under the material index while still empty, and the Add calls
            // below fill that same list object.
            var wFaces = new List<WFace>(2);
            component.Mesh.Faces.Add(materialId, wFaces);

            var normal = new XYZ(0.0, 0.0, 1.0);

            // Corners become triangles (0, 2, 1) and (0, 3, 2), each with its own three vertices.
            // Face indices 0 to 5 therefore assume the mesh started empty, as the component
            // created in ExportAsComponent does. UVs map corner 0 to (0,1), 1 to (1,1), 2 to (1,0)
            // and 3 to (0,0).
            component.Mesh.Vertices.Add(new WVertex(cornerPoints[0], normal, new UV(0.0, 1.0)));
            component.Mesh.Vertices.Add(new WVertex(cornerPoints[2], normal, new UV(1.0, 0.0)));
            component.Mesh.Vertices.Add(new WVertex(cornerPoints[1], normal, new UV(1.0, 1.0)));

            component.Mesh.Vertices.Add(new WVertex(cornerPoints[0], normal, new UV(0.0, 1.0)));
            component.Mesh.Vertices.Add(new WVertex(cornerPoints[3], normal, new UV(0.0, 0.0)));
            component.Mesh.Vertices.Add(new WVertex(cornerPoints[2], normal, new UV(1.0, 0.0)));

            wFaces.Add(new WFace { Index0 = 0, Index1 = 1, Index2 = 2 });
            wFaces.Add(new WFace { Index0 = 3, Index1 = 4, Index2 = 5 });

            // keep normals constant
            var deltaBC = component.Mesh.Vertices[1].Position - component.Mesh.Vertices[0].Position;
            var deltaBA = component.Mesh.Vertices[2].Position - component.Mesh.Vertices[0].Position;
            // This is (corner 2 − corner 0) × (corner 1 − corner 0), the first triangle's flat
            // normal.
            var normalA = deltaBC.CrossProduct(deltaBA).Normalize();
            component.Mesh.Vertices[0].Normal = normalA;
            component.Mesh.Vertices[1].Normal = normalA;
            component.Mesh.Vertices[2].Normal = normalA;

            var deltaDE = component.Mesh.Vertices[4].Position - component.Mesh.Vertices[0].Position;
            var deltaDF = component.Mesh.Vertices[5].Position - component.Mesh.Vertices[0].Position;
            // Vertex 0 serves as origin because it has the same position as vertex 3, giving
            // (corner 3 − corner 0) × (corner 2 − corner 0).
            var normalB = deltaDE.CrossProduct(deltaDF).Normalize();
            component.Mesh.Vertices[3].Normal = normalB;
            component.Mesh.Vertices[4].Normal = normalB;
            component.Mesh.Vertices[5].Normal = normalB;
        }
    }
}
