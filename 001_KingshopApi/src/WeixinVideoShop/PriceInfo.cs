namespace Kingshop.Api.WeixinVideoShop
{
    public class PriceInfo
    {
        public int product_price { get; set; }
        public int order_price { get; set; }
        public int freight { get; set; }
        public int discounted_price { get; set; }
        public bool is_discounted { get; set; }
        public int original_order_price { get; set; }
        public int estimate_product_price { get; set; }
        public int change_down_price { get; set; }
        public int change_freight { get; set; }
        public bool is_change_freight { get; set; }
    }
}
