using System;

namespace Kingshop.Api.KaoLa
{
    /// <summary>
    /// Bound from refund search pages; refund_create_time must parse as a date or binding throws.
    /// </summary>
    public class Refund
    {
        /// <summary>
        /// 退款单id
        /// </summary>
        public string refund_id { get; set; }
        public decimal refund_fee { get; set; }
        public string refund_postage_bearer { get; set; }
        public DateTime refund_create_time { get; set; }
        public string order_id { get; set; }
        /// <summary>
        /// Nullable because the postage amount may be absent.
        /// </summary>
        public decimal? refund_postage_amount { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string user_name { get; set; }
        /// <summary>
        /// 帐号
        /// </summary>
        public string user_account { get; set; }
        /// <summary>
        /// 退还运费到账状态，“未到账”，"已退回银行账户"，"已退回余额账户"
        /// </summary>
        public string refund_postage_status { get; set; }
        /// <summary>
        /// 退款类型，订单退货：1001，订单退款：1002，部分商品退货：2001，部分商品退款：2002
        /// </summary>
        public int refund_type { get; set; }
        /// <summary>
        /// Buyer's free-text remark.
        /// </summary>
        public string user_comment { get; set; }
        /// <summary>
        /// code=15:退款申请中
        //code=16:商家处理退款申请 
        //code=17:待买家退货
        //code=18:等待商家确认收货
        //code=19:退款中
        //code=22:退款关闭
        // code=23: 退款成功
        /// </summary>
        public int refund_status_detail { get; set; }
        public string refund_reason { get; set; }
    }
}
