/*
 * Small shared utilities: a version check for this library and a parser for a number embedded in a
 * log line.
 */
using System.Reflection;

namespace BELNOLIN.Common
{
    public static class Helper
    {
        public static void CheckVersion()
        {
            VersionCheck.GetCurrentVersion("BELNOLIN.Common", System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        }

        /// <summary>
        /// Get length of a Log Line
        /// </summary>
        public static int GetLength(string line)
        {
            // Parses the text between the first ':' and the first '>', so "<X:12>" gives 12. A '>'
            // before the ':' or non-numeric text throws.
            int idx = line.IndexOf(':') + 1;
            int len = line.IndexOf('>') - idx;
            return int.Parse(line.Substring(idx, len));
        }
    }
}
