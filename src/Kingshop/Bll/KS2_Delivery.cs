using System;
using Kingshop.Entity;
using Torvoza.ApiBusiness;

namespace Kingshop.Bll
{
    /// <summary>
    /// 发货回传。
    /// </summary>
    public class KS2_Delivery
    {
        public ApiResult UpLoad(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public void ExecVIPUp()
        {
            throw new NotImplementedException();
        }
    }
}
