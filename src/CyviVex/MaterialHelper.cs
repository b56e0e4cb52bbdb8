using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using CyviVex.Geometry;

namespace CyviVex
{
    /// <summary>
    /// Turns Revit materials and their appearance assets into export materials, and recognises decal
    /// images in appearance overrides.
    /// </summary>
    public class MaterialHelper
    {
        public MaterialExport ComposeMaterial(Document document, MaterialNode node)
        {
            var material = (Material)document.GetElement(node.MaterialId);
            var color = node.Color.IsValid ? node.Color : material.Color;
            var appearance = node.HasOverriddenAppearance ? node.GetAppearanceOverride() : node.GetAppearance();

            var export = new MaterialExport
            {
                Id = node.MaterialId.IntegerValue,
                Name = material.Name,
                MaterialType = MaterialType.Color,
                ColorA = node.Transparency,
                Roughness = 1 - node.Glossiness / 100.0,
                Metallic = appearance?.FindByName("metal_color") != null ? 1 : 0
            };
            if (color.IsValid)
            {
                export.ColorR = color.Red;
                export.ColorG = color.Green;
                export.ColorB = color.Blue;
            }
            if (appearance != null)
            {
                export.BaseTexture = ReadTexture(appearance.FindByName("generic_diffuse")?.GetSingleConnectedAsset());
                export.NormalMap = ReadTexture(appearance.FindByName("generic_bump_map")?.GetSingleConnectedAsset());
                if (export.BaseTexture != null)
                    export.MaterialType = MaterialType.Diffuse;
            }
            return export;
        }

        /// <summary>
        /// When the appearance holds the image of a decal type, registers that decal's material and elements once,
        /// moves the appearance on to the next bitmap nested in it (null when none) and returns true.
        /// </summary>
        public bool ExtractDecalMaterial(Document document, ref Asset appearance, DecalHelper decalHelper, List<MaterialExport> materials)
        {
            var bitmaps = BitmapAssets(appearance).Take(2).ToList();
            if (bitmaps.Count == 0)
                return false;

            var path = BitmapPath(bitmaps[0]);
            var decalType = new FilteredElementCollector(document).OfClass(typeof(ElementType)).Cast<ElementType>()
                .FirstOrDefault(t => string.Equals(DecalImage(t), path, StringComparison.OrdinalIgnoreCase));
            if (decalType == null)
                return false;

            int id = decalType.Id.IntegerValue;
            if (!materials.Exists(m => m.Id == id))
            {
                materials.Add(new MaterialExport
                {
                    Id = id,
                    Name = decalType.Name,
                    MaterialType = MaterialType.Diffuse,
                    Roughness = 1,
                    BaseTexture = new Texture { Path = path }
                });
                foreach (var element in new FilteredElementCollector(document).WhereElementIsNotElementType().Where(e => e.GetTypeId() == decalType.Id))
                    decalHelper.DecalDictionary[element.Id] = id;
            }

            // The next bitmap is nested in this appearance, so each pass goes deeper and the caller's loop ends.
            appearance = bitmaps.Count > 1 ? bitmaps[1] : null;
            return true;
        }

        /// <summary>
        /// Revit gives the real-world size and offset of a texture in feet, as it gives the polymesh UVs, so the
        /// image repeats 1 / size times per UV unit and the offset, in images, moves it back; GLTFExporter flips V
        /// (1 - V) before this transform, hence the form of OffsetY. The angle stays in degrees.
        /// </summary>
        private Texture ReadTexture(Asset bitmap)
        {
            var path = BitmapPath(bitmap);
            if (path == null)
                return null;

            double sizeX = Value<AssetPropertyDistance>(bitmap, "texture_RealWorldScaleX")?.Value ?? 1;
            double sizeY = Value<AssetPropertyDistance>(bitmap, "texture_RealWorldScaleY")?.Value ?? 1;
            return new Texture
            {
                Path = path,
                ScaleX = 1 / sizeX,
                ScaleY = 1 / sizeY,
                OffsetX = -(Value<AssetPropertyDistance>(bitmap, "texture_RealWorldOffsetX")?.Value ?? 0) / sizeX,
                OffsetY = 1 + ((Value<AssetPropertyDistance>(bitmap, "texture_RealWorldOffsetY")?.Value ?? 0) - 1) / sizeY,
                Rotation = Value<AssetPropertyDouble>(bitmap, "texture_WAngle")?.Value ?? 0,
                RepeatX = Value<AssetPropertyBoolean>(bitmap, "texture_URepeat")?.Value ?? true,
                RepeatY = Value<AssetPropertyBoolean>(bitmap, "texture_VRepeat")?.Value ?? true
            };
        }

        private static T Value<T>(Asset asset, string name) where T : AssetProperty
        {
            return asset.FindByName(name) as T;
        }

        /// <summary>The first of the paths Revit lists, separated by '|'; null when the asset is no bitmap.</summary>
        private static string BitmapPath(Asset asset)
        {
            var bitmap = asset == null ? null : Value<AssetPropertyString>(asset, "unifiedbitmap_Bitmap");
            return bitmap?.Value.Split('|')[0];
        }

        /// <summary>The asset and the assets connected to its properties, depth first, that hold a bitmap.</summary>
        private static IEnumerable<Asset> BitmapAssets(Asset asset)
        {
            if (asset == null)
                yield break;
            if (BitmapPath(asset) != null)
                yield return asset;
            for (int i = 0; i < asset.Size; i++)
            {
                foreach (var connected in asset.Get(i).GetAllConnectedProperties().OfType<Asset>())
                {
                    foreach (var nested in BitmapAssets(connected))
                        yield return nested;
                }
            }
        }

        private static string DecalImage(ElementType type)
        {
            if (!type.IsExternalFileReference())
                return null;
            var reference = type.GetExternalFileReference();
            return reference.ExternalFileReferenceType == ExternalFileReferenceType.DecalFile
                ? ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath())
                : null;
        }
    }
}
