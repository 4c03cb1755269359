/*
 * Appends timestamped lines to a per-day file under the Log folder of the program directory. The
 * two Exception overloads only build the message text and then pass it to the string overload.
 */
using System;
using System.IO;

namespace CommonExtend
{
    /// <summary>
    /// 日志：追加到程序目录下 Log/yyyy-MM-dd.log。
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        public static void SaveLog(string title, string msg)
        {
            DateTime now = DateTime.Now;
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            // The lock serialises writers in this process, so concurrent lines are not interleaved
            // and the folder creation is not raced.
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                // The file name uses the local date at the moment of the call, so entries written
                // after midnight go into the next day's file.
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyy-MM-dd") + ".log"),
                    $"{now:yyyy-MM-dd HH:mm:ss.fff} [{title}] {msg}{Environment.NewLine}");
            }
        }

        public static void SaveLog(string title, Exception ex)
        {
            SaveLog(title, ex.ToString());
        }

        public static void SaveLog(string title, Exception ex, string msg)
        {
            SaveLog(title, msg + Environment.NewLine + ex);
        }
    }
}
