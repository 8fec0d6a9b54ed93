/*
 * Checks the error texts of MFS100 and clsfw, and the logging of a failed deployment. Test
 * parallelism is off for the whole assembly because the test classes share the USB_DEVICES
 * variable, folders under the temp path and the native libraries beside the program.
 */
using System;
using System.IO;
using System.Linq;
using GALVEVIK;
using galvevik.mfs110.FwDeploy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ErrorTextTests
    {
        [Fact]
        public void ErrorStringGivesTheTextOfAKnownCodeAndAFallbackForAnUnknownOne()
        {
            Assert.Equal("MFS100 not Found", MFS100Exception.GetErrorString(MFS100Exception.MFS100_E_NO_DEVICE));
            // An unknown code gets the fallback text rather than an exception.
            Assert.Equal("Error code not evaulated", MFS100Exception.GetErrorString(12345));
            using (MFS100 mfs100 = Scanner.Create())
            {
                Assert.Equal("Timeout", mfs100.GetErrorMsg(-1140));
            }
        }

        [Fact]
        public void DeployFirmwareOfNullReturnsMinusOneAndLogsTheException()
        {
            string folder = Path.Combine(Path.GetTempPath(), "GALVEVIK_RDServiceLog");
            // One second back, so a log file whose write time falls a little before the call still
            // counts as new.
            DateTime before = DateTime.Now.AddSeconds(-1);

            Assert.Equal(-1, new clsfw().DeployFirmware(null));

            // Single fails if no log file, or more than one, was written since then; LogWriter
            // names its files by the hour.
            string log = Directory.GetFiles(folder).Where(f => File.GetLastWriteTime(f) >= before)
                .Select(File.ReadAllText).Single();
            // DeployFirmware catches the exception from the null image and returns -1, and the log
            // line names the method and the exception type.
            Assert.Contains("galvevik.mfs110.FwDeploy.clsfw.DeployFirmware.ex: System.NullReferenceException", log);
        }
    }
}
