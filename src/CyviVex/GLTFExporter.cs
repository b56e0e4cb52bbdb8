/*
 * Assembles a GLB file from the layer dictionary, export materials and metadata given to the
 * constructor. SaveGLB first calls CreateJson, which turns materials, textures, meshes and nodes
 * into JSON arrays. While doing so, it appends every binary payload to one in-memory stream
 * through AddBufferView, which records each payload's offset and length. Only once the JSON is
 * complete are the header, the space-padded JSON chunk and the zero-padded BIN chunk written. The
 * arrays, the stream and imageIndices keep filling across calls, so a second SaveGLB on one
 * instance appends everything again.
 */
using GLTF.Math;
using GLTF.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyviVex
{
    /// <summary>
    /// Writes the exported components as a glTF 2.0 binary: one root node per category, one child node per
    /// instance, one mesh per component shared by its instances, all data in the BIN chunk.
    /// </summary>
    public class GLTFExporter
    {
        /// <summary>
        /// Numeric codes defined by glTF: float and uint32 component types, vertex and index buffer
        /// targets, and the repeat and clamp wrap modes.
        /// </summary>
        const int FLOAT = 5126;
        const int UNSIGNED_INT = 5125;
        const int ARRAY_BUFFER = 34962;
        const int ELEMENT_ARRAY_BUFFER = 34963;
        const int REPEAT = 10497;
        const int CLAMP_TO_EDGE = 33071;
        const string TEXTURE_TRANSFORM = "KHR_texture_transform";

        /// <summary>
        /// Only the values are used, in the dictionary's enumeration order. Item1 is the layer
        /// name, Item2 is written as extras.movable, and Item3 holds the components drawn under it.
        /// </summary>
        private Dictionary<int, Tuple<string, bool, List<Component>>> layers;
        /// <summary>
        /// The position of each material in this list becomes its glTF material index.
        /// </summary>
        private List<MaterialExport> materials;
        /// <summary>
        /// Serialized into asset.extras through JObject.FromObject.
        /// </summary>
        private Dictionary<string, object> metadata;

        /// <summary>
        /// The one buffer of the file (index 0); it becomes the BIN chunk.
        /// </summary>
        private MemoryStream bin = new MemoryStream();
        private BinaryWriter binWriter;
        private JArray bufferViews = new JArray();
        private JArray accessors = new JArray();
        private JArray images = new JArray();
        private JArray samplers = new JArray();
        private JArray textures = new JArray();
        private JArray extensionsUsed = new JArray(WildLayerExtension.EXTENSION_NAME);
        /// <summary>
        /// Maps a texture file path to its image index, with an exact, case-sensitive key match.
        /// </summary>
        private Dictionary<string, int> imageIndices = new Dictionary<string, int>();

        public GLTFExporter(Dictionary<int, Tuple<string, bool, List<Component>>> layers, List<MaterialExport> materials, Dictionary<string, object> metadata)
        {
            this.layers = layers;
            this.materials = materials;
            this.metadata = metadata;
            // binWriter writes at bin.Position, which AddBufferView moves to the end before each
            // payload.
            binWriter = new BinaryWriter(bin);
        }

        public FileInfo SaveGLB(string path, string fileName)
        {
            var json = Encoding.UTF8.GetBytes(CreateJson().ToString(Formatting.None));
            int jsonLength = Align(json.Length);
            // Growing a MemoryStream fills with zeros, so BIN is padded to 4 bytes (10 bytes
            // become 12) after CreateJson has recorded its unpadded byteLength.
            bin.SetLength(Align((int)bin.Length));

            // File.Create overwrites an existing file, and the folder must already exist.
            var file = Path.Combine(path, fileName);
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                // header: magic "glTF", version, total length; then chunks of length, type, data
                writer.Write(0x46546C67);
                writer.Write(2);
                // The total is the 12-byte header plus the 8-byte JSON chunk header and padded
                // JSON, plus 8 and the BIN data when there is any: JSON 1004 and BIN 96 give 1128.
                writer.Write(12 + 8 + jsonLength + (bin.Length > 0 ? 8 + (int)bin.Length : 0));
                writer.Write(jsonLength);
                writer.Write(0x4E4F534A);
                writer.Write(json);
                writer.Write(Enumerable.Repeat((byte)' ', jsonLength - json.Length).ToArray());
                // With nothing written, the BIN chunk is left out, matching the missing "buffers"
                // entry in CreateJson.
                if (bin.Length > 0)
                {
                    writer.Write((int)bin.Length);
                    writer.Write(0x004E4942);
                    // WriteTo copies the whole stream whatever its Position.
                    bin.WriteTo(writer.BaseStream);
                }
            }
            return new FileInfo(file);
        }

        /// <summary>
        /// Materials are built first, because CreateMesh needs materialIndices. This also places
        /// texture images in BIN ahead of all mesh data.
        /// </summary>
        private JObject CreateJson()
        {
            var gltfMaterials = new JArray();
            var materialIndices = new Dictionary<int, int>();
            foreach (var material in materials)
            {
                // Side effect: each MaterialExport learns its glTF index.
                material.materialId = new MaterialId { Id = gltfMaterials.Count };
                // If two materials share an Id, the later index wins the lookup, while both stay
                // in the array.
                materialIndices[material.Id] = gltfMaterials.Count;
                gltfMaterials.Add(CreateMaterial(material));
            }

            var layerExtension = new WildLayerExtension();
            var nodes = new JArray();
            var meshes = new JArray();
            var sceneNodes = new JArray();
            foreach (var layer in layers.Values)
            {
                var children = new JArray();
                var layerNode = new JObject
                {
                    ["name"] = layer.Item1,
                    ["extensions"] = new JObject(new WildLayerExtension(layerExtension.layers.Count).Serialize()),
                    ["extras"] = new JObject { ["movable"] = layer.Item2 }
                };
                layerExtension.layers.Add(new WildLayerExtension.Layer { name = layer.Item1 });
                // Layer nodes are the scene's roots; each index is recorded before the node is
                // added, so it equals the node's position.
                sceneNodes.Add(nodes.Count);
                nodes.Add(layerNode);

                foreach (var component in layer.Item3)
                {
                    var mesh = CreateMesh(component.Mesh, materialIndices);
                    // A component with nothing to draw is skipped together with all of its
                    // instances.
                    if (mesh == null)
                        continue;
                    meshes.Add(mesh);
                    // Every instance becomes a child node pointing at the same mesh index, so the
                    // mesh data is written once per component.
                    foreach (var instance in component.Instances)
                    {
                        children.Add(nodes.Count);
                        nodes.Add(new JObject
                        {
                            ["name"] = component.FullName,
                            ["mesh"] = meshes.Count - 1,
                            ["matrix"] = new JArray(instance.Transform.ToMatrix(true).Values),
                            ["extras"] = new JObject { ["elementId"] = instance.ElementId }
                        });
                    }
                }
                // Children are set after the loop; a layer with no drawable components keeps its
                // node but gets no "children" key.
                AddArray(layerNode, "children", children);
            }

            var scene = new JObject();
            AddArray(scene, "nodes", sceneNodes);
            var gltf = new JObject
            {
                ["asset"] = new JObject { ["version"] = "2.0", ["generator"] = "CyviVex", ["extras"] = JObject.FromObject(metadata) },
                ["extensionsUsed"] = extensionsUsed,
                ["extensions"] = new JObject(layerExtension.Serialize()),
                ["scene"] = 0,
                ["scenes"] = new JArray(scene)
            };
            // Empty arrays are dropped by AddArray.
            AddArray(gltf, "nodes", nodes);
            AddArray(gltf, "meshes", meshes);
            AddArray(gltf, "materials", gltfMaterials);
            AddArray(gltf, "textures", textures);
            AddArray(gltf, "images", images);
            AddArray(gltf, "samplers", samplers);
            AddArray(gltf, "accessors", accessors);
            AddArray(gltf, "bufferViews", bufferViews);
            // There is no uri, so the buffer refers to the GLB's BIN chunk; byteLength may be up
            // to 3 bytes short of the padded chunk, which glTF allows.
            if (bin.Length > 0)
                gltf["buffers"] = new JArray(new JObject { ["byteLength"] = bin.Length });
            return gltf;
        }

        /// <summary>
        /// One primitive per non-empty material bucket over shared vertex attributes; null when there is nothing to draw.
        /// </summary>
        private JObject CreateMesh(WMesh mesh, Dictionary<int, int> materialIndices)
        {
            // Faces are grouped per material id; empty groups are dropped before the emptiness
            // check.
            var buckets = mesh.Faces.Where(f => f.Value.Count > 0).ToList();
            if (mesh.Vertices.Count == 0 || buckets.Count == 0)
                return null;

            // Feet become metres before SwapYZ: 10 ft becomes 3.048 m.
            var positions = mesh.Vertices.Select(v => new Vector3((float)(v.Position.X * 0.3048), (float)(v.Position.Y * 0.3048), (float)(v.Position.Z * 0.3048)).SwapYZ()).ToList();
            var attributes = new JObject { ["POSITION"] = AddAccessor(positions.SelectMany(p => new[] { p.X, p.Y, p.Z }), "VEC3", positions.Count) };
            // accessors.Last is the POSITION accessor just added; glTF requires its min and max,
            // taken here from the converted values.
            accessors.Last["min"] = new JArray((double)positions.Min(p => p.X), (double)positions.Min(p => p.Y), (double)positions.Min(p => p.Z));
            accessors.Last["max"] = new JArray((double)positions.Max(p => p.X), (double)positions.Max(p => p.Y), (double)positions.Max(p => p.Z));
            // Normals are written only if every vertex has one; they are swapped like positions
            // but not scaled.
            if (mesh.Vertices.All(v => v.Normal != null))
            {
                attributes["NORMAL"] = AddAccessor(mesh.Vertices.SelectMany(v =>
                {
                    var n = new Vector3((float)v.Normal.X, (float)v.Normal.Y, (float)v.Normal.Z).SwapYZ();
                    return new[] { n.X, n.Y, n.Z };
                }), "VEC3", positions.Count);
            }
            if (mesh.Vertices.All(v => v.UV != null))
            {
                // UVs are written only if every vertex has one, and V is flipped, so 0.25 becomes
                // 0.75.
                attributes["TEXCOORD_0"] = AddAccessor(mesh.Vertices.SelectMany(v => new[] { (float)v.UV.U, (float)(1 - v.UV.V) }), "VEC2", positions.Count);
            }

            var primitives = new JArray();
            // One primitive per material group, each sharing the same attribute accessor indices.
            foreach (var bucket in buckets)
            {
                int material;
                // A material id missing from the lookup falls back to glTF material 0.
                if (!materialIndices.TryGetValue(bucket.Key, out material))
                    material = 0;
                var view = AddBufferView(ELEMENT_ARRAY_BUFFER, () =>
                {
                    foreach (var face in bucket.Value)
                    {
                        binWriter.Write((uint)face.Index0);
                        binWriter.Write((uint)face.Index1);
                        binWriter.Write((uint)face.Index2);
                    }
                });
                accessors.Add(new JObject { ["bufferView"] = view, ["componentType"] = UNSIGNED_INT, ["count"] = bucket.Value.Count * 3, ["type"] = "SCALAR" });
                primitives.Add(new JObject { ["attributes"] = attributes, ["indices"] = accessors.Count - 1, ["material"] = material });
            }
            return new JObject { ["primitives"] = primitives };
        }

        private JObject CreateMaterial(MaterialExport material)
        {
            // Channels are scaled from 0–255 to 0–1 (178 gives about 0.698), and alpha is 1 −
            // ColorA, so ColorA 0.25 gives 0.75.
            var pbr = new JObject
            {
                ["baseColorFactor"] = new JArray(material.ColorR / 255.0, material.ColorG / 255.0, material.ColorB / 255.0, 1 - material.ColorA),
                ["metallicFactor"] = material.Metallic,
                ["roughnessFactor"] = material.Roughness
            };
            var gltfMaterial = new JObject
            {
                ["name"] = material.Name,
                ["pbrMetallicRoughness"] = pbr,
                ["emissiveFactor"] = new JArray(material.EmissiveR, material.EmissiveG, material.EmissiveB),
                ["doubleSided"] = material.DoubleSided
            };
            // Any ColorA above zero switches to blending; otherwise glTF's default opaque mode
            // applies.
            if (material.ColorA > 0)
                gltfMaterial["alphaMode"] = "BLEND";

            var baseColorTexture = AddTexture(material.BaseTexture);
            if (baseColorTexture != null)
                pbr["baseColorTexture"] = baseColorTexture;
            var normalTexture = AddTexture(material.NormalMap);
            if (normalTexture != null)
                gltfMaterial["normalTexture"] = normalTexture;
            return gltfMaterial;
        }

        /// <summary>
        /// Embeds the texture's image (PNG or JPEG, once per file) and gives its texture info; null when the file is
        /// missing or of another kind.
        /// </summary>
        private JObject AddTexture(Texture texture)
        {
            if (texture == null || !File.Exists(texture.Path))
                return null;
            // Lower-casing lets ".PNG" and ".JPG" through as well.
            var extension = Path.GetExtension(texture.Path).ToLowerInvariant();
            if (extension != ".png" && extension != ".jpg" && extension != ".jpeg")
                return null;

            int image;
            // The image is embedded once per path, but a sampler and texture are added on every
            // call, so two materials using one file give one image, two samplers and two textures.
            if (!imageIndices.TryGetValue(texture.Path, out image))
            {
                // Images get no target, which glTF reserves for vertex and index data.
                var view = AddBufferView(null, () => binWriter.Write(File.ReadAllBytes(texture.Path)));
                images.Add(new JObject { ["bufferView"] = view, ["mimeType"] = extension == ".png" ? "image/png" : "image/jpeg" });
                image = imageIndices[texture.Path] = images.Count - 1;
            }
            samplers.Add(new JObject { ["wrapS"] = texture.RepeatX ? REPEAT : CLAMP_TO_EDGE, ["wrapT"] = texture.RepeatY ? REPEAT : CLAMP_TO_EDGE });
            textures.Add(new JObject { ["sampler"] = samplers.Count - 1, ["source"] = image });

            var textureInfo = new JObject { ["index"] = textures.Count - 1 };
            // The transform is written only when it differs from the identity; otherwise no
            // extension is added or declared.
            if (texture.OffsetX != 0 || texture.OffsetY != 0 || texture.Rotation != 0 || texture.ScaleX != 1 || texture.ScaleY != 1)
            {
                // Rotation is in degrees, as Revit gives it; glTF wants radians.
                textureInfo["extensions"] = new JObject
                {
                    [TEXTURE_TRANSFORM] = new JObject
                    {
                        ["offset"] = new JArray(texture.OffsetX, texture.OffsetY),
                        ["rotation"] = texture.Rotation * Math.PI / 180,
                        ["scale"] = new JArray(texture.ScaleX, texture.ScaleY)
                    }
                };
                // The extension is declared once in extensionsUsed and not in extensionsRequired,
                // so a viewer without it still loads the file.
                if (!extensionsUsed.Values<string>().Contains(TEXTURE_TRANSFORM))
                    extensionsUsed.Add(TEXTURE_TRANSFORM);
            }
            return textureInfo;
        }

        /// <summary>
        /// count is the number of elements, not floats: 8 VEC3 values give count 8 and 96 bytes.
        /// </summary>
        private int AddAccessor(IEnumerable<float> values, string type, int count)
        {
            var view = AddBufferView(ARRAY_BUFFER, () =>
            {
                foreach (var value in values)
                    binWriter.Write(value);
            });
            accessors.Add(new JObject { ["bufferView"] = view, ["componentType"] = FLOAT, ["count"] = count, ["type"] = type });
            return accessors.Count - 1;
        }

        /// <summary>
        /// Appends what write puts into the BIN chunk as a new buffer view starting on a 4-byte boundary.
        /// </summary>
        private int AddBufferView(int? target, Action write)
        {
            bin.SetLength(Align((int)bin.Length));
            bin.Position = bin.Length;
            var offset = bin.Length;
            write();
            // Flushing ensures bin.Length counts every byte written.
            binWriter.Flush();
            // byteLength is the unpadded payload size.
            var view = new JObject { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = bin.Length - offset };
            if (target != null)
                view["target"] = target;
            bufferViews.Add(view);
            return bufferViews.Count - 1;
        }

        private static void AddArray(JObject parent, string name, JArray array)
        {
            // glTF allows no empty arrays
            if (array.Count > 0)
                parent[name] = array;
        }

        private static int Align(int length)
        {
            // Rounds up to a multiple of 4: 5 becomes 8, while 8 and 0 stay as they are.
            return (length + 3) & ~3;
        }
    }
}
