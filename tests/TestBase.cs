using System;
using System.Data;
using System.IO;
using System.Linq;
using Kingshop.Bll;
using OnlinePlatform;
using Xunit;

// The scheduler keeps static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KingshopAutoSyncService.Tests
{
    /// <summary>
    /// Writes the INI into the test output folder with fresh database files, seeds data and reads
    /// back the database, the platform records and the log written since.
    /// </summary>
    public abstract class TestBase
    {
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        protected string PlatformFile { get; private set; }
        private string _logFile;
        private long _logStart;

        /// <summary>
        /// Lines "Key=Value" go to [KingshopAutoSyncService], "Time:Key=Value" to [Time].
        /// ExecutionMode is 0 unless given.
        /// </summary>
        protected void Configure(params string[] lines)
        {
            string id = Guid.NewGuid().ToString("N");
            PlatformFile = "p-" + id + ".db";
            string service = string.Join(Environment.NewLine, lines.Where(l => !l.StartsWith("Time:")).Concat(new[] { "ExecutionMode=0" }));
            string time = string.Join(Environment.NewLine, lines.Where(l => l.StartsWith("Time:")).Select(l => l.Substring(5)));
            File.WriteAllText(Path.Combine(Dir, "KingshopAutoSync.ini"),
                "[DataBase]\nConnectionString=Data Source=k-" + id + ".db\n[URL]\nPlatform=" + PlatformFile + "\nRDS=https://grp1.rds.localhost\n"
                + "[KingshopAutoSyncService]\n" + service + "\n[Time]\n" + time + "\n");
            _logFile = Path.Combine(Dir, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            _logStart = File.Exists(_logFile) ? new FileInfo(_logFile).Length : 0;
            PlatformApi.Query("", "");
            // A fresh database, as at a program start: promotions cached from the last test's go.
            KS2_Common.ClearRPromoCache();
        }

        /// <summary>
        /// A shop with platform 3, warehouse W1 and begin times three days ago; set is an UPDATE list.
        /// </summary>
        protected void Shop(string id, string set = "")
        {
            Db("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, Warehouse_No, OrderBeginTime, StockBeginTime, ExchangeBeginTime, GoodsBeginTime) VALUES (@p0, 3, 'W1', @p1, @p1, @p1, @p1)", id, DateTime.Now.AddDays(-3));
            if (set != "")
            {
                Db("UPDATE KS2_Customer SET " + set + " WHERE KSCustomer_ID=@p0", id);
            }
        }

        /// <summary>
        /// An order downloaded at downloadTime; each line is "Barcode:Qty", "Barcode:Qty:gift" or
        /// "Barcode:Qty@Warehouse" (a sorted line). Returns its RetailOrderID.
        /// </summary>
        protected static long Order(string shop, string eOrderID, string status, DateTime downloadTime, params string[] lines)
        {
            Db("INSERT INTO KS2_RetailOrder (KSCustomer_ID, EOrderID, BuyerNick, Status, Warehouse_No, LogisticsNo, DownloadTime) VALUES (@p0,@p1,'buyer',@p2,'W1','L-'||@p1,@p3)", shop, eOrderID, status, downloadTime);
            long id = (long)DbHelper.GetScalar("SELECT MAX(RetailOrderID) FROM KS2_RetailOrder");
            foreach (string line in lines)
            {
                string[] parts = line.Split('@')[0].Split(':');
                Db("INSERT INTO KS2_RetailOrderDetail VALUES (@p0,@p1,@p2,@p3,@p4)", id, parts[0], int.Parse(parts[1]), parts.Length > 2 ? 1 : 0, line.Contains("@") ? line.Split('@')[1] : null);
            }
            return id;
        }

        protected static string Status(long retailOrderID)
        {
            return (string)DbHelper.GetScalar("SELECT Status FROM KS2_RetailOrder WHERE RetailOrderID=@p0", retailOrderID);
        }

        protected static long StockOf(string warehouse, string barcode)
        {
            return (long)(DbHelper.GetScalar("SELECT Qty FROM KS2_Stock WHERE Warehouse_No=@p0 AND Barcode=@p1", warehouse, barcode) ?? 0L);
        }

        protected static int Db(string sql, params object[] args)
        {
            return DbHelper.ExecuteSql(sql, args);
        }

        protected static DataTable Query(string sql, params object[] args)
        {
            return DbHelper.GetTable(sql, args);
        }

        /// <summary>
        /// A platform record with a chosen Modified time.
        /// </summary>
        protected void Platform(string kind, string shop, string recordId, string orderId, string barcode, int qty, string status, string value, DateTime modified)
        {
            using (DbHelper db = DbHelper.Open("Data Source=" + PlatformFile, () => "", false))
            {
                db.Execute("INSERT OR REPLACE INTO PlatformRecord VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)", kind, shop, recordId, orderId, barcode, qty, status, value, modified);
            }
        }

        protected static DataTable Records(string kind, string shop)
        {
            return PlatformApi.Query(kind, shop);
        }

        protected string NewLog()
        {
            using (FileStream stream = new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                stream.Seek(_logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }
    }
}
