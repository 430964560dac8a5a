using System;
using System.Data;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Commons;

namespace Kingshop.Api.PinDuoDuo
{
    // Sends shipments to the marketplace one order at a time.
    public class Delivery : IDelivery
    {
        private readonly KSCustomerEx _ksCustomerEx;

        public Delivery(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        // The carrier goes by its marketplace code from the logistics mapping, else by the local LogisticsID. Code 1 on
        // success, -1 with the reason on failure.
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            ApiResult result = new ApiResult { Code = 1 };
            string response = string.Empty;
            try
            {
                DataRow[] rows = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1].Select("PlatformID=" + (int)EPlatform.PinDuoDuo);
                string logisticsId = rows.Length > 0 ? rows[0]["PlatformCode"].ToString() : info.LogisticsID;
                response = new ApiClient(_ksCustomerEx).LogisticsOnlineSend(info.EOrderID, logisticsId, info.ExpressNo);
                if (!ConvertService.ConvertToBool(JObject.Parse(response).SelectToken("logistics_online_send_response.is_success")))
                {
                    throw new Exception(string.Format("拼多多发货失败[{0}],{1}", info.EOrderID, response));
                }
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("DeliverySend(拼多多)", ex, response);
            }
            return result;
        }
    }
}
