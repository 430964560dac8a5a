using System.Collections.Generic;

namespace Kingshop.Api.WeixinVideoShop
{
    /// <summary>
    /// 订单查询结果
    /// </summary>
    public class OrderInfo
    {
        /// <summary>
        /// 订单 id，小店订单的唯一标识
        /// </summary>
        public string order_id { get; set; }

        /// <summary>
        /// 订单状态。1 待付款 2 待发货 3 已发货（7 天无物流更新） 5 已完成（确认收货） 6 已取消 8 已退款
        /// </summary>
        public int status { get; set; }

        /// <summary>
        /// 订单创建时间。格式为 10 位的秒级时间戳
        /// </summary>
        public long create_time { get; set; }

        /// <summary>
        /// 订单更新时间（指状态更新时间）。格式为 10 位的秒级时间戳
        /// </summary>
        public long update_time { get; set; }

        /// <summary>
        /// 对用户的 openid 进行了加密计算后的结果
        /// </summary>
        public string openid { get; set; }

        /// <summary>
        /// Order content and after-sale details arrive as nested objects and can be absent from a
        /// response.
        /// </summary>
        public OrderDetail order_detail { get; set; }
        public AfterSaleDetail aftersale_detail { get; set; }
    }

    /// <summary>
    /// Members here are fields rather than properties. Newtonsoft.Json fills public fields as well,
    /// so deserialisation works either way.
    /// </summary>
    public class OrderDetail
    {
        /// <summary>
        /// The product_infos list holds the order's line items.
        /// </summary>
        public List<ProductInfo> product_infos;
        public PriceInfo price_info;
        public PayInfo pay_info;
        public DeliveryInfo delivery_info;
        public CouponInfo coupon_info;
        public ExtInfo ext_info;
    }

    public class AttrInfo
    {
        /// <summary>
        /// 规格项名，如：颜色
        /// </summary>
        public string attr_key { get; set; }

        /// <summary>
        /// 规格值名，如：红色
        /// </summary>
        public string attr_value { get; set; }
    }

    public class PayInfo
    {
        /// <summary>
        /// 预支付 id。该参数在调用预支付接口后返回
        /// </summary>
        public string prepay_id { get; set; }

        /// <summary>
        /// 预支付时间。格式为 10 位的秒级时间戳
        /// </summary>
        public long prepay_time { get; set; }

        /// <summary>
        /// 支付时间。格式为 10 位的秒级时间戳
        /// </summary>
        public long pay_time { get; set; }

        /// <summary>
        /// 微信支付单号
        /// </summary>
        public string transaction_id { get; set; }
    }

    /// <summary>
    /// Describes one shipment. An order shipped with split delivery has several of these, each
    /// listing its own products.
    /// </summary>
    public class DeliveryProductInfo
    {
        /// <summary>
        /// 运单号
        /// </summary>
        public string waybill_id { get; set; }

        /// <summary>
        /// 商品发货单
        /// </summary>
        public string delivery_id { get; set; }

        /// <summary>
        /// 运费商品信息
        /// </summary>
        public List<FreightProductInfo> product_infos { get; set; }

        /// <summary>
        /// 快递公司名称
        /// </summary>
        public string delivery_name { get; set; }
        /// <summary>
        /// 发货时间
        /// </summary>
        public long delivery_time { get; set; }
        /// <summary>
        /// 发货方式 1-统一发货 2-分拆发货
        /// </summary>
        public int deliver_type { get; set; }
        /// <summary>
        /// 发货地址
        /// </summary>
        public AddressInfo delivery_address { get; set; }
    }

    /// <summary>
    /// Both numbers are empty strings when the type is 0, so check for an empty string as well as
    /// null.
    /// </summary>
    public class TelNumberExtInfo
    {
        /// <summary>
        /// 当 type=1 或者 2 时，返回被收件人或者录单员的真实手机号；当 type=0 时，该字段的值为空字符串
        /// </summary>
        public string real_tel_number { get; set; }

        /// <summary>
        /// 收件人或录单员的虚拟手机号,录单传给微信虚拟号码可获取对应用户的真实收件手机号码。当 type=0时，该字段的值为空字符串
        /// </summary>
        public string virtual_tel_number { get; set; }
    }

    public class CouponInfo
    {
        /// <summary>
        /// 用户领取的优惠券 id，即微信卡券 id
        /// </summary>
        public string user_coupon_id { get; set; }
    }

    public class AfterSaleDetail
    {
        /// <summary>
        /// The count of after-sale orders still in progress; the list below can hold more entries
        /// than this number.
        /// </summary>
        public int on_aftersale_order_cnt { get; set; }
        public List<AfterSaleOrderInfo> aftersale_order_list { get; set; }
    }

    /// <summary>
    /// 售后单详情
    /// </summary>
    public class AfterSaleOrderInfo
    {
        /// <summary>
        /// 售后单 id
        /// </summary>
        public long aftersale_order_id { get; set; }

        /// <summary>
        /// 售后单状态
        /// </summary>
        public int status { get; set; }
    }

    /// <summary>
    /// 订单拓展信息
    /// </summary>
    public class ExtInfo
    {
        /// <summary>
        /// The notes may be empty or absent.
        /// </summary>
        public string customer_notes { get; set; }
        public string merchant_notes { get; set; }
    }
}
