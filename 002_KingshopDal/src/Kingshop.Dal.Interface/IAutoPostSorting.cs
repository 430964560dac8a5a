using System.Data;

namespace Kingshop.Dal.Interface
{
    public interface IAutoPostSorting
    {
        DataTable AutoSortingRetailOrder(DataTable dtRetailOrderID, string userNo);
    }
}
