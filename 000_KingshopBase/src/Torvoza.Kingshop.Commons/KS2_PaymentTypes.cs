namespace Torvoza.Kingshop.Commons
{
    public enum KS2_PaymentTypes
    {
        COD = 1,
        Available = 2
    }
}
