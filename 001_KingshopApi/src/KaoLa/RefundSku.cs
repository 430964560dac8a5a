namespace Kingshop.Api.KaoLa
{
    /// <summary>
    /// Identifies a returned SKU line by sku_key and item_key.
    /// </summary>
    public class RefundSku
    {
        /// <summary>
        /// 退款商品主键
        /// </summary>
        public string sku_key { get; set; }
        /// <summary>
        /// 是否赠品
        /// 0-否 1-是
        /// </summary>
        public int is_gift { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public int refund_count { get; set; }
        /// <summary>
        /// 货号
        /// </summary>
        public string item_outer_id { get; set; }
        /// <summary>
        /// 商品主键
        /// </summary>
        public string item_key { get; set; }
        public string item_name { get; set; }
        public string barcode { get; set; }
        /// <summary>
        /// Merchant's own SKU code.
        /// </summary>
        public string sku_outer_id { get; set; }
    }
}
