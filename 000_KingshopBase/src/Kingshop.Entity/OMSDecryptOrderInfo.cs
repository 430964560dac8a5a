namespace Kingshop.Entity
{
    public class OMSDecryptOrderInfo
    {
        public string EorderId { get; set; }
        public string name { get; set; }
        public string detailAddress { get; set; }
        public string mobile { get; set; }
    }
}
