/*
 * Checks that plugging and unplugging the MFS100 folder initialises and uninitialises the MFS100
 * and raises its events. The constructor removes the scanner's folder before creating the MFS100,
 * so the plug watching starts with nothing plugged. It then waits out the constructor's one-shot
 * check.
 */
using System;
using System.IO;
using System.Threading;
using GALVEVIK;
using Xunit;

namespace Tests
{
    public class PlugEventTests : IDisposable
    {
        readonly ManualResetEventSlim attached = new ManualResetEventSlim(), detached = new ManualResetEventSlim();
        readonly MFS100 mfs100;

        public PlugEventTests()
        {
            Scanner.Plug();
            // Plug then Unplug leaves USB_DEVICES set and the USB folder present, but without the
            // MFS100 folder.
            Scanner.Unplug();
            mfs100 = Scanner.Create();
            mfs100.OnMFS100Attached += () => attached.Set();
            mfs100.OnMFS100Detached += () => detached.Set();
            // Past the constructor's one-shot check of a connected scanner.
            Thread.Sleep(2500);
        }

        public void Dispose()
        {
            mfs100.Uninit();
            mfs100.Dispose();
            // The whole USB folder is deleted, including any MFS110 folder a test made.
            Directory.Delete(Scanner.Usb, true);
        }

        [Fact]
        public void PluggingTheScannerInitialisesItAndUnpluggingUninitialisesIt()
        {
            Scanner.Plug();
            Assert.True(attached.Wait(TimeSpan.FromSeconds(5)));
            // The device info is already filled when the attach event is seen.
            Assert.Matches("^[0-9]+$", mfs100.GetDeviceInfo().SerialNo);

            Scanner.Unplug();
            Assert.True(detached.Wait(TimeSpan.FromSeconds(5)));
            // After the detach event the device info is null, as after Uninit.
            Assert.Null(mfs100.GetDeviceInfo());
        }

        [Fact]
        public void AnotherDeviceOrADisposedMFS100SignalsNothing()
        {
            Directory.CreateDirectory(Path.Combine(Scanner.Usb, "MFS110"));
            // Another device's folder raises no attach event.
            Assert.False(attached.Wait(TimeSpan.FromSeconds(3)));

            mfs100.Dispose();
            Scanner.Plug();
            // After Dispose, plugging the scanner raises nothing.
            Assert.False(attached.Wait(TimeSpan.FromSeconds(3)));
        }
    }
}
