// Stand-in for the support framework's debug log: writes indented lines to the file that the
// HPSF_DEBUG_LOG environment variable names; without it, logging is off.
using System;
using System.IO;

namespace HP.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Debug log of one application, on when HPSF_DEBUG_LOG names a file.
    /// </summary>
    public static class DebugLog
    {
        /// <summary>
        /// How a line changes the indent: Increase indents the lines after it, Reset goes back to
        /// the margin before it is written.
        /// </summary>
        public enum IndentType
        {
            None,
            Increase,
            Reset
        }

        private static readonly object sync = new object();
        private static StreamWriter writer;
        private static int indent;
        private static string application;

        /// <summary>
        /// True while the log is open.
        /// </summary>
        public static bool IsDebug
        {
            get { return writer != null; }
        }

        /// <summary>
        /// Opens the log for an application when HPSF_DEBUG_LOG is set.
        /// </summary>
        public static void Init(string appName, bool unused1, bool unused2)
        {
            string file = Environment.GetEnvironmentVariable("HPSF_DEBUG_LOG");
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            application = appName;
            writer = new StreamWriter(file, true);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Flush(true);
        }

        /// <summary>
        /// Writes one line at the current indent.
        /// </summary>
        public static void LogDebugMessage(string message, IndentType indentType = IndentType.None)
        {
            lock (sync)
            {
                if (writer == null)
                {
                    return;
                }
                if (indentType == IndentType.Reset)
                {
                    indent = 0;
                }
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + application + "] " + new string(' ', indent * 2) + message);
                if (indentType == IndentType.Increase)
                {
                    indent++;
                }
            }
        }

        /// <summary>
        /// Writes the buffered lines out, and closes the log when asked.
        /// </summary>
        public static void Flush(bool close)
        {
            lock (sync)
            {
                if (writer == null)
                {
                    return;
                }
                writer.Flush();
                if (close)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
