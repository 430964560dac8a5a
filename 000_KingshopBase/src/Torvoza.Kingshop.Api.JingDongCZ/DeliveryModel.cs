using System;

namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class DeliveryModel
    {
        public long customOrderId { get; set; }
        public DateTime estimateDate { get; set; }
        public string shipNo { get; set; }
        public int carrierId { get; set; }
        public string carrierBusinessName { get; set; }
    }
}
