using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace EvtaNia.Shared.Helpers
{
    internal static class BitmapHelper
    {
        /// <summary>
        /// Converts <see cref="Bitmap"/> to <see cref="BitmapSource"/>.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static BitmapSource ToWPFBitmap(this Bitmap bitmap)
        {
            // Save to <see cref="MemoryStream"/>.
            using (var stream = new MemoryStream())
            {
                // Prepare variables.
                bitmap.Save(stream, ImageFormat.Bmp);
                // Save leaves the stream at its end; rewinding lets the decoder read from the
                // start.
                stream.Position = 0;

                // Create <see cref="BitmapSource"/>.
                var result = new BitmapImage();
                result.BeginInit();
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.StreamSource = stream;
                // According to MSDN, "The default OnDemand cache option retains access to the stream until the image is needed."
                // Force the bitmap to load right now so we can dispose of the stream.
                result.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                result.Freeze();

                return result;
            }
        }
    }
}
