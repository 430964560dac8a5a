namespace Torvoza.Kingshop.Commons
{
    public enum EPromoLoopCalculate
    {
        Given
    }
}
