/*
 * Converts any value to a DateTime via ConvertToDateTime, returning the supplied default when
 * conversion gives null.
 */
using System;
using CommonExtend;

namespace Torvoza.Kingshop.Commons
{
    public static class UstomConvert
    {
        /// <summary>
        /// 转换为时间，无法转换时返回 defaultValue。
        /// </summary>
        public static DateTime ToDateTime<T>(T value, DateTime defaultValue)
        {
            return ((object)value).ConvertToDateTime() ?? defaultValue;
        }
    }
}
