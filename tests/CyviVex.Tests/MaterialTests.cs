/*
 * Builds small documents of unit boxes with materials and appearance assets, exports each one
 * through TestModel, and reads the glTF JSON back. The first test checks how colour, transparency,
 * shininess, metal and bitmap settings appear in materials, textures, samplers and texture
 * transforms. The second test checks that decal images reached through an appearance override give
 * one material per decal type. It also checks that a straight four-line outline gives a single
 * two-triangle primitive.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviVex.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, so these exports do not overlap those
    /// of other classes marked "Export".
    /// </summary>
    [Collection("Export")]
    public class MaterialTests
    {
        /// <summary>
        /// Each call writes a new GUID-named file in the temp folder from a fixed base64 PNG, and
        /// nothing here deletes it.
        /// </summary>
        static string WritePng()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
            return path;
        }

        /// <summary>
        /// Each box spans (0,0,0) to (1,1,1) and carries the material's id. The element takes the
        /// material's name.
        /// </summary>
        static void AddBox(Document document, Material material, Asset appearanceOverride = null)
        {
            var mesh = TestModel.Box(XYZ.Zero, new XYZ(1, 1, 1), material.Id);
            mesh.AppearanceOverride = appearanceOverride;
            new Element(document) { Name = material.Name, Geometry = TestModel.Geometry(mesh) };
        }

        /// <summary>
        /// Single throws when no material or more than one material has the name, so each material
        /// in a test needs a distinct name.
        /// </summary>
        static JToken Material(JObject gltf, string name) => gltf["materials"].Single(m => (string)m["name"] == name);

        [Fact]
        public void ColourMetalAndBitmapMaterialsReachTheGlb()
        {
            var view = TestModel.NewView(out var document);
            var png = WritePng();
            // The bitmap value holds two paths joined by '|', and the first is the temp PNG. The
            // byteLength check below expects the embedded image to have that file's length.
            var bitmap = new Asset("Bitmap", new AssetPropertyString("unifiedbitmap_Bitmap", png + "|C:/Library/brick.png"),
                new AssetPropertyDistance("texture_RealWorldScaleX", 2), new AssetPropertyDistance("texture_RealWorldScaleY", 4),
                new AssetPropertyDistance("texture_RealWorldOffsetX", 1), new AssetPropertyDistance("texture_RealWorldOffsetY", 0),
                new AssetPropertyDouble("texture_WAngle", 90), new AssetPropertyBoolean("texture_URepeat", true), new AssetPropertyBoolean("texture_VRepeat", false));
            // The same bitmap is connected to diffuse colour and to bump, and the checks expect it
            // as baseColorTexture and as normalTexture.
            var brick = new Asset("Brick", new AssetPropertyDoubleArray4d("generic_diffuse", 1, 1, 1, 1).Connect(bitmap),
                new AssetPropertyDouble("generic_bump_map", 1).Connect(bitmap));
            var steel = new Asset("Steel", new AssetPropertyDoubleArray4d("metal_color", 0.5, 0.5, 0.5, 1));
            AddBox(document, new Material(document, "Glass") { Color = new Color(255, 0, 0), Transparency = 40, Shininess = 80 });
            AddBox(document, new Material(document, "Brick") { AppearanceAssetId = new AppearanceAssetElement(document, brick).Id });
            AddBox(document, new Material(document, "Steel") { AppearanceAssetId = new AppearanceAssetElement(document, steel).Id });

            var gltf = TestModel.GlbJson(TestModel.Export(document, view));

            var glass = Material(gltf, "Glass");
            // Colour 255,0,0 becomes 1,0,0, and transparency 40 becomes alpha 0.6 (1 − 40/100).
            // Shininess 80 is expected as roughness 0.2 (1 − 80/100).
            Assert.Equal(new[] { 1, 0, 0, 0.6 }, glass["pbrMetallicRoughness"]["baseColorFactor"].Values<double>().Select(v => Math.Round(v, 6)));
            Assert.Equal(0.2, (double)glass["pbrMetallicRoughness"]["roughnessFactor"], 6);
            Assert.Equal("BLEND", (string)glass["alphaMode"]);
            Assert.Equal(1, (double)Material(gltf, "Steel")["pbrMetallicRoughness"]["metallicFactor"]);
            Assert.Equal(0, (double)glass["pbrMetallicRoughness"]["metallicFactor"]);

            var brickMaterial = Material(gltf, "Brick");
            // Brick sets no transparency and is expected to have no alphaMode, unlike Glass with
            // BLEND.
            Assert.Null(brickMaterial["alphaMode"]);
            Assert.NotNull(brickMaterial["normalTexture"]);
            var info = brickMaterial["pbrMetallicRoughness"]["baseColorTexture"];
            var texture = gltf["textures"][(int)info["index"]];
            var image = gltf["images"][(int)texture["source"]];
            Assert.Equal("image/png", (string)image["mimeType"]);
            Assert.Equal(new FileInfo(png).Length, (long)gltf["bufferViews"][(int)image["bufferView"]]["byteLength"]);
            // 10497 is glTF REPEAT and 33071 is CLAMP_TO_EDGE, matching URepeat true and VRepeat
            // false.
            Assert.Equal(new[] { 10497, 33071 }, new[] { (int)gltf["samplers"][(int)texture["sampler"]]["wrapS"], (int)gltf["samplers"][(int)texture["sampler"]]["wrapT"] });
            var transform = info["extensions"]["KHR_texture_transform"];
            // Real-world scale 2 by 4 is expected as the reciprocals 0.5 and 0.25, and WAngle 90
            // degrees as π/2 radians.
            Assert.Equal(new[] { 0.5, 0.25 }, transform["scale"].Values<double>());
            Assert.Equal(new[] { -0.5, 0.75 }, transform["offset"].Values<double>());
            Assert.Equal(Math.PI / 2, (double)transform["rotation"], 6);
        }

        /// <summary>
        /// The cases are: images match the decal files with a straight outline; images do not
        /// match; images match but the outline has a curved edge.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void AppearanceOverrideWithDecalImagesExportsEachDecalOnce(bool showsDecals, bool arcEdge)
        {
            var view = TestModel.NewView(out var document);
            var pngs = new[] { WritePng(), WritePng() };
            var types = new[] { "Logo", "Sign" }.Select((name, i) => new ElementType(document)
            {
                Name = name,
                ExternalFileReference = new ExternalFileReference(ExternalFileReferenceType.DecalFile, pngs[i])
            }).ToList();
            // When showsDecals is false the appearance points at two fresh files, so no bitmap
            // matches a decal type's file.
            var images = showsDecals ? pngs : new[] { WritePng(), WritePng() };
            // the second bitmap is nested in the first; two surfaces show them, before the decal elements come
            var inner = new Asset("Decal", new AssetPropertyString("unifiedbitmap_Bitmap", images[1]));
            var appearance = new Asset("Decal", new AssetPropertyString("unifiedbitmap_Bitmap", images[0]), new AssetPropertyBoolean("next", true).Connect(inner));
            var paint = new Material(document, "Paint") { Color = new Color(0, 0, 255) };
            // Both boxes share one override. The single Logo and Sign materials therefore show
            // that each decal is exported once, even though two surfaces use it.
            AddBox(document, paint, appearance);
            AddBox(document, paint, appearance);
            var decals = types.Select(type => new Element(document)
            {
                Name = type.Name,
                Type = type,
                // an outline with a curved edge is not turned into a quad
                Geometry = TestModel.Geometry(arcEdge ? (GeometryObject)Arc.Create(XYZ.Zero, XYZ.BasisX, new XYZ(0.5, -0.2, 0)) : Line.CreateBound(XYZ.Zero, XYZ.BasisX), Line.CreateBound(XYZ.BasisX, new XYZ(1, 1, 0)),
                    Line.CreateBound(new XYZ(1, 1, 0), XYZ.BasisY), Line.CreateBound(XYZ.BasisY, XYZ.Zero))
            }).ToList();

            var gltf = TestModel.GlbJson(TestModel.Export(document, view));

            var names = gltf["materials"].Select(m => (string)m["name"]).ToList();
            // Decal materials are expected before Paint even though the boxes come first. With a
            // curved outline they are still listed, although no decal node is written.
            Assert.Equal(showsDecals ? new[] { "Default Material", "Logo", "Sign", "Paint" } : new[] { "Default Material", "Paint" }, names);
            foreach (var decal in decals)
            {
                var nodes = gltf["nodes"].Where(n => (int?)n["extras"]?["elementId"] == decal.Id.IntegerValue).ToList();
                if (!showsDecals || arcEdge)
                {
                    Assert.Empty(nodes);
                    continue;
                }
                var primitive = Assert.Single(gltf["meshes"][(int)Assert.Single(nodes)["mesh"]]["primitives"]);
                // Six indices are the two triangles of the quad built from the four-line outline.
                Assert.Equal(6, (int)gltf["accessors"][(int)primitive["indices"]]["count"]);
                Assert.Equal(decal.Name, names[(int)primitive["material"]]);
                Assert.NotNull(gltf["materials"][(int)primitive["material"]]["pbrMetallicRoughness"]["baseColorTexture"]);
            }
        }
    }
}
