using System;
using System.Collections.Generic;

namespace Kingshop.Api.Alibaba
{


    /// <summary>
    /// Invoice block of a wholesale-marketplace order, held by OrderModel.OrderInvoice. Id and
    /// OrderId are plain longs, so when the source leaves them out they read as 0, not null.
    /// </summary>
    [global::System.Serializable]
    public class OrderInvoiceModel
    {

        /// <summary>
        /// 属性名：主键，自1688订单（1.5）起，此字段不再返回；可取invoiceId字段；
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 属性名：订单Id，自1688订单（1.5）起，此字段不再返回；可取orderEntryIds字段；
        /// </summary>
        public long OrderId { get; set; }

        /// <summary>
        /// 属性名：公司名称；
        /// </summary>
        public string InvoiceCompanyName { get; set; }

        /// <summary>
        /// 属性名：纳税人识别码；
        /// </summary>
        public string TaxpayerIdentify { get; set; }

        /// <summary>
        /// 属性名：开户行及账号；
        /// </summary>
        public string BankAndAccount { get; set; }
    }

    /// <summary>
    /// Memo record for an order. Both timestamps are kept as strings, so nothing here parses or
    /// checks their format.
    /// </summary>
    [global::System.Serializable]
    public class OrderMemoModel
    {

        /// <summary>
        /// 属性名：主键；
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 属性名：修改时间；
        /// </summary>
        public string GmtModified { get; set; }

        /// <summary>
        /// 属性名：备忘创建时间；
        /// </summary>
        public string GmtCreate { get; set; }

        /// <summary>
        /// 属性名：订单ID即关联orderID,具有唯一性；
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// 属性名：备忘人 memberId；
        /// </summary>
        public string MemberId { get; set; }

        /// <summary>
        /// 属性名：备忘内容；
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 属性名：备忘图标：RemarkType；
        /// </summary>
        public string RemarkIcon { get; set; }
    }

    /// <summary>
    /// Full wholesale-marketplace order. Times stay as strings, amounts are decimal and the COD
    /// fees are long, so anyone mapping this into back-office totals must convert units and
    /// formats.
    /// </summary>
    [global::System.Serializable]
    public class OrderModel
    {

        /// <summary>
        /// 属性名：订单状态；
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// 属性名：修改时间；
        /// </summary>
        public string ModifyTime { get; set; }

        /// <summary>
        /// 属性名：创建时间；
        /// </summary>
        public string CreateTime { get; set; }

        /// <summary>
        /// 属性名：完成时间；
        /// </summary>
        public string CompleteTime { get; set; }

        /// <summary>
        /// 属性名：付款时间；
        /// </summary>
        public string PayTime { get; set; }

        /// <summary>
        /// 属性名：卖家发货时间；
        /// </summary>
        public string AllDeliveredTime { get; set; }

        /// <summary>
        /// 属性名：订单进入终态的时间，交易成功或者评价结束才会有确认收货时间；
        /// </summary>
        public string ConfirmedTime { get; set; }

        /// <summary>
        /// 属性名：退款状态；
        /// </summary>
        public string RefundStatus { get; set; }

        /// <summary>
        /// 属性名：买家评价状态；
        /// </summary>
        public int BuyerRateStatus { get; set; }

        /// <summary>
        /// 属性名：卖家评价状态；
        /// </summary>
        public int SellerRateStatus { get; set; }

        /// <summary>
        /// 属性名：订单级别的商家优惠金额；
        /// </summary>
        public decimal Discount { get; set; }

        /// <summary>
        /// 属性名：买家支付运费；
        /// </summary>
        public decimal ShippingFee { get; set; }

        /// <summary>
        /// 属性名：退款金额(含运费)；
        /// </summary>
        public decimal RefundPayment { get; set; }

        /// <summary>
        /// 属性名：订单中所有商品总金额(不含运费)；
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// 属性名：订单交易关闭原因；
        /// </summary>
        public string CloseReason { get; set; }

        /// <summary>
        /// 属性名：买家备忘；
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 属性名：买家备忘图标；
        /// </summary>
        public string BuyerRemarkIcon { get; set; }

        /// <summary>
        /// 属性名：收货地址邮政编码；
        /// </summary>
        public string Zip { get; set; }

        /// <summary>
        /// 属性名：收货地址手机；
        /// </summary>
        public string Mobile { get; set; }

        /// <summary>
        /// 属性名：收货地址电话；
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// 属性名：收货地址收件人；
        /// </summary>
        public string ContactPerson { get; set; }

        /// <summary>
        /// 属性名：收货地址省；
        /// </summary>
        public string Province { get; set; }

        /// <summary>
        /// 属性名：收货地址市；
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// 属性名：收货地址区；
        /// </summary>
        public string Area { get; set; }

        /// <summary>
        /// 属性名：收货地址详情；
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 属性名：收货地址镇；
        /// </summary>
        public string Town { get; set; }

        /// <summary>
        /// 属性名：支付宝交易号；
        /// </summary>
        public string AlipayTradeId { get; set; }

        /// <summary>
        /// 属性名：卖家公司名称；
        /// </summary>
        public string SellerCompanyName { get; set; }

        /// <summary>
        /// 属性名：卖家EMAIL地址；
        /// </summary>
        public string SellerEmail { get; set; }

        /// <summary>
        /// 属性名：订单明细；
        /// </summary>
        public List<OrderEntryModel> OrderEntries { get; set; }

        /// <summary>
        /// 属性名：子订单明细，当订单产生拆分时，会出现子订单；
        /// </summary>
        public List<LogisticsOrderModel> orderMemoList { get; set; }

        /// <summary>
        /// 属性名：订单发票信息model，是invoice数据描述model；
        /// </summary>
        public OrderInvoiceModel OrderInvoice { get; set; }

        /// <summary>
        /// 属性名：是否支持分阶段打款；
        /// </summary>
        public bool StepPayAll { get; set; }

        /// <summary>
        /// 属性名：支付状态（只支持轻量订单）；
        /// </summary>
        public int PayStatus { get; set; }

        /// <summary>
        /// 属性名：物流状态
        ///
        /// MARK：
        /// PARTIAL_CONSIGNED：部分发货；
        /// CONSIGNED：已发货；
        /// </summary>
        public int LogisticsStatus { get; set; }

        /// <summary>
        /// 属性名：分阶段协议路径，后续跟进补充具体协议内容；
        /// </summary>
        public string StepAgreementPath { get; set; }

        /// <summary>
        /// 属性名：1688货到付款标记位.非：0表示使用visa卡支付；1表示使用支付宝支付；
        /// </summary>
        public int CodStatus { get; set; }

        /// <summary>
        /// 属性名：审核状态，true表示审核通过；
        /// </summary>
        public bool CodAudit { get; set; }

        /// <summary>
        /// 属性名：手续费总额；
        /// </summary>
        public long CodFee { get; set; }

        /// <summary>
        /// 属性名：买家需承担手续费总额；
        /// </summary>
        public long CodBuyerFee { get; set; }

        /// <summary>
        /// 属性名：卖家需承担手续费总额；
        /// </summary>
        public long CodSellerFee { get; set; }

        /// <summary>
        /// 属性名：往下需要显示的手续费总额=非待支付订单手续费总额+待支付订单需要确认的手续费；
        /// </summary>
        public long CodActualFee { get; set; }

        /// <summary>
        /// 属性名：订单的配送确认时间；
        /// </summary>
        public string GmtSign { get; set; }

        /// <summary>
        /// 属性名：总费用额分摊中间变量；
        /// </summary>
        public string CodFeeDividend { get; set; }

        /// <summary>
        /// 属性名：手续费原始值；
        /// </summary>
        public string CodInitFee { get; set; }

        /// <summary>
        /// 属性名：2016.3.14版本开始不再建议使用该字段，取而代之大字段CodInitFee；
        /// </summary>
        public string CodBuyerInitFee { get; set; }

        /// <summary>
        /// 属性名：卖家备忘；
        /// </summary>
        public string SellerMemo { get; set; }

        /// <summary>
        /// 属性名：卖家备忘图标；
        /// </summary>
        public string SellerRemarkIcon { get; set; }

        /// <summary>
        /// 属性名：订单号；
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 属性名：买家数字id；
        /// </summary>
        public string BuyerMemberId { get; set; }

        /// <summary>
        /// 属性名：卖家数字id；
        /// </summary>
        public string SellerMemberId { get; set; }

        /// <summary>
        /// 属性名：卖家userId；
        /// </summary>
        public string SellerUserId { get; set; }

        /// <summary>
        /// 属性名：买家userId；
        /// </summary>
        public string BuyerUserId { get; set; }

        /// <summary>
        /// 属性名：买家支付宝账户(数字id)；
        /// </summary>
        public string BuyerAlipayId { get; set; }

        /// <summary>
        /// 属性名：卖家支付宝账户(数字id)；
        /// </summary>
        public string SellerAlipayId { get; set; }

        /// <summary>
        /// 属性名：卖家旺旺或支付宝账户；
        /// </summary>
        public string SellerLoginId { get; set; }

        /// <summary>
        /// 属性名：买家旺旺或支付宝账户；
        /// </summary>
        public string BuyerLoginId { get; set; }

        /// <summary>
        /// 属性名：订单类型；
        /// </summary>
        public string TradeType { get; set; }

        /// <summary>
        /// 属性名：caid；
        /// </summary>
        public string CAID { get; set; }

        /// <summary>
        /// 属性名：买家openUid；
        /// </summary>
        public string BuyerOpenUid { get; set; }
    }

    /// <summary>
    /// One property pair of an ordered product. PropId is an int while PropValueId is a string, so
    /// the two ids cannot be compared or joined directly.
    /// </summary>
    [global::System.Serializable]
    public class ProductFeatureInfo
    {

        /// <summary>
        /// 属性名：属性ID；
        /// </summary>
        public int PropId { get; set; }

        /// <summary>
        /// 属性名：属性名称；
        /// </summary>
        public string PropName { get; set; }

        /// <summary>
        /// 属性名：属性值Id；
        /// </summary>
        public string PropValueId { get; set; }

        /// <summary>
        /// 属性名：属性值；
        /// </summary>
        public string PropValue { get; set; }
    }

    /// <summary>
    /// Promotion snapshot attached to an order. The fee and point members are long and DiscountFee
    /// may be negative, so sums over snapshots must allow for values that lower the total.
    /// </summary>
    [global::System.Serializable]
    public class PromotionSnapModel
    {

        /// <summary>
        /// 属性名：活动主键ID
        ///类型：String；
        /// </summary>
        public string OutId { get; set; }

        /// <summary>
        /// 属性名：活动名称
        ///类型：String；
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 属性名：活动描述
        ///类型：String；
        /// </summary>
        public string Desc { get; set; }

        /// <summary>
        /// 属性名：折扣金额
        ///金额支持负数
        ///类型：Long；
        /// </summary>
        public long DiscountFee { get; set; }

        /// <summary>
        /// 属性名：是否包邮
        ///类型：boolean；
        /// </summary>
        public bool IsFreePostage { get; set; }

        /// <summary>
        /// 属性名：折扣邮费
        ///类型：Long；
        /// </summary>
        public long DiscountPostFee { get; set; }

        /// <summary>
        /// 属性名：活动描述
        ///类型：String；
        /// </summary>
        public string Display { get; set; }

        /// <summary>
        /// 属性名：积分
        ///类型：Long；
        /// </summary>
        public long Point { get; set; }

        /// <summary>
        /// 属性名：id明细
        ///类型：String；
        /// </summary>
        public string IdValue { get; set; }

        /// <summary>
        /// 属性名：活动实例ID
        ///类型：String；
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// 属性名：活动ID
        ///类型：String；
        /// </summary>
        public string ActivityId { get; set; }

        /// <summary>
        /// 属性名：营销活动类型
        ///DISCOUNT  限时限量
        ///BUY_MORE_SAVE_MORE 满就送
        ///DISCOUNT_PROMOTION 单品促销
        ///FIRST_BUYER 新客有礼
        ///类型：String；
        /// </summary>
        public string PromotionType { get; set; }

        /// <summary>
        /// 属性名：是否一次性
        ///类型：boolean；
        /// </summary>
        public bool IsOnceTime { get; set; }

        /// <summary>
        /// 属性名：信息特征，或者说是营销活动大搜需要的字段
        ///类型：String；
        /// </summary>
        public string Feature { get; set; }

        /// <summary>
        /// 属性名：父活动的targetParameter
        ///类型：String；
        /// </summary>
        public string ParentTargetParameter { get; set; }

        /// <summary>
        /// 属性名：父活动的operationParameter
        ///类型：String；
        /// </summary>
        public string parentOperationParameter { get; set; }

        /// <summary>
        /// 属性名：营销活动工具代码；
        ///类型：String；
        /// </summary>
        public string ToolsCode { get; set; }

        /// <summary>
        /// 属性名：营销活动工具ID；
        ///类型：String；
        /// </summary>
        public string ToolsId { get; set; }

        /// <summary>
        /// 属性名：营销活动开始时间；
        ///类型：String；
        /// </summary>
        public string StartTime { get; set; }

        /// <summary>
        /// 属性名：营销活动结束时间；
        ///类型：String；
        /// </summary>
        public string EndTime { get; set; }

        /// <summary>
        /// 属性名：营销活动状态；0-失效；1-生效；
        ///类型：int；
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// 属性名：活动创建人ID；
        ///类型：long；
        /// </summary>
        public long ShopId { get; set; }

        /// <summary>
        /// 属性名：活动备注；
        ///类型：String；
        /// </summary>
        public string Memo { get; set; }

        /// <summary>
        /// 属性名：扩展存储；
        ///类型：int；
        /// </summary>
        public int Options { get; set; }

        /// <summary>
        /// 属性名：活动信息的集合；
        ///类型：List<String>；
        /// </summary>
        public List<string> OutIds { get; set; }

        /// <summary>
        /// 属性名：活动层级；
        ///类型：int；
        /// </summary>
        public int PromotionLevel { get; set; }

        /// <summary>
        /// 属性名：instanceSetFlag，是否为活动子集；
        ///类型：boolean；
        /// </summary>
        public bool InstanceSetFlag { get; set; }

        /// <summary>
        /// 属性名：multipleFlag，是否拥有 多个需要累加等级金额；
        ///类型：boolean；
        /// </summary>
        public bool MultipleFlag { get; set; }

        /// <summary>
        /// 属性名：num，根据multipleFlag的值判定含义；
        ///类型：int；
        /// </summary>
        public int Num { get; set; }

        /// <summary>
        /// 属性名：创建人userId-2014.11.20启用；
        ///类型：String；
        /// </summary>
        public string CreaterId { get; set; }

    }

    /// <summary>
    /// Wrapper holding a product's spec list. SpecItems may be null when the source sends none.
    /// </summary>
    [global::System.Serializable]
    public class SpecInfoModel
    {

        /// <summary>
        /// 属性名：名称；
        /// </summary>
        public List<SpecItem> SpecItems { get; set; }

    }

    /// <summary>
    /// One name/value/unit spec entry. Unit may be null or empty for unitless specs.
    /// </summary>
    public class SpecItem
    {
        /// <summary>
        /// 属性名：规格名称；
        /// </summary>
        public string SpecName { get; set; }

        /// <summary>
        /// 属性名：规格值；
        /// </summary>
        public string SpecValue { get; set; }
        /// <summary>
        /// 属性名：规格单位；
        /// </summary>
        public string Unit { get; set; }
    }
}
