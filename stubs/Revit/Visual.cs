// Stand-in for the Revit API (materials and Autodesk.Revit.DB.Visual appearance assets): plain in-memory types with Revit's names.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetPropertyType
    {
        Boolean = 1, Integer = 3, Float = 4, Double1 = 5, Double3 = 7, Double4 = 8, String = 11, Distance = 14, Asset = 15, Int64 = 17, UInt64 = 18
    }

    /// <summary>A named value of an asset; assets such as a bitmap may be connected to it.</summary>
    public class AssetProperty
    {
        readonly List<AssetProperty> connected = new List<AssetProperty>();

        protected AssetProperty(string name, AssetPropertyType type) { Name = name; Type = type; }

        public string Name { get; }
        public AssetPropertyType Type { get; }
        public IList<AssetProperty> GetAllConnectedProperties() => connected.ToList();
        public Asset GetSingleConnectedAsset() => connected.OfType<Asset>().FirstOrDefault();

        /// <summary>Connects an asset, as Revit's material editor does for a texture.</summary>
        public AssetProperty Connect(Asset asset)
        {
            connected.Add(asset);
            return this;
        }
    }

    public class AssetProperties : AssetProperty
    {
        readonly List<AssetProperty> properties;

        protected AssetProperties(string name, AssetPropertyType type, IEnumerable<AssetProperty> properties) : base(name, type)
        {
            this.properties = properties.ToList();
        }

        public int Size => properties.Count;
        public AssetProperty Get(int index) => properties[index];
        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);
    }

    public class Asset : AssetProperties
    {
        public Asset(string name, params AssetProperty[] properties) : base(name, AssetPropertyType.Asset, properties) { Title = name; }
        public string LibraryName { get; set; } = string.Empty;
        public string Title { get; set; }
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        public AssetPropertyBoolean(string name, bool value) : base(name, AssetPropertyType.Boolean) { Value = value; }
        public bool Value { get; }
    }

    public class AssetPropertyInteger : AssetProperty
    {
        public AssetPropertyInteger(string name, int value) : base(name, AssetPropertyType.Integer) { Value = value; }
        public int Value { get; }
    }

    public class AssetPropertyInt64 : AssetProperty
    {
        public AssetPropertyInt64(string name, long value) : base(name, AssetPropertyType.Int64) { Value = value; }
        public long Value { get; }
    }

    public class AssetPropertyUInt64 : AssetProperty
    {
        public AssetPropertyUInt64(string name, ulong value) : base(name, AssetPropertyType.UInt64) { Value = value; }
        public ulong Value { get; }
    }

    public class AssetPropertyFloat : AssetProperty
    {
        public AssetPropertyFloat(string name, float value) : base(name, AssetPropertyType.Float) { Value = value; }
        public float Value { get; }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name, double value) : base(name, AssetPropertyType.Double1) { Value = value; }
        public double Value { get; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name, double value) : base(name, AssetPropertyType.Distance) { Value = value; }
        public double Value { get; }
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name, AssetPropertyType.String) { Value = value; }
        public string Value { get; }
    }

    public class AssetPropertyDoubleArray3d : AssetProperty
    {
        readonly double[] values;
        public AssetPropertyDoubleArray3d(string name, double x, double y, double z) : base(name, AssetPropertyType.Double3) { values = new[] { x, y, z }; }
        public IList<double> GetValueAsDoubles() => values.ToList();
    }

    /// <summary>A colour (red, green, blue, alpha from 0 to 1).</summary>
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        readonly double[] values;
        public AssetPropertyDoubleArray4d(string name, double r, double g, double b, double a) : base(name, AssetPropertyType.Double4) { values = new[] { r, g, b, a }; }
        public IList<double> GetValueAsDoubles() => values.ToList();
    }
}

namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        /// <summary>
        /// Revit's Material.Create throws when the name is already used by a material in the
        /// document; this constructor does no such check.
        /// </summary>
        public Material(Document document, string name) : base(document) { Name = name; }
        public Color Color { get; set; } = Color.InvalidColorValue;
        /// <summary>0 (opaque) to 100.</summary>
        public int Transparency { get; set; }
        public int Smoothness { get; set; } = 50;
        public int Shininess { get; set; } = 64;
        public string MaterialClass { get; set; } = string.Empty;
        public string MaterialCategory { get; set; } = string.Empty;
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        readonly Asset asset;
        public AppearanceAssetElement(Document document, Asset asset) : base(document) { this.asset = asset; Name = asset.Name; }
        public Asset GetRenderingAsset() => asset;
    }
}
