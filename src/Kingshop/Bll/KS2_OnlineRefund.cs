using System;
using Kingshop.Entity;
using Torvoza.ApiBusiness;

namespace Kingshop.Bll
{
    /// <summary>
    /// 线上退款单（KS2_OnlineRefund）。
    /// </summary>
    public class KS2_OnlineRefund
    {
        public ApiResult Download(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public ApiResult DownloadRefundStatus(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public ApiResult DownAgIntentRefund(KSCustomerEx ksCustomerEx, DateTime bTime, DateTime eTime)
        {
            throw new NotImplementedException();
        }

        public void AutoReturn()
        {
            throw new NotImplementedException();
        }

        public ApiResult AGSendGoodsCancel(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public ApiResult GetGrandSaleOptions()
        {
            throw new NotImplementedException();
        }

        public bool TmcUserPermit(KSCustomerEx ksCustomerEx)
        {
            throw new NotImplementedException();
        }

        public bool TmcGroupAdd(KSCustomerEx ksCustomerEx, string groupName)
        {
            throw new NotImplementedException();
        }
    }
}
