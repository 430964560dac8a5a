namespace Kingshop.Api.Taobao
{
    public class dealer_order_detail
    {
        public long dealer_detail_id { get; set; }
        public bool is_deleted { get; set; }
        public string sku_number { get; set; }
        public string product_title { get; set; }
        public string sku_spec { get; set; }
        public long quantity { get; set; }
        public string price_count { get; set; }
        public string original_price { get; set; }
        public string final_price { get; set; }
    }
}
