using System;
using System.Globalization;

namespace Torvoza.Kingshop.Commons
{
    public static class UstomConvert
    {
        /// <summary>
        /// 转换为时间，无法转换时返回 defaultValue。
        /// </summary>
        public static DateTime ToDateTime<T>(T value, DateTime defaultValue)
        {
            DateTime result;
            return value != null && DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : defaultValue;
        }
    }
}
