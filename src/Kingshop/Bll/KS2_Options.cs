/*
 * Stores key-value settings in KS2_Options, keyed by store ID and option name; system options use
 * an empty store ID. Reads return the stored text, or an empty string when no row exists. Writes
 * replace any existing value for the same pair. GetJdOptions reads from the platform on every call
 * instead.
 */
using System.Data;
using CommonExtend;
using Kingshop.Entity;
using OnlinePlatform;

namespace Kingshop.Bll
{
    /// <summary>
    /// 店铺选项与系统选项（KS2_Options，系统选项的 KSCustomer_ID 为空）。
    /// </summary>
    public class KS2_Options
    {
        public string GetOptions(string ksCustomer_ID, EOptionsKey key)
        {
            return GetValue(ksCustomer_ID, key.ToString());
        }

        public void SaveOptions(string ksCustomer_ID, EOptionsKey key, string value)
        {
            SaveValue(ksCustomer_ID, key.ToString(), value);
        }

        public bool IsOptionsTrue(string ksCustomer_ID, EOptionsKey key)
        {
            // True only for "1" or "true" in any case; a missing option is false.
            return GetOptions(ksCustomer_ID, key).ConvertToBool();
        }

        /// <summary>
        /// 系统选项，未设置时为空字符串。
        /// </summary>
        public string GetOptionsData(string name)
        {
            return GetValue("", name);
        }

        public void SaveSystemOptions(string name, string value)
        {
            SaveValue("", name, value);
        }

        /// <summary>
        /// 读取平台的京东选项（JdOption 记录，RecordID 为选项名）。
        /// </summary>
        public string GetJdOptions(string name)
        {
            // Returns the first record whose RecordID equals the name exactly (case-sensitive), or
            // an empty string when none does.
            foreach (DataRow dr in PlatformApi.Query("JdOption", "").Rows)
            {
                if (dr["RecordID"].ConvertToString() == name)
                {
                    return dr["Value"].ConvertToString();
                }
            }
            return "";
        }

        private static string GetValue(string ksCustomer_ID, string key)
        {
            // GetScalar returns null when no row matches, and ConvertToString turns that into an
            // empty string. The store ID is trimmed on both read and write, so padded IDs reach
            // the same row.
            return DbHelper.GetScalar("SELECT OptionsValue FROM KS2_Options WHERE KSCustomer_ID=@p0 AND OptionsKey=@p1", ksCustomer_ID.Trim(), key).ConvertToString();
        }

        private static void SaveValue(string ksCustomer_ID, string key, string value)
        {
            DbHelper.ExecuteSql("INSERT OR REPLACE INTO KS2_Options (KSCustomer_ID, OptionsKey, OptionsValue) VALUES (@p0,@p1,@p2)", ksCustomer_ID.Trim(), key, value);
        }
    }
}
