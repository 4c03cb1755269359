/*
 * Looks up stores. Every public query passes a WHERE fragment to GetList, which selects
 * KS2_Customer rows plus four last-run times from KS2_Options and maps each row to a KSCustomerEx.
 * The option keys occupy @p0–@p3, so the fragments here number their own parameters from @p4 and
 * call InList with start 4. Results are ordered by store ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommonExtend;
using Kingshop.Entity;
using OnlinePlatform;

namespace Kingshop.Bll
{
    /// <summary>
    /// 店铺（KS2_Customer）。
    /// </summary>
    public class KS2_Customer
    {
        public KSCustomerEx GetKS2Customer(string ksCustomer_ID)
        {
            // Trims the ID and returns null when no store matches. A null ID is searched as an
            // empty string.
            return GetList("c.KSCustomer_ID=@p4", (ksCustomer_ID ?? "").Trim()).FirstOrDefault();
        }

        /// <summary>
        /// 自动下载订单的店铺（不含天猫国际）。
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForAutoDownload()
        {
            return GetList("c.IsAutoDownload=1 AND c.PlatformID<>@p4", (int)EPlatform.TaobaoInter);
        }

        /// <summary>
        /// 自动同步库存的店铺；指定条码时只取有这些条码线上商品的店铺。
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerForAutoStockSync(DataTable dtBarcode)
        {
            // null means no barcode filter. An empty or null table also gives null, so every
            // auto-stock store is returned.
            HashSet<string> barcodes = KS2_OnlineGoods.GetBarcodes(dtBarcode);
            if (barcodes == null)
            {
                return GetList("c.IsAutoStock=1");
            }
            // For three barcodes the list is "@p4,@p5,@p6", matching the barcodes that GetList
            // appends after the four option keys.
            return GetList("c.IsAutoStock=1 AND EXISTS (SELECT 1 FROM KS2_OnlineGoods g WHERE g.KSCustomer_ID=c.KSCustomer_ID AND g.Barcode IN (" + DbHelper.InList(4, barcodes.Count) + "))", barcodes.Cast<object>().ToArray());
        }

        public List<KSCustomerEx> GetKS2CustomerForAutoReturn()
        {
            return GetList("c.IsAutoReturn=1");
        }

        public List<KSCustomerEx> GetKS2CustomerForAutoReturnCentral()
        {
            return GetList("c.IsAutoReturnCentral=1");
        }

        public List<KSCustomerEx> GetKS2CustomerForAutoExchange()
        {
            return GetList("c.IsAutoExchange=1");
        }

        public List<KSCustomerEx> GetKS2CustomerForOXO()
        {
            return GetList("c.IsOXO=1");
        }

        public List<KSCustomerEx> GetKS2CustomerForAG()
        {
            return GetList("c.IsAG=1");
        }

        public List<KSCustomerEx> GetKS2CustomerForFullLink()
        {
            return GetList("c.IsFullLink=1");
        }

        public List<KSCustomerEx> GetKS2CustomerForAutoDownloadOnlineGoods()
        {
            return GetList("c.IsAutoGoods=1");
        }

        public List<KSCustomerEx> GetKS2CustomerInfoForDownAgIntentRefund()
        {
            return GetList("c.IsIntentRefund=1");
        }

        public List<KSCustomerEx> GetJITXWaitOrderCustomerID()
        {
            return GetList("c.IsJITX=1");
        }

        /// <summary>
        /// 发货用的店铺信息：该店铺，或空列表。
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerInfoForDelivery(string ksCustomer_ID)
        {
            return GetList("c.KSCustomer_ID=@p4", (ksCustomer_ID ?? "").Trim());
        }

        public List<KSCustomerEx> GetAllKsCustomerForPlatformID(int platformID)
        {
            return GetList("c.PlatformID=@p4", platformID);
        }

        /// <summary>
        /// 全量同步库存的店铺：逗号分隔的店铺编号，空则为所有自动同步库存的店铺。
        /// </summary>
        public List<KSCustomerEx> GetKS2CustomerByFullUploadStock(string ksCustomer_IDs)
        {
            // A null or empty string, or one holding only commas and blanks, gives no IDs and
            // falls back to all auto-stock stores.
            object[] ids = DbHelper.SplitList(ksCustomer_IDs);
            if (ids.Length == 0)
            {
                return GetList("c.IsAutoStock=1");
            }
            return GetList("c.KSCustomer_ID IN (" + DbHelper.InList(4, ids.Length) + ")", ids);
        }

        /// <summary>
        /// 上传所有店铺的渠道信息（CustomerInfo，Value 为平台编号）。
        /// </summary>
        public void PushCustomerInfo()
        {
            // 1=1 selects every store and needs no extra parameters.
            foreach (KSCustomerEx ksCustomerEx in GetList("1=1"))
            {
                PlatformApi.Save("CustomerInfo", ksCustomerEx.KSCustomer_ID, ksCustomerEx.KSCustomer_ID, "", "", 0, "", ksCustomerEx.PlatformID.ToString());
            }
        }

        /// <summary>
        /// 按条件取店铺；@p0–@p3 是四个上次执行时间的选项键，条件的参数从 @p4 开始。
        /// </summary>
        private static List<KSCustomerEx> GetList(string where, params object[] args)
        {
            string sql = "SELECT c.*,"
                + " (SELECT OptionsValue FROM KS2_Options o WHERE o.KSCustomer_ID=c.KSCustomer_ID AND o.OptionsKey=@p0) AS LastAutoOrderTime,"
                + " (SELECT OptionsValue FROM KS2_Options o WHERE o.KSCustomer_ID=c.KSCustomer_ID AND o.OptionsKey=@p1) AS LastAutoStockTime,"
                + " (SELECT OptionsValue FROM KS2_Options o WHERE o.KSCustomer_ID=c.KSCustomer_ID AND o.OptionsKey=@p2) AS LastAutoExchangeTime,"
                + " (SELECT OptionsValue FROM KS2_Options o WHERE o.KSCustomer_ID=c.KSCustomer_ID AND o.OptionsKey=@p3) AS LastAutoDownLoadGoodsTime"
                + " FROM KS2_Customer c WHERE " + where + " ORDER BY c.KSCustomer_ID";
            // Bound in this order to @p0–@p3: OptionsType20 gives LastAutoOrderTime, 19 gives
            // LastAutoStockTime, 21 gives LastAutoExchangeTime and 80 gives
            // LastAutoDownLoadGoodsTime. The caller's args follow them.
            object[] keys = { EOptionsKey.OptionsType20.ToString(), EOptionsKey.OptionsType19.ToString(), EOptionsKey.OptionsType21.ToString(), EOptionsKey.OptionsType80.ToString() };
            DataTable dt = DbHelper.GetTable(sql, keys.Concat(args).ToArray());
            // Empty or unparsable times, including a missing KS2_Options row, become
            // DateTime.MinValue. Non-numeric intervals become 0.
            return dt.Rows.Cast<DataRow>().Select(dr => new KSCustomerEx
            {
                KSCustomer_ID = dr["KSCustomer_ID"].ConvertToString(),
                PlatformID = dr["PlatformID"].ConvertToInt(),
                Warehouse_No = dr["Warehouse_No"].ConvertToString(),
                DelCustomer_ID = dr["DelCustomer_ID"].ConvertToString(),
                OrderBeginTime = dr["OrderBeginTime"].ConvertToDateTime() ?? DateTime.MinValue,
                OrderInterval = dr["OrderInterval"].ConvertToInt(),
                StockBeginTime = dr["StockBeginTime"].ConvertToDateTime() ?? DateTime.MinValue,
                StockInterval = dr["StockInterval"].ConvertToInt(),
                ExchangeBeginTime = dr["ExchangeBeginTime"].ConvertToDateTime() ?? DateTime.MinValue,
                ExchangeInterval = dr["ExchangeInterval"].ConvertToInt(),
                GoodsBeginTime = dr["GoodsBeginTime"].ConvertToDateTime() ?? DateTime.MinValue,
                GoodsInterval = dr["GoodsInterval"].ConvertToInt(),
                LastAutoOrderTime = dr["LastAutoOrderTime"].ConvertToDateTime() ?? DateTime.MinValue,
                LastAutoStockTime = dr["LastAutoStockTime"].ConvertToDateTime() ?? DateTime.MinValue,
                LastAutoExchangeTime = dr["LastAutoExchangeTime"].ConvertToDateTime() ?? DateTime.MinValue,
                LastAutoDownLoadGoodsTime = dr["LastAutoDownLoadGoodsTime"].ConvertToDateTime() ?? DateTime.MinValue
            }).ToList();
        }
    }
}
