using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using CommonExtend;
using Kingshop.Bll;
using Kingshop.Entity;
using Torvoza.ApiBusiness;
using Torvoza.Kingshop.Commons;


namespace KingshopAutoSyncService
{
    /// <summary>
    /// 线程管理类。
    /// </summary>
    public class StockSyncThread
    {
        #region Fields
        /// <summary>
        /// Static, so every instance shares it. It is set while the sequential stock sync or the
        /// sequential order download runs, so either one makes the other give up. While it is set,
        /// StartThread takes its reduced path.
        /// </summary>
        private static bool _isExecing;
        /// <summary>
        /// Set only by the table overload of AutoSortingRetailOrder. The scheduled overload reads
        /// it only to skip a pass, so the sorting steps that overload runs afterwards are not
        /// covered by it.
        /// </summary>
        private static bool _isExecingAutoSorting;
        /// <summary>
        /// Running flag for AutoReturn; a second call made while it is set logs and returns without
        /// downloading refunds.
        /// </summary>
        private static bool _isExecingReturn;
        /// <summary>
        /// Running flag for the exchange-download list overload; the schedule filter in the bool
        /// overload still runs while it is set.
        /// </summary>
        private static bool _isExecingExchange;

        /// <summary>
        /// Cleared by the first StockSyncThreadCreate call that is allowed to wait. Only that first
        /// call can block until the order-download task list drains.
        /// </summary>
        private static bool _isFirstStockSync = true;
        /// <summary>
        /// Holds 1 while StockSyncThreadCreate is dispatching and 0 after it finishes. The
        /// full-upload timer in AutoFullUploadStock defers its run while the value is non-zero.
        /// </summary>
        private static int StockSyncThreadStatus = 0;
        /// <summary>
        /// Works as a counter of running stock-sync workers. The dispatcher adds one delegate per
        /// launched store, and each worker removes the entry at index 0 when it ends. Only the
        /// count matters, not which delegate is removed.
        /// </summary>
        private static List<StockSyncDelegate> lsStockSyncTask = new List<StockSyncDelegate>();

        /// <summary>
        /// Per-store busy marker for stock sync, keyed by store ID: StateCode 1 means a worker
        /// holds that store, 0 means it is free. Entries are created on first use and later only
        /// reset to 0, never removed. Every access locks the dictionary itself.
        /// </summary>
        static Dictionary<string, lockStatus> dicStockSyncLock = new Dictionary<string, lockStatus>();
        /// <summary>
        /// Keeps a second stock dispatch from starting while one is in progress. It is tested and
        /// set under the lsStockSyncTask lock and cleared in the dispatcher's finally.
        /// </summary>
        private static bool _isExcDistributeStock = false;

        /// <summary>
        /// Plays the same counter role as lsStockSyncTask, for order-download workers. The run-now
        /// path of StartThread and the first stock dispatch both poll its Count until it reaches
        /// zero.
        /// </summary>
        private static readonly List<OrderDownloadDelegate> lsOrderDownloadTask = new List<OrderDownloadDelegate>();

        /// <summary>
        /// Per-store busy marker for order download, with the same StateCode 1/0 meaning and
        /// locking rule as dicStockSyncLock.
        /// </summary>
        static readonly Dictionary<string, lockStatus> dicOrderDownloadLock = new Dictionary<string, lockStatus>();
        /// <summary>
        /// Re-entry flag for the order dispatcher. It is tested and then set without taking a lock,
        /// and cleared in the dispatcher's finally.
        /// </summary>
        private static bool _isExcDistributeOrder = false;


        /// <summary>
        /// These business-object instances belong to each StockSyncThread instance and are shared
        /// by every worker this instance starts through BeginInvoke, since the workers are instance
        /// methods.
        /// </summary>
        readonly Kingshop.Bll.KS2_Delivery _bllKS2_Delivery = new Kingshop.Bll.KS2_Delivery();
        readonly Kingshop.Bll.KS2_Customer _bllKS2_Customer = new Kingshop.Bll.KS2_Customer();
        readonly Kingshop.Bll.KS2_Options _bllKS2_Options = new Kingshop.Bll.KS2_Options();
        readonly Kingshop.Bll.KS2_RetailOrder _bllKS2_RetailOrder = new Kingshop.Bll.KS2_RetailOrder();
        readonly Kingshop.Bll.KS2_StockSync _bllKS2_StockSync = new Kingshop.Bll.KS2_StockSync();
        readonly Kingshop.Bll.KS2_OnlineRefund _bllKS2_OnlineRefund = new Kingshop.Bll.KS2_OnlineRefund();
        readonly Kingshop.Bll.KS2_OnlineExchange _bllKS2_OnlineExchange = new Kingshop.Bll.KS2_OnlineExchange();
        readonly Kingshop.Bll.KS2_OnlineGoods _bllKS2_OnlineGoods = new Kingshop.Bll.KS2_OnlineGoods();
        /// <summary>
        /// Most last-run times are instance fields while most running flags are static. Interval
        /// throttling therefore starts fresh for each new instance, but overlap guarding spans all
        /// instances.
        /// </summary>
        DateTime? _autoPostLastTime = null;
        DateTime? _autoReturnLastTime = null;
        static bool _isExecingAG = false;
        DateTime? _autoAGLastTime = null;
        static bool _isExecingOXOOutStock = false;
        static bool _isExecingCentralReturn = false;
        DateTime? _ExecingCentralReturnLastTime = null;
        DateTime? _OXOOutStockLastTime = null;
        static bool _isExecingFullLink = false;

        DateTime? _autoFullLinkLastTime = null;
        static bool _isExecingUpdateOnlineStatus = false;

        DateTime? _updateOnlineStatusLastTime = null;
        static bool _isExecingDownAgIntentRefund = false;

        DateTime? _downAgIntentRefundLastTime = null;
        static bool _isExecingDownJITXWaitOrder = false;

        DateTime? _DownJITXWaitOrderLastTime = null;
        static bool _isExecingDownJITXChangeWarehouseApply = false;

        DateTime? _DownJITXChangeWarehouseApplyLastTime = null;
        static bool _isExecingUPloadJDLog = false;

        DateTime? _UPloadJDLogLastTime = null;
        static bool _isExecingUPloadSafeLog = false;

        DateTime? _UPloadSafeLogLastTime = null;
        /// <summary>
        /// Public and static. The first scheduled StartThread pass sets it, so the four timer-setup
        /// calls it guards run once on the scheduled path. Run-now passes keep repeating those
        /// calls until a scheduled pass has set it.
        /// </summary>
        public static bool _isHasCompleted = false;

        static bool _isExecingVIPUp = false;

        DateTime? _AutoExecVIPUpLastTime = null;
        static bool _isExecingAutoRestore = false;

        DateTime? _AutoExecingAutoRestoreTime = null;
        static bool _isExecingReturnAutoRestore = false;

        /// <summary>
        /// This last-run time, and the one for AutoRefuseOrder below, are static, unlike most
        /// others, so all instances share them.
        /// </summary>
        static DateTime? _ReturnAutoRestoreLastTime = null;
        static bool _isExecingAutoRefuseOrder = false;

        static DateTime? _AutoRefuseOrderLastTime = null;
        static bool _isExecingClearOldStockLog = false;
        DateTime? _ClearOldStockLogLastTime = null;



        static bool _isExecingPushCustomerInfo = false;

        DateTime? _PushCustomerInfoLastTime = null;
        /// <summary>
        /// Caches each store's group name. An entry is filled from the stored store option the
        /// first time a store is seen, and updated after a successful group add. Being static, it
        /// survives across passes and instances.
        /// </summary>
        private static Dictionary<string, string> ksCustomerGroupName = new Dictionary<string, string>();
        /// <summary>
        /// Caches whether each store is registered for FullLink, loaded once per store from the
        /// saved option or from the registration call. A false entry is kept, so registration is
        /// not retried while the process runs.
        /// </summary>
        private static Dictionary<string, bool> ksCustomerFullLink = new Dictionary<string, bool>();
        private static bool _isExecingDownloadOnlineGoods = false;
        /// <summary>
        /// Name of the settings source passed as the first argument to every ReadFromPrivateProfile
        /// call in this class.
        /// </summary>
        private readonly string _iniName = "KingshopAutoSync";

        /// <summary>
        /// Read once when the instance is constructed. GetGroupName derives the group name from
        /// this value.
        /// </summary>
        readonly string taoBaoRDSUrl = Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "RDS");

        /// <summary>
        /// The plugin instance and method are resolved by StartThread. Until resolution succeeds,
        /// havePluginTask stays false and ExecPlugin does nothing; a failed resolution is tried
        /// again on the next non-busy pass.
        /// </summary>
        private object pluginTaskObject = null;
        private MethodInfo pluginTaskMethod = null;
        private bool havePluginTask = false;
        #endregion

        #region Method

        /// <summary>
        /// 根据配置启动线程
        /// </summary>
        /// <param name="isRunNow">是否立即执行</param>
        public void StartThread(bool isRunNow)
        {
            // Mode 1 downloads orders, 2 syncs stock, 3 does both, 4 adds sorting to both, and 5
            // runs sorting only. Any other value, including the 0 returned for a missing or
            // non-numeric setting, launches none of these.
            int executionMode = GetExecutionMode();
            var threadGuid = Guid.NewGuid().ToString();//线程标志，用于在日志中区分
            WriteLogByStartThread(threadGuid, isRunNow, executionMode, "进入StartThread");
            // While a sequential stock or order run holds _isExecing, this pass launches only
            // sorting (modes 4 and 5) and the jobs in NoCheckExecingMethod; everything else waits
            // for a later pass.
            if (_isExecing)
            {
                if (isRunNow)
                {
                    CommonExtend.Log.SaveLog("自动服务", "放弃执行尝试，原因：服务正在执行指定工作。");
                }
                WriteLogByStartThread(threadGuid, isRunNow, executionMode, "进入_isExecing");
                // A scheduled call hands the job to a pool thread through BeginInvoke and pauses
                // 10 seconds before the next launch. A run-now call executes it here and blocks
                // until it returns. The same pattern repeats for each job below.
                if (executionMode == 4)//下载订单、即时库存、配货同步
                {
                    if (!isRunNow)
                    {
                        AutoDelegate d = AutoSortingRetailOrder;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        AutoSortingRetailOrder(true);
                    }
                }
                // Mode 5 does the same as mode 4 here, because stock and order work are not
                // started on this busy path anyway.
                if (executionMode == 5)//即时库存、配货同步
                {
                    if (!isRunNow)
                    {
                        AutoDelegate d = AutoSortingRetailOrder;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        AutoSortingRetailOrder(true);
                    }
                }

                // These jobs do not depend on _isExecing, so both paths launch them.
                NoCheckExecingMethod(isRunNow);

                WriteLogByStartThread(threadGuid, isRunNow, executionMode, "退出_isExecing");
            }
            else
            {
                // The plugin lookup is cached: once it succeeds it is not repeated.
                if (!havePluginTask)
                {
                    havePluginTask = BusinessCommon.CreatePluginInstance("KingshopService.Plugin.KingshopAutoSyncService.PluginThread,KingshopService.Plugin.KingshopAutoSyncService", "ExecPLugin", ref pluginTaskObject, ref pluginTaskMethod);
                }

                object obj = null;
                MethodInfo method = null;
                //如果启动了API插件任务就更改订单配货信息
                if (BusinessCommon.CreatePluginInstance("KingshopService.Plugin.Api.Factory.ApiFactory,KingshopService.Plugin.Api.Factory", "CreatePluginFactory", ref obj, ref method))
                {
                    // When the factory plugin can be created, it is invoked synchronously on every
                    // non-busy pass, followed by a 10-second pause, before any mode-specific job
                    // starts.
                    WriteLogByStartThread(threadGuid, isRunNow, executionMode, "执行Plugin");
                    method.Invoke(obj, null);
                    Thread.Sleep(10000);
                }

                WriteLogByStartThread(threadGuid, isRunNow, executionMode, "开始executionMode流程");

                // Only one branch of this chain runs per pass. The jobs after the chain run in
                // every mode, most of them gated by their own settings or intervals.
                if (executionMode == 1)//下载订单
                {
                    if (!isRunNow)
                    {
                        AutoDelegate d = OrderDownload;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        OrderDownload(true);
                    }
                }
                else if (executionMode == 2)//同步即时库存
                {
                    if (!isRunNow)
                    {
                        AutoDelegate d = StockSync;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        StockSync(true);
                    }
                }
                else if (executionMode == 3)//下载订单、即时库存
                {
                    // Whether order download and stock sync get separate launches or one combined
                    // launch depends on the multi-threading settings.
                    StockAndDownloadThreadCreate(isRunNow);

                }
                else if (executionMode == 4)//下载订单、即时库存、配货同步
                {
                    // Mode 4 starts the same order and stock launches as mode 3, then sorting.
                    StockAndDownloadThreadCreate(isRunNow);
                    if (!isRunNow)
                    {
                        AutoDelegate d = AutoSortingRetailOrder;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        AutoSortingRetailOrder(true);
                    }
                }
                else if (executionMode == 5)//即时库存、配货同步
                {
                    // Mode 5 launches sorting only; no stock sync is started from this branch.
                    if (!isRunNow)
                    {
                        AutoDelegate d = AutoSortingRetailOrder;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        AutoSortingRetailOrder(true);
                    }
                }

                // Refund download and the auto-return step run only when the AutoReturn setting
                // converts to true.
                if (IsAutoReturn())//自动退货
                {
                    if (!isRunNow)
                    {
                        AutoDelegate d = AutoReturn;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        AutoReturn(true);
                    }
                }

                // Exchange download and intent-refund download have no on/off switch here; each
                // applies its own per-store schedule or interval inside the method.
                if (!isRunNow)
                {
                    AutoDelegate d = ExchangDownload;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    ExchangDownload(true);
                }

                if (!isRunNow)
                {
                    AutoDelegate d = DownAgIntentRefund;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    DownAgIntentRefund(true);
                }

                // Launched only when the OXOOutStock setting is on. The method then throttles
                // itself by the OXOOutStockApartHours interval.
                if (IsOxoOutStock())//自动转缺货
                {
                    if (!isRunNow)
                    {
                        AutoDelegate d = OXOOutStock;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        OXOOutStock(true);
                    }
                }

                // FullLink runs only when its setting is on, and then at most every 30 minutes.
                if (GetIniOptions("FullLink"))
                {
                    if (!isRunNow)
                    {
                        AutoDelegate d = FullLink;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        FullLink(true);
                    }
                }

                // On the non-busy path these jobs are launched after FullLink; the busy path
                // launches them too.
                NoCheckExecingMethod(isRunNow);

                if (GetIniOptions("AutoExecVipUp"))
                {
                    if (!isRunNow)
                    {
                        AutoDelegate d = ExecAutoVIPUp;
                        d.BeginInvoke(isRunNow, null, null);
                        Thread.Sleep(10000);
                    }
                    else
                    {
                        ExecAutoVIPUp(true);
                    }
                }

                // UpJDLog, ClearOldStockLog, UpSafeLog and PushCustomerInfo are launched on every
                // pass. Their own running flags and intervals decide whether they do any work.
                if (!isRunNow)
                {
                    AutoDelegate d = UpJDLog;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    UpJDLog(isRunNow);
                }

                if (!isRunNow)
                {
                    AutoDelegate d = ClearOldStockLog;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    ClearOldStockLog(isRunNow);
                }

                if (!isRunNow)
                {
                    AutoDelegate d = UpSafeLog;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    UpSafeLog(isRunNow);
                }

                if (!isRunNow)
                {
                    AutoDelegate d = PushCustomerInfo;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    PushCustomerInfo(isRunNow);
                }

                // AutoReturnAutoRestore and AutoRefuseOrder read their own on/off settings and log
                // a line when they are off.
                if (!isRunNow)
                {
                    AutoDelegate d = AutoReturnAutoRestore;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    AutoReturnAutoRestore(true);
                }

                if (!isRunNow)
                {
                    AutoDelegate d = AutoRefuseOrder;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    AutoRefuseOrder(true);
                }

                // Online goods download checks its own setting and per-store schedule before any
                // work.
                if (!isRunNow)
                {
                    AutoDelegate d = OnlineGoodsDownload;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    OnlineGoodsDownload(true);
                }

                //解决通道下载订单，对调用当前服务的第三方客户端断开问题
                if (!_isHasCompleted)
                {
                    // These four calls run directly on this thread, not through BeginInvoke. They
                    // create, start or delete named timers, and in run-now mode they also trigger
                    // some of them.
                    if (!isRunNow)
                    {
                        _isHasCompleted = true;
                    }

                    AutoRestoreRetailOrderByIntentRefund(isRunNow);
                    AutoFullUploadStock(isRunNow);
                    DownModifySkuNotify(isRunNow);
                    AutoSplitNoBarCodeRetailOrder(isRunNow);

                }

                // The plugin task runs last, with the same scheduled/run-now split as the jobs
                // above.
                if (!isRunNow)
                {
                    AutoDelegate d = ExecPlugin;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    ExecPlugin(isRunNow);
                }

                if (isRunNow)
                {
                    // A run-now pass blocks until every order-download and stock-sync worker has
                    // removed its entry from the task lists, polling once per millisecond. This
                    // includes workers started by other passes.
                    while (lsOrderDownloadTask.Count > 0 || lsStockSyncTask.Count > 0)
                    {
                        Thread.Sleep(1);
                    }
                }
                WriteLogByStartThread(threadGuid, isRunNow, executionMode, "结束executionMode流程");
            }
        }

        /// <summary>
        /// Launches the jobs that StartThread starts on both its busy and non-busy paths.
        /// Send-goods cancellation is always launched; the two JITX downloads and the online-status
        /// update are launched only when their settings are on.
        /// </summary>
        private void NoCheckExecingMethod(bool isRunNow)
        {
            if (!isRunNow)
            {
                AutoDelegate d = AGSendGoodsCancel;
                d.BeginInvoke(isRunNow, null, null);
                Thread.Sleep(10000);
            }
            else
            {
                AGSendGoodsCancel(true);
            }

            if (GetIniOptions("DownJitXWaitDeliveryOrder"))
            {
                if (!isRunNow)
                {
                    AutoDelegate d = DownJITXWaitDeliveryOrder;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    DownJITXWaitDeliveryOrder(true);
                }
            }

            if (GetIniOptions("DownJitXChangeWarehouseApply"))
            {
                if (!isRunNow)
                {
                    AutoDelegate d = DownJitXChangeWarehouseApply;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    DownJitXChangeWarehouseApply(true);
                }
            }


            if (GetIniOptions("AutoUpdateOnlineStatus"))//更新线上状态
            {
                if (!isRunNow)
                {
                    AutoDelegate d = UpdateOnlineStatus;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    UpdateOnlineStatus(true);
                }
            }
        }

        /// <summary>
        /// StartThread方法日志
        /// </summary>
        /// <param name="threadGuid"></param>
        /// <param name="isRunNow"></param>
        /// <param name="executionMode"></param>
        /// <param name="msg"></param>
        private void WriteLogByStartThread(string threadGuid, bool isRunNow, int executionMode, string msg)
        {
            // Every StartThread milestone is logged with the pass GUID, the run-now flag and the
            // mode, so interleaved passes can be told apart in the log.
            CommonExtend.Log.SaveLog("StartThread", $"{Utils.DateTimeNowString()}--threadGuid:{threadGuid};isRunNow:{isRunNow};executionMode:{executionMode}--" + msg);
        }

        /// <summary>
        /// True when the OXOOutStock setting converts to true; how blank or unexpected text
        /// converts is left to ConvertToBool.
        /// </summary>
        private bool IsOxoOutStock()
        {
            string value = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "OXOOutStock");
            return value.ConvertToBool();
        }

        /// <summary>
        /// 获取执行模式。
        /// 当没有该配置项或者配置项的值异常的时候，返回0；
        /// 否则返回其值。
        /// </summary>
        /// <returns>执行模式</returns>
        private int GetExecutionMode()
        {
            // int.TryParse leaves executionMode at 0 when the setting is blank or not a number, so
            // such a value matches no mode branch in StartThread.
            int executionMode;
            string str = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "ExecutionMode");
            int.TryParse(str, out executionMode);
            return executionMode;
        }

        /// <summary>
        /// Gates the extra download of orders waiting for seller stock-out, which is done after
        /// each store's regular order download.
        /// </summary>
        private bool GetDownloadWaitSellerStockOutOrders()
        {
            string value = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "DownloadWaitSellerStockOutOrders");
            return value.ConvertToBool();
        }

        /// <summary>
        /// 是否开启自动退货
        /// </summary>
        /// <returns></returns>
        private bool IsAutoReturn()
        {
            string value = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoReturn");
            return value.ConvertToBool();
        }

        /// <summary>
        /// Shared reader for the boolean switches in the service section; name is the setting key.
        /// </summary>
        private bool GetIniOptions(string name)
        {
            string value = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", name);
            return value.ConvertToBool();
        }

        /// <summary>
        /// 下载订单、即时库存
        /// </summary>
        /// <param name="isRunNow"></param>
        private void StockAndDownloadAndPost(bool isRunNow)
        {
            StockSync(isRunNow);
            OrderDownload(isRunNow);
        }

        /// <summary>
        /// 下载订单、即时库存
        /// </summary>
        /// <param name="isRunNow"></param>
        private void StockSyncAndDownloadOrder(bool isRunNow)
        {
            // Used when multi-threading is off. Stock sync finishes before order download starts,
            // and both run on the same thread.
            StockSync(isRunNow);
            OrderDownload(isRunNow);
        }

        /// <summary>
        /// 创建多线程分配订单
        /// </summary>
        /// <param name="isRunNow"></param>
        private void StockAndDownloadThreadCreate(bool isRunNow)
        {
            // The same thread-count setting later decides, inside OrderDownloadThreadCreate and
            // StockSyncThreadCreate, whether stores go to workers or run sequentially.
            string maxThreadQuantity = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "OrderDownloadThreadQuantity");
            int threadQuantity = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "EnableMultiThreaded").ConvertToBool() ? maxThreadQuantity.ConvertToInt() : 0;
            // Example: EnableMultiThreaded true and OrderDownloadThreadQuantity 5 give two
            // launches, orders then stock, each on its own pool thread. A count of 0 or 150, or
            // the switch off, gives one combined launch that syncs stock before downloading
            // orders.
            if (threadQuantity > 0 && threadQuantity <= 100)
            {
                if (!isRunNow)
                {
                    AutoDelegate d = OrderDownload;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    OrderDownload(true);
                }

                if (!isRunNow)
                {
                    AutoDelegate d = StockSync;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    StockSync(true);
                }
            }
            else
            {
                if (!isRunNow)
                {
                    AutoDelegate d = StockSyncAndDownloadOrder;
                    d.BeginInvoke(isRunNow, null, null);
                    Thread.Sleep(10000);
                }
                else
                {
                    StockSyncAndDownloadOrder(true);
                }
            }
        }

        /// <summary>
        /// 同步库存。
        /// </summary>
        /// <param name="isRunNow">是否立即执行</param>
        private void StockSync(bool isRunNow)
        {
            try
            {
                DateTime now = DateTime.Now;
                #region 判断是否需要更新京东新接口调用频率
                // Daily refresh of a stock-interface system option. When a cloud service URL is
                // set and the stored refresh day is missing or earlier than today, the option is
                // fetched and saved. Any failure is swallowed so stock sync continues.
                try
                {
                    string url = Utils.ReadFromPrivateProfile(_iniName, "URL", "JCloudServiceUrl");
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        string lastData = _bllKS2_Options.GetOptionsData("LastDownJDNewStockInterfaceOptions");
                        DateTime? lastTime = lastData.ConvertToDateTime();
                        // lastTime is parsed from a yyyy-MM-dd string, so it is midnight of that
                        // day. now.Date > lastTime is true only on a later calendar day: a stored
                        // value for yesterday passes, today's does not.
                        if (!lastTime.HasValue || now.Date > lastTime.Value)
                        {
                            string stockLimit = _bllKS2_Options.GetJdOptions("IsUseNewJDStockInterface");
                            if (!string.IsNullOrWhiteSpace(stockLimit))
                            {
                                _bllKS2_Options.SaveSystemOptions("IsUseNewJDStockInterface", stockLimit);
                            }
                        }
                    }
                }
                catch
                {

                }
                finally
                {
                    try
                    {

                        // Today's date is saved even when no URL is configured or the refresh
                        // failed. A failed refresh is therefore not tried again until the next
                        // day.
                        _bllKS2_Options.SaveSystemOptions("LastDownJDNewStockInterfaceOptions", now.ToString("yyyy-MM-dd"));
                    }
                    catch
                    {

                    }
                }
                #endregion 判断是否需要更新京东新接口调用频率

                // Null when no Barcodes setting is present, and passed as-is to the store query
                // and to every sync call.
                DataTable dtBarcode = GetStockBarcodes();
                DateTime n = DateTime.Now;

                //获取开启自动同步的店铺
                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerForAutoStockSync(dtBarcode);


                // A null array means no SyncKSCustomerIDs setting, so every store returned above
                // is kept.
                string[] customerIDs = GetStockSyncCustomers();
                if (customerIDs != null)//如果配置了店铺，则筛选出配置的店铺
                {
                    // Iterates backwards so RemoveAt does not shift entries that are still to be
                    // visited.
                    for (int i = ls.Count - 1; i >= 0; i--)
                    {
                        bool isHave = false;
                        foreach (string customerID in customerIDs)
                        {
                            // Comparison is case-insensitive against the trimmed stored ID.
                            // Configured entries are not trimmed, so they must be written without
                            // spaces around the commas to match.
                            if (string.Compare(customerID, ls[i].KSCustomer_ID.Trim(), true) == 0)
                            {
                                isHave = true;
                                break;
                            }
                        }
                        if (!isHave)
                        {
                            ls.RemoveAt(i);
                        }
                    }
                }
                List<KSCustomerEx> matchCustomers = new List<KSCustomerEx>();
                // Scheduled calls keep a store only once its begin time has passed and its
                // interval has elapsed since its last automatic sync. Example: last sync at 10:00
                // with interval 15 is skipped at 10:10 (10:15 > 10:10) and kept at 10:20.
                if (!isRunNow)
                {
                    foreach (KSCustomerEx customerEx in ls)
                    {
                        if (customerEx.StockBeginTime > n)
                        {
                            continue;
                        }
                        DateTime lastStockTime = customerEx.LastAutoStockTime;
                        if (lastStockTime.AddMinutes(customerEx.StockInterval) > n)
                        {
                            continue;
                        }
                        matchCustomers.Add(customerEx);
                    }
                }
                else
                {
                    // Run-now ignores both the begin time and the interval and takes every store
                    // left after the ID filter.
                    matchCustomers = ls;
                    if (ls.Count == 0)
                    {
                        CommonExtend.Log.SaveLog("自动同步库存", "没有需要自动同步库存的店铺");
                    }
                }
                if (matchCustomers.Count > 0)
                {
                    StockSyncThreadCreate(matchCustomers, dtBarcode, isRunNow);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动同步库存", ex);
            }
        }

        /// <summary>
        /// 创建多线程同步库存
        /// </summary>
        private void StockSyncThreadCreate(List<KSCustomerEx> matchCustomers, DataTable dtBarcode, bool isRunNow, bool waitOrderDownload = true)
        {
            if (matchCustomers.Count > 0)
            {
                string maxThreadQuantity = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "OrderDownloadThreadQuantity");
                bool isEnableMultiThreaded = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "EnableMultiThreaded").ConvertToBool();
                // Computed exactly as in OrderDownloadThreadCreate, so this method can tell
                // whether order downloads are running on workers.
                int downloadThreadQuantity = isEnableMultiThreaded ? maxThreadQuantity.ConvertToInt() : 0;
                // Only on the first multi-threaded stock dispatch does this wait until every
                // order-download worker has finished. Later dispatches do not wait, nor does a
                // download worker's own instant sync (waitOrderDownload false), which would
                // otherwise wait for itself.
                if (waitOrderDownload && _isFirstStockSync && (downloadThreadQuantity > 0 && downloadThreadQuantity <= 100))
                {
                    CommonExtend.Log.SaveLog("自动同步库存", "第一次运行，等待订单下载任务结束。");
                    // Polls every millisecond with no time limit, so this first dispatch waits as
                    // long as any order-download worker keeps running.
                    while (lsOrderDownloadTask.Count > 0)
                    {
                        Thread.Sleep(1);
                    }
                }
                // Only calls that are allowed to wait use up the first-run state. The instant
                // syncs started by download workers leave it for the next regular dispatch.
                if (waitOrderDownload)
                {
                    _isFirstStockSync = false;
                }

                string maxStockThreadQuantity = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "StockSyncThreadQuantity");
                // Stock workers have their own count setting but share the EnableMultiThreaded
                // switch with order download.
                int threadQuantity = isEnableMultiThreaded ? maxStockThreadQuantity.ConvertToInt() : 0;
                // While this is 1, the full-upload timer defers its run and retries every 30
                // seconds.
                StockSyncThreadStatus = 1;
                // A count outside 1..100, or multi-threading off, falls back to the sequential
                // StockSync overload, which itself gives up while _isExecing is set.
                if (threadQuantity <= 0 || threadQuantity > 100)
                {
                    CommonExtend.Log.SaveLog("自动同步库存", "没有设置库存同步任务线程数，走旧逻辑。");
                    StockSync(matchCustomers, dtBarcode);
                }
                else
                {
                    // The lock makes testing and setting _isExcDistributeStock one step, so only
                    // one dispatcher runs at a time. A second caller, such as an instant sync from
                    // a download worker, logs and returns here.
                    lock (lsStockSyncTask)
                    {
                        if (_isExcDistributeStock)
                        {
                            CommonExtend.Log.SaveLog("自动同步库存", "线程分配正在运行，跳过。");
                            return;
                        }
                        _isExcDistributeStock = true;
                    }

                    try
                    {
                        lock (dicStockSyncLock)
                        {
                            CommonExtend.Log.SaveLog("自动同步库存", "设置的线程数量：" + threadQuantity + ";当前正在运行的线程数：" + lsStockSyncTask.Count + ";当前正在运行线程平台：" + string.Join("、", dicStockSyncLock.ToList().Where(x => x.Value.StateCode == 1).Select(x => x.Key).ToArray()));
                        }
                        foreach (KSCustomerEx ksCustomerEx in matchCustomers)
                        {
                            // Each store waits 5 seconds before it is dispatched, so launching N
                            // stores takes at least 5·N seconds even when slots are free.
                            Thread.Sleep(5000);
                            CommonExtend.Log.SaveLog("自动同步库存", "开始分配店铺[" + ksCustomerEx.KSCustomer_ID + "]的线程");
                            int curQuantity = lsStockSyncTask.Count;
                            if (curQuantity >= threadQuantity)
                            {
                                CommonExtend.Log.SaveLog("自动同步库存", "当前正在运行的线程数:" + curQuantity + ",线程数已满，等待分配");
                            }
                            // Waits for a free slot at most eleven times 5 seconds: loopNum counts
                            // from 10 down and ends at -1 only when all eleven waits were used. In
                            // that case this store and every remaining store are dropped for this
                            // pass.
                            int loopNum = 10;
                            while (lsStockSyncTask.Count >= threadQuantity && loopNum >= 0)
                            {
                                Thread.Sleep(5000);
                                loopNum--;
                            }
                            if (loopNum < 0)
                            {
                                CommonExtend.Log.SaveLog("自动同步库存", "等待时间过长，退出。");
                                break;
                            }
                            CommonExtend.Log.SaveLog("自动同步库存", "店铺[" + ksCustomerEx.KSCustomer_ID + "]的线程分配成功");

                            // The delegate joins the task list before BeginInvoke, so the count
                            // already includes this worker when the next store checks for a free
                            // slot.
                            StockSyncDelegate d = DoStockSync;
                            lock (lsStockSyncTask)
                            {
                                lsStockSyncTask.Add(d);
                            }
                            try
                            {
                                // BeginInvoke runs DoStockSync on a pool thread; that worker
                                // removes its own task entry when it ends.
                                d.BeginInvoke(ksCustomerEx, dtBarcode, isRunNow, null, null);
                            }
                            catch (Exception e)
                            {
                                CommonExtend.Log.SaveLog("自动同步库存", e, "运行店铺[" + ksCustomerEx.KSCustomer_ID + "]的线程发生异常,同步库存失败");
                                lock (lsStockSyncTask)
                                {
                                    // Only a failed launch removes its delegate here, since no
                                    // worker will run to remove it.
                                    if (lsStockSyncTask.Contains(d))
                                    {
                                        lsStockSyncTask.Remove(d);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CommonExtend.Log.SaveLog("自动同步库存多线程任务异常", ex, "多线程任务分配异常，请联系开发或者关闭多线程(线程数设置为空或者0)。");
                    }
                    finally
                    {
                        // Cleared on every exit from the dispatch loop, including the early break
                        // and exceptions, so the next dispatch is not blocked.
                        _isExcDistributeStock = false;
                    }

                }
                // Reset once dispatch has finished. Workers launched above may still be running,
                // since this value tracks dispatch, not the workers.
                StockSyncThreadStatus = 0;
            }
        }

        /// <summary>
        /// 根据分配好的列表发开同步库存的线程
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        /// <param name="dtBarcode"></param>
        /// <param name="isRunNow"></param>
        private void DoStockSync(KSCustomerEx ksCustomerEx, DataTable dtBarcode, bool isRunNow)
        {
            // isReturn marks an early exit from the claiming phase, which must still free this
            // worker's task slot. isRemoveLockStatus marks an exception, after which the store's
            // busy mark is also released.
            bool isReturn = false;
            bool isRemoveLockStatus = false;
            try
            {
                lock (dicStockSyncLock)
                {
                    // Claims the store under the dictionary lock. An entry already at 1 means
                    // another worker is syncing this store, so this one leaves without touching
                    // that mark. Otherwise the mark is set to 1, and the entry is created the
                    // first time.
                    if (dicStockSyncLock.ContainsKey(ksCustomerEx.KSCustomer_ID))
                    {
                        if (dicStockSyncLock[ksCustomerEx.KSCustomer_ID].StateCode == 1)
                        {
                            CommonExtend.Log.SaveLog("自动同步库存", $"店铺[{ksCustomerEx.KSCustomer_ID}]同步正在进行中,本次跳过。");
                            isReturn = true;
                            return;
                        }
                        else
                        {
                            dicStockSyncLock[ksCustomerEx.KSCustomer_ID].StateCode = 1;
                        }
                    }
                    else
                    {
                        dicStockSyncLock[ksCustomerEx.KSCustomer_ID] = new lockStatus() { StateCode = 1 };
                    }
                }

                #region 检验当前店铺更新库存时间
                // Scheduled workers also compare the store's stored last stock-sync time plus
                // StockInterval with now, even after the dispatcher has chosen the store. Example:
                // stored 10:00, interval 30, now 10:20 skips the store. Run-now workers skip this
                // check.
                if (!isRunNow)
                {
                    string operateOption = new Kingshop.Bll.KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType19);
                    if (!string.IsNullOrWhiteSpace(operateOption))
                    {
                        var cTime = operateOption.ConvertToDateTime();
                        if (cTime.HasValue)
                        {
                            if (cTime.Value.AddMinutes(ksCustomerEx.StockInterval) > DateTime.Now)
                            {
                                isReturn = true;
                                // This early exit releases the busy mark itself, because the
                                // finally below releases it only after an exception.
                                lock (dicStockSyncLock)
                                {
                                    if (dicStockSyncLock.ContainsKey(ksCustomerEx.KSCustomer_ID))
                                    {
                                        dicStockSyncLock[ksCustomerEx.KSCustomer_ID].StateCode = 0;
                                        return;
                                    }
                                }
                                return;
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动同步库存", ex, $"锁定店铺[{ksCustomerEx.KSCustomer_ID}]异常。");
                isReturn = true;
                isRemoveLockStatus = true;
                return;
            }
            finally
            {
                // Runs on every exit from the first try, including the normal one. Only flagged
                // early exits free the task slot here; on the normal path the slot is freed after
                // syncing.
                if (isReturn)
                {
                    lock (lsStockSyncTask)
                    {
                        if (lsStockSyncTask.Count > 0)
                        {
                            // Removes any one entry; the list is used as a count, so which
                            // delegate goes does not matter.
                            lsStockSyncTask.RemoveAt(0);
                        }
                    }
                    if (isRemoveLockStatus)
                    {
                        lock (dicStockSyncLock)
                        {
                            if (dicStockSyncLock.ContainsKey(ksCustomerEx.KSCustomer_ID))
                            {
                                dicStockSyncLock[ksCustomerEx.KSCustomer_ID].StateCode = 0;
                            }
                        }
                    }
                }
            }

            try
            {
                CommonExtend.Log.SaveLog("自动同步库存", $"开始同步店铺[{ksCustomerEx.KSCustomer_ID}]的库存。");
                // Code starts at -1 so an exception from the business call is logged as a failure.
                // The log reports success only when Code > 0 and Msg is empty.
                ApiResult result = new ApiResult() { Code = -1 };
                try
                {
                    result = _bllKS2_StockSync.StockSync(ksCustomerEx, dtBarcode);
                }
                catch (Exception ex)
                {
                    result.Msg = ex.Message;
                    result.Msg += Environment.NewLine;
                    result.Msg += ex.StackTrace;
                }
                finally
                {
                    CommonExtend.Log.SaveLog("自动同步库存", $"店铺[{ksCustomerEx.KSCustomer_ID}]的库存同步结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                }
            }
            finally
            {
                // Always frees one task slot and the store's busy mark, whatever the sync result.
                lock (lsStockSyncTask)
                {
                    if (lsStockSyncTask.Count > 0)
                    {
                        lsStockSyncTask.RemoveAt(0);
                    }
                }
                lock (dicStockSyncLock)
                {
                    if (dicStockSyncLock.ContainsKey(ksCustomerEx.KSCustomer_ID))
                    {
                        dicStockSyncLock[ksCustomerEx.KSCustomer_ID].StateCode = 0;
                    }
                }
            }




        }

        /// <summary>
        /// 根据条件库存
        /// </summary>
        /// <param name="list"></param>
        /// <param name="dtBarcode"></param>
        private void StockSync(List<KSCustomerEx> list, DataTable dtBarcode)
        {
            // Shares _isExecing with the sequential order download, so the two fallbacks never
            // overlap. The later caller gives up rather than waiting.
            if (_isExecing)
            {
                CommonExtend.Log.SaveLog("自动同步库存", "放弃同步库存尝试，原因：库存同步正在执行。");
                return;
            }
            try
            {
                _isExecing = true;
                ApiResult result = new ApiResult() { Code = -1 };
                // Stores are synced one after another on the calling thread. Each store's
                // exception is caught, so later stores still run.
                foreach (KSCustomerEx ksCustomerEx in list)
                {
                    CommonExtend.Log.SaveLog("自动同步库存", $"开始同步店铺[{ksCustomerEx.KSCustomer_ID}]的库存。");
                    try
                    {
                        result = _bllKS2_StockSync.StockSync(ksCustomerEx, dtBarcode);
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("自动同步库存", $"店铺[{ksCustomerEx.KSCustomer_ID}]的库存同步结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动同步库存", ex);
            }
            finally
            {
                _isExecing = false;
                // The cache clear and the end log run after every sequential run, whether or not
                // any store succeeded.
                KS2_Common.ClearRPromoCache();
                CommonExtend.Log.SaveLog("自动同步库存", "结束同步");
            }
        }

        /// <summary>
        /// 调用线程发起自动下载订单
        /// </summary>
        /// <param name="isRunNow">是否立即执行</param>
        private void OrderDownload(bool isRunNow)
        {
            try
            {
                List<KSCustomerEx> ls = new List<KSCustomerEx>();
                // A non-empty KSCustomerIDs setting replaces the automatic store list. Each listed
                // ID is loaded on its own, and blank entries, unknown IDs and stores of one
                // excluded platform are skipped. IDs are used exactly as split, without trimming.
                string[] customerIDs = GetOrderDownloadCustomers();
                if (customerIDs != null && customerIDs.Length > 0)
                {
                    foreach (string customerID in customerIDs)
                    {
                        if (string.IsNullOrEmpty(customerID))
                        {
                            continue;
                        }
                        KSCustomerEx ksCustomerEx = _bllKS2_Customer.GetKS2Customer(customerID);
                        if (ksCustomerEx == null || ksCustomerEx.PlatformID == (int)EPlatform.TaobaoInter)
                        {
                            continue;
                        }
                        ls.Add(ksCustomerEx);
                    }
                }
                else
                {
                    // Without the setting, the business layer's auto-download list is used as
                    // returned; the platform exclusion above is not applied here.
                    ls = _bllKS2_Customer.GetKS2CustomerForAutoDownload();
                }

                DateTime n = DateTime.Now;
                List<KSCustomerEx> matchCustomers = new List<KSCustomerEx>();
                // Uses the same begin-time and interval filter as stock sync, with the order
                // fields OrderBeginTime, LastAutoOrderTime and OrderInterval.
                if (!isRunNow)
                {
                    foreach (KSCustomerEx customerEx in ls)
                    {
                        if (customerEx.OrderBeginTime > n)
                        {
                            continue;
                        }
                        DateTime lastOrderTime = customerEx.LastAutoOrderTime;
                        if (lastOrderTime.AddMinutes(customerEx.OrderInterval) > n)
                        {
                            continue;
                        }
                        matchCustomers.Add(customerEx);
                    }
                }
                else
                {
                    matchCustomers = ls;
                    if (ls.Count == 0)
                    {
                        CommonExtend.Log.SaveLog("自动下载订单", "没有需要自动下载订单的店铺");
                    }
                }
                if (matchCustomers.Count > 0)
                {
                    OrderDownloadThreadCreate(matchCustomers, isRunNow);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动下载订单", ex);
            }
        }
        /// <summary>
        /// 创建多线程下载订单
        /// </summary>
        private void OrderDownloadThreadCreate(List<KSCustomerEx> matchCustomers, bool isRunNow)
        {
            if (matchCustomers.Count > 0)
            {
                string maxThreadQuantity = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "OrderDownloadThreadQuantity");
                bool isEnableMultiThreaded = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "EnableMultiThreaded").ConvertToBool();
                // Example: EnableMultiThreaded true with OrderDownloadThreadQuantity 3 allows at
                // most three DoOrderDownload workers at once. A blank value, 0, or anything above
                // 100 runs every store sequentially through the list overload.
                int threadQuantity = isEnableMultiThreaded ? maxThreadQuantity.ConvertToInt() : 0;
                if (threadQuantity <= 0 || threadQuantity > 100)
                {
                    CommonExtend.Log.SaveLog("自动下载订单", "没有设置下载订单任务线程数，走旧逻辑。");
                    OrderDownload(matchCustomers, isRunNow);
                }
                else
                {
                    // A dispatch already in progress makes this one return without touching its
                    // stores; later passes pick them up.
                    if (_isExcDistributeOrder)
                    {
                        CommonExtend.Log.SaveLog("自动下载订单", "线程分配正在运行，跳过。");
                        return;
                    }

                    try
                    {
                        _isExcDistributeOrder = true;
                        lock (dicOrderDownloadLock)
                        {
                            CommonExtend.Log.SaveLog("自动下载订单", "设置的线程数量：" + threadQuantity + ";当前正在运行的线程数：" + lsOrderDownloadTask.Count + ";当前正在运行线程平台：" + string.Join("、", dicOrderDownloadLock.ToList().Where(x=>x.Value.StateCode==1).Select(x => x.Key).ToArray()));
                        }
                        foreach (KSCustomerEx ksCustomerEx in matchCustomers)
                        {
                            // Same pacing as the stock dispatcher: 5 seconds per store, plus up to
                            // eleven 5-second waits for a free slot.
                            Thread.Sleep(5000);
                            CommonExtend.Log.SaveLog("自动下载订单", "开始分配店铺[" + ksCustomerEx.KSCustomer_ID + "]的线程");
                            int curQuantity = lsOrderDownloadTask.Count;
                            if (curQuantity >= threadQuantity)
                            {
                                CommonExtend.Log.SaveLog("自动下载订单", "当前正在运行的线程数:" + curQuantity + ",线程数已满，等待分配");
                            }
                            int loopNum = 10;
                            while (lsOrderDownloadTask.Count >= threadQuantity && loopNum >= 0)
                            {
                                Thread.Sleep(5000);
                                loopNum--;
                            }
                            if (loopNum < 0)
                            {
                                CommonExtend.Log.SaveLog("自动下载订单", "等待时间过长，退出。");
                                // Unlike the stock dispatcher, which breaks, this returns; the
                                // finally still clears _isExcDistributeOrder.
                                return;
                            }

                            CommonExtend.Log.SaveLog("自动下载订单", "店铺[" + ksCustomerEx.KSCustomer_ID + "]的线程分配成功");

                            OrderDownloadDelegate d = DoOrderDownload;
                            lock (lsOrderDownloadTask)
                            {
                                lsOrderDownloadTask.Add(d);
                            }
                            try
                            {
                                // DoOrderDownload runs on a pool thread and frees its own task
                                // slot and the store's busy mark when it ends.
                                d.BeginInvoke(ksCustomerEx, isRunNow, null, null);
                            }
                            catch (Exception e)
                            {
                                CommonExtend.Log.SaveLog("自动下载订单", e, "运行店铺[" + ksCustomerEx.KSCustomer_ID + "]的线程发生异常,下载订单失败");
                                lock (lsOrderDownloadTask)
                                {
                                    if (lsOrderDownloadTask.Contains(d))
                                    {
                                        lsOrderDownloadTask.Remove(d);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CommonExtend.Log.SaveLog("自动下载订单多线程任务异常", ex, "多线程任务分配异常，请联系开发或者关闭多线程(线程数设置为空或者0)。");
                    }
                    finally
                    {
                        _isExcDistributeOrder = false;
                    }
                }
            }
        }

        /// <summary>
        /// 根据分配好的列表发开下载订单的线程
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        /// <param name="isRunNow"></param>
        private void DoOrderDownload(KSCustomerEx ksCustomerEx, bool isRunNow)
        {
            // Same two-phase structure as DoStockSync: claim the store, check its interval, then
            // download. These flags tell the first finally whether to free the task slot and
            // whether to release the store.
            bool isReturn = false;
            bool isRemoveLockStatus = false;
            try
            {
                lock (dicOrderDownloadLock)
                {
                    if (dicOrderDownloadLock.ContainsKey(ksCustomerEx.KSCustomer_ID))
                    {
                        if (dicOrderDownloadLock[ksCustomerEx.KSCustomer_ID].StateCode == 1)
                        {
                            CommonExtend.Log.SaveLog("自动下载订单", $"店铺[{ksCustomerEx.KSCustomer_ID}]订单正在下载中,本次跳过。");
                            isReturn = true;
                            return;
                        }
                        else
                        {
                            dicOrderDownloadLock[ksCustomerEx.KSCustomer_ID].StateCode = 1;
                        }
                    }
                    else
                    {
                        dicOrderDownloadLock[ksCustomerEx.KSCustomer_ID] = new lockStatus() { StateCode = 1 };
                    }
                }
                #region 检验当前店铺下载时间
                if (!isRunNow)
                {
                    // The saved order checkpoint is the time the last successful download reached;
                    // it is compared with OrderInterval. Example: checkpoint 10:00, interval 20,
                    // now 10:15 skips the store until 10:20. Run-now skips this check.
                    string operateOption = new Kingshop.Bll.KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType20);
                    if (!string.IsNullOrWhiteSpace(operateOption))
                    {
                        var cTime = operateOption.ConvertToDateTime();
                        if (cTime.HasValue)
                        {
                            if (cTime.Value.AddMinutes(ksCustomerEx.OrderInterval) > DateTime.Now)
                            {
                                isReturn = true;
                                lock (dicOrderDownloadLock)
                                {
                                    if (dicOrderDownloadLock.ContainsKey(ksCustomerEx.KSCustomer_ID))
                                    {
                                        dicOrderDownloadLock[ksCustomerEx.KSCustomer_ID].StateCode = 0;
                                        return;
                                    }
                                }
                                return;
                            }
                        }
                    }
                }
                #endregion 检验当前店铺下载时间
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动下载订单", ex, $"锁定店铺[{ksCustomerEx.KSCustomer_ID}]异常。");
                isReturn = true;
                isRemoveLockStatus = true;
                return;
            }
            finally
            {
                if (isReturn)
                {
                    lock (lsOrderDownloadTask)
                    {
                        if (lsOrderDownloadTask.Count > 0)
                        {
                            lsOrderDownloadTask.RemoveAt(0);
                        }
                    }

                    if (isRemoveLockStatus)
                    {
                        lock (dicOrderDownloadLock)
                        {
                            if (dicOrderDownloadLock.ContainsKey(ksCustomerEx.KSCustomer_ID))
                            {
                                dicOrderDownloadLock[ksCustomerEx.KSCustomer_ID].StateCode = 0;
                            }
                        }
                    }
                }

            }
            try
            {
                // Holds this store only if it asks for instant stock sync after downloading. It
                // stays empty otherwise, or when an exception occurs before that check.
                List<KSCustomerEx> matchCustomers = new List<KSCustomerEx>();
                // bTime and eTime bracket the download so the barcodes of orders brought in during
                // it can be fetched afterwards.
                DateTime bTime = DateTime.Now;
                DateTime? eTime = null;

                CommonExtend.Log.SaveLog("自动下载订单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的订单下载开始……");

                ApiResult result = new ApiResult() { Code = -1 };
                try
                {
                    // SplitOrderDownTime is in minutes. Below 10, including a converted blank or
                    // 0, the window is split into 15-day pieces instead.
                    int downLoadMinutes = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "SplitOrderDownTime").ConvertToInt();

                    // Code starts at 1 so the chunk loops pass their first test. A failed chunk
                    // sets Code to 0 or below, which stops later chunks and the checkpoint save.
                    result.Code = 1;
                    try
                    {
                        // A store with neither a warehouse nor a delivery customer set is refused
                        // before any download.
                        if (string.IsNullOrEmpty(ksCustomerEx.Warehouse_No) && string.IsNullOrEmpty(ksCustomerEx.DelCustomer_ID))
                        {
                            throw new Exception("未配置默认的发货单位");
                        }
                        DateTime timeFrom = ksCustomerEx.OrderBeginTime;
                        DateTime timeTo = DateTime.Now;

                        #region 判断是否使用重叠时间下载订单
                        // The saved checkpoint is moved back 12 minutes so each run overlaps the
                        // previous one, but timeFrom is never set before OrderBeginTime. Example:
                        // checkpoint 10:00 gives timeFrom 09:48.
                        string operateOption = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType20);
                        if (!string.IsNullOrEmpty(operateOption))
                        {
                            // Convert.ToDateTime throws on an unparsable checkpoint. The catch
                            // below logs this as a failure, and the checkpoint is left unchanged.
                            timeFrom = Convert.ToDateTime(operateOption).AddMinutes(-12);
                        }
                        if (timeFrom < ksCustomerEx.OrderBeginTime)
                        {
                            timeFrom = ksCustomerEx.OrderBeginTime;
                        }
                        #endregion

                        // Each request also starts one minute before timeFrom. Example with
                        // SplitOrderDownTime 20, timeFrom 09:48 and now 10:30: requests
                        // 09:47–10:08 and 10:07–10:28, with the checkpoint saved at 10:08 and then
                        // 10:28, then the remainder 10:27–10:30.
                        if (downLoadMinutes < 10)
                        {
                            // In 15-day mode no checkpoint is saved between pieces, so a failure
                            // partway through starts the whole range again on the next run.
                            while (result.Code > 0 && (timeTo - timeFrom).TotalDays > 15)
                            {
                                result = _bllKS2_RetailOrder.Download(ksCustomerEx, timeFrom.AddMinutes(-1), timeFrom.AddDays(15));
                                timeFrom = timeFrom.AddDays(15);
                            }
                        }
                        else
                        {
                            while (result.Code > 0 && (timeTo - timeFrom).TotalMinutes > downLoadMinutes)
                            {
                                result = _bllKS2_RetailOrder.Download(ksCustomerEx, timeFrom.AddMinutes(-1), timeFrom.AddMinutes(downLoadMinutes));
                                timeFrom = timeFrom.AddMinutes(downLoadMinutes);
                                if (result.Code > 0)
                                {
                                    // Saving after each successful piece lets a later failure
                                    // resume from the last completed piece rather than from the
                                    // start.
                                    _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType20, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
                                }
                            }
                        }
                        if (result.Code > 0)
                        {
                            // The final request covers what the pieces left. If the pieces already
                            // reached timeTo, nothing more is requested.
                            if (timeTo > timeFrom)
                            {
                                result = _bllKS2_RetailOrder.Download(ksCustomerEx, timeFrom.AddMinutes(-1), timeTo);
                            }
                        }
                        if (result.Code > 0)
                        {
                            // timeTo was taken before any request, so the next run starts 12
                            // minutes before the moment this run began.
                            _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType20, timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
                        }

                        if (GetDownloadWaitSellerStockOutOrders())
                        {
                            _bllKS2_RetailOrder.DownloadWaitSellerStockOutOrders(ksCustomerEx, timeTo);
                        }


                        // OptionsType15 on the store decides whether an instant stock sync follows
                        // its download.
                        bool isPost = _bllKS2_Options.IsOptionsTrue(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType15);
                        if (isPost)
                        {
                            matchCustomers.Add(ksCustomerEx);
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("自动下载订单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的订单下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }

                    // eTime is set only when the block above completes, which the inner catch
                    // makes the normal case. Without eTime the instant sync below is skipped.
                    eTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    CommonExtend.Log.SaveLog("自动下载订单", ex);
                }
                finally
                {
                    CommonExtend.Log.SaveLog("订单下载结束", "准备开始即时同步库存");
                    if (matchCustomers.Count == 0)
                    {
                        CommonExtend.Log.SaveLog("即时同步库存", "店铺[" + ksCustomerEx.KSCustomer_ID + "]不需要即时同步库存");
                    }
                    if (eTime.HasValue)
                    {
                        CommonExtend.Log.SaveLog("即时同步库存", $"BTime:{bTime},ETime:{eTime.Value}");
                    }
                    if (matchCustomers.Count > 0)
                    {
                        if (eTime.HasValue)
                        {
                            // The barcodes come from orders downloaded between bTime and eTime,
                            // and only these are passed to the instant sync.
                            DataTable dtBarcode = _bllKS2_RetailOrder.GetBarCodeByDownloadTime(bTime, eTime.Value);
                            if (dtBarcode == null || dtBarcode.Rows.Count == 0)
                            {
                                CommonExtend.Log.SaveLog("即时同步库存", "没有获取到本次下载的条码信息");
                            }
                            if (dtBarcode != null && dtBarcode.Rows.Count > 0)
                            {
                                // Passing isRunNow false means each stock worker still applies the
                                // store's stored sync time plus StockInterval, so the instant sync
                                // is skipped for a store that synced recently.
                                StockSyncThreadCreate(matchCustomers, dtBarcode, false, false);
                            }
                        }
                    }
                    // Each finished download also tries the central refund download; that method's
                    // running flag and interval limit it to one run at a time and one run per
                    // interval.
                    AutoReturnCentral(isRunNow);

                }
            }
            finally
            {
                // Frees this worker's task slot and the store's busy mark once the download, the
                // instant sync and the refund step have all finished.
                lock (lsOrderDownloadTask)
                {
                    if (lsOrderDownloadTask.Count > 0)
                    {
                        lsOrderDownloadTask.RemoveAt(0);
                    }
                }

                lock (dicOrderDownloadLock)
                {
                    if (dicOrderDownloadLock.ContainsKey(ksCustomerEx.KSCustomer_ID))
                    {
                        dicOrderDownloadLock[ksCustomerEx.KSCustomer_ID].StateCode = 0;
                    }

                }

            }
            
        }
        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="list">需要自动下载订单的店铺</param>
        /// <param name="isRunNow">是否立即执行</param>
        private void OrderDownload(List<KSCustomerEx> list, bool isRunNow)
        {
            // Gives up while the sequential stock sync or another sequential order download holds
            // _isExecing.
            if (_isExecing)
            {
                CommonExtend.Log.SaveLog("自动下载订单", "放弃下载订单尝试，原因：订单下载正在执行。");
                return;
            }

            #region 判断是否需要更新京东加密
            // Daily refresh of an encryption system option, following the same rules as in
            // StockSync: at most one attempt per calendar day when a cloud URL is set, with
            // today's date saved even on failure.
            try
            {
                string url = Utils.ReadFromPrivateProfile(_iniName, "URL", "JCloudServiceUrl");
                if (!string.IsNullOrWhiteSpace(url))
                {
                    string lastData = _bllKS2_Options.GetOptionsData("LastDownJDOptions");
                    DateTime? lastTime = lastData.ConvertToDateTime();
                    if (!lastTime.HasValue || DateTime.Now.Date > lastTime.Value)
                    {
                        string isOpenJDEncrypt = _bllKS2_Options.GetJdOptions("IsOpenJDEncrypt");
                        if (!string.IsNullOrWhiteSpace(isOpenJDEncrypt))
                        {
                            _bllKS2_Options.SaveSystemOptions("IsOpenJDEncrypt", isOpenJDEncrypt);
                        }
                    }
                }
            }
            catch
            {

            }
            finally
            {
                try
                {

                    _bllKS2_Options.SaveSystemOptions("LastDownJDOptions", DateTime.Now.ToString("yyyy-MM-dd"));
                }
                catch
                {

                }
            }
            #endregion 判断是否需要更新京东加密

            List<KSCustomerEx> matchCustomers = new List<KSCustomerEx>();
            DateTime bTime = DateTime.Now;
            DateTime? eTime = null;
            try
            {
                _isExecing = true;
                ApiResult result = new ApiResult();
                int downLoadMinutes = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "SplitOrderDownTime").ConvertToInt();

                // Stores run one after another with the same window, overlap, chunking and
                // checkpoint rules as DoOrderDownload. result is reused across stores, with Code
                // reset to 1 before each one.
                foreach (KSCustomerEx ksCustomerEx in list)
                {
                    result.Code = 1;
                    CommonExtend.Log.SaveLog("自动下载订单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的订单下载开始……");
                    try
                    {
                        if (string.IsNullOrEmpty(ksCustomerEx.Warehouse_No) && string.IsNullOrEmpty(ksCustomerEx.DelCustomer_ID))
                        {
                            throw new Exception("未配置默认的发货单位");
                        }
                        DateTime timeFrom = ksCustomerEx.OrderBeginTime;
                        DateTime timeTo = DateTime.Now;

                        #region 判断是否使用重叠时间下载订单
                        string operateOption = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType20);
                        if (!string.IsNullOrEmpty(operateOption))
                        {
                            timeFrom = Convert.ToDateTime(operateOption);
                            timeFrom = timeFrom.AddMinutes(-12);
                        }
                        if (timeFrom < ksCustomerEx.OrderBeginTime)
                        {
                            timeFrom = ksCustomerEx.OrderBeginTime;
                        }
                        #endregion

                        if (downLoadMinutes < 10)
                        {
                            while (result.Code > 0 && (timeTo - timeFrom).TotalDays > 15)
                            {
                                result = _bllKS2_RetailOrder.Download(ksCustomerEx, timeFrom.AddMinutes(-1), timeFrom.AddDays(15));
                                timeFrom = timeFrom.AddDays(15);
                            }
                        }
                        else
                        {
                            while (result.Code > 0 && (timeTo - timeFrom).TotalMinutes > downLoadMinutes)
                            {
                                result = _bllKS2_RetailOrder.Download(ksCustomerEx, timeFrom.AddMinutes(-1), timeFrom.AddMinutes(downLoadMinutes));
                                timeFrom = timeFrom.AddMinutes(downLoadMinutes);
                                if (result.Code > 0)
                                {
                                    _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType20, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
                                }
                            }
                        }
                        if (result.Code > 0)
                        {
                            if (timeTo > timeFrom)
                            {
                                result = _bllKS2_RetailOrder.Download(ksCustomerEx, timeFrom.AddMinutes(-1), timeTo);
                            }
                        }
                        if (result.Code > 0)
                        {
                            _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType20, timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
                        }

                        if (GetDownloadWaitSellerStockOutOrders())
                        {
                            _bllKS2_RetailOrder.DownloadWaitSellerStockOutOrders(ksCustomerEx, timeTo);
                        }


                        bool isPost = _bllKS2_Options.IsOptionsTrue(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType15);
                        if (isPost)
                        {
                            matchCustomers.Add(ksCustomerEx);
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("自动下载订单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的订单下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
                eTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动下载订单", ex);
            }
            finally
            {
                // _isExecing is released before the instant stock sync, so the sequential
                // StockSync overload reached from there is not blocked by this run's own flag.
                _isExecing = false;

                KS2_Common.ClearRPromoCache();
                CommonExtend.Log.SaveLog("订单下载结束", "准备开始即时同步库存");
                if (matchCustomers.Count == 0)
                {
                    CommonExtend.Log.SaveLog("即时同步库存", "没有需要同步库存的店铺");
                }
                if (eTime.HasValue)
                {
                    CommonExtend.Log.SaveLog("即时同步库存", $"BTime:{bTime},ETime:{eTime.Value}");
                }
                if (matchCustomers.Count > 0)
                {
                    if (eTime.HasValue)
                    {
                        DataTable dtBarcode = _bllKS2_RetailOrder.GetBarCodeByDownloadTime(bTime, eTime.Value);
                        if (dtBarcode == null || dtBarcode.Rows.Count == 0)
                        {
                            CommonExtend.Log.SaveLog("即时同步库存", "没有获取到本次下载的条码信息");
                        }
                        if (dtBarcode != null && dtBarcode.Rows.Count > 0)
                        {
                            // The default waitOrderDownload true applies here. This path only runs
                            // when the order thread count is outside 1..100, and that same value
                            // keeps the first-sync wait from triggering; the call still clears
                            // _isFirstStockSync.
                            StockSyncThreadCreate(matchCustomers, dtBarcode, false);
                        }
                    }
                }

                // Called after the instant sync, whether or not any store needed one.
                AutoReturnCentral(isRunNow);
            }
        }

        /// <summary>
        /// 配货零售单据
        /// </summary>
        /// <param name="isRunNow">是否立即执行</param>
        public void AutoSortingRetailOrder(bool isRunNow)
        {
            try
            {
                // The flag is only read here. A pass is skipped while a table sort is running, but
                // this method does not set the flag itself.
                if (_isExecingAutoSorting)
                {
                    CommonExtend.Log.SaveLog("自动配货", "放弃自动配货尝试，原因：自动配货正在执行。");
                    return;
                }
                // AutoPostApartMinute throttles scheduled calls. The last-run time is recorded
                // before any work, so a pass that fails still counts toward the interval.
                int autoPostApartMinute = Utils.ReadFromPrivateProfile(_iniName, "Time", "AutoPostApartMinute").ConvertToInt();
                DateTime n = DateTime.Now;
                if (!isRunNow)
                {
                    if (_autoPostLastTime != null)
                    {
                        if (((DateTime)_autoPostLastTime).AddMinutes(autoPostApartMinute) > n)
                        {
                            return;
                        }
                    }
                }

                _autoPostLastTime = n;
                DataTable dt = _bllKS2_RetailOrder.GetAutoPostRetailOrder();
                if (dt == null || dt.Rows.Count == 0)
                {
                    CommonExtend.Log.SaveLog("自动配货", "没有需要自动配货的订单");
                }
                else
                {
                    AutoSortingRetailOrder(dt);
                }

                // The JITX and self-pickup sorting steps run on every pass that gets this far,
                // even when the main sort had no orders.
                AutoSortingJITXRetailOrder();
                AutoSortingOwnPickRetailOrder();
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动配货", ex);
            }
        }

        /// <summary>
        /// 自动配货JITX零售订单
        /// </summary>
        private void AutoSortingJITXRetailOrder()
        {
            CommonExtend.Log.SaveLog("JITX自动配货", "开始JITX自动配货");
            string result = "";
            try
            {
                // An exception's text is appended to the result and logged in the finally, never
                // rethrown, so the next sorting step still runs.
                result = _bllKS2_RetailOrder.AutoSortingJITXRetailOrder();
            }
            catch (Exception ex)
            {
                result += ex.ToString();
            }
            finally
            {
                CommonExtend.Log.SaveLog("JITX自动配货", "JITX自动配货结束:" + result);
            }
        }

        /// <summary>
        /// 自动配货部分有赞、微盟、英朗自提订单
        /// </summary>
        private void AutoSortingOwnPickRetailOrder()
        {
            CommonExtend.Log.SaveLog("有赞、微盟、英朗自提订单自动配货", "开始有赞、微盟、英朗自提订单自动配货");
            string result = "";
            try
            {
                result = _bllKS2_RetailOrder.AutoSortingOwnPickRetailOrder();
            }
            catch (Exception ex)
            {
                result += ex.ToString();
            }
            finally
            {
                CommonExtend.Log.SaveLog("有赞、微盟、英朗自提订单自动配货", "有赞、微盟、英朗自提订单自动配货结束:" + result);
            }


        }

        /// <summary>
        /// 配货零售单据
        /// </summary>
        /// <param name="dtRetailOrder">需要配货的零售单据</param>
        private void AutoSortingRetailOrder(DataTable dtRetailOrder)
        {
            if (_isExecingAutoSorting)
            {
                CommonExtend.Log.SaveLog("自动配货", "放弃自动配货尝试，原因：自动配货正在执行。");
                return;
            }
            ApiResult result = new ApiResult();
            try
            {
                _isExecingAutoSorting = true;
                CommonExtend.Log.SaveLog("自动配货", $"开始自动配货，共{dtRetailOrder.Rows.Count}个订单。");
                // ToolSYSTEM is passed as the operator. The returned table carries one State per
                // order, and the lines below count those states.
                DataTable dtResult = _bllKS2_RetailOrder.AutoSortingRetailOrder(dtRetailOrder, "ToolSYSTEM");


                // States are counted as noted inline. Rows with any other State value are left out
                // of the summary.
                int oneTimeCount = dtResult.Select("State=1").Length;//一次配齐
                int splitCount = dtResult.Select("State=2").Length;//拆单配齐
                int shortCount = dtResult.Select("State=3").Length;//有货但不足货
                int noStockCount = dtResult.Select("State=4").Length;//没货
                int overSplitCount = dtResult.Select("State=5").Length;//拆分次数超过限制
                int giftOnlyCount = dtResult.Select("State=6").Length;//赠品不能单独配货
                StringBuilder orderMsg = new StringBuilder();
                orderMsg.AppendFormat("【一次配齐:{0}】", oneTimeCount);
                orderMsg.AppendFormat("【拆单配齐:{0}】", splitCount);
                orderMsg.AppendFormat("【缺货:{0}】", shortCount);
                orderMsg.AppendFormat("【无货:{0}】", noStockCount);
                orderMsg.AppendFormat("【拆分次数超过限制:{0}】", overSplitCount);
                orderMsg.AppendFormat("【赠品不能单独配货:{0}】", giftOnlyCount);

                result.Code = 1;
                result.Msg = orderMsg.ToString();
            }
            catch (Exception ex)
            {
                result.Msg = ex.Message;
                result.Msg += Environment.NewLine;
                result.Msg += ex.StackTrace;
            }
            finally
            {
                // Cleared in the finally, so an exception from the business call cannot leave
                // sorting blocked.
                _isExecingAutoSorting = false;
                CommonExtend.Log.SaveLog("自动配货", $"自动配货结束，结果：{(result.Code > 0 ? "成功" : "失败")}，消息：{result.Msg}。");
            }
        }

        /// <summary>
        /// 自动退货。
        /// </summary>
        /// <param name="isRunNow">是否立即执行</param>
        public void AutoReturn(bool isRunNow)
        {
            // The running flag is set before the interval check. Early returns inside the try
            // still pass through the finally, so the flag is always cleared.
            if (_isExecingReturn)
            {
                CommonExtend.Log.SaveLog("自动退货", "放弃自动退货尝试，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingReturn = true;
                // The interval is in hours. Example: AutoReturnApartHours 2 with a last run at
                // 08:00 skips scheduled calls until 10:00.
                int autoReturnApartHours = Utils.ReadFromPrivateProfile(_iniName, "Time", "AutoReturnApartHours").ConvertToInt();
                DateTime n = DateTime.Now;
                if (!isRunNow)
                {
                    if (_autoReturnLastTime != null)
                    {
                        if (((DateTime)_autoReturnLastTime).AddHours(autoReturnApartHours) > n)
                        {
                            return;
                        }
                    }
                }

                _autoReturnLastTime = n;

                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerForAutoReturn();
                if (ls.Count == 0)
                {
                    CommonExtend.Log.SaveLog("自动退货", "没有需要自动退货的店铺");
                    return;
                }
                ApiResult result = new ApiResult();
                // Refunds are downloaded for each store first. The AutoReturn business call then
                // runs once for all of them, and only when at least one store was listed.
                foreach (KSCustomerEx ksCustomerEx in ls)
                {
                    result.Code = 1;
                    CommonExtend.Log.SaveLog("自动退货", $"店铺[{ksCustomerEx.KSCustomer_ID}]的退款单下载开始……");
                    try
                    {
                        result = _bllKS2_OnlineRefund.Download(ksCustomerEx);
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("自动退货", $"店铺[{ksCustomerEx.KSCustomer_ID}]的退款单下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
                _bllKS2_OnlineRefund.AutoReturn();
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动退货", ex);
            }
            finally
            {
                _isExecingReturn = false;
            }
        }

        /// <summary>
        /// 自动下载中台退款单。
        /// </summary>
        /// <param name="isRunNow">是否立即执行</param>
        public void AutoReturnCentral(bool isRunNow)
        {
            if (_isExecingCentralReturn)
            {
                CommonExtend.Log.SaveLog("中台自动下载退款", "放弃自动退货尝试，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingCentralReturn = true;
                // The interval is in minutes; zero or negative falls back to 60.
                int macthMin = CommonExtend.ConvertService.ConvertToInt(Utils.ReadFromPrivateProfile(this._iniName, "Time", "TimeSpanForAutoReturnCentralByStandard"));
                if (macthMin <= 0)
                {
                    macthMin = 60;
                }
                DateTime n = DateTime.Now;
                // This is called after every order download, so on a busy system this throttle,
                // not the caller, decides how often refunds are fetched.
                if (!isRunNow)
                {
                    if (_ExecingCentralReturnLastTime != null)
                    {
                        if (((DateTime)_ExecingCentralReturnLastTime).AddMinutes(macthMin) > n)
                        {
                            return;
                        }
                    }
                }

                _ExecingCentralReturnLastTime = n;

                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerForAutoReturnCentral();
                if (ls.Count == 0)
                {
                    CommonExtend.Log.SaveLog("中台自动下载退款", "没有需要自动退货的店铺");
                    return;
                }
                ApiResult result = new ApiResult();
                foreach (KSCustomerEx ksCustomerEx in ls)
                {
                    result.Code = 1;
                    // Stores of this platform are skipped, because, as the log says, their refunds
                    // cannot be fetched by time range.
                    if (ksCustomerEx.PlatformID == (int)EPlatform.Shopify)
                    {
                        CommonExtend.Log.SaveLog("中台自动下载退款", $"店铺[{ksCustomerEx.KSCustomer_ID}]是shopify平台, 不支持按时间范围获取退款单, 跳过……");
                        continue;
                    }
                    CommonExtend.Log.SaveLog("中台自动下载退款", $"店铺[{ksCustomerEx.KSCustomer_ID}]的退款单下载开始……");
                    try
                    {
                        result = _bllKS2_OnlineRefund.DownloadRefundStatus(ksCustomerEx);
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("中台自动下载退款", $"店铺[{ksCustomerEx.KSCustomer_ID}]的退款单下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("中台自动下载退款", ex);
            }
            finally
            {
                _isExecingCentralReturn = false;
            }
        }

        /// <summary>
        /// 下载换货单
        /// </summary>
        /// <param name="isRunNow">是否立即执行</param>
        public void ExchangDownload(bool isRunNow)
        {
            try
            {
                // Uses the same begin-time and interval filter as orders, with the exchange fields
                // ExchangeBeginTime, LastAutoExchangeTime and ExchangeInterval.
                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerForAutoExchange();
                DateTime n = DateTime.Now;
                List<KSCustomerEx> matchCustomers = new List<KSCustomerEx>();
                if (!isRunNow)
                {
                    foreach (KSCustomerEx customerEx in ls)
                    {
                        if (customerEx.ExchangeBeginTime > n)
                        {
                            continue;
                        }
                        DateTime lastExchangeTime = customerEx.LastAutoExchangeTime;
                        if (lastExchangeTime.AddMinutes(customerEx.ExchangeInterval) > n)
                        {
                            continue;
                        }
                        matchCustomers.Add(customerEx);
                    }
                }
                else
                {
                    matchCustomers = ls;
                    if (ls.Count == 0)
                    {
                        CommonExtend.Log.SaveLog("自动下载订单", "没有需要自动下载换货单的店铺");
                    }
                }
                if (matchCustomers.Count > 0)
                {
                    ExchangDownload(matchCustomers);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动下载换货单", ex);
            }
        }

        /// <summary>
        /// 下载换货单。
        /// </summary>
        /// <param name="list">需要自动下载换货单的店铺</param>
        private void ExchangDownload(List<KSCustomerEx> list)
        {
            if (_isExecingExchange)
            {
                CommonExtend.Log.SaveLog("自动下载换货单", "放弃下载换货单尝试，原因：订单下载正在执行。");
                return;
            }
            try
            {
                _isExecingExchange = true;
                ApiResult result = new ApiResult();
                foreach (KSCustomerEx ksCustomerEx in list)
                {
                    result.Code = 1;
                    CommonExtend.Log.SaveLog("自动下载换货单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的换货单下载开始……");
                    try
                    {
                        DateTime timeFrom = ksCustomerEx.ExchangeBeginTime;
                        DateTime timeTo = DateTime.Now;

                        // The saved exchange checkpoint replaces ExchangeBeginTime when set. The
                        // floor to ExchangeBeginTime is applied before the 12-minute overlap, so
                        // the first request can start up to 12 minutes before the begin time.
                        string operateOption = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType21);
                        if (!string.IsNullOrWhiteSpace(operateOption))
                        {
                            timeFrom = Convert.ToDateTime(operateOption);
                        }
                        if (timeFrom < ksCustomerEx.ExchangeBeginTime)
                        {
                            timeFrom = ksCustomerEx.ExchangeBeginTime;
                        }
                        timeFrom = timeFrom.AddMinutes(-12);
                        
                        // Uses 15-day pieces without the extra minute added for orders. No
                        // checkpoint is saved between pieces, only timeTo after full success.
                        // Example: a 40-day window is fetched as 15, 15, then the remaining 10
                        // days.
                        while (result.Code > 0 && (timeTo - timeFrom).TotalDays > 15)
                        {
                            result = _bllKS2_OnlineExchange.Download(ksCustomerEx, timeFrom, timeFrom.AddDays(15));
                            timeFrom = timeFrom.AddDays(15);
                        }
                        if (result.Code > 0)
                        {
                            if (timeTo > timeFrom)
                            {
                                result = _bllKS2_OnlineExchange.Download(ksCustomerEx, timeFrom, timeTo);
                            }
                        }
                        if (result.Code > 0)
                        {
                            _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType21, timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("自动下载换货单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的换货单下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动下载换货单", ex);
            }
            finally
            {
                _isExecingExchange = false;
            }
        }

        /// <summary>
        /// 到料转缺货
        /// </summary>
        public void OXOOutStock(bool isRunNow)
        {
            if (_isExecingOXOOutStock)
            {
                CommonExtend.Log.SaveLog("执行OXO", "放弃执行OXO缺货，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingOXOOutStock = true;
                // OXOOutStockApartHours throttles how often the job runs, and OXOOutStockSpanHours
                // is the threshold handed to the business call.
                int oxoOutStockApartHours = Utils.ReadFromPrivateProfile(_iniName, "Time", "OXOOutStockApartHours").ConvertToInt();//执行时间间隔配置
                int oxoOutStockSpanHours = Utils.ReadFromPrivateProfile(_iniName, "Time", "OXOOutStockSpanHours").ConvertToInt();//到料转缺货的时间阀值
                DateTime n = DateTime.Now;
                if (!isRunNow)
                {
                    if (_OXOOutStockLastTime != null)
                    {
                        if (((DateTime)_OXOOutStockLastTime).AddHours(oxoOutStockApartHours) > n)
                        {
                            return;
                        }
                    }
                }
                _OXOOutStockLastTime = n;
                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerForOXO();
                if (ls.Count == 0)
                {
                    CommonExtend.Log.SaveLog("执行OXO缺货", "没有需要执行OXO缺货的店铺");
                    return;
                }
                ApiResult result = new ApiResult();
                foreach (KSCustomerEx ksCustomerEx in ls)
                {
                    result.Code = 1;
                    CommonExtend.Log.SaveLog("执行OXO缺货", $"店铺[{ksCustomerEx.KSCustomer_ID}]执行OXO缺货开始……");
                    try
                    {
                        // This method only schedules the work and logs each store's result; the
                        // threshold rule is applied inside the business call.
                        result = _bllKS2_RetailOrder.ExecuteOxoOutStock(ksCustomerEx, oxoOutStockSpanHours);
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("执行OXO缺货", $"店铺[{ksCustomerEx.KSCustomer_ID}]执行OXO缺货结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("执行OXO缺货", ex);
            }
            finally
            {
                _isExecingOXOOutStock = false;
            }
        }

        /// <summary>
        /// 执行发货取消
        /// </summary>
        public void AGSendGoodsCancel(bool isRunNow)
        {
            if (_isExecingAG)
            {
                CommonExtend.Log.SaveLog("执行AG", "放弃执行AG尝试，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingAG = true;
                // A value of 0 or less disables the job entirely, including run-now calls, because
                // this check comes before the run-now test.
                int autoAGApartMinute = Utils.ReadFromPrivateProfile(_iniName, "Time", "AutoAGApartMinute").ConvertToInt();
                if (autoAGApartMinute <= 0)
                {
                    return;
                }
                DateTime n = DateTime.Now;
                if (!isRunNow)
                {
                    if (_autoAGLastTime != null)
                    {
                        if (((DateTime)_autoAGLastTime).AddMinutes(autoAGApartMinute) > n)
                        {
                            return;
                        }
                    }
                }
                _autoAGLastTime = n;
                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerForAG();
                if (ls.Count == 0)
                {
                    CommonExtend.Log.SaveLog("执行AG", "没有需要执行AG的店铺");
                    return;
                }
                ApiResult result = new ApiResult();
                foreach (KSCustomerEx ksCustomerEx in ls)
                {
                    result.Code = 1;
                    CommonExtend.Log.SaveLog("执行AG", $"店铺[{ksCustomerEx.KSCustomer_ID}]执行AG开始……");
                    try
                    {
                        result = _bllKS2_OnlineRefund.AGSendGoodsCancel(ksCustomerEx);
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("执行AG", $"店铺[{ksCustomerEx.KSCustomer_ID}]执行AG结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("执行AG", ex);
            }
            finally
            {
                _isExecingAG = false;
            }
        }

        /// <summary>
        /// 更新线上状态
        /// </summary>
        public void UpdateOnlineStatus(bool isRunNow)
        {
            if (_isExecingUpdateOnlineStatus)
            {
                CommonExtend.Log.SaveLog("更新线上状态", "放弃更新线上状态，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingUpdateOnlineStatus = true;
                int minute = Utils.ReadFromPrivateProfile(_iniName, "Time", "AutoUpdateOnlineStatusMinute").ConvertToInt();
                DateTime n = DateTime.Now;
                if (!isRunNow)
                {
                    if (_updateOnlineStatusLastTime != null)
                    {
                        if (((DateTime)_updateOnlineStatusLastTime).AddMinutes(minute) > n)
                        {
                            return;
                        }
                    }
                }
                _updateOnlineStatusLastTime = n;
                // Stores come only from AutoUpdateOnlineStatusCustomerID, split on both the ASCII
                // comma and the full-width comma. Entries are not trimmed.
                string customerIDStr = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoUpdateOnlineStatusCustomerID");
                string[] customerIDs = customerIDStr.Split(new char[] { ',', '，' });
                // A blank setting splits into one blank element, and that is the only case treated
                // as having no stores.
                if (customerIDs.Length == 1 && string.IsNullOrWhiteSpace(customerIDs[0]))
                {
                    CommonExtend.Log.SaveLog("更新线上状态", "没有设置更新线上状态的店铺");
                    return;
                }
                ApiResult result = new ApiResult();

                CommonExtend.Log.SaveLog("更新线上状态", "开始更新线上状态");
                //1:查询出给定店铺未发货并且没有线上状态的订单
                DataTable customerTb = new DataTable();
                customerTb.Columns.Add("KSCustomer_ID", typeof(string));
                foreach (var customerId in customerIDs)
                {
                    // Every configured ID, blank ones included, goes into the one-column table
                    // passed to the query.
                    customerTb.Rows.Add(customerId);
                }
                // Window: from midnight 15 days ago until now.
                DateTime bTime = DateTime.Now.Date.AddDays(-15);
                DateTime eTime = DateTime.Now;
                DataSet retailOrderSet = _bllKS2_RetailOrder.GetAllRetailOrderKSCustomer_ID(customerTb, bTime, eTime);
                foreach (var customerId in customerIDs)
                {
                    if (!string.IsNullOrEmpty(customerId))
                    {
                        // Single quotes are doubled to keep the DataTable filter expression valid.
                        // Stores with no rows get three log lines that report success.
                        if (retailOrderSet.Tables[0].Select("KSCustomer_ID='" + customerId.Replace("'", "''") + "'").Length == 0)
                        {
                            CommonExtend.Log.SaveLog("更新线上状态", $"店铺[{customerId}]开始……");
                            CommonExtend.Log.SaveLog("更新线上状态", $"店铺【{customerId}】未找到任何需要自动更新线上状态的订单。");
                            CommonExtend.Log.SaveLog("更新线上状态", $"店铺[{customerId}]结束，结果：成功，消息：{result.Msg}。");
                        }
                    }
                }
                // Makes one upload call per row of the first result table, taking the store from
                // the row's KSCustomer_ID. Rows with a blank ID are skipped.
                foreach (DataRow dr in retailOrderSet.Tables[0].Rows)
                {
                    string customerId = dr["KSCustomer_ID"].ConvertToString();
                    if (string.IsNullOrWhiteSpace(customerId))
                    {
                        continue;
                    }
                    // Only the first store record returned is uploaded.
                    List<KSCustomerEx> ks2customerLs = _bllKS2_Customer.GetKS2CustomerInfoForDelivery(customerId);
                    if (ks2customerLs.Count <= 0)
                    {
                        CommonExtend.Log.SaveLog("更新线上状态", $"未找到编号【{customerId}】的店铺信息");
                        continue;
                    }
                    CommonExtend.Log.SaveLog("更新线上状态", $"店铺[{customerId}]开始……");
                    try
                    {
                        result = _bllKS2_Delivery.UpLoad(ks2customerLs[0]);
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("更新线上状态", $"店铺[{customerId}]结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("更新线上状态", ex);
            }
            finally
            {
                _isExecingUpdateOnlineStatus = false;
            }
        }

        /// <summary>
        /// 下载退款意向单
        /// </summary>
        /// <param name="isRunNow"></param>
        public void DownAgIntentRefund(bool isRunNow)
        {
            if (_isExecingDownAgIntentRefund)
            {
                CommonExtend.Log.SaveLog("下载退款意向单", "放弃下载退款意向单，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingDownAgIntentRefund = true;
                // The group name is derived from the RDS setting on every call. TmcUserPermit
                // moves stores into this group.
                string currentGroupName = GetGroupName();
                DateTime now = DateTime.Now;
                if (!isRunNow)
                {
                    if (_downAgIntentRefundLastTime != null)
                    {
                        // Fixed 30-minute interval, with no setting.
                        if (((DateTime)_downAgIntentRefundLastTime).AddMinutes(30) > now)
                        {
                            return;
                        }
                    }
                }
                _downAgIntentRefundLastTime = now;
                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerInfoForDownAgIntentRefund();
                // An empty list is only logged. The method carries on, and the loop below has
                // nothing to do.
                if (ls.Count == 0)
                {
                    CommonExtend.Log.SaveLog("下载退款意向单", "没有需要下载退款意向单的店铺");
                }

                // A Code of 0 from the grand-sale options call ends the pass without a log line.
                ApiResult result = _bllKS2_OnlineRefund.GetGrandSaleOptions();
                if (result.Code == 0)
                {
                    return;
                }

                string grandSaleBeginTime = _bllKS2_Options.GetOptionsData("GrandSaleBeginTime");
                if (string.IsNullOrWhiteSpace(grandSaleBeginTime))
                {
                    CommonExtend.Log.SaveLog("下载退款意向单", "RDS没有设置开始时间");
                    return;
                }
                // .Value throws if the stored begin time cannot be converted; the outer catch logs
                // the exception and the pass ends.
                DateTime bTime = grandSaleBeginTime.ConvertToDateTime().Value;
                foreach (KSCustomerEx ksCustomerEx in ls)
                {
                    try
                    {
                        result.Code = 1;
                        //判断当前店铺是否在当前组中是否在组则跳过不在则添加
                        if (!ksCustomerGroupName.ContainsKey(ksCustomerEx.KSCustomer_ID.Trim()))
                        {
                            // A store's group name is read from its option only the first time the
                            // store is seen in this process. After that, the cache is changed only
                            // by a successful group add.
                            string groupName = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType41);
                            ksCustomerGroupName[ksCustomerEx.KSCustomer_ID.Trim()] = groupName;
                        }

                        //false为跳过本次循环
                        if (!TmcUserPermit(ksCustomerEx, currentGroupName))
                        {
                            continue;
                        }


                        // Per-store checkpoint holding the end of the last successful download;
                        // without one, the grand-sale begin time is used. Each success saves now,
                        // so consecutive windows meet without overlap.
                        string lastDownTime = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType40);
                        DateTime shopBTime = bTime;
                        if (!string.IsNullOrWhiteSpace(lastDownTime) && DateTime.TryParse(lastDownTime, out DateTime savedTime))
                        {
                            shopBTime = savedTime;
                        }

                        CommonExtend.Log.SaveLog("下载退款意向单", $"店铺[{ksCustomerEx.KSCustomer_ID}]下载开始……");
                        result = _bllKS2_OnlineRefund.DownAgIntentRefund(ksCustomerEx, shopBTime, now);
                        if (result.Code > 0)
                        {
                            _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType40, now.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("下载退款意向单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的退款意向单下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("下载退款意向单", ex);
            }
            finally
            {
                _isExecingDownAgIntentRefund = false;
            }
        }

        /// <summary>
        /// 下载JITX待寻仓订单
        /// </summary>
        /// <param name="isRunNow"></param>
        public void DownJITXWaitDeliveryOrder(bool isRunNow)
        {
            if (_isExecingDownJITXWaitOrder)
            {
                CommonExtend.Log.SaveLog("下载JITX待寻仓订单", "放弃下载待寻仓订单，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingDownJITXWaitOrder = true;
                int macthMin = Utils.ReadFromPrivateProfile(this._iniName, "Time", "DownJitXWaitDeliveryOrderMin").ConvertToInt();
                DateTime now = DateTime.Now;
                if (!isRunNow)
                {
                    if (_DownJITXWaitOrderLastTime != null)
                    {
                        if (((DateTime)_DownJITXWaitOrderLastTime).AddMinutes(macthMin) > now)
                        {
                            return;
                        }
                    }
                }
                // The throttle time is recorded only when stores exist, so with no JITX stores the
                // store lookup runs on every pass.
                List<KSCustomerEx> ls = _bllKS2_Customer.GetJITXWaitOrderCustomerID();
                if (ls.Count == 0)
                {
                    CommonExtend.Log.SaveLog("下载JITX待寻仓订单", "没有需要下载的店铺");
                    return;
                }
                _DownJITXWaitOrderLastTime = now;

                ApiResult result = new ApiResult();
                foreach (KSCustomerEx ksCustomerEx in ls)
                {
                    try
                    {
                        result.Code = 1;
                        // The start time is the saved checkpoint, but never more than 7 days back.
                        // An unparsable checkpoint makes TryParse leave DateTime.MinValue, and the
                        // floor then replaces it with now minus 7 days.
                        DateTime bTime = now.AddDays(-7);
                        string operateOption = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType43);
                        if (!string.IsNullOrWhiteSpace(operateOption))
                        {
                            DateTime.TryParse(operateOption, out bTime);
                        }
                        if (bTime < now.AddDays(-7))
                        {
                            bTime = now.AddDays(-7);
                        }
                        CommonExtend.Log.SaveLog("下载JITX待寻仓订单", $"店铺[{ksCustomerEx.KSCustomer_ID}]下载开始……");
                        result = _bllKS2_RetailOrder.DownJitXOrder(ksCustomerEx, bTime, now);
                        if (result.Code > 0)
                        {
                            _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType43, now.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("下载JITX待寻仓订单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的待寻仓订单下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }

                    // After the download, warehouse confirmation is tried up to three times,
                    // stopping at the first Code > 0. Only exceptions are logged, and those log
                    // lines show the previous result's Msg.
                    int ncount = 0;
                    while (ncount < 3)
                    {
                        try
                        {
                            result = _bllKS2_RetailOrder.WaitWarehouseConfirm(ksCustomerEx);
                            if (result.Code > 0)
                            {
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            CommonExtend.Log.SaveLog("下载JITX待寻仓订单", $"回传出错：{result.Msg}。正在进行第{ncount + 1}次重试");
                        }
                        ncount += 1;
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动下载JITX订单", ex);
            }
            finally
            {
                _isExecingDownJITXWaitOrder = false;
            }
        }

        /// <summary>
        /// 下载JITX订单改仓工单
        /// </summary>
        /// <param name="isRunNow"></param>
        public void DownJitXChangeWarehouseApply(bool isRunNow)
        {
            if (_isExecingDownJITXChangeWarehouseApply)
            {
                CommonExtend.Log.SaveLog("下载JITX订单改仓工单", "放弃下载JITX订单改仓工单,原因:有任务正在执行.");
                return;
            }
            try
            {
                _isExecingDownJITXChangeWarehouseApply = true;
                int macthMin = CommonExtend.ConvertService.ConvertToInt(CommonExtend.Utils.ReadFromPrivateProfile(this._iniName, "Time", "DownJitXChangeWarehouseApplyMin"));
                DateTime now = DateTime.Now;
                if (!isRunNow)
                {
                    if (_DownJITXChangeWarehouseApplyLastTime != null)
                    {
                        if (((DateTime)_DownJITXChangeWarehouseApplyLastTime).AddMinutes(macthMin) > now)
                        {
                            return;
                        }
                    }
                }
                // Uses the same store list as the wait-order download; the checkpoint is a
                // separate option, OptionsType44.
                List<KSCustomerEx> ls = _bllKS2_Customer.GetJITXWaitOrderCustomerID();
                if (ls.Count == 0)
                {
                    CommonExtend.Log.SaveLog("下载JITX待寻仓订单", "没有需要下载的店铺");
                    return;
                }
                _DownJITXChangeWarehouseApplyLastTime = now;

                ApiResult result = new ApiResult();
                foreach (KSCustomerEx ksCustomerEx in ls)
                {
                    try
                    {
                        result.Code = 1;
                        DateTime bTime = now.AddDays(-7);
                        string operateOption = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType44);
                        if (!string.IsNullOrWhiteSpace(operateOption))
                        {
                            DateTime.TryParse(operateOption, out bTime);
                        }
                        if (bTime < now.AddDays(-7))
                        {
                            bTime = now.AddDays(-7);
                        }
                        CommonExtend.Log.SaveLog("下载JITX订单改仓工单", $"店铺[{ksCustomerEx.KSCustomer_ID}]下载开始……");
                        result = _bllKS2_RetailOrder.DownJitXChangeWarehouseApply(ksCustomerEx, bTime, now);
                        if (result.Code > 0)
                        {
                            _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType44, now.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("下载JITX订单改仓工单", $"店铺[{ksCustomerEx.KSCustomer_ID}]的JITX订单改仓工单下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }

                    // Same three-attempt confirmation as in DownJITXWaitDeliveryOrder.
                    int ncount = 0;
                    while (ncount < 3)
                    {
                        try
                        {
                            result = _bllKS2_RetailOrder.WaitWarehouseConfirm(ksCustomerEx);
                            if (result.Code > 0)
                            {
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            CommonExtend.Log.SaveLog("下载JITX订单改仓工单", $"回传出错：{result.Msg}。正在进行第{ncount + 1}次重试");
                        }
                        ncount += 1;
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动下载JITX订单改仓工单", ex);
            }
            finally
            {
                _isExecingDownJITXChangeWarehouseApply = false;
            }
        }

        /// <summary>
        /// 自动还原订单
        /// </summary>
        /// <param name="isRunNow"></param>
        public void AutoRestoreRetailOrder(bool isRunNow)
        {
            if (_isExecingAutoRestore)
            {
                CommonExtend.Log.SaveLog("自动还原订单", "放弃自动还原订单，原因：有任务正在执行。");
                return;
            }

            try
            {
                _isExecingAutoRestore = true;
                int macthMin = CommonExtend.ConvertService.ConvertToInt(CommonExtend.Utils.ReadFromPrivateProfile(this._iniName, "Time", "AutoRestoreRetailOrderrMin"));
                if (macthMin < 0)
                {
                    macthMin = 0;
                }
                DateTime now = DateTime.Now;
                if (!isRunNow)
                {
                    if (_AutoExecingAutoRestoreTime != null)
                    {
                        if (((DateTime)_AutoExecingAutoRestoreTime).AddMinutes(macthMin) > now)
                        {
                            return;
                        }
                    }
                }
                _AutoExecingAutoRestoreTime = now;
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动还原订单", ex);
            }
            finally
            {
                _isExecingAutoRestore = false;
            }
        }

        /// <summary>
        /// 执行京东会员升级
        /// </summary>
        /// <param name="isRunNow"></param>
        public void ExecAutoVIPUp(bool isRunNow)
        {
            if (_isExecingVIPUp)
            {
                CommonExtend.Log.SaveLog("执行VIP升级", "放弃执行VIP升级，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingVIPUp = true;
                // This value is used as hours by AddHours below; zero or negative falls back to
                // 24.
                int macthMin = Utils.ReadFromPrivateProfile(this._iniName, "Time", "AutoExecVipUpHour").ConvertToInt();
                if (macthMin <= 0)
                {
                    macthMin = 24;
                }
                DateTime now = DateTime.Now;
                if (!isRunNow)
                {
                    if (_AutoExecVIPUpLastTime != null)
                    {
                        if (((DateTime)_AutoExecVIPUpLastTime).AddHours(macthMin) > now)
                        {
                            return;
                        }
                    }
                }
                _AutoExecVIPUpLastTime = now;

                CommonExtend.Log.SaveLog("执行VIP升级", "开始执行VIP升级");
                _bllKS2_Delivery.ExecVIPUp();
                CommonExtend.Log.SaveLog("执行VIP升级", "执行VIP升级结束");
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("执行VIP升级", ex);
            }
            finally
            {
                _isExecingVIPUp = false;
            }
        }

        /// <summary>
        /// 调用插件任务
        /// </summary>
        /// <param name="isRunNow"></param>
        private void ExecPlugin(bool isRunNow)
        {
            // Invokes the plugin method with isRunNow as its only argument. Nothing happens until
            // StartThread has resolved the plugin.
            if (havePluginTask)
            {
                pluginTaskMethod.Invoke(pluginTaskObject, new object[] { isRunNow });
            }
        }

        /// <summary>
        /// 上传京东物流日志
        /// </summary>
        /// <param name="isRunNow"></param>
        public void UpJDLog(bool isRunNow)
        {
            if (_isExecingUPloadJDLog)
            {
                CommonExtend.Log.SaveLog("上传京东日志", "放弃上传京东日志，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingUPloadJDLog = true;
                DateTime now = DateTime.Now;
                if (!isRunNow)
                {
                    if (_UPloadJDLogLastTime != null)
                    {
                        // Fixed 30-minute interval, with no setting.
                        if (((DateTime)_UPloadJDLogLastTime).AddMinutes(30) > now)
                        {
                            return;
                        }
                    }
                }
                _UPloadJDLogLastTime = now;
                List<KSCustomerEx> list = _bllKS2_Customer.GetAllKsCustomerForPlatformID((int)EPlatform.JD);
                if (list != null && list.Count > 0)
                {
                    // One randomly chosen store of that platform is used for the upload, not every
                    // store.
                    Random rd = new Random();
                    _bllKS2_RetailOrder.UploadJDLog(list[rd.Next(0, list.Count)]);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("上传京东日志", ex);
            }
            finally
            {
                _isExecingUPloadJDLog = false;
            }
        }

        //线上授权账户许可权先判断当前类表中是否存在如果存在则不处理不存在则添加
        private bool TmcUserPermit(KSCustomerEx ksCustomerEx, string currentGroupName)
        {
            // Precondition: the store's trimmed ID must already be a key in ksCustomerGroupName,
            // as DownAgIntentRefund ensures; the indexer throws otherwise.
            bool result = true;
            string groupName = ksCustomerGroupName[ksCustomerEx.KSCustomer_ID.Trim()];
            //线上授权
            if (string.IsNullOrWhiteSpace(groupName))
            {
                // A store with no group yet must first pass the permit call; a refusal ends here
                // with false.
                result = _bllKS2_OnlineRefund.TmcUserPermit(ksCustomerEx);
                if (!result)
                {
                    return result;
                }

            }
            // With no group on either side there is nothing to assign, so the store is skipped.
            if (string.IsNullOrWhiteSpace(currentGroupName) && string.IsNullOrWhiteSpace(groupName))
            {
                CommonExtend.Log.SaveLog("下载退款意向单", "分组失败，无法得到组名");
                return false;
            }
            //有授权账户且未加到当前组中
            if (string.IsNullOrWhiteSpace(groupName) || !groupName.Equals(currentGroupName))
            {
                // Example: stored group blank and current group g means the permit passes, the
                // group add runs, and g is cached. With stored group g and current group g,
                // nothing is called and the result is true.
                result = _bllKS2_OnlineRefund.TmcGroupAdd(ksCustomerEx, currentGroupName);
                //分组成功后添加到集合存储
                if (result)
                {
                    ksCustomerGroupName[ksCustomerEx.KSCustomer_ID.Trim()] = currentGroupName;
                }
            }
            return result;
        }

        /// <summary>
        /// Pushes FullLink data for the stores the business layer lists, at most every 30 minutes,
        /// after a one-time registration per store.
        /// </summary>
        public void FullLink(bool isRunNow)
        {
            if (_isExecingFullLink)
            {
                CommonExtend.Log.SaveLog("全链路", "放弃推送全链路尝试，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingFullLink = true;
                DateTime n = DateTime.Now;
                if (!isRunNow)
                {
                    if (_autoFullLinkLastTime != null)
                    {
                        if (((DateTime)_autoFullLinkLastTime).AddMinutes(30) > n)
                        {
                            return;
                        }
                    }
                }
                _autoFullLinkLastTime = n;
                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerForFullLink();
                if (ls.Count == 0)
                {
                    CommonExtend.Log.SaveLog("全链路", "没有需要推送全链路的店铺");
                    return;
                }
                ApiResult result = new ApiResult();
                foreach (KSCustomerEx ksCustomerEx in ls)
                {
                    result.Code = 1;
                    CommonExtend.Log.SaveLog("全链路", $"店铺[{ksCustomerEx.KSCustomer_ID}]开始……");
                    try
                    {
                        // Registration state is looked up once per store. A saved 1/0 option is
                        // reused; otherwise the registration call runs, and its outcome (Code
                        // exactly 1) is both cached and saved.
                        if (!ksCustomerFullLink.ContainsKey(ksCustomerEx.KSCustomer_ID))
                        {
                            string value = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType42);
                            if (string.IsNullOrEmpty(value))
                            {
                                result = _bllKS2_RetailOrder.QimenTradeUserAdd(ksCustomerEx);
                                ksCustomerFullLink[ksCustomerEx.KSCustomer_ID] = result.Code == 1;
                                _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType42, result.Code == 1 ? "1" : "0");
                            }
                            else
                            {
                                ksCustomerFullLink[ksCustomerEx.KSCustomer_ID] = value.ConvertToBool();
                            }
                        }
                        if (ksCustomerFullLink[ksCustomerEx.KSCustomer_ID])
                        {
                            result = _bllKS2_RetailOrder.FullLink(ksCustomerEx);
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("全链路", $"店铺[{ksCustomerEx.KSCustomer_ID}]结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("全链路", ex);
            }
            finally
            {
                _isExecingFullLink = false;
            }
        }

        #region Customer

        /// <summary>
        /// 获取需要自动下载订单的店铺编号
        /// </summary>
        /// <returns>需要自动下载订单的店铺编号，当需要下载所有的店铺的时候返回null。</returns>
        private string[] GetOrderDownloadCustomers()
        {
            string customers = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "KSCustomerIDs");
            // Entries are returned exactly as split, so blank or space-padded entries reach the
            // caller unchanged.
            return !string.IsNullOrEmpty(customers) ? customers.Split(',') : null;
        }

        /// <summary>
        /// 获取需要同步库存的店铺编号
        /// </summary>
        /// <returns>需要同步库存的店铺编号，当需要同步所有的店铺的时候返回null。</returns>
        private string[] GetStockSyncCustomers()
        {
            string customers = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "SyncKSCustomerIDs");
            // Null when the setting is blank, which StockSync treats as all stores.
            return !string.IsNullOrEmpty(customers) ? customers.Split(',') : null;
        }
        #endregion

        #region Barcode

        /// <summary>
        /// 获取需要同步库存的条码
        /// </summary>
        /// <returns>需要同步库存的条码，null表示不需要指定条码。</returns>
        private DataTable GetStockBarcodes()
        {
            DataTable dtBarcode = null;
            // Entries are trimmed and blanks dropped, so "A, ,B" gives rows A and B. A setting
            // made only of commas yields an empty table, not null.
            string barcodes = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "Barcodes");
            if (!string.IsNullOrEmpty(barcodes))
            {
                dtBarcode = new DataTable();
                dtBarcode.Columns.Add("Barcode");
                string barcode;
                foreach (string item in barcodes.Split(','))
                {
                    barcode = (item ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(barcode))
                    {
                        continue;
                    }
                    DataRow dr = dtBarcode.NewRow();
                    dr["Barcode"] = barcode;
                    dtBarcode.Rows.Add(dr);
                }
            }
            return dtBarcode;
        }

        #endregion

        /// <summary>
        /// 按时间范围下载指定店铺的线上订单
        /// </summary>
        /// <param name="ksCustomer_ID">店铺编号</param>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <returns>执行结果信息</returns>
        public string RetailOrderDownload(string ksCustomer_ID, DateTime timeFrom, DateTime timeTo)
        {
            // Manual download for one store and time range. It runs outside the scheduler: no
            // checkpoint is read or saved, and no running flag is taken.
            KSCustomerEx ksCustomerEx = _bllKS2_Customer.GetKS2Customer(ksCustomer_ID);
            if (ksCustomerEx == null)
            {
                return $"未找到店铺“{ksCustomer_ID}”。";
            }
            ApiResult result = RetailOrderDownload(ksCustomerEx, timeFrom, timeTo);
            KS2_Common.ClearRPromoCache();
            if (result.Code > 0)
            {
                return $"下载店铺“{ksCustomer_ID}”的线上订单成功，详细信息请查看日志。";
            }
            return $"下载失败，原因：“{result.Msg}”。";
        }

        private ApiResult RetailOrderDownload(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            return _bllKS2_RetailOrder.Download(ksCustomerEx, timeFrom, timeTo);
        }

        /// <summary>
        /// 按订单号下载指定店铺的线上订单
        /// </summary>
        /// <param name="ksCustomer_ID">店铺编号</param>
        /// <param name="eOrderIDs">订单号，多个用逗号分隔</param>
        /// <param name="msg">执行结果信息</param>
        /// <returns>是否成功</returns>
        public bool RetailOrderDownload(string ksCustomer_ID, string eOrderIDs, out string msg)
        {
            KSCustomerEx ksCustomerEx = _bllKS2_Customer.GetKS2Customer(ksCustomer_ID);
            if (ksCustomerEx == null)
            {
                msg = $"未找到店铺“{ksCustomer_ID}”。";
                return false;
            }
            if (string.IsNullOrEmpty(eOrderIDs))
            {
                msg = "未指定订单号。";
                return false;
            }
            List<string> orderIDs = new List<string>();
            // Order IDs are split on commas, with blanks and repeats dropped in order: "1,,2,1"
            // becomes 1, 2. Entries are not trimmed.
            foreach (string eOrderID in eOrderIDs.Split(','))
            {
                if (string.IsNullOrEmpty(eOrderID))
                {
                    continue;
                }
                if (orderIDs.Exists(str => str == eOrderID))
                {
                    continue;
                }
                orderIDs.Add(eOrderID);
            }
            if (orderIDs.Count == 0)
            {
                msg = $"指定的订单号“{eOrderIDs}”无效！";
                return false;
            }
            ApiResult result = _bllKS2_RetailOrder.Download(ksCustomerEx, orderIDs);
            if (result.Code > 0)
            {
                msg = "下载成功。";
                return true;
            }
            msg = $"下载失败，原因：“{result.Msg}”。";
            return false;
        }

        /// <summary>
        /// 根据RDS地址获取TMC分组名称
        /// </summary>
        /// <returns>分组名称</returns>
        private string GetGroupName()
        {
            string url = taoBaoRDSUrl;
            url = url.Replace("https://", "").Replace("http://", "");
            string[] parts = url.Split('.');
            if (parts.Length == 0)
            {
                throw new Exception("添加TMC分组失败：提取分组名称失败");
            }
            return parts[0].Trim();
        }

        public string OnlineRefundDownload()
        {
            try
            {
                // Runs the refund job at once, bypassing its interval but not its running flag.
                AutoReturn(true);
                return "执行完成，详细信息请查看日志。";
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动退货", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// 清理旧的库存日志
        /// </summary>
        public void ClearOldStockLog(bool isRunNow)
        {
            if (_isExecingClearOldStockLog)
            {
                CommonExtend.Log.SaveLog("清理库存同步日志", "放弃清理库存同步日志，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingClearOldStockLog = true;
                DateTime n = DateTime.Now;
                if (!isRunNow)
                {
                    // Scheduled calls run at most once per calendar day, and then only during the
                    // configured hour.
                    if (_ClearOldStockLogLastTime.HasValue)
                    {
                        if (_ClearOldStockLogLastTime.Value.Date >= DateTime.Now.Date)
                        {
                            return;
                        }
                    }
                }
                // A blank setting means hour 2; -1 disables the job.
                string value = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "ClearOldStockLogExecTime");
                if (string.IsNullOrWhiteSpace(value))
                {
                    value = "2";
                }
                int execTime = CommonExtend.ConvertService.ConvertToInt(value);
                // Date.AddHours(execTime).Hour reduces the setting to an hour of the day: 2 gives
                // 2, 26 also gives 2, and -2 gives 22. The job runs only when the current hour
                // equals that value, for run-now calls too.
                if (execTime == -1 || DateTime.Now.Hour != DateTime.Now.Date.AddHours(execTime).Hour)
                {
                    return;
                }
                CommonExtend.Log.SaveLog("清理库存同步日志", "开始清理，设置：" + value);
                // Recorded only when the clean-up actually starts, so an earlier pass in the wrong
                // hour does not use up the day.
                _ClearOldStockLogLastTime = n;
                int clearOldStockLogDays = CommonExtend.ConvertService.ConvertToInt(Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "ClearOldStockLogDays"));
                if (clearOldStockLogDays <= 0)
                {
                    // Retention defaults to 30 days when the setting is blank or not positive.
                    clearOldStockLogDays = 30;
                }
                _bllKS2_StockSync.ClearOldStockLog(clearOldStockLogDays);
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("清理库存同步日志失败", ex);
            }
            finally
            {
                _isExecingClearOldStockLog = false;
            }

        }


        /// <summary>
        /// 上传安全日志
        /// </summary>
        /// <param name="isRunNow"></param>
        public void UpSafeLog(bool isRunNow)
        {
            if (_isExecingUPloadSafeLog)
            {
                CommonExtend.Log.SaveLog("上传安全日志", "放弃上传安全日志，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingUPloadSafeLog = true;
                DateTime now = DateTime.Now;
                if (!isRunNow)
                {
                    if (_UPloadSafeLogLastTime != null)
                    {
                        if (((DateTime)_UPloadSafeLogLastTime).AddMinutes(30) > now)
                        {
                            return;
                        }
                    }
                }
                _UPloadSafeLogLastTime = now;
                // Each platform is handled separately, so one platform's failure does not stop the
                // others; one random store per platform is used.
                var platformIDs = new List<int>() { (int)EPlatform.TaobaoGlobal, (int)EPlatform.TaobaoGlobalGJ, (int)EPlatform.TaobaoGlobalInter };
                foreach (var platformID in platformIDs)
                {
                    try
                    {
                        List<KSCustomerEx> list = _bllKS2_Customer.GetAllKsCustomerForPlatformID(platformID);
                        if (list != null && list.Count > 0)
                        {
                            Random rd = new Random();
                            _bllKS2_RetailOrder.UploadSafeLogByPlatformID(list[rd.Next(0, list.Count)]);
                        }
                    }
                    catch (Exception ex)
                    {
                        CommonExtend.Log.SaveLog($"{platformID}平台上传安全日志失败", ex);
                    }
                }

            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("上传安全日志", ex);
            }
            finally
            {
                _isExecingUPloadSafeLog = false;
            }
        }

        /// <summary>
        /// 定时还原退款意向的零售订单
        /// </summary>
        /// <param name="isRunNow"></param>
        public void AutoRestoreRetailOrderByIntentRefund(bool isRunNow)
        {
            string key = "AutoRestoreRetailOrderByIntentRefund";
            // CustomTimers keeps timers by name, so a timer created on an earlier pass is found
            // again here rather than created twice.
            CustomTimers timer = CustomTimers.Get(key);
            bool isOpen = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoRestoreRetailOrderByIntentRefund").ConvertToBool();
            if (!isOpen)
            {
                // Turning the setting off deletes the named timer on the next call.
                CustomTimers.Delete(key);
                return;
            }
            if (timer == null)
            {
                CommonExtend.Log.SaveLog(key, "开启自动还原退款意向的零售订单服务");
                // The interval setting is in minutes and converted to milliseconds: 5 gives
                // 300000. A result of 0 becomes 600000, ten minutes.
                var timeInterval = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoRestoreRetailOrderByIntentRefundInterval").ConvertToInt() * 60 * 1000;
                if (timeInterval == 0)
                {
                    timeInterval = 600000;
                }
                timer = CustomTimers.Add(key, null, (state) =>
                {
                    CommonExtend.Log.SaveLog(key, "执行自动还原退款意向的零售订单开始");
                    _bllKS2_RetailOrder.AutoRestoreRetailOrderByIntentRefund();
                    CommonExtend.Log.SaveLog(key, "执行自动还原退款意向的零售订单完成");
                }, timeInterval, true);
            }
            // Run-now calls Immediately on the timer; otherwise the found or new timer is started.
            if (isRunNow)
            {
                timer.Immediately();
            }
            else
            {
                timer.Start();
            }
        }

        /// <summary>
        /// 上传渠道信息
        /// </summary>
        /// <param name="isRunNow"></param>
        public void PushCustomerInfo(bool isRunNow)
        {
            if (_isExecingPushCustomerInfo)
            {
                CommonExtend.Log.SaveLog("上传渠道信息", "放弃上传渠道信息，原因：有任务正在执行。");
                return;
            }
            try
            {
                _isExecingPushCustomerInfo = true;
                DateTime now = DateTime.Now;
                if (!isRunNow)
                {
                    if (_PushCustomerInfoLastTime != null)
                    {
                        // Runs at most once per 24 hours on the scheduled path.
                        if (((DateTime)_PushCustomerInfoLastTime).AddDays(1) > now)
                        {
                            return;
                        }
                    }
                }
                _PushCustomerInfoLastTime = now;
                _bllKS2_Customer.PushCustomerInfo();
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("上传渠道信息失败", ex);
            }
            finally
            {
                _isExecingPushCustomerInfo = false;
            }
        }

        /// <summary>
        /// 退款自动还原零售订单
        /// </summary>
        /// <param name="isRunNow"></param>
        private void AutoReturnAutoRestore(bool isRunNow)
        {
            // When the job is off, every pass only writes a log line.
            string isOpenStr = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "IsOpenReturnAutoRestoreByStandard");
            bool isOpen = isOpenStr.ConvertToBool();
            if (!isOpen)
            {
                CommonExtend.Log.SaveLog("退款自动还原", "放弃退款自动还原，原因：未开启退款自动还原任务。");
                return;
            }

            int macthMin = CommonExtend.ConvertService.ConvertToInt(Utils.ReadFromPrivateProfile(_iniName, "Time", "TimeSpanForReturnAutoRestoreByStandard"));
            DateTime n = DateTime.Now;
            if (!isRunNow)
            {
                // The 5-minute default applies only to scheduled calls; run-now skips the interval
                // test.
                if (macthMin <= 0)
                {
                    macthMin = 5;
                }
                if (_ReturnAutoRestoreLastTime != null)
                {
                    if (((DateTime)_ReturnAutoRestoreLastTime).AddMinutes(macthMin) > n)
                    {
                        return;
                    }
                }
            }
            // The last-run time is recorded before the running-flag test. A call turned away
            // because a run is in progress still delays the next scheduled attempt.
            _ReturnAutoRestoreLastTime = n;
            if (_isExecingReturnAutoRestore)
            {
                CommonExtend.Log.SaveLog("退款自动还原", "放弃退款自动还原，原因：退款自动还原正在执行。");
                return;
            }
            try
            {
                _isExecingReturnAutoRestore = true;
                CommonExtend.Log.SaveLog("退款自动还原", "开始退款自动还原");

                // The store-list setting is passed through to the business layer without parsing.
                string customers = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "ReturnAutoRestoreCustomerByStandard");
               
                _bllKS2_RetailOrder.AutoRestoreRetailOrder(customers);
                
                CommonExtend.Log.SaveLog("退款自动还原", "结束");

            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("退款自动还原发生异常", ex);
            }
            finally
            {
                _isExecingReturnAutoRestore = false;
            }
        }

        /// <summary>
        /// 自动拒单
        /// </summary>
        /// <param name="isRunNow"></param>
        private void AutoRefuseOrder(bool isRunNow)
        {
            string isOpenStr = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "IsOpenAutoRefuseOrder");
            bool isOpen = isOpenStr.ConvertToBool();
            if (!isOpen)
            {
                CommonExtend.Log.SaveLog("自动拒单", "放弃自动拒单，原因：未开启自动拒单任务。");
                return;
            }

            int macthMin = CommonExtend.ConvertService.ConvertToInt(Utils.ReadFromPrivateProfile(_iniName, "Time", "TimeSpanForAutoRefuseOrder"));
            DateTime n = DateTime.Now;
            if (!isRunNow)
            {
                if (macthMin <= 0)
                {
                    macthMin = 5;
                }
                if (_AutoRefuseOrderLastTime != null)
                {
                    if (((DateTime)_AutoRefuseOrderLastTime).AddMinutes(macthMin) > n)
                    {
                        return;
                    }
                }
            }
            // Same order as in AutoReturnAutoRestore: the time is recorded before the running-flag
            // test.
            _AutoRefuseOrderLastTime = n;
            if (_isExecingAutoRefuseOrder)
            {
                CommonExtend.Log.SaveLog("自动拒单", "放弃自动拒单，原因：自动拒单正在执行。");
                return;
            }
            try
            {
                _isExecingAutoRefuseOrder = true;
                CommonExtend.Log.SaveLog("自动拒单", "开始自动拒单");
                StringBuilder sb = new StringBuilder();
                // The first table lists the timed-out orders found; an optional ErrorData table
                // lists the ones that failed, with their messages.
                DataSet ds = _bllKS2_RetailOrder.AutoRefuseOrder();
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    sb.Length = 0;
                    sb.AppendFormat("本次共寻到{0}张超时订单：", ds.Tables[0].Rows.Count);
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        sb.AppendLine(dr["RetailOrderID"].ToString());
                    }
                    if (ds.Tables.Contains("ErrorData") && ds.Tables["ErrorData"].Rows.Count > 0)
                    {
                        sb.AppendFormat("失败{0}张超时订单：", ds.Tables["ErrorData"].Rows.Count);
                        foreach (DataRow dr in ds.Tables["ErrorData"].Rows)
                        {
                            sb.AppendLine(string.Format("{0}:{1}", dr["RetailOrderId"], dr["Msg"]));
                        }
                    }
                    CommonExtend.Log.SaveLog("自动拒单", sb.ToString());
                }
                CommonExtend.Log.SaveLog("自动拒单", "结束");
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("自动拒单发生异常", ex);
            }
            finally
            {
                _isExecingAutoRefuseOrder = false;
            }
        }

        /// <summary>
        /// 全量同步库存
        /// </summary>
        /// <param name="isRunNow"></param>
        private void AutoFullUploadStock(bool isRunNow)
        {
            string key = "AutoFullUploadStock";
            CustomTimers timer = CustomTimers.Get(key);
            bool isOpen = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "IsOpenAutoFullUploadStock").ConvertToBool();
            if (isOpen)
            {
                CommonExtend.Log.SaveLog("全量同步库存", "开启全量同步库存任务。");
            }
            else
            {
                CustomTimers.Delete(key);
                return;
            }

            if (timer == null)
            {
                DateTime now = DateTime.Now;
                // AutoFullUploadStockTime is read as HH:mm. It is combined with today's date, and
                // the result is formatted as HH-mm for the comparison in the callback.
                string timestr = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoFullUploadStockTime").Trim();
                DateTime m = UstomConvert.ToDateTime<string>(now.ToString("yyyy-MM-dd") + " " + timestr + ":00", now.Date);
                timestr = m.ToString("HH-mm");
                // Example: a setting of 02:30 read at 01:00 gives a first firing in 5,400,000 ms.
                // Read at 03:00, the time has passed, so tomorrow's 02:30 is used, 84,600,000 ms
                // away.
                double millisecond = (m - now).TotalMilliseconds;
                if (millisecond < 0)
                {
                    m = m.AddDays(1);
                    millisecond = (m - now).TotalMilliseconds;
                    CommonExtend.Log.SaveLog("全量同步库存", "全量同步库存任务时间已过今天不运行，下次运行时间" + m.ToString() + "。");
                }
                // Captured by the callback, so its value persists between firings of this timer.
                bool isRunPending = false;
                timer = CustomTimers.Add(key, null, (state) =>
                {
                    // The store list is read again on each firing.
                    string customerId = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoFullUploadStockCustomer");
                    // A firing does nothing unless the clock matches the configured HH-mm or a
                    // deferred run is pending (isRunPending).
                    if (!DateTime.Now.ToString("HH-mm").Equals(timestr) && !isRunPending)
                    {
                    }
                    else if (StockSyncThreadStatus != 0)
                    {
                        // While a stock dispatch is active, the run is deferred and retried every
                        // 30 seconds. isRunPending lets the retry run even after the configured
                        // minute has passed.
                        isRunPending = true;
                        timer.Interval = 30 * 1000;
                    }
                    else
                    {
                        isRunPending = false;
                        List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerByFullUploadStock(customerId);
                        if (ls != null && ls.Count > 0)
                        {
                            foreach (KSCustomerEx kr in ls)
                            {
                                try
                                {
                                    ApiResult res = _bllKS2_StockSync.FullStockSync(kr);
                                    // Here Code 0 is logged as success and any other value as
                                    // failure.
                                    if (res.Code != 0)
                                    {
                                        CommonExtend.Log.SaveLog("全量同步库存", "[" + kr.KSCustomer_ID + "]全量同步库存同步失败，原因：" + res.Msg);
                                    }
                                    else
                                    {
                                        CommonExtend.Log.SaveLog("全量同步库存", "[" + kr.KSCustomer_ID + "]全量同步库存同步成功");
                                    }

                                }
                                catch (Exception ex)
                                {
                                    CommonExtend.Log.SaveLog("全量同步库存", "[" + kr.KSCustomer_ID + "]全量同步库存同步失败，原因：" + ex.ToString());
                                }
                            }
                        }
                        // After a run, the next firing is set for the configured time tomorrow.
                        // Example: a run ending at 02:31 with 02:30 configured gives an interval
                        // of about 23 hours 59 minutes.
                        DateTime nowTime = DateTime.Now;
                        string timestrNext = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoFullUploadStockTime").Trim();
                        DateTime mNext = UstomConvert.ToDateTime<string>(nowTime.AddDays(1).ToString("yyyy-MM-dd") + " " + timestrNext + ":00", nowTime.Date.AddDays(1));
                        timestrNext = mNext.ToString("HH-mm");
                        // The next firing is the configured time on the next day.
                        timer.Interval = (mNext - nowTime).TotalMilliseconds;
                    }
                }, millisecond, true);
            }
            // Both branches start the timer, so run-now does not fire this job immediately.
            if (isRunNow)
            {
                timer.Start();
            }
            else
            {
                timer.Start();
            }
        }

        /// <summary>
        /// 下载自助修改SKU通知
        /// </summary>
        /// <param name="isRunNow"></param>
        public void DownModifySkuNotify(bool isRunNow)
        {
            // There is no on/off setting: every call that reaches this method makes sure the
            // 10-minute timer exists.
            string key = "DownModifySkuNotify";
            CustomTimers timer = CustomTimers.Get(key);
            if (timer == null)
            {
                var timeInterval = 600000;
                timer = CustomTimers.Add(key, null, (state) =>
                {
                    CommonExtend.Log.SaveLog(key, "执行下载自助修改SKU通知记录开始");
                    // Uses the same store list as the intent-refund download.
                    var lsKs2CustomerEx = _bllKS2_Customer.GetKS2CustomerInfoForDownAgIntentRefund();
                    if (lsKs2CustomerEx.Count == 0)
                    {
                        CommonExtend.Log.SaveLog("下载自助修改SKU通知", "没有需要下载自助修改SKU通知的店铺");
                    }

                    ApiResult result = new ApiResult();
                    DateTime now = DateTime.Now;
                    // A fixed start date is used for stores with no saved checkpoint.
                    DateTime bTime = "2021-11-25".ConvertToDateTime().Value;
                    foreach (KSCustomerEx ksCustomerEx in lsKs2CustomerEx)
                    {
                        try
                        {
                            result.Code = 1;
                            string lastDownTime = _bllKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.ModifySkuDownLoadTime);
                            DateTime shopBTime = bTime;
                            if (!string.IsNullOrWhiteSpace(lastDownTime) && DateTime.TryParse(lastDownTime, out DateTime savedTime))
                            {
                                shopBTime = savedTime;
                            }

                            CommonExtend.Log.SaveLog("下载自助修改SKU通知", $"店铺[{ksCustomerEx.KSCustomer_ID}]下载开始……");
                            result = _bllKS2_RetailOrder.DownModifySkuNotify(ksCustomerEx, shopBTime, now);
                            if (result.Code > 0)
                            {
                                // The checkpoint moves to now only after a successful download, so
                                // a failed store retries from its old start next time.
                                _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.ModifySkuDownLoadTime, now.ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Msg = ex.Message;
                            result.Msg += Environment.NewLine;
                            result.Msg += ex.StackTrace;
                        }
                        finally
                        {
                            CommonExtend.Log.SaveLog("下载自助修改SKU通知", $"店铺[{ksCustomerEx.KSCustomer_ID}]的自助修改SKU通知下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                        }
                    }
                    CommonExtend.Log.SaveLog(key, "执行下载自助修改SKU通知记录完成");
                }, timeInterval, true);
            }
            if (isRunNow)
            {
                timer.Immediately();
            }
            else
            {
                timer.Start();
            }
        }

        /// <summary>
        /// 拆单零售订单
        /// </summary>
        /// <param name="isRunNow"></param>
        public void AutoSplitNoBarCodeRetailOrder(bool isRunNow)
        {
            string key = "AutoSplitNoBarCodeRetailOrder";
            CustomTimers timer = CustomTimers.Get(key);
            bool isOpen = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "IsOpenAutoSplitNoBarCodeRetailOrderByStandard").ConvertToBool();
            if (!isOpen)
            {
                CustomTimers.Delete(key);
                return;
            }
            if (timer == null)
            {
                CommonExtend.Log.SaveLog(key, "开启自动拆分关闭无条码货品订单服务");
                // The interval setting is in minutes and converted to milliseconds; a result of 0
                // becomes ten minutes.
                var timeInterval = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "TimeSpanForAutoSplitNoBarCodeRetailOrderByStandard").ConvertToInt() * 60 * 1000;
                if (timeInterval == 0)
                {
                    timeInterval = 600000;
                }
                timer = CustomTimers.Add(key, null, (state) =>
                {
                    CommonExtend.Log.SaveLog(key, "执行自动拆分关闭无条码货品订单开始");
                    // The store list is read on each firing; a blank value means this firing does
                    // nothing but log.
                    string customers = Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoSplitNoBarCodeRetailOrderByStandard");
                    if (string.IsNullOrWhiteSpace(customers))
                    {
                        CommonExtend.Log.SaveLog("自动下载订单", "没有需要执行自动拆分关闭无条码货品订单的店铺");
                    }
                    else
                    {
                        DateTime today = DateTime.Now.Date;
                        // Window: from midnight 30 days ago until now.
                        DateTime bTime = today.AddDays(-30);
                        DateTime eTime = DateTime.Now;
                        _bllKS2_RetailOrder.AutoSplitNoBarCodeRetailOrder(customers, bTime, eTime);
                    }
                    CommonExtend.Log.SaveLog(key, "执行自动拆分关闭无条码货品订单完成");
                }, timeInterval, true);
            }
            if (isRunNow)
            {
                timer.Immediately();
            }
            else
            {
                timer.Start();
            }
        }

        /// <summary>
        /// 下载线上商品
        /// </summary>
        /// <param name="isRunNow">是否立即执行</param>
        private void OnlineGoodsDownload(bool isRunNow)
        {
            if (!Utils.ReadFromPrivateProfile(_iniName, "KingshopAutoSyncService", "AutoDownloadOnlineGoods").ConvertToBool())
            {
                CommonExtend.Log.SaveLog("下载线上商品", "放弃下载线上商品，原因：未开启下载线上商品任务。");
                return;
            }

            try
            {
                DateTime n = DateTime.Now;
                List<KSCustomerEx> ls = _bllKS2_Customer.GetKS2CustomerForAutoDownloadOnlineGoods();
                List<KSCustomerEx> onlineGoodsCustomers = new List<KSCustomerEx>();
                // Uses the same begin-time and interval filter as orders, with GoodsBeginTime,
                // LastAutoDownLoadGoodsTime and GoodsInterval.
                if (!isRunNow)
                {
                    //筛选判断自动下载商品开始时间
                    foreach (KSCustomerEx customerEx in ls)
                    {
                        if (customerEx.GoodsBeginTime > n)
                        {
                            continue;
                        }
                        var lastGoodTime = customerEx.LastAutoDownLoadGoodsTime;
                        if (lastGoodTime.AddMinutes(customerEx.GoodsInterval) > n)
                        {
                            continue;
                        }
                        onlineGoodsCustomers.Add(customerEx);
                    }
                }
                else
                {
                    onlineGoodsCustomers = ls;
                    if (ls.Count == 0)
                    {
                        CommonExtend.Log.SaveLog("下载线上商品", "没有需要下载线上商品的店铺");
                    }
                }
                if (onlineGoodsCustomers.Count > 0)
                {
                    // No barcode filter is passed.
                    OnlineGoodsDownload(onlineGoodsCustomers, null);
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("下载线上商品", ex);
            }
        }

        /// <summary>
        /// 下载线上商品
        /// </summary>
        /// <param name="list"></param>
        /// <param name="dtBarcode"></param>
        private void OnlineGoodsDownload(List<KSCustomerEx> list, DataTable dtBarcode)
        {
            if (_isExecingDownloadOnlineGoods)
            {
                CommonExtend.Log.SaveLog("下载线上商品", "放弃下载线上商品，原因：正在执行。");
                return;
            }
            
            try
            {
                _isExecingDownloadOnlineGoods = true;
                ApiResult result = new ApiResult() { Code = -1 };
                // One timestamp, taken before the first store, is saved as the download time of
                // every successful store in this run.
                DateTime currentTime = DateTime.Now;
                foreach (KSCustomerEx ksCustomerEx in list)
                {
                    // Stores of this platform are skipped because, as the log says, their goods
                    // are downloaded inside the stock sync.
                    if (ksCustomerEx.PlatformID == (int)EPlatform.TaobaoInter)
                    {
                        CommonExtend.Log.SaveLog("下载线上商品", $"天猫国际店铺[{ksCustomerEx.KSCustomer_ID}]在库存同步任务中下载线上商品，不独立执行商品");
                        continue;
                    }
                    CommonExtend.Log.SaveLog("下载线上商品", $"开始下载店铺[{ksCustomerEx.KSCustomer_ID}]的线上商品。");
                    try
                    {
                        result = _bllKS2_OnlineGoods.OnlineGoodsDownload(ksCustomerEx, dtBarcode);
                        // Code 0 still saves the time, although the log below reports success only
                        // for Code > 0 with an empty Msg.
                        if (result.Code >= 0)
                        {
                            _bllKS2_Options.SaveOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.OptionsType80, currentTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        }

                    }
                    catch (Exception ex)
                    {
                        result.Msg = ex.Message;
                        result.Msg += Environment.NewLine;
                        result.Msg += ex.StackTrace;
                    }
                    finally
                    {
                        CommonExtend.Log.SaveLog("下载线上商品", $"店铺[{ksCustomerEx.KSCustomer_ID}]的线上商品下载结束，结果：{(result.Code > 0 && string.IsNullOrEmpty(result.Msg) ? "成功" : "失败")}，消息：{result.Msg}。");
                    }
                }
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("下载线上商品", ex);
            }
            finally
            {
                _isExecingDownloadOnlineGoods = false;
                CommonExtend.Log.SaveLog("下载线上商品", "结束下载");
            }
        }
        #endregion

        #region delegate

        /// <summary>
        /// Signature shared by the scheduled jobs, so StartThread can launch any of them with
        /// BeginInvoke.
        /// </summary>
        private delegate void AutoDelegate(bool isRunNow);

        /// <summary>
        /// Per-store worker signature used by the order dispatcher; instances of it are what
        /// lsOrderDownloadTask counts.
        /// </summary>
        private delegate void OrderDownloadDelegate(KSCustomerEx ksCustomerEx, bool isRunNow);

        private delegate void StockSyncDelegate(KSCustomerEx ksCustomerEx, DataTable dtBarcode, bool isRunNow);

        #endregion
    }
}
