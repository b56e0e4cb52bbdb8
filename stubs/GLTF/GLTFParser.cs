// Stand-in for the GLTF serialization library (GLTFParser): reads a .gltf JSON document into the schema types.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GLTF.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GLTF
{
    public static class GLTFParser
    {
        /// <summary>
        /// Reads the nodes with their children, extras and extensions (through the registered factories) and the
        /// root's extras and extensions, from startPosition on.
        /// </summary>
        public static void ParseJson(Stream stream, out GLTFRoot gltfRoot, long startPosition = 0, bool leaveOpen = false)
        {
            stream.Position = startPosition;
            JObject json;
            using (var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8, true, 1024, leaveOpen)))
            {
                json = JObject.Load(reader);
            }

            gltfRoot = new GLTFRoot();
            ReadProperty(gltfRoot, json, gltfRoot);
            if (json["nodes"] is JArray nodes)
            {
                gltfRoot.Nodes = new List<Node>();
                foreach (JObject jsonNode in nodes)
                {
                    var node = new Node();
                    ReadProperty(node, jsonNode, gltfRoot);
                    node.Children = jsonNode["children"]?.Select(child => new NodeId { Id = (int)child }).ToList();
                    gltfRoot.Nodes.Add(node);
                }
            }
        }

        static void ReadProperty(GLTFProperty property, JObject json, GLTFRoot root)
        {
            property.Extras = json["extras"];
            if (!(json["extensions"] is JObject extensions))
                return;

            property.Extensions = new Dictionary<string, IExtension>();
            foreach (var extension in extensions.Properties())
            {
                ExtensionFactory factory;
                if (GLTFProperty.RegisteredExtensions.TryGetValue(extension.Name, out factory))
                {
                    property.Extensions[extension.Name] = factory.Deserialize(root, extension);
                }
            }
        }
    }
}
