using System;

namespace Kingshop.Entity
{
    public class KS2_GoodsDownloadLog
    {
        public string GUID { get; set; }
        public string KSCustomer_ID { get; set; }
        public string DownloadType { get; set; }
        public DateTime TimeStartDownload { get; set; }
        public DateTime TimeEndDownload { get; set; }
        public int GoodsTotal { get; set; }
        public bool IsDownloadSucceed { get; set; }
        public string Msg { get; set; }
    }
}
