using System;

namespace Kingshop.Api.Jingdong
{
    // One item line of CouponDetail.skuList, after the split.
    [Serializable]
    public class OrderItemDetail
    {
        public String skuCode { get; set; }
        public String shouldPay { get; set; }
        public String pingTaiChengDanYouHuiQuan { get; set; }
    }
}
