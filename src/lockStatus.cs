namespace KingshopAutoSyncService
{
    /// <summary>
    /// 店铺任务的运行状态（1 = 正在执行）。
    /// </summary>
    public class lockStatus
    {
        public int StateCode { get; set; }
    }
}
