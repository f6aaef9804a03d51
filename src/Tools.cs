using System;
using System.Collections.Generic;
using System.Drawing;
using AForge.Imaging;

namespace PostureMonitor
{
    static class Tools
    {
        /// <summary>
        /// The mean of the 16-bit pixels inside rect (clipped to the image) that are at least
        /// minValue; NaN when there are none.
        /// </summary>
        public static unsafe double Mean(UnmanagedImage image, Rectangle rect, int minValue)
        {
            rect.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            double sum = 0;
            int count = 0;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                ushort* row = (ushort*)((byte*)image.ImageData + y * image.Stride);
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    if (row[x] >= minValue)
                    {
                        sum += row[x];
                        count++;
                    }
                }
            }
            return count == 0 ? double.NaN : sum / count;
        }

        /// <summary>
        /// On an 8-bit image, the bounding rectangle of the region connected to the centre of
        /// faceRect whose values stay within tolerance of the value there; empty for an empty
        /// faceRect.
        /// </summary>
        public static unsafe Rectangle FindBlobRect(UnmanagedImage image, Rectangle faceRect, int tolerance)
        {
            if (faceRect.IsEmpty) return Rectangle.Empty;
            int width = image.Width, height = image.Height;
            int startX = faceRect.Left + faceRect.Width / 2, startY = faceRect.Top + faceRect.Height / 2;
            if (startX < 0 || startX >= width || startY < 0 || startY >= height) return Rectangle.Empty;

            byte* pixels = (byte*)image.ImageData;
            int level = pixels[startY * image.Stride + startX];
            var visited = new bool[width * height];
            var queue = new Queue<Point>();
            queue.Enqueue(new Point(startX, startY));
            visited[startY * width + startX] = true;
            int left = startX, right = startX, top = startY, bottom = startY;
            while (queue.Count > 0)
            {
                Point p = queue.Dequeue();
                left = Math.Min(left, p.X);
                right = Math.Max(right, p.X);
                top = Math.Min(top, p.Y);
                bottom = Math.Max(bottom, p.Y);
                foreach (Point n in new[] { new Point(p.X - 1, p.Y), new Point(p.X + 1, p.Y), new Point(p.X, p.Y - 1), new Point(p.X, p.Y + 1) })
                {
                    if (n.X < 0 || n.X >= width || n.Y < 0 || n.Y >= height || visited[n.Y * width + n.X]) continue;
                    if (Math.Abs(pixels[n.Y * image.Stride + n.X] - level) > tolerance) continue;
                    visited[n.Y * width + n.X] = true;
                    queue.Enqueue(n);
                }
            }
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
    }
}
