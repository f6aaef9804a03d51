// Stand-in for AForge.Imaging (not served by NuGet): the members CameraPipeline and Tools call,
// doing the real work on 16-bit depth and 8-bit grayscale bitmaps.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace AForge.Imaging
{
    /// <summary>An image in memory that is not owned here, such as locked bitmap data.</summary>
    public class UnmanagedImage
    {
        public IntPtr ImageData { get; }
        public int Width { get; }
        public int Height { get; }
        public int Stride { get; }

        public UnmanagedImage(BitmapData bitmapData)
        {
            ImageData = bitmapData.Scan0;
            Width = bitmapData.Width;
            Height = bitmapData.Height;
            Stride = bitmapData.Stride;
        }
    }

    public static class Image
    {
        /// <summary>A 16bpp grayscale bitmap as an 8bpp indexed grayscale one, keeping each pixel's high byte.</summary>
        public static unsafe Bitmap Convert16bppTo8bpp(Bitmap image)
        {
            // Every input is read as 16-bit grayscale without checking its pixel format, whereas
            // AForge also converts 48bpp and 64bpp colour images and rejects other formats.
            int width = image.Width, height = image.Height;
            Bitmap result = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            ColorPalette palette = result.Palette;
            for (int i = 0; i < 256; i++)
            {
                palette.Entries[i] = Color.FromArgb(i, i, i);
            }
            result.Palette = palette;

            BitmapData source = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, image.PixelFormat);
            BitmapData target = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            for (int y = 0; y < height; y++)
            {
                ushort* sourceRow = (ushort*)((byte*)source.Scan0 + y * source.Stride);
                byte* targetRow = (byte*)target.Scan0 + y * target.Stride;
                for (int x = 0; x < width; x++)
                {
                    targetRow[x] = (byte)(sourceRow[x] >> 8);
                }
            }
            image.UnlockBits(source);
            result.UnlockBits(target);
            return result;
        }
    }
}

namespace AForge.Imaging.Filters
{
    /// <summary>A colour-to-grayscale filter; CameraPipeline creates one but applies it nowhere.</summary>
    public class Grayscale
    {
        /// <summary>
        /// The coefficients are ignored and nothing can be applied, unlike AForge's Grayscale
        /// filter, which weighs the red, green and blue channels by them.
        /// </summary>
        public Grayscale(double cr, double cg, double cb) { }
    }

    public abstract class BaseResizeFilter
    {
        protected readonly int newWidth;
        protected readonly int newHeight;

        protected BaseResizeFilter(int newWidth, int newHeight)
        {
            this.newWidth = newWidth;
            this.newHeight = newHeight;
        }

        /// <summary>A new bitmap of the filter's size and the image's pixel format.</summary>
        public Bitmap Apply(Bitmap image)
        {
            // No pixel format is checked here, whereas AForge's resize filters reject formats they
            // do not support.
            Bitmap result = new Bitmap(newWidth, newHeight, image.PixelFormat);
            BitmapData source = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            BitmapData target = result.LockBits(new Rectangle(0, 0, newWidth, newHeight), ImageLockMode.WriteOnly, image.PixelFormat);
            ProcessFilter(source, target, System.Drawing.Image.GetPixelFormatSize(image.PixelFormat) / 8);
            image.UnlockBits(source);
            result.UnlockBits(target);
            return result;
        }

        protected abstract void ProcessFilter(BitmapData source, BitmapData target, int pixelSize);
    }

    public class ResizeNearestNeighbor : BaseResizeFilter
    {
        public ResizeNearestNeighbor(int newWidth, int newHeight) : base(newWidth, newHeight) { }

        protected override unsafe void ProcessFilter(BitmapData source, BitmapData target, int pixelSize)
        {
            for (int y = 0; y < target.Height; y++)
            {
                byte* sourceRow = (byte*)source.Scan0 + (y * source.Height / target.Height) * source.Stride;
                byte* targetRow = (byte*)target.Scan0 + y * target.Stride;
                for (int x = 0; x < target.Width; x++)
                {
                    byte* sourcePixel = sourceRow + (x * source.Width / target.Width) * pixelSize;
                    for (int i = 0; i < pixelSize; i++)
                    {
                        targetRow[x * pixelSize + i] = sourcePixel[i];
                    }
                }
            }
        }
    }
}
