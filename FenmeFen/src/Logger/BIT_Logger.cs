using Ixdalin_CommonPluginFiles;
using VideoOS.Platform;

namespace FenmeFen.Logger
{
    public enum LoggingLevel { LOG_CLIENT, LOG_VCDDEC };

    internal static class BIT_Logger
    {
        /// <summary>
        /// Writes to the plug-in's own log file.
        /// </summary>
        public static void Log(string text)
        {
            Loging.SendLog(false, text, ref BCA_Definition._LogFileName, "BIT");
        }

        /// <summary>
        /// Writes to the host's log, with the level in the source name.
        /// </summary>
        public static void Log(this EnvironmentManager environmentManager, bool isError, LoggingLevel level, string text)
        {
            environmentManager.Log(isError, "Ixdalin Enhanced Metadata " + level, text);
        }
    }
}
