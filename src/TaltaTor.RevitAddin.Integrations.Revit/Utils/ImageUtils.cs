/*
 * Converts a System.Drawing bitmap into a WPF BitmapImage by encoding it as PNG into a memory
 * stream and decoding it from there.
 */
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils;

internal class ImageUtils
{
    public static BitmapImage PngToImageSource(Bitmap bitmap)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            // Rewinds the stream so the decoder reads from the start of the PNG data.
            memory.Position = 0;

            BitmapImage bitmapimage = new BitmapImage();
            bitmapimage.BeginInit();
            bitmapimage.StreamSource = memory;
            // OnLoad decodes during EndInit, so the image stays usable after the using block
            // disposes the stream.
            bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapimage.EndInit();

            return bitmapimage;
        }
    }
}
