/*
 * Tests call NewView first, add elements to the document, then call Export and pass the returned
 * path to GlbJson or BimJson.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace CyviVex.Tests
{
    /// <summary>
    /// Builds small models in the Revit stand-in and exports a 3D view the way
    /// ExportStandalone.ExportView3D does.
    /// </summary>
    static class TestModel
    {
        /// <summary>
        /// Twelve triangles, two per face, over corners 0–3 at min.Z and 4–7 at max.Z. The winding
        /// gives outward normals: 0,2,1 faces down and 4,5,6 faces up. Every Box mesh shares this
        /// one array.
        /// </summary>
        static readonly int[][] boxTriangles =
        {
            new[] { 0, 2, 1 }, new[] { 0, 3, 2 }, new[] { 4, 5, 6 }, new[] { 4, 6, 7 },
            new[] { 0, 1, 5 }, new[] { 0, 5, 4 }, new[] { 1, 2, 6 }, new[] { 1, 6, 5 },
            new[] { 2, 3, 7 }, new[] { 2, 7, 6 }, new[] { 3, 0, 4 }, new[] { 3, 4, 7 },
        };

        public static Mesh Box(XYZ min, XYZ max, ElementId materialId = null)
        {
            var points = new[]
            {
                new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z), new XYZ(max.X, min.Y, max.Z), new XYZ(max.X, max.Y, max.Z), new XYZ(min.X, max.Y, max.Z),
            };
            return new Mesh(points, boxTriangles, materialId);
        }

        public static GeometryElement Geometry(params GeometryObject[] objects) => new GeometryElement(objects);

        public static View3D NewView(out Document document, string title = "Tower")
        {
            // The document's path is the title plus ".rvt" in the temp folder, so "Tower.rvt" by
            // default.
            document = new Document(title, Path.Combine(Path.GetTempPath(), title + ".rvt"));
            var view = new View3D(document) { Name = "{3D}" };
            document.ActiveView = view;
            return view;
        }

        /// <summary>Exports the view into a new folder and returns the path of the GLB.</summary>
        public static string Export(Document document, View3D view, string teamId = "team 1")
        {
            var settings = new ExportSettings
            {
                Document = document,
                View3D = view,
                SavePath = Path.Combine(Path.GetTempPath(), "cyvivex-" + Guid.NewGuid().ToString("N")),
                FileName = "model.glb"
            };
            var exporter = new CustomExporter(document, new ExportContext(settings, teamId));
            exporter.IncludeGeometricObjects = false;
            exporter.ShouldStopOnError = true;
            exporter.Export(settings.View3D);
            return Path.Combine(settings.SavePath, settings.FileName);
        }

        /// <summary>The JSON chunk of a GLB file.</summary>
        public static JObject GlbJson(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // A GLB starts with a 12-byte header. The first chunk's length sits at byte 12, its
            // type at byte 16, and its JSON text begins at byte 20.
            int length = BitConverter.ToInt32(bytes, 12);
            return JObject.Parse(Encoding.UTF8.GetString(bytes, 20, length));
        }

        /// <summary>The BIM JSON written beside the GLB.</summary>
        public static JArray BimJson(string glbPath) => JArray.Parse(File.ReadAllText(Path.ChangeExtension(glbPath, ".json")));
    }
}
