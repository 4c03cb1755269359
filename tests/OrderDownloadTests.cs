/*
 * Drives the order download from start to finish. Each test seeds settings, shops, database rows
 * and platform records, then runs one pass of StockSyncThread.StartThread(true) or the console
 * entry point. It then checks KS2 tables, saved options, platform records and the new log text.
 * Platform records carry a Modified time, so offsets from now place them inside or outside the
 * range a run fetches. Run captures the console around Program.Main so command replies can be
 * compared as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Kingshop.Entity;
using Kingshop.Bll;
using Xunit;

namespace KingshopAutoSyncService.Tests
{
    public class OrderDownloadTests : TestBase
    {
        /// <summary>
        /// OD1's order E1 has B1×3 and B2×1, and the promo row (B1, G1, 2) adds gift line G1 with
        /// 3×2=6 and IsGift=1. OD2 has no Warehouse_No, so its download fails with the
        /// missing-shipper log line and saves no OptionsType20 progress. That failure does not stop
        /// OD1, which gets warehouse W1.
        /// </summary>
        [Fact]
        public void RunDownloadsOrdersWithGiftsAndFailsShopWithoutWarehouseAlone()
        {
            Configure("ExecutionMode=1");
            Shop("OD1", "IsAutoDownload=1");
            Shop("OD2", "IsAutoDownload=1, Warehouse_No=NULL");
            Db("INSERT INTO KS2_RPromo VALUES ('B1','G1',2)");
            Platform("Order", "OD1", "E1", "", "B1", 3, "WAIT_SELLER_SEND_GOODS", "nick1", DateTime.Now.AddHours(-1));
            Platform("Order", "OD1", "E1", "", "B2", 1, "WAIT_SELLER_SEND_GOODS", "nick1", DateTime.Now.AddHours(-1));
            Platform("Order", "OD2", "E2", "", "B1", 1, "WAIT_SELLER_SEND_GOODS", "nick2", DateTime.Now.AddHours(-1));

            new StockSyncThread().StartThread(true);

            var order = Query("SELECT * FROM KS2_RetailOrder").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal("E1", order["EOrderID"]);
            Assert.Equal("New", order["Status"]);
            Assert.Equal("W1", order["Warehouse_No"]);
            Assert.Equal("nick1", order["BuyerNick"]);
            var lines = Query("SELECT Barcode, Qty, IsGift FROM KS2_RetailOrderDetail ORDER BY Barcode").Rows;
            Assert.Equal("B1:3:0,B2:1:0,G1:6:1", string.Join(",", lines.Cast<System.Data.DataRow>().Select(r => $"{r[0]}:{r[1]}:{r[2]}")));
            Assert.NotEqual("", new KS2_Options().GetOptions("OD1", EOptionsKey.OptionsType20));
            Assert.Equal("", new KS2_Options().GetOptions("OD2", EOptionsKey.OptionsType20));
            Assert.Contains("店铺[OD2]的订单下载结束，结果：失败，消息：未配置默认的发货单位", NewLog());
        }

        /// <summary>
        /// With two download workers, the second pass must update OnlineStatus of the existing E3
        /// row rather than add one, since Single() needs exactly one row.
        /// </summary>
        [Fact]
        public void MultiThreadedDownloadSavesOrdersAndUpdatesKnownOnlineStatus()
        {
            Configure("ExecutionMode=1", "EnableMultiThreaded=1", "OrderDownloadThreadQuantity=2");
            Shop("OD3", "IsAutoDownload=1");
            Platform("Order", "OD3", "E3", "", "B1", 1, "WAIT_SELLER_SEND_GOODS", "", DateTime.Now.AddHours(-1));
            new StockSyncThread().StartThread(true);
            // This Modified time is a minute earlier than the progress the first pass saved. E3 is
            // still fetched because a rerun reaches back about twelve minutes, as the split-window
            // test shows.
            Platform("Order", "OD3", "E3", "", "B1", 1, "TRADE_CLOSED", "", DateTime.Now.AddMinutes(-1));

            new StockSyncThread().StartThread(true);

            Assert.Equal("TRADE_CLOSED", Query("SELECT OnlineStatus FROM KS2_RetailOrder WHERE EOrderID='E3'").Rows.Cast<System.Data.DataRow>().Single()[0]);
            Assert.Contains("店铺[OD3]的线程分配成功", NewLog());
        }

        /// <summary>
        /// OrderBeginTime is 40 days back and no progress is saved, so the run covers the whole
        /// backlog. Orders 39, 25, 14 and 1 days old all arrive, window edges included. OLD, at 41
        /// days, precedes the begin time and is left out.
        /// </summary>
        [Fact]
        public void BacklogIsFetchedInFifteenDayWindowsFromBeginTime()
        {
            Configure("ExecutionMode=1");
            Shop("OD4", "IsAutoDownload=1");
            Db("UPDATE KS2_Customer SET OrderBeginTime=@p0", DateTime.Now.AddDays(-40));
            Platform("Order", "OD4", "OLD", "", "B1", 1, "S", "", DateTime.Now.AddDays(-41));
            foreach (int day in new[] { 39, 25, 14, 1 })
            {
                Platform("Order", "OD4", "D" + day, "", "B1", 1, "S", "", DateTime.Now.AddDays(-day));
            }

            new StockSyncThread().StartThread(true);

            Assert.Equal("D1,D14,D25,D39", string.Join(",", Query("SELECT EOrderID FROM KS2_RetailOrder ORDER BY EOrderID").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
        }

        /// <summary>
        /// Progress is 3 hours back and SplitOrderDownTime=60, and with the twelve-minute overlap
        /// fetching starts 3h12m back. So INSIDE (3h10m) is taken and BEFORE (3h14m) is not. LATE
        /// (30 minutes) is reached by the last window, and progress is then saved within the last
        /// minute.
        /// </summary>
        [Fact]
        public void SplitWindowsSaveProgressAndRerunOverlapsTwelveMinutes()
        {
            Configure("ExecutionMode=1", "SplitOrderDownTime=60");
            Shop("OD5", "IsAutoDownload=1");
            new KS2_Options().SaveOptions("OD5", EOptionsKey.OptionsType20, DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss"));
            Platform("Order", "OD5", "INSIDE", "", "B1", 1, "S", "", DateTime.Now.AddHours(-3).AddMinutes(-10));
            Platform("Order", "OD5", "BEFORE", "", "B1", 1, "S", "", DateTime.Now.AddHours(-3).AddMinutes(-14));
            Platform("Order", "OD5", "LATE", "", "B1", 1, "S", "", DateTime.Now.AddMinutes(-30));

            new StockSyncThread().StartThread(true);

            Assert.Equal("INSIDE,LATE", string.Join(",", Query("SELECT EOrderID FROM KS2_RetailOrder ORDER BY EOrderID").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.True(DateTime.Parse(new KS2_Options().GetOptions("OD5", EOptionsKey.OptionsType20)) > DateTime.Now.AddMinutes(-1));
        }

        /// <summary>
        /// Only listed shops run. OD6 downloads without IsAutoDownload, while OD8 has the flag but
        /// is unlisted. OD7 is listed but has PlatformID=1 and is skipped, and the unknown id NOPE
        /// causes no failure.
        /// </summary>
        [Fact]
        public void ListedShopsOnlyAndNeverTaobaoInter()
        {
            Configure("ExecutionMode=1", "KSCustomerIDs=OD6,OD7,NOPE");
            Shop("OD6");
            Shop("OD7", "PlatformID=1");
            Shop("OD8", "IsAutoDownload=1");
            foreach (string shop in new[] { "OD6", "OD7", "OD8" })
            {
                Platform("Order", shop, "E" + shop, "", "B1", 1, "S", "", DateTime.Now.AddHours(-1));
            }

            new StockSyncThread().StartThread(true);

            Assert.Equal("EOD6", string.Join(",", Query("SELECT EOrderID FROM KS2_RetailOrder").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
        }

        /// <summary>
        /// Both orders are 30 days old, before the usual begin time. The flag still brings in the
        /// WAIT_SELLER_STOCK_OUT order but not the other one.
        /// </summary>
        [Fact]
        public void WaitSellerStockOutOrdersBeforeBeginTimeAreFetchedWhenSet()
        {
            Configure("ExecutionMode=1", "DownloadWaitSellerStockOutOrders=1");
            Shop("OD9", "IsAutoDownload=1");
            Platform("Order", "OD9", "OUT", "", "B1", 1, "WAIT_SELLER_STOCK_OUT", "", DateTime.Now.AddDays(-30));
            Platform("Order", "OD9", "OTHER", "", "B1", 1, "WAIT_SELLER_SEND_GOODS", "", DateTime.Now.AddDays(-30));

            new StockSyncThread().StartThread(true);

            Assert.Equal("OUT", string.Join(",", Query("SELECT EOrderID FROM KS2_RetailOrder").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
        }

        /// <summary>
        /// OD10 is flagged by OptionsType15=1 and downloads E10 with B1 only, so one record K1:B1:5
        /// is sent from W1's 5 units. K2 (B2) is not sent because no downloaded order carries it.
        /// Unflagged OD11 sends nothing although its K3 also maps to B1.
        /// </summary>
        [Fact]
        public void InstantStockSyncSendsOnlyDownloadedBarcodesOfFlaggedShops()
        {
            Configure("ExecutionMode=1");
            Shop("OD10", "IsAutoDownload=1");
            Shop("OD11", "IsAutoDownload=1");
            new KS2_Options().SaveOptions("OD10", EOptionsKey.OptionsType15, "1");
            Db("INSERT INTO KS2_Stock VALUES ('W1','B1',5),('W1','B2',8)");
            Db("INSERT INTO KS2_OnlineGoods VALUES ('OD10','K1','B1',0),('OD10','K2','B2',0),('OD11','K3','B1',0)");
            Platform("Order", "OD10", "E10", "", "B1", 1, "S", "", DateTime.Now.AddHours(-1));

            new StockSyncThread().StartThread(true);

            Assert.Equal("K1:B1:5", string.Join(",", Records("Stock", "OD10").Rows.Cast<System.Data.DataRow>().Select(r => $"{r["RecordID"]}:{r["Barcode"]}:{r["Qty"]}")));
            Assert.Equal(0, Records("Stock", "OD11").Rows.Count);
        }

        /// <summary>
        /// _isFirstStockSync is set so the pass acts as the first stock dispatch. With
        /// StockInterval=60 and the last stock time (OptionsType19) 10 minutes back, OD12 is
        /// skipped. Moving that time to 70 minutes back, past the interval, lets the next pass send
        /// one record.
        /// </summary>
        [Fact]
        public async Task InstantStockSyncOnWorkersSkipsShopWithinStockInterval()
        {
            Configure("ExecutionMode=1", "EnableMultiThreaded=1", "OrderDownloadThreadQuantity=2", "StockSyncThreadQuantity=2");
            // As at a program start: the first stock dispatch is still to come.
            typeof(StockSyncThread).GetField("_isFirstStockSync", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            Shop("OD12", "IsAutoDownload=1, StockInterval=60");
            new KS2_Options().SaveOptions("OD12", EOptionsKey.OptionsType15, "1");
            Db("INSERT INTO KS2_OnlineGoods VALUES ('OD12','K','B1',0)");
            new KS2_Options().SaveOptions("OD12", EOptionsKey.OptionsType19, DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss"));
            Platform("Order", "OD12", "E1", "", "B1", 1, "S", "", DateTime.Now.AddHours(-1));

            // The worker's instant sync does not wait for the download workers, itself included.
            Task run = Task.Run(() => new StockSyncThread().StartThread(true));
            // The two-minute delay bounds the wait, and WhenAny returning run shows the pass ended
            // rather than hanging.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(2))));
            Assert.Equal(0, Records("Stock", "OD12").Rows.Count);

            new KS2_Options().SaveOptions("OD12", EOptionsKey.OptionsType19, DateTime.Now.AddMinutes(-70).ToString("yyyy-MM-dd HH:mm:ss"));
            Platform("Order", "OD12", "E2", "", "B1", 1, "S", "", DateTime.Now.AddMinutes(-1));
            new StockSyncThread().StartThread(true);
            Assert.Equal(1, Records("Stock", "OD12").Rows.Count);
        }

        /// <summary>
        /// The first command downloads from three days back to now, taking A3 (2 days old) but not
        /// A1 or A2 (10 days). The id list "A1,A1," still yields a single A1. The remaining calls
        /// check replies for an unknown shop, an empty list, a list of only commas and an id the
        /// platform lacks.
        /// </summary>
        [Fact]
        public void DownloadCommandsAnswerTheirMessages()
        {
            Configure();
            Shop("OD14");
            Platform("Order", "OD14", "A1", "", "B1", 1, "S", "", DateTime.Now.AddDays(-10));
            Platform("Order", "OD14", "A2", "", "B1", 1, "S", "", DateTime.Now.AddDays(-10));
            Platform("Order", "OD14", "A3", "", "B1", 1, "S", "", DateTime.Now.AddDays(-2));

            Assert.Equal("下载店铺“OD14”的线上订单成功，详细信息请查看日志。", Run("download", "OD14", DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            Assert.Equal("下载成功。", Run("download", "OD14", "A1,A1,"));
            Assert.Equal("A1,A3", string.Join(",", Query("SELECT EOrderID FROM KS2_RetailOrder ORDER BY EOrderID").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Equal("未找到店铺“NOPE”。", Run("download", "NOPE", "A1"));
            Assert.Equal("未指定订单号。", Run("download", "OD14", ""));
            Assert.Equal("指定的订单号“,,”无效！", Run("download", "OD14", ",,"));
            Assert.Equal("下载失败，原因：“平台上没有找到指定的订单”。", Run("download", "OD14", "ZZ"));
        }

        /// <summary>
        /// The finally restores the previous writer even if Main throws, so later output is not
        /// captured. Trim drops the trailing newline before comparison.
        /// </summary>
        internal static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Trim();
        }
    }
}
