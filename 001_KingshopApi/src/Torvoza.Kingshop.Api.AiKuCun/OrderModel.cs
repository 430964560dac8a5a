using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class OrderModel
    {
        public string orderNo { get; set; }
        public string adOrderId { get; set; }
        public string status { get; set; }
        public string createTime { get; set; }
        public string paymentTime { get; set; }
        public string realPayAmount { get; set; }
        public string buyerId { get; set; }
        public string oaid { get; set; }
        public string activityId { get; set; }
        public ConsigneeInfo consigneeInfo { get; set; }
        public ReceiverInfo receiverInfo { get; set; }
        public List<GoodsModel> goodsList { get; set; }
    }
}
