/*
 * Appends timestamped lines to Wellarex.log in the temp directory through one shared instance. A
 * static lock stops threads in this process from interleaving their writes.
 */
using System;
using System.IO;

namespace Wellarex.Utils
{
    public class Logger
    {
        private static readonly Logger instance = new Logger();

        private static readonly object writeLock = new object();

        public static Logger getInstance()
        {
            return instance;
        }

        public void log(string message)
        {
            lock (writeLock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "Wellarex.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
    }
}
