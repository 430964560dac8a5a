/*
 * Holds one line item of an order, bound by Json.NET from an entry of the order's order_skus list
 * by property name.
 */
namespace Kingshop.Api.KaoLa
{
    /// <summary>
    /// 订单SKU信息
    /// </summary>
    public class OrderSku
    {
        /// <summary>
        /// sku 主键
        /// </summary>
        public string sku_key { get; set; }
        public string product_name { get; set; }
        public string origin_price { get; set; }
        /// <summary>
        /// count is the quantity as an integer, while the price and amount fields stay as reply
        /// text.
        /// </summary>
        public int count { get; set; }
        public string real_totle_price { get; set; }
        public string activity_totle_amount { get; set; }
        public string goods_no { get; set; }
        public string coupon_totle_amount { get; set; }
        public string barcode { get; set; }
        public string warehouse_code { get; set; }
        public string warehouse_name { get; set; }
        public int order_serial_num { get; set; }

    }
}
