using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PostureMonitor
{
    /// <summary>
    /// The body as a depth frame shows it; a user's calibration keeps the one later frames are
    /// rated against.
    /// </summary>
    public class BodyMeasure
    {
        /// <summary>The top of the head, in pixels from the top of the image.</summary>
        public int HeadTop;
        /// <summary>The width of the body's blob, in pixels.</summary>
        public int Width;
        /// <summary>How much nearer the head is than the body below it, in 8-bit depth levels.</summary>
        public double HeadLead;
    }

    /// <summary>
    /// One analysed depth frame: the body measured in the blob around the face and, when there is
    /// a calibration, its posture rated against it.
    /// </summary>
    public class ProcessingFrame
    {
        /// <summary>A smaller blob is no body.</summary>
        private const int MIN_BLOB_SIZE = 40;
        /// <summary>
        /// Levels from here up lie inside CameraPipeline's depth window around the face (its near
        /// edge maps to 15% of the range); lower ones are the room behind.
        /// </summary>
        private const int MIN_BODY_LEVEL = 40;
        /// <summary>Quality lost for each body width the head sinks below its calibrated height.</summary>
        private const double SINK_WEIGHT = 200;
        /// <summary>Quality lost for each depth level the head comes nearer than calibrated.</summary>
        private const double LEAD_WEIGHT = 2;

        public readonly DateTime timestamp;
        public readonly int? userId;
        public readonly int? faceId;
        /// <summary>Null when the sanity check fails.</summary>
        public readonly BodyMeasure body;
        public readonly bool sanityCheckPassed;
        /// <summary>0 to 100, 100 at the calibrated posture; NaN without a calibration or a body.</summary>
        public readonly double postureQuality = double.NaN;

        /// <param name="depthBitmap">8bpp depth image, brighter is nearer, 0 is no data.</param>
        /// <param name="blobRect">The body's blob around the face; empty when there is none.</param>
        public ProcessingFrame(DateTime timestamp, int? userId, int? faceId, Bitmap depthBitmap, Rectangle blobRect, BodyMeasure calibration)
        {
            this.timestamp = timestamp;
            this.userId = userId;
            this.faceId = faceId;
            body = Measure(depthBitmap, blobRect);
            sanityCheckPassed = body != null;
            if (sanityCheckPassed && calibration != null)
            {
                double sink = Math.Max(0, (body.HeadTop - calibration.HeadTop) / (double)calibration.Width);
                double lead = Math.Max(0, body.HeadLead - calibration.HeadLead);
                postureQuality = Math.Max(0, Math.Min(100, 100 - SINK_WEIGHT * sink - LEAD_WEIGHT * lead));
            }
        }

        /// <summary>
        /// Null for an empty or too small blob, one cut off at the top or the sides of the image,
        /// or no depth at the head.
        /// </summary>
        private static BodyMeasure Measure(Bitmap depthBitmap, Rectangle blob)
        {
            if (blob.Width < MIN_BLOB_SIZE || blob.Height < MIN_BLOB_SIZE) return null;
            if (blob.Top <= 0 || blob.Left <= 0 || blob.Right >= depthBitmap.Width) return null;

            BitmapData data = depthBitmap.LockBits(new Rectangle(Point.Empty, depthBitmap.Size), ImageLockMode.ReadOnly, depthBitmap.PixelFormat);
            var pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            depthBitmap.UnlockBits(data);

            int headBottom = blob.Top + blob.Height / 4;
            double head = MeanBodyLevel(pixels, data.Stride, blob.Left, blob.Right, blob.Top, headBottom);
            double below = MeanBodyLevel(pixels, data.Stride, blob.Left, blob.Right, headBottom, blob.Bottom);
            if (double.IsNaN(head) || double.IsNaN(below)) return null;
            return new BodyMeasure { HeadTop = blob.Top, Width = blob.Width, HeadLead = head - below };
        }

        private static double MeanBodyLevel(byte[] pixels, int stride, int left, int right, int top, int bottom)
        {
            double sum = 0;
            int count = 0;
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    byte level = pixels[y * stride + x];
                    if (level >= MIN_BODY_LEVEL)
                    {
                        sum += level;
                        count++;
                    }
                }
            }
            return count == 0 ? double.NaN : sum / count;
        }
    }
}
