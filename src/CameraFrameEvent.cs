/*
 * Callback signature delivering a timestamped depth bitmap, an optional face id, the face
 * rectangle and its average depth.
 */
using System;
using System.Drawing;

namespace PostureMonitor
{
    public delegate void CameraFrameEvent(DateTime timestamp, Bitmap depthBitmap, int? faceId, Rectangle faceRect, float faceAvgDepth);
}
