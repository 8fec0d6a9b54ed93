/*
 * Runs clsfw against a device that is a folder named MFS110 under Scanner.Usb. Each test gets a
 * new instance with that folder and a log folder created, and Dispose removes both. The asserts
 * show that the certificate is read from certificate.pem in the folder and that firmware lands in
 * firmware.bin. Deleting the folder makes device calls report that the device is not connected.
 */
using System;
using System.IO;
using System.Linq;
using galvevik.mfs110.FwDeploy;
using Xunit;

namespace Tests
{
    public class FwDeployTests : IDisposable
    {
        readonly clsfw fw = new clsfw();
        readonly string device = Path.Combine(Scanner.Usb, "MFS110");
        readonly string logs = Path.Combine(Path.GetTempPath(), "GALVEVIK.Tests.fwlogs");

        public FwDeployTests()
        {
            // This is the variable that MFS100's plug watching reads, so both test classes point
            // at the same USB folder.
            Environment.SetEnvironmentVariable("USB_DEVICES", Scanner.Usb);
            Directory.CreateDirectory(device);
            Directory.CreateDirectory(logs);
        }

        public void Dispose()
        {
            // Logging is turned off before its folder is deleted below.
            fw.EnableLogs(L1_LOG_LEVEL.L1_LOG_LEVEL_OFF, logs);
            Directory.Delete(Scanner.Usb, true);
            Directory.Delete(logs, true);
        }

        [Fact]
        public void GetCertificateReadsTheDevicesCertificate()
        {
            byte[] pem = System.Text.Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n");
            File.WriteAllBytes(Path.Combine(device, "certificate.pem"), pem);
            byte[] cert = null;

            Assert.Equal(0, fw.GetCertificate(ref cert));
            Assert.Equal(pem, cert);

            // A file of 2001 zero bytes is refused, and the failed call leaves cert null.
            File.WriteAllBytes(Path.Combine(device, "certificate.pem"), new byte[2001]);
            cert = null;
            Assert.NotEqual(0, fw.GetCertificate(ref cert));
            Assert.Null(cert);
        }

        [Fact]
        public void DeployFirmwareWritesTheImageToTheDevice()
        {
            // 5000 bytes that count 0 to 255 and wrap: index 256 gives 0, and index 4999 gives
            // 135.
            byte[] image = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

            Assert.Equal(0, fw.DeployFirmware(image));
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(device, "firmware.bin")));
            // An empty image is refused, and its code maps to "Invalid parameter".
            Assert.Equal("Invalid parameter", fw.GetErrDescription(fw.DeployFirmware(new byte[0])));
        }

        [Fact]
        public void WithoutTheDeviceCallsSayItIsNotConnected()
        {
            Directory.Delete(device, true);
            byte[] cert = null;

            Assert.Equal("Device not connected", fw.GetErrDescription(fw.GetCertificate(ref cert)));
            Assert.Equal("Device not connected", fw.GetErrDescription(fw.DeployFirmware(new byte[] { 1 })));
            // clsfw's fallback text for an unknown code differs from the fallback of
            // MFS100Exception.
            Assert.Equal("Unknown error", fw.GetErrDescription(12345));
        }

        [Fact]
        public void EnableLogsWritesTheCallsUntilTurnedOff()
        {
            string log = Path.Combine(logs, "NativeFwDeploy.log");

            Assert.Equal(0, fw.EnableLogs(L1_LOG_LEVEL.L1_LOG_LEVEL_INFO, logs));
            fw.DeployFirmware(new byte[] { 1, 2, 3 });
            // Each native call is written with its name, its argument size and its result.
            Assert.Contains("L1_DeployFirmware(3 bytes) = 0", File.ReadAllText(log));

            Assert.Equal(0, fw.EnableLogs(L1_LOG_LEVEL.L1_LOG_LEVEL_OFF, logs));
            string before = File.ReadAllText(log);
            fw.DeployFirmware(new byte[] { 1, 2, 3 });
            // With logging off, the same call leaves the log file exactly as it was.
            Assert.Equal(before, File.ReadAllText(log));

            // A log folder that does not exist is refused with its own code.
            Assert.Equal("Log folder not found", fw.GetErrDescription(fw.EnableLogs(L1_LOG_LEVEL.L1_LOG_LEVEL_INFO, Path.Combine(logs, "missing"))));
        }
    }
}
