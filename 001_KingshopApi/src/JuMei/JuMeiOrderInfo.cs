namespace Kingshop.Api.JuMei
{
    public class JuMeiOrderInfo
    {
        /// <summary>
        /// 订单号
        /// </summary>
        public string order_id { get; set; }
        /// <summary>
        /// ID为“jm”代表聚美优品仓；ID为“aso”代表广州ASO仓；如需通过联系接口文档对应业务接口人开通其他仓，此处会返回新仓对应的ID
        /// </summary>
        public string shipping_system_id { get; set; }
        /// <summary>
        /// 支持支付方式(100:货到付款,200在线支付网银支付,可能存在duo'gs种支付方式复合支付,合在一起带;)
        /// </summary>
        public string payment_method { get; set; }
        /// <summary>
        ///  当订单价格不足免邮金额时需要收取的邮费
        /// </summary>
        public string delivery_fee { get; set; }
        /// <summary>
        /// 价格折扣总金额
        /// </summary>
        public string price_discount_amount { get; set; }
        /// <summary>
        /// 应付总金额
        /// </summary>
        public string payment_amount { get; set; }
        /// <summary>
        /// 订单状态：1-待审核，2-待支付，3-已支付待转派售后,4-已转派待审核,5-已审核待打印,6-已打印待配货,7-已配货，8-已完成，9-已取消，10-款到发货，12-冻结，14-已出货物流系统,15-已发货，18-已退款，20-带打印不能修改
        /// </summary>
        public string status { get; set; }
        /// <summary>
        /// 优先发货时间的说明，目前必填的时间选项为周一到周五；选填的时间选项为周六、周日；如果未指定优先发货时间段，则返回“当日任意”；仅当context中prefer_delivery_time为1的时候，该字段才能生效；如果未指定优先发货时间段，则返回“当日任意”
        /// </summary>
        public string prefer_delivery_time_note { get; set; }
        /// <summary>
        /// 订单创建时间
        /// </summary>
        public string creation_time { get; set; }
        /// <summary>
        /// 订单状态更新的时间
        /// </summary>
        public string timestamp { get; set; }
        /// <summary>
        /// 发货时间
        /// </summary>
        public string delivery_time { get; set; }
        /// <summary>
        /// 完成时间
        /// </summary>
        public string completed_time { get; set; }
        /// <summary>
        /// 另一部分支付款使用商家余额的金额. 不传值或传值为0时，不更新该项所对应的值
        /// </summary>
        public string balance_paid_amount { get; set; }
        /// <summary>
        /// 现金券金额（除去商户自身承担的折扣金额）
        /// </summary>
        public string promo_card_discount_price { get; set; }
        /// <summary>
        /// 满折满减（除去商户自身承担的折扣金额）
        /// </summary>
        public string order_discount_price { get; set; }
        /// <summary>
        /// 聚美会员ID
        /// </summary>
        public string uid { get; set; }
        /// <summary>
        /// 聚美优品为商家承担的红包总金金额
        /// </summary>
        public string red_envelope_discount_price { get; set; }
        /// <summary>
        /// 红包实际到账金额
        /// </summary>
        public string red_envelope_discount_price_real { get; set; }
        /// <summary>
        /// 订单类型：0-普通订单，3-货到付款订单，4-爬虫订单，5-到店自提订单，6-风险测评配货拦截订单
        /// </summary>
        public string order_type { get; set; }
        /// <summary>
        /// 发票抬头
        /// </summary>
        public string invoice_header { get; set; }
        /// <summary>
        /// 发票邮寄介质
        /// </summary>
        public string invoice_medium { get; set; }
        /// <summary>
        /// 发票内容
        /// </summary>
        public string invoice_contents { get; set; }
        /// <summary>
        /// 除去运费和优惠后的商品总金额
        /// </summary>
        public string total_products_price { get; set; }
        /// <summary>
        /// 订单商品信息
        /// </summary>
        public System.Collections.Generic.List<JuMeiOrderGoodsInfo> orderGoods { get; set; }

        /// <summary>
        /// 订单优惠信息
        /// </summary>
        public System.Collections.Generic.List<JuMeiOrderPromotionInfo> orderPromotion { get; set; }
        /// <summary>
        /// 渠道优惠金额
        /// </summary>
        public string partner_promo_card_discount_price { get; set; }
        /// <summary>
        /// 是否开发票
        /// </summary>
        public string need_invoice { get; set; }
        /// <summary>
        /// 收货地址ID
        /// </summary>
        public string address_id { get; set; }
        /// <summary>
        /// 收货人姓名
        /// </summary>
        public string receiver_name { get; set; }
        /// <summary>
        /// 收货人地址
        /// </summary>
        public string address { get; set; }
        /// <summary>
        /// 收货人地区代码
        /// </summary>
        public string district_code { get; set; }
        /// <summary>
        /// 客户邮编
        /// </summary>
        public string postalcode { get; set; }
        /// <summary>
        /// 客户手机号(由于数据库未设置非空,有些订单收货人手机可能信息会缺失，建议改用phone)
        /// </summary>
        public string hp { get; set; }
        /// <summary>
        /// 客户电话号码（电话号码）
        /// </summary>
        public string phone { get; set; }
        /// <summary>
        /// 客户邮件
        /// </summary>
        public string email { get; set; }

    }
}
