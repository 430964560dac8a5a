using System;

namespace Kingshop.Entity
{
    public class KS2_StockLog
    {
        public string KSCustomer_ID { get; set; }
        public string Barcode { get; set; }
        public string WebGoods_No { get; set; }
        public string WebGoods_Name { get; set; }
        public DateTime? LastUpdateTime { get; set; }
        public int OnlineQuantity { get; set; }
        public int UpdateQuantity { get; set; }
        public bool IsSuccess { get; set; }
        public string FailMessage { get; set; }
        public string SyncType { get; set; }
    }
}
