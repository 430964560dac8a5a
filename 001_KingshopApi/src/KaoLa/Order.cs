/*
 * Holds one order as returned by the order search and get calls. Json.NET binds it through
 * OrderList by property name, so renaming a property stops that field from being filled.
 */
using System.Collections.Generic;
namespace Kingshop.Api.KaoLa
{
    public class Order
    {
        /// <summary>
        /// 网购账户
        /// </summary>
        public string buyer_account { get; set; }
        //用户手机号 
        public string buyer_phone { get; set; }
        /// <summary>
        /// 订单状态
        /// </summary>
        public int order_status { get; set; }
        //订单ID  
        public string order_id { get; set; }
        //收货人姓名 
        public string receiver_name { get; set; }
        public string receiver_phone { get; set; }
        //买家备注 
        public string order_buyer_remark { get; set; }
        //省 
        public string receiver_province_name { get; set; }
        //市 
        public string receiver_city_name { get; set; }
        //区 
        public string receiver_district_name { get; set; }
        public string receiver_address_detail { get; set; }
        public string receiver_post_code { get; set; }
        /// <summary>
        /// Times are kept as the reply's text rather than parsed into DateTime.
        /// </summary>
        public string pay_success_time { get; set; }

        /// <summary>
        /// 折后价格
        /// </summary>
        public string order_real_price { get; set; }
        /// <summary>
        /// 商品总价
        /// </summary>
        public string order_origin_price { get; set; }
        /// <summary>
        /// Amounts such as express_fee and coupon_amount are also kept as text, so any arithmetic
        /// on them needs a conversion first.
        /// </summary>
        public string express_fee { get; set; }
        public string pay_method_name { get; set; }
        public string coupon_amount { get; set; }
        public string finish_time { get; set; }
        public string deliver_time { get; set; }
        /// <summary>
        /// Each entry of the reply's order_skus list becomes one OrderSku.
        /// </summary>
        public List<OrderSku> order_skus { get; set; }
        public string cert_name { get; set; }
        public string cert_id_no { get; set; }
        public string tax_fee { get; set; }
        public string trade_no { get; set; }
        public string need_invoice { get; set; }
        public string invoice_amount { get; set; }
        public string invoice_title { get; set; }
        public string waiting_deliver_time { get; set; }
        /// <summary>
        /// 自动退款剩余时间
        /// </summary>
        public string waiting_cancel_time { get; set; }

        /// <summary>
        /// presale_order is bound as an integer, so a non-numeric value in the reply makes binding
        /// fail.
        /// </summary>
        public int presale_order { get; set; }

        public string pre_deliver_time { get; set; }

        /// <summary>
        /// 物流信息
        /// </summary>
        public List<OrderExpress> order_expresses { get; set; }

        public string order_time { get; set; }

        public string order_business_remark { get; set; }

        public string taxpayer_no { get; set; }



    }
}
