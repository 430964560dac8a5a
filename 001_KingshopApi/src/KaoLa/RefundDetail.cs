using System.Collections.Generic;

namespace Kingshop.Api.KaoLa
{
    /// <summary>
    /// Bound from refundDetailInfoDTO of kaola.refund.get.
    /// </summary>
    public class RefundDetail
    {
        /// <summary>
        /// 退款id
        /// </summary>
        public string refund_id { get; set; }

        /// <summary>
        /// 物流公司名称
        /// </summary>
        public string express_company_name { get; set; }
        /// <summary>
        /// Return waybill number for returned goods.
        /// </summary>
        public string express_no { get; set; }

        /// <summary>
        /// 退款描述
        /// </summary>
        public string refund_desc { get; set; }

        /// <summary>
        /// 退款费用
        /// </summary>
        public decimal refund_fee { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string user_name { get; set; }

        /// <summary>
        /// 帐号
        /// </summary>
        public string user_account { get; set; }

        /// <summary>
        /// 退款商品
        /// </summary>
        public List<RefundSku> refund_skus { get; set; }
    }
}
