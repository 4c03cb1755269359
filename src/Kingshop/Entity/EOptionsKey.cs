namespace Kingshop.Entity
{
    /// <summary>
    /// 店铺选项（KS2_Options.OptionsKey 存其名称）。
    /// </summary>
    public enum EOptionsKey
    {
        /// <summary>下载后即时同步库存</summary>
        OptionsType15,
        /// <summary>上次同步库存时间</summary>
        OptionsType19,
        /// <summary>上次下载订单时间</summary>
        OptionsType20,
        /// <summary>上次下载换货单时间</summary>
        OptionsType21,
        /// <summary>上次下载退款意向单时间</summary>
        OptionsType40,
        /// <summary>TMC分组名称</summary>
        OptionsType41,
        /// <summary>全链路注册结果</summary>
        OptionsType42,
        /// <summary>上次下载JITX待寻仓订单时间</summary>
        OptionsType43,
        /// <summary>上次下载JITX改仓工单时间</summary>
        OptionsType44,
        /// <summary>上次下载线上商品时间</summary>
        OptionsType80,
        /// <summary>上次下载自助修改SKU通知时间</summary>
        ModifySkuDownLoadTime
    }
}
