namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class GoodsStockModel
    {
        public long sku { get; set; }
        public long storeId { get; set; }
        public int stockNum { get; set; }
    }
}
