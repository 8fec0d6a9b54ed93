/*
 * Declares the managed entry points into one native library, each a static extern method bound by
 * DllImport with the stdcall convention. Buffers cross as IntPtr, so the caller allocates
 * unmanaged memory of a suitable size, keeps it alive across the call and frees it afterwards.
 * Results come back through the int return value or through ref int parameters, which are passed
 * as pointers and copied back after the call.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GALVEVIK
{
    class Dll64
    {
        /// <summary>
        /// Every import below names this constant, so changing it redirects all of them. The
        /// library is resolved at the first call rather than at load, so a missing file shows up as
        /// DllNotFoundException on that call.
        /// </summary>
        const string DllName = "MFS100Dll.dll";

        /// <summary>
        /// The serial number crosses as a raw pointer with no length, so the marshaller neither
        /// converts nor sizes it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100Init(IntPtr serialno);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100InitWithKey(IntPtr serialno, IntPtr unlockkey);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100Uninit();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100GetWidth();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100GetHeight();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100StartXcan();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100StopXcan();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100DeviceConnected();

        /// <summary>
        /// No buffer length crosses here, so the caller must allocate enough unmanaged memory for
        /// FinalFrame before calling.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100GetFrame(IntPtr FinalFrame);

        /// <summary>
        /// Returns void, so unlike the other imports it gives the caller no status to check.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void MFS100RotateImage(int Direction);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100GetQuality(IntPtr RawImage, ref int Quality, ref int Contrast, ref int NFIQ);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100ExtractISOTemplate(IntPtr RawImage, IntPtr Iso_19794_2_Template, ref int TemplateLength);

        /// <summary>
        /// The delegate is marshalled as a bare function pointer that the garbage collector cannot
        /// see. The caller must keep the delegate referenced for as long as native code may invoke
        /// it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100AutoCapture([MarshalAs(UnmanagedType.FunctionPtr)] NativeMethods.MFS100AutoCaptureCallback callbackPointer, int Timeout, IntPtr Final_frame_500DPI, IntPtr BitmapImageData,
                                                        IntPtr Iso_19794_2_Template, ref int ISO_TemplateLength, IntPtr Ansi_378_2004_Template, ref int ANSI_TemplateLength, ref int Quality , ref int NFIQ , int Detect_Finger);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100ExtractANSITemplate(IntPtr RawImage, IntPtr Ansi_19794_2_Template, ref int TemplateLength);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100ExtractISOImage(IntPtr RawImage, IntPtr ISOImage, ref int ISOImageSize, byte FingerPosition);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100MatchISO(IntPtr probeTemplate, IntPtr galleryTemplate, int maxRotation, ref int score);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100MatchANSI(IntPtr probeTemplate, IntPtr galleryTemplate, int maxRotation, ref int score);

        /// <summary>
        /// WSQImage is the only buffer passed by ref, so the native side can write a pointer value
        /// back into it along with WSQImageSize.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100ExtractWSQImage(IntPtr FinalFrame, ref IntPtr WSQImage, ref int WSQImageSize, float compressionRatio);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100ConvertRawToBmp(IntPtr frame, IntPtr Imagedata, int ht, int wd); 

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100GetSDKVersion();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100GetInfo(IntPtr Make, IntPtr Model);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int MFS100IsLive(IntPtr FinalFrame, int threshold, ref int score);
    }
}
