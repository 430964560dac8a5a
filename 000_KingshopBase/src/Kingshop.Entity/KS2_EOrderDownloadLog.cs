using System;

namespace Kingshop.Entity
{
    public class KS2_EOrderDownloadLog
    {
        public string EOrderID { get; set; }
        public string KSCustomer_ID { get; set; }
        public DateTime? RetailOrderDate { get; set; }
        public DateTime? Modi_Date { get; set; }
        public string MsgType { get; set; }
        public string Msg { get; set; }
        public DateTime CreatedTime { get; set; }
    }
}
