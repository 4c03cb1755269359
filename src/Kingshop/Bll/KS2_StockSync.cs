/*
 * Pushes each online SKU's warehouse quantity for one shop to the platform, then stores that
 * quantity locally and logs it. FullStockSync runs StockSync over all goods and remaps its code,
 * and ClearOldStockLog trims the sync log by age.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CommonExtend;
using Kingshop.Entity;
using OnlinePlatform;
using Torvoza.ApiBusiness;

namespace Kingshop.Bll
{
    /// <summary>
    /// 同步库存到平台。
    /// </summary>
    public class KS2_StockSync
    {
        /// <summary>
        /// 把店铺仓库的库存同步到店铺的线上商品（指定条码时只同步这些条码）。
        /// </summary>
        public ApiResult StockSync(KSCustomerEx ksCustomerEx, DataTable dtBarcode)
        {
            // TaobaoInter shops run the online-goods download before the query below reads
            // KS2_OnlineGoods.
            if (ksCustomerEx.PlatformID == (int)EPlatform.TaobaoInter)
            {
                new KS2_OnlineGoods().OnlineGoodsDownload(ksCustomerEx, dtBarcode);
            }
            HashSet<string> barcodes = KS2_OnlineGoods.GetBarcodes(dtBarcode);
            // The LEFT JOIN keeps goods with no stock row in the shop's warehouse, and IFNULL
            // makes their quantity 0, so such a SKU is pushed to the platform as 0.
            DataTable goods = DbHelper.GetTable("SELECT g.SkuID, g.Barcode, IFNULL(s.Qty,0) AS Qty FROM KS2_OnlineGoods g"
                + " LEFT JOIN KS2_Stock s ON s.Warehouse_No=@p1 AND s.Barcode=g.Barcode WHERE g.KSCustomer_ID=@p0 ORDER BY g.SkuID",
                ksCustomerEx.KSCustomer_ID, ksCustomerEx.Warehouse_No);
            foreach (DataRow dr in goods.Rows)
            {
                string barcode = dr["Barcode"].ConvertToString();
                // A null set means no filter, so every row is synced; otherwise any row whose
                // barcode is not in the set is skipped.
                if (barcodes != null && !barcodes.Contains(barcode))
                {
                    continue;
                }
                int qty = dr["Qty"].ConvertToInt();
                PlatformApi.Save("Stock", ksCustomerEx.KSCustomer_ID, dr["SkuID"].ConvertToString(), "", barcode, qty, "", "");
                // Each row gets its own DbHelper scope and Commit, so if a later row throws, the
                // earlier rows have already had Commit called.
                using (DbHelper db = DbHelper.Open(true))
                {
                    db.Execute("UPDATE KS2_OnlineGoods SET Qty=@p0 WHERE KSCustomer_ID=@p1 AND SkuID=@p2", qty, ksCustomerEx.KSCustomer_ID, dr["SkuID"].ConvertToString());
                    db.Execute("INSERT INTO KS2_StockSyncLog (KSCustomer_ID, Barcode, Qty, SyncTime) VALUES (@p0,@p1,@p2,@p3)", ksCustomerEx.KSCustomer_ID, barcode, qty, DateTime.Now);
                    db.Commit();
                }
            }
            // The sync time is recorded only after the loop finishes without an exception.
            new KS2_Options().SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType19, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 全量同步店铺所有线上商品的库存；成功时 Code 为 0。
        /// </summary>
        public ApiResult FullStockSync(KSCustomerEx ksCustomerEx)
        {
            ApiResult result = StockSync(ksCustomerEx, null);
            // StockSync's Code 1 becomes 0 here, any Code of 0 or less becomes 1, and Msg is
            // passed through unchanged.
            return new ApiResult { Code = result.Code > 0 ? 0 : 1, Msg = result.Msg };
        }

        /// <summary>
        /// 删除 days 天以前的库存同步日志。
        /// </summary>
        public void ClearOldStockLog(int days)
        {
            // The cutoff is now minus days: days 30 deletes rows older than 30 days, and days 0
            // deletes every row logged before now.
            int count = DbHelper.ExecuteSql("DELETE FROM KS2_StockSyncLog WHERE SyncTime<@p0", DateTime.Now.AddDays(-days));
            CommonExtend.Log.SaveLog("清理库存同步日志", $"删除{count}条{days}天以前的库存同步日志");
        }
    }
}
