/*
 * Reads texture and colour information from a material's appearance asset and prepares views for
 * previewing. GetTexture follows the chain from the material to its appearance asset element,
 * rendering asset, named property and connected bitmap asset, and returns the bitmap path plus the
 * real-world scales the exporter uses for UVs. The two setup methods change a view's detail level,
 * display style and preview visibility inside a transaction of their own. GetMaterialColor reads
 * the generic diffuse value as a colour.
 */
using Autodesk.Revit.DB.Visual;
using System;
using Autodesk.Revit.DB;

namespace TaltaTor.RevitAddin.ParseRfaTemp.ExportObj
{
    public class RevitViewUtils
    {
        public static AssetPropertyString GetTexture(Document doc, Material m, string assetName,
          out AssetPropertyDistance scaleX, out AssetPropertyDistance scaleY)
        {
            // Both scales are cleared first, so every early return leaves them null, and StoreUvs
            // treats null scales as unscaled UVs.
            scaleX = null;
            scaleY = null;

            if (null == m) return null;

            ElementId id = m.AppearanceAssetId;

            AppearanceAssetElement a = doc.GetElement(id)
              as AppearanceAssetElement;

            if (null == a)
            {
                return null;
            }

            Asset rendering = a.GetRenderingAsset();

            if (null == rendering)
            {
                return null;
            }

            // Retrieving appearance asset of generic diffuse

            AssetProperty aProp = rendering.FindByName(assetName);

            if (null == aProp)
            {
                return null;
            }

            // The texture is held in the asset connected to the property, not in the property
            // itself.
            Asset conAsset = aProp.GetSingleConnectedAsset();

            if (null == conAsset)
            {
                return null;
            }

            AssetPropertyString assetPath
              = conAsset.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)
                as AssetPropertyString;

            // The scales are read even when no bitmap path is found, so they can be non-null while
            // the returned path is null.
            scaleX = conAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleX)
              as AssetPropertyDistance;

            scaleY = conAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleY)
              as AssetPropertyDistance;

            return assetPath;
        }

        /// <summary>
        /// Setup current view to be 3D view bigger detail level and make it print-able with better result.
        /// </summary>
        public static View3D Setup3dView(Document revitDoc, View3D view3D)
        {
            if (null == view3D)
            {
                return null;
            }
            // Errors are swallowed and the same view is returned either way, so the caller cannot
            // tell whether the settings were applied.
            try
            {
                using (Transaction t = new Transaction(revitDoc))
                {
                    t.Start("Change view to preview settings");
                    view3D.DetailLevel = ViewDetailLevel.Fine;
                    view3D.DisplayStyle = DisplayStyle.Realistic;
                    TemporaryViewModes tmpMode = view3D.TemporaryViewModes;
                    if (!view3D.IsPerspective)
                    {
                        tmpMode.PreviewFamilyVisibility = PreviewFamilyVisibilityMode.IgnoreModelCategoryAndPreviewFamilyVisibility;
                    }
                    t.Commit();
                    return view3D;
                }
            }
            catch
            {
            }
            return view3D;
        }

        public static View SetupPrintableView(Document revitDoc, View view)
        {
            if (null == view)
            {
                return null;
            }

            try
            {
                using (Transaction t = new Transaction(revitDoc))
                {
                    t.Start("Change view to preview settings");
                    view.DetailLevel = ViewDetailLevel.Fine;
                    view.DisplayStyle = DisplayStyle.Realistic;

                    // Every view except a perspective 3D view gets the preview family visibility
                    // mode, so views that are not 3D always get it.
                    if (!(view is View3D view3D && view3D.IsPerspective))
                    {
                        view.TemporaryViewModes.PreviewFamilyVisibility = PreviewFamilyVisibilityMode.IgnoreModelCategoryAndPreviewFamilyVisibility;
                    }
                    t.Commit();
                    return view;
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to the console, and the view is still returned.
                Console.WriteLine(ex.Message);
            }
            return view;
        }

        /// <summary>
        /// The method takes the current Revit material and gets its generic diffuse color.
        /// </summary>
        /// <param name="material">Revit Material selected</param>
        /// <returns>Revit color of that given material</returns>
        public static Color GetMaterialColor(Document doc, Material material)
        {
            Color meshColor = Color.InvalidColorValue;
            AppearanceAssetElement appearanceAssetElem = material.Document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;

            // Returns InvalidColorValue whenever the appearance asset, the rendering asset or the
            // diffuse property is missing.
            if (null == appearanceAssetElem)
            {
                return meshColor;
            }

            Asset renderingAsset = appearanceAssetElem.GetRenderingAsset();

            if (null == renderingAsset)
            {
                return meshColor;
            }

            // Only a four-component double-array property is accepted; any other property type
            // gives null and therefore the invalid colour.
            AssetPropertyDoubleArray4d genericDiffuse = renderingAsset.FindByName("generic_diffuse") as AssetPropertyDoubleArray4d;
            if (null == genericDiffuse)
            {
                return meshColor;
            }

            return genericDiffuse.GetValueAsColor();
        }
    }


}
