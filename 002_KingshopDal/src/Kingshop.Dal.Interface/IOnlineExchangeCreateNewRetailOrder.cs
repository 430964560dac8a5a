using System.Data.Common;
using DatabaseExtend;

namespace Kingshop.Dal.Interface
{
    public interface IOnlineExchangeCreateNewRetailOrder
    {
        void CreateNewRetailOrder(Database db, DbConnection conn, DbTransaction trans, string tbOnlineExchange);
    }
}
