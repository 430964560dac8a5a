using System.Data;

namespace Kingshop.Dal.Interface
{
    public interface IAutoPostSortingQuery
    {
        DataTable GetAutoPostRetailOrder();
    }
}
