namespace Kingshop.Api.JuMei
{
    public class JuMeiOrderPromotionInfo
    {
        /// <summary>
        /// SKUID
        /// </summary>
        public string sku_id { get; set; }
        /// <summary>
        /// 订单ID
        /// </summary>
        public string orderid { get; set; }
        /// <summary>
        /// 优惠类型
        /// </summary>
        public string coupon_type { get; set; }
        /// <summary>
        /// 优惠金额
        /// </summary>
        public decimal coupon_price { get; set; }
    }
}
