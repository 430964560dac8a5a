using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface IRefund
    {
        ApiResult Download();
    }
}
