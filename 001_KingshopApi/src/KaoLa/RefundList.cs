/*
 * Binds one refund search page; refunds holds its entries.
 */
using System.Collections.Generic;

namespace Kingshop.Api.KaoLa
{
    public class RefundList
    {
        /// <summary>
        /// 退款信息
        /// </summary>
        public List<Refund> refunds { get; set; }
    }
}
