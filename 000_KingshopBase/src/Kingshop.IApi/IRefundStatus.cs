using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface IRefundStatus
    {
        ApiResult DownloadRefundStatus();
    }
}
