using System;
using Kingshop.Entity;

namespace Kingshop.IApi
{
    public interface IExchange
    {
        ApiResult Download(DateTime timeFrom, DateTime timeTo);
    }
}
