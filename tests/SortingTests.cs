/*
 * Covers order sorting and the jobs around it. These are warehouse sorting with splits, the JITX
 * and own-pick passes, and timeouts and refusals. They also include JITX wait-delivery and
 * change-warehouse downloads, SKU change notices, splitting off lines without barcode, and online
 * status, member, full-link and log uploads. Order lines are written barcode:qty, with @warehouse
 * for placed lines and :gift for gifts. Each test runs StockSyncThread.StartThread(true) and
 * checks statuses, remaining stock, platform records and log text.
 */
using System;
using System.Data;
using System.Linq;
using Kingshop.Bll;
using Kingshop.Entity;
using Xunit;

namespace KingshopAutoSyncService.Tests
{
    public class SortingTests : TestBase
    {
        /// <summary>
        /// O1 needs B1×2 from W1's 5, so it is sorted whole and W1 keeps 3. O2 takes B2 from W2 and
        /// B3×2 from W3, so it is split, leaving 2 and 1. O3 would need three warehouses and stays
        /// New. O4 wants 5 of B7 where W1 holds 1, O5 has only gift G9 in stock, and O6's B10 has
        /// none, so all three wait with stock untouched. Shipped O7 is ignored, and the log counts
        /// each outcome once.
        /// </summary>
        [Fact]
        public void RunSortsEachOrderAndLogsEveryState()
        {
            Configure("ExecutionMode=5");
            Shop("SO1");
            Db("INSERT INTO KS2_Stock VALUES ('W1','B1',5),('W2','B2',3),('W3','B3',3),('W2','B4',1),('W3','B5',1),('W4','B6',1),('W1','B7',1),('W1','G9',4)");
            long whole = Order("SO1", "O1", "New", DateTime.Now, "B1:2");
            long split = Order("SO1", "O2", "WaitStock", DateTime.Now, "B2:1", "B3:2");
            long tooMany = Order("SO1", "O3", "New", DateTime.Now, "B4:1", "B5:1", "B6:1");
            long short_ = Order("SO1", "O4", "New", DateTime.Now, "B7:5");
            long giftOnly = Order("SO1", "O5", "New", DateTime.Now, "B8:1", "G9:1:gift");
            long none = Order("SO1", "O6", "New", DateTime.Now, "B10:1");
            long shipped = Order("SO1", "O7", "Shipped", DateTime.Now, "B1:1");

            new StockSyncThread().StartThread(true);

            Assert.Contains("【一次配齐:1】【拆单配齐:1】【缺货:1】【无货:1】【拆分次数超过限制:1】【赠品不能单独配货:1】", NewLog());
            Assert.Equal("Sorted,Sorted,New,WaitStock,WaitStock,WaitStock,Shipped", string.Join(",", new[] { whole, split, tooMany, short_, giftOnly, none, shipped }.Select(Status)));
            Assert.Equal("3,2,1,1,1", string.Join(",", StockOf("W1", "B1"), StockOf("W2", "B2"), StockOf("W3", "B3"), StockOf("W2", "B4"), StockOf("W1", "B7")));
            Assert.Equal("W2,W3", string.Join(",", Query("SELECT Warehouse_No FROM KS2_RetailOrderDetail WHERE RetailOrderID=@p0 ORDER BY Barcode", split).Rows.Cast<DataRow>().Select(r => r[0])));
        }

        /// <summary>
        /// ExecutionMode=4 runs both download and sorting. The exclusive transaction stalls the
        /// download once it starts. A second pass begun meanwhile logs that it gave up because the
        /// service is busy, yet the order is sorted, so sorting does not wait for the download.
        /// COMMIT frees the file so the first thread can end and be joined.
        /// </summary>
        [Fact]
        public void SortingRunsWhileASingleThreadedDownloadIsBusy()
        {
            Configure("ExecutionMode=4");
            Shop("SO17", "IsAutoDownload=1");
            Db("INSERT INTO KS2_Stock VALUES ('W1','B1',5)");
            long order = Order("SO17", "O1", "New", DateTime.Now, "B1:1");
            System.Threading.Thread download;
            using (DbHelper platform = DbHelper.Open("Data Source=" + PlatformFile, () => "", false))
            {
                // The download waits on the platform file while this holds it.
                platform.Execute("BEGIN EXCLUSIVE");
                download = new System.Threading.Thread(() => new StockSyncThread().StartThread(true));
                download.Start();
                // Polls every 50 ms up to 600 times (30 seconds) for the download's start line, so
                // the second pass begins only while the download is busy.
                for (int i = 0; i < 600 && !NewLog().Contains("店铺[SO17]的订单下载开始"); i++)
                {
                    System.Threading.Thread.Sleep(50);
                }

                new StockSyncThread().StartThread(true);

                Assert.Contains("放弃执行尝试，原因：服务正在执行指定工作。", NewLog());
                Assert.Equal("Sorted", Status(order));
                platform.Execute("COMMIT");
            }
            download.Join();
        }

        /// <summary>
        /// With MaxSplitTimes=2, an order using three warehouses is sorted, where O3 in the first
        /// test stayed New. B6×2 could come from W4, which holds exactly 2, but it is taken from
        /// W5, the fuller at 3. That leaves W4 at 2 and W5 at 1.
        /// </summary>
        [Fact]
        public void SplitLimitFollowsMaxSplitTimesAndLinesTakeTheFullestWarehouse()
        {
            Configure("ExecutionMode=5");
            Shop("SO2");
            new KS2_Options().SaveSystemOptions("MaxSplitTimes", "2");
            Db("INSERT INTO KS2_Stock VALUES ('W2','B4',1),('W3','B5',1),('W4','B6',2),('W5','B6',3)");
            long order = Order("SO2", "O1", "New", DateTime.Now, "B4:1", "B5:1", "B6:2");

            new StockSyncThread().StartThread(true);

            Assert.Equal("Sorted", Status(order));
            Assert.Equal("2,1", string.Join(",", StockOf("W4", "B6"), StockOf("W5", "B6")));
        }

        /// <summary>
        /// General sorting skips JITX and own-pick shops and logs nothing to sort; their own passes
        /// handle them. SO3's B1 comes whole from W1. SO4's B9 has no stock, so it counts as no
        /// goods and is left WaitStock.
        /// </summary>
        [Fact]
        public void JitxAndOwnPickOrdersAreSortedByTheirOwnCalls()
        {
            Configure("ExecutionMode=4");
            Shop("SO3", "IsJITX=1");
            Shop("SO4", "IsOwnPick=1");
            Db("INSERT INTO KS2_Stock VALUES ('W1','B1',5)");
            long jitx = Order("SO3", "O1", "New", DateTime.Now, "B1:1");
            long ownPick = Order("SO4", "O2", "New", DateTime.Now, "B9:1");

            new StockSyncThread().StartThread(true);

            string log = NewLog();
            Assert.Contains("没有需要自动配货的订单", log);
            Assert.Contains("JITX自动配货结束:共1个订单，一次配齐1，", log);
            Assert.Contains("自提订单自动配货结束:共1个订单，一次配齐0，拆单配齐0，缺货0，无货1", log);
            Assert.Equal("Sorted,WaitStock", Status(jitx) + "," + Status(ownPick));
        }

        /// <summary>
        /// With a span of 2 hours, O1 and O3 (3 hours old) time out and O2 (1 hour) does not. SO5
        /// is also JITX with auto-refuse on, so O1 goes on to Refused and a Refuse record O1 is
        /// written. SO6 is not JITX, so O3 stays OutOfStock. The log names only O1's id.
        /// </summary>
        [Fact]
        public void OxoOutStockThenJitxOutOfStockOrdersAreRefused()
        {
            Configure("OXOOutStock=1", "IsOpenAutoRefuseOrder=1", "Time:OXOOutStockSpanHours=2");
            Shop("SO5", "IsOXO=1, IsJITX=1");
            Shop("SO6", "IsOXO=1");
            long old = Order("SO5", "O1", "WaitStock", DateTime.Now.AddHours(-3));
            long recent = Order("SO5", "O2", "WaitStock", DateTime.Now.AddHours(-1));
            long notJitx = Order("SO6", "O3", "WaitStock", DateTime.Now.AddHours(-3));

            new StockSyncThread().StartThread(true);

            Assert.Equal("Refused,WaitStock,OutOfStock", string.Join(",", new[] { old, recent, notJitx }.Select(Status)));
            Assert.Equal("O1", Records("Refuse", "SO5").Rows.Cast<DataRow>().Single()["RecordID"]);
            Assert.Contains("本次共寻到1张超时订单：" + old, NewLog());
        }

        /// <summary>
        /// J1 (1 day old) is downloaded and J0 (8 days) is not. J2 was already Sorted in W2, so a
        /// JitxConfirm record J2:W2 is written, OnlineStatus becomes CONFIRMED and progress goes to
        /// OptionsType43.
        /// </summary>
        [Fact]
        public void JitxWaitDeliveryDownloadConfirmsSortedOrdersWarehouse()
        {
            Configure("DownJitXWaitDeliveryOrder=1");
            Shop("SO7", "IsJITX=1");
            Platform("JitxOrder", "SO7", "J1", "", "B1", 1, "WAIT", "", DateTime.Now.AddDays(-1));
            Platform("JitxOrder", "SO7", "J0", "", "B1", 1, "WAIT", "", DateTime.Now.AddDays(-8));
            long sorted = Order("SO7", "J2", "Sorted", DateTime.Now, "B1:1@W2", "B2:1@W2");

            new StockSyncThread().StartThread(true);

            Assert.Equal("J1,J2", string.Join(",", Query("SELECT EOrderID FROM KS2_RetailOrder ORDER BY EOrderID").Rows.Cast<DataRow>().Select(r => r[0])));
            Assert.Equal("J2:W2", string.Join(",", Records("JitxConfirm", "SO7").Rows.Cast<DataRow>().Select(r => r["RecordID"] + ":" + r["Value"])));
            Assert.Equal("CONFIRMED", DbHelper.GetScalar("SELECT OnlineStatus FROM KS2_RetailOrder WHERE RetailOrderID=@p0", sorted));
            Assert.NotEqual("", new KS2_Options().GetOptions("SO7", EOptionsKey.OptionsType43));
        }

        /// <summary>
        /// Sorted J1 returns to New with warehouse W9, and its 2 units of B1 go back to W1 (0 to
        /// 2). Shipped J2 keeps W1 and its status, and progress goes to OptionsType44.
        /// </summary>
        [Fact]
        public void ChangeWarehouseApplyMovesUnshippedOrdersAndGivesSortedStockBack()
        {
            Configure("DownJitXChangeWarehouseApply=1");
            Shop("SO8", "IsJITX=1");
            long sorted = Order("SO8", "J1", "Sorted", DateTime.Now, "B1:2@W1");
            long shipped = Order("SO8", "J2", "Shipped", DateTime.Now, "B1:1@W1");
            Platform("JitxApply", "SO8", "A1", "J1", "", 0, "", "W9", DateTime.Now.AddHours(-1));
            Platform("JitxApply", "SO8", "A2", "J2", "", 0, "", "W9", DateTime.Now.AddHours(-1));

            new StockSyncThread().StartThread(true);

            Assert.Equal("New,Shipped", Status(sorted) + "," + Status(shipped));
            Assert.Equal("W9,W1", string.Join(",", Query("SELECT Warehouse_No FROM KS2_RetailOrder ORDER BY RetailOrderID").Rows.Cast<DataRow>().Select(r => r[0])));
            Assert.Equal(2L, StockOf("W1", "B1"));
            Assert.NotEqual("", new KS2_Options().GetOptions("SO8", EOptionsKey.OptionsType44));
        }

        /// <summary>
        /// Notices change B1 to B2 only in unsorted orders, so M1 changes and M2 keeps B1. SO9 has
        /// no saved time and starts from a default reaching at least an hour back; SO12's time of
        /// ten minutes back would miss N1. SO18's unparsable time also falls back to the default,
        /// and N3's early time lies before it, so M3 keeps B1.
        /// </summary>
        [Fact]
        public void ModifySkuNotifyChangesLinesOfUnsortedOrdersOnly()
        {
            Configure();
            Shop("SO9", "IsIntentRefund=1");
            // SO12 comes first with a saved time; SO9, without one, starts from the default.
            Shop("SO12", "IsIntentRefund=1");
            new KS2_Options().SaveOptions("SO12", EOptionsKey.ModifySkuDownLoadTime, DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss"));
            long open = Order("SO9", "M1", "New", DateTime.Now, "B1:1");
            long sorted = Order("SO9", "M2", "Sorted", DateTime.Now, "B1:1@W1");
            Platform("ModifySku", "SO9", "N1", "M1", "B1", 0, "", "B2", DateTime.Now.AddHours(-1));
            Platform("ModifySku", "SO9", "N2", "M2", "B1", 0, "", "B2", DateTime.Now.AddHours(-1));
            // A saved time that does not parse counts as none: SO18 starts from the default, after this notice.
            Shop("SO18", "IsIntentRefund=1");
            new KS2_Options().SaveOptions("SO18", EOptionsKey.ModifySkuDownLoadTime, "not a time");
            long early = Order("SO18", "M3", "New", DateTime.Now, "B1:1");
            Platform("ModifySku", "SO18", "N3", "M3", "B1", 0, "", "B2", new DateTime(2020, 6, 1));

            new StockSyncThread().StartThread(true);

            Assert.Equal("B2,B1,B1", string.Join(",", new[] { open, sorted, early }.Select(id => DbHelper.GetScalar("SELECT Barcode FROM KS2_RetailOrderDetail WHERE RetailOrderID=@p0", id))));
            Assert.NotEqual("", new KS2_Options().GetOptions("SO9", EOptionsKey.ModifySkuDownLoadTime));
        }

        /// <summary>
        /// Only listed SO10 is split. X1 keeps its barcoded line and stays New, while its
        /// empty-barcode line (Qty 2) moves to a new Closed order carrying X1. X2 holds only such a
        /// line, so it is closed whole and adds no order. SO11's X3 is untouched, and the join
        /// after otherShop's id finds exactly one new order.
        /// </summary>
        [Fact]
        public void LinesWithoutBarcodeMoveToAClosedOrder()
        {
            Configure("IsOpenAutoSplitNoBarCodeRetailOrderByStandard=1", "AutoSplitNoBarCodeRetailOrderByStandard=SO10");
            Shop("SO10");
            Shop("SO11");
            long mixed = Order("SO10", "X1", "New", DateTime.Now, "B1:1", ":2");
            long empty = Order("SO10", "X2", "WaitStock", DateTime.Now, ":1");
            long otherShop = Order("SO11", "X3", "New", DateTime.Now, ":1");

            new StockSyncThread().StartThread(true);

            Assert.Equal("New,Closed,New", string.Join(",", new[] { mixed, empty, otherShop }.Select(Status)));
            DataRow moved = Query("SELECT o.EOrderID, o.Status, d.Qty FROM KS2_RetailOrder o JOIN KS2_RetailOrderDetail d ON d.RetailOrderID=o.RetailOrderID WHERE o.RetailOrderID>@p0", otherShop).Rows.Cast<DataRow>().Single();
            Assert.Equal("X1:Closed:2", $"{moved[0]}:{moved[1]}:{moved[2]}");
            Assert.Equal(1L, DbHelper.GetScalar("SELECT COUNT(*) FROM KS2_RetailOrderDetail WHERE RetailOrderID=@p0", mixed));
        }

        /// <summary>
        /// SO12's shipped S1 gets a Shipment record with value L-S1 and OnlineStatus SHIPPED. SO13
        /// has only a sorted order, so the run logs that none was found and writes nothing.
        /// </summary>
        [Fact]
        public void UpdateOnlineStatusUploadsShipmentsAndLogsShopsWithout()
        {
            Configure("AutoUpdateOnlineStatus=1", "AutoUpdateOnlineStatusCustomerID=SO12,SO13");
            Shop("SO12");
            Shop("SO13");
            long shipped = Order("SO12", "S1", "Shipped", DateTime.Now);
            Order("SO13", "S2", "Sorted", DateTime.Now);

            new StockSyncThread().StartThread(true);

            Assert.Equal("S1:L-S1", string.Join(",", Records("Shipment", "SO12").Rows.Cast<DataRow>().Select(r => r["RecordID"] + ":" + r["Value"])));
            Assert.Equal("SHIPPED", DbHelper.GetScalar("SELECT OnlineStatus FROM KS2_RetailOrder WHERE RetailOrderID=@p0", shipped));
            Assert.Contains("店铺【SO13】未找到任何需要自动更新线上状态的订单。", NewLog());
            Assert.Equal(0, Records("Shipment", "SO13").Rows.Count);
        }

        /// <summary>
        /// SO14's two shipped orders give one Member record with Qty 2, and SO15 (PlatformID=4)
        /// gets none. QimenUser goes to SO14 and SO15 but not SO16, whose OptionsType42 is 0, and
        /// SO14's option becomes 1. FullLink sends both SO14 orders as Shipped and nothing for
        /// SO16, and SO15 gets a SafeLog record for V3.
        /// </summary>
        [Fact]
        public void VipUpFullLinkAndLogsAreSentToThePlatform()
        {
            Configure("AutoExecVipUp=1", "FullLink=1");
            Shop("SO14", "IsFullLink=1");
            Shop("SO15", "IsFullLink=1, PlatformID=4");
            Shop("SO16", "IsFullLink=1");
            new KS2_Options().SaveOptions("SO16", EOptionsKey.OptionsType42, "0");
            Order("SO14", "V1", "Shipped", DateTime.Now.AddDays(-1));
            Order("SO14", "V2", "Shipped", DateTime.Now);
            Order("SO15", "V3", "Shipped", DateTime.Now);
            Order("SO16", "V4", "New", DateTime.Now);

            new StockSyncThread().StartThread(true);

            Assert.Equal("buyer:2", string.Join(",", Records("Member", "SO14").Rows.Cast<DataRow>().Select(r => r["RecordID"] + ":" + r["Qty"])));
            Assert.Equal(0, Records("Member", "SO15").Rows.Count);
            Assert.Equal("1,1,0", string.Join(",", new[] { "SO14", "SO15", "SO16" }.Select(s => Records("QimenUser", s).Rows.Count)));
            Assert.Equal("1", new KS2_Options().GetOptions("SO14", EOptionsKey.OptionsType42));
            Assert.Equal("V1:Shipped,V2:Shipped", string.Join(",", Records("FullLink", "SO14").Rows.Cast<DataRow>().Select(r => r["RecordID"] + ":" + r["Status"]).OrderBy(x => x)));
            Assert.Equal(0, Records("FullLink", "SO16").Rows.Count);
            // The JD log goes to one JD shop picked at random: SO14 (V2) or SO16 (V4).
            Assert.Contains(string.Join("|", new[] { "SO14", "SO16" }.Select(s => string.Join(",", Records("JDLog", s).Rows.Cast<DataRow>().Select(r => r["Value"] + ":" + r["Qty"])))), new[] { "V2:1|", "|V4:1" });
            Assert.Equal("V3:1", string.Join(",", Records("SafeLog", "SO15").Rows.Cast<DataRow>().Select(r => r["Value"] + ":" + r["Qty"])));
        }
    }
}
