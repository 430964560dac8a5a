namespace Torvoza.Kingshop.Commons
{
    public enum OrderStatus
    {
        Cancle = 9
    }
}
