/*
 * Tests the camera layer against the first camera the EDSDK lists. One test runs
 * DownloadEvfCommand in three states: with the model's initial output device, then with only the
 * model set to PC, then with the camera's own property also set to PC. The Recorder observer
 * collects the model's notifications across those runs. The other test checks that
 * RAWtoBMP.LoadBitmap scales an image to cover a view and keeps its colours, and that a converter
 * can be collected once its conversions return.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using CanonSDK;
using CanonSDK.Camera;
using CanonSDK.Command.EVF;
using CanonSDK.RAW;
using Xunit;

namespace SlaveCapture.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Keeps only the msg argument of each UpdateWindow call, in arrival order, so a test can
        /// assert exactly which notifications fired and how many.
        /// </summary>
        private class Recorder : Observer
        {
            public List<int> Messages = new List<int>();

            public void UpdateWindow(Observable from, int msg, int data)
            {
                Messages.Add(msg);
            }
        }

        [Fact]
        public void DownloadEvfCommandWritesAFrameOnlyWhenLiveViewGoesToThePC()
        {
            // Handles for the list and the first camera are released at the end of the test, after
            // the camera's output device is reset.
            IntPtr cameraList, camera;
            EDSDK.EdsGetCameraList(out cameraList);
            EDSDK.EdsGetChildAtIndex(cameraList, 0, out camera);
            CameraModel model = new CameraModel(camera);
            Recorder recorder = new Recorder();
            model.addObserver(recorder);
            // The GUID makes the name unique, so File.Exists below cannot see a file left by
            // another run.
            string file = Path.Combine(Path.GetTempPath(), "evf_" + Guid.NewGuid().ToString("N") + ".jpg");

            // With the model's initial output device the command reports success but writes no
            // file.
            Assert.True(new DownloadEvfCommand(model, file).execute());
            Assert.False(File.Exists(file));

            // The model says PC but the camera does not send there yet: not ready, no notification.
            model.setEvfOutputDevice(EDSDK.EvfOutputDevice_PC);
            Assert.False(new DownloadEvfCommand(model, file).execute());
            Assert.Empty(recorder.Messages);

            // Only now does the camera itself send live view to the PC; sizeof(uint) matches the
            // uint constant passed as the value.
            EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_OutputDevice, 0, sizeof(uint), EDSDK.EvfOutputDevice_PC);
            Assert.True(new DownloadEvfCommand(model, file).execute());
            Assert.True(new FileInfo(file).Length > 0);
            // The single successful download raises exactly one notification, with message 8.
            Assert.Equal(new[] { 8 }, recorder.Messages);

            // Puts the camera's output device back to 0 so tests that share the camera start from
            // that value.
            EDSDK.EdsSetPropertyData(camera, EDSDK.PropID_Evf_OutputDevice, 0, sizeof(uint), 0u);
            EDSDK.EdsRelease(camera);
            EDSDK.EdsRelease(cameraList);
            File.Delete(file);
        }

        [Fact]
        public void LoadBitmapScalesToCoverTheViewAndKeepsTheColours()
        {
            string file = Path.Combine(Path.GetTempPath(), "halves_" + Guid.NewGuid().ToString("N") + ".png");
            // Left half red and right half blue, so each colour can be checked on its own side
            // after scaling.
            using (Bitmap picture = new Bitmap(60, 20))
            {
                using (Graphics g = Graphics.FromImage(picture))
                {
                    g.FillRectangle(Brushes.Red, 0, 0, 30, 20);
                    g.FillRectangle(Brushes.Blue, 30, 0, 30, 20);
                }
                picture.Save(file, ImageFormat.Png);
            }

            // Scales 60x20 by the larger of 30/60 and 30/20.
            using (Bitmap result = new RAWtoBMP().LoadBitmap(file, new Size(30, 30)))
            {
                // The scale is max(0.5, 1.5) = 1.5, so 60x20 becomes 90x30, which covers the 30x30
                // view.
                Assert.Equal(new Size(90, 30), result.Size);
                // x=10 maps back to about 6.7 and x=80 to about 53 in the source, each well inside
                // one half and away from the seam at x=45 in the result.
                Assert.Equal(Color.Red.ToArgb(), result.GetPixel(10, 15).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), result.GetPixel(80, 15).ToArgb());
            }
            // Neither conversion keeps its converter alive once it returns.
            WeakReference converter = ConvertBothWays(file);
            // Collecting, running finalizers, then collecting again also frees anything that
            // finalization keeps alive for one more pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(converter.IsAlive);
            File.Delete(file);
        }

        /// <summary>
        /// NoInlining keeps the converter local to this frame, so nothing in the test method's
        /// frame still refers to it when the collection runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference ConvertBothWays(string file)
        {
            RAWtoBMP converter = new RAWtoBMP();
            converter.LoadBitmap(file, new Size(30, 30)).Dispose();
            // The second overload takes an EdsImageSource instead of a view size; both results are
            // disposed at once.
            converter.LoadBitmap(file, EDSDK.EdsImageSource.RAWFullView).Dispose();
            return new WeakReference(converter);
        }
    }
}
