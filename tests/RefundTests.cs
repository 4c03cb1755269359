/*
 * Exercises refund, exchange and refund-driven order work. Each test seeds shops, orders whose
 * lines may name a warehouse, local refund rows or platform records. It runs
 * StockSyncThread.StartThread(true) or the refund command. It then checks order statuses, stock
 * per warehouse and barcode, the refund and exchange tables, saved options and records written to
 * the platform. Refund inserts rows straight into KS2_OnlineRefund, each for one unit of B1, so
 * later steps start from a known state.
 */
using System;
using System.Data;
using System.Linq;
using Kingshop.Bll;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using Xunit;

namespace KingshopAutoSyncService.Tests
{
    public class RefundTests : TestBase
    {
        private static void Refund(string refundID, string shop, string eOrderID, string status, int isIntent = 0)
        {
            Db("INSERT INTO KS2_OnlineRefund (RefundID, KSCustomer_ID, EOrderID, Barcode, Qty, Status, IsIntent) VALUES (@p0,@p1,@p2,'B1',1,@p3,@p4)", refundID, shop, eOrderID, status, isIntent);
        }

        /// <summary>
        /// R1 is a completed refund on shipped E1, so one unit of B1 returns to W2 (0 to 1) and R1
        /// gets IsReturned=1. R2 still waits for agreement, and R3's order E2 is only Sorted, so
        /// neither returns stock. Re-saving R1 with a newer time and rerunning leaves W2 at 1, so a
        /// refund returns stock only once.
        /// </summary>
        [Fact]
        public void AutoReturnDownloadsRefundsAndReturnsShippedStockOnce()
        {
            Configure("AutoReturn=1");
            Shop("RF1", "IsAutoReturn=1");
            Order("RF1", "E1", "Shipped", DateTime.Now, "B1:2@W2");
            Order("RF1", "E2", "Sorted", DateTime.Now, "B1:1@W2");
            Platform("Refund", "RF1", "R1", "E1", "B1", 1, "SUCCESS", "", DateTime.Now.AddDays(-5));
            Platform("Refund", "RF1", "R2", "E1", "B1", 1, "WAIT_SELLER_AGREE", "", DateTime.Now);
            Platform("Refund", "RF1", "R3", "E2", "B1", 1, "SUCCESS", "", DateTime.Now);

            new StockSyncThread().StartThread(true);
            Assert.Equal("执行完成，详细信息请查看日志。", OrderDownloadTests.Run("refund"));

            Assert.Equal(1L, StockOf("W2", "B1"));
            Assert.Equal("R1:1,R2:0,R3:0", string.Join(",", Query("SELECT RefundID, IsReturned FROM KS2_OnlineRefund ORDER BY RefundID").Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1])));
            Platform("Refund", "RF1", "R1", "E1", "B1", 1, "SUCCESS", "", DateTime.Now);
            OrderDownloadTests.Run("refund");
            Assert.Equal(1L, StockOf("W2", "B1"));
        }

        /// <summary>
        /// Only refunds of the last day follow the download: R1 (2 hours old) is saved, R2 (30
        /// hours) is not. RF3, with PlatformID=2, is logged as unable to fetch refunds by time
        /// range and skipped.
        /// </summary>
        [Fact]
        public void CentralRefundsOfTheLastDayFollowTheOrderDownloadAndSkipShopify()
        {
            Configure("ExecutionMode=1");
            Shop("RF2", "IsAutoDownload=1, IsAutoReturnCentral=1");
            Shop("RF3", "IsAutoReturnCentral=1, PlatformID=2");
            Platform("Refund", "RF2", "R1", "E1", "B1", 1, "SUCCESS", "", DateTime.Now.AddHours(-2));
            Platform("Refund", "RF2", "R2", "E1", "B1", 1, "SUCCESS", "", DateTime.Now.AddHours(-30));
            Platform("Refund", "RF3", "R3", "E3", "B1", 1, "SUCCESS", "", DateTime.Now.AddHours(-2));

            new StockSyncThread().StartThread(true);

            Assert.Equal("R1", string.Join(",", Query("SELECT RefundID FROM KS2_OnlineRefund").Rows.Cast<DataRow>().Select(r => r[0])));
            Assert.Contains("店铺[RF3]是shopify平台, 不支持按时间范围获取退款单, 跳过……", NewLog());
        }

        /// <summary>
        /// Refunds awaiting agreement cancel orders not yet shipped. Sorted E1 becomes Cancelled
        /// and its 2 units go back to W1, an AGCancel record R1:E1 is written, and local R1 turns
        /// SUCCESS. Shipped E2 keeps its status and R2 stays waiting. E3's refund is already
        /// SUCCESS, so New E3 is untouched.
        /// </summary>
        [Fact]
        public void AgCancelCancelsUnshippedOrdersWithWaitingRefunds()
        {
            Configure("Time:AutoAGApartMinute=5");
            Shop("RF4", "IsAG=1");
            long sorted = Order("RF4", "E1", "Sorted", DateTime.Now, "B1:2@W1");
            long shipped = Order("RF4", "E2", "Shipped", DateTime.Now, "B1:1@W1");
            long agreed = Order("RF4", "E3", "New", DateTime.Now, "B1:1");
            Refund("R1", "RF4", "E1", "WAIT_SELLER_AGREE");
            Refund("R2", "RF4", "E2", "WAIT_SELLER_AGREE");
            Refund("R3", "RF4", "E3", "SUCCESS");

            new StockSyncThread().StartThread(true);

            Assert.Equal("Cancelled,Shipped,New", string.Join(",", new[] { sorted, shipped, agreed }.Select(Status)));
            Assert.Equal(2L, StockOf("W1", "B1"));
            Assert.Equal("R1:E1", string.Join(",", Records("AGCancel", "RF4").Rows.Cast<DataRow>().Select(r => r["RecordID"] + ":" + r["OrderID"])));
            Assert.Equal("SUCCESS,WAIT_SELLER_AGREE", string.Join(",", Query("SELECT Status FROM KS2_OnlineRefund WHERE RefundID IN ('R1','R2') ORDER BY RefundID").Rows.Cast<DataRow>().Select(r => r[0])));
        }

        /// <summary>
        /// The first pass has no GrandSale record, so nothing is downloaded, permitted or saved. In
        /// the second pass RF5 starts 36 hours back, taking I1 (1 day) but not I0 (20 days). RF6
        /// starts at the sale begin 10 days back and takes I2 (5 days), which RF5's start would
        /// miss. RF11 also starts at the sale begin, which excludes I3 (20 days). Only RF5 gets a
        /// TmcUser record, both shops end in group grp1, and RF6's saved oldgrp is replaced.
        /// </summary>
        [Fact]
        public void IntentRefundsNeedGrandSaleAndPermitAndGroupEachShopOnce()
        {
            Configure();
            Shop("RF5", "IsIntentRefund=1");
            Shop("RF6", "IsIntentRefund=1");
            new KS2_Options().SaveOptions("RF6", EOptionsKey.OptionsType41, "oldgrp");
            Platform("IntentRefund", "RF5", "I1", "E1", "B1", 1, "WAIT_SELLER_AGREE", "", DateTime.Now.AddDays(-1));
            Platform("IntentRefund", "RF5", "I0", "E0", "B1", 1, "WAIT_SELLER_AGREE", "", DateTime.Now.AddDays(-20));

            new StockSyncThread().StartThread(true);
            Assert.Equal(0, Records("TmcUser", "RF5").Rows.Count);
            Assert.Equal("", new KS2_Options().GetOptions("RF5", EOptionsKey.OptionsType40));

            // RF6 has no saved time of its own: it starts from GrandSaleBeginTime, not from RF5's.
            new KS2_Options().SaveOptions("RF5", EOptionsKey.OptionsType40, DateTime.Now.AddHours(-36).ToString("yyyy-MM-dd HH:mm:ss"));
            Platform("IntentRefund", "RF6", "I2", "E2", "B1", 1, "WAIT_SELLER_AGREE", "", DateTime.Now.AddDays(-5));
            Platform("GrandSale", "", "G", "", "", 0, "", DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now);
            // A saved time that does not parse counts as none: RF11 starts from GrandSaleBeginTime too.
            Shop("RF11", "IsIntentRefund=1");
            new KS2_Options().SaveOptions("RF11", EOptionsKey.OptionsType40, "not a time");
            Platform("IntentRefund", "RF11", "I3", "E3", "B1", 1, "WAIT_SELLER_AGREE", "", DateTime.Now.AddDays(-20));
            new StockSyncThread().StartThread(true);

            Assert.Equal("I1:1,I2:1", string.Join(",", Query("SELECT RefundID, IsIntent FROM KS2_OnlineRefund ORDER BY RefundID").Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1])));
            Assert.Equal("1,0", Records("TmcUser", "RF5").Rows.Count + "," + Records("TmcUser", "RF6").Rows.Count);
            Assert.Equal("grp1,grp1", Records("TmcGroup", "RF5").Rows[0]["Value"] + "," + Records("TmcGroup", "RF6").Rows[0]["Value"]);
            Assert.Equal("grp1", new KS2_Options().GetOptions("RF6", EOptionsKey.OptionsType41));
            Assert.NotEqual("", new KS2_Options().GetOptions("RF6", EOptionsKey.OptionsType40));

            // With every saved time cleared and RF5's platform group changed to gone, the next
            // pass leaves that group as it is, so a grouped shop is not grouped again.
            Db("UPDATE KS2_Options SET OptionsValue='' WHERE OptionsKey='OptionsType40'");
            Platform("TmcGroup", "RF5", "RF5", "", "", 0, "", "gone", DateTime.Now);
            new StockSyncThread().StartThread(true);
            Assert.Equal("gone", Records("TmcGroup", "RF5").Rows[0]["Value"]);
        }

        /// <summary>
        /// Only shops named in ReturnAutoRestoreCustomerByStandard are handled. RF7's sorted E1
        /// with a refund becomes Restored, its 2 units return to W1 and its lines lose their
        /// warehouse. E2 has no refund and RF8 is unlisted, so both stay Sorted.
        /// </summary>
        [Fact]
        public void SortedOrdersWithRefundsOfListedShopsAreRestored()
        {
            Configure("IsOpenReturnAutoRestoreByStandard=1", "ReturnAutoRestoreCustomerByStandard=RF7");
            Shop("RF7");
            Shop("RF8");
            long refunded = Order("RF7", "E1", "Sorted", DateTime.Now, "B1:2@W1");
            long noRefund = Order("RF7", "E2", "Sorted", DateTime.Now, "B1:1@W1");
            long otherShop = Order("RF8", "E3", "Sorted", DateTime.Now, "B1:1@W1");
            Refund("R1", "RF7", "E1", "SUCCESS");
            Refund("R3", "RF8", "E3", "SUCCESS");

            new StockSyncThread().StartThread(true);

            Assert.Equal("Restored,Sorted,Sorted", string.Join(",", new[] { refunded, noRefund, otherShop }.Select(Status)));
            Assert.Equal(2L, StockOf("W1", "B1"));
            Assert.Equal(0L, DbHelper.GetScalar("SELECT COUNT(*) FROM KS2_RetailOrderDetail WHERE RetailOrderID=@p0 AND Warehouse_No IS NOT NULL", refunded));
        }

        [Fact]
        public void IntentRefundTimerRestoresOnlyOrdersWithIntentRefunds()
        {
            Configure("AutoRestoreRetailOrderByIntentRefund=1");
            Shop("RF9");
            long intent = Order("RF9", "E1", "Sorted", DateTime.Now, "B1:2@W1");
            long plain = Order("RF9", "E2", "Sorted", DateTime.Now, "B1:1@W1");
            Refund("R1", "RF9", "E1", "WAIT_SELLER_AGREE", 1);
            Refund("R2", "RF9", "E2", "SUCCESS");
            try
            {
                new StockSyncThread().StartThread(true);
            }
            finally
            {
                // The finally removes the timer the pass registers, so it cannot run in later
                // tests even after a failed assertion.
                CustomTimers.Delete("AutoRestoreRetailOrderByIntentRefund");
            }

            // Only E1, whose refund has IsIntent=1, is restored and returns 2 units to W1. E2's
            // plain completed refund leaves it Sorted.
            Assert.Equal("Restored,Sorted", Status(intent) + "," + Status(plain));
            Assert.Equal(2L, StockOf("W1", "B1"));
        }

        /// <summary>
        /// ExchangeBeginTime is 30 days back, so X1 (20 days) and X2 (1 day) are saved with
        /// NewBarcode taken from the record's Value. X0 (31 days) is left out. Progress goes to
        /// OptionsType21, and an immediate ExchangDownload(false) falls inside the 60-minute
        /// ExchangeInterval, so X3 is not fetched and the count stays 2.
        /// </summary>
        [Fact]
        public void ExchangesAreDownloadedInWindowsAndSkippedWithinTheirInterval()
        {
            Configure();
            Shop("RF10", "IsAutoExchange=1, ExchangeInterval=60");
            Db("UPDATE KS2_Customer SET ExchangeBeginTime=@p0", DateTime.Now.AddDays(-30));
            Platform("Exchange", "RF10", "X1", "E1", "B1", 1, "WAIT", "B2", DateTime.Now.AddDays(-20));
            Platform("Exchange", "RF10", "X2", "E2", "B1", 1, "WAIT", "B3", DateTime.Now.AddDays(-1));
            Platform("Exchange", "RF10", "X0", "E0", "B1", 1, "WAIT", "B3", DateTime.Now.AddDays(-31));

            new StockSyncThread().StartThread(true);

            Assert.Equal("X1:B2,X2:B3", string.Join(",", Query("SELECT ExchangeID, NewBarcode FROM KS2_OnlineExchange ORDER BY ExchangeID").Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1])));
            Assert.NotEqual("", new KS2_Options().GetOptions("RF10", EOptionsKey.OptionsType21));
            Platform("Exchange", "RF10", "X3", "E3", "B1", 1, "WAIT", "B4", DateTime.Now);
            new StockSyncThread().ExchangDownload(false);
            Assert.Equal(2L, DbHelper.GetScalar("SELECT COUNT(*) FROM KS2_OnlineExchange"));
        }
    }
}
