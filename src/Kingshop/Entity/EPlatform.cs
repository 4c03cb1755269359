/*
 * Numeric platform IDs that are compared against KSCustomerEx.PlatformID; StockSync checks for
 * TaobaoInter.
 */
namespace Kingshop.Entity
{
    /// <summary>
    /// 店铺所属平台（KS2_Customer.PlatformID）。
    /// </summary>
    public enum EPlatform
    {
        TaobaoInter = 1,
        Shopify = 2,
        JD = 3,
        TaobaoGlobal = 4,
        TaobaoGlobalGJ = 5,
        TaobaoGlobalInter = 6
    }
}
