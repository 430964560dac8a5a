namespace Torvoza.Kingshop.Commons
{
    public enum EPromoType
    {
        Price,
        Quantity
    }
}
