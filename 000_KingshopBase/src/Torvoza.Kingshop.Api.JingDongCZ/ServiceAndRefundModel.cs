namespace Torvoza.Kingshop.Api.JingDongCZ
{
    public class ServiceAndRefundModel
    {
        public int status { get; set; }
    }
}
