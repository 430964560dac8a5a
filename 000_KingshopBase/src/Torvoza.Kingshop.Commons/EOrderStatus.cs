namespace Torvoza.Kingshop.Commons
{
    public enum EOrderStatus
    {
        已支付 = 3
    }
}
