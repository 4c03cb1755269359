/*
 * Downloads a store's platform goods into KS2_OnlineGoods and provides the barcode filter that
 * KS2_Customer also uses. The filter is a set of barcodes, or null for no filter, and the download
 * writes all kept rows in one transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommonExtend;
using Kingshop.Entity;
using OnlinePlatform;
using Torvoza.ApiBusiness;

namespace Kingshop.Bll
{
    /// <summary>
    /// 线上商品（KS2_OnlineGoods）。
    /// </summary>
    public class KS2_OnlineGoods
    {
        /// <summary>
        /// 下载店铺的线上商品（指定条码时只下载这些条码）。
        /// </summary>
        public ApiResult OnlineGoodsDownload(KSCustomerEx ksCustomerEx, DataTable dtBarcode)
        {
            HashSet<string> barcodes = GetBarcodes(dtBarcode);
            using (DbHelper db = DbHelper.Open(true))
            {
                foreach (DataRow dr in PlatformApi.Query("Goods", ksCustomerEx.KSCustomer_ID).Rows)
                {
                    // With a filter, rows whose barcode is not in the set are skipped. HashSet's
                    // default comparer is case-sensitive, so "ab1" does not match "AB1".
                    if (barcodes == null || barcodes.Contains(dr["Barcode"].ConvertToString()))
                    {
                        db.Execute("INSERT OR REPLACE INTO KS2_OnlineGoods (KSCustomer_ID, SkuID, Barcode, Qty) VALUES (@p0,@p1,@p2,@p3)",
                            ksCustomerEx.KSCustomer_ID, dr["RecordID"].ConvertToString(), dr["Barcode"].ConvertToString(), dr["Qty"].ConvertToInt());
                    }
                }
                db.Commit();
            }
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 条码表（列 Barcode）中的条码；没有指定条码时为 null。
        /// </summary>
        internal static HashSet<string> GetBarcodes(DataTable dtBarcode)
        {
            if (dtBarcode == null || dtBarcode.Rows.Count == 0)
            {
                return null;
            }
            // Duplicate barcodes collapse into one entry, and a null or DBNull cell adds an empty
            // string.
            return new HashSet<string>(dtBarcode.Rows.Cast<DataRow>().Select(dr => dr["Barcode"].ConvertToString()));
        }
    }
}
