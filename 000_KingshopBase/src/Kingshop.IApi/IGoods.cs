using System.Data;
using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface IGoods
    {
        ApiResult Download(DataTable dtBarcode);
    }
}
