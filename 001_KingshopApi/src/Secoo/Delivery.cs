using System;
using System.Data;
using Kingshop.Entity;
using Kingshop.IApi;
using Torvoza.Kingshop.Commons;
using Kingshop.Dal;

namespace Kingshop.Api.Secoo
{
    public class Delivery : IDelivery
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;

        public Delivery(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
        }

        public ApiResult DeliverySend(DeliveryInfo info)
        {
            var apiResult = new ApiResult();
            apiResult.Code = 1;
            // Table index 1 of the result set holds the platform code mappings for this logistics
            // provider.
            var dt = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
            // Uses the courier code mapped for platform 25 when one exists; otherwise the local
            // logistics name is sent unchanged.
            var dr = dt.Select("PlatformID=25 ");
            var expressName = info.LogisticsName;
            if (dr.Length > 0)
            {
                expressName = dr[0]["PlatformCode"].ToString();
            }
            var orderIds = info.EOrderID;
            var expressNo = info.ExpressNo;
            // Send takes (expressNum, expressName, orderIds), but here the number goes in the
            // first slot and the name in the second, so the API receives expressNum as the waybill
            // number and expressName as the courier code.
            var result = _apiClient.Send(expressNo, expressName, orderIds);
            if (!result.success)
            {
                var msg =
                    string.Format("寺库发货通知失败[{0}],错误编号：{1},错误描述：{2},expressName:{3},express_no:{4}", info.EOrderID,
                        result.error_code, result.error_msg, expressName, expressNo);
                apiResult.Code = -1;
                apiResult.Msg = msg;
                // Failure throws, so callers never get the -1 result; the message carries the
                // order, error code and both express values.
                throw new Exception(msg);
            }
            return apiResult;
        }

        public void WaybillSend(DeliveryInfo info)
        {

        }

        /// <summary>
        /// Whole-order delivery in one package is refused with code -500.
        /// </summary>
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            var res = new ApiResult
            {
                Code = -500,
                Msg = "不支持整单同一包裹发货"
            };
            return res;
        }
    }
}
