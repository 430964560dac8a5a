namespace Kingshop.Api.Yunji
{
    /// <summary>
    /// 云集商品
    /// </summary>
    public class YunjiGoodsInfo
    {
        public YunjiGoodsInfo() { }
        /// <summary>
        /// 订单详情修改时间
        /// </summary>
        public string modify_time { get; set; }
        /// <summary>
        /// 订单详情创建时间
        /// </summary>
        public string create_time { get; set; }
        /// <summary>
        /// 订单详情id
        /// </summary>
        public string trade_order_detail_id { get; set; }
        /// <summary>
        /// 商品状态
        /// </summary>
        public string status { get; set; }
        /// <summary>
        /// 退货状态
        /// </summary>
        public string refund_status { get; set; }
        /// <summary>
        /// 平台商品id
        /// </summary>
        public string item_id { get; set; }
        /// <summary>
        /// 平台商品编码
        /// </summary>
        public string spu_code { get; set; }
        /// <summary>
        /// 商品名
        /// </summary>
        public string item_name { get; set; }
        /// <summary>
        /// 平台sku商品编码
        /// </summary>
        public string vsku_no { get; set; }
        /// <summary>
        /// 商品条形码
        /// </summary>
        public string bar_code { get; set; }
        /// <summary>
        /// 商品单价
        /// </summary>
        public decimal item_price { get; set; }
        /// <summary>
        /// 该商品数量
        /// </summary>
        public int count { get; set; }
        /// <summary>
        /// 商品的地区编码
        /// </summary>
        public string area_code { get; set; }
        /// <summary>
        /// 商品总计
        /// </summary>
        public decimal total_price { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public string pay_money { get; set; }
        /// <summary>
        /// 实收货款
        /// </summary>
        public string received_price { get; set; }
        /// <summary>
        /// 优惠
        /// </summary>
        public string coupon { get; set; }
        /// <summary>
        /// 云集优惠
        /// </summary>
        public string yunji_coupon { get; set; }
        /// <summary>
        /// 商家优惠
        /// </summary>
        public string shop_coupon { get; set; }
        /// <summary>
        /// 超省优惠
        /// </summary>
        public string merge_price { get; set; }
        /// <summary>
        /// 满减优惠
        /// </summary>
        public string meet_subtract { get; set; }
        /// <summary>
        /// 劵减优惠
        /// </summary>
        public string subtract { get; set; }
        /// <summary>
        /// 抵扣的云集豆（1云集豆=0.01元）
        /// </summary>
        public string yunji_currency { get; set; }
        /// <summary>
        /// 物流费
        /// </summary>
        public decimal logistic_price { get; set; }
        /// <summary>
        /// 税费
        /// </summary>
        public string tax_price { get; set; }
        /// <summary>
        /// 校正金额
        /// </summary>
        public string correct_price { get; set; }
    }
}
