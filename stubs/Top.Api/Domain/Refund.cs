// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class Refund
    {
        public long RefundId { get; set; }

        public long Tid { get; set; }

        public long Oid { get; set; }

        public string Status { get; set; }

        public string Created { get; set; }

        public string Modified { get; set; }

        public string Sku { get; set; }

        public long NumIid { get; set; }

        public long Num { get; set; }

        public string RefundFee { get; set; }

        public string CompanyName { get; set; }

        public string RefundPhase { get; set; }

        public long RefundVersion { get; set; }

        public string Sid { get; set; }

        public string Reason { get; set; }

        public string Desc { get; set; }

        public string AlipayNo { get; set; }

        public string BuyerNick { get; set; }

        public string BuyerOpenId { get; set; }

        public string SellerNick { get; set; }

        public long CsStatus { get; set; }

        public string GoodReturnTime { get; set; }

        public string GoodStatus { get; set; }

        public bool HasGoodReturn { get; set; }

        public string OrderStatus { get; set; }

        public string Payment { get; set; }

        public string Price { get; set; }

        public string TotalFee { get; set; }

        public string ShippingType { get; set; }
    }
}
