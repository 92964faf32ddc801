/*
 * Stand-in of the Revit API (not Autodesk's code): an appearance asset read from its element's
 * "diffuse" colour and "texture" (see Document.cs), as the generic diffuse property with the
 * texture's bitmap asset connected to it.
 */
using System.Text.Json;

namespace Autodesk.Revit.DB.Visual
{
    public class Asset
    {
        readonly Dictionary<string, AssetProperty> properties;

        internal Asset(Dictionary<string, AssetProperty> properties)
        {
            this.properties = properties;
        }

        internal static Asset Read(JsonElement appearance)
        {
            var texture = appearance.Get("texture") is JsonElement t
                ? new Asset(new Dictionary<string, AssetProperty>
                {
                    [UnifiedBitmap.UnifiedbitmapBitmap] = new AssetPropertyString(t.Str("path")),
                    [UnifiedBitmap.TextureRealWorldScaleX] = new AssetPropertyDistance(t.Num("scaleX", 1)),
                    [UnifiedBitmap.TextureRealWorldScaleY] = new AssetPropertyDistance(t.Num("scaleY", 1)),
                })
                : null;
            var diffuse = appearance.Get("diffuse")?.EnumerateArray().Select(c => c.GetDouble()).ToArray();
            var properties = new Dictionary<string, AssetProperty>();
            if (diffuse != null || texture != null)
            {
                properties["generic_diffuse"] = new AssetPropertyDoubleArray4d(diffuse ?? new double[3]) { connected = texture };
            }

            return new Asset(properties);
        }

        public AssetProperty FindByName(string name) => properties.TryGetValue(name, out var property) ? property : null;
    }

    public class AssetProperty
    {
        internal Asset connected;

        public Asset GetSingleConnectedAsset() => connected;
    }

    public class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    // A distance in metres.
    public class AssetPropertyDistance : AssetProperty
    {
        internal AssetPropertyDistance(double value)
        {
            Value = value;
        }

        public double Value { get; }

        /// <summary>
        /// Always metres in this stub, whereas Revit reports the unit the asset's distance actually
        /// has.
        /// </summary>
        public ForgeTypeId GetUnitTypeId() => UnitTypeId.Meters;
    }

    // Colour channels from 0 to 1.
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        readonly double[] values;

        internal AssetPropertyDoubleArray4d(double[] values)
        {
            this.values = values;
        }

        public Color GetValueAsColor() => new Color(Channel(0), Channel(1), Channel(2));

        byte Channel(int index) => (byte)Math.Round(values[index] * 255);
    }

    public static class UnifiedBitmap
    {
        public const string UnifiedbitmapBitmap = "bitmap_path";
        public const string TextureRealWorldScaleX = "texture_scale_x";
        public const string TextureRealWorldScaleY = "texture_scale_y";
    }
}
