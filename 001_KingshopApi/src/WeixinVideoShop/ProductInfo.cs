using System.Collections.Generic;

namespace Kingshop.Api.WeixinVideoShop
{
    public class ProductInfo
    {
        public string product_id { get; set; }
        public string sku_id { get; set; }
        public int sku_cnt { get; set; }
        public int on_aftersale_sku_cnt { get; set; }
        public int finish_aftersale_sku_cnt { get; set; }
        public string sku_code { get; set; }
        public string title { get; set; }
        public string thumb_img { get; set; }
        public int sale_price { get; set; }
        public int market_price { get; set; }
        public List<AttrInfo> sku_attrs { get; set; }
        public int real_price { get; set; }
        public string out_product_id { get; set; }
        public string out_sku_id { get; set; }
        public bool is_discounted { get; set; }
        public int estimate_price { get; set; }
        public bool is_change_price { get; set; }
        public int change_price { get; set; }
    }
}
