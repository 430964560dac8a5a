namespace Kingshop.Api.WeixinVideoShop
{
    public class AddressInfo
    {
        public string user_name { get; set; }
        public string postal_code { get; set; }
        public string province_name { get; set; }
        public string city_name { get; set; }
        public string county_name { get; set; }
        public string detail_info { get; set; }
        public string national_code { get; set; }
        public string tel_number { get; set; }
        public string house_number { get; set; }
        public string virtual_order_tel_number { get; set; }
        public TelNumberExtInfo tel_number_ext_info { get; set; }
        public int use_tel_number { get; set; }
        public string hash_code { get; set; }
    }
}
