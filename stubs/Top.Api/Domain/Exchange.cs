// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class Exchange
    {
        public long DisputeId { get; set; }

        public long BizOrderId { get; set; }

        public string Status { get; set; }

        public string SellerLogisticNo { get; set; }

        public string SellerLogisticName { get; set; }

        public string SellerNick { get; set; }

        public string Address { get; set; }

        public string AlipayNo { get; set; }

        public string Title { get; set; }

        public string Reason { get; set; }

        public string BoughtSku { get; set; }

        public long Num { get; set; }

        public string Price { get; set; }

        public string ExchangeSku { get; set; }

        public string BuyerLogisticNo { get; set; }

        public string BuyerLogisticName { get; set; }

        public string BuyerNick { get; set; }

        public string BuyerPhone { get; set; }

        public string BuyerName { get; set; }

        public string BuyerAddress { get; set; }

        public string GoodStatus { get; set; }

        public string TimeOut { get; set; }

        public string Created { get; set; }

        public string Modified { get; set; }

        public string Oaid { get; set; }

        public string BuyerOpenUid { get; set; }

        public string Attributes { get; set; }
    }
}
