using System.Collections.Generic;

namespace Kingshop.Api.WeixinVideoShop
{
    public class DeliveryInfo
    {
        public AddressInfo address_info { get; set; }
        public List<DeliveryProductInfo> delivery_product_info { get; set; }
        public int ship_done_time { get; set; }
        public int deliver_method { get; set; }
        public string ewaybill_order_code { get; set; }
    }
}
