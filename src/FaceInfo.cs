/*
 * Snapshot of one face-analysis result, stamped at creation so that Age shows how stale it is;
 * FaceRecognition.AnalyzeFace fills its fields.
 */
using System;
using System.Drawing;

namespace PostureMonitor
{
	public class FaceInfo {
		public DateTime timestamp = DateTime.Now;
		public TimeSpan Age {
			get { return DateTime.Now - timestamp; }
		}

		public Rectangle faceRect;
		public int? faceId = null;
		public bool IsFaceDetected {
			get {
				// These checks depend on the order of the FaceDetectionStatus members, comparing
				// against FaceDetected and OldFaceRecognized as thresholds.
				return faceDetectionStatus >= FaceDetectionStatus.FaceDetected;
			}
		}
		public bool IsFaceRecognized {
			get {
				return faceDetectionStatus >= FaceDetectionStatus.OldFaceRecognized;
			}
		}

		public FaceDetectionStatus faceDetectionStatus = FaceDetectionStatus.NoFaceDetected;
		public bool faceChanged = false;
		public float faceAvgDepth = float.NaN;
	}
}
