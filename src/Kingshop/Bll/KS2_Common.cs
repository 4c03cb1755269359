/*
 * Caches the promotion gift rules for the whole process. GetRPromo loads KS2_RPromo on first use
 * and returns the same DataTable until ClearRPromoCache resets it; one lock guards both methods.
 */
using System.Data;

namespace Kingshop.Bll
{
    /// <summary>
    /// 公共缓存。
    /// </summary>
    public class KS2_Common
    {
        private static readonly object _lock = new object();
        private static DataTable _rPromo;

        /// <summary>
        /// 清除促销赠品（KS2_RPromo）缓存，下次保存订单时重新读取。
        /// </summary>
        public static void ClearRPromoCache()
        {
            lock (_lock)
            {
                _rPromo = null;
            }
        }

        /// <summary>
        /// 促销赠品规则（Barcode, GiftBarcode, GiftQty），读一次后缓存。
        /// </summary>
        internal static DataTable GetRPromo()
        {
            lock (_lock)
            {
                if (_rPromo == null)
                {
                    // Loaded inside the lock, so concurrent first callers wait for a single query
                    // instead of each running their own.
                    _rPromo = DbHelper.GetTable("SELECT Barcode, GiftBarcode, GiftQty FROM KS2_RPromo");
                }
                return _rPromo;
            }
        }
    }
}
