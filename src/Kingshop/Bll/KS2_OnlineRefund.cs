/*
 * Downloads refunds into KS2_OnlineRefund and acts on them. The three download methods differ only
 * in the platform query and in the IsIntent flag they pass to SaveRefunds, which upserts by
 * RefundID. AutoReturn puts refunded quantities back into stock, once per refund.
 * AGSendGoodsCancel cancels unshipped orders and returns stock through KS2_RetailOrder when an
 * order was already sorted. Both open one transaction per row, so a failure on one row does not
 * undo rows committed before it.
 */
using System;
using System.Data;
using System.Linq;
using CommonExtend;
using Kingshop.Entity;
using OnlinePlatform;
using Torvoza.ApiBusiness;

namespace Kingshop.Bll
{
    /// <summary>
    /// 线上退款单（KS2_OnlineRefund）。
    /// </summary>
    public class KS2_OnlineRefund
    {
        /// <summary>
        /// 下载店铺的全部退款单。
        /// </summary>
        public ApiResult Download(KSCustomerEx ksCustomerEx)
        {
            SaveRefunds(ksCustomerEx, PlatformApi.Query("Refund", ksCustomerEx.KSCustomer_ID), 0);
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 下载店铺最近24小时有变化的退款单。
        /// </summary>
        public ApiResult DownloadRefundStatus(KSCustomerEx ksCustomerEx)
        {
            DateTime now = DateTime.Now;
            // The start and end of the window come from the same clock reading taken once, 24
            // hours apart.
            SaveRefunds(ksCustomerEx, PlatformApi.Query("Refund", ksCustomerEx.KSCustomer_ID, now.AddHours(-24), now), 0);
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 下载店铺时间内的退款意向单。
        /// </summary>
        public ApiResult DownAgIntentRefund(KSCustomerEx ksCustomerEx, DateTime bTime, DateTime eTime)
        {
            SaveRefunds(ksCustomerEx, PlatformApi.Query("IntentRefund", ksCustomerEx.KSCustomer_ID, bTime, eTime), 1);
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 已发货订单的退款成功（SUCCESS）且未退货的退款单：数量退回订单明细的仓库，只退一次。
        /// </summary>
        public void AutoReturn()
        {
            // The subquery takes the warehouse of one detail line with the refund's barcode that
            // has a warehouse set. Refunds whose barcode was never sorted get NULL and are
            // filtered out before any write.
            DataTable refunds = DbHelper.GetTable("SELECT r.RefundID, r.Barcode, r.Qty,"
                + " (SELECT d.Warehouse_No FROM KS2_RetailOrderDetail d WHERE d.RetailOrderID=o.RetailOrderID AND d.Barcode=r.Barcode AND IFNULL(d.Warehouse_No,'')<>'' LIMIT 1) AS Warehouse_No"
                + " FROM KS2_OnlineRefund r JOIN KS2_RetailOrder o ON o.KSCustomer_ID=r.KSCustomer_ID AND o.EOrderID=r.EOrderID"
                + " WHERE r.Status=@p0 AND r.IsReturned=0 AND o.Status=@p1", "SUCCESS", "Shipped");
            int count = 0;
            foreach (DataRow dr in refunds.Rows.Cast<DataRow>().Where(r => r["Warehouse_No"].ConvertToString() != ""))
            {
                using (DbHelper db = DbHelper.Open(true))
                {
                    // The IsReturned=0 condition turns the update into a claim: stock is added
                    // only when exactly one row changed, so a refund already returned by another
                    // run is not counted twice.
                    if (db.Execute("UPDATE KS2_OnlineRefund SET IsReturned=1 WHERE RefundID=@p0 AND IsReturned=0", dr["RefundID"]) == 1)
                    {
                        // Adds the quantity back. For example, a refund of 2 against warehouse W1
                        // raises W1's stock for that barcode by 2 and creates the row if it is
                        // absent.
                        KS2_RetailOrder.AddStock(db, dr["Warehouse_No"].ConvertToString(), dr["Barcode"].ConvertToString(), dr["Qty"].ConvertToInt());
                        count++;
                    }
                    db.Commit();
                }
            }
            CommonExtend.Log.SaveLog("自动退货", $"退款单退货入库{count}张");
        }

        /// <summary>
        /// 店铺待卖家同意（WAIT_SELLER_AGREE）且订单未发货的退款单：已配货的退回库存，订单取消，回传 AGCancel，退款成功。
        /// </summary>
        public ApiResult AGSendGoodsCancel(KSCustomerEx ksCustomerEx)
        {
            DataTable refunds = DbHelper.GetTable("SELECT r.RefundID, r.EOrderID, o.RetailOrderID, o.Status FROM KS2_OnlineRefund r"
                + " JOIN KS2_RetailOrder o ON o.KSCustomer_ID=r.KSCustomer_ID AND o.EOrderID=r.EOrderID WHERE r.KSCustomer_ID=@p0 AND r.Status=@p1 AND o.Status<>@p2",
                ksCustomerEx.KSCustomer_ID, "WAIT_SELLER_AGREE", "Shipped");
            foreach (DataRow dr in refunds.Rows)
            {
                using (DbHelper db = DbHelper.Open(true))
                {
                    long retailOrderID = Convert.ToInt64(dr["RetailOrderID"]);
                    // Only Sorted orders hold stock on their detail lines; orders in other
                    // unshipped states are cancelled without any stock movement.
                    if (dr["Status"].ConvertToString() == "Sorted")
                    {
                        KS2_RetailOrder.ReturnStock(db, retailOrderID);
                    }
                    db.Execute("UPDATE KS2_RetailOrder SET Status=@p0 WHERE RetailOrderID=@p1", "Cancelled", retailOrderID);
                    db.Execute("UPDATE KS2_OnlineRefund SET Status=@p0 WHERE RefundID=@p1", "SUCCESS", dr["RefundID"]);
                    // Called before Commit. If the platform call throws, Dispose rolls back the
                    // cancellation and the refund update, so the order stays as it was and is
                    // selected again on the next run.
                    PlatformApi.Save("AGCancel", ksCustomerEx.KSCustomer_ID, dr["RefundID"].ConvertToString(), dr["EOrderID"].ConvertToString(), "", 0, "", "");
                    db.Commit();
                }
            }
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 平台的大促设置（GrandSale）写入系统选项 GrandSaleBeginTime；没有设置时 Code 为 0。
        /// </summary>
        public ApiResult GetGrandSaleOptions()
        {
            DataTable dt = PlatformApi.Query("GrandSale", "");
            if (dt.Rows.Count == 0)
            {
                return new ApiResult { Code = 0, Msg = "平台没有大促设置" };
            }
            // When the platform returns several rows, the Value of the last one is stored.
            new KS2_Options().SaveSystemOptions("GrandSaleBeginTime", dt.Rows[dt.Rows.Count - 1]["Value"].ConvertToString());
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 授权店铺使用消息服务（TmcUser）。
        /// </summary>
        public bool TmcUserPermit(KSCustomerEx ksCustomerEx)
        {
            PlatformApi.Save("TmcUser", ksCustomerEx.KSCustomer_ID, ksCustomerEx.KSCustomer_ID, "", "", 0, "", "");
            return true;
        }

        /// <summary>
        /// 把店铺加入消息分组（TmcGroup），分组名存入 OptionsType41。
        /// </summary>
        public bool TmcGroupAdd(KSCustomerEx ksCustomerEx, string groupName)
        {
            PlatformApi.Save("TmcGroup", ksCustomerEx.KSCustomer_ID, ksCustomerEx.KSCustomer_ID, "", "", 0, "", groupName);
            new KS2_Options().SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType41, groupName);
            return true;
        }

        /// <summary>
        /// 新增或更新退款单，保留 IsReturned。
        /// </summary>
        private static void SaveRefunds(KSCustomerEx ksCustomerEx, DataTable rows, int isIntent)
        {
            using (DbHelper db = DbHelper.Open(true))
            {
                foreach (DataRow dr in rows.Rows)
                {
                    // The upsert on RefundID overwrites the downloaded columns and leaves
                    // IsReturned untouched, so a refund already returned is not returned again.
                    // IsIntent is overwritten too: a plain download after an intent download sets
                    // it back to 0.
                    db.Execute("INSERT INTO KS2_OnlineRefund (RefundID, KSCustomer_ID, EOrderID, Barcode, Qty, Status, IsIntent) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)"
                        + " ON CONFLICT(RefundID) DO UPDATE SET KSCustomer_ID=excluded.KSCustomer_ID, EOrderID=excluded.EOrderID, Barcode=excluded.Barcode, Qty=excluded.Qty, Status=excluded.Status, IsIntent=excluded.IsIntent",
                        dr["RecordID"].ConvertToString(), ksCustomerEx.KSCustomer_ID, dr["OrderID"].ConvertToString(), dr["Barcode"].ConvertToString(), dr["Qty"].ConvertToInt(), dr["Status"].ConvertToString(), isIntent);
                }
                db.Commit();
            }
        }
    }
}
