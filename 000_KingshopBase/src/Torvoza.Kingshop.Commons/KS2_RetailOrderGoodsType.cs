namespace Torvoza.Kingshop.Commons
{
    public enum KS2_RetailOrderGoodsType
    {
        Normal
    }
}
