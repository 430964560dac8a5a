// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class SubPurchaseOrder
    {
        public long FenxiaoId { get; set; }

        public string Status { get; set; }

        public string Order200Status { get; set; }

        public string TotalFee { get; set; }

        public long Num { get; set; }

        public string BuyerPayment { get; set; }

        public string Title { get; set; }

        public string SkuOuterId { get; set; }

        public string ItemOuterId { get; set; }

        public string SkuProperties { get; set; }
    }
}
