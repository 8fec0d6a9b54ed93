/*
 * Holds the results of a capture and the description of a device as read-only views over internal
 * fields, and offers static helpers that derive image measurements. Code in the same assembly
 * fills the underscore-prefixed fields, while outside callers read them through getter-only
 * properties. The info helpers turn a Bitmap's pixel format and DPI into bits per pixel, gray
 * levels, resolution, inches and area. They return 0 rather than throwing for a null image, a
 * non-positive resolution or an unlisted format.
 */
using System;
using System.Windows;
using System.Drawing;

namespace GALVEVIK
{
    /// <summary>
    /// Each array property hands out the stored array itself, not a copy, so changes a caller makes
    /// to its elements are seen by every later reader. Arrays stay null and numbers stay zero until
    /// assembly code assigns them.
    /// </summary>
    public class FingerData
    {
        internal Bitmap _FingerImage = null;
        public Bitmap FingerImage
        {
            get
            {
                return _FingerImage;
            }
        }
        internal int _Quality = 0;
        public int Quality
        {
            get
            {
                return _Quality;
            }
        }
        internal int _Nfiq = 0;
        public int Nfiq
        {
            get
            {
                return _Nfiq;
            }
        }
        internal byte[] _RawData = null;
        public Byte[] RawData
        {
            get
            {
                return _RawData;
            }
        }
        internal byte[] _ISOTemplate = null;
        public Byte[] ISOTemplate
        {
            get
            {
                return _ISOTemplate;
            }
        }
        internal byte[] _ISOImage = null;
        public Byte[] ISOImage
        {
            get
            {
                return _ISOImage;
            }
        }
        internal byte[] _ANSITemplate = null;
        public byte[] ANSITemplate
        {
            get
            {
                return _ANSITemplate;
            }
        }
        internal byte[] _WSQImage = null;
        public byte[] WSQImage
        {
            get
            {
                return _WSQImage;
            }
        }
        internal double _InWidth = 0.0;
        public double InWidth
        {
            get
            {
                return _InWidth;
            }
        }
        internal double _InHeight = 0.0;
        public double InHeight
        {
            get
            {
                return _InHeight;
            }
        }
        internal double _InArea = 0.0;
        public double InArea
        {
            get
            {
                return _InArea;
            }
        }
        internal double _Resolution = 0.0;
        public double Resolution
        {
            get
            {
                return _Resolution;
            }
        }
        internal int _GrayScale = 0;
        public int GrayScale
        {
            get
            {
                return _GrayScale;
            }
        }
        internal int _Bpp = 0;
        public int Bpp
        {
            get
            {
                return _Bpp;
            }
        }

        /// <summary>
        /// Stored as a double, while the import that takes a compression ratio takes a float, so a
        /// narrowing conversion is needed where the two meet.
        /// </summary>
        internal double _WSQCompressRatio = 0.0;
        public double WSQCompressRatio
        {
            get
            {
                return _WSQCompressRatio;
            }            
        }

        /// <summary>
        /// The only member here that starts as an empty string rather than null or zero, and the
        /// only one with a public setter.
        /// </summary>
        internal String _WSQInfo = "";
        public String WSQInfo
        {
            get
            {
                return _WSQInfo;
            }
            set
            {
                _WSQInfo = value;
            }
        }

    }

    /// <summary>
    /// Starts with empty strings and zero dimensions, and exposes them to outside code read-only.
    /// </summary>
    public class DeviceInfo
    {
        internal String _SerialNo = "";
        public String SerialNo
        {
            get
            {
                return _SerialNo;
            }
        }

        internal String _Make = "";
        public String Make
        {
            get
            {
                return _Make;
            }
        }

        internal String _Model = "";
        public String Model
        {
            get
            {
                return _Model;
            }           
        }

        internal int _Width = 0;
        public int Width
        {
            get
            {
                return _Width;
            }
        }

        internal int _Height = 0;
        public int Height
        {
            get
            {
                return _Height;
            }
        }

    }
    /// <summary>
    /// Stateless helpers. Where they round, Math.Round with a digit count uses its default
    /// midpoint-to-even rule, so 0.125 becomes 0.12.
    /// </summary>
    internal static class info
    {
        /// <summary>
        /// Divides a size by a per-inch resolution, e.g. 300 at 500 gives 0.6. A resolution of zero
        /// or less returns 0.0 instead of infinity or NaN.
        /// </summary>
        public static double getIntch(double size, double resolution)
        {
            if (resolution <= 0.0)
            {
                return 0.0;
            }
            else
                return Math.Round(size / resolution, 2);
        }
        /// <summary>
        /// Has no guard of its own, so a 0.0 side gives 0.0 area. For example, 0.6 by 0.75 gives
        /// 0.45.
        /// </summary>
        public static double getArea(double width, double height)
        {
            return Math.Round(width * height, 2);
        }
        /// <summary>
        /// Any pixel format not listed, such as Format16bppGrayScale's neighbours like Indexed or
        /// Alpha flags, falls to 0.
        /// </summary>
        public static int getBpp(System.Drawing.Imaging.PixelFormat pixelformat)
        {
            switch (pixelformat)
            {
                case System.Drawing.Imaging.PixelFormat.Format1bppIndexed: return 1;
                case System.Drawing.Imaging.PixelFormat.Format4bppIndexed: return 4;
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed: return 8;
                case System.Drawing.Imaging.PixelFormat.Format16bppArgb1555:
                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
                case System.Drawing.Imaging.PixelFormat.Format16bppRgb555:
                case System.Drawing.Imaging.PixelFormat.Format16bppRgb565: return 16;                    
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb: return 24;                                        
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppRgb: return 32;
                case System.Drawing.Imaging.PixelFormat.Format48bppRgb: return 48;
                case System.Drawing.Imaging.PixelFormat.Format64bppArgb:
                case System.Drawing.Imaging.PixelFormat.Format64bppPArgb: return 64;
                default: return 0;
            }
        }

        /// <summary>
        /// Counts distinct levels for a bit depth: 8 gives 256, 1 gives 2, and 0 gives 1.
        /// Convert.ToInt32 throws OverflowException once 2 to the bpp exceeds int range, which
        /// happens from 31 upward, including the 32, 48 and 64 that getBpp can return.
        /// </summary>
        public static int getGrayScale(int bpp)
        {
            return Convert.ToInt32(Math.Pow(2, bpp));
        }
        /// <summary>
        /// Averages the horizontal and vertical DPI that the Bitmap reports, e.g. 500 and 499 give
        /// 499.5. A null image returns 0.0, which getIntch then treats as having no resolution.
        /// </summary>
        public static double getResolution(Bitmap image)
        {
            if (image == null)
            {
                return 0.0;
            }
            else
                return Math.Round((image.HorizontalResolution + image.VerticalResolution) / 2, 2);
        }

        /// <summary>
        /// Returns a fixed string and queries no device.
        /// </summary>
        public static string getCertification()
        {
            return "STQC,PIV";
        }

        /// <summary>
        /// Returns a fixed label that does not depend on any captured image or ratio.
        /// </summary>
        public static string GetWSQEncodingInfo()
        {
            return "WSQ encoding";
        }
    }
}
