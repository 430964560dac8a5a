/*
 * Holds one SKU's key, price and stock; GetOnLineStockBySkuKey reports stock_cansale plus
 * stock_freeze as total stock.
 */
namespace Kingshop.Api.KaoLa
{
    public class SkuBasic
    {
        public string sku_key { get; set; }
        public string id { get; set; }
        public string barcode { get; set; }
        public decimal sale_price { get; set; }
        public string warehouse_id { get; set; }
        public int stock_cansale { get; set; }
        public int stock_freeze { get; set; }
    }
}
