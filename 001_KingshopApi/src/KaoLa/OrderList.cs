using System.Collections.Generic;
namespace Kingshop.Api.KaoLa
{
    /// <summary>
    /// Search replies fill orders; single-order replies fill order.
    /// </summary>
    public class OrderList
    {
        /// <summary>
        /// 订单信息
        /// </summary>
        public List<Order> orders { get; set; }

        /// <summary>
        /// 订单信息
        /// </summary>
        public Order order { get; set; }



    }
}
