/*
 * Runs a RealSense camera session that delivers face-tracked depth frames to subscribers as 8-bit
 * 640x480 bitmaps, each with a rectangle around the user and the face depth in millimetres.
 * Start() builds the sense manager under senseManagerSync, and Stop() tears it down under the same
 * lock. The SDK then calls OnModuleProcessedFrame on its own thread for each processed sample.
 * That callback drops frames to about 10 fps, remaps raw depth so the band around the face gets
 * most of the output range, and finds the blob around the face. It then raises OnCameraFrameEvent
 * before FaceRecognition fires its own face events.
 */
using System;
using System.Windows;
using AForge.Imaging;
using AForge.Imaging.Filters;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using PostureMonitor.Properties;

namespace PostureMonitor
{
    internal class CameraPipeline : BindableBase
    {
        /// <summary>
        /// Single shared instance; the private constructor prevents others.
        /// </summary>
        public static readonly CameraPipeline Instance = new CameraPipeline();

        #region Fields

        private readonly ApplicationManager applicationManager = ApplicationManager.Instance;
        private readonly FaceRecognition faceRecognition = FaceRecognition.Instance;

        /// <summary>
        /// Null while stopped. The frame callback reads it under senseManagerSync to detect
        /// shutdown, and Stop() clears it first so that check sees null.
        /// </summary>
        private PXCMSenseManager senseManager;
        private readonly object senseManagerSync = new object();

        private PXCMFaceData FaceData;
        /// <summary>
        /// Multiplying a raw depth value by this factor gives millimetres; the depth thresholds
        /// divide by it to convert millimetres back to raw units.
        /// </summary>
        private float rawDepthUnitMilimeters = 0; // Will be set in Start().
        /// <summary>
        /// Raw value the device writes for pixels it could not measure reliably; these pixels are
        /// blacked out in each frame.
        /// </summary>
        private ushort depthLowConfidenceValue = 0; // Will be set in Start().

        private readonly Grayscale grayscaleFilter = new Grayscale(0.35, 0.3, 0.35);
        /// <summary>
        /// Depth frames of any other size are scaled to 640x480, the size the streams are requested
        /// at, so later rectangles share one coordinate space.
        /// </summary>
        private BaseResizeFilter resizeFilter = new ResizeNearestNeighbor(640, 480);

        /// <summary>
        /// Tick count of the last frame that was processed; compared against
        /// MIN_TICKS_BETWEEN_FRAMES to drop frames.
        /// </summary>
        long lastFrameTime = 0;
        readonly long MIN_TICKS_BETWEEN_FRAMES = TimeSpan.FromMilliseconds(100).Ticks; // 10 fps

        #endregion

        #region Events

        public event CameraFrameEvent OnCameraFrameEvent;

        #endregion

        private PXCMSenseManager.Handler handler;

        /// <summary>
        /// The handler is built once and reused by every Start(), so callbacks stay bound to this
        /// instance.
        /// </summary>
        private CameraPipeline()
        {
            handler = new PXCMSenseManager.Handler()
            {
                onConnect = OnConnect,
                onStatus = OnStatus,
                onModuleProcessedFrame = OnModuleProcessedFrame
            };
        }

        /// <summary>
        /// False whenever no manager exists, including after Stop() clears the field.
        /// </summary>
        public bool IsActive => senseManager?.IsConnected() ?? false;

        /// <summary>
        /// Runs on both connect and disconnect, so IsActive bindings refresh either way; profile
        /// changes are allowed only on connect.
        /// </summary>
        private pxcmStatus OnConnect(PXCMCapture.Device device, bool connected)
        {
            if (connected)
            {
                device.SetDeviceAllowProfileChange(true);
            }

            NotifyPropertyChanged(nameof(IsActive));

            return pxcmStatus.PXCM_STATUS_NO_ERROR;
        }

        /// <summary>
        /// An aborted status from any module ends the whole session.
        /// </summary>
        private void OnStatus(int mid, pxcmStatus status)
        {
            if (status == pxcmStatus.PXCM_STATUS_EXEC_ABORTED)
            {
                Stop();
            }
        }

        /// <summary>
        /// Processes one sample. A camera delivering 30 fps yields frames about 33 ms apart, so
        /// only frames more than 100 ms after the last accepted one pass, roughly one in three or
        /// four. Returning EXEC_ABORTED asks the SDK to end the stream, while NO_ERROR keeps it
        /// running.
        /// </summary>
        private pxcmStatus OnModuleProcessedFrame(int mid, PXCMBase module, PXCMCapture.Sample sample)
        {
            if (OnCameraFrameEvent == null) return pxcmStatus.PXCM_STATUS_NO_ERROR; // Nothing wants frames

            // Limit framerate
            long ticksNow = DateTime.Now.Ticks;
            if (ticksNow - lastFrameTime > MIN_TICKS_BETWEEN_FRAMES)
            {
                lastFrameTime = ticksNow;
            }
            else return pxcmStatus.PXCM_STATUS_NO_ERROR;

            // TryEnter does not block, so the frame is dropped while Start() or Stop() holds the
            // lock. On the returns before the try block the lock is released explicitly; after
            // that, the finally block releases it.
            if (!Monitor.TryEnter(senseManagerSync)) return pxcmStatus.PXCM_STATUS_NO_ERROR; // Stop() in progress

            if (senseManager == null) // Probably being shut down
            {
                Monitor.Exit(senseManagerSync);
                return pxcmStatus.PXCM_STATUS_NO_ERROR;
            }

            // A disabled application ends streaming from inside the callback instead of waiting
            // for Stop().
            if (applicationManager.IsDisabled) // Stop stream
            {
                Monitor.Exit(senseManagerSync);
                return pxcmStatus.PXCM_STATUS_EXEC_ABORTED;
            }

            try
            {
                FaceInfo faceInfo = faceRecognition.AnalyzeFace(sample);

                PXCMImage depthImage = sample.depth;

                PXCMImage.ImageData depthData;

                Bitmap bmp;
                Rectangle rect;

                // Frames without depth, or whose raw depth buffer cannot be read, produce no
                // event. The method still returns success for them.
                if (depthImage != null && depthImage.AcquireAccess(
                    PXCMImage.Access.ACCESS_READ,
                    PXCMImage.PixelFormat.PIXEL_FORMAT_DEPTH_RAW,
                    out depthData
                ) == pxcmStatus.PXCM_STATUS_NO_ERROR)
                {
                    // Convert the depth image to a bitmap the size of the image
                    Bitmap bmpOriginal = depthData.ToBitmap(0, depthImage.info.width, depthImage.info.height);

                    // Release the acquired data
                    depthImage.ReleaseAccess(depthData);

                    bmp = bmpOriginal;
                    if (bmpOriginal.Height != 480 || bmpOriginal.Width != 640)
                    {
                        bmp = resizeFilter.Apply(bmpOriginal);
                        bmpOriginal.Dispose();
                    }

                    Rectangle bmpRect = new Rectangle(System.Drawing.Point.Empty, bmp.Size);

                    // Strengthen face in front (16 bit)
                    lock (bmp)
                    {
                        // The pixels are rewritten in place as 16-bit raw depth values, one ushort
                        // per pixel.
                        BitmapData bmpOriginalData = bmp.LockBits(bmpRect, ImageLockMode.ReadWrite, bmp.PixelFormat);
                        // Image is row-packed; the 'stride' measures the total number of bytes allocated in memory for each row of the image.
                        // The stride value can be smaller than, larger than, or exactly equal to the pixel width of the image.

                        float zRange = 500f; // in mm - consider user's body thickness
                        // When face tracking gave no depth, the depth is estimated from the mean
                        // raw value inside the face rectangle, converted to millimetres. With no
                        // rectangle, or no usable mean, it falls back to 600 mm. The band then
                        // widens to 900 mm, so zMin = 150 mm and zMax = 1050 mm, each divided by
                        // the unit factor.
                        if (float.IsNaN(faceInfo.faceAvgDepth))
                        {
                            if (faceInfo.faceRect != Rectangle.Empty)
                            {
                                faceInfo.faceAvgDepth = (float)Tools.Mean(new UnmanagedImage(bmpOriginalData), faceInfo.faceRect, 100) * rawDepthUnitMilimeters;
                            }
                            if (float.IsNaN(faceInfo.faceAvgDepth))
                            {
                                faceInfo.faceAvgDepth = 600; // in mm
                                zRange = 900; // ignore user's body thickness as we lost the user anyways
                            }
                        }

                        // The band is centred on the face and clamped to the 16-bit range. Example
                        // with a factor of 1 mm per raw unit, a face at 800 mm and zRange 500:
                        // zMin = 550 and zMax = 1050.
                        float zMin = Math.Max(0f, (faceInfo.faceAvgDepth - zRange / 2) / rawDepthUnitMilimeters); // in raw
                        float zMax = Math.Min(65535, (faceInfo.faceAvgDepth + zRange / 2) / rawDepthUnitMilimeters); // in raw
                        float[] X = { 0, zMin, zMax, 65535 }; // in raw
                        // The spline passes through (0,0), (zMin, 9830), (zMax, 55705) and (65535,
                        // 65535). Depths inside the face band therefore take up 70% of the output
                        // range, and nearer or farther depths are squeezed into 15% each.
                        float[] Y = { 0, 0.15f * 65535, 0.85f * 65535, 65535 }; // in raw

                        // Interpolating the corners and middle point of our cropping range, using a cubic spline
                        CubicSpline spline = new CubicSpline(X, Y);

                        int pixelSize = System.Drawing.Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
                        ushort origDepthVal = 0;

                        // The row address comes from Stride, not Width, because rows may be padded
                        // in memory.
                        for (int y = 0; y < bmpOriginalData.Height; ++y)
                        {
                            unsafe
                            {
                                // scan line in respect to pixel size
                                ushort* depthRow = (ushort*)((long)bmpOriginalData.Scan0 + y * bmpOriginalData.Stride);

                                for (int x = 0; x < bmpOriginalData.Width; x++)
                                {
                                    origDepthVal = depthRow[x];

                                    // ignore low-confidence areas (may be clipped due to cropping)
                                    if (origDepthVal == depthLowConfidenceValue)
                                    {
                                        origDepthVal = 0;
                                    }
                                    else
                                    {
                                        // fix inversed axis and crop front
                                        origDepthVal = (ushort)Math.Max(Math.Min(65535 - spline.Eval(origDepthVal), 65535), 0);
                                    }

                                    depthRow[x] = origDepthVal;
                                }
                            }
                        }

                        bmp.UnlockBits(bmpOriginalData);
                    }

                    // The 16-bit bitmap is released once converted. The 8-bit copy is not disposed
                    // here, because it goes to the event subscribers.
                    Bitmap bmpNew = AForge.Imaging.Image.Convert16bppTo8bpp(bmp);

                    bmp.Dispose();
                    bmp = null;

                    BitmapData data = bmpNew.LockBits(bmpRect, ImageLockMode.ReadOnly, bmpNew.PixelFormat);

                    // Find blob around face (but within safe depth range)
                    rect = Tools.FindBlobRect(new UnmanagedImage(data), faceInfo.faceRect, 30);

                    bmpNew.UnlockBits(data);

                    // Subscribers get the frame before FaceRecognition fires its face events for
                    // the same sample.
                    OnCameraFrameEvent?.Invoke(DateTime.Now, bmpNew, faceInfo.faceId, rect, faceInfo.faceAvgDepth);

                    faceRecognition.FireFaceEvents(faceInfo);
                }

                return pxcmStatus.PXCM_STATUS_NO_ERROR;
            }
            catch (SkipFrameException ex)
            {
                // Cannot process last frame, due to expired/invalidated sample
                Console.WriteLine($"{nameof(SkipFrameException)}: {ex.Message}\n{ex.InnerException}");
                // A skipped frame is dropped without an error status, which would stop the stream.
                return pxcmStatus.PXCM_STATUS_NO_ERROR;
            }
            catch (Exception ex)
            {
                // Runs on the SDK callback thread. OK keeps streaming and drops this frame; Cancel
                // calls Stop(). Stop() can lock senseManagerSync here because this thread already
                // holds it and Monitor locks are reentrant.
                if (MessageBox.Show($"{ex.Message}\n{ex.StackTrace}", "Error", MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.Cancel)
                {
                    Stop();
                    return pxcmStatus.PXCM_STATUS_EXEC_ABORTED; // Stop stream
                }
                return pxcmStatus.PXCM_STATUS_NO_ERROR; // Try again
            }
            finally
            {
                Monitor.Exit(senseManagerSync);
            }
        }

        /// <summary>
        /// Does nothing when the application is disabled or a manager already exists, so repeated
        /// calls are harmless. Any failed step throws after the catch below resets state.
        /// </summary>
        public void Start()
        {
            if (applicationManager.IsDisabled) return;

            lock (senseManagerSync)
            {
                if (senseManager != null) return;

                senseManager = PXCMSenseManager.CreateInstance();

                if (senseManager == null)
                {
                    throw new Exception("Intel RealSense redistributable is not installed.");
                }

                try
                {
                    // Enable all streams
                    // NOTE: All streams requested must be enabled, or no sample will be provided.
                    pxcmStatus sts = senseManager.EnableStream(PXCMCapture.StreamType.STREAM_TYPE_COLOR, 640, 480, 30);
                    // RealSense reports errors as negative status values; zero and positive
                    // warnings are accepted.
                    if (sts < pxcmStatus.PXCM_STATUS_NO_ERROR)
                    {
                        throw new Exception("Error initializing color stream: " + sts);
                    }

                    sts = senseManager.EnableStream(PXCMCapture.StreamType.STREAM_TYPE_DEPTH, 640, 480, 30);
                    if (sts < pxcmStatus.PXCM_STATUS_NO_ERROR)
                    {
                        throw new Exception("Error initializing depth stream: " + sts);
                    }

                    // Enable face tracking
                    sts = senseManager.EnableFace();
                    if (sts < pxcmStatus.PXCM_STATUS_NO_ERROR)
                    {
                        throw new Exception("Error enabling face tracking module: " + sts);
                    }

                    PXCMFaceModule faceModule = senseManager.QueryFace();

                    // One face is tracked with colour and depth. The recognition module is handed
                    // to FaceRecognition before ApplyChanges commits the configuration.
                    using (PXCMFaceConfiguration faceConfiguration = faceModule.CreateActiveConfiguration())
                    {
                        faceConfiguration.SetTrackingMode(PXCMFaceConfiguration.TrackingModeType.FACE_MODE_COLOR_PLUS_DEPTH);
                        faceConfiguration.detection.isEnabled = true;
                        faceConfiguration.detection.maxTrackedFaces = 1;
                        faceConfiguration.detection.smoothingLevel = PXCMFaceConfiguration.SmoothingLevelType.SMOOTHING_MEDIUM;
                        faceConfiguration.strategy = PXCMFaceConfiguration.TrackingStrategyType.STRATEGY_CLOSEST_TO_FARTHEST;

                        faceRecognition.Initialize(faceConfiguration.QueryRecognition());

                        sts = faceConfiguration.ApplyChanges();
                        if (sts < pxcmStatus.PXCM_STATUS_NO_ERROR)
                            throw new Exception("Error setting face tracking module configuration: " + sts);
                    }

                    // Set the handler before initialization to avoid missing the first processed sample
                    sts = senseManager.Init(handler);

                    if (sts < pxcmStatus.PXCM_STATUS_NO_ERROR)
                    {
                        throw new Exception($"Error initializing RealSense: {sts}\nPlease check your camera connection.");
                    }

                    // Set device options
                    PXCMCapture.Device device = senseManager.captureManager.device;
                    // Depth characteristics can be queried only after Init has bound a device.
                    // They must be set before frames arrive, because the callback divides by
                    // rawDepthUnitMilimeters.
                    device.SetMirrorMode(PXCMCapture.Device.MirrorMode.MIRROR_MODE_HORIZONTAL);

                    depthLowConfidenceValue = device.QueryDepthLowConfidenceValue();
                    rawDepthUnitMilimeters = device.QueryDepthUnit() / 1000f; // * value = milimeters

                    // Streaming runs without blocking this call; samples arrive through the
                    // handler.
                    sts = senseManager.StreamFrames(false);
                    if (sts < pxcmStatus.PXCM_STATUS_NO_ERROR)
                    {
                        throw new Exception("Error starting posture tracking stream: " + sts);
                    }

                    // The face output is shared with FaceRecognition and disposed in Stop(). The
                    // module wrapper is released once the output exists.
                    FaceData = faceModule.CreateOutput();
                    faceRecognition.FaceData = FaceData;

                    faceModule?.Dispose();

                    if (FaceData == null)
                    {
                        throw new Exception("Error creating face data object.");
                    }

                    // Set global device options
                    device.SetDepthConfidenceThreshold(100);
                    device.SetIVCAMFilterOption(7);
                    device.SetIVCAMAccuracy(PXCMCapture.Device.IVCAMAccuracy.IVCAM_ACCURACY_MEDIAN);
                    device.SetIVCAMMotionRangeTradeOff(10); // 0 - 100
                    device.SetIVCAMLaserPower(12); // 0 - 16
                }
                catch
                {
                    // A manager that failed to start is closed and cleared, so the next Start() tries again.
                    Stop();
                    throw;
                }
            }
        }

        /// <summary>
        /// Clears the field before closing anything, so a callback that gets the lock afterwards
        /// sees null and returns. Errors during shutdown are shown to the user and not rethrown, so
        /// the catch in Start() still rethrows its original error.
        /// </summary>
        public void Stop()
        {
            if (senseManager == null) return;
            try
            {
                lock (senseManagerSync)
                {
                    // Extend method runtime with local copy of SenseManager
                    PXCMSenseManager senseManagerCopy = senseManager;

                    if (senseManagerCopy == null) return;
                    senseManager = null;

                    if (senseManagerCopy.IsConnected())
                    {
                        senseManagerCopy.captureManager.CloseStreams();
                    }

                    NotifyPropertyChanged(nameof(IsActive));

                    FaceData?.Dispose();
                    senseManagerCopy.Close();
                    senseManagerCopy.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{ex.Message}\n{ex.StackTrace}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
