/*
 * Manages local retail orders. Platform rows are grouped into orders and inserted together with
 * gift lines. Sorting then reserves stock per detail line and moves orders between New, WaitStock
 * and Sorted; other methods set Restored, OutOfStock, Refused, Closed or a new warehouse. Stock
 * changes here go through AddStock, so reserving and releasing share the same upsert into
 * KS2_Stock. Each order that is changed is handled in its own transaction from
 * DbHelper.Open(true). Several methods filter on DownloadTime, which SaveOrders sets only when an
 * order is first inserted.
 */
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
            // count is the number of distinct order IDs returned, whether new or already stored. 0
            // means the platform returned no rows for the given IDs.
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
            // DateTime.MinValue as the start asks for everything up to timeTo. The status filter
            // is applied here, after the platform returns every order in that range.
            SaveOrders(ksCustomerEx, PlatformApi.Query("Order", ksCustomerEx.KSCustomer_ID, DateTime.MinValue, timeTo).Rows.Cast<DataRow>()
                .Where(dr => dr["Status"].ConvertToString() == "WAIT_SELLER_STOCK_OUT"));
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 指定时间内下载的订单的条码（列 Barcode，不重复）。
        /// </summary>
        public DataTable GetBarCodeByDownloadTime(DateTime bTime, DateTime eTime)
        {
            // DownloadTime is stored as yyyy-MM-dd HH:mm:ss text, and these bounds are bound in
            // the same format, so the comparison is a string comparison.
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
            // Each platform row is one detail line. Grouping by RecordID rebuilds the orders, and
            // header fields such as Status and the buyer (from Value) come from the group's first
            // row.
            foreach (IGrouping<string, DataRow> order in rows.GroupBy(dr => dr["RecordID"].ConvertToString()))
            {
                DataRow first = order.First();
                using (DbHelper db = DbHelper.Open(true))
                {
                    // The update doubles as an existence check. A non-zero count means the order
                    // is already stored, so only its online status changes; its lines and local
                    // status are left alone.
                    int updated = db.Execute("UPDATE KS2_RetailOrder SET OnlineStatus=@p0 WHERE KSCustomer_ID=@p1 AND EOrderID=@p2",
                        first["Status"].ConvertToString(), ksCustomerEx.KSCustomer_ID, order.Key);
                    if (updated == 0)
                    {
                        db.Execute("INSERT INTO KS2_RetailOrder (KSCustomer_ID, EOrderID, BuyerNick, Status, OnlineStatus, Warehouse_No, DownloadTime) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                            ksCustomerEx.KSCustomer_ID, order.Key, first["Value"].ConvertToString(), "New", first["Status"].ConvertToString(), ksCustomerEx.Warehouse_No, DateTime.Now);
                        // last_insert_rowid is read on the same connection right after the insert,
                        // so it is this order's ID. SQLite returns it as a 64-bit integer, which
                        // matches the long cast.
                        long retailOrderID = (long)db.Scalar("SELECT last_insert_rowid()");
                        foreach (DataRow line in order)
                        {
                            string barcode = line["Barcode"].ConvertToString();
                            int qty = line["Qty"].ConvertToInt();
                            InsertDetail(db, retailOrderID, barcode, qty, false);
                            // Adds one gift line per promo rule for this barcode. For example,
                            // with Qty 3 and a rule with GiftQty 2, a line of 6 for GiftBarcode is
                            // inserted with IsGift=1. Lines without a barcode get no gifts.
                            foreach (DataRow promo in KS2_Common.GetRPromo().Select().Where(p => barcode != "" && p["Barcode"].ConvertToString() == barcode))
                            {
                                InsertDetail(db, retailOrderID, promo["GiftBarcode"].ConvertToString(), qty * promo["GiftQty"].ConvertToInt(), true);
                            }
                        }
                    }
                    db.Commit();
                }
                // Counted even when the order already existed and was only updated.
                count++;
            }
            return count;
        }

        private static void InsertDetail(DbHelper db, long retailOrderID, string barcode, int qty, bool isGift)
        {
            db.Execute("INSERT INTO KS2_RetailOrderDetail (RetailOrderID, Barcode, Qty, IsGift) VALUES (@p0,@p1,@p2,@p3)", retailOrderID, barcode, qty, isGift ? 1 : 0);
        }

        #endregion

        #region 配货

        /// <summary>
        /// 待配货（New、WaitStock）的订单，不含 JITX 与自提店铺的订单。
        /// </summary>
        public DataTable GetAutoPostRetailOrder()
        {
            // JITX and own-pick stores are sorted by their own methods below.
            return GetOrdersToSort("c.IsJITX=0 AND c.IsOwnPick=0");
        }

        /// <summary>
        /// 按仓库库存配货，返回每个订单的结果（RetailOrderID, State）：
        /// 1 订单仓库一次配齐；2 各明细整行从库存最多的仓库配齐；5 需要的仓库数超过 1 + MaxSplitTimes；
        /// 3 非赠品有部分库存；6 只有赠品有库存；4 无货。3、6、4 的订单转为 WaitStock。
        /// </summary>
        public DataTable AutoSortingRetailOrder(DataTable dtRetailOrder, string user)
        {
            DataTable result = new DataTable();
            result.Columns.Add("RetailOrderID", typeof(long));
            result.Columns.Add("State", typeof(int));
            string maxSplitTimesValue = new KS2_Options().GetOptionsData("MaxSplitTimes");
            // A missing option allows 1 extra warehouse. A non-numeric value becomes 0 through
            // ConvertToInt, which allows no split.
            int maxSplitTimes = string.IsNullOrWhiteSpace(maxSplitTimesValue) ? 1 : maxSplitTimesValue.ConvertToInt();
            foreach (DataRow dr in dtRetailOrder.Rows)
            {
                long retailOrderID = Convert.ToInt64(dr["RetailOrderID"]);
                using (DbHelper db = DbHelper.Open(true))
                {
                    // Each order gets its own transaction, so its stock deductions and status
                    // change commit together, and a failure on a later order does not undo this
                    // one.
                    int state = SortOrder(db, retailOrderID, maxSplitTimes);
                    db.Commit();
                    // State 0 means the order left New/WaitStock after the list was read; it is
                    // left out of the result.
                    if (state > 0)
                    {
                        result.Rows.Add(retailOrderID, state);
                    }
                }
            }
            return result;
        }

        public string AutoSortingJITXRetailOrder()
        {
            return SortingSummary(GetOrdersToSort("c.IsJITX=1"));
        }

        public string AutoSortingOwnPickRetailOrder()
        {
            return SortingSummary(GetOrdersToSort("c.IsOwnPick=1"));
        }

        private static DataTable GetOrdersToSort(string customerWhere)
        {
            return DbHelper.GetTable("SELECT o.* FROM KS2_RetailOrder o JOIN KS2_Customer c ON c.KSCustomer_ID=o.KSCustomer_ID"
                + " WHERE o.Status IN (@p0,@p1) AND " + customerWhere + " ORDER BY o.RetailOrderID", "New", "WaitStock");
        }

        private string SortingSummary(DataTable dtRetailOrder)
        {
            DataTable dt = AutoSortingRetailOrder(dtRetailOrder, "ToolSYSTEM");
            // The total counts every input order, while the six state counts exclude orders that
            // returned 0, so the counts can add up to less than the total.
            return string.Format("共{0}个订单，一次配齐{1}，拆单配齐{2}，缺货{3}，无货{4}，拆分次数超过限制{5}，赠品不能单独配货{6}", dtRetailOrder.Rows.Count,
                dt.Select("State=1").Length, dt.Select("State=2").Length, dt.Select("State=3").Length, dt.Select("State=4").Length, dt.Select("State=5").Length, dt.Select("State=6").Length);
        }

        /// <summary>
        /// 配一个订单，返回 State；订单已不是 New、WaitStock 时返回 0。
        /// </summary>
        private static int SortOrder(DbHelper db, long retailOrderID, int maxSplitTimes)
        {
            // Re-reading the status inside the transaction skips orders that another run handled
            // after the list was fetched.
            DataTable order = db.Query("SELECT Warehouse_No FROM KS2_RetailOrder WHERE RetailOrderID=@p0 AND Status IN (@p1,@p2)", retailOrderID, "New", "WaitStock");
            if (order.Rows.Count == 0)
            {
                return 0;
            }
            // rowid gives each line a stable order and key; plan[i] later maps to lines[i] in this
            // order.
            DataRow[] lines = db.Query("SELECT rowid AS LineID, Barcode, Qty, IsGift FROM KS2_RetailOrderDetail WHERE RetailOrderID=@p0 ORDER BY rowid", retailOrderID).Select();
            // Only positive stock for this order's barcodes is loaded, so warehouses with zero or
            // negative quantity never become candidates.
            DataTable stock = db.Query("SELECT s.Warehouse_No, s.Barcode, s.Qty FROM KS2_Stock s WHERE s.Qty>0 AND s.Barcode IN (SELECT Barcode FROM KS2_RetailOrderDetail WHERE RetailOrderID=@p0)", retailOrderID);

            // First attempt: every line from the order's own warehouse, which gives state 1.
            string[] plan = PlanWarehouses(lines, stock, order.Rows[0]["Warehouse_No"].ConvertToString());
            int state = 1;
            if (plan == null)
            {
                // Second attempt: each line from whichever warehouse has the most remaining stock
                // for its barcode, which gives state 2. With maxSplitTimes 1, a plan using three
                // distinct warehouses exceeds 1 + 1 and returns 5, without reserving stock or
                // changing the status.
                plan = PlanWarehouses(lines, stock, null);
                state = 2;
                if (plan != null && plan.Distinct().Count() > 1 + maxSplitTimes)
                {
                    return 5;
                }
            }
            if (plan == null)
            {
                Func<DataRow, bool> hasStock = line => stock.Select().Any(s => s["Barcode"].ConvertToString() == line["Barcode"].ConvertToString());
                // State is 3 if any non-gift line has stock in any warehouse, otherwise 6 if only
                // gift lines do, otherwise 4. Any positive stock row counts, even one too small
                // for the line.
                state = lines.Any(line => !line["IsGift"].ConvertToBool() && hasStock(line)) ? 3 : lines.Any(hasStock) ? 6 : 4;
                db.Execute("UPDATE KS2_RetailOrder SET Status=@p0 WHERE RetailOrderID=@p1", "WaitStock", retailOrderID);
                return state;
            }
            // Deducts each line's full Qty from its planned warehouse and records that warehouse
            // on the line; ReturnStock later uses it to give the stock back.
            for (int i = 0; i < lines.Length; i++)
            {
                AddStock(db, plan[i], lines[i]["Barcode"].ConvertToString(), -lines[i]["Qty"].ConvertToInt());
                db.Execute("UPDATE KS2_RetailOrderDetail SET Warehouse_No=@p0 WHERE rowid=@p1", plan[i], lines[i]["LineID"]);
            }
            db.Execute("UPDATE KS2_RetailOrder SET Status=@p0 WHERE RetailOrderID=@p1", "Sorted", retailOrderID);
            return state;
        }

        /// <summary>
        /// 每个明细整行配货的仓库：只用 warehouse_No，或（为 null 时）当前库存最多的仓库；配不齐时返回 null。
        /// </summary>
        private static string[] PlanWarehouses(DataRow[] lines, DataTable stock, string warehouse_No)
        {
            // Working copy of stock keyed "warehouse<TAB>barcode". Lines are reserved against it
            // in order, so two lines with the same barcode draw on the same remaining quantity.
            Dictionary<string, int> left = stock.Rows.Cast<DataRow>().ToDictionary(s => s["Warehouse_No"] + "\t" + s["Barcode"], s => s["Qty"].ConvertToInt());
            string[] plan = new string[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                string barcode = lines[i]["Barcode"].ConvertToString();
                int qty = lines[i]["Qty"].ConvertToInt();
                // Candidates are keys ending in this barcode, limited to the given warehouse when
                // one is passed; the largest remaining quantity wins. Example: W1 holds 5 and W2
                // holds 8, and the line needs 6. W2 is chosen and drops to 2. A next line needing
                // 6 then finds W1's 5 largest, which is too small, so the whole plan is null.
                string best = left.Where(kv => kv.Key.EndsWith("\t" + barcode) && (warehouse_No == null || kv.Key == warehouse_No + "\t" + barcode))
                    .OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
                if (best == null || left[best] < qty)
                {
                    return null;
                }
                left[best] -= qty;
                // Strips the tab and the barcode, leaving the warehouse number.
                plan[i] = best.Substring(0, best.Length - barcode.Length - 1);
            }
            return plan;
        }

        /// <summary>
        /// 仓库库存加 qty（负数为扣减）。
        /// </summary>
        internal static void AddStock(DbHelper db, string warehouse_No, string barcode, int qty)
        {
            // Upsert: a new (warehouse, barcode) pair starts at qty and an existing one adds it. A
            // negative qty deducts with no floor, so a row can go below zero.
            db.Execute("INSERT INTO KS2_Stock (Warehouse_No, Barcode, Qty) VALUES (@p0,@p1,@p2) ON CONFLICT(Warehouse_No, Barcode) DO UPDATE SET Qty=Qty+excluded.Qty", warehouse_No, barcode, qty);
        }

        /// <summary>
        /// 已配货订单的库存退回各明细的仓库，明细不再占用仓库。
        /// </summary>
        internal static void ReturnStock(DbHelper db, long retailOrderID)
        {
            foreach (DataRow line in db.Query("SELECT Warehouse_No, Barcode, Qty FROM KS2_RetailOrderDetail WHERE RetailOrderID=@p0 AND IFNULL(Warehouse_No,'')<>''", retailOrderID).Rows)
            {
                AddStock(db, line["Warehouse_No"].ConvertToString(), line["Barcode"].ConvertToString(), line["Qty"].ConvertToInt());
            }
            // Clearing Warehouse_No stops a second call from returning the same stock twice, and
            // lets SortOrder assign fresh warehouses later.
            db.Execute("UPDATE KS2_RetailOrderDetail SET Warehouse_No=NULL WHERE RetailOrderID=@p0", retailOrderID);
        }

        #endregion

        #region 缺货、拒单、JITX

        /// <summary>
        /// 下载超过 hours 小时仍待库存（WaitStock）的订单转为缺货（OutOfStock）。
        /// </summary>
        public ApiResult ExecuteOxoOutStock(KSCustomerEx ksCustomerEx, int hours)
        {
            // With hours = 48, WaitStock orders downloaded more than 48 hours before now become
            // OutOfStock. The cutoff is bound as text in the same format as DownloadTime.
            DbHelper.ExecuteSql("UPDATE KS2_RetailOrder SET Status=@p0 WHERE KSCustomer_ID=@p1 AND Status=@p2 AND DownloadTime<@p3",
                "OutOfStock", ksCustomerEx.KSCustomer_ID, "WaitStock", DateTime.Now.AddHours(-hours));
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 拒绝 JITX 店铺的缺货订单：表0 为找到的订单（RetailOrderID），表 ErrorData 为失败的订单（RetailOrderId, Msg）。
        /// </summary>
        public DataSet AutoRefuseOrder()
        {
            DataTable orders = DbHelper.GetTable("SELECT o.RetailOrderID, o.KSCustomer_ID, o.EOrderID FROM KS2_RetailOrder o JOIN KS2_Customer c ON c.KSCustomer_ID=o.KSCustomer_ID"
                + " WHERE c.IsJITX=1 AND o.Status=@p0 ORDER BY o.RetailOrderID", "OutOfStock");
            DataTable errors = new DataTable("ErrorData");
            errors.Columns.Add("RetailOrderId");
            errors.Columns.Add("Msg");
            foreach (DataRow dr in orders.Rows)
            {
                try
                {
                    // The platform call comes first. If it throws, the status stays OutOfStock,
                    // the error is recorded and the loop continues with the next order.
                    PlatformApi.Save("Refuse", dr["KSCustomer_ID"].ConvertToString(), dr["EOrderID"].ConvertToString(), dr["EOrderID"].ConvertToString(), "", 0, "", "");
                    DbHelper.ExecuteSql("UPDATE KS2_RetailOrder SET Status=@p0 WHERE RetailOrderID=@p1", "Refused", dr["RetailOrderID"]);
                }
                catch (Exception ex)
                {
                    errors.Rows.Add(dr["RetailOrderID"], ex.Message);
                }
            }
            DataSet ds = new DataSet();
            // The queried orders become table 0 whether or not their refusal succeeded; ErrorData
            // lists only the failed ones.
            ds.Tables.Add(orders);
            ds.Tables.Add(errors);
            return ds;
        }

        /// <summary>
        /// 下载 JITX 待寻仓订单。
        /// </summary>
        public ApiResult DownJitXOrder(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            SaveOrders(ksCustomerEx, PlatformApi.Query("JitxOrder", ksCustomerEx.KSCustomer_ID, timeFrom, timeTo).Rows.Cast<DataRow>());
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 回传已配货未确认订单的发货仓库（JitxConfirm），线上状态转为 CONFIRMED。
        /// </summary>
        public ApiResult WaitWarehouseConfirm(KSCustomerEx ksCustomerEx)
        {
            // GROUP_CONCAT joins the distinct warehouses of the order's lines with commas, for
            // example "W1,W2" for a split order, and that text is sent as the Value.
            DataTable orders = DbHelper.GetTable("SELECT o.RetailOrderID, o.EOrderID, (SELECT GROUP_CONCAT(DISTINCT d.Warehouse_No) FROM KS2_RetailOrderDetail d WHERE d.RetailOrderID=o.RetailOrderID) AS Warehouses"
                + " FROM KS2_RetailOrder o WHERE o.KSCustomer_ID=@p0 AND o.Status=@p1 AND IFNULL(o.OnlineStatus,'')<>@p2", ksCustomerEx.KSCustomer_ID, "Sorted", "CONFIRMED");
            foreach (DataRow dr in orders.Rows)
            {
                PlatformApi.Save("JitxConfirm", ksCustomerEx.KSCustomer_ID, dr["EOrderID"].ConvertToString(), dr["EOrderID"].ConvertToString(), "", 0, "", dr["Warehouses"].ConvertToString());
                DbHelper.ExecuteSql("UPDATE KS2_RetailOrder SET OnlineStatus=@p0 WHERE RetailOrderID=@p1", "CONFIRMED", dr["RetailOrderID"]);
            }
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 下载 JITX 改仓工单：未发货的订单改为新仓库，已配货的先退回库存并转为 New。
        /// </summary>
        public ApiResult DownJitXChangeWarehouseApply(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            foreach (DataRow apply in PlatformApi.Query("JitxApply", ksCustomerEx.KSCustomer_ID, timeFrom, timeTo).Rows)
            {
                using (DbHelper db = DbHelper.Open(true))
                {
                    // Selects the non-shipped local orders for this platform order ID; an order
                    // already Shipped keeps its warehouse.
                    foreach (DataRow order in db.Query("SELECT RetailOrderID, Status FROM KS2_RetailOrder WHERE KSCustomer_ID=@p0 AND EOrderID=@p1 AND Status<>@p2",
                        ksCustomerEx.KSCustomer_ID, apply["OrderID"].ConvertToString(), "Shipped").Rows)
                    {
                        long retailOrderID = Convert.ToInt64(order["RetailOrderID"]);
                        // A Sorted order holds stock in its old warehouses, so that stock is
                        // released and the order reset to New, letting the next sorting run
                        // reserve from the new warehouse. Orders in other non-shipped states only
                        // get the new warehouse.
                        if (order["Status"].ConvertToString() == "Sorted")
                        {
                            ReturnStock(db, retailOrderID);
                            db.Execute("UPDATE KS2_RetailOrder SET Status=@p0 WHERE RetailOrderID=@p1", "New", retailOrderID);
                        }
                        db.Execute("UPDATE KS2_RetailOrder SET Warehouse_No=@p0 WHERE RetailOrderID=@p1", apply["Value"].ConvertToString(), retailOrderID);
                    }
                    db.Commit();
                }
            }
            return new ApiResult { Code = 1, Msg = "" };
        }

        #endregion

        #region 修改SKU、拆单

        /// <summary>
        /// 下载自助修改SKU通知：New、WaitStock 订单的明细条码由旧改新。
        /// </summary>
        public ApiResult DownModifySkuNotify(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            foreach (DataRow dr in PlatformApi.Query("ModifySku", ksCustomerEx.KSCustomer_ID, timeFrom, timeTo).Rows)
            {
                // Only New and WaitStock orders change, since their lines hold no reserved stock
                // yet. Every line of such an order that has the old barcode is switched.
                DbHelper.ExecuteSql("UPDATE KS2_RetailOrderDetail SET Barcode=@p0 WHERE Barcode=@p1 AND RetailOrderID IN"
                    + " (SELECT RetailOrderID FROM KS2_RetailOrder WHERE KSCustomer_ID=@p2 AND EOrderID=@p3 AND Status IN (@p4,@p5))",
                    dr["Value"].ConvertToString(), dr["Barcode"].ConvertToString(), ksCustomerEx.KSCustomer_ID, dr["OrderID"].ConvertToString(), "New", "WaitStock");
            }
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 指定店铺（逗号分隔）在时间内下载的 New、WaitStock 订单中无条码的明细拆到新的关闭订单；全部无条码时关闭原订单。
        /// </summary>
        public void AutoSplitNoBarCodeRetailOrder(string ksCustomer_IDs, DateTime bTime, DateTime eTime)
        {
            object[] ids = DbHelper.SplitList(ksCustomer_IDs);
            // BarcodeLines counts the lines that have a barcode, and EXISTS keeps only orders with
            // at least one line without a barcode. @p0–@p3 are fixed, so the store IDs start at
            // @p4.
            DataTable orders = DbHelper.GetTable("SELECT o.RetailOrderID, (SELECT COUNT(*) FROM KS2_RetailOrderDetail d WHERE d.RetailOrderID=o.RetailOrderID AND IFNULL(d.Barcode,'')<>'') AS BarcodeLines"
                + " FROM KS2_RetailOrder o WHERE o.Status IN (@p0,@p1) AND o.DownloadTime>=@p2 AND o.DownloadTime<=@p3"
                + " AND EXISTS (SELECT 1 FROM KS2_RetailOrderDetail d WHERE d.RetailOrderID=o.RetailOrderID AND IFNULL(d.Barcode,'')='')"
                + " AND o.KSCustomer_ID IN (" + DbHelper.InList(4, ids.Length) + ")", new object[] { "New", "WaitStock", bTime, eTime }.Concat(ids).ToArray());
            foreach (DataRow dr in orders.Rows)
            {
                using (DbHelper db = DbHelper.Open(true))
                {
                    // No line has a barcode, so the whole order is closed instead of split.
                    if (dr["BarcodeLines"].ConvertToInt() == 0)
                    {
                        db.Execute("UPDATE KS2_RetailOrder SET Status=@p0 WHERE RetailOrderID=@p1", "Closed", dr["RetailOrderID"]);
                    }
                    else
                    {
                        // Copies the header into a new Closed order; the next statement moves the
                        // lines without a barcode onto it.
                        db.Execute("INSERT INTO KS2_RetailOrder (KSCustomer_ID, EOrderID, BuyerNick, Status, OnlineStatus, Warehouse_No, LogisticsNo, DownloadTime)"
                            + " SELECT KSCustomer_ID, EOrderID, BuyerNick, @p0, OnlineStatus, Warehouse_No, LogisticsNo, DownloadTime FROM KS2_RetailOrder WHERE RetailOrderID=@p1", "Closed", dr["RetailOrderID"]);
                        // last_insert_rowid refers to the order inserted just above on the same
                        // connection, so this statement must run directly after that insert.
                        db.Execute("UPDATE KS2_RetailOrderDetail SET RetailOrderID=last_insert_rowid() WHERE RetailOrderID=@p0 AND IFNULL(Barcode,'')=''", dr["RetailOrderID"]);
                    }
                    db.Commit();
                }
            }
        }

        #endregion

        #region 线上状态、全链路、日志

        /// <summary>
        /// 给定店铺中有时间内下载、已发货但线上状态未发货（SHIPPED）的订单的店铺；表0 列 KSCustomer_ID。
        /// </summary>
        public DataSet GetAllRetailOrderKSCustomer_ID(DataTable dtCustomer, DateTime bTime, DateTime eTime)
        {
            // The store IDs from the given table become the IN list, numbered from @p4 after the
            // four fixed parameters.
            object[] ids = dtCustomer.Rows.Cast<DataRow>().Select(dr => (object)dr["KSCustomer_ID"].ConvertToString()).ToArray();
            DataTable dt = DbHelper.GetTable("SELECT DISTINCT KSCustomer_ID FROM KS2_RetailOrder WHERE Status=@p0 AND IFNULL(OnlineStatus,'')<>@p1 AND DownloadTime>=@p2 AND DownloadTime<=@p3"
                + " AND KSCustomer_ID IN (" + DbHelper.InList(4, ids.Length) + ")", new object[] { "Shipped", "SHIPPED", bTime, eTime }.Concat(ids).ToArray());
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        /// <summary>
        /// 注册店铺的奇门用户（QimenUser）。
        /// </summary>
        public ApiResult QimenTradeUserAdd(KSCustomerEx ksCustomerEx)
        {
            PlatformApi.Save("QimenUser", ksCustomerEx.KSCustomer_ID, ksCustomerEx.KSCustomer_ID, "", "", 0, "", "");
            return new ApiResult { Code = 1, Msg = "" };
        }

        /// <summary>
        /// 推送店铺每个订单的全链路状态（FullLink，Status 为订单状态）。
        /// </summary>
        public ApiResult FullLink(KSCustomerEx ksCustomerEx)
        {
            foreach (DataRow dr in DbHelper.GetTable("SELECT EOrderID, Status FROM KS2_RetailOrder WHERE KSCustomer_ID=@p0", ksCustomerEx.KSCustomer_ID).Rows)
            {
                PlatformApi.Save("FullLink", ksCustomerEx.KSCustomer_ID, dr["EOrderID"].ConvertToString(), dr["EOrderID"].ConvertToString(), "", 0, dr["Status"].ConvertToString(), "");
            }
            return new ApiResult { Code = 1, Msg = "" };
        }

        public void UploadJDLog(KSCustomerEx ksCustomerEx)
        {
            UploadOrderLog("JDLog", ksCustomerEx);
        }

        public void UploadSafeLogByPlatformID(KSCustomerEx ksCustomerEx)
        {
            UploadOrderLog("SafeLog", ksCustomerEx);
        }

        /// <summary>
        /// 上传店铺最近30分钟下载的订单号（Value）与订单数（Qty）。
        /// </summary>
        private static void UploadOrderLog(string kind, KSCustomerEx ksCustomerEx)
        {
            DateTime now = DateTime.Now;
            DataTable dt = DbHelper.GetTable("SELECT EOrderID FROM KS2_RetailOrder WHERE KSCustomer_ID=@p0 AND DownloadTime>=@p1 ORDER BY RetailOrderID", ksCustomerEx.KSCustomer_ID, now.AddMinutes(-30));
            // RecordID is the current time as yyyyMMddHHmmss, Qty is the count and Value is the
            // order IDs joined by commas. The call is made even when no order was downloaded, with
            // Qty 0 and an empty Value.
            PlatformApi.Save(kind, ksCustomerEx.KSCustomer_ID, now.ToString("yyyyMMddHHmmss"), "", "", dt.Rows.Count, "",
                string.Join(",", dt.Rows.Cast<DataRow>().Select(dr => dr["EOrderID"].ConvertToString())));
        }

        #endregion

        #region 还原

        /// <summary>
        /// 有退款意向单的已配货订单退回库存，转为 Restored。
        /// </summary>
        public void AutoRestoreRetailOrderByIntentRefund()
        {
            // Only refunds with IsIntent=1, which DownAgIntentRefund stores through SaveRefunds,
            // qualify.
            RestoreSortedOrders("r.IsIntent=1");
        }

        /// <summary>
        /// 指定店铺（逗号分隔，空为全部）有退款单的已配货订单退回库存，转为 Restored。
        /// </summary>
        public void AutoRestoreRetailOrder(string ksCustomer_IDs)
        {
            object[] ids = DbHelper.SplitList(ksCustomer_IDs);
            // No IDs gives "1=1", so refunds from every store count. Otherwise the store IN list
            // is numbered from @p1, because @p0 is the Sorted status.
            RestoreSortedOrders(ids.Length == 0 ? "1=1" : "o.KSCustomer_ID IN (" + DbHelper.InList(1, ids.Length) + ")", ids);
        }

        /// <summary>
        /// 有退款单（r，满足 where）的已配货订单（o）退回库存，转为 Restored；条件的参数从 @p1 开始。
        /// </summary>
        private static void RestoreSortedOrders(string where, params object[] args)
        {
            // EXISTS matches refunds by store and platform order ID. The where fragment is
            // inserted as text and may refer to r or o.
            DataTable orders = DbHelper.GetTable("SELECT o.RetailOrderID FROM KS2_RetailOrder o WHERE o.Status=@p0 AND EXISTS (SELECT 1 FROM KS2_OnlineRefund r"
                + " WHERE r.KSCustomer_ID=o.KSCustomer_ID AND r.EOrderID=o.EOrderID AND " + where + ")", new object[] { "Sorted" }.Concat(args).ToArray());
            foreach (DataRow dr in orders.Rows)
            {
                using (DbHelper db = DbHelper.Open(true))
                {
                    // Releases the reserved stock and clears the line warehouses before the status
                    // change, all in one transaction per order.
                    ReturnStock(db, Convert.ToInt64(dr["RetailOrderID"]));
                    db.Execute("UPDATE KS2_RetailOrder SET Status=@p0 WHERE RetailOrderID=@p1", "Restored", dr["RetailOrderID"]);
                    db.Commit();
                }
            }
            CommonExtend.Log.SaveLog("自动还原订单", $"还原{orders.Rows.Count}张已配货订单");
        }

        #endregion
    }
}
