// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System.Collections.Generic;

namespace Top.Api.Domain
{
    public class PurchaseOrder
    {
        public long Id { get; set; }

        public long TcOrderId { get; set; }

        public string Memo { get; set; }

        public string BuyerNick { get; set; }

        public string DistributorUsername { get; set; }

        public string BuyerOpenUid { get; set; }

        public string AlipayNo { get; set; }

        public long ChannelCode { get; set; }

        public string BuyerPayment { get; set; }

        public string DistributorPayment { get; set; }

        public string Status { get; set; }

        public string SupplierMemo { get; set; }

        public string Modified { get; set; }

        public string PostFee { get; set; }

        public Receiver Receiver { get; set; }

        public string Created { get; set; }

        public string ConsignTime { get; set; }

        public string PayTime { get; set; }

        public List<SubPurchaseOrder> SubPurchaseOrders { get; set; }
    }
}
