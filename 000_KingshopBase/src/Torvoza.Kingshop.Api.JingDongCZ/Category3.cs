namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class Category3
    {
        public string code { get; set; }
    }
}
