namespace Kingshop.Api.Taobao
{
    // A dealer order as the RDS returns it (fenxiao_dealer_requisitionorder_query_response); names follow the JSON.
    public class dealer_order
    {
        public long dealer_order_id { get; set; }
        public string supplier_nick { get; set; }
        public string applier_nick { get; set; }
        public string BuyerOpenUid { get; set; }
        public string alipay_no { get; set; }
        public string total_price { get; set; }
        public string order_status { get; set; }
        public string supplier_memo { get; set; }
        public long supplier_memo_flag { get; set; }
        public string logistics_fee { get; set; }
        public receiver receiver { get; set; }
        public string pay_time { get; set; }
        public string applied_time { get; set; }
        public string modified_time { get; set; }
        public string OAID { get; set; }
        public dealer_order_details dealer_order_details { get; set; }
    }
}
