using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace CyviVex
{
    static class StreamWriterExtensions
    {
        public static void Indent(this StreamWriter sw, int level, string s = "  ")
        {
            for (int i = 0; i < level; ++i)
            {
                sw.Write(s);
            }
        }
    }

    class MaterialLogger
    {
        StreamWriter dumpStream = null;

        Document document = null;
        int level = 0;

        HashSet<int> dumpedMaterials = new HashSet<int>();
        HashSet<int> dumpedAppearanceElements = new HashSet<int>();
        Dictionary<Asset, int> dumpedAssetMap = new Dictionary<Asset, int>();
        Dictionary<AssetProperty, int> dumpedProperties = new Dictionary<AssetProperty, int>();

        public MaterialLogger(string path)
        {
            string dumpPath = Path.Combine(path, "materialdump.xml");
            dumpStream = File.CreateText(dumpPath);

            if (dumpStream != null)
            {
                dumpStream.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                dumpStream.WriteLine("<document>");
                level = 1;
            }
        }

        #region DUMP
        public void LogMaterial(Document doc, MaterialNode node)
        {
            document = doc;

            if (dumpStream != null)
            {
                dumpStream.Indent(level++);
                dumpStream.WriteLine("<materialnode>");

                dumpStream.Indent(level);
                dumpStream.WriteLine("<name>" + node.NodeName + "</name>");

                dumpStream.Indent(level);
                dumpStream.WriteLine("<glossiness>" + node.Glossiness + "</glossiness>");
                dumpStream.Indent(level);
                dumpStream.WriteLine("<smoothness>" + node.Smoothness + "</smoothness>");
                dumpStream.Indent(level);

                dumpStream.WriteLine("<transparency>" + node.Transparency + "</transparency>");
                dumpStream.Indent(level);
                dumpStream.WriteLine("<thumbnail>" + node.ThumbnailFile + "</thumbnail>");
                if (node.Color.IsValid)
                {
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<color>" + string.Join<byte>(", ", new byte[] { node.Color.Red, node.Color.Green, node.Color.Blue }) + "</color>");
                }
                DumpMaterial(node.MaterialId);

                dumpStream.Indent(level++);
                dumpStream.WriteLine("<appearance>");
                DumpAsset(node.GetAppearance());
                dumpStream.Indent(--level);
                dumpStream.WriteLine("</appearance>");

                if (node.HasOverriddenAppearance)
                {
                    dumpStream.Indent(level++);
                    dumpStream.WriteLine("<overrideappearance>");
                    DumpAsset(node.GetAppearanceOverride());
                    dumpStream.Indent(--level);
                    dumpStream.WriteLine("</overrideappearance>");
                }

                dumpStream.Indent(--level);
                dumpStream.WriteLine("</materialnode>");
            }
        }

        public void Close()
        {
            if (dumpStream != null)
            {
                dumpStream.WriteLine("</document>");
                dumpStream.Close();
            }
        }
        #endregion

        #region PRIVATE
        void DumpMaterial(ElementId materialId)
        {
            int materialIndex = materialId.IntegerValue;
            if (dumpedMaterials.Contains(materialIndex))
            {
                dumpStream.Indent(level);
                dumpStream.WriteLine("<material>" + materialIndex.ToString() + "</material>");
            }
            else
            {
                dumpStream.Indent(level++);
                dumpStream.WriteLine(string.Format("<material id=\"{0}\">", materialIndex));

                var material = document.GetElement(materialId) as Material;
                if (material != null)
                {
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<name>" + material.Name + "</name>");

                    if (material.Color.IsValid)
                    {
                        dumpStream.Indent(level);
                        dumpStream.WriteLine("<color>" + string.Join<byte>(", ", new byte[] { material.Color.Red, material.Color.Green, material.Color.Blue }) + "</color>");
                    }

                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<smoothness>" + material.Smoothness + "</smoothness>");
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<transparency>" + material.Transparency + "</transparency>");
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<shininess>" + material.Shininess + "</shininess>");
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<materialclass>" + material.MaterialClass + "</materialclass>");
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<materialcategory>" + material.MaterialCategory + "</materialcategory>");

                    DumpAppearanceElement(material.AppearanceAssetId);
                }
                else
                {
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<null />");
                }

                dumpStream.Indent(--level);
                dumpStream.WriteLine("</material>)");
            }
        }

        void DumpPropertyData(AssetProperty prop)
        {
            dumpStream.Indent(level);
            dumpStream.WriteLine("<name>" + prop.Name + "</name>");
            dumpStream.Indent(level);
            dumpStream.WriteLine("<type>" + prop.Type + "</type>" );
            dumpStream.Indent(level);
            dumpStream.Write("<value>");
            switch (prop.Type)
            {
                case AssetPropertyType.Asset:
                    DumpAsset(prop as Asset);
                    break;
                case AssetPropertyType.Boolean:
                    dumpStream.Write((prop as AssetPropertyBoolean).Value);
                    break;
                case AssetPropertyType.Distance:
                    dumpStream.Write((prop as AssetPropertyDistance).Value);
                    break;
                case AssetPropertyType.Double1:
                    dumpStream.Write((prop as AssetPropertyDouble).Value);
                    break;
                case AssetPropertyType.Double3:
                    dumpStream.Write(string.Join<double>(",", (prop as AssetPropertyDoubleArray3d).GetValueAsDoubles()));
                    break;
                case AssetPropertyType.Double4:
                    dumpStream.Write(string.Join<double>(",", (prop as AssetPropertyDoubleArray4d).GetValueAsDoubles()));
                    break;
                case AssetPropertyType.Float:
                    dumpStream.Write((prop as AssetPropertyFloat).Value);
                    break;
                case AssetPropertyType.Integer:
                    dumpStream.Write((prop as AssetPropertyInteger).Value);
                    break;
                case AssetPropertyType.Int64:
                    dumpStream.Write((prop as AssetPropertyInt64).Value);
                    break;
                case AssetPropertyType.String:
                    dumpStream.Write((prop as AssetPropertyString).Value);
                    break;
                case AssetPropertyType.UInt64:
                    dumpStream.Write((prop as AssetPropertyUInt64).Value);
                    break;
                default:
                    dumpStream.Write("type not accounted for in dump");
                    break;
            }
            dumpStream.WriteLine("</value>");

            IList<AssetProperty> connectedProperties = prop.GetAllConnectedProperties();
            if (connectedProperties != null && connectedProperties.Count > 0)
            {
                dumpStream.Indent(level++);
                dumpStream.WriteLine("<connected>");

                foreach (AssetProperty cp in connectedProperties)
                {
                    DumpProperty(cp);
                }

                dumpStream.Indent(--level);
                dumpStream.WriteLine("</connected>");
            }
        }

        void DumpAssetPropertiesData(AssetProperties props)
        {
            for (var i = 0; i < props.Size; ++i)
            {
                var prop = props.Get(i);
                DumpProperty(prop);
            }

            DumpPropertyData(props);
        }

        void DumpProperty(AssetProperty property)
        {
            int propertyIndex;
            if (dumpedProperties.TryGetValue(property, out propertyIndex))
            {
                dumpStream.Indent(level);
                dumpStream.WriteLine("<property>" + propertyIndex.ToString() + "</property>");
            }
            else
            {
                dumpedProperties[property] = propertyIndex = dumpedProperties.Count;

                dumpStream.Indent(level++);
                dumpStream.WriteLine(string.Format("<property id=\"{0}\">", propertyIndex));

                DumpPropertyData(property);

                dumpStream.Indent(--level);
                dumpStream.WriteLine("</property>");
            }
        }

        void DumpAsset(Asset asset)
        {
            if (asset != null)
            {
                int assetIndex;
                if (dumpedAssetMap.TryGetValue(asset, out assetIndex))
                {
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<asset>" + assetIndex.ToString() + "</asset>");
                }
                else
                {
                    dumpedAssetMap[asset] = assetIndex = dumpedAssetMap.Count;

                    dumpStream.Indent(level++);
                    dumpStream.WriteLine(string.Format("<asset id=\"{0}\">", assetIndex));

                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<library>" + asset.LibraryName + "</library>");
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<title>" + asset.Title + "</title>");

                    DumpAssetPropertiesData(asset);

                    dumpStream.Indent(--level);
                    dumpStream.WriteLine("</asset>");
                }
            }
            else
            {
                dumpStream.Indent(level);
                dumpStream.WriteLine("<asset>-1</asset>");
            }
        }

        void DumpAppearanceElement(ElementId assetId)
        {
            int assetIndex = assetId.IntegerValue;
            if (dumpedAppearanceElements.Contains(assetIndex))
            {
                dumpStream.Indent(level);
                dumpStream.WriteLine("<appearanceasset>" + assetIndex.ToString() + "</appearanceasset>");
            }
            else
            {
                dumpStream.Indent(level++);
                dumpStream.WriteLine(string.Format("<appearanceasset id=\"{0}\">", assetIndex));

                var element = document.GetElement(assetId) as AppearanceAssetElement;
                if (element != null)
                {
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<name>" + element.Name + "</name>");

                    DumpAsset(element.GetRenderingAsset());
                }
                else
                {
                    dumpStream.Indent(level);
                    dumpStream.WriteLine("<null />");
                }

                dumpStream.Indent(--level);
                dumpStream.WriteLine("</appearanceasset>");
            }
        }

        #endregion
    }
}
