/*
 * Cancels an order's XiaoHongShu e-waybill. CancelWayBill loads the bill by retail order ID and
 * picks the courier code and the customer whose credentials apply. It then checks that this
 * customer has XiaoHongShu e-waybills enabled and calls the cancel API through an XhsClient2 built
 * for that customer.
 */
using System;
using CommonExtend;
using Kingshop.Entity;
using Kingshop.Dal;

namespace Kingshop.Api.XiaoHongShu
{
    public class ExpressEBill
    {
        private readonly int PlatformID = 23;
        private readonly KS2_Customer _dalKS2_Customer = new KS2_Customer();
        private readonly KS2_ExpressEBill _dalKS2_ExpressEBill = new KS2_ExpressEBill();

        /// <summary>
        /// Returns the ApiResult as constructed when there is no bill or the cancel succeeds; Code
        /// -1 comes only from a missing customer or a failed call.
        /// </summary>
        public ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            var apiResult = new ApiResult();
            var dtExpressEBill = _dalKS2_ExpressEBill.CancelByOrderID(retailOrderID);

            if (dtExpressEBill == null || dtExpressEBill.Rows.Count == 0)
            {
                return apiResult;
            }
            else
            {
                var sCpCode = dtExpressEBill.Rows[0]["CpCode"].ToString();
                var expressEBillCpCode = ConvertService.ConvertToString(dtExpressEBill.Rows[0]["ExpressEBillCpCode"]);

                // A non-empty ExpressEBillCpCode overrides CpCode.
                if (!string.IsNullOrEmpty(expressEBillCpCode))
                {
                    sCpCode = expressEBillCpCode;
                }

                var sTradeOrderCode = dtExpressEBill.Rows[0]["EOrderID"].ToString();
                var sWaybillCode = dtExpressEBill.Rows[0]["ExpressNo"].ToString();
                var aliSourceCode = dtExpressEBill.Rows[0]["KSCustomer_Id"].ToString();

                // When that column exists, a non-blank ApplyKSCustomer_ID replaces the bill's own
                // customer as the account used for cancelling.
                if (dtExpressEBill.Columns.Contains("ApplyKSCustomer_ID"))
                {
                    var strApplyKSCustomer_ID = dtExpressEBill.Rows[0]["ApplyKSCustomer_ID"].ToString().TrimEnd();
                    if (strApplyKSCustomer_ID.Length > 0)
                    {
                        aliSourceCode = strApplyKSCustomer_ID;
                    }
                }

                var dtKS2_Customer = _dalKS2_Customer.GetWaybillKS2Customer(aliSourceCode, PlatformID, "KS2_ISOpenXiaoHongShuExpressEBill");
                if (dtKS2_Customer == null || dtKS2_Customer.Rows.Count == 0)
                {
                    apiResult.Code = -1;
                    apiResult.Msg = "未设置开小红书电子面单的店铺";
                    return apiResult;
                }

                // The customer ID from this lookup, not the one from the bill, builds the API
                // client.
                aliSourceCode = dtKS2_Customer.Rows[0]["KSCustomer_Id"].ToString().TrimEnd();
                var appkey = dtKS2_Customer.Rows[0]["AppKey"].ToString().TrimEnd();
                var appSecret = dtKS2_Customer.Rows[0]["AppSecret"].ToString().TrimEnd();
                var sessionKey = dtKS2_Customer.Rows[0]["SessionKey"].ToString().TrimEnd();
                var sellerno = dtKS2_Customer.Rows[0]["SellerNo"].ToString().TrimEnd();
                var realUserId = dtKS2_Customer.Rows[0]["RealUserId"].ToString().TrimEnd();

                var apiClient = new XhsClient2(aliSourceCode);
                var cancelOrderResult = apiClient.CancelWayBillByXiaoHongShu(sCpCode, sWaybillCode);

                // A non-zero error_code, a non-blank error_msg or a false success each count as
                // failure on their own.
                if (cancelOrderResult.error_code != 0 || !string.IsNullOrWhiteSpace(cancelOrderResult.error_msg) || cancelOrderResult.success == false)
                {
                    apiResult.Code = -1;
                    apiResult.Msg = string.Format("取消失败；异常编码:{0} 异常详情:", cancelOrderResult.error_code) + cancelOrderResult.error_msg;
                }
            }

            return apiResult;
        }
    }
}
