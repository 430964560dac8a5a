namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class OrderCancelDetailModel
    {
        public string skuId { get; set; }
        public int commodityNum { get; set; }
    }
}
