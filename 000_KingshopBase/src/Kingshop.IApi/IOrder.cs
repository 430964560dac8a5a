using System;
using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface IOrder
    {
        ApiResult Download(DateTime timeFrom, DateTime timeTo);
        ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo);
    }
}
