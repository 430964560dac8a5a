namespace Kingshop.Api.WeixinVideoShop
{
    public class FreightProductInfo
    {
        public string product_id { get; set; }
        public string sku_id { get; set; }
        public int product_cnt { get; set; }
    }
}
