namespace Kingshop.Safe.Api.TaoBao
{
    public class orderSensitiveInfo
    {
        public string OrderNo { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverPhone { get; set; }
        public string BuyerNick { get; set; }
        public string BuyerAlipayNo { get; set; }
        public string BuyerEmail { get; set; }
        public string KeyWordByText { get; set; }
        public string KeyWordByPhone { get; set; }
    }
}
