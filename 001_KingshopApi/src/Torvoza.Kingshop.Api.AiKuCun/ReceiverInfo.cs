namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class ReceiverInfo
    {
        public bool encryptFlag { get; set; }
        public string receiverProvince { get; set; }
        public string receiverCity { get; set; }
        public string receiverDistrict { get; set; }
        public string receiverName { get; set; }
        public string receiverNameMask { get; set; }
        public string receiverNameSearchIndex { get; set; }
        public string receiverDetailAddress { get; set; }
        public string receiverDetailAddressMask { get; set; }
        public string receiverDetailAddressSearchIndex { get; set; }
        public string receiverMobile { get; set; }
        public string receiverMobileMask { get; set; }
        public string receiverMobileSearchIndex { get; set; }
    }
}
