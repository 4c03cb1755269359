/*
 * Provides a minimal INI reader and a timestamp helper. The reader scans the file line by line,
 * tracks the current section header and returns the first matching key's value; DbHelper uses it
 * to find the connection string.
 */
using System;
using System.IO;

namespace CommonExtend
{
    /// <summary>
    /// 通用方法：配置文件与时间。
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 读取程序目录下 iniName.ini 中 [section] 的 key 值；文件、节或键不存在时返回空字符串。
        /// </summary>
        public static string ReadFromPrivateProfile(string iniName, string section, string key)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iniName + ".ini");
            if (!File.Exists(path))
            {
                return "";
            }
            // Stays null until the first [section] line, so keys that appear before any header
            // never match a requested section.
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // For "[ DataBase ]" the section becomes "DataBase"; the comparison below
                    // ignores case.
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                // index > 0 skips lines without '=' and lines that start with '=' (an empty key).
                // For "ConnectionString = Data Source=a.db" the split is at the first '=', so the
                // value "Data Source=a.db" keeps its own '='.
                int index = line.IndexOf('=');
                if (index > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(index + 1).Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// 当前时间，格式 yyyy-MM-dd HH:mm:ss.fff
        /// </summary>
        public static string DateTimeNowString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }
}
