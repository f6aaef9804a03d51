using System;
using System.Drawing;

namespace PostureMonitor
{
    /// <summary>
    /// Rates each depth frame's posture for the user whose face it shows, against that user's
    /// calibration.
    /// </summary>
    class PostureAnalyzer
    {
        public static readonly PostureAnalyzer Instance = new PostureAnalyzer();

        private readonly UserManager userManager = UserManager.Instance;

        /// <summary>How long a face may be seen without a valid body before detection counts as bad.</summary>
        private static readonly TimeSpan BAD_DETECTION_DELAY = TimeSpan.FromSeconds(5);
        /// <summary>The last frame that passed the sanity check or showed no face.</summary>
        private DateTime lastGoodDetectionTime = DateTime.Now;

        public event PostureAnalyzedEvent OnPostureAnalyzedEvent;

        public ProcessingFrame LastProcessingFrame { get; private set; }

        public bool LastBodyValid => LastProcessingFrame?.sanityCheckPassed ?? false;

        public double PostureQuality => LastProcessingFrame?.postureQuality ?? double.NaN;

        /// <summary>
        /// True while frames arrive and none has passed the sanity check with a face in view for a
        /// few seconds.
        /// </summary>
        public bool IsBadDetection => LastProcessingFrame != null && DateTime.Now - LastProcessingFrame.timestamp < BAD_DETECTION_DELAY
            && LastProcessingFrame.timestamp - lastGoodDetectionTime > BAD_DETECTION_DELAY;

        public bool IsCalibrated => userManager.LastRecognizedUser?.Calibration != null;

        private PostureAnalyzer() { }

        /// <param name="blobRect">The body's blob around the face; empty when no face is seen.</param>
        public void AnalyzeBodyAndPosture(DateTime timestamp, Bitmap depthBitmap, int? faceId, Rectangle blobRect)
        {
            User user = userManager.SwitchUserByFaceId(faceId);
            var frame = new ProcessingFrame(timestamp, user?.Id, faceId, depthBitmap, blobRect, user?.Calibration);
            if (frame.sanityCheckPassed || blobRect.IsEmpty)
            {
                lastGoodDetectionTime = timestamp;
            }
            LastProcessingFrame = frame;
            OnPostureAnalyzedEvent?.Invoke(frame);
        }

        /// <summary>
        /// Keeps the frame's body as the user's calibrated posture and saves it; false for no user,
        /// no frame or a frame that fails the sanity check.
        /// </summary>
        public bool CalibrateUser(int? userId, ProcessingFrame frame)
        {
            User user = userManager.FindUserById(userId);
            if (user == null || frame == null || !frame.sanityCheckPassed) return false;
            user.Calibration = frame.body;
            Db.SaveUser(user);
            return true;
        }
    }
}
