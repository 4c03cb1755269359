// Stand-in for the shops' online platforms (order, refund, item, logistics, message and log APIs),
// which are remote servers that can't be had here. It keeps their records in its own SQLite file
// ([URL] Platform in KingshopAutoSync.ini): a user or a test seeds what the platforms would send,
// and the service's writes to the platforms are saved there to be read back. No canned data.
using System;
using System.Collections.Generic;
using System.Data;
using CommonExtend;
using Kingshop.Bll;

namespace OnlinePlatform
{
    public static class PlatformApi
    {
        private const string Schema = "CREATE TABLE IF NOT EXISTS PlatformRecord (Kind TEXT NOT NULL, KSCustomer_ID TEXT NOT NULL, RecordID TEXT NOT NULL, OrderID TEXT, Barcode TEXT NOT NULL DEFAULT '', Qty INTEGER NOT NULL DEFAULT 0, Status TEXT, Value TEXT, Modified TEXT NOT NULL, PRIMARY KEY (Kind, KSCustomer_ID, RecordID, Barcode))";

        private const string Select = "SELECT Kind, KSCustomer_ID, RecordID, OrderID, Barcode, Qty, Status, Value, Modified FROM PlatformRecord WHERE Kind=@p0 AND KSCustomer_ID=@p1";

        public static DataTable Query(string kind, string shopId)
        {
            return Run(db => db.Query(Select + " ORDER BY Modified, RecordID", kind, shopId));
        }

        /// <summary>
        /// Records modified after from, up to to.
        /// </summary>
        public static DataTable Query(string kind, string shopId, DateTime from, DateTime to)
        {
            return Run(db => db.Query(Select + " AND Modified>@p2 AND Modified<=@p3 ORDER BY Modified, RecordID", kind, shopId, from, to));
        }

        public static DataTable Query(string kind, string shopId, List<string> recordIds)
        {
            List<object> args = new List<object> { kind, shopId };
            args.AddRange(recordIds);
            return Run(db => db.Query(Select + " AND RecordID IN (" + DbHelper.InList(2, recordIds.Count) + ") ORDER BY Modified, RecordID", args.ToArray()));
        }

        /// <summary>
        /// Insert or replace one record; Modified becomes now.
        /// </summary>
        public static void Save(string kind, string shopId, string recordId, string orderId, string barcode, int qty, string status, string value)
        {
            Run(db => db.Execute("INSERT OR REPLACE INTO PlatformRecord (Kind, KSCustomer_ID, RecordID, OrderID, Barcode, Qty, Status, Value, Modified) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                kind, shopId, recordId, orderId, barcode ?? "", qty, status, value, DateTime.Now));
        }

        private static T Run<T>(Func<DbHelper, T> work)
        {
            string file = Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "Platform");
            using (DbHelper db = DbHelper.Open("Data Source=" + file, () => Schema, false))
            {
                return work(db);
            }
        }
    }
}
