/*
 * Calls a native firmware-deployment library through P/Invoke, with clsfw as the managed front
 * end. Each clsfw method forwards to NativefwMethods, which calls the matching Dll import. Any
 * exception on that path, such as the library failing to load, is caught, logged under the class
 * and method name, and replaced by a fallback result: -1 for status codes and an empty string for
 * error text. A status returned by the other methods can be passed to GetErrDescription to get its
 * text.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using galvevik.loger;
using System.Reflection;


namespace galvevik.mfs110.FwDeploy
{
    public enum L1_LOG_LEVEL
    {
        /// <summary>
        /// Members cross to the native side as their int values; ERROR and INFO take 1 and 2
        /// implicitly, so reordering members changes what the library receives.
        /// </summary>
        L1_LOG_LEVEL_OFF = 0,
        L1_LOG_LEVEL_ERROR,
        L1_LOG_LEVEL_INFO,
    }

    class Dll
    {
        /// <summary>
        /// The library is loaded on the first call to any import, and a load failure surfaces as an
        /// exception inside the clsfw wrappers.
        /// </summary>
        private const String DllName = "NativeFwDeploy.dll";

        /// <summary>
        /// Cdecl must match the native export convention, and Ansi marshals the folder path as a
        /// null-terminated narrow string.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int L1_EnableLogs(L1_LOG_LEVEL t_eLogLevel, string t_pFolderPath);
        /// <summary>
        /// Returned as a raw pointer; GetErrDescription turns it into a managed string with
        /// Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr L1_GetErrDescription(int t_errorNo);
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int L1_DeployFirmware(byte[] t_BlobImage, int t_BlobLen);
        [DllImport(DllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int L1_GetCertificate(byte[] out_cert, ref int out_cert_len);
        
    }

    public class clsfw
    {

        /// <summary>
        /// Capacity in bytes of the buffer handed to the native certificate call.
        /// </summary>
        private int L1_MAX_PEM_CERT_LENGTH = 2000;


     

        public int DeployFirmware(byte[] t_BlobImage)
        {
            int ret = -1;

            try
            {

                // A null blob throws here, and the catch below turns that into a -1 result.
                int t_BlobLen = t_BlobImage.Length;
                ret = NativefwMethods.DeployFirmware(t_BlobImage, t_BlobLen);
                
            }
            catch (Exception ex)
            {
                LogWriter.Write_GALVEVIK_RDService(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.FullName, System.Reflection.MethodBase.GetCurrentMethod().Name) + ".ex: " + ex.ToString(), false);
            }

            return ret;

        }
        public int GetCertificate(ref byte[] out_cert)
        {
            int ret = -1;

            int out_cert_len = 0;
            try
            {
                byte[] certBuf = new byte[L1_MAX_PEM_CERT_LENGTH];

                ret = NativefwMethods.GetCertificate(certBuf, ref out_cert_len);

                // Only status 0 replaces out_cert. For example, a reported length of 1200 yields a
                // new 1200-byte array holding the first 1200 bytes of certBuf; on any other status
                // the caller's array is left as it was.
                if (ret == 0)
                {
                    out_cert = new byte[out_cert_len];
                    Array.Copy(certBuf, out_cert, out_cert_len);
                }

            }
            catch (Exception ex)
            {
                LogWriter.Write_GALVEVIK_RDService(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.FullName, System.Reflection.MethodBase.GetCurrentMethod().Name) + ".ex: " + ex.ToString(), false);
            }

            return ret;

        }

        public string GetErrDescription(int err)
        {

            string value = "";

            try
            {
                IntPtr p = NativefwMethods.GetErrDescription(err);
                // PtrToStringAnsi returns null for a zero pointer, so value can be null rather
                // than "".
                value = Marshal.PtrToStringAnsi(p);
            }
            catch (Exception ex)
            {
                LogWriter.Write_GALVEVIK_RDService(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.FullName, System.Reflection.MethodBase.GetCurrentMethod().Name) + ".ex: " + ex.ToString(), false);
            }

            return value;
        }

        public int EnableLogs(L1_LOG_LEVEL eLogLevel, string FolderPath)
        {
            int ret = -1;

            try
            {
                ret = NativefwMethods.EnableLogs(eLogLevel, FolderPath);

            }
            catch (Exception ex)
            {
                LogWriter.Write_GALVEVIK_RDService(String.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.FullName, System.Reflection.MethodBase.GetCurrentMethod().Name) + ".ex: " + ex.ToString(), false);
            }

            return ret;

        }
    }


}
