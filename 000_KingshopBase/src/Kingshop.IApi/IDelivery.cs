using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface IDelivery
    {
        ApiResult DeliverySend(DeliveryInfo info);
        void WaybillSend(DeliveryInfo info);
        ApiResult WholeOrderDelivery(DeliveryInfo info);
    }
}
