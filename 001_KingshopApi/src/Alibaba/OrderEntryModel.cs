using System;
namespace Kingshop.Api.Alibaba
{
    /// <summary>
    ///OrderEntryModel 的摘要说明
    /// </summary>
    [Serializable()]
    public class OrderEntryModel
    {
        /// <summary>
        /// 货品子Id
        /// </summary>
        public long SubItemID { get; set; }

        /// <summary>
        /// 商品名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 商家编码
        /// </summary>
        public string CargoNumber { get; set; }

        /// <summary>
        /// 商品ID
        /// </summary>
        public string ProductID { get; set; }

        /// <summary>
        /// 已经请求的采购数量
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// 商品数量单位
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 商品价格
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// 价格
        /// </summary>
        public decimal DiscountPrice { get; set; }
       
        /// <summary>
        /// 付款总额
        /// </summary>
        public decimal ItemAmount { get; set; }

        /// <summary>
        /// 订单减免金额
        /// </summary>
        public string EntryDiscount { get; set; }
        /// <summary>
        /// 交易的订单明细状态
        /// WAIT_BUYER_PAY：等待买家付款
        /// WAIT_SELLER_SEND_GOODS：等待卖家发货
        /// WAIT_SELLER_CHECK_REMARK：等待匹配备注信息
        /// WAIT_SIGN_CUSTOMS_CERTIFICATION：等待签署出口报关委托协议
        /// WAIT_BUYER_SIGN：物流单已通知，等待买家签收
        /// TRADE_SUCCESS：交易成功（看物流状态，如果状态未发货，则该状态视为暂停交易，否则交易完成）
        /// TRADE_CLOSED：交易关闭
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// 该订单明细的退款状态
        /// PART_ENTRY：部分退款
        /// WAIT_SELLER_AGREE：退款协议等待卖家确认中
        /// WAIT_BUYER_RETURN_GOODS：退款协议达成,等待买家退货
        /// WAIT_SELLER_CONFIRM_GOODS：买家已退货,等待卖家确认收货
        /// SELLER_REFUSE_REFUND：卖家拒绝退款,小二已经介入处理
        /// WAIT_BUYER_MODIFY：等待买家修改退货申请
        /// SUCCESS：退款线上支付订单退款成功
        /// CLOSED：退款交易关闭
        /// TEMP:线下交易订单退款，MW团队在处理
        /// </summary>
        public string RefundStatus { get; set; }
        /// <summary>
        /// 返回退款交易号
        /// </summary>
        public string RefundId { get; set; }
        /// <summary>
        /// 商品skuID
        /// </summary>
        public string SpecId { get; set; }

        /// <summary>
        /// 买家是否已经评价
        /// True ：已经评价
        ///False ：未评价
        /// </summary>
        public bool BuyerRateStatus { get; set; }
        /// <summary>
        /// 订单完交易关闭的原因
        /// </summary>
        public string CloseReason { get; set; }

        /// <summary>
        /// 创建时间 yyyyMMddHHmmssSSS+0800，如20120501130422763
        /// </summary>
        public string GmtCreate { get; set; }
        /// <summary>
        /// 最后修改时间 yyyyMMddHHmmssSSS+0800，如20120501130422763
        /// </summary>
        public string GmtModified { get; set; }
        /// <summary>
        /// 交易完成时间 yyyyMMddHHmmssSSS+0800，如20120501130422763
        /// </summary>
        public string GmtCompleted { get; set; }
        /// <summary>
        /// 获取商品是否已发货表明，非0表示为订单发货
        /// 0-未发货
        ///1-已发货
        /// </summary>
        public int LogisticsStatus { get; set; }
    }
}
