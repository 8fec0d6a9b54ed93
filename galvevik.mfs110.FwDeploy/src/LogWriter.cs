using System;
using System.IO;

namespace galvevik.loger
{
    /// <summary>
    /// The RD service's log writer: each call appends a time-stamped line to an hourly log file in a
    /// folder under the temp path. Every caller passes false as flag, and nothing shows what it
    /// switches, so it has no effect here.
    /// </summary>
    public class LogWriter
    {
        public static void Write_GALVEVIK_RDService(string log, bool flag)
        {
            try
            {
                string lPath = Path.Combine(Path.GetTempPath(), "GALVEVIK_RDServiceLog");
                string fileName = DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                if (!Directory.Exists(lPath))
                {
                    Directory.CreateDirectory(lPath);
                }

                File.AppendAllText(Path.Combine(lPath, fileName), Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch { }
        }
    }
}
