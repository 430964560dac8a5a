using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface IDelivery
    {
        ApiResult DeliverySend(DeliveryInfo info);
    }
}
