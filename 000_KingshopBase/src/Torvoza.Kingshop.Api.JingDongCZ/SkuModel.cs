namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class SkuModel
    {
        public string skuId { get; set; }
        public string itemNum { get; set; }
    }
}
