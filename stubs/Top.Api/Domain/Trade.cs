// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
using System.Collections.Generic;

namespace Top.Api.Domain
{
    public class Trade
    {
        public long Tid { get; set; }

        public string BuyerMessage { get; set; }

        public string BuyerNick { get; set; }

        public string BuyerOpenUid { get; set; }

        public string AlipayNo { get; set; }

        public string Payment { get; set; }

        public string ExpandCardExpandPriceUsed { get; set; }

        public string Type { get; set; }

        public string Status { get; set; }

        public string SellerMemo { get; set; }

        public string Modified { get; set; }

        public string PostFee { get; set; }

        public string BuyerAlipayNo { get; set; }

        public string ReceiverName { get; set; }

        public string ReceiverState { get; set; }

        public string ReceiverCity { get; set; }

        public string ReceiverDistrict { get; set; }

        public string ReceiverTown { get; set; }

        public string ReceiverAddress { get; set; }

        public string ReceiverZip { get; set; }

        public string ReceiverMobile { get; set; }

        public string ReceiverPhone { get; set; }

        public string BuyerEmail { get; set; }

        public string SellerAlipayNo { get; set; }

        public long SellerFlag { get; set; }

        public string InvoiceKind { get; set; }

        public string InvoiceName { get; set; }

        public string InvoiceType { get; set; }

        public string buyerTaxNO { get; set; }

        public string StepTradeStatus { get; set; }

        public string StepPaidFee { get; set; }

        public string Created { get; set; }

        public string EndTime { get; set; }

        public string ConsignTime { get; set; }

        public string PayTime { get; set; }

        public string SendTime { get; set; }

        public string OmnichannelParam { get; set; }

        public string Oaid { get; set; }

        public List<Order> Orders { get; set; }

        public List<PromotionDetail> PromotionDetails { get; set; }
    }
}
