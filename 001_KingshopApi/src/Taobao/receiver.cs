namespace Kingshop.Api.Taobao
{
    public class receiver
    {
        public string name { get; set; }
        public string state { get; set; }
        public string city { get; set; }
        public string district { get; set; }
        public string address { get; set; }
        public string zip { get; set; }
        public string mobile_phone { get; set; }
        public string phone { get; set; }
    }
}
