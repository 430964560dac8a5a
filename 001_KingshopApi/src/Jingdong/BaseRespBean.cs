using System;
using System.Collections.Generic;

namespace Kingshop.Api.Jingdong
{
    /// <summary>
    /// Order-level split of an order's amount across promotions, coupons and item lines. Every
    /// total here is a string, so any sum or comparison needs an explicit parse first. orderId is
    /// the only numeric scalar. The three lists break the totals down per promotion, per coupon and
    /// per item line. Item lines already carry their share after the split.
    /// </summary>
    [Serializable]
    public class CouponDetail
    {
        /// <summary>
        /// 营销、赠送类（特价等）分摊金额和使用情况
        /// </summary>
        public List<OrderPromotionDetail> promotionList { get; set; }
        /// <summary>
        /// 优惠券分摊金额和使用情况
        /// </summary>
        public List<OrderCouponDetail> couponList { get; set; }
        /// <summary>
        /// 商品行的商品信息(分摊后的信息)
        /// </summary>
        public List<OrderItemDetail> skuList { get; set; }
        /// <summary>
        /// 商品金额
        /// </summary>
        public String totalItemPrice { get; set; }
        /// <summary>
        /// 基础立减金额
        /// </summary>
        public String totalBaseDiscount { get; set; }
        /// <summary>
        /// 满减金额
        /// </summary>
        public String totalManJian { get; set; }
        /// <summary>
        /// 商家运费
        /// </summary>
        public String totalVenderFee { get; set; }
        /// <summary>
        /// 京东运费部分
        /// </summary>
        public String totalBaseFee { get; set; }
        /// <summary>
        /// 偏远地区额外的运费
        /// </summary>
        public String totalRemoteFee { get; set; }
        /// <summary>
        /// 优惠券金额
        /// </summary>
        public String totalCoupon { get; set; }
        /// <summary>
        /// 京豆抵减金额
        /// </summary>
        public String totalJingDou { get; set; }
        /// <summary>
        /// 余额
        /// </summary>
        public String totalBalance { get; set; }
        /// <summary>
        /// 超级红包
        /// </summary>
        public String totalSuperRedEnvelope { get; set; }
        /// <summary>
        /// PLUS会员95折优惠
        /// </summary>
        public String totalPlus95 { get; set; }
        /// <summary>
        /// 退换货无忧
        /// </summary>
        public String totalTuiHuanHuoWuYou { get; set; }
        /// <summary>
        /// 税费
        /// </summary>
        public String totalTaxFee { get; set; }
        /// <summary>
        /// 落地配服务
        /// </summary>
        public String totalLuoDiPeiService { get; set; }
        /// <summary>
        /// 订单应付金额
        /// </summary>
        public String totalShouldPay { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        public Int64 orderId { get; set; }
        /// <summary>
        /// 京券
        /// </summary>
        public String totalJingQuan { get; set; }
        /// <summary>
        /// 东券
        /// </summary>
        public String totalDongQuan { get; set; }
        /// <summary>
        /// 限品类京券
        /// </summary>
        public String totalXianPinLeiJingQuan { get; set; }
        /// <summary>
        /// 限品类东券
        /// </summary>
        public String totalXianPinLeiDongQuan { get; set; }
        /// <summary>
        /// 平台承担订单优惠券
        /// </summary>
        public String totalPingTaiChengDanYouHuiQuan { get; set; }
        /// <summary>
        /// 礼金优惠
        /// </summary>
        public String totalLiJinYouHui { get; set; }
        /// <summary>
        /// 支付营销优惠
        /// </summary>
        public String totalZhiFuYingXiaoYouHui { get; set; }
        /// <summary>
        /// 京东支付优惠
        /// </summary>
        public String totalJdZhiFuYouHui { get; set; }
        /// <summary>
        /// 全球购综合税
        /// </summary>
        public String totalGlobalGeneralTax { get; set; }
        /// <summary>
        /// 全球购含综合税商品总金额
        /// </summary>
        public String totalGlobalGeneralIncludeTax { get; set; }
        /// <summary>
        /// 京享立减
        /// </summary>
        public String totalJingXiangLiJin { get; set; }
        /// <summary>
        /// 优惠详情：营销满赠优惠金额
        /// </summary>
        public String totalPromotionDiscount { get; set; }
        /// <summary>
        /// 优惠详情：临期赠品优惠金额
        /// </summary>
        public String totalExpiryGiftDiscount { get; set; }
        /// <summary>
        /// 优惠详情：官方直降金额
        /// </summary>
        public String totalOfficialInstantDiscount { get; set; }
        /// <summary>
        /// 优惠详情：Plus专享立减优惠金额
        /// </summary>
        public String totalPlusInstantDiscount { get; set; }
        /// <summary>
        /// 优惠详情：单品直降优惠金额
        /// </summary>
        public String totalSingleProductDirectDiscount { get; set; }
    }

    /// <summary>
    /// One promotion applied to an order. promotionId is an Int64, while salePrice and the begin
    /// and end times are strings. A time therefore needs parsing before it can be compared, and a
    /// non-integer id in the incoming JSON cannot be bound to this type.
    /// </summary>
    [Serializable]
    public class OrderPromotionDetail
    {
        /// <summary>
        /// 营销、赠送类优惠使用说明
        /// </summary>
        public String saleTypeDesc { get; set; }
        /// <summary>
        /// 营销、赠送类优惠金额
        /// </summary>
        public String salePrice { get; set; }
        /// <summary>
        /// 促销ID
        /// </summary>
        public Int64 promotionId { get; set; }
        /// <summary>
        /// 促销名称
        /// </summary>
        public String promotionName { get; set; }
        /// <summary>
        /// 促销开始时间
        /// </summary>
        public String beginTime { get; set; }
        /// <summary>
        /// 促销结束时间
        /// </summary>
        public String endTime { get; set; }
    }

    /// <summary>
    /// One coupon used on an order. Two identifiers sit side by side: jdCouponId is the coupon
    /// itself as a string, and couponId is the numeric rule it was issued under. When priceDivide
    /// is set, couponPrice is shared between venderDivideMoney and jdDivideMoney. All three amounts
    /// are strings.
    /// </summary>
    [Serializable]
    public class OrderCouponDetail
    {
        /// <summary>
        /// 优惠券ID
        /// </summary>
        public String jdCouponId { get; set; }
        /// <summary>
        /// 优惠券类型说明
        /// </summary>
        public String couponTypeDesc { get; set; }
        /// <summary>
        /// 优惠券使用金额
        /// </summary>
        public String couponPrice { get; set; }
        /// <summary>
        /// 优惠券规则ID
        /// </summary>
        public Int64 couponId { get; set; }
        /// <summary>
        /// 优惠券名称
        /// </summary>
        public String couponName { get; set; }
        /// <summary>
        /// 优惠券数量
        /// </summary>
        public Int32 couponNum { get; set; }
        /// <summary>
        /// 是否分摊
        /// </summary>
        public bool priceDivide { get; set; }
        /// <summary>
        /// 商家承担部分
        /// </summary>
        public String venderDivideMoney { get; set; }
        /// <summary>
        /// 京东承担部分
        /// </summary>
        public String jdDivideMoney { get; set; }
    }

    /// <summary>
    /// One order as a flat record, with its products and discounts in item_info_list and
    /// coupon_detail_list. consignee_info_list holds a single consignee_info object, not a list.
    /// Money fields are strings, and time fields are strings in the YYYY-MM-DD HH:MM:SS form, so
    /// sorting or arithmetic needs parsing first. The bool fields read false when they are never
    /// set.
    /// </summary>
    [Serializable]
    public class order_info_list
    {
        /// <summary>
        /// 商家Id
        /// </summary>
        public String vender_id { get; set; }
        /// <summary>
        /// 用户账号pin
        /// </summary>
        public String pin { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        public String order_id { get; set; }
        /// <summary>
        /// 商家备注， 不要将订单敏感信息呈现在此字段中！
        /// </summary>
        public String vender_remark { get; set; }
        /// <summary>
        /// 支付方式，见pay_type说明
        /// </summary>
        public String pay_type { get; set; }
        /// <summary>
        /// 订单总金额
        /// </summary>
        public String order_total_price { get; set; }
        /// <summary>
        /// 订单货款金额
        /// </summary>
        public String order_seller_price { get; set; }
        /// <summary>
        /// 订单总运费
        /// </summary>
        public String freight_price { get; set; }
        /// <summary>
        /// 商家优惠金额
        /// </summary>
        public String seller_discount { get; set; }
        /// <summary>
        /// 应付金额
        /// </summary>
        public String order_payment { get; set; }
        /// <summary>
        /// 送货方式， 见delivery_type说明
        /// </summary>
        public String delivery_type { get; set; }
        /// <summary>
        /// 订单状态， 见order_state说明
        /// </summary>
        public String order_state { get; set; }
        /// <summary>
        /// 订单状态备注描述
        /// </summary>
        public String order_state_remark { get; set; }
        /// <summary>
        /// 发票信息
        /// </summary>
        public String invoice_info { get; set; }
        /// <summary>
        /// 订单备注， 不要将订单敏感信息呈现在此字段中！
        /// </summary>
        public String order_remark { get; set; }
        /// <summary>
        /// 时间格式为YYYY-MM-DD HH:MM:SS
        /// </summary>
        public String order_start_time { get; set; }
        /// <summary>
        /// 时间格式为YYYY-MM-DD HH:MM:SS
        /// </summary>
        public String payment_confirm_time { get; set; }
        /// <summary>
        /// 送货日期备注， 不要将订单敏感信息呈现在此字段中！
        /// </summary>
        public String delivery_date_remark { get; set; }
        /// <summary>
        /// 买家下单时订单备注
        /// </summary>
        public String buyer_order_remark { get; set; }
        /// <summary>
        /// 收货人信息
        /// </summary>
        public consignee_info consignee_info_list { get; set; }
        /// <summary>
        /// 商品列表
        /// </summary>
        public List<item_info_list> item_info_list { get; set; }
        /// <summary>
        /// 优惠列表信息
        /// </summary>
        public List<coupon_detail_list> coupon_detail_list { get; set; }
        /// <summary>
        /// 仓库地址
        /// </summary>
        public String warehouseAddr { get; set; }
        /// <summary>
        /// 用户确认收货时间，格式如YYYY-MM-DD HH:MM:SS
        /// </summary>
        public String order_end_time { get; set; }
        /// <summary>
        /// 物流公司代码
        /// </summary>
        public String LogisticsID { get; set; }
        /// <summary>
        /// 订单物流单号
        /// </summary>
        public String ExpressNo { get; set; }
        public String store_order { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public String modified { get; set; }
        /// <summary>
        /// 发票代码
        /// </summary>
        public String invoiceCode { get; set; }
        /// <summary>
        /// 订单标识
        /// </summary>
        public String orderMarkDesc { get; set; }
        public bool isHuFu { get; set; }
        /// <summary>
        /// 送货上门
        /// </summary>
        public bool DeliveryToDoor { get; set; }
        /// <summary>
        /// 远程服务类型
        /// </summary>
        public String RemoteServiceType { get; set; }
    }

    /// <summary>
    /// One after-sale application. id is the application number, and order_id links it back to an
    /// order's order_id. Both are strings. apply_refund_sum, status and the two times are strings
    /// too, so a refund total or a time comparison needs parsing first.
    /// </summary>
    [Serializable]
    public class refund_apply
    {
        /// <summary>
        /// 申请单号
        /// </summary>
        public String id { get; set; }
        /// <summary>
        /// 订单号
        /// </summary>
        public String order_id { get; set; }
        /// <summary>
        /// 京东用户账号pin
        /// </summary>
        public String buyer_id { get; set; }
        /// <summary>
        /// 京东用户账号真实姓名
        /// </summary>
        public String buyer_name { get; set; }
        /// <summary>
        /// 审核时间
        /// </summary>
        public String check_time { get; set; }
        /// <summary>
        /// 申请售后时间
        /// </summary>
        public String apply_time { get; set; }
        /// <summary>
        /// 退款金额
        /// </summary>
        public String apply_refund_sum { get; set; }
        /// <summary>
        /// 审核人
        /// </summary>
        public String check_username { get; set; }
        /// <summary>
        /// 退货单状态
        /// </summary>
        public String status { get; set; }
    }
}
