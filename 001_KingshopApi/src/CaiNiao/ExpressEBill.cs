/*
 * Cancels a retail order's electronic waybill. The constructor requires a session key from system
 * options and throws if it is empty. The order overload reads the stored waybill row and picks the
 * carrier code, then calls the string overload. That overload calls the gateway and deserializes
 * the reply. The result is mapped to ApiResult Code 0 when the discard succeeded, or -1 with the
 * error message.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using CommonExtend;

namespace Kingshop.Api.CaiNiao
{
    public class ExpressEBill
    {
        private readonly ApiClient apiClient;

        public ExpressEBill()
        {
            // Read once per instance, so a changed option takes effect only for newly created
            // instances.
            string sessionKey = new KS2_Options().GetOptionsData("KS2_CainiaoSessionKey");
            if (string.IsNullOrEmpty(sessionKey))
            {
                throw new Exception("系统选项未配置菜鸟电子面单SessionKey(KS2_CainiaoSessionKey)");
            }
            apiClient = new ApiClient(sessionKey);
        }

        /// <summary>
        /// 菜鸟电子面单取消
        /// </summary>
        /// <returns></returns>
        public ApiResult CancelWaybill(string retailOrderID)
        {
            ApiResult result = new ApiResult();
            var bll = new KS2_ExpressEBill();
            var dt = bll.CancelByOrderID(retailOrderID);

            // With no waybill row, the freshly created ApiResult is returned and no gateway call
            // is made.
            if (dt == null || dt.Rows.Count == 0)
                return result;

            // Only the first row is used, even if the query returns several.
            string cpCode = dt.Rows[0]["CpCode"].ToString();
            // 单纯配置了菜鸟电子面单的，渠道和公司编号还是菜鸟的（因为如果发货和电子面单不一致的话，会导致接口报错）
            string ebillCpCode = ConvertService.ConvertToString(dt.Rows[0]["ExpressEBillCpCode"]);
            // A non-empty e-bill carrier code overrides the shipping carrier code, so the cancel
            // uses the same carrier the waybill was issued under.
            if (!string.IsNullOrEmpty(ebillCpCode))
            {
                cpCode = ebillCpCode;
            }
            string waybillCode = dt.Rows[0]["ExpressNo"].ToString();
          
            CainiaoWaybillIiCancelResponse rs = CancelWaybill(cpCode, waybillCode);
            // Success is judged by DiscardResult, not by the Success flag, so a successful call
            // that did not discard still maps to -1.
            if (rs.DiscardResult)
            {
                result.Code = 0;// 成功
            }
            else
            {
                result.Code = -1;// 失败
                result.Msg = rs.ErrorMsg;
            }
            return result;

        }

        /// <summary>
        /// 电子面单取消
        /// </summary>
        /// <param name="cpCode">物流公司编码</param>
        /// <param name="waybillCode">物流订单号</param>
        public CainiaoWaybillIiCancelResponse CancelWaybill(string cpCode, string waybillCode)
        {
            var jsonContent = apiClient.CainiaoWaybillCancel(cpCode, waybillCode);
            CainiaoWaybillIiCancelResponse cainiaoWaybillIiCancelResponse = JsonConvert.DeserializeObject<CainiaoWaybillIiCancelResponse>(jsonContent);

            // A failed call is only logged with the raw JSON. The response is still returned for
            // the caller to inspect.
            if (cainiaoWaybillIiCancelResponse.Success == false)
            {
                CommonExtend.Log.SaveLog("取消电子面单", jsonContent);
            }

            return cainiaoWaybillIiCancelResponse;
        }
    }
}
