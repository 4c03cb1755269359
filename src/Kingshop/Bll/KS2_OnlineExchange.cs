using System;
using Kingshop.Entity;
using Torvoza.ApiBusiness;

namespace Kingshop.Bll
{
    /// <summary>
    /// 线上换货单（KS2_OnlineExchange）。
    /// </summary>
    public class KS2_OnlineExchange
    {
        public ApiResult Download(KSCustomerEx ksCustomerEx, DateTime timeFrom, DateTime timeTo)
        {
            throw new NotImplementedException();
        }
    }
}
