using System.Data;
using Torvoza.Core;

namespace Kingshop.Dal.Interface
{
    public interface IAutoPostSorting2
    {
        ResultDataTable AutoSortingRetailOrder2(DataTable dtRetailOrderID, string userNo);
    }
}
