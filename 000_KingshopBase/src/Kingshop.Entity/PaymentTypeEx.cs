namespace Kingshop.Entity
{
    public enum PaymentTypeEx
    {
        OnlineBanking = 2
    }
}
