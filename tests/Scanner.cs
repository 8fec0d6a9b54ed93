using System;
using System.IO;
using System.Windows.Forms;
using GALVEVIK;

namespace Tests
{
    /// <summary>
    /// Plugs the stand-in scanner into the USB folder that the stand-ins read, and places fingers on it.
    /// </summary>
    static class Scanner
    {
        public static readonly string Usb = Path.Combine(Path.GetTempPath(), "GALVEVIK.Tests.usb");
        public static string Folder { get { return Path.Combine(Usb, "MFS100"); } }

        public static void Plug()
        {
            Environment.SetEnvironmentVariable("USB_DEVICES", Usb);
            Directory.CreateDirectory(Folder);
        }

        public static void Unplug()
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }

        /// <summary>
        /// A new MFS100. Its constructor unpacks the native libraries beside the program: the ones there
        /// are removed first, as a library that is loaded must not be rewritten in place.
        /// </summary>
        public static MFS100 Create()
        {
            File.Delete(Path.Combine(Application.StartupPath, "MFS100Dll.dll"));
            File.Delete(Path.Combine(Application.StartupPath, "iengine_ansi_iso.dll"));
            return new MFS100();
        }

        /// <summary>
        /// Draws an elliptic finger of ridges in the direction theta, with the given spacing and a few
        /// ridge endings and bifurcations placed by the seed, and lays it on the glass.
        /// </summary>
        public static void PlaceFinger(double theta, double period, int seed, int width = 260, int height = 360)
        {
            Random random = new Random(seed);
            double[,] forks = new double[6, 3];
            for (int k = 0; k < 6; k++)
            {
                forks[k, 0] = width * (0.25 + random.NextDouble() / 2);
                forks[k, 1] = height * (0.25 + random.NextDouble() / 2);
                forks[k, 2] = random.Next(2) * 2 - 1;
            }

            byte[] pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double ex = (x - width / 2.0) / (width / 2.0 - 10), ey = (y - height / 2.0) / (height / 2.0 - 10);
                    double phase = 2 * Math.PI * (x * Math.Cos(theta) + y * Math.Sin(theta)) / period;
                    for (int k = 0; k < 6; k++)
                    {
                        phase += forks[k, 2] * Math.Atan2(y - forks[k, 1], x - forks[k, 0]);
                    }
                    pixels[y * width + x] = ex * ex + ey * ey > 1 ? (byte)255 : (byte)(128 + 100 * Math.Cos(phase));
                }
            }

            using (FileStream pgm = File.Create(Path.Combine(Folder, "finger.pgm")))
            {
                byte[] header = System.Text.Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
                pgm.Write(header, 0, header.Length);
                pgm.Write(pixels, 0, pixels.Length);
            }
        }

        public static void LiftFinger()
        {
            File.Delete(Path.Combine(Folder, "finger.pgm"));
        }
    }
}
