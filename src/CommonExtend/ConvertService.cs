/*
 * Converts arbitrary objects such as DataRow cells and config text into plain values. Every
 * converter first goes through ConvertToString, so null and DBNull act like an empty string and
 * give 0, false or null instead of throwing.
 */
using System;
using System.Globalization;

namespace CommonExtend
{
    /// <summary>
    /// 类型转换扩展方法。
    /// </summary>
    public static class ConvertService
    {
        /// <summary>
        /// 转换为整数，不是数字时返回0。
        /// </summary>
        public static int ConvertToInt(this object value)
        {
            int result;
            // Trims first, so " 42 " parses as 42. Empty text, "4.5" and values beyond the int
            // range all fail TryParse and give 0.
            return int.TryParse(value.ConvertToString().Trim(), out result) ? result : 0;
        }

        /// <summary>
        /// 1 或 true（不区分大小写）为真。
        /// </summary>
        public static bool ConvertToBool(this object value)
        {
            string str = value.ConvertToString().Trim();
            return str == "1" || string.Equals(str, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A DateTime cell is returned unchanged. Other values are parsed with the invariant
        /// culture, and empty or unparsable text gives null, which callers map to
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime? ConvertToDateTime(this object value)
        {
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            DateTime result;
            return DateTime.TryParse(value.ConvertToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : (DateTime?)null;
        }

        /// <summary>
        /// null 与 DBNull 转为空字符串。
        /// </summary>
        public static string ConvertToString(this object value)
        {
            return value == null || value == DBNull.Value ? "" : value.ToString();
        }
    }
}
