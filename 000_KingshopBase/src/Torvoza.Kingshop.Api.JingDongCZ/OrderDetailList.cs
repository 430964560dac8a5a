namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class OrderDetailList
    {
        public string sku { get; set; }
        public string wareName { get; set; }
        public int wareNum { get; set; }
        public decimal jdPrice { get; set; }
        public decimal discount { get; set; }
        public long roId { get; set; }
    }
}
