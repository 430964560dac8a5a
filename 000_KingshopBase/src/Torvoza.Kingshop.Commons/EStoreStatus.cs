namespace Torvoza.Kingshop.Commons
{
    public enum EStoreStatus
    {
        Enable = 1
    }
}
