// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class FenxiaoSku
    {
        public string OuterId { get; set; }

        public string Name { get; set; }

        public string Properties { get; set; }

        public long Quantity { get; set; }

        public string StandardPrice { get; set; }
    }
}
