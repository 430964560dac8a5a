using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface ISendGoodsCancel
    {
        ApiResult Cancel();
    }
}
