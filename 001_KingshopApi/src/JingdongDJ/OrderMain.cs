using System;
using System.Collections.Generic;

namespace Kingshop.Api.JingdongDJ
{
    /// <summary>
    /// Serializable order header as received, with every amount, code and time kept as a string.
    /// Callers parse money and status values themselves and must cope with null or empty text.
    /// </summary>
    [Serializable]
    public class OrderMain
    {

        /// <summary>
        /// * 订单编号
        /// </summary>
        public string orderId { get; set; }

        /// <summary>
        /// * 订单状态 
        /// 详见表2:订单状态(orderStatus)对照表：
        /// </summary>
        public string orderStatus { get; set; }

        /// <summary>
        /// * 下单时间
        /// </summary>
        public string orderStartTime { get; set; }

        /// <summary>
        /// 履单时间
        /// </summary>
        public string orderPurchaseTime { get; set; }

        /// <summary>
        /// * 售后类型  
        /// 详见表7:售后类型
        /// </summary>
        public string orderAgingType { get; set; }

        /// <summary>
        /// 订单取消原因
        /// </summary>
        public string orderCancelRemark { get; set; }

        /// <summary>
        /// 分销商标识 非分销商传空
        /// </summary>
        public string orgCode { get; set; }

        /// <summary>
        /// * 卖家号
        /// </summary>
        public string popVenderId { get; set; }

        /// <summary>
        /// * 买家账号 string as email
        /// </summary>
        public string buyerPin { get; set; }

        /// <summary>
        /// * 买家昵称
        /// </summary>
        public string buyerNickName { get; set; }

        /// <summary>
        /// * 收件人姓名 string(64) 脱敏处理
        /// </summary>
        public string buyerFullName { get; set; }

        /// <summary>
        /// * 收件人地址 string(1024) 脱敏处理
        /// </summary>
        public string buyerFullAddress { get; set; }

        /// <summary>
        /// 收件人电话（兼容） string(32) 脱敏处理
        /// </summary>
        public string buyerTelephone { get; set; }

        /// <summary>
        /// 收件人手机 string(32) 脱敏处理
        /// </summary>
        public string buyerMobile { get; set; }

        /// <summary>
        /// 配送商编号
        /// </summary>
        public string produceStationNo { get; set; }

        /// <summary>
        /// 配送商名称
        /// </summary>
        public string produceStationName { get; set; }

        /// <summary>
        /// 配送商名称（兼容）
        /// </summary>
        public string produceStationNoIsv { get; set; }

        /// <summary>
        /// 提货网点编号
        /// </summary>
        public string deliveryStationNo { get; set; }

        /// <summary>
        /// * 提货网点名称
        /// </summary>
        public string deliveryStationName { get; set; }

        /// <summary>
        /// * 京东配送的承运商编码
        /// string(32)
        /// 0代表自有
        /// </summary>
        public string deliveryCarrierNo { get; set; }

        /// <summary>
        /// * 京东配送的承运商名称
        /// sting(32)
        /// 自有
        /// </summary>
        public string deliveryCarrierName { get; set; }

        /// <summary>
        /// 运单号
        /// sting(32)
        /// </summary>
        public string deliveryBillNo { get; set; }

        /// <summary>
        /// * 支付方式
        /// long
        /// 1.货到付款,2.邮局汇款,4.在线支付,5.公司转账,6.银行转账,7.网银钱包
        /// </summary>
        public string orderPayType { get; set; }

        /// <summary>
        /// * 商品总额（au）
        /// string
        /// 商品总额(含基准价格)，本字段的商品总额不包含运费，且本字段没有包含京豆、京券、余额、E卡、支付立减、优惠活动优惠掉的金额，也没有扣除售后退款金额
        /// </summary>
        public string orderTotalMoney { get; set; }

        /// <summary>
        /// * 优惠通用总金额（达收，购优惠，赠品优惠，满免运费）
        /// string
        /// 券后订单商品总额优惠金额（ee）
        /// </summary>
        public string orderDiscountMoney { get; set; }

        /// <summary>
        /// * 订单总运费
        /// string
        /// 订单总运费(包含总额运费及基准运费)，不包含进行满免运费规则中减免的运费
        /// </summary>
        public string orderFreightMoney { get; set; }

        /// <summary>
        /// * 用户实付金额
        /// string
        /// 京东实际扣除的费用：商品应付总额+总运费-优惠金额+商家小费（图书定制费用）
        /// </summary>
        public string orderBuyerPayableMoney { get; set; }

        /// <summary>
        /// 商家承担金额
        /// string(20)
        /// 商家承担金额
        /// </summary>
        public string orderVenderChargeMoney { get; set; }

        /// <summary>
        /// 包装金额
        /// string(20)
        /// 包装价格
        /// </summary>
        public string packagingMoney { get; set; }

        /// <summary>
        /// 余额支付
        /// string(20)
        /// 买家余额使用的大小
        /// </summary>
        public string orderBalanceUsed { get; set; }

        /// <summary>
        /// 是否开具发票
        /// sring(2)
        /// 是否开具发票 0-不开发票, 1-开发票
        /// </summary>
        public string orderInvoiceOpenMark { get; set; }

        /// <summary>
        /// * 收件省 省必须对应市、县、镇
        /// </summary>
        public string buyerProvinceName { get; set; }

        /// <summary>
        /// * 收件市 市必须对应县、镇
        /// </summary>
        public string buyerCityName { get; set; }

        /// <summary>
        /// * 收件县 县必须对应镇
        /// </summary>
        public string buyerCountryName { get; set; }

        /// <summary>
        /// 收件镇
        /// </summary>
        public string buyerTownName { get; set; }

        /// <summary>
        /// * 发票类型 1.纸质发票,2.电子发票
        /// </summary>
        public string orderInvoiceType { get; set; }

        /// <summary>
        /// * 发票抬头
        /// </summary>
        public string orderInvoiceTitle { get; set; }

        /// <summary>
        /// * 发票内容
        /// </summary>
        public string orderInvoiceContent { get; set; }

        /// <summary>
        /// 买家备注
        /// </summary>
        public string orderBuyerRemark { get; set; }

        /// <summary>
        /// 商家备注
        /// </summary>
        public string orderVenderRemark { get; set; }

        /// <summary>
        /// 配送备注
        /// </summary>
        public string orderDeliveryRemark { get; set; }

        /// <summary>
        /// 客服备注
        /// </summary>
        public string orderCustomerServiceRemark { get; set; }

        /// <summary>
        /// Holds the same address, invoice and remark fields that also appear flat on this class.
        /// Nothing shown keeps the two copies in step, so either may be null or differ.
        /// </summary>
        public OrderExtend orderExtend { get; set; }

        /// <summary>
        /// 商品
        /// </summary>
        public List<OrderProduct> OrderProduct { get; set; }

        /// <summary>
        /// 订单优惠
        /// </summary>
        public List<OrderDiscount> OrderDiscount { get; set; }

        /// <summary>
        /// 优惠通用名称
        /// </summary>
        public List<Discountlist> DiscountList { get; set; }
    }
}
