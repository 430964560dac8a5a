// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class FenxiaoRefundDetail
    {
        public string RefundFee { get; set; }

        public string RefundCreateTime { get; set; }

        public string RefundReason { get; set; }

        public bool IsReturnGoods { get; set; }

        public long RefundStatus { get; set; }
    }
}
