namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class ConsigneeInfo
    {
        public string receiverName { get; set; }
        public string receiverProvince { get; set; }
        public string receiverCity { get; set; }
        public string receiverDistrict { get; set; }
        public string receiverAddress { get; set; }
        public string receiverMobile { get; set; }
    }
}
