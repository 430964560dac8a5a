using System;

namespace Kingshop.Api.JingdongDJ
{
    /// <summary>
    /// Serializable address, invoice and remark details of one order, keyed by orderId. All values
    /// stay strings as received, so numeric codes such as the invoice type are never parsed here.
    /// </summary>
    [Serializable]
    public class OrderExtend
    {
        /// <summary>
        /// * 订单编号
        /// </summary>
        public string orderId { get; set; }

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
    }
}
