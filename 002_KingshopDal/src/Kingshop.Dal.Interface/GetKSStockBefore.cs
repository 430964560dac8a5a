using System.Data;

namespace Kingshop.Dal.Interface
{
    public interface GetKSStockBefore
    {
        DataTable GetKSStockBefore(string ksCustomer_ID, DataTable dtBarCode);
    }
}
