// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class Order
    {
        public long Oid { get; set; }

        public string Status { get; set; }

        public string DivideOrderFee { get; set; }

        public string TotalFee { get; set; }

        public string ExpandCardExpandPriceUsedSuborder { get; set; }

        public long Num { get; set; }

        public string Title { get; set; }

        public string SkuId { get; set; }

        public string OuterIid { get; set; }

        public long NumIid { get; set; }

        public string OuterSkuId { get; set; }

        public string SkuPropertiesName { get; set; }

        public long RefundId { get; set; }

        public string RefundStatus { get; set; }
    }
}
