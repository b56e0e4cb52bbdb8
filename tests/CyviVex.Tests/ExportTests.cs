/*
 * Exercises the export end to end on in-memory Revit documents. Each test builds elements, views,
 * materials, links or parameter bindings, calls TestModel.Export, and reads the written GLB back
 * through TestModel.GlbJson and its element list through TestModel.BimJson. The helpers find an
 * element's glTF node by the elementId kept in its extras, follow node to mesh to first primitive
 * to accessor, and turn metre values back into feet, so expected numbers stay in model units.
 * Further tests call the RPC helper, the layer extension and the bounding-box axis swap directly,
 * and one checks the metric line the export sends to an InfluxDB endpoint.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using GLTF.Schema;
using InfluxDB.Collector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviVex.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so the test that sets the static
    /// Metrics.Collector cannot overlap another export in this collection.
    /// </summary>
    [Collection("Export")]
    public class ExportTests
    {
        /// <summary>
        /// Metres in a foot; the helpers divide glTF values, which are in metres, by it because the
        /// models are built in feet.
        /// </summary>
        const double Foot = 0.3048;
        static readonly Category walls = new Category(BuiltInCategory.OST_Walls, "Walls");
        static readonly Category furniture = new Category(BuiltInCategory.OST_Furniture, "Furniture");

        /// <summary>
        /// A 20 × 1 × 10 box drawn from the origin, so its mesh spans 0 to 20 feet in X.
        /// </summary>
        static Element Wall(Document document, ElementId materialId = null) => new Element(document)
        {
            Name = "Basic Wall",
            Category = walls,
            Geometry = TestModel.Geometry(TestModel.Box(XYZ.Zero, new XYZ(20, 1, 10), materialId))
        };

        /// <summary>
        /// The export joins FamilyName and Name, so nodes and element-list names read "Chair Oak";
        /// the type's geometry is a 1.5 × 1.5 × 3 box at its origin.
        /// </summary>
        static FamilySymbol Chair(Document document, Category category = null) => new FamilySymbol(document)
        {
            Name = "Oak",
            FamilyName = "Chair",
            Category = category ?? furniture,
            SymbolGeometry = TestModel.Geometry(TestModel.Box(XYZ.Zero, new XYZ(1.5, 1.5, 3)))
        };

        /// <summary>
        /// The placement is a pure translation, so (x, y, z) shows up unchanged as the node's
        /// translation in Revit axes; a modified instance, as a test below checks, gets a mesh of
        /// its own.
        /// </summary>
        static FamilyInstance Place(FamilySymbol symbol, double x, double y = 0, double z = 0, bool modified = false) =>
            new FamilyInstance(symbol.Document, symbol, Transform.CreateTranslation(new XYZ(x, y, z)), modified);

        /// <summary>
        /// Single throws unless exactly one node carries the element's id, so every lookup also
        /// proves the element was exported once.
        /// </summary>
        static JToken Node(JObject gltf, Element element) => gltf["nodes"].Single(n => (int?)n["extras"]["elementId"] == element.Id.IntegerValue);

        static JToken Primitive(JObject gltf, JToken node) => gltf["meshes"][(int)node["mesh"]]["primitives"][0];

        /// <summary>In feet: a bound of the element's mesh along a glTF axis, and its node's translation.</summary>
        static double Bound(JObject gltf, Element element, int axis, string bound = "min") =>
            Math.Round((double)gltf["accessors"][(int)Primitive(gltf, Node(gltf, element))["attributes"]["POSITION"]][bound][axis] / Foot, 3);

        /// <summary>
        /// glTF matrices are column-major, so entries 12, 13 and 14 hold the X, Y and Z
        /// translation; a chair placed at x = 4 gives 1.2192 m / 0.3048 = 4 feet.
        /// </summary>
        static double Offset(JObject gltf, Element element, int axis) => Math.Round((double)Node(gltf, element)["matrix"][12 + axis] / Foot, 3);

        static string Material(JObject gltf, Element element) => (string)gltf["materials"][(int)Primitive(gltf, Node(gltf, element))["material"]]["name"];

        /// <summary>
        /// The root nodes of the first scene, one per layer, in the order the export writes them.
        /// </summary>
        static JToken[] Layers(JObject gltf) => gltf["scenes"][0]["nodes"].Select(i => gltf["nodes"][(int)i]).ToArray();

        [Fact]
        public void ExportWritesGlbAndBimJson()
        {
            var view = TestModel.NewView(out var document);
            var brick = new Material(document, "Brick") { Color = new Color(178, 34, 34) };
            var wall = Wall(document, brick.Id);
            wall.Parameters.Add(new Parameter(new Definition("Comments", BuiltInParameterGroup.PG_IDENTITY_DATA), "north"));
            var chair = Chair(document);
            var chairs = new[] { Place(chair, 4), Place(chair, 8) };

            var path = TestModel.Export(document, view);

            var glb = File.ReadAllBytes(path);
            // A GLB starts with a 12-byte header, then chunks, each an 8-byte length and type
            // before its data; the JSON chunk's length sits at byte 12 and the binary chunk's
            // header starts at 20 + jsonLength.
            int jsonLength = BitConverter.ToInt32(glb, 12);
            int binLength = BitConverter.ToInt32(glb, 20 + jsonLength);
            // The glTF magic read little-endian, then version 2 and the total file length.
            Assert.Equal(0x46546C67, BitConverter.ToInt32(glb, 0));
            Assert.Equal(2, BitConverter.ToInt32(glb, 4));
            Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
            // Chunk types JSON and BIN, each read as a little-endian integer.
            Assert.Equal(0x4E4F534A, BitConverter.ToInt32(glb, 16));
            Assert.Equal(0x004E4942, BitConverter.ToInt32(glb, 24 + jsonLength));
            // The 12 header bytes plus two 8-byte chunk headers make the 28; both chunk lengths
            // must be multiples of 4 so each chunk stays aligned.
            Assert.Equal(glb.Length, 28 + jsonLength + binLength);
            Assert.Equal(new[] { 0, 0 }, new[] { jsonLength % 4, binLength % 4 });

            var gltf = TestModel.GlbJson(path);
            var layers = Layers(gltf);
            // The layer list in the root extension and the scene's layer nodes must name the same
            // layers in the same order.
            foreach (var names in new[] { gltf["extensions"]["BRILATO_layers"]["layers"].ToArray(), layers })
                Assert.Equal(new[] { "Furniture", "Walls" }, names.Select(l => (string)l["name"]));
            Assert.Equal(new[] { 0, 1 }, layers.Select(n => (int)n["extensions"]["BRILATO_layers"]["layer"]));
            // without a "wild movable" project parameter furniture is movable
            Assert.Equal(new[] { true, false }, layers.Select(n => (bool)n["extras"]["movable"]));

            // Chair nodes are the children of the Furniture layer node, in placement order.
            var chairNodes = layers[0]["children"].Select(i => gltf["nodes"][(int)i]).ToArray();
            Assert.Equal(chairs.Select(c => c.Id.IntegerValue), chairNodes.Select(n => (int)n["extras"]["elementId"]));
            // Two unmodified instances of one type share a mesh; only their node matrices differ,
            // at 4 and 8 feet.
            Assert.Equal((int)chairNodes[0]["mesh"], (int)chairNodes[1]["mesh"]);
            Assert.All(chairNodes, n => Assert.Equal("Chair Oak", (string)n["name"]));
            Assert.Equal(new[] { 4.0, 8.0 }, chairs.Select(c => Offset(gltf, c, 0)));
            Assert.Equal(wall.Id.IntegerValue, (int)gltf["nodes"][(int)layers[1]["children"].Single()]["extras"]["elementId"]);
            Assert.Equal("Brick", Material(gltf, wall));
            // The wall's mesh keeps model coordinates, reaching 20 feet in X.
            Assert.Equal(20, Bound(gltf, wall, 0, "max"));

            var bim = TestModel.BimJson(path);
            // The element list is ordered wall first, then the chairs, unlike the Furniture-first
            // layer order of the scene.
            Assert.Equal(new[] { wall, chairs[0], chairs[1] }.Select(e => e.Id.ToString()), bim.Select(b => (string)b["wid"]));
            // The name joins category name, element name and the id in brackets; a family instance
            // uses family and type name instead.
            Assert.Equal($"Walls Basic Wall [{wall.Id}]", (string)bim[0]["wdoc"]["wname"]);
            // Parameters are grouped under the label of their group, here "Identity Data".
            Assert.Equal("north", (string)bim[0]["wdoc"]["Identity Data"]["Comments"]);
            Assert.Equal($"Chair Oak [{chairs[1].Id}]", (string)bim[2]["wdoc"]["wname"]);
        }

        [Fact]
        public void HiddenElementsAndHiddenCategoriesAreSkipped()
        {
            var view = TestModel.NewView(out var document);
            var shown = Wall(document);
            var hidden = Wall(document);
            Place(Chair(document), 0);
            view.HideElements(new[] { hidden.Id });
            view.SetCategoryHidden(furniture.Id, true);

            var path = TestModel.Export(document, view);

            // Nodes without an elementId, such as layer nodes, give null and are dropped before
            // comparing.
            Assert.Equal(new int?[] { shown.Id.IntegerValue }, TestModel.GlbJson(path)["nodes"].Select(n => (int?)n["extras"]["elementId"]).Where(i => i != null));
            Assert.Equal(new[] { shown.Id.ToString() }, TestModel.BimJson(path).Select(b => (string)b["wid"]));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void SectionBoxAndModifiedGeometryTurnInstancingOff(bool sectionBox, bool modifiedGeometry)
        {
            var view = TestModel.NewView(out var document);
            var chair = Chair(document);
            var first = Place(chair, 0);
            var second = Place(chair, 10, modified: modifiedGeometry);
            // the first chair lies inside the box, the second is cut by it
            if (sectionBox)
                view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(11, 5, 5) });

            var gltf = TestModel.GlbJson(TestModel.Export(document, view));

            // In both cases the two chairs end up with separate meshes.
            Assert.NotEqual((int)Node(gltf, first)["mesh"], (int)Node(gltf, second)["mesh"]);
            // the own mesh is in model coordinates
            Assert.Equal(10, Bound(gltf, second, 0));
        }

        [Fact]
        public void LinkGeometryIsPlacedByTheLinkTransform()
        {
            var view = TestModel.NewView(out var document);
            var linked = new Document("Linked");
            var wall = Wall(linked, new Material(linked, "Concrete").Id);
            var chair = Place(Chair(linked), 0, 3);
            new RevitLinkInstance(document, linked, Transform.CreateTranslation(new XYZ(100, 0, 0)));

            var gltf = TestModel.GlbJson(TestModel.Export(document, view));

            // The link's 100-foot shift is baked into the wall's mesh, and its material is found
            // in the linked document.
            Assert.Equal(100, Bound(gltf, wall, 0));
            Assert.Equal("Concrete", Material(gltf, wall));
            // The chair keeps its node matrix, which combines the link shift with its placement;
            // Revit's Y of 3 becomes glTF Z of -3, as glTF's Z is Revit's Y negated.
            Assert.Equal(new[] { 100.0, 0, -3 }, new[] { 0, 1, 2 }.Select(i => Offset(gltf, chair, i)));
        }

        [Fact]
        public void RpcElementsAreExportedFromTheirGeometry()
        {
            var view = TestModel.NewView(out var document);
            var tree = Place(Chair(document, new Category(BuiltInCategory.OST_Entourage, "Entourage")), 0, 0, 2);

            var gltf = TestModel.GlbJson(TestModel.Export(document, view));

            // An Entourage element is exported from its geometry into an Entourage layer with the
            // fixed material "RPC Material".
            Assert.Equal("Entourage", (string)Layers(gltf).Single()["name"]);
            // Placed 2 feet up along Revit's Z, which is glTF axis 1 (Y); the mesh itself carries
            // that height.
            Assert.Equal(2, Bound(gltf, tree, 1));
            Assert.Equal("RPC Material", Material(gltf, tree));
        }

        [Fact]
        public void SymbolsNestedInAFamilyWithoutOwnGeometryAreExported()
        {
            var view = TestModel.NewView(out var document);
            var set = new FamilySymbol(document)
            {
                Name = "Set",
                FamilyName = "Dining",
                Category = furniture,
                SymbolGeometry = TestModel.Geometry(new GeometryInstance(Chair(document), Transform.CreateTranslation(new XYZ(1, 0, 0))))
            };
            var placed = Place(set, 10);

            var gltf = TestModel.GlbJson(TestModel.Export(document, view));

            // The nested chair's 1-foot shift is composed with the set's placement at 10, giving
            // 11 feet.
            Assert.Equal(11, Offset(gltf, placed, 0));
        }

        [Fact]
        public void RpcElementWithoutCategoryFallsBackToEntourage()
        {
            var view = TestModel.NewView(out var document);
            var tree = new Element(document) { Name = "Tree", Geometry = TestModel.Geometry(TestModel.Box(XYZ.Zero, new XYZ(1, 1, 1))) };

            var component = new RPCHelper().ExportAsComponent(view, tree, Transform.Identity);

            // With no category, the component falls back to Entourage's built-in id and name.
            Assert.Equal(((int)BuiltInCategory.OST_Entourage, "Entourage"), (component.CategoryId, component.CategoryName));
        }

        [Fact]
        public void LayerExtensionClonesKeepTheirForm()
        {
            var global = new WildLayerExtension();
            global.layers.Add(new WildLayerExtension.Layer { name = "Walls" });
            // Covers both forms, the root extension with a layer list and a node extension holding
            // only a layer index (3); Clone(null) must serialize identically.
            foreach (var extension in new[] { global, new WildLayerExtension(3) })
                Assert.Equal(extension.Serialize().ToString(), extension.Clone(null).Serialize().ToString());
        }

        [Fact]
        public void SwappedBoundingBoxKeepsMinBelowMax()
        {
            // SwapYZ maps (x, y, z) to (x, z, -y); negation swaps the corners in Z, so min Z is -5
            // (from max Y) and max Z is -2 (from min Y).
            var box = new BoundingBoxXYZ { Min = new XYZ(1, 2, 3), Max = new XYZ(4, 5, 6) }.SwapYZ();

            Assert.Equal(new[] { 1.0, 3, -5 }, new[] { box.Min.X, box.Min.Y, box.Min.Z });
            Assert.Equal(new[] { 4.0, 6, -2 }, new[] { box.Max.X, box.Max.Y, box.Max.Z });
        }

        [Fact]
        public void MovableCategoriesComeFromTheWildMovableParameter()
        {
            var view = TestModel.NewView(out var document);
            Wall(document);
            Place(Chair(document), 0);
            // a name without "wild" binds nothing movable
            foreach (var binding in new[] { Tuple.Create(" Wild Movable ", walls), Tuple.Create("Movable", furniture) })
            {
                var categories = new CategorySet();
                categories.Insert(binding.Item2);
                document.ParameterBindings.Insert(new Definition(binding.Item1, BuiltInParameterGroup.PG_IDENTITY_DATA), new InstanceBinding(categories));
            }

            var layers = Layers(TestModel.GlbJson(TestModel.Export(document, view)));

            Assert.Equal(new[] { "Furniture", "Walls" }, layers.Select(n => (string)n["name"]));
            // " Wild Movable " still matches despite spaces and capitals, so walls become movable,
            // while furniture, movable when no such parameter exists, is not, since it is bound
            // only to "Movable".
            Assert.Equal(new[] { false, true }, layers.Select(n => (bool)n["extras"]["movable"]));
        }

        [Fact]
        public void InstanceParametersWinOverTypeParametersAndBlankValuesAreDropped()
        {
            var view = TestModel.NewView(out var document);
            var chair = Chair(document);
            var placed = Place(chair, 0);
            Definition Identity(string name) => new Definition(name, BuiltInParameterGroup.PG_IDENTITY_DATA);
            chair.Parameters.Add(new Parameter(Identity("Mark"), "T1"));
            chair.Parameters.Add(new Parameter(Identity("Model"), "X-200"));
            placed.Parameters.Add(new Parameter(Identity("Mark"), "A1"));
            placed.Parameters.Add(new Parameter(Identity("Comments"), "  "));
            placed.Parameters.Add(new Parameter(new Definition("Width", BuiltInParameterGroup.PG_GEOMETRY), null));

            var wdoc = (JObject)TestModel.BimJson(TestModel.Export(document, view)).Single()["wdoc"];

            // Mark comes from the instance and Model from the type; the blank Comments and null
            // Width are dropped, and the group left empty gets no key at all.
            Assert.Equal(new[] { "wname", "Identity Data" }, wdoc.Properties().Select(p => p.Name));
            Assert.True(JToken.DeepEquals(new JObject { ["Mark"] = "A1", ["Model"] = "X-200" }, wdoc["Identity Data"]));
        }

        [Fact]
        public async Task ExportWritesMetricLineWithTeamTag()
        {
            // Binding port 0 lets the system pick a free port, which is released and then given to
            // the HTTP listener standing in for InfluxDB.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            try
            {
                // Sends the export's metrics to the local listener, database "api".
                Metrics.Collector = new CollectorConfiguration().WriteTo.InfluxDB($"http://127.0.0.1:{port}/", "api", null, null).CreateCollector();
                var received = listener.GetContextAsync();
                var view = TestModel.NewView(out var document);
                Wall(document);

                TestModel.Export(document, view, "team 7");

                // Fails if no write request arrives within 10 seconds.
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
                var context = await received;
                Assert.Equal("/write?db=api", context.Request.RawUrl);
                // InfluxDB line protocol: measurement, the team tag with its space escaped, then
                // fields, where the i suffix marks an integer, here one exported element.
                Assert.StartsWith(@"revit_export,teamid=team\ 7 elements=1i,", new StreamReader(context.Request.InputStream).ReadToEnd());
                // Closing the response lets the collector's request complete.
                context.Response.Close();
            }
            finally
            {
                // Reset so later tests send no metrics.
                Metrics.Collector = null;
                listener.Close();
            }
        }

        [Theory]
        [InlineData(DistributionOfNormals.AtEachPoint, 8)]
        [InlineData(DistributionOfNormals.OnePerFace, 8)]
        [InlineData(DistributionOfNormals.OnEachFacet, 36)]
        public void EachDistributionOfNormalsGivesOneNormalPerVertex(DistributionOfNormals distribution, int vertexCount)
        {
            var view = TestModel.NewView(out var document);
            var box = TestModel.Box(XYZ.Zero, new XYZ(1, 1, 1));
            box.DistributionOfNormals = distribution;
            var element = new Element(document) { Geometry = TestModel.Geometry(box) };

            var gltf = TestModel.GlbJson(TestModel.Export(document, view));

            // a facet normal holds on each corner of its facet, so OnEachFacet duplicates shared corners
            var primitive = Primitive(gltf, Node(gltf, element));
            // A box has 12 triangles, so 36 indices whatever the distribution.
            Assert.Equal(36, (int)gltf["accessors"][(int)primitive["indices"]]["count"]);
            // NORMAL must have as many entries as POSITION: 8 corners for the first two
            // distributions, 36 for OnEachFacet.
            foreach (var attribute in new[] { "POSITION", "NORMAL" })
                Assert.Equal(vertexCount, (int)gltf["accessors"][(int)primitive["attributes"][attribute]]["count"]);
        }
    }
}
