namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class StockInfo1ResulModel
    {
        public long sku { get; set; }
        public long storeId { get; set; }
        public int availableStockNum { get; set; }
    }
}
