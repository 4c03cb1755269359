/*
 * Holds one shop's identity and warehouse, plus a begin time, an interval and a last automatic run
 * time for each task, and is passed whole to sync methods such as StockSync.
 */
using System;

namespace Kingshop.Entity
{
    /// <summary>
    /// 店铺（KS2_Customer）及其上次自动任务时间。
    /// </summary>
    public class KSCustomerEx
    {
        /// <summary>
        /// This value keys the shop's online goods, stock sync log rows and options rows.
        /// </summary>
        public string KSCustomer_ID { get; set; }

        /// <summary>
        /// This is compared with EPlatform values, and TaobaoInter triggers an online-goods
        /// download before the stock sync.
        /// </summary>
        public int PlatformID { get; set; }

        /// <summary>
        /// StockSync reads stock quantities only from this warehouse.
        /// </summary>
        public string Warehouse_No { get; set; }

        public string DelCustomer_ID { get; set; }

        public DateTime OrderBeginTime { get; set; }

        public int OrderInterval { get; set; }

        public DateTime StockBeginTime { get; set; }

        public int StockInterval { get; set; }

        public DateTime ExchangeBeginTime { get; set; }

        public int ExchangeInterval { get; set; }

        public DateTime GoodsBeginTime { get; set; }

        public int GoodsInterval { get; set; }

        /// <summary>OptionsType20</summary>
        public DateTime LastAutoOrderTime { get; set; }

        /// <summary>OptionsType19</summary>
        public DateTime LastAutoStockTime { get; set; }

        /// <summary>OptionsType21</summary>
        public DateTime LastAutoExchangeTime { get; set; }

        /// <summary>OptionsType80</summary>
        public DateTime LastAutoDownLoadGoodsTime { get; set; }
    }
}
