using System;

namespace Kingshop.Api.Mogujie
{
    /// <summary>
    /// 订单优惠信息
    /// </summary>
    [Serializable]
    public class MogujiePromotion
    {
        //优惠标题
        public string PromoName { get; set; }

        //优惠费用
        public string PromoPrice { get; set; }
    }
}
