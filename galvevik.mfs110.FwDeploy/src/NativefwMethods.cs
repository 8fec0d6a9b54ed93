/*
 * Thin static pass-throughs from clsfw to the Dll imports. They add no checks, conversion or error
 * handling, so any exception from a native call reaches the clsfw wrapper unchanged.
 */
using System;
using System.Security;


namespace galvevik.mfs110.FwDeploy
{
    public class NativefwMethods
    {

        public static int GetCertificate(byte[] out_cert, ref int out_cert_len)
        {
            return Dll.L1_GetCertificate(out_cert, ref out_cert_len);
        }

        public static int DeployFirmware(byte[] t_BlobImage, int t_BlobLen)
        {
            return Dll.L1_DeployFirmware(t_BlobImage, t_BlobLen);
        }

        public static int EnableLogs(L1_LOG_LEVEL eLogLevel, string pFolderPath)
        {
            return Dll.L1_EnableLogs(eLogLevel, pFolderPath);
        }

        public static IntPtr GetErrDescription(int errorNo)
        {
            return Dll.L1_GetErrDescription(errorNo);
        }
    }
}
