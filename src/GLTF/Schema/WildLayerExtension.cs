/*
 * Defines the glTF extension BRILATO_layers in two shapes: a global form holding a version and a
 * list of layer names, and a per-node form holding one index into that list. isGlobal chooses the
 * shape when serializing. The factory chooses it when reading by whether a "layers" key is
 * present.
 */
using GLTF.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace GLTF.Schema
{
    public class WildLayerExtension : GLTF.Schema.IExtension
    {
        public List<Layer> layers;
        public bool isGlobal;
        public const string version = "0.1";
        public const string EXTENSION_NAME = WildLayerExtensionFactory.EXTENSION_NAME;
        /// <summary>
        /// -1 means no layer index; only the node constructor or the factory sets a real one.
        /// </summary>
        public int layerIndex = -1;


        public WildLayerExtension()
        {
            this.isGlobal = true;
            layers = new List<Layer>();
        }
        // for node extension
        public WildLayerExtension(int id)
        {
            this.layerIndex = id;
        }


        public IExtension Clone(GLTFRoot root)
        {
            // The layer list is copied into a new list; Layer is a struct, so each entry is copied
            // by value.
            return new WildLayerExtension
            {
                isGlobal = isGlobal,
                layers = layers == null ? null : new List<Layer>(layers),
                layerIndex = layerIndex
            };
        }

        public JProperty Serialize()
        { 
            var jo = new JObject();
            // Two layers named A and B give
            // {"version":"0.1","layers":[{"name":"A"},{"name":"B"}]}; the node form gives
            // {"layer":3} for index 3.
            if (this.isGlobal)
            {
                jo.Add("version", version);
                var jsonlayers = new JArray();
                jo.Add("layers", jsonlayers);
                foreach (var layer in layers)
                {
                    var jsonlayer = new JObject();
                    jsonlayer.Add("name", layer.name);
                    jsonlayers.Add(jsonlayer);
                }

            }
            else
            {
                jo.Add("layer", layerIndex);
            }

            return new JProperty(WildLayerExtensionFactory.EXTENSION_NAME, jo);
        }

        public struct Layer
        {
            public string name;
        }
    }
    public class WildLayerExtensionFactory : GLTF.Schema.ExtensionFactory
    {
        public const string EXTENSION_NAME = "BRILATO_layers";

        public WildLayerExtensionFactory()
        {
            this.ExtensionName = EXTENSION_NAME;
        }

        public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
        {

            WildLayerExtension ext = new WildLayerExtension();

            // Unlike the Limits factory, a null token returns null here, not an empty extension.
            if (extensionToken == null)
            {
                return null;
            }

            // The mere presence of a "layers" key selects the global form; otherwise the object is
            // read as a node reference.
            ext.isGlobal = (extensionToken.Value["layers"] != null);

            if (ext.isGlobal)
            {


                foreach (var lay in extensionToken.Value["layers"])
                {
                    var l = new WildLayerExtension.Layer();
                    l.name = lay.Value<string>("name");
                    ext.layers.Add(l);
                }
            }
            else
            {
                // Reads the index through the explicit JToken to int conversion.
                ext.layerIndex = (int)extensionToken.Value["layer"];
            }
            return ext;

        }


    }
}
