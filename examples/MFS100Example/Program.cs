/*
 * Runs one capture from start to end. Init must succeed before GetDeviceInfo and AutoCapture are
 * used. The captured ISO template is then matched against itself, and the device is uninitialised
 * and disposed whatever the capture gave.
 */
using System;
using GALVEVIK;

namespace MFS100Example
{
    /// <summary>
    /// Initialises the scanner, captures the finger on it and matches its ISO template with itself.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            MFS100 mfs100 = new MFS100();

            int ret = mfs100.Init();
            if (ret != 0)
            {
                Console.WriteLine("Init: " + ret + " " + mfs100.GetErrorMsg(ret));
                // If Init fails, nothing else is tried and the program ends with code 1.
                return 1;
            }

            DeviceInfo info = mfs100.GetDeviceInfo();
            Console.WriteLine("Device: " + info.Make + " " + info.Model + ", serial " + info.SerialNo + ", " + info.Width + "x" + info.Height);

            FingerData finger = null;
            // finger stays null unless the call returns 0, so its fields are read only inside the
            // check below.
            ret = mfs100.AutoCapture(ref finger, 10000, false, true);
            Console.WriteLine("AutoCapture: " + ret + " " + mfs100.GetErrorMsg(ret));
            if (ret == 0)
            {
                Console.WriteLine("Quality " + finger.Quality + ", NFIQ " + finger.Nfiq + ", ISO template " + finger.ISOTemplate.Length + " bytes, ANSI template " + finger.ANSITemplate.Length + " bytes");

                int score = 0;
                ret = mfs100.MatchISO(finger.ISOTemplate, finger.ISOTemplate, ref score);
                // A template matched with itself should score high; the tests expect at least 90
                // for the same finger.
                Console.WriteLine("MatchISO with itself: " + ret + ", score " + score);
            }

            mfs100.Uninit();
            mfs100.Dispose();
            // ret holds the result of AutoCapture or MatchISO; the result of Uninit is not kept.
            return ret == 0 ? 0 : 1;
        }
    }
}
