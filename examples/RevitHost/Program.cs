// Example host: does Revit's part of the export with the Revit stand-in: builds a small model and exports its 3D view.
using System;
using System.IO;
using Autodesk.Revit.DB;
using CyviVex;

namespace RevitHost
{
    /// <summary>
    /// Builds a small model in memory (a wall and two chairs), exports its 3D view to a GLB in the
    /// folder given on the command line, then prints the paths of the GLB and of a JSON file with
    /// the same name.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Corners 0 to 3 lie at z = 0 and corners 4 to 7 at the top, so each face gets two
        /// triangles wound counter-clockwise as seen from outside: {0,2,1} faces down, {4,5,6}
        /// faces up and {0,1,5} faces the y = 0 side.
        /// </summary>
        static readonly int[][] boxTriangles =
        {
            new[] { 0, 2, 1 }, new[] { 0, 3, 2 }, new[] { 4, 5, 6 }, new[] { 4, 6, 7 },
            new[] { 0, 1, 5 }, new[] { 0, 5, 4 }, new[] { 1, 2, 6 }, new[] { 1, 6, 5 },
            new[] { 2, 3, 7 }, new[] { 2, 7, 6 }, new[] { 3, 0, 4 }, new[] { 3, 4, 7 },
        };

        /// <summary>
        /// Axis-aligned box from the origin to (x, y, z) in Revit feet, with one material id for
        /// all twelve triangles.
        /// </summary>
        static Mesh Box(double x, double y, double z, ElementId materialId)
        {
            var points = new[]
            {
                new XYZ(0, 0, 0), new XYZ(x, 0, 0), new XYZ(x, y, 0), new XYZ(0, y, 0),
                new XYZ(0, 0, z), new XYZ(x, 0, z), new XYZ(x, y, z), new XYZ(0, y, z),
            };
            return new Mesh(points, boxTriangles, materialId);
        }

        static void Main(string[] args)
        {
            // Exactly one argument is accepted, the output folder; any other count prints usage
            // and exports nothing.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: RevitHost.exe <folder>");
                return;
            }

            var document = new Document("Example", Path.Combine(args[0], "Example.rvt"));
            var view = new View3D(document) { Name = "{3D}" };
            document.ActiveView = view;

            var brick = new Material(document, "Brick") { Color = new Color(178, 34, 34) };
            // The wall is never stored in a local, so the only link to it is the document it is
            // constructed with. Its 20 × 1 × 10 ft box becomes 6.096 × 0.3048 × 3.048 m once
            // GLTFExporter converts it.
            new Element(document)
            {
                Name = "Basic Wall",
                Category = new Category(BuiltInCategory.OST_Walls, "Walls"),
                Geometry = new GeometryElement(new[] { Box(20, 1, 10, brick.Id) })
            };

            var wood = new Material(document, "Oak") { Color = new Color(160, 110, 60) };
            var chair = new FamilySymbol(document)
            {
                Name = "Chair",
                FamilyName = "Chair",
                Category = new Category(BuiltInCategory.OST_Furniture, "Furniture"),
                SymbolGeometry = new GeometryElement(new[] { Box(1.5, 1.5, 3, wood.Id) })
            };
            // Two instances of the one chair symbol, placed by translation at x = 4 and x = 8, 4
            // ft apart.
            new FamilyInstance(document, chair, Transform.CreateTranslation(new XYZ(4, 5, 0)));
            new FamilyInstance(document, chair, Transform.CreateTranslation(new XYZ(8, 5, 0)));

            // FileName is a bare name, and the output path is SavePath joined with it.
            var settings = new ExportSettings
            {
                Document = document,
                View3D = view,
                SavePath = args[0],
                FileName = Utility.ViewnameToFilename(view.Name) + ".glb"
            };
            var context = new ExportContext(settings, "unknown team");
            var exporter = new CustomExporter(document, context);
            exporter.IncludeGeometricObjects = false;
            exporter.ShouldStopOnError = true;
            exporter.Export(settings.View3D);

            // Path.ChangeExtension turns "A.glb" into "A.json".
            foreach (var file in new[] { settings.FileName, Path.ChangeExtension(settings.FileName, ".json") })
                Console.WriteLine(Path.Combine(settings.SavePath, file));
        }
    }
}
