/*
 * Pushes shipment results and buyer order counts to the platform through PlatformApi.Save. UpLoad
 * sends one Shipment call for each locally shipped order whose online status is not yet SHIPPED
 * and then marks that order, so a rerun skips orders already sent. ExecVIPUp only reads and sends.
 */
using System.Data;
using CommonExtend;
using Kingshop.Entity;
using OnlinePlatform;
using Torvoza.ApiBusiness;

namespace Kingshop.Bll
{
    /// <summary>
    /// 发货回传。
    /// </summary>
    public class KS2_Delivery
    {
        /// <summary>
        /// 回传店铺已发货但线上状态未发货的订单（Shipment，Value 为物流单号），线上状态转为 SHIPPED。
        /// </summary>
        public ApiResult UpLoad(KSCustomerEx ksCustomerEx)
        {
            DataTable orders = DbHelper.GetTable("SELECT RetailOrderID, EOrderID, LogisticsNo FROM KS2_RetailOrder WHERE KSCustomer_ID=@p0 AND Status=@p1 AND IFNULL(OnlineStatus,'')<>@p2",
                ksCustomerEx.KSCustomer_ID, "Shipped", "SHIPPED");
            foreach (DataRow dr in orders.Rows)
            {
                // Each order is sent and then marked in its own statement, with no transaction. If
                // Save throws, that order and the remaining ones stay unmarked and are selected
                // again by the next run.
                PlatformApi.Save("Shipment", ksCustomerEx.KSCustomer_ID, dr["EOrderID"].ConvertToString(), dr["EOrderID"].ConvertToString(), "", 0, "", dr["LogisticsNo"].ConvertToString());
                DbHelper.ExecuteSql("UPDATE KS2_RetailOrder SET OnlineStatus=@p0 WHERE RetailOrderID=@p1", "SHIPPED", dr["RetailOrderID"]);
            }
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 京东店铺的会员升级：每个买家的已发货订单数（Member，RecordID 为买家）。
        /// </summary>
        public void ExecVIPUp()
        {
            // Counts only orders with local status Shipped in JD stores. A buyer with orders in
            // two stores gets one row per store.
            DataTable members = DbHelper.GetTable("SELECT o.KSCustomer_ID, o.BuyerNick, COUNT(*) AS Orders FROM KS2_RetailOrder o JOIN KS2_Customer c ON c.KSCustomer_ID=o.KSCustomer_ID"
                + " WHERE c.PlatformID=@p0 AND o.Status=@p1 GROUP BY o.KSCustomer_ID, o.BuyerNick", (int)EPlatform.JD, "Shipped");
            foreach (DataRow dr in members.Rows)
            {
                PlatformApi.Save("Member", dr["KSCustomer_ID"].ConvertToString(), dr["BuyerNick"].ConvertToString(), "", "", dr["Orders"].ConvertToInt(), "", "");
            }
        }
    }
}
