// Stand-in for the depth camera SDK's image (see PXCMSenseManager.cs): pixels in memory, handed
// out as bitmaps.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public class PXCMImage : PXCMBase
{
    public enum Access { ACCESS_READ }
    public enum PixelFormat { PIXEL_FORMAT_RGB32, PIXEL_FORMAT_DEPTH_RAW }

    public struct ImageInfo
    {
        public int width;
        public int height;
        public PixelFormat format;
    }

    public class ImageData
    {
        internal PXCMImage image;

        /// <summary>RGB32 as a 32bpp bitmap, raw depth as a 16bpp grayscale one.</summary>
        public Bitmap ToBitmap(int index, int width, int height)
        {
            var format = image.info.format == PixelFormat.PIXEL_FORMAT_DEPTH_RAW ? System.Drawing.Imaging.PixelFormat.Format16bppGrayScale : System.Drawing.Imaging.PixelFormat.Format32bppRgb;
            var bitmap = new Bitmap(width, height, format);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(image.pixels, y * image.info.width * image.bytesPerPixel, data.Scan0 + y * data.Stride, width * image.bytesPerPixel);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }

    public ImageInfo info;
    private readonly int bytesPerPixel;
    private readonly byte[] pixels;

    public PXCMImage(int width, int height, PixelFormat format)
    {
        info = new ImageInfo { width = width, height = height, format = format };
        bytesPerPixel = format == PixelFormat.PIXEL_FORMAT_DEPTH_RAW ? 2 : 4;
        pixels = new byte[width * height * bytesPerPixel];
    }

    internal void SetPixel(int x, int y, uint value)
    {
        int offset = (y * info.width + x) * bytesPerPixel;
        for (int i = 0; i < bytesPerPixel; i++)
        {
            pixels[offset + i] = (byte)(value >> (8 * i));
        }
    }

    public pxcmStatus AcquireAccess(Access access, PixelFormat format, out ImageData data)
    {
        // Access succeeds only in the image's own pixel format, unlike the SDK, which converts the
        // pixels to the requested format.
        data = format == info.format ? new ImageData { image = this } : null;
        return data != null ? pxcmStatus.PXCM_STATUS_NO_ERROR : pxcmStatus.PXCM_STATUS_PARAM_UNSUPPORTED;
    }

    public pxcmStatus ReleaseAccess(ImageData data)
    {
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }
}
