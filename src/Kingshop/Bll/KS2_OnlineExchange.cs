/*
 * Copies the platform's exchange records for one store and time range into KS2_OnlineExchange
 * inside a single transaction. Either the whole batch is stored, or none of it is if any insert
 * fails.
 */
using System;
using System.Data;
using CommonExtend;
using Kingshop.Entity;
using OnlinePlatform;
using Torvoza.ApiBusiness;

namespace Kingshop.Bll
{
    /// <summary>
    /// 线上换货单（KS2_OnlineExchange）。
    /// </summary>
    public class KS2_OnlineExchange
    {
        /// <summary>
        /// 下载店铺时间内的换货单（Value 为新条码）。
        /// </summary>
        public ApiResult Download(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            using (DbHelper db = DbHelper.Open(true))
            {
                foreach (DataRow dr in PlatformApi.Query("Exchange", ksCustomerEx.KSCustomer_ID, timeFrom, timeTo).Rows)
                {
                    // INSERT OR REPLACE removes any existing row that conflicts on a unique
                    // constraint before inserting. Downloading the same exchange again therefore
                    // replaces the row with the platform's current data instead of failing.
                    db.Execute("INSERT OR REPLACE INTO KS2_OnlineExchange (ExchangeID, KSCustomer_ID, EOrderID, Barcode, NewBarcode, Qty, Status) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                        dr["RecordID"].ConvertToString(), ksCustomerEx.KSCustomer_ID, dr["OrderID"].ConvertToString(), dr["Barcode"].ConvertToString(), dr["Value"].ConvertToString(), dr["Qty"].ConvertToInt(), dr["Status"].ConvertToString());
                }
                db.Commit();
            }
            return new ApiResult { Code = 1, Msg = "" };
        }
    }
}
