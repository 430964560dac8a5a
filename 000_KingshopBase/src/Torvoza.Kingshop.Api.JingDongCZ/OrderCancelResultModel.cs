using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class OrderCancelResultModel
    {
        public long id { get; set; }
        public long customOrderId { get; set; }
        public int orderState { get; set; }
        public long roApplyDate { get; set; }
        public long modifiedDate { get; set; }
        public List<OrderCancelDetailModel> orderDetailList { get; set; }
    }
}
