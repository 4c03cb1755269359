/*
 * Entry point that either runs the sync thread once a minute forever or performs one command taken
 * from the arguments. With no arguments Main loops and never returns. Otherwise it dispatches on
 * args[0] and returns 0 on success, 1 when an order-number download fails and 2 for unrecognised
 * input.
 */
using System;
using System.Globalization;
using System.Threading;

namespace KingshopAutoSyncService
{
    /// <summary>
    /// 程序入口：无参数时作为服务持续运行。
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            StockSyncThread stockSyncThread = new StockSyncThread();
            if (args.Length == 0)
            {
                while (true)
                {
                    stockSyncThread.StartThread(false);
                    // Waits 60 seconds between StartThread(false) calls, and the loop has no exit.
                    Thread.Sleep(60000);
                }
            }
            if (args[0] == "run" && args.Length == 1)
            {
                stockSyncThread.StartThread(true);
                return 0;
            }
            if (args[0] == "refund" && args.Length == 1)
            {
                Console.WriteLine(stockSyncThread.OnlineRefundDownload());
                return 0;
            }
            DateTime timeFrom, timeTo;
            // Both times are parsed with the invariant culture. If either fails, args.Length is 4,
            // so the three-argument branch below is also skipped and usage is printed with code 2.
            if (args[0] == "download" && args.Length == 4
                && DateTime.TryParse(args[2], CultureInfo.InvariantCulture, DateTimeStyles.None, out timeFrom)
                && DateTime.TryParse(args[3], CultureInfo.InvariantCulture, DateTimeStyles.None, out timeTo))
            {
                Console.WriteLine(stockSyncThread.RetailOrderDownload(args[1], timeFrom, timeTo));
                return 0;
            }
            if (args[0] == "download" && args.Length == 3)
            {
                string msg;
                bool isSuccess = stockSyncThread.RetailOrderDownload(args[1], args[2], out msg);
                Console.WriteLine(msg);
                return isSuccess ? 0 : 1;
            }
            Console.WriteLine("用法: KingshopAutoSyncService.exe [run | refund | download 店铺 开始时间 结束时间 | download 店铺 订单号1,订单号2]");
            return 2;
        }
    }
}
