/*
 * Turns an element's view-dependent geometry into triangle data held in a shared component field,
 * which each public call replaces first. Geometry is walked recursively: instances and nested
 * geometry elements are flattened, and each non-empty Mesh becomes unshared triangles with flat
 * normals, appended to component.Mesh. Every such mesh also adds one grey, double-sided material
 * to ExportContext.MaterialExports, and its negative id keys that mesh's face list.
 * ExportAsComponent returns the filled component with one Instance entry. ExportMeshForSymbol
 * writes into the mesh it is given.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace CyviVex
{
    public class RPCHelper
    {
        Component component;

        public RPCHelper()
        {

        }

        public Component ExportAsComponent(View3D view, Element element, Transform transform)
        {
            component = new Component();
            component.Name = element.Name;


            // An element without a category takes the fallbacks.
            if (element.Category?.Id != null)
            {
                component.CategoryId = element.Category.Id.IntegerValue;
            }
            else
            {
                component.CategoryId = (int)BuiltInCategory.OST_Entourage; //Picking entourage as default
            }

            if (element.Category?.Name != null)
            {
                component.CategoryName = element.Category.Name;
            }
            else
            {
                component.CategoryName = "Entourage";
            }

            var options = new Options()
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                View = view
            };

            // When the view yields no geometry the method returns null, even though name and
            // category were already set.
            var geometryElement = element.get_Geometry(options);
            if (geometryElement == null)
            {
                return null;
            }

            // Each vertex is baked with this transform, and the same transform is also recorded on
            // the Instance.
            ExportGeometryElement(geometryElement, transform);
            component.Instances.Add(new Instance(element.Id.IntegerValue, transform, "RPC"));

            return component;
        }


        public void ExportMeshForSymbol(View3D view, Element element, WMesh mesh, Transform transform)
        {
            component = new Component();
            component.Mesh = mesh;

            var options = new Options()
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                View = view
            };

            var geometryElement = element.get_Geometry(options);
            if (geometryElement == null)
            {
                return;
            }

            ExportGeometryElement(geometryElement, transform);
        }

        void ExportGeometryElement(GeometryElement geometryElement, Transform transform)
        {
            foreach (GeometryObject gObject in geometryElement)
            {
                ExportGeometryObject(gObject, transform);
            }
        }

        void ExportGeometryObject(GeometryObject geometryObject, Transform transform)
        {
            GeometryInstance instance = geometryObject as GeometryInstance;
            if (null != instance)
            {
                // GetInstanceGeometry gives the symbol's geometry already placed by the instance,
                // and the outer transform is applied on top of that.
                ExportGeometryElement(instance.GetInstanceGeometry(), transform);
            }
            else
            {
                GeometryElement element = geometryObject as GeometryElement;
                if (null != element)
                {
                    ExportGeometryElement(element, transform);
                }
                else
                {
                    // Only meshes produce output, so solids, curves and any other geometry types
                    // fall through and are dropped.
                    Mesh m = geometryObject as Mesh;

                    if (null != m)
                    {
                        ExportMesh(m, transform);
                    }
                }
            }
        }

        void ExportMesh(Mesh mesh, Transform transform)
        {
            // Empty meshes leave early, before a material or face list is created, so nothing
            // unused is registered.
            if (mesh.NumTriangles == 0) return;

            // create material for the whole component
            int id = -ExportContext.MaterialExports.Count;
            MaterialExport material = new MaterialExport()
            {
                Id = id,
                Name = "RPC Material",
                MaterialType = MaterialType.Color,
                ColorR = 30,
                ColorG = 30,
                ColorB = 30,
                ColorA = 0,
                Roughness = 1,
                Metallic = 0,
                DoubleSided = true
            };

            ExportContext.MaterialExports.Add(material);

            XYZ[] tv = new XYZ[3];

            // create faces for the component
            List<WFace> faces = new List<WFace>(mesh.NumTriangles);
            // The list is registered while still empty and is filled through the same reference by
            // the loop below.
            component.Mesh.Faces.Add(id, faces);

            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle t = mesh.get_Triangle(i);

                for (int j = 0; j < 3; j++)
                {
                    // Vertices are transformed before the normal is computed, so the normal is in
                    // the output space.
                    tv[j] = transform.OfPoint(t.get_Vertex(j));
                }

                // The normal is the unit cross product of two edges, following the triangle's
                // vertex order.
                var normal = (tv[1] - tv[0]).CrossProduct(tv[2] - tv[0]).Normalize();
                // The base index is the vertex count before appending, so with 6 vertices already
                // present this face uses 6, 7 and 8; vertices are never shared, which keeps
                // shading flat, and UVs are zero because no texture is mapped.
                int index = component.Mesh.Vertices.Count;

                component.Mesh.Vertices.Add(new WVertex() { Position = tv[0], Normal = normal, UV = UV.Zero });
                component.Mesh.Vertices.Add(new WVertex() { Position = tv[1], Normal = normal, UV = UV.Zero });
                component.Mesh.Vertices.Add(new WVertex() { Position = tv[2], Normal = normal, UV = UV.Zero });

                faces.Add(new WFace() { Index0 = index, Index1 = index + 1, Index2 = index + 2 });
            }
        }
    }
}
