using System;
using System.IO;

namespace Ixdalin_CommonPluginFiles
{
    public static class Loging
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Appends one line to the log file. An empty file name is replaced by a new file in the
        /// temp folder, handed back so that later calls write to the same file.
        /// </summary>
        public static void SendLog(bool isError, string text, ref string logFileName, string source)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(logFileName))
                {
                    logFileName = Path.Combine(Path.GetTempPath(), "Ixdalin_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".log");
                }
                File.AppendAllText(logFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}{4}", DateTime.Now, isError ? "ERROR" : "INFO", source, text, Environment.NewLine));
            }
        }
    }
}
