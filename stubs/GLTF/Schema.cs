// Stand-in for the GLTF serialization library (GLTF.Schema): the schema types the add-in reads and extends.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GLTF.Schema
{
    public class GLTFProperty
    {
        internal static Dictionary<string, ExtensionFactory> RegisteredExtensions = new Dictionary<string, ExtensionFactory>();

        /// <summary>
        /// Null when the property has no "extensions"; extensions without a registered factory are left out.
        /// </summary>
        public Dictionary<string, IExtension> Extensions;
        public JToken Extras;

        public static void RegisterExtension(ExtensionFactory extensionFactory)
        {
            RegisteredExtensions[extensionFactory.ExtensionName] = extensionFactory;
        }
    }

    public class GLTFRoot : GLTFProperty
    {
        public List<Node> Nodes;
    }

    public class Node : GLTFProperty
    {
        public List<NodeId> Children;
    }

    public class NodeId
    {
        public int Id;
    }

    public class MaterialId
    {
        public int Id;
    }

    public interface IExtension
    {
        IExtension Clone(GLTFRoot root);
        JProperty Serialize();
    }

    public abstract class ExtensionFactory
    {
        public string ExtensionName;

        public abstract IExtension Deserialize(GLTFRoot root, JProperty extensionToken);
    }
}
