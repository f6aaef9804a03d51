/*
 * Checks face registration and recognition, plus three image helpers. The first test drives
 * FaceRecognition.Instance as the camera pipeline does. StartCamera must run before any Frame, so
 * recognition is initialised and has face output. Each Frame then analyses a PXCMScene capture
 * whose face comes from the static fields the test sets. The restart step relies on the face
 * database file that the singleton writes into the TestAppData folder. The other tests build
 * UnmanagedImages over pinned arrays for Tools.Mean and Tools.FindBlobRect, and check CubicSpline
 * on CameraPipeline's depth points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using AForge.Imaging;
using Xunit;

namespace PostureMonitor.Tests
{
    public class FaceRecognitionTests
    {
        /// <summary>As CameraPipeline.Start sets up the face module and hands it to face recognition.</summary>
        private static void StartCamera(FaceRecognition faceRecognition)
        {
            PXCMSenseManager senseManager = PXCMSenseManager.CreateInstance();
            senseManager.EnableFace();
            PXCMFaceModule faceModule = senseManager.QueryFace();
            using (PXCMFaceConfiguration configuration = faceModule.CreateActiveConfiguration())
            {
                faceRecognition.Initialize(configuration.QueryRecognition());
            }
            // FaceData comes from the same module whose configuration went to Initialize, and
            // calling StartCamera again repeats both steps; that is the restart below.
            faceRecognition.FaceData = faceModule.CreateOutput();
        }

        private static FaceInfo Frame(FaceRecognition faceRecognition)
        {
            FaceInfo faceInfo = faceRecognition.AnalyzeFace(PXCMScene.Capture());
            faceRecognition.FireFaceEvents(faceInfo);
            return faceInfo;
        }

        [Fact]
        public void RegistersAnUnknownFaceAndRecognisesItAfterARestart()
        {
            // Reading Folder runs TestAppData's initialiser, so ApplicationData is redirected
            // before the face database is first used.
            _ = TestAppData.Folder;
            var faceRecognition = FaceRecognition.Instance;
            // Every capture shows this face until it is changed: the rect returns as faceRect, its
            // 80 by 100 size as LastFacePicture's, and the depth as faceAvgDepth.
            PXCMScene.FaceRect = new PXCMRectI32 { x = 280, y = 120, w = 80, h = 100 };
            PXCMScene.FaceAverageDepth = 600;
            PXCMScene.FaceRecognitionId = 0;
            StartCamera(faceRecognition);

            var prompted = new List<int?>();
            // The list ending with just the new id shows the background handler ran once, for the
            // registering frame.
            faceRecognition.SetUserInBackground(fi => prompted.Add(fi.faceId));
            FaceInfo registered = Frame(faceRecognition);
            Assert.Equal(FaceDetectionStatus.NewFaceRegistered, registered.faceDetectionStatus);
            Assert.NotNull(registered.faceId);
            Assert.Equal(new[] { registered.faceId }, prompted);
            Assert.Equal(new Size(80, 100), faceRecognition.LastFacePicture.Size);
            Assert.Equal(new Rectangle(280, 120, 80, 100), registered.faceRect);
            Assert.Equal(600, registered.faceAvgDepth);
            Assert.True(File.Exists(Path.Combine(TestAppData.Folder, "PostureMonitor\\PostureMonitorFaces.bin")));

            // A new start reads the face database file again.
            StartCamera(faceRecognition);
            int recognised = 0;
            faceRecognition.SetUserInteractive(fi => recognised++, () => { });
            FaceInfo known = Frame(faceRecognition);
            // This second frame leaves recognised at 1, so one interactive request is answered
            // only once.
            Frame(faceRecognition);
            Assert.Equal(FaceDetectionStatus.OldFaceRecognized, known.faceDetectionStatus);
            Assert.Equal(registered.faceId, known.faceId);
            Assert.Equal(1, recognised);

            // Nobody in view: the interactive request ends through its no-face handler.
            PXCMScene.FaceRect = null;
            int noFace = 0;
            faceRecognition.SetUserInteractive(fi => recognised++, () => noFace++);
            Assert.False(Frame(faceRecognition).IsFaceDetected);
            Assert.Equal(1, noFace);
            Assert.Equal(1, recognised);
        }

        /// <summary>An image over the pixels, pinned for the test's life.</summary>
        private static UnmanagedImage Image(Array pixels, int width, int height, PixelFormat format)
        {
            // Stride is bytes per row: the six ushorts are 12 bytes, and 12 over 2 rows gives 6,
            // which is three 16-bit pixels.
            var data = new BitmapData
            {
                Width = width,
                Height = height,
                Stride = Buffer.ByteLength(pixels) / height,
                PixelFormat = format,
                Scan0 = GCHandle.Alloc(pixels, GCHandleType.Pinned).AddrOfPinnedObject()
            };
            return new UnmanagedImage(data);
        }

        [Fact]
        public void MeanLeavesOutLowValuesAndClipsToTheImage()
        {
            ushort[] pixels = { 50, 500, 700, 0, 900, 1100 };
            UnmanagedImage image = Image(pixels, 3, 2, PixelFormat.Format16bppGrayScale);
            // Values under 100 are dropped, so 50 and 0 go and (500+700+900+1100)/4 = 800. The
            // second rect is clipped to pixels 900 and 1100, giving 1000. The third holds only 50
            // and 0, giving NaN. The fourth lies wholly outside, so it gives NaN even at threshold
            // 0.
            Assert.Equal(800, Tools.Mean(image, new Rectangle(0, 0, 3, 2), 100));
            Assert.Equal(1000, Tools.Mean(image, new Rectangle(1, 1, 10, 10), 100));
            Assert.True(double.IsNaN(Tools.Mean(image, new Rectangle(0, 0, 1, 2), 100)));
            Assert.True(double.IsNaN(Tools.Mean(image, new Rectangle(5, 5, 2, 2), 0)));
        }

        [Fact]
        public void FindBlobRectFindsTheBodyAroundTheFaceUpToADepthStep()
        {
            const int width = 40, height = 30;
            var pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bool head = x >= 15 && x < 25 && y >= 5 && y < 15;
                    bool body = x >= 10 && x < 30 && y >= 15;
                    // The chair behind the body is a depth step further away.
                    bool chair = x >= 30 && x < 35 && y >= 10;
                    // Head 130 to body 110 is a step of 20, under 30, so they join into 10..30 by
                    // 5..30. Body 110 to chair 70 is 40, so the chair stays out.
                    pixels[y * width + x] = (byte)(head ? 130 : body ? 110 : chair ? 70 : 20);
                }
            }
            UnmanagedImage image = Image(pixels, width, height, PixelFormat.Format8bppIndexed);
            Assert.Equal(Rectangle.FromLTRB(10, 5, 30, 30), Tools.FindBlobRect(image, new Rectangle(16, 6, 8, 8), 30));
            Assert.Equal(Rectangle.Empty, Tools.FindBlobRect(image, Rectangle.Empty, 30));
        }

        [Fact]
        public void CubicSplinePassesThroughThePipelinesPointsAndRisesBetweenThem()
        {
            // CameraPipeline's depth window for a face at 600 mm.
            float[] x = { 0, 350, 850, 65535 };
            float[] y = { 0, 0.15f * 65535, 0.85f * 65535, 65535 };
            var spline = new CubicSpline(x, y);
            for (int i = 0; i < x.Length; i++)
            {
                // Precision 1 compares to one decimal place.
                Assert.Equal(y[i], spline.Eval(x[i]), 1);
            }
            // The curve must rise strictly at every 10-unit step across the 350 to 850 window.
            for (float t = 350; t < 850; t += 10)
            {
                Assert.True(spline.Eval(t + 10) > spline.Eval(t));
            }
        }
    }
}
