/*
 * Cancels the electronic waybill of one retail order on the DouDian side. CancelWayBill reads the
 * order's first waybill row and takes the carrier code, order number, waybill number and owning
 * customer from it. It then looks up that customer's API credentials, passing PlatformID and the
 * name KS2_ISOpenDouDianExpressEBill, and builds an ApiClient from the returned row. Finally it
 * calls ApiClient.CancelWayBill and maps the JSON reply onto an ApiResult. A missing credential
 * row or a non-"0" reply code sets Code -1 with a message, and an unparsable reply throws.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Commons;
using System;
using System.Data;

namespace Kingshop.Api.Central
{
    /// <summary>
    /// 抖店-取消面单
    /// </summary>
    public class DouDianExpressEBill
    {
        /// <summary>
        /// Sent both to the credential lookup and to the KSCustomerEx handed to ApiClient.
        /// </summary>
        private readonly int PlatformID = 36;
        private readonly KS2_Customer _dalKS2_Customer = new KS2_Customer();
        private readonly KS2_ExpressEBill _dalKS2_ExpressEBill = new KS2_ExpressEBill();

        /// <summary>
        /// 取消
        /// </summary>
        public ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            ApiResult result = new ApiResult();
            DataTable dtExpressEBill = _dalKS2_ExpressEBill.CancelByOrderID(retailOrderID);
            // Only the first row is used from here on; with no row the fresh result comes back
            // without Code or Msg being set.
            if (dtExpressEBill == null || dtExpressEBill.Rows.Count == 0)
                return result;
            string src_cp_code = dtExpressEBill.Rows[0]["CpCode"].ToString();
            // ExpressEBillCpCode wins when non-empty: CpCode "A" with ExpressEBillCpCode "B" sends
            // "B", while an empty ExpressEBillCpCode keeps "A".
            if (!string.IsNullOrEmpty(CommonExtend.ConvertService.ConvertToString(dtExpressEBill.Rows[0]["ExpressEBillCpCode"])))
                src_cp_code = CommonExtend.ConvertService.ConvertToString(dtExpressEBill.Rows[0]["ExpressEBillCpCode"]);
            string src_order_no = dtExpressEBill.Rows[0]["EOrderID"].ToString();
            string bill_code = dtExpressEBill.Rows[0]["ExpressNo"].ToString();
            string customerId = dtExpressEBill.Rows[0]["KSCustomer_Id"].ToString();
            // ApplyKSCustomer_ID is read only if the query returned that column, and a value that
            // is blank after TrimEnd keeps KSCustomer_Id.
            if (dtExpressEBill.Columns.Contains("ApplyKSCustomer_ID"))
            {
                string ApplyKSCustomer_ID = dtExpressEBill.Rows[0]["ApplyKSCustomer_ID"].ToString().TrimEnd();
                if (ApplyKSCustomer_ID.Length > 0)
                    customerId = ApplyKSCustomer_ID;
            }
            DataTable dt = _dalKS2_Customer.GetWaybillKS2Customer(customerId, PlatformID, "KS2_ISOpenDouDianExpressEBill");
            if (dt == null || dt.Rows.Count == 0)
            {
                result.Code = -1;
                result.Msg = "未设置开启抖音电子面单的店铺";
                return result;
            }
            // The id from the credential row replaces the one from the waybill row and is the one
            // placed in KSCustomerEx.
            customerId = dt.Rows[0]["KSCustomer_Id"].ToString().TrimEnd();

            string AppKey = dt.Rows[0]["AppKey"].ToString().TrimEnd();
            string AppSecret = dt.Rows[0]["AppSecret"].ToString().TrimEnd();
            string SessionKey = dt.Rows[0]["SessionKey"].ToString().TrimEnd();
            string SellerNo = dt.Rows[0]["SellerNo"].ToString().TrimEnd();
            string RealUserId = dt.Rows[0]["RealUserId"].ToString().TrimEnd();

            var apiclient = new ApiClient(new KSCustomerEx() { AppKey = AppKey, AppSecret = AppSecret, SessionKey = SessionKey, SellerNo = SellerNo, RealUserId = RealUserId, KSCustomer_ID = customerId, PlatformID = PlatformID, PlatformCode = "xiaodian" });
            string json = apiclient.CancelWayBill(retailOrderID, src_order_no, src_cp_code, bill_code);
            JObject newObj;
            try
            {
                // The "as JObject" cast yields null rather than throwing when the reply is valid
                // JSON but not an object.
                newObj = JsonConvert.DeserializeObject(json) as JObject;
            }
            catch
            {
                // The raw reply text is kept in the exception message so the platform's answer can
                // be inspected.
                throw new Exception("解析中台消息失败：" + json);
            }
            // A reply whose code is not "0" reports a failed cancel.
            if (newObj["code"] != null && newObj["code"].ToString() != "0")
            {
                result.Code = -1;
                // The platform's own "message" text becomes the result message.
                result.Msg = CommonExtend.ConvertService.ConvertToString(newObj["message"]);
            }

            return result;
        }
    }
}
