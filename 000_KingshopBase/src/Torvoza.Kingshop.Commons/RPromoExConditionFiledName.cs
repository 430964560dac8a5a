namespace Torvoza.Kingshop.Commons
{
    public static class RPromoExConditionFiledName
    {
        public const string NoBarcodeContition = "NoBarcodeContition";
    }
}
