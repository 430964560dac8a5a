using System.Data.Common;
using DatabaseExtend;

namespace Kingshop.Dal.Interface
{
    public interface ICustomerSortingBefore
    {
        string CustomerSortingBefore(Database db, DbConnection conn, DbTransaction trans, string retailOrderID);
    }
}
