using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.JingDongCZ
{
    // Amounts in cents; times as Unix time stamps.
    public class OrderInfoResultModel
    {
        public long customOrderId { get; set; }
        public string pin { get; set; }
        public int orderState { get; set; }
        public int refundSourceFlag { get; set; }
        public string paymentCategory { get; set; }
        public decimal totalCarriage { get; set; }
        public decimal pay { get; set; }
        public decimal jdPrice { get; set; }
        public long orderCreateDate { get; set; }
        public string orderRemark { get; set; }
        public string memoByVendor { get; set; }
        public string consigneeName { get; set; }
        public string phone { get; set; }
        public string telephone { get; set; }
        public string provinceName { get; set; }
        public string cityName { get; set; }
        public string countyName { get; set; }
        public string townName { get; set; }
        public string address { get; set; }
        public List<OrderDetailList> orderDetailList { get; set; }
    }
}
