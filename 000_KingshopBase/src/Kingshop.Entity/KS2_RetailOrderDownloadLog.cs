using System;

namespace Kingshop.Entity
{
    public class KS2_RetailOrderDownloadLog
    {
        public string GUID { get; set; }
        public string KSCustomer_ID { get; set; }
        public DateTime TimeFrom { get; set; }
        public DateTime TimeTo { get; set; }
        public DateTime TimeStartDownload { get; set; }
        public DateTime TimeEndDownload { get; set; }
        public int? OrderTotal { get; set; }
        public int? OrderNewTotal { get; set; }
        public int? OrderOldTotal { get; set; }
        public bool IsDownloadSucceed { get; set; }
        public string Msg { get; set; }
    }
}
