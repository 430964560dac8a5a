using System.Data;
using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface IStock
    {
        ApiResult Upload(DataTable dtBarcode);
    }
}
