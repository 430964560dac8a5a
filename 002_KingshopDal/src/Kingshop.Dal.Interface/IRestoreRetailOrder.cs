namespace Kingshop.Dal.Interface
{
    public interface IRestoreRetailOrder
    {
        string RestoreRetailOrder(string RetailOrderID, string UserNo);
    }
}
