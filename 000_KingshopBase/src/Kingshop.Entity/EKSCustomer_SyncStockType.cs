namespace Kingshop.Entity
{
    public enum EKSCustomer_SyncStockType
    {
        OMSWarehouseOccuptyScale = 1,
        OMSWarehouseUsableStockScale
    }
}
