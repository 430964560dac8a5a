namespace Torvoza.Kingshop.Commons
{
    public enum EPromoGivenType
    {
        Once
    }
}
