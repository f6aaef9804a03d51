/*
 * Runs face recognition on camera frames and turns the results into one-shot callbacks. For each
 * frame, AnalyzeFace reads only the first detected face from FaceData, recognizes it or registers
 * it, and returns a FaceInfo that the caller passes to FireFaceEvents. SetUserInteractive and
 * SetUserInBackground arm registration of the next unknown face and store the handlers, which are
 * cleared as soon as they fire or are cancelled. Initialize loads the saved recognition database
 * from application data, and each new registration writes it back. FaceData must be assigned
 * before AnalyzeFace is called.
 */
using System;
using System.Drawing;
using PostureMonitor.Util;
using System.IO;

namespace PostureMonitor
{
	class FaceRecognition : BindableBase
	{
		public static readonly FaceRecognition Instance = new FaceRecognition();

		public PXCMFaceData FaceData;
		public event FaceDetectEvent OnFaceRecognized;
		public event Action OnNoFaceRecognized;
		public event FaceDetectEvent OnFaceRegistered;
		private bool registerNextFace = false;
		private FaceInfo LastFaceInfo;
		public int? LastFaceId
		{
			get { return (LastFaceInfo?.faceId); }
		}
		public bool IsFaceDetected {
			// A result older than 500 ms counts as no detection.
			get { return (LastFaceInfo != null && LastFaceInfo.IsFaceDetected && LastFaceInfo.Age < CURRENT_INFO_MAX_AGE); }
		}

		private DateTime lastFaceStartTime = DateTime.Now;
		public TimeSpan LastFaceDuration {
			get { return DateTime.Now - lastFaceStartTime; }
		}

        private Bitmap lastFacePicture = null;
        public Bitmap LastFacePicture
		{
			get { return lastFacePicture; }
		}
		private readonly TimeSpan CURRENT_INFO_MAX_AGE = TimeSpan.FromMilliseconds(500);

        protected string FaceDbPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PostureMonitor\\PostureMonitorFaces.bin"); }
        }

        public void Initialize(PXCMFaceConfiguration.RecognitionConfiguration recognitionConfig) {
			var recognitionStorageDesc = new PXCMFaceConfiguration.RecognitionConfiguration.RecognitionStorageDesc();
			recognitionStorageDesc.maxUsers = 256;
			recognitionConfig.CreateStorage("PostureMonitorFaces", out recognitionStorageDesc);
			recognitionConfig.UseStorage("PostureMonitorFaces");
			recognitionConfig.SetRegistrationMode(PXCMFaceConfiguration.RecognitionConfiguration.RecognitionRegistrationMode.REGISTRATION_MODE_CONTINUOUS);
            recognitionConfig.SetAccuracyThreshold(40);
            // The saved file, if present, is applied before Enable, so faces registered in earlier
            // sessions can be recognized.
            LoadDatabaseFromFile(recognitionConfig);
			recognitionConfig.Enable();
        }

		public FaceInfo AnalyzeFace(PXCMCapture.Sample sample) {
			FaceInfo fi = new FaceInfo();
			FaceData.Update();
			if (FaceData.QueryNumberOfDetectedFaces() > 0) {
				fi.faceDetectionStatus = FaceDetectionStatus.FaceDetected;
				PXCMFaceData.Face face = FaceData.QueryFaceByIndex(0);
				// Read before PerformFaceRecognition, which clears the flag, so the face picture
				// is still captured on the frame that consumed the request.
				bool currentFaceRegistered = registerNextFace;
				PerformFaceRecognition(face.QueryRecognition(), fi);

				var faceDetection = face.QueryDetection();
				PXCMRectI32 faceRectI;
				if (faceDetection.QueryBoundingRect(out faceRectI)) {
					var imgInfo = sample.color.info;
					// The rectangle is translated from the color image size to a 640×480 frame,
					// and CaptureFaceImage maps it back to the bitmap size.
					fi.faceRect = new Rectangle(faceRectI.x, faceRectI.y, faceRectI.w, faceRectI.h).Translate(imgInfo.width, imgInfo.height, 640, 480);

					if (currentFaceRegistered) {
						CaptureFaceImage(sample, fi);
					}
				}
				// The out parameter may have been written even on failure, so it is reset to NaN.
				if (!faceDetection.QueryFaceAverageDepth(out fi.faceAvgDepth)) {
					fi.faceAvgDepth = float.NaN;
				}
			}
			// Compared with the previous frame's id. Example: 3 before and null now sets
			// faceChanged and restarts LastFaceDuration. A pending background handler is dropped
			// unless this frame registered a new face.
			if (fi.faceId != LastFaceId) {
				lastFaceStartTime = fi.timestamp;
				fi.faceChanged = true;
				if (fi.faceDetectionStatus != FaceDetectionStatus.NewFaceRegistered) {
					OnFaceRegistered = null;
				}
			}
			LastFaceInfo = fi;
			return fi;
		}

		public void SetUserInteractive(FaceDetectEvent faceRecognizedHandler, Action noFaceRecognizedHandler) {
			this.OnFaceRecognized = faceRecognizedHandler;
			this.OnNoFaceRecognized = noFaceRecognizedHandler;
			registerNextFace = true;
		}

		public void SetUserInBackground(FaceDetectEvent faceRegisteredHandler) {
			this.OnFaceRegistered = faceRegisteredHandler;
			registerNextFace = true;
		}

        private Bitmap CaptureFaceImage(PXCMCapture.Sample sample, FaceInfo fi) {
			PXCMImage img = sample.color;
			PXCMImage.ImageData imgData;
			// When there is no color image or access fails, null is returned and lastFacePicture
			// keeps its old value.
			if (img != null && img.AcquireAccess(PXCMImage.Access.ACCESS_READ, PXCMImage.PixelFormat.PIXEL_FORMAT_RGB32, out imgData) == pxcmStatus.PXCM_STATUS_NO_ERROR) {
				Bitmap faceImage = imgData.ToBitmap(0, img.info.width, img.info.height);
				img.ReleaseAccess(imgData);
				// The face rectangle is mapped back from 640×480 to the real bitmap size before
				// cropping.
				var clonedFaceRect = fi.faceRect.Clone().Translate(640, 480, faceImage.Width, faceImage.Height);
				var faceImageClone = faceImage.Clone(clonedFaceRect, faceImage.PixelFormat);
				faceImage.Dispose();
				this.lastFacePicture = faceImageClone;
                return faceImageClone;
			} else {
                return null;
			}
		}

		private void PerformFaceRecognition(PXCMFaceData.RecognitionData rdata, FaceInfo fi) {
			// A face that is already known cancels any pending registration and background
			// handler.
			if (rdata.IsRegistered()) {
				OnFaceRegistered = null;
				registerNextFace = false;
				fi.faceId = rdata.QueryUserID();
				fi.faceDetectionStatus = FaceDetectionStatus.OldFaceRecognized;
			} else if (registerNextFace) {
				// Success is an id above 0. Otherwise the flag stays set so the next frame tries
				// again, while the status remains FaceDetected.
				fi.faceId = rdata.RegisterUser();
				if (fi.faceId > 0) {
					registerNextFace = false;
					fi.faceDetectionStatus = FaceDetectionStatus.NewFaceRegistered;
                    // The full database buffer is written after every new registration.
                    SaveDatabaseToFile(FaceData.QueryRecognitionModule());
				}
			} else {
				fi.faceId = null;
			}
		}

		/// <summary>
		/// Expects the FaceInfo that AnalyzeFace just returned. Whichever interactive handler
		/// fires, both are cleared together, so the pair fires at most once.
		/// </summary>
		public void FireFaceEvents(FaceInfo fi) {
			if (fi.faceChanged) {
				NotifyPropertyChanged(nameof(this.LastFaceId));
			}
			if (fi.IsFaceRecognized && OnFaceRecognized != null) {
				OnFaceRegistered = null;
				var temp = OnFaceRecognized;
				OnFaceRecognized = null;
				OnNoFaceRecognized = null;
				temp?.Invoke(fi);
			}
			if (!fi.IsFaceRecognized && OnNoFaceRecognized != null) {
				var temp = OnNoFaceRecognized;
				OnFaceRecognized = null;
				OnNoFaceRecognized = null;
				temp?.Invoke();
			}

			// A background handler that survived AnalyzeFace and the branches above fires once
			// with this frame's info and is then cleared.
			var temp2 = OnFaceRegistered;
			OnFaceRegistered = null;
			temp2?.Invoke(fi);
		}

        private bool LoadDatabaseFromFile(PXCMFaceConfiguration.RecognitionConfiguration recognitionConfig)
        {
            if (File.Exists(FaceDbPath))
            {
                var bytes = File.ReadAllBytes(FaceDbPath);
                recognitionConfig.SetDatabaseBuffer(bytes);
                return true;
            }
            return false;
        }

        private void SaveDatabaseToFile(PXCMFaceData.RecognitionModuleData recognitionModuleData)
        {
            // The buffer is sized from the module, and the file is overwritten whole.
            var bytes = new byte[recognitionModuleData.QueryDatabaseSize()];
            recognitionModuleData.QueryDatabaseBuffer(bytes);
            File.WriteAllBytes(FaceDbPath, bytes);
        }

        private void DeleteDatabaseFile()
        {
            if (File.Exists(FaceDbPath)) {
                File.Delete(FaceDbPath);
            }
        }
	}
}
