namespace Torvoza.ApiBusiness
{
    /// <summary>
    /// 接口执行结果：Code &gt; 0 且 Msg 为空表示成功。
    /// </summary>
    public class ApiResult
    {
        public int Code { get; set; }

        public string Msg { get; set; }
    }
}
