/*
 * Defines the glTF extension BRILATO_limits, which carries a single string, textureSize. Serialize
 * writes it as a size property inside the extension object, and the nested Factory reads it back.
 * Register adds that factory to the GLTFProperty extension registry, with a static flag so that
 * repeated calls register it only once.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GLTF.Schema
{
    /// <summary>
    /// first iteration of enabling dynamic scene options like resolution and maybe Payload size
    /// </summary>
    public class Limits : IExtension
    {
        public const string name = "BRILATO_limits";
        public string extName { get { return name; } }

        /// <summary>
        /// Kept as a free-form string; nothing here checks its format.
        /// </summary>
        public string textureSize;

        private const string sizeKey = "size";
        public const string lowAtt = "lo";
        public const string highAtt = "hi";
        

        public IExtension Clone(GLTFRoot root)
        {

            Limits res = new Limits();
            res.textureSize = textureSize;
            return res;
        }


        public JProperty Serialize()
        {
            // Written as {"BRILATO_limits": {"size": textureSize}}; a null textureSize writes a
            // JSON null.
            return new JProperty(extName, new JObject(
                new JProperty(sizeKey, this.textureSize)));
        }

        public class Factory : ExtensionFactory
        {
            /// <summary>
            /// Static for the Factory type, so after the first Register every later call returns at
            /// once.
            /// </summary>
            static bool registered = false;

            internal static void Register()
            {
                if(registered == true){
                    return;
                } 
                GLTFProperty.RegisterExtension(new Factory());
                registered = true;
            }
            internal Factory()
            {
                ExtensionName = name;
            }
            /// <summary>
            /// A null token yields an empty Limits rather than null; an empty or missing size
            /// leaves textureSize null, and any exception while reading is swallowed, returning
            /// whatever was read so far.
            /// </summary>
            public override IExtension Deserialize(GLTFRoot root, JProperty extensionToken)
            {
                var limits = new Limits();

                if (extensionToken != null)
                {
                    try
                    {
                        // Enumerating a JProperty yields its value, so this loop visits the one
                        // extension object and reads "size" from it.
                        foreach (JToken item in extensionToken)
                        {
                            var size = item.Value<string>(sizeKey);
                            if (!String.IsNullOrEmpty(size))
                            {
                                limits.textureSize = size;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                }

                return limits;
            }

        }
    }
}
