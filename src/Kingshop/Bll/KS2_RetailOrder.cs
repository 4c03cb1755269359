using System;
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
    /// 零售订单（KS2_RetailOrder、KS2_RetailOrderDetail）。
    /// </summary>
    public class KS2_RetailOrder
    {
        #region 下载

        /// <summary>
        /// 按时间范围下载店铺的线上订单。
        /// </summary>
        public ApiResult Download(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            SaveOrders(ksCustomerEx, PlatformApi.Query("Order", ksCustomerEx.KSCustomer_ID, timeFrom, timeTo).Rows.Cast<DataRow>());
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 按订单号下载店铺的线上订单。
        /// </summary>
        public ApiResult Download(KSCustomerEx ksCustomerEx, List<string> eOrderIDs)
        {
            int count = SaveOrders(ksCustomerEx, PlatformApi.Query("Order", ksCustomerEx.KSCustomer_ID, eOrderIDs).Rows.Cast<DataRow>());
            if (count == 0)
            {
                return new ApiResult { Code = 0, Msg = "平台上没有找到指定的订单" };
            }
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 下载截至 timeTo 的待卖家缺货处理（WAIT_SELLER_STOCK_OUT）订单。
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(KSCustomerEx ksCustomerEx, DateTime timeTo)
        {
            SaveOrders(ksCustomerEx, PlatformApi.Query("Order", ksCustomerEx.KSCustomer_ID, DateTime.MinValue, timeTo).Rows.Cast<DataRow>()
                .Where(dr => dr["Status"].ConvertToString() == "WAIT_SELLER_STOCK_OUT"));
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 指定时间内下载的订单的条码（列 Barcode，不重复）。
        /// </summary>
        public DataTable GetBarCodeByDownloadTime(DateTime bTime, DateTime eTime)
        {
            return DbHelper.GetTable("SELECT DISTINCT d.Barcode FROM KS2_RetailOrderDetail d JOIN KS2_RetailOrder o ON o.RetailOrderID=d.RetailOrderID"
                + " WHERE o.DownloadTime>=@p0 AND o.DownloadTime<=@p1 AND IFNULL(d.Barcode,'')<>''", bTime, eTime);
        }

        /// <summary>
        /// 保存平台订单（每行一个订单明细），每个店铺的订单号只保存一次；已有的订单只更新线上状态。
        /// 返回处理的订单数。
        /// </summary>
        private static int SaveOrders(KSCustomerEx ksCustomerEx, IEnumerable<DataRow> rows)
        {
            int count = 0;
            foreach (IGrouping<string, DataRow> order in rows.GroupBy(dr => dr["RecordID"].ConvertToString()))
            {
                DataRow first = order.First();
                using (DbHelper db = DbHelper.Open(true))
                {
                    int updated = db.Execute("UPDATE KS2_RetailOrder SET OnlineStatus=@p0 WHERE KSCustomer_ID=@p1 AND EOrderID=@p2",
                        first["Status"].ConvertToString(), ksCustomerEx.KSCustomer_ID, order.Key);
                    if (updated == 0)
                    {
                        db.Execute("INSERT INTO KS2_RetailOrder (KSCustomer_ID, EOrderID, BuyerNick, Status, OnlineStatus, Warehouse_No, DownloadTime) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                            ksCustomerEx.KSCustomer_ID, order.Key, first["Value"].ConvertToString(), "New", first["Status"].ConvertToString(), ksCustomerEx.Warehouse_No, DateTime.Now);
                        long retailOrderID = (long)db.Scalar("SELECT last_insert_rowid()");
                        foreach (DataRow line in order)
                        {
                            string barcode = line["Barcode"].ConvertToString();
                            int qty = line["Qty"].ConvertToInt();
                            InsertDetail(db, retailOrderID, barcode, qty, false);
                            foreach (DataRow promo in KS2_Common.GetRPromo().Select().Where(p => barcode != "" && p["Barcode"].ConvertToString() == barcode))
                            {
                                InsertDetail(db, retailOrderID, promo["GiftBarcode"].ConvertToString(), qty * promo["GiftQty"].ConvertToInt(), true);
                            }
                        }
                    }
                    db.Commit();
                }
                count++;
            }
            return count;
        }

        private static void InsertDetail(DbHelper db, long retailOrderID, string barcode, int qty, bool isGift)
        {
            db.Execute("INSERT INTO KS2_RetailOrderDetail (RetailOrderID, Barcode, Qty, IsGift) VALUES (@p0,@p1,@p2,@p3)", retailOrderID, barcode, qty, isGift ? 1 : 0);
        }

        #endregion

        #region 配货、JITX、平台任务

        public DataTable GetAutoPostRetailOrder()
        {
            throw new NotImplementedException();
        }

        public DataTable AutoSortingRetailOrder(DataTable dtRetailOrder, string user)
        {
            throw new NotImplementedException();
        }

        public string AutoSortingJITXRetailOrder()
        {
            throw new NotImplementedException();
        }

        public string AutoSortingOwnPickRetailOrder()
        {
            throw new NotImplementedException();
        }

        public ApiResult ExecuteOxoOutStock(KSCustomerEx ksCustomerEx, int hours)
        {
            throw new NotImplementedException();
        }

        public DataSet AutoRefuseOrder()
        {
            throw new NotImplementedException();
        }

        public ApiResult DownJitXOrder(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            throw new NotImplementedException();
        }

        public ApiResult WaitWarehouseConfirm(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public ApiResult DownJitXChangeWarehouseApply(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            throw new NotImplementedException();
        }

        public ApiResult DownModifySkuNotify(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            throw new NotImplementedException();
        }

        public void AutoSplitNoBarCodeRetailOrder(string ksCustomer_IDs, DateTime bTime, DateTime eTime)
        {
            throw new NotImplementedException();
        }

        public DataSet GetAllRetailOrderKSCustomer_ID(DataTable dtCustomer, DateTime bTime, DateTime eTime)
        {
            throw new NotImplementedException();
        }

        public ApiResult QimenTradeUserAdd(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public ApiResult FullLink(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public void UploadJDLog(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public void UploadSafeLogByPlatformID(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region 还原

        public void AutoRestoreRetailOrderByIntentRefund()
        {
            throw new NotImplementedException();
        }

        public void AutoRestoreRetailOrder(string ksCustomer_IDs)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
