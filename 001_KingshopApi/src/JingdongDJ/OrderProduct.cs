using System;

namespace Kingshop.Api.JingdongDJ
{
    /// <summary>
    /// Serializable order line. Price, count and the gift flag are strings, so totals need parsing,
    /// and a gift line still counts as a line here.
    /// </summary>
    [Serializable]
    public class OrderProduct
    {
        /// <summary>
        /// * 订单号
        /// </summary>        
        public string orderId { get; set; }

        /// <summary>
        /// * 京东商品对应的skuId
        /// </summary>
        public string skuId { get; set; }

        /// <summary>
        /// * 商品名称
        /// </summary>        
        public string skuName { get; set; }

        /// <summary>
        /// 商家内部商品编号（兼容字段：skuIdIsv）
        /// </summary>
        public string skuIdIsv { get; set; }

        /// <summary>
        /// SPUID
        /// </summary>        
        public string skuSpuId { get; set; }

        /// <summary>
        /// 商品单价（基准价格）
        /// </summary>        
        public string skuJdPrice { get; set; }

        /// <summary>
        /// * 商品数量
        /// </summary>
        public string skuCount { get; set; }

        /// <summary>
        /// 是否赠品 “0”:否 “1“：是
        /// </summary>        
        public string isGift { get; set; }

        /// <summary>
        /// 货号
        /// </summary>
        public string upcCode { get; set; }

        /// <summary>
        /// 促销ID
        /// </summary>
        public string promotionId { get; set; }

        /// <summary>
        /// 促销类型
        /// </summary>
        public string promotionType { get; set; }
    }
}
