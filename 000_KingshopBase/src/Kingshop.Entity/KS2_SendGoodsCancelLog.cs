using System;

namespace Kingshop.Entity
{
    public class KS2_SendGoodsCancelLog
    {
        public string KSCustomer_ID { get; set; }
        public string RetailOrderID { get; set; }
        public string EOrderID { get; set; }
        public string EOrderGoodsID { get; set; }
        public string RefundId { get; set; }
        public string CallStatus { get; set; }
        public int UploadStatus { get; set; }
        public string UploadMsg { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime LastUploadTime { get; set; }
    }
}
