using System;
using System.Collections.Generic;

namespace Kingshop.Api.Mogujie
{
    /// <summary>
    /// 交易订单信息
    /// </summary>
    [Serializable]
    public class MogujieOrderInfo
    {

        //买家支付宝账户ID
        public string buyerAccountId { get; set; }

        //买家昵称
        public string buyerName { get; set; }

        //买家会员ID
        public string buyerUserId { get; set; }

        //订单创建时间
        public string createdStr { get; set; }

        //是否评价
        public string isRate { get; set; }

        //买家留言
        public string buyerComment { get; set; }

        //卖家留言
        public string sellerComment { get; set; }

        //交易子订单信息
        public List<MogujieItemDetailInfo> itemOrderInfos { get; set; }

        //收货人信息
        public MogujieConsigneeInfo consigneeInfo { get; set; }

        //订单优惠信息
        public List<MogujiePromotion> promotionInfo { get; set; }

        //商品总数 - 所有子单中包含的商品总数
        public int number { get; set; }

        //订单状态
        public string orderStatus { get; set; }

        //订单标签 - 用;分隔
        public string orderTags { get; set; }

        //实付单号
        public string payOrderId { get; set; }

        //付款时间
        public string payTimeStr { get; set; }

        //平台优惠总金额
        public string platformPromotionAmount { get; set; }

        //订单总金额
        public string promotionAmount { get; set; }

        //签收时间
        public string receiveTimeStr { get; set; }

        //卖家账户ID
        public string sellerAccountId { get; set; }

        //卖家名称
        public string sellerName { get; set; }

        //卖家 ID
        public string sellerUserId { get; set; }

        //总运费
        public string shipExpense { get; set; }

        //物流ID
        public string shipExpressId { get; set; }

        //物流公司
        public string shipExpressName { get; set; }

        //发货时间
        public string shipTimeStr { get; set; }

        //物流方式
        public string shipType { get; set; }

        //交易主订单号
        public string shopOrderId { get; set; }

        //订单最终支付金额
        public string shopOrderPrice { get; set; }

        //订单类型
        public string shopOrderType { get; set; }

        //店铺促销优惠总金额
        public string shopPromotionAmount { get; set; }

        //分阶段付款状态
        public string stageStatus { get; set; }

    }
}
