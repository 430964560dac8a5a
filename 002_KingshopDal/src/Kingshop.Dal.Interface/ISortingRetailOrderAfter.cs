using System.Data;
using System.Data.Common;
using DatabaseExtend;

namespace Kingshop.Dal.Interface
{
    public interface ISortingRetailOrderAfter
    {
        void SortingRetailOrderAfter(Database db, DbConnection conn, DataTable dtRetailOrder);

        void SortingSingleRetailOrderAfter(Database db, DbConnection conn, string retailOrderID);
    }
}
