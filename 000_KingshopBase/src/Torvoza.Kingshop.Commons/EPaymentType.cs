namespace Torvoza.Kingshop.Commons
{
    public enum EPaymentType
    {
        阿里货到付款 = 1,
        支付宝 = 2
    }
}
