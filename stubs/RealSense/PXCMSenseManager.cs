// Stand-in for the depth camera's SDK (a device; not served by NuGet): a plain camera that films
// PXCMScene, with the members CameraPipeline and FaceRecognition call.
using System;
using System.Threading;

public enum pxcmStatus
{
    PXCM_STATUS_NO_ERROR = 0,
    PXCM_STATUS_PARAM_UNSUPPORTED = -102,
    PXCM_STATUS_PROCESS_FAILED = -501,
    PXCM_STATUS_EXEC_ABORTED = -502,
}

public class PXCMBase : IDisposable
{
    public virtual void Dispose() { }
}

public struct PXCMRectI32
{
    public int x, y, w, h;
}

/// <summary>What stands in front of the camera: an empty room unless a test puts a face in it.</summary>
public static class PXCMScene
{
    /// <summary>Raw depth (millimetres) of the room behind the user.</summary>
    public static ushort RoomDepth = 2000;
    /// <summary>The face in view, in colour image coordinates; null when nobody is there.</summary>
    public static PXCMRectI32? FaceRect;
    public static float FaceAverageDepth = float.NaN;
    /// <summary>Whose face it is: the id recognition knows it by once registered, 0 for a stranger.</summary>
    public static int FaceRecognitionId;

    /// <summary>One 640x480 colour and raw depth sample of the scene as it is now.</summary>
    public static PXCMCapture.Sample Capture()
    {
        var sample = new PXCMCapture.Sample
        {
            color = new PXCMImage(640, 480, PXCMImage.PixelFormat.PIXEL_FORMAT_RGB32),
            depth = new PXCMImage(640, 480, PXCMImage.PixelFormat.PIXEL_FORMAT_DEPTH_RAW)
        };
        PXCMRectI32? face = FaceRect;
        for (int y = 0; y < 480; y++)
        {
            for (int x = 0; x < 640; x++)
            {
                bool inFace = face.HasValue && x >= face.Value.x && x < face.Value.x + face.Value.w && y >= face.Value.y && y < face.Value.y + face.Value.h;
                sample.color.SetPixel(x, y, inFace ? 0xD0A080u : 0x808080u);
                sample.depth.SetPixel(x, y, inFace && !float.IsNaN(FaceAverageDepth) ? (uint)FaceAverageDepth : RoomDepth);
            }
        }
        return sample;
    }
}

public class PXCMSenseManager : PXCMBase
{
    public delegate pxcmStatus OnConnectDelegate(PXCMCapture.Device device, bool connected);
    public delegate void OnStatusDelegate(int mid, pxcmStatus sts);
    public delegate pxcmStatus OnModuleProcessedFrameDelegate(int mid, PXCMBase module, PXCMCapture.Sample sample);

    public class Handler
    {
        public OnConnectDelegate onConnect;
        public OnStatusDelegate onStatus;
        public OnModuleProcessedFrameDelegate onModuleProcessedFrame;
    }

    public readonly PXCMCaptureManager captureManager = new PXCMCaptureManager();
    private PXCMFaceModule faceModule;
    private Handler handler;
    private bool connected;
    private Thread streamThread;

    public static PXCMSenseManager CreateInstance()
    {
        return new PXCMSenseManager();
    }

    public pxcmStatus EnableStream(PXCMCapture.StreamType type, int width, int height, float fps)
    {
        return width == 640 && height == 480 ? pxcmStatus.PXCM_STATUS_NO_ERROR : pxcmStatus.PXCM_STATUS_PARAM_UNSUPPORTED;
    }

    public pxcmStatus EnableFace()
    {
        faceModule = new PXCMFaceModule();
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public PXCMFaceModule QueryFace()
    {
        return faceModule;
    }

    public pxcmStatus Init(Handler handler)
    {
        this.handler = handler;
        connected = true;
        handler?.onConnect?.Invoke(captureManager.device, true);
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public bool IsConnected()
    {
        return connected;
    }

    /// <summary>Delivers a sample about 30 times a second on its own thread until the streams close.</summary>
    public pxcmStatus StreamFrames(bool blocking)
    {
        captureManager.streaming = true;
        streamThread = new Thread(() =>
        {
            while (captureManager.streaming)
            {
                if (handler?.onModuleProcessedFrame?.Invoke(0, faceModule, PXCMScene.Capture()) == pxcmStatus.PXCM_STATUS_EXEC_ABORTED)
                {
                    captureManager.streaming = false;
                }
                Thread.Sleep(33);
            }
        }) { IsBackground = true };
        streamThread.Start();
        if (blocking) streamThread.Join();
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public void Close()
    {
        captureManager.streaming = false;
        connected = false;
        if (streamThread != null && streamThread != Thread.CurrentThread) streamThread.Join();
    }
}

public class PXCMCaptureManager
{
    public readonly PXCMCapture.Device device = new PXCMCapture.Device();
    internal volatile bool streaming;

    public void CloseStreams()
    {
        streaming = false;
    }
}

public class PXCMCapture : PXCMBase
{
    public enum StreamType { STREAM_TYPE_COLOR, STREAM_TYPE_DEPTH }

    public class Sample
    {
        public PXCMImage color;
        public PXCMImage depth;
    }

    /// <summary>Takes its settings; its depth unit is a millimetre and 0 marks no reading.</summary>
    public class Device : PXCMBase
    {
        public enum MirrorMode { MIRROR_MODE_HORIZONTAL }
        public enum IVCAMAccuracy { IVCAM_ACCURACY_MEDIAN }

        public pxcmStatus SetDeviceAllowProfileChange(bool value) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public pxcmStatus SetMirrorMode(MirrorMode mode) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public pxcmStatus SetDepthConfidenceThreshold(ushort threshold) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public pxcmStatus SetIVCAMFilterOption(int value) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public pxcmStatus SetIVCAMAccuracy(IVCAMAccuracy accuracy) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public pxcmStatus SetIVCAMMotionRangeTradeOff(int value) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public pxcmStatus SetIVCAMLaserPower(int value) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public ushort QueryDepthLowConfidenceValue() { return 0; }
        /// <summary>In micrometres.</summary>
        public float QueryDepthUnit() { return 1000f; }
    }
}
