/*
 * Defines four face-detection outcomes and a callback signature that receives a FaceInfo.
 */
namespace PostureMonitor
{
    public enum FaceDetectionStatus { NoFaceDetected, FaceDetected, OldFaceRecognized, NewFaceRegistered }
    public delegate void FaceDetectEvent(FaceInfo faceInfo);
}
