namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class GoodsResultModel
    {
        public string ware_id { get; set; }
        public int sale_state { get; set; }
    }
}
