/*
 * Runs the stock sync scheduler end to end over fresh databases. Each test writes its settings
 * through Configure and seeds shops, warehouse stock and online goods. It then runs one pass with
 * StartThread(true) and checks the platform's records, the database tables and the log written
 * since. The full-upload test also drives the "AutoFullUploadStock" CustomTimers entry and the
 * private static StockSyncThreadStatus field, and resets both in its finally block.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using Kingshop.Bll;
using Kingshop.Entity;
using Torvoza.Kingshop.Commons;
using Xunit;

namespace KingshopAutoSyncService.Tests
{
    public class StockSyncTests : TestBase
    {
        /// <summary>
        /// Joins a shop's platform Stock records as "Barcode:Qty" pairs in the order the query
        /// returns them; a shop with no records gives an empty string, which the tests use to mean
        /// the shop was not synced.
        /// </summary>
        private static string Stock(string shop)
        {
            return string.Join(",", Records("Stock", shop).Rows.Cast<DataRow>().Select(r => $"{r["Barcode"]}:{r["Qty"]}"));
        }

        private void SeedGoods(params string[] shops)
        {
            // W1 holds 4 of B1 and W2 holds 9 of B2, so a shop on W1 expects "B1:4,B2:0" and a
            // shop on W2 expects "B1:0,B2:9".
            Db("INSERT INTO KS2_Stock VALUES ('W1','B1',4),('W2','B2',9)");
            foreach (string shop in shops)
            {
                // Each shop lists both barcodes with zero online quantity, under SKUs K1 and K2.
                Db("INSERT INTO KS2_OnlineGoods VALUES (@p0,'K1','B1',0),(@p0,'K2','B2',0)", shop);
            }
        }

        [Fact]
        public void RunSyncsWarehouseStockToPlatformGoodsAndLog()
        {
            Configure("ExecutionMode=2");
            Shop("SS1", "IsAutoStock=1");
            // SS2 lacks IsAutoStock, so it gets no Stock records.
            Shop("SS2");
            SeedGoods("SS1", "SS2");

            new StockSyncThread().StartThread(true);

            Assert.Equal("B1:4,B2:0", Stock("SS1"));
            Assert.Equal("", Stock("SS2"));
            Assert.Equal("B1:4,B2:0", string.Join(",", Query("SELECT Barcode, Qty FROM KS2_OnlineGoods WHERE KSCustomer_ID='SS1' ORDER BY SkuID").Rows.Cast<DataRow>().Select(r => $"{r[0]}:{r[1]}")));
            // Two log rows match the two seeded goods that were pushed for SS1.
            Assert.Equal(2L, Query("SELECT COUNT(*) FROM KS2_StockSyncLog WHERE KSCustomer_ID='SS1'").Rows[0][0]);
            Assert.NotEqual("", new KS2_Options().GetOptions("SS1", EOptionsKey.OptionsType19));
        }

        [Fact]
        public void BarcodeAndShopFiltersLimitTheSync()
        {
            // Leading and trailing spaces around " B2 " and the empty entries are ignored, and
            // "ss3" still selects SS3; SS5 is listed but only has B1, which the barcode filter
            // drops.
            Configure("ExecutionMode=2", "Barcodes= B2 ,,", "SyncKSCustomerIDs=ss3,SS5");
            Shop("SS3", "IsAutoStock=1");
            Shop("SS4", "IsAutoStock=1");
            Shop("SS5", "IsAutoStock=1");
            SeedGoods("SS3", "SS4");
            Db("INSERT INTO KS2_OnlineGoods VALUES ('SS5','K1','B1',0)");

            new StockSyncThread().StartThread(true);

            Assert.Equal("B2:0", Stock("SS3"));
            Assert.Equal("", Stock("SS4"));
            Assert.Equal("", Stock("SS5"));
        }

        [Fact]
        public void MultiThreadedSyncRunsEachShopOnAWorker()
        {
            Configure("ExecutionMode=2", "EnableMultiThreaded=1", "StockSyncThreadQuantity=2");
            // The shop is moved to W2, so B1 gets 0 and B2 gets 9.
            Shop("SS6", "IsAutoStock=1, Warehouse_No='W2'");
            SeedGoods("SS6");

            new StockSyncThread().StartThread(true);

            Assert.Equal("B1:0,B2:9", Stock("SS6"));
            Assert.Contains("店铺[SS6]的库存同步结束，结果：成功", NewLog());
        }

        [Fact]
        public void TaobaoInterShopDownloadsItsGoodsBeforeSync()
        {
            Configure("ExecutionMode=2");
            // PlatformID 1 makes the shop download its goods first, so platform SKU K9, which is
            // not in KS2_OnlineGoods yet, is synced alongside the seeded K0.
            Shop("SS7", "IsAutoStock=1, PlatformID=1");
            Db("INSERT INTO KS2_Stock VALUES ('W1','B1',4)");
            Platform("Goods", "SS7", "K9", "", "B1", 0, "", "", DateTime.Now);
            Db("INSERT INTO KS2_OnlineGoods VALUES ('SS7','K0','B1',0)");

            new StockSyncThread().StartThread(true);

            // Sorted by the record text because the pushed order of the two SKUs is not fixed.
            Assert.Equal("K0:4,K9:4", string.Join(",", Records("Stock", "SS7").Rows.Cast<DataRow>().Select(r => $"{r["RecordID"]}:{r["Qty"]}").OrderBy(s => s)));
        }

        [Fact]
        public void FullUploadRunsAtItsTimeAndNextFiresTheNextDay()
        {
            // Waits until second 40 or earlier so the configured minute still holds during the
            // first run and the INI rewrite below.
            while (DateTime.Now.Second > 40)
            {
                System.Threading.Thread.Sleep(1000);
            }
            string time = DateTime.Now.ToString("HH:mm");
            Configure("IsOpenAutoFullUploadStock=1", "AutoFullUploadStockTime=" + time, "AutoFullUploadStockCustomer=SS8");
            Shop("SS8");
            Shop("SS9", "IsAutoStock=1");
            SeedGoods("SS8", "SS9");
            FieldInfo status = typeof(StockSyncThread).GetField("StockSyncThreadStatus", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                new StockSyncThread().StartThread(true);
                CustomTimers timer = CustomTimers.Get("AutoFullUploadStock");
                // The time set for the next firings is read again after each run.
                DateTime later = DateTime.Now.AddMinutes(2);
                string ini = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KingshopAutoSync.ini");
                // The Replace only matches while the clock is still in the minute written by
                // Configure; it moves the time two minutes later.
                System.IO.File.WriteAllText(ini, System.IO.File.ReadAllText(ini).Replace("AutoFullUploadStockTime=" + DateTime.Now.ToString("HH:mm"), "AutoFullUploadStockTime=" + later.ToString("HH:mm")));
                timer.Immediately();

                Assert.Equal("B1:4,B2:0", Stock("SS8"));
                Assert.Equal("", Stock("SS9"));
                Assert.Contains("[SS8]全量同步库存同步成功", NewLog());
                DateTime next = DateTime.Now.AddMilliseconds(timer.Interval);
                // Interval is in milliseconds; truncated to the minute, the next firing must be
                // tomorrow at the rewritten time, for example 10:32 today giving 10:32:00
                // tomorrow.
                Assert.Equal(DateTime.Now.Date.AddDays(1).AddHours(later.Hour).AddMinutes(later.Minute), next.AddSeconds(-next.Second).AddMilliseconds(-next.Millisecond), TimeSpan.FromSeconds(1));

                // At its time while stock sync runs, the run is put off until the sync has ended,
                // even when that is past the minute.
                Db("UPDATE KS2_Stock SET Qty=5 WHERE Barcode='B1'");
                // A status of 1 makes the timer see a stock sync in progress.
                status.SetValue(null, 1);
                timer.Immediately();
                // Still 4 even though the warehouse now holds 5, so the run was put off.
                Assert.Equal("B1:4,B2:0", Stock("SS8"));
                // Waits until the configured minute has passed, to show the deferred run is not
                // dropped.
                while (DateTime.Now.ToString("HH:mm") == time)
                {
                    System.Threading.Thread.Sleep(500);
                }
                status.SetValue(null, 0);
                timer.Immediately();
                // With the status cleared, the put-off run now pushes the new quantity.
                Assert.Equal("B1:5,B2:0", Stock("SS8"));
            }
            finally
            {
                // Reset here so a failed assert leaves no busy status or live timer for later
                // tests.
                status.SetValue(null, 0);
                CustomTimers.Delete("AutoFullUploadStock");
            }
        }

        [Fact]
        public void ClearOldStockLogRunsOnlyInItsHourOncePerDay()
        {
            // Rows 11 and 9 days old; with a 10-day limit only the first is old enough to delete.
            Configure("ClearOldStockLogExecTime=" + DateTime.Now.Hour, "ClearOldStockLogDays=10");
            Db("INSERT INTO KS2_StockSyncLog VALUES ('X','B1',1,@p0),('X','B1',1,@p1)", DateTime.Now.AddDays(-11), DateTime.Now.AddDays(-9));
            StockSyncThread thread = new StockSyncThread();

            thread.ClearOldStockLog(false);
            Db("INSERT INTO KS2_StockSyncLog VALUES ('X','B1',1,@p0)", DateTime.Now.AddDays(-12));
            // A second call in the same hour and day does nothing, so the 12-day row survives and
            // 2 rows remain.
            thread.ClearOldStockLog(false);

            Assert.Equal(2L, Query("SELECT COUNT(*) FROM KS2_StockSyncLog").Rows[0][0]);
            // The configured hour is now not the current hour.
            Configure("ClearOldStockLogExecTime=" + (DateTime.Now.Hour + 1));
            Db("INSERT INTO KS2_StockSyncLog VALUES ('X','B1',1,@p0)", DateTime.Now.AddDays(-40));
            // Passing true runs the cleanup regardless of hour, removing the 12- and 40-day rows
            // and leaving only the 9-day one.
            new StockSyncThread().ClearOldStockLog(true);
            Assert.Equal(1L, Query("SELECT COUNT(*) FROM KS2_StockSyncLog").Rows[0][0]);
        }

        [Fact]
        public void OnlineGoodsAndCustomerInfoArePushedOnRun()
        {
            Configure("AutoDownloadOnlineGoods=1");
            Shop("SS10", "IsAutoGoods=1");
            Shop("SS11", "IsAutoGoods=1, PlatformID=1");
            Platform("Goods", "SS10", "K1", "", "B1", 3, "", "", DateTime.Now);
            Platform("Goods", "SS11", "K2", "", "B1", 3, "", "", DateTime.Now);

            new StockSyncThread().StartThread(true);

            // Only SS10's goods are stored locally; SS11's are not.
            Assert.Equal("SS10:K1:B1", string.Join(",", Query("SELECT * FROM KS2_OnlineGoods").Rows.Cast<DataRow>().Select(r => $"{r["KSCustomer_ID"]}:{r["SkuID"]}:{r["Barcode"]}")));
            Assert.NotEqual("", new KS2_Options().GetOptions("SS10", EOptionsKey.OptionsType80));
            // Each shop's pushed CustomerInfo value equals its PlatformID: 3 for SS10 and 1 for
            // SS11.
            Assert.Equal("SS10:3,SS11:1", string.Join(",", new[] { "SS10", "SS11" }.Select(s => s + ":" + Records("CustomerInfo", s).Rows[0]["Value"])));
            Assert.DoesNotContain("Exception", NewLog());
        }
    }
}
