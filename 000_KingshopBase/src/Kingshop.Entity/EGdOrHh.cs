namespace Kingshop.Entity
{
    public enum EGdOrHh
    {
        GoodReturn = 1
    }
}
