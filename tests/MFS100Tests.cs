/*
 * Drives MFS100 against the scanner folder from Scanner. Every test plugs the scanner and gets a
 * new MFS100 with the native libraries unpacked again, and Dispose uninitialises, disposes and
 * unplugs. Fingers are images written by PlaceFinger and removed by LiftFinger, so a capture
 * succeeds only while a finger lies on the glass. Most tests call Init first and check captures
 * against the shape in AssertFingerData. Event tests wait on ManualResetEventSlim with five-second
 * limits.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GALVEVIK;
using Xunit;

namespace Tests
{
    public class MFS100Tests : IDisposable
    {
        readonly MFS100 mfs100;

        public MFS100Tests()
        {
            Scanner.Plug();
            mfs100 = Scanner.Create();
        }

        public void Dispose()
        {
            // Its result is not checked, as some tests have already uninitialised.
            mfs100.Uninit();
            mfs100.Dispose();
            Scanner.Unplug();
        }

        static void AssertFingerData(FingerData data)
        {
            // The capture is 300 by 400, the size GetDeviceInfo reports, whatever size of finger
            // PlaceFinger drew (260 by 360 by default).
            Assert.Equal(new Size(300, 400), data.FingerImage.Size);
            Assert.Equal(PixelFormat.Format8bppIndexed, data.FingerImage.PixelFormat);
            Assert.Equal(500, data.Resolution);
            Assert.Equal(8, data.Bpp);
            Assert.InRange(data.Quality, 60, 100);
            Assert.InRange(data.Nfiq, 1, 2);
            // One byte per pixel, matching Bpp 8: 300 × 400 = 120000 raw bytes.
            Assert.Equal(300 * 400, data.RawData.Length);
            // Both templates start with the same four bytes, so the header alone does not tell ISO
            // from ANSI; the matchers do, as the -1135 check below shows.
            Assert.Equal("FMR\0", System.Text.Encoding.ASCII.GetString(data.ISOTemplate, 0, 4));
            Assert.Equal("FMR\0", System.Text.Encoding.ASCII.GetString(data.ANSITemplate, 0, 4));
            Assert.Equal("FIR\0", System.Text.Encoding.ASCII.GetString(data.ISOImage, 0, 4));
            // The ISO image holds the 120000 pixel bytes plus 46 more, 120046 in all.
            Assert.Equal(300 * 400 + 46, data.ISOImage.Length);
            Assert.Equal(new byte[] { 0xFF, 0xA0 }, data.WSQImage.Take(2));
        }

        /// <summary>
        /// Captures the finger on the glass, as a job needs it to go on.
        /// </summary>
        FingerData Capture()
        {
            FingerData data = null;
            // A failed capture fails the test here, so callers use the result without a null
            // check.
            Assert.Equal(0, mfs100.AutoCapture(ref data, 5000, false, false));
            return data;
        }

        [Fact]
        public void CreatingUnpacksTheNativeLibrariesAndSignalsTheConnectedScanner()
        {
            ManualResetEventSlim attached = new ManualResetEventSlim();
            using (MFS100 other = Scanner.Create())
            {
                // The handler is subscribed after construction and is still signalled, so the
                // attached event comes after the constructor has returned.
                other.OnMFS100Attached += () => attached.Set();

                // Scanner.Create deleted both libraries beforehand, so these files were written by
                // this constructor.
                Assert.True(File.Exists(Path.Combine(Application.StartupPath, "MFS100Dll.dll")));
                Assert.True(File.Exists(Path.Combine(Application.StartupPath, "iengine_ansi_iso.dll")));
                // The fixture's Plug left the MFS100 folder in place, so the connected scanner is
                // reported.
                Assert.True(attached.Wait(TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public void IsConnectedFollowsThePlug()
        {
            Assert.True(mfs100.IsConnected());
            Scanner.Unplug();
            // IsConnected needs no Init and reflects the folder's removal at once.
            Assert.False(mfs100.IsConnected());
            // The SDK version is still given with no scanner connected.
            Assert.Equal("1", mfs100.GetSDKVersion());
        }

        [Fact]
        public void InitReadsTheDeviceAndRefusesKeysAndAMissingScanner()
        {
            // Certification stays empty until Init succeeds, and is empty again after the refused
            // keys below.
            Assert.Equal("", mfs100.GetCertification());
            Assert.Equal(0, mfs100.Init());
            DeviceInfo info = mfs100.GetDeviceInfo();
            Assert.Matches("^[0-9]+$", info.SerialNo);
            Assert.Equal(new object[] { "GALVEVIK", "MFS100", 300, 400 }, new object[] { info.Make, info.Model, info.Width, info.Height });
            Assert.Equal("STQC,PIV", mfs100.GetCertification());
            Assert.Equal(0, mfs100.Uninit());
            // After Uninit the device info is null rather than stale values.
            Assert.Null(mfs100.GetDeviceInfo());

            // The same code, -1322, comes back whether the key is passed as a string, as bytes or
            // to the constructor.
            Assert.Equal(-1322, mfs100.Init("not a key!"));
            Assert.Equal(-1322, mfs100.Init(new byte[] { 1, 2, 3 }));
            using (MFS100 keyed = new MFS100("a2V5"))
            {
                Assert.Equal(-1322, keyed.Init());
            }
            Assert.Equal("", mfs100.GetCertification());

            Scanner.Unplug();
            // With the scanner unplugged, Init reports -1307, a code different from the key
            // refusals.
            Assert.Equal(-1307, mfs100.Init(""));
        }

        [Fact]
        public void StartCaptureCompletesWithTheFinger()
        {
            ManualResetEventSlim completed = new ManualResetEventSlim();
            object[] result = null;
            int timeouts = 0;
            mfs100.OnCaptureCompleted += (status, code, message, data) =>
            {
                // The test reads result only after completed is set.
                result = new object[] { status, code, message, data };
                // A capture started again from this handler must time out by itself too.
                if (code == -1140 && timeouts++ == 0)
                {
                    // On the first timeout, timeouts is 0, so the capture restarts and the handler
                    // returns. On the second, timeouts is 1, so completed is set and timeouts ends
                    // at 2.
                    mfs100.StartCapture(60, 300);
                    return;
                }
                completed.Set();
            };
            Assert.Equal(0, mfs100.Init());
            // A finger drawn at angle 0.3 with ridge spacing 9 and seed 1, on the default 260 by
            // 360 area.
            Scanner.PlaceFinger(0.3, 9, 1);

            Assert.Equal(0, mfs100.StartCapture(60, 5000));
            Assert.True(completed.Wait(TimeSpan.FromSeconds(5)));
            // Only status, code and message are compared here; the finger data is checked
            // separately.
            Assert.Equal(new object[] { true, 0, "Success" }, result.Take(3));
            FingerData first = (FingerData)result[3];
            AssertFingerData(first);
            // Kept to show that the image survives the Uninit below.
            byte[] image = mfs100.BitmapToBytes(first.FingerImage);

            completed.Reset();
            Scanner.LiftFinger();
            Assert.Equal(0, mfs100.StartCapture(60, 300));
            Assert.True(completed.Wait(TimeSpan.FromSeconds(5)));
            // A timeout passes false, -1140, "Timeout" and no data to the handler.
            Assert.Equal(new object[] { false, -1140, "Timeout", null }, result);
            Assert.Equal(2, timeouts);

            Assert.Equal(0, mfs100.Uninit());
            // The bitmap still gives the same bytes after Uninit, so a FingerData does not need
            // the device to stay initialised.
            Assert.Equal(image, mfs100.BitmapToBytes(first.FingerImage));
        }

        [Fact]
        public void StartCapturePreviewsAFingerUnderTheQualityBarUntilStopped()
        {
            ManualResetEventSlim previewed = new ManualResetEventSlim(), completed = new ManualResetEventSlim();
            int code = 0, stopped = 0;
            // Preview is raised while the capture is still running.
            mfs100.OnPreview += data => previewed.Set();
            mfs100.OnCaptureCompleted += (status, errorCode, message, data) =>
            {
                code = errorCode;
                stopped += errorCode == -1319 ? 1 : 0;
                completed.Set();
            };
            Assert.Equal(0, mfs100.Init());
            // An 80 by 80 finger is small enough that the capture below times out instead of
            // completing.
            Scanner.PlaceFinger(0.3, 9, 1, 80, 80);
            // With no capture running, StopCapture returns -1321.
            Assert.Equal(-1321, mfs100.StopCapture());

            // A capture that ends by itself must not let the next StopCapture return before its capture ends.
            Assert.Equal(0, mfs100.StartCapture(60, 200));
            Assert.True(completed.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal(-1140, code);
            completed.Reset();

            string[] bitmaps = Directory.GetFiles(Environment.CurrentDirectory, "*.bmp");
            // Here the capture, with a timeout of 0, ends only through StopCapture, after a
            // preview.
            Assert.Equal(0, mfs100.StartCapture(60, 0, true));
            Assert.True(previewed.Wait(TimeSpan.FromSeconds(5)));
            Assert.Equal(0, mfs100.StopCapture());
            // Checked without waiting: StopCapture returns only after the completion handler has
            // run with -1319.
            Assert.True(completed.IsSet);
            Assert.Equal(-1319, code);
            Assert.Equal(-1321, mfs100.StopCapture());
            // The stopped capture reported -1319 once, and the earlier timed-out capture did not
            // report it.
            Assert.Equal(1, stopped);
            // The .bmp files are the same as before, so this capture wrote none to the working
            // directory.
            Assert.Equal(bitmaps, Directory.GetFiles(Environment.CurrentDirectory, "*.bmp"));
        }

        [Fact]
        public void AutoCaptureGivesTheFingerOrTimesOut()
        {
            FingerData data = null;
            Assert.Equal(0, mfs100.Init());
            Scanner.PlaceFinger(0.3, 9, 1);
            Assert.Equal(0, mfs100.AutoCapture(ref data, 5000, false, false));
            AssertFingerData(data);
            FingerData first = data;

            Scanner.LiftFinger();
            // With no finger the capture times out and data is set back to null; first still holds
            // the earlier result.
            Assert.Equal(-1140, mfs100.AutoCapture(ref data, 300, false, false));
            Assert.Null(data);
            // The same empty glass gives -1324 when the last argument is true.
            Assert.Equal(-1324, mfs100.AutoCapture(ref data, 300, false, true));

            // A later capture leaves the first its own image.
            Scanner.PlaceFinger(1.2, 11, 2);
            // The second finger differs in angle, spacing and seed, so its capture has different
            // pixels to write.
            Capture();
            // first's bitmap still matches its raw data, so the later capture did not write into
            // first's image.
            Assert.Equal(mfs100.RawToBitmapBytes(first.RawData), mfs100.BitmapToBytes(first.FingerImage));
        }

        [Fact]
        public void MatchScoresTheSameFingerHighAndAnotherLow()
        {
            int score = 0;
            Assert.Equal(0, mfs100.Init());
            Scanner.PlaceFinger(0.3, 9, 1);
            FingerData first = Capture();
            Scanner.PlaceFinger(1.2, 11, 2);
            FingerData second = Capture();

            // A template scores at least 90 against itself and at most 20 against a finger drawn
            // at another angle, spacing and seed, in both formats.
            Assert.Equal(0, mfs100.MatchISO(first.ISOTemplate, first.ISOTemplate, ref score));
            Assert.True(score >= 90, "same finger, ISO: " + score);
            Assert.Equal(0, mfs100.MatchISO(first.ISOTemplate, second.ISOTemplate, ref score));
            Assert.True(score <= 20, "other finger, ISO: " + score);
            Assert.Equal(0, mfs100.MatchANSI(first.ANSITemplate, first.ANSITemplate, ref score));
            Assert.True(score >= 90, "same finger, ANSI: " + score);
            Assert.Equal(0, mfs100.MatchANSI(first.ANSITemplate, second.ANSITemplate, ref score));
            Assert.True(score <= 20, "other finger, ANSI: " + score);

            // The ANSI matcher refuses ISO templates with -1135.
            Assert.Equal(-1135, mfs100.MatchANSI(first.ISOTemplate, first.ISOTemplate, ref score));
            // An empty template gives -1138.
            Assert.Equal(-1138, mfs100.MatchISO(new byte[0], first.ISOTemplate, ref score));
        }

        [Fact]
        public void RotateImageTurnsTheNextCapture()
        {
            FingerData turned = null;
            Assert.Equal(0, mfs100.Init());
            Scanner.PlaceFinger(0.3, 9, 1);
            FingerData upright = Capture();
            try
            {
                // The rotation applies to captures made after it, not to upright, which was taken
                // before.
                Assert.True(mfs100.RotateImage(1));
                turned = Capture();
            }
            finally
            {
                // Set back to 0 in finally, so the setting is restored even when the capture
                // fails.
                mfs100.RotateImage(0);
            }
            // Reversing a row-major buffer flips it both ways: pixel (x, y) of the turned image is
            // pixel (299 − x, 399 − y) of the upright one, a half turn.
            Assert.Equal(upright.RawData.Reverse(), turned.RawData);
        }

        [Fact]
        public void RawDataConvertsToBitmapBytesAndBack()
        {
            Assert.Equal(0, mfs100.Init());
            Scanner.PlaceFinger(0.3, 9, 1);
            FingerData data = Capture();

            byte[] bmp = mfs100.RawToBitmapBytes(data.RawData);
            Bitmap bitmap = mfs100.BytesToBitmap(bmp);
            Assert.Equal(new Size(300, 400), bitmap.Size);
            // The row-major index of column 150, row 200 in a 300-wide image is 200 × 300 + 150 =
            // 60150; the grey value comes back as the red channel.
            Assert.Equal(data.RawData[200 * 300 + 150], bitmap.GetPixel(150, 200).R);
            // Converted back, the bitmap's bytes start with the bitmap file signature.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(mfs100.BitmapToBytes(bitmap), 0, 2));
        }
    }
}
