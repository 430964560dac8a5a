// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class DealerOrderDetail
    {
        public long DealerDetailId { get; set; }

        public string SkuNumber { get; set; }

        public long Quantity { get; set; }
    }
}
