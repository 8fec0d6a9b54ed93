/*
 * Routes every fingerprint-device operation to one of two classes with matching method signatures:
 * Dll64 when the process is 64-bit and Dll otherwise. Each wrapper checks IntPtr.Size, calls the
 * same-named member on the chosen class, and returns its int result unchanged, so the two classes
 * stay interchangeable to callers. Buffers are passed as raw IntPtr values, so callers own the
 * memory and must size it before calling. Lengths, scores and quality values come back through ref
 * parameters, which the callee can write.
 */
using System;
using System.Runtime.InteropServices;

namespace GALVEVIK
{
    /// <summary>
    /// Internal, so only code in this assembly reaches the Dll and Dll64 members, and only through
    /// these wrappers.
    /// </summary>
    internal static class NativeMethods
    {
        public static int MFS100Init(IntPtr serialno)
        {
            // The initial 0 is always overwritten, because both branches assign ret.
            int ret = 0;

            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so this test picks the
            // class that matches the running process's bitness.
            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100Init(serialno);
            }
            else
            {
                ret = Dll.MFS100Init(serialno);
            }

            return ret;
        }
        /// <summary>
        /// This overload takes an extra unlock key and calls MFS100InitWithKey, not MFS100Init, so
        /// which overload the caller picks decides the function that runs.
        /// </summary>
        public static int MFS100Init(IntPtr serialno, IntPtr unlockkey)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100InitWithKey(serialno, unlockkey);
            }
            else
            {
                ret = Dll.MFS100InitWithKey(serialno, unlockkey);
            }

            return ret;
        }
        /// <summary>
        /// Uses the same 64-bit test as the Init methods, so uninitialising goes through the same
        /// class that initialisation used.
        /// </summary>
        public static int MFS100Uninit()
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100Uninit();
            }
            else
            {
                ret = Dll.MFS100Uninit();
            }

            return ret;
        }
        /// <summary>
        /// Width and height are returned as plain ints through the same dispatch, which gives
        /// callers the figures that MFS100ConvertRawToBmp takes as its wd and ht arguments.
        /// </summary>
        public static int MFS100GetWidth()
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100GetWidth();
            }
            else
            {
                ret = Dll.MFS100GetWidth();
            }

            return ret;
        }
        public static int MFS100GetHeight()
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100GetHeight();
            }
            else
            {
                ret = Dll.MFS100GetHeight();
            }

            return ret;
        }
        /// <summary>
        /// Start and stop are separate calls with no shared state in this class, so their order is
        /// left entirely to the caller.
        /// </summary>
        public static int MFS100StartXcan()
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100StartXcan();
            }
            else
            {
                ret = Dll.MFS100StartXcan();
            }

            return ret;
        }

        public static int MFS100StopXcan()
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100StopXcan();
            }
            else
            {
                ret = Dll.MFS100StopXcan();
            }

            return ret;
        }

        /// <summary>
        /// Unlike the other wrappers, this one takes no arguments and just reports the chosen
        /// class's int result.
        /// </summary>
        public static int MFS100DeviceConnected()
        {
            int ret = 0;
            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100DeviceConnected();
            }
            else
            {
                ret = Dll.MFS100DeviceConnected();
            }
            return ret;
        }

        /// <summary>
        /// FinalFrame is passed by value as a pointer, so the callee can write into the caller's
        /// buffer but cannot replace it.
        /// </summary>
        public static int MFS100GetFrame(IntPtr FinalFrame)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100GetFrame(FinalFrame);
            }
            else
            {
                ret = Dll.MFS100GetFrame(FinalFrame);
            }

            return ret;
        }

        

        /// <summary>
        /// The only wrapper with no return value, so a caller gets no status back from rotation.
        /// </summary>
        public static void MFS100RotateImage(int Direction)
        {
            if (IntPtr.Size == 8)
            {
                Dll64.MFS100RotateImage(Direction);
            }
            else
            {
                Dll.MFS100RotateImage(Direction);
            }
        }


        /// <summary>
        /// Quality, Contrast and NFIQ are all ref, so one call can hand back three values alongside
        /// the int status.
        /// </summary>
        public static int MFS100GetQuality(IntPtr RawImage, ref int Quality, ref int Contrast, ref int NFIQ)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100GetQuality(RawImage, ref Quality, ref Contrast, ref NFIQ);
            }
            else
            {
                ret = Dll.MFS100GetQuality(RawImage, ref Quality, ref Contrast, ref NFIQ);
            }

            return ret;
        }


        /// <summary>
        /// TemplateLength is ref, so its value can be read by the callee and changed by it on the
        /// way out.
        /// </summary>
        public static int MFS100ExtractISOTemplate(IntPtr RawImage, IntPtr Iso_19794_2_Template, ref int TemplateLength)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100ExtractISOTemplate(RawImage, Iso_19794_2_Template, ref TemplateLength);
            }
            else
            {
                ret = Dll.MFS100ExtractISOTemplate(RawImage, Iso_19794_2_Template, ref TemplateLength);
            }

            return ret;
        }

        /// <summary>
        /// StdCall marks how native code will call this delegate. A delegate passed as a function
        /// pointer must be kept alive by the caller for as long as it may be invoked, or the
        /// garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void MFS100AutoCaptureCallback(IntPtr RawImage);
        /// <summary>
        /// MarshalAs FunctionPtr turns the managed callback into a native function pointer for the
        /// call. The remaining parameters pair each output buffer with a ref length, for example
        /// the ISO template with ISO_TemplateLength.
        /// </summary>
        public static int MFS100AutoCapture
            (
            [MarshalAs(UnmanagedType.FunctionPtr)]MFS100AutoCaptureCallback callbackPointer
            , int Timeout
            , IntPtr Final_frame_500DPI
            , IntPtr BitmapImageData
            , IntPtr Iso_19794_2_Template
            , ref int ISO_TemplateLength
            , IntPtr Ansi_378_2004_Template
            , ref int ANSI_TemplateLength
            , ref int Quality
            , ref int NFIQ
            , bool IsDetectFinger
            )
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                // Convert.ToInt32 turns IsDetectFinger into an int before passing it, so true
                // becomes 1 and false becomes 0 on both branches.
                ret = Dll64.MFS100AutoCapture
                            (
                            callbackPointer
                            , Timeout
                            , Final_frame_500DPI
                            , BitmapImageData
                            , Iso_19794_2_Template
                            , ref ISO_TemplateLength
                            , Ansi_378_2004_Template
                            , ref ANSI_TemplateLength
                            , ref  Quality
                            , ref NFIQ
                            , Convert.ToInt32(IsDetectFinger)
                            );
            }
            else
            {
                ret = Dll.MFS100AutoCapture
                            (
                            callbackPointer
                            , Timeout
                            , Final_frame_500DPI
                            , BitmapImageData
                            , Iso_19794_2_Template
                            , ref ISO_TemplateLength
                            , Ansi_378_2004_Template
                            , ref ANSI_TemplateLength
                            , ref Quality
                            , ref NFIQ
                            , Convert.ToInt32(IsDetectFinger)
                            );
            }

            return ret;
        }

        /// <summary>
        /// Mirrors the ISO extractor with the ANSI member, and TemplateLength is ref in the same
        /// way.
        /// </summary>
        public static int MFS100ExtractANSITemplate(IntPtr RawImage, IntPtr Ansi_19794_2_Template, ref int TemplateLength)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100ExtractANSITemplate(RawImage, Ansi_19794_2_Template, ref TemplateLength);
            }
            else
            {
                ret = Dll.MFS100ExtractANSITemplate(RawImage, Ansi_19794_2_Template, ref TemplateLength);
            }

            return ret;
        }


        /// <summary>
        /// FingerPosition is a single byte passed by value, while ISOImageSize is ref so a size can
        /// come back with the image.
        /// </summary>
        public static int MFS100ExtractISOImage(IntPtr RawImage, IntPtr ISOImage, ref int ISOImageSize, byte FingerPosition)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100ExtractISOImage(RawImage, ISOImage, ref ISOImageSize, FingerPosition);
            }
            else
            {
                ret = Dll.MFS100ExtractISOImage(RawImage, ISOImage, ref ISOImageSize, FingerPosition);
            }
            return ret;
        }

        /// <summary>
        /// WSQImage is a ref IntPtr, unlike the by-value buffers elsewhere, so the pointer itself
        /// can be replaced by the callee and the caller must read it back after the call.
        /// </summary>
        public static int MFS100ExtractWSQImage(IntPtr FinalFrame, ref IntPtr WSQImage, ref int WSQImageSize, float compressionRatio)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100ExtractWSQImage(FinalFrame, ref WSQImage, ref WSQImageSize, compressionRatio);
            }
            else
            {
                ret = Dll.MFS100ExtractWSQImage(FinalFrame, ref WSQImage, ref WSQImageSize, compressionRatio);
            }

            return ret;
        }

        /// <summary>
        /// probeTemplate and galleryTemplate go through as raw pointers, maxRotation by value, and
        /// the match score comes back through the ref score.
        /// </summary>
        public static int MFS100MatchISO(IntPtr probeTemplate, IntPtr galleryTemplate, int maxRotation, ref int score)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100MatchISO(probeTemplate, galleryTemplate, maxRotation, ref score);
            }
            else
            {
                ret = Dll.MFS100MatchISO(probeTemplate, galleryTemplate, maxRotation, ref score);
            }

            return ret;
        }


        /// <summary>
        /// Same shape as MFS100MatchISO but calls the ANSI member, so the score is handed back the
        /// same way.
        /// </summary>
        public static int MFS100MatchANSI(IntPtr probeTemplate, IntPtr galleryTemplate, int maxRotation, ref int score)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100MatchANSI(probeTemplate, galleryTemplate, maxRotation, ref score);
            }
            else
            {
                ret = Dll.MFS100MatchANSI(probeTemplate, galleryTemplate, maxRotation, ref score);
            }

            return ret;
        }

        /// <summary>
        /// Passes ht before wd, which is the reverse of the width-then-height order of the getters
        /// above, so callers must keep the arguments in this order.
        /// </summary>
        public static int MFS100ConvertRawToBmp(IntPtr frame, IntPtr Imagedata, int ht, int wd)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100ConvertRawToBmp(frame, Imagedata, ht, wd);
            }
            else
            {
                ret = Dll.MFS100ConvertRawToBmp(frame, Imagedata, ht, wd);
            }

            return ret;
        }

        /// <summary>
        /// Returns the chosen class's int directly, with no extra out parameters.
        /// </summary>
        public static int MFS100GetSDKVersion()
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100GetSDKVersion();
            }
            else
            {
                ret = Dll.MFS100GetSDKVersion();
            }

            return ret;
        }

        /// <summary>
        /// Make and Model are caller-supplied buffers passed by value, and the int result is
        /// returned on its own.
        /// </summary>
        public static int MFS100GetInfo(IntPtr Make, IntPtr Model)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100GetInfo(Make, Model);
            }
            else
            {
                ret = Dll.MFS100GetInfo(Make, Model);
            }

            return ret;
        }
        /// <summary>
        /// The threshold goes in by value and the score comes back through the ref score alongside
        /// the int result.
        /// </summary>
        public static int MFS100IsLive(IntPtr FinalFrame, int threshold, ref int score)
        {
            int ret = 0;

            if (IntPtr.Size == 8)
            {
                ret = Dll64.MFS100IsLive(FinalFrame, threshold, ref score);
            }
            else
            {
                ret = Dll.MFS100IsLive(FinalFrame, threshold, ref score);
            }

            return ret;
        }
    }
}
