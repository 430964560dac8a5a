using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class OrderListData
    {
        public List<OrderModel> orderList { get; set; }
        public bool hasNext { get; set; }
    }
}
