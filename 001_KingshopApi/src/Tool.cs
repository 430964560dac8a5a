using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;

namespace Kingshop.Api
{
    // The Dal's Tool (tables, data, API call count) seen from the Api, with the Api's own helpers.
    public class Tool : Kingshop.Dal.Tool
    {
        public static bool CreatePluginInstance(string typeName, string methodName, out object instance, out MethodInfo method)
        {
            instance = null;
            method = null;
            return Kingshop.Dal.BusinessCommon.CreatePluginInstance(typeName, methodName, ref instance, ref method);
        }

        // Before a stock upload: downloads the new orders of every auto-downloading shop that sells the same
        // barcodes (the shop itself included), from its LastAutoOrderTime to now, so their sales are in the stock.
        // A shop never downloaded yet, or whose orders are not pulled (ApiFactory refuses it), is skipped; the
        // first failed download is returned.
        public ApiResult DownloadRelatedOrder(KSCustomerEx ksCustomerEx, DataTable dtBarcode)
        {
            List<KSCustomerEx> customers = new KS2_Customer().GetKS2CustomerHasSameOnlineGoods(ksCustomerEx.KSCustomer_ID, dtBarcode);
            KS2_Options options = new KS2_Options();
            foreach (KSCustomerEx customer in customers)
            {
                DateTime? timeFrom = CommonExtend.ConvertService.ConvertToDateTime(options.GetOptionsData(customer.KSCustomer_ID, "LastAutoOrderTime"));
                if (timeFrom == null)
                {
                    continue;
                }
                IOrder order;
                try
                {
                    order = ApiFactory.NewOrder(customer);
                }
                catch (Exception)
                {
                    continue;
                }
                ApiResult download = order.Download(timeFrom.Value, DateTime.Now);
                if (download.Code < 0)
                {
                    return new ApiResult { Code = download.Code, Msg = "[" + customer.KSCustomer_ID + "]" + download.Msg };
                }
            }
            return new ApiResult { Code = 1 };
        }
    }
}
