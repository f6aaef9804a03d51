/*
 * Checks ProcessingFrame's posture rating on made-up 640 by 480 depth images. Person draws a head
 * and torso before a far wall. Analyze finds the blob around a face rectangle with
 * Tools.FindBlobRect, then builds the frame from that image and blob. A frame without calibration
 * gives the body measure that later frames are rated against. An empty blob fails the sanity
 * check, and so does a head drawn from the image's top row.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using AForge.Imaging;
using Xunit;

namespace PostureMonitor.Tests
{
    public class ProcessingFrameTests
    {
        /// <summary>
        /// Lies inside the head drawn by Person(100, ...), which spans x 280..360 and y 100..250.
        /// </summary>
        private static readonly Rectangle Face = new Rectangle(290, 130, 60, 60);

        /// <summary>
        /// CameraPipeline's 8bpp depth image of a person before a far wall: a torso from y 250 down
        /// to the image's bottom and a head above it, whose top is at headTop.
        /// </summary>
        private static Bitmap Person(int headTop, byte headLevel)
        {
            var bitmap = new Bitmap(640, 480, PixelFormat.Format8bppIndexed);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, 640, 480), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // A row can be wider than 640 bytes, so pixels are placed at y times Stride.
            var pixels = new byte[data.Stride * 480];
            for (int y = 0; y < 480; y++)
            {
                for (int x = 0; x < 640; x++)
                {
                    bool head = x >= 280 && x < 360 && y >= headTop && y < headTop + 150;
                    bool torso = x >= 220 && x < 420 && y >= 250;
                    pixels[y * data.Stride + x] = head ? headLevel : torso ? (byte)110 : (byte)20;
                }
            }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>As CameraPipeline and PostureAnalyzer join them: the blob around the face, then the frame.</summary>
        private static ProcessingFrame Analyze(Bitmap depth, Rectangle face, BodyMeasure calibration)
        {
            // The blob is found on the locked bits, which are unlocked before the frame gets the
            // bitmap.
            BitmapData data = depth.LockBits(new Rectangle(0, 0, 640, 480), ImageLockMode.ReadOnly, depth.PixelFormat);
            Rectangle blob = Tools.FindBlobRect(new UnmanagedImage(data), face, 30);
            depth.UnlockBits(data);
            return new ProcessingFrame(DateTime.Now, 1, 100, depth, blob, calibration);
        }

        [Fact]
        public void RatesThePostureAgainstTheCalibratedOne()
        {
            // Without calibration there is nothing to rate against, so quality is NaN while the
            // body is still measured.
            ProcessingFrame calibrationFrame = Analyze(Person(100, 125), Face, null);
            Assert.True(calibrationFrame.sanityCheckPassed);
            Assert.True(double.IsNaN(calibrationFrame.postureQuality));

            ProcessingFrame upright = Analyze(Person(100, 125), Face, calibrationFrame.body);
            // The same image against its own measure rates 100.
            Assert.Equal(100, upright.postureQuality, 1);

            // Sunk 40 pixels and nearer to the camera.
            ProcessingFrame slouched = Analyze(Person(140, 135), new Rectangle(290, 170, 60, 60), calibrationFrame.body);
            Assert.True(slouched.sanityCheckPassed);
            Assert.InRange(slouched.postureQuality, 0, 60);
        }

        [Fact]
        public void EmptyOrCutOffBlobsFailTheSanityCheck()
        {
            Assert.False(Analyze(Person(100, 125), Rectangle.Empty, null).sanityCheckPassed);
            ProcessingFrame cutOff = Analyze(Person(0, 125), new Rectangle(290, 30, 60, 60), null);
            Assert.False(cutOff.sanityCheckPassed);
            Assert.Null(cutOff.body);
        }
    }
}
