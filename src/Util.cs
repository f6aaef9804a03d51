/*
 * Rescales a Rectangle from one image size to another, copies one, and turns a GDI+ Bitmap into a
 * frozen WPF BitmapSource by encoding it as PNG in memory.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace PostureMonitor.Util
{
    public static class RectangleExtensions
    {
        /// <summary>
        /// The same part of an image of another size, e.g. a face found in the colour image placed
        /// on the 640x480 depth image.
        /// </summary>
        public static Rectangle Translate(this Rectangle rect, int fromWidth, int fromHeight, int toWidth, int toHeight)
        {
            // Each edge is multiplied before it is divided, and the result is truncated; e.g. Left
            // 100 going from width 1920 to width 640 gives 100*640/1920 = 33.
            return Rectangle.FromLTRB(rect.Left * toWidth / fromWidth, rect.Top * toHeight / fromHeight,
                rect.Right * toWidth / fromWidth, rect.Bottom * toHeight / fromHeight);
        }

        public static Rectangle Clone(this Rectangle rect)
        {
            return new Rectangle(rect.Location, rect.Size);
        }
    }
}

namespace PostureMonitor
{
    public static class BitmapExtensions
    {
        public static BitmapSource ToBitmapSource(this Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream in EndInit, so the image outlives the stream
                // disposed at the end of the using block, and Freeze makes the image usable from
                // other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
