namespace Kingshop.Api.JuMei
{
    /// <summary>
    /// 聚美订单商品
    /// </summary>
    public class JuMeiOrderGoodsInfo
    {
        /// <summary>
        /// 聚美优品商品ID
        /// </summary>
        public string deal_hash_id { get; set; }
        /// <summary>
        /// 商品单价
        /// </summary>
        public string deal_price { get; set; }
        /// <summary>
        /// 商品数量
        /// </summary>
        public string quantity { get; set; }
        /// <summary>
        /// 商品SKU编号
        /// </summary>
        public string sku_no { get; set; }
        /// <summary>
        /// 结算单价
        /// </summary>
        public string settlement_price { get; set; }
        /// <summary>
        /// 商品的简写名称
        /// </summary>
        public string deal_short_name { get; set; }
        /// <summary>
        /// 用于支付本商品定金的充值卡金额
        /// </summary>
        public string deposit_gift_card_price { get; set; }
        /// <summary>
        /// 用于支付本商品定金的充值卡总价
        /// </summary>
        public string deposit_gift_card_amount { get; set; }
        /// <summary>
        /// 用于支付本商品尾款的充值卡单价
        /// </summary>
        public string balance_due_gift_card_price { get; set; }
        /// <summary>
        /// 用于支付本商品尾款的充值卡总价
        /// </summary>
        public string balance_due_gift_card_amount { get; set; }
        /// <summary>
        /// 商家内部商品编号
        /// </summary>
        public string supplier_code { get; set; }
        /// <summary>
        /// 商品条形码
        /// </summary>
        public string upc_code { get; set; }
        /// <summary>
        /// 商品属性，JSON数组格式，格式：{"color":"红 色1a","size":"均码"}
        /// </summary>
        public string attribute { get; set; }
    }
}
