// Stand-in for the depth camera SDK's face module (see PXCMSenseManager.cs): it reports the face
// of PXCMScene and recognises it against a database of registered ids.
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The ids a face module has registered, shared by its configuration and its output.</summary>
internal class PXCMRecognitionDatabase
{
    internal readonly List<int> ids = new List<int>();
}

public class PXCMFaceModule : PXCMBase
{
    private readonly PXCMRecognitionDatabase database = new PXCMRecognitionDatabase();

    public PXCMFaceConfiguration CreateActiveConfiguration()
    {
        return new PXCMFaceConfiguration(database);
    }

    public PXCMFaceData CreateOutput()
    {
        return new PXCMFaceData(database);
    }
}

public class PXCMFaceConfiguration : PXCMBase
{
    public enum TrackingModeType { FACE_MODE_COLOR_PLUS_DEPTH }
    public enum SmoothingLevelType { SMOOTHING_MEDIUM }
    public enum TrackingStrategyType { STRATEGY_CLOSEST_TO_FARTHEST }

    public class DetectionConfiguration
    {
        public bool isEnabled;
        public int maxTrackedFaces;
        public SmoothingLevelType smoothingLevel;
    }

    public class RecognitionConfiguration
    {
        public enum RecognitionRegistrationMode { REGISTRATION_MODE_CONTINUOUS }

        public class RecognitionStorageDesc
        {
            public int maxUsers;
        }

        private readonly PXCMRecognitionDatabase database;

        internal RecognitionConfiguration(PXCMRecognitionDatabase database)
        {
            this.database = database;
        }

        public pxcmStatus CreateStorage(string storageName, out RecognitionStorageDesc storage)
        {
            storage = new RecognitionStorageDesc { maxUsers = 256 };
            return pxcmStatus.PXCM_STATUS_NO_ERROR;
        }

        public pxcmStatus UseStorage(string storageName) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public void SetRegistrationMode(RecognitionRegistrationMode mode) { }
        /// <summary>
        /// The threshold is ignored, unlike the SDK, where it sets how closely a face must match
        /// before it is recognised.
        /// </summary>
        public pxcmStatus SetAccuracyThreshold(float threshold) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
        public void Enable() { }

        /// <summary>Replaces the registered ids with those of a buffer from QueryDatabaseBuffer.</summary>
        public pxcmStatus SetDatabaseBuffer(byte[] buffer)
        {
            // Here the buffer holds only the registered ids as 4-byte integers, while the SDK's
            // database buffer holds its stored face recognition data.
            database.ids.Clear();
            for (int i = 0; i + 4 <= buffer.Length; i += 4)
            {
                database.ids.Add(BitConverter.ToInt32(buffer, i));
            }
            return pxcmStatus.PXCM_STATUS_NO_ERROR;
        }
    }

    public readonly DetectionConfiguration detection = new DetectionConfiguration();
    public TrackingStrategyType strategy;
    private readonly RecognitionConfiguration recognition;

    internal PXCMFaceConfiguration(PXCMRecognitionDatabase database)
    {
        recognition = new RecognitionConfiguration(database);
    }

    public pxcmStatus SetTrackingMode(TrackingModeType mode) { return pxcmStatus.PXCM_STATUS_NO_ERROR; }

    public RecognitionConfiguration QueryRecognition()
    {
        return recognition;
    }

    public pxcmStatus ApplyChanges() { return pxcmStatus.PXCM_STATUS_NO_ERROR; }
}

public class PXCMFaceData : PXCMBase
{
    public class DetectionData
    {
        internal PXCMRectI32 rect;
        internal float averageDepth;

        public bool QueryBoundingRect(out PXCMRectI32 outRect)
        {
            outRect = rect;
            return true;
        }

        public bool QueryFaceAverageDepth(out float outDepth)
        {
            outDepth = averageDepth;
            return !float.IsNaN(averageDepth);
        }
    }

    public class RecognitionData
    {
        internal PXCMRecognitionDatabase database;

        public bool IsRegistered()
        {
            return database.ids.Contains(PXCMScene.FaceRecognitionId);
        }

        public int QueryUserID()
        {
            return IsRegistered() ? PXCMScene.FaceRecognitionId : -1;
        }

        /// <summary>Registers the face in view under the next free id.</summary>
        public int RegisterUser()
        {
            int id = database.ids.DefaultIfEmpty(99).Max() + 1;
            database.ids.Add(id);
            PXCMScene.FaceRecognitionId = id;
            return id;
        }
    }

    public class Face
    {
        internal DetectionData detection;
        internal RecognitionData recognition;

        public DetectionData QueryDetection() { return detection; }
        public RecognitionData QueryRecognition() { return recognition; }
    }

    public class RecognitionModuleData
    {
        internal PXCMRecognitionDatabase database;

        public int QueryDatabaseSize()
        {
            return database.ids.Count * 4;
        }

        public bool QueryDatabaseBuffer(byte[] buffer)
        {
            for (int i = 0; i < database.ids.Count; i++)
            {
                BitConverter.GetBytes(database.ids[i]).CopyTo(buffer, i * 4);
            }
            return true;
        }
    }

    private readonly PXCMRecognitionDatabase database;
    private Face face;

    internal PXCMFaceData(PXCMRecognitionDatabase database)
    {
        this.database = database;
    }

    /// <summary>Takes the face of the scene as it is now.</summary>
    public pxcmStatus Update()
    {
        PXCMRectI32? rect = PXCMScene.FaceRect;
        face = rect == null ? null : new Face
        {
            detection = new DetectionData { rect = rect.Value, averageDepth = PXCMScene.FaceAverageDepth },
            recognition = new RecognitionData { database = database }
        };
        return pxcmStatus.PXCM_STATUS_NO_ERROR;
    }

    public int QueryNumberOfDetectedFaces()
    {
        return face == null ? 0 : 1;
    }

    public Face QueryFaceByIndex(int index)
    {
        // The index is ignored, so any index gives the single face or null, unlike the SDK, which
        // returns the detected face at that index.
        return face;
    }

    public RecognitionModuleData QueryRecognitionModule()
    {
        return new RecognitionModuleData { database = database };
    }
}
