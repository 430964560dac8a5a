// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class Sku
    {
        public long SkuId { get; set; }

        public long Quantity { get; set; }

        public string OuterId { get; set; }

        public string Price { get; set; }

        public string Properties { get; set; }
    }
}
