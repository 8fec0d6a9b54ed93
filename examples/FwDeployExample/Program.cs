/*
 * Sends a firmware image to the device through clsfw. Logging is switched on first so that the
 * later native calls land in the log folder. Then the certificate is read and printed, and then
 * the image is deployed.
 */
using System;
using System.IO;
using System.Text;
using galvevik.mfs110.FwDeploy;

namespace FwDeployExample
{
    /// <summary>
    /// Usage: FwDeployExample.exe LOG_FOLDER FIRMWARE_FILE. Logs every native call to LOG_FOLDER, prints
    /// the device's certificate and deploys the firmware to it.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: FwDeployExample.exe LOG_FOLDER FIRMWARE_FILE");
                // Exit code 2 marks a wrong argument count, kept apart from 1 for a failed
                // deployment.
                return 2;
            }

            clsfw fw = new clsfw();

            int ret = fw.EnableLogs(L1_LOG_LEVEL.L1_LOG_LEVEL_INFO, args[0]);
            Console.WriteLine("EnableLogs: " + ret + " " + fw.GetErrDescription(ret));

            byte[] cert = null;
            ret = fw.GetCertificate(ref cert);
            Console.WriteLine("GetCertificate: " + ret + " " + fw.GetErrDescription(ret));
            if (ret == 0)
            {
                // Printed only on success, since a failed GetCertificate leaves cert null.
                Console.WriteLine(Encoding.ASCII.GetString(cert));
            }

            ret = fw.DeployFirmware(File.ReadAllBytes(args[1]));
            Console.WriteLine("DeployFirmware: " + ret + " " + fw.GetErrDescription(ret));
            // Each call overwrote ret, so only DeployFirmware's result decides the exit code.
            return ret == 0 ? 0 : 1;
        }
    }
}
