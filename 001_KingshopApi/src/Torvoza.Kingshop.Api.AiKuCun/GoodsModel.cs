namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class GoodsModel
    {
        public string skuOrderNo { get; set; }
        public string skuNum { get; set; }
        public string goodsNo { get; set; }
        public string goodsNum { get; set; }
        public string realPayAmount { get; set; }
        public string goodsName { get; set; }
        public string brandId { get; set; }
        public string brandName { get; set; }
        public string itemCode { get; set; }
        public string barcode { get; set; }
        public string skuId { get; set; }
    }
}
