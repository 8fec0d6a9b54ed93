using System;

namespace GALVEVIK
{
    /// <summary>
    /// Holds the driver's status codes as named constants and turns them into messages. It does not
    /// derive from System.Exception, so it cannot be thrown or caught; callers check the returned
    /// code themselves.
    /// </summary>
    public class MFS100Exception
    {
        /// <summary>
        /// Zero is the only success code. Every failure constant here is negative, so "ret != 0" is
        /// the general failure test.
        /// </summary>
        public const int MFS100_E_SUCCESS = 0;
        public const int MFS100_E_NO_DEVICE = -1307;//'Port not opened or port not found
        public const int MFS100_E_INVALIDPARAM = -1101;//'Not in correct args
        public const int MFS100_E_NULLPARAM = -1121; // 'Received null as parameter
        public const int MFS100_E_MEMORY = -1120; // 'Libmfs100 is unable to alocate the memory
        public const int MFS100_E_CORRUPT_SERIAL = -1314; // 'Received memory has garbage value
        public const int MFS100_E_UNKNOWN_SENSOR = -1142; // 'dwDevice sensor unknown
        public const int MFS100_E_LOAD_FIRMWARE_FAILED = -1317;
        public const int MFS100_E_NOT_INITIALIZED = -1309; //'Not initialized
        public const int MFS100_E_SYNC_PROBLEM = -1139; //'Couldnt Communicate
        public const int MFS100_E_OTHER = -1122; // 'Other error
        public const int MFS100_E_TIMEOUT = -1140; //'Timeout while trying get response 
        //'Extractor
        public const int MFS100_E_NOT_GOOD_IMAGE = -1115; //Image not good
        public const int MFS100_E_BLANKIMAGE = -1114; //Invalid user stream, ex: in ALgo, blank image (one with all white pixels value 255)
        public const int MFS100_E_EXTRACTOR_INIT_FAILED = -1116;
        public const int MFS100_E_FILE_IO = -1117;
        //'Matcher -1128 to -1149
        public const int MFS100_E_BAD_LICENSE = -1129;
        public const int MFS100_E_BAD_FORMAT = -1132;
        public const int MFS100_E_BAD_VALUE = -1133;
        public const int MFS100_E_BAD_TEMPLATE = -1135;
        public const int MFS100_E_READ_ONLY = -1136;
        public const int MFS100_E_NOT_DEFINED = -1137;
        public const int MFS100_E_NULL_TEMPLATE = -1138;
        public const int MFS100_E_NOT_IMPLEMENTED = -1134;
        public const int MFS100_E_BAD_QUALITY = -1318;
        public const int MFS100_E_CAPTURING_STOPPED = -1319;
        public const int MFS100_E_LATENT_FINGER = -1320;
        public const int MFS100_E_ALREADY_START_STOP = -1321;
        public const int MFS100_E_INVALID_KEY = -1322;
        public const int MFS100_E_IMPROPER_OR_NO_FINGER_PLACEMENT = -1324;
        public const int MFS100_E_UNHANDLEDEXCEPTION = -1000;
        public const int MFS100_E_INVALID_REQUEST = -1001;
        /// <summary>
        /// Converts MFS100SDK.dll error code in corresponding error string
        /// </summary>
        /// <param name="errorno"></param>
        /// <returns></returns>
        public static string GetErrorString(int errorno)
        {
            // C# case labels must be compile-time constants and may not repeat. Giving two
            // constants the same value would stop this switch from compiling instead of silently
            // shadowing one message.
            switch (errorno)
            {
                // Every branch returns a non-null string, so callers can show the result without a
                // null check.
                case MFS100_E_SUCCESS: return "Success";//MFS100_E_SUCCESS		0L
                case MFS100_E_NO_DEVICE://'Port not opened or port not found
                    return "MFS100 not Found";

                case MFS100_E_INVALIDPARAM://'Not in correct args
                    return "Invalid Function parameter";

                case MFS100_E_NULLPARAM: // 'Received null as parameter
                    return "Null Parameters";

                case MFS100_E_MEMORY: // 'Libmfs100 is unable to alocate the memory
                    return "Not Enough Memory";

                case MFS100_E_CORRUPT_SERIAL: // 'Received memory has garbage value
                    return "Serial no is corrupted";

                case MFS100_E_UNKNOWN_SENSOR: // 'dwDevice sensor unknown
                    return "Unknown sensor";

                case MFS100_E_NOT_INITIALIZED: //'Not initialized
                    return "MFS100 not initialized";

                case MFS100_E_SYNC_PROBLEM: //'Couldnt Communicate
                    return "MFS100 sync problem";

                case MFS100_E_TIMEOUT: //'Timeout while trying get response 
                    return "Timeout";

                case MFS100_E_NOT_GOOD_IMAGE: return "Input image is not good";

                // The message does not say "blank", so the text alone cannot tell a blank image
                // from a bad format.
                case MFS100_E_BLANKIMAGE: return "Invalid image or unsupported image format";

                case MFS100_E_EXTRACTOR_INIT_FAILED: return "Extractor library cannot initialize";

                case MFS100_E_FILE_IO: return "Error occured while opening/reading file";

                case MFS100_E_BAD_LICENSE: return "Provided license is not valid, or no license was found";

                case MFS100_E_BAD_FORMAT: return "Unsupported format";

                case MFS100_E_BAD_VALUE: return "Invalid value provided";

                case MFS100_E_BAD_TEMPLATE: return "Invalid template or unsupported template format";

                case MFS100_E_READ_ONLY: return "Value cannot be modified";

                case MFS100_E_NOT_DEFINED: return "Value is not defined";

                case MFS100_E_NULL_TEMPLATE: return "Template is null";

                case MFS100_E_NOT_IMPLEMENTED: return "Function not implemented";

                case MFS100_E_BAD_QUALITY: return "Bad quality finger";
                case MFS100_E_CAPTURING_STOPPED: return "Capturing stopped";
                case MFS100_E_LATENT_FINGER: return "Latent finger on device, clean and then initialize";
                case MFS100_E_ALREADY_START_STOP: return "MFS100 already started or already stopped";
                case MFS100_E_INVALID_KEY: return "Key not passed or invalid key";
                case MFS100_E_IMPROPER_OR_NO_FINGER_PLACEMENT: return "Finger not placed properly";
                // This case sits apart from the other -13xx codes. The order of cases does not
                // affect which one matches.
                case MFS100_E_LOAD_FIRMWARE_FAILED: return "Firmware cannot load on device, try again or check security setting at udev";

                case MFS100_E_OTHER: return "Other unspecified Error";
                case MFS100_E_UNHANDLEDEXCEPTION: return "Unhandled exception";
                case MFS100_E_INVALID_REQUEST: return "Invalid request";
                // Any value not listed falls here, including positive numbers and codes the driver
                // may add, so lookup never throws.
                default:
                    return "Error code not evaulated";
            }
        }

    }
}
