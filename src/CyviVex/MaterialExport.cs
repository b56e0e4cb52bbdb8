/*
 * Plain data records for exported materials and their texture maps, filled by exporters and read
 * elsewhere. A MaterialExport carries an id, colour and surface values and up to six optional
 * Texture slots. Each Texture gives an image path plus its placement and tiling.
 */
using GLTF.Schema;

namespace CyviVex
{
    public class MaterialExport
    {
        public int Id;
        public string Name = string.Empty;
        public MaterialId materialId;
        public MaterialType MaterialType;
        /// <summary>
        /// Colour channels default to 255, so a material that never sets them comes out white.
        /// </summary>
        public byte ColorR = 255;
        public byte ColorG = 255;
        public byte ColorB = 255;
        public double ColorA;
        public double Roughness;
        public double Metallic;
        public double EmissiveR;
        public double EmissiveG;
        public double EmissiveB;
        public double Specular;
        public bool DoubleSided;
        public bool HiRes;
        public Texture BaseTexture;
        public Texture RoughnessMap;
        public Texture NormalMap;
        public Texture AOMap;
        public Texture EmissiveMap;
        public Texture SpecularMap;

    }
    public class Texture
    {
        public string Path = string.Empty;
        public double OffsetX;
        public double OffsetY;
        public double Rotation;
        /// <summary>
        /// Factor and both scales default to 1, so a texture whose fields are left unset keeps its
        /// image size and full strength.
        /// </summary>
        public double Factor = 1;
        public double ScaleX = 1;
        public double ScaleY = 1;
        public bool RepeatX;
        public bool RepeatY;
        public bool HasTransparency;

    }
};
