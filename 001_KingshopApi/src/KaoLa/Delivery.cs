/*
 * Sends delivery notices for this platform through ApiClient. A single-package shipment maps the
 * carrier ID to the platform's code and calls OrderDelivery; electronic waybills do nothing;
 * whole-order shipping is refused.
 */
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Security;
using System.Linq;
using System.Web;
using Kingshop.Dal;
using System.Data;

namespace Kingshop.Api.KaoLa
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

        #region 实现IDelivery 接口
        /// <summary>
        /// 单个子订单发货
        /// </summary>
        /// <param name="info"></param>
        public ApiResult DeliverySend(DeliveryInfo info)
        {
            ApiResult apiResult = new ApiResult();
            apiResult.Code = 1;
            //某些平台需要转换物流公司编号
            DataTable dt = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
            // Table 1 of the logistics lookup is filtered to rows with PlatformID 24. The first
            // match's PlatformCode replaces the carrier ID; with no match, LogisticsID is sent
            // unchanged.
            DataRow[] dr = dt.Select("PlatformID=24 ");
            string express_company_code = info.LogisticsID;
            if (dr.Length > 0)
            {
                express_company_code = dr[0]["PlatformCode"].ToString();
            }
            string order_id = info.EOrderID;
            string express_company = express_company_code;
            string express_no = info.ExpressNo;
            BaseResult result = _apiClient.OrderDelivery(order_id, express_company, express_no);

            // On failure, Code and Msg are set but the method then throws with the same message,
            // so callers see only the exception; an ApiResult comes back only on success, with
            // Code 1.
            if (!result.success)
            {
                string errMessage = string.Format("考拉发货通知失败[{0}],错误编号：{1},错误描述：{2},express_company_code:{3},express_no:{4}",
                    info.EOrderID, result.error_code, result.error_msg, express_company, express_no);
                apiResult.Code = -1;
                apiResult.Msg = errMessage;
                throw new Exception(errMessage);
            }
            return apiResult;
        }

        /// <summary>
        /// 电子面单
        /// </summary>
        /// <param name="info"></param>
        public void WaybillSend(DeliveryInfo info)
        {

        }


        /// <summary>  
        /// 整单发货
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public ApiResult WholeOrderDelivery(DeliveryInfo info)
        {
            // Always answers Code -500 without calling the platform.
            ApiResult apiResult = new ApiResult() { Code = -500, Msg = "不支持整单同一包裹发货" };
            return apiResult;
        }
        #endregion
    }
}
