namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class Brands
    {
        public long id { get; set; }
    }
}
