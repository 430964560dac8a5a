/*
 * Cancels the store's electronic waybill for a retail order so it can be printed again.
 * CancelWayBill reads the waybill record and chooses the carrier code and the shop whose
 * credentials apply. It looks that shop up among those with the platform's waybill switch turned
 * on and sends the cancel through ApiClient. A store error code throws, while a delivery error
 * message is returned as Code -1.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using System;

namespace Kingshop.Api.WeixinVideoShop
{
    /// <summary>
    /// 微信视频号小店电子面单
    /// </summary>
    public class ExpressEBill
    {
        /// <summary>
        /// This ID is passed both to the shop lookup and into the client, where it selects the base
        /// address.
        /// </summary>
        private readonly int PlatformID = 44;
        private readonly KS2_Customer _dalKS2_Customer = new KS2_Customer();
        private readonly KS2_ExpressEBill _dalKS2_ExpressEBill = new KS2_ExpressEBill();

        /// <summary>
        /// 取消面单，用于重打
        /// </summary>
        public ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            var r = new ApiResult();
            var dt = _dalKS2_ExpressEBill.CancelByOrderID(retailOrderID);
            if (dt == null || dt.Rows.Count == 0)
            {
                // With no waybill record there is nothing to cancel, and a fresh ApiResult is
                // returned untouched.
                return r;
            }
            var cpCode = dt.Rows[0]["CpCode"].ToString();
            var expressEBillCpCode = dt.Rows[0]["ExpressEBillCpCode"].ConvertToString();
            // A non-empty ExpressEBillCpCode overrides CpCode.
            if (!string.IsNullOrEmpty(expressEBillCpCode))
            {
                cpCode = expressEBillCpCode;
            }
            var orderId = dt.Rows[0]["EOrderID"].ToString();//线上订单号
            var expressNo = dt.Rows[0]["ExpressNo"].ToString();//物流单号
            var ks2_CustomerID = dt.Rows[0]["KSCustomer_Id"].ToString();
            var id = dt.Rows[0]["EWayBillOrderId"].ToString().ConvertToInt64();//面单ID
            // When that column exists and holds a non-blank value, ApplyKSCustomer_ID replaces the
            // order's shop as the one whose credentials are looked up.
            if (dt.Columns.Contains("ApplyKSCustomer_ID"))
            {
                string applykscusomer_id = dt.Rows[0]["ApplyKSCustomer_ID"].ToString().TrimEnd();
                if (applykscusomer_id.Length > 0) { ks2_CustomerID = applykscusomer_id; }
            }
            var dtCustomer = _dalKS2_Customer.GetWaybillKS2Customer(ks2_CustomerID, PlatformID, "KS2_ISOpenWeixinVideoShopExpressEBill");
            if (dtCustomer == null || dtCustomer.Rows.Count == 0)
            {
                r.Code = -1;
                r.Msg = "未设置开启微信视频号小店电子面单的店铺";
                return r;
            }
            ks2_CustomerID = dtCustomer.Rows[0]["KSCustomer_Id"].ToString().TrimEnd();
            var AppKey = dtCustomer.Rows[0]["AppKey"].ToString().TrimEnd();
            var AppSecret = dtCustomer.Rows[0]["AppSecret"].ToString().TrimEnd();
            var SessionKey = dtCustomer.Rows[0]["SessionKey"].ToString().TrimEnd();//SessionKey
            var SellerNo = dtCustomer.Rows[0]["SellerNo"].ToString().TrimEnd();//SellerNo
            var RealUserId = dtCustomer.Rows[0]["RealUserId"].ToString().TrimEnd();
            // SessionKey is passed as stored, and ApiClient decodes it when calling. No token
            // refresh happens before the cancel.
            var client = new ApiClient(new KSCustomerEx { AppKey = AppKey, AppSecret = AppSecret, SessionKey = SessionKey, SellerNo = SellerNo, RealUserId = RealUserId, KSCustomer_ID = ks2_CustomerID, PlatformID = PlatformID });
            var result = client.CancelWayBill(id, cpCode, expressNo);

            Newtonsoft.Json.Linq.JObject res;
            try
            {
                res = Newtonsoft.Json.JsonConvert.DeserializeObject(result) as Newtonsoft.Json.Linq.JObject;
            }
            catch (Exception)
            {
                throw new Exception("CancelWayBill-解析微信视频号小店报文失败：" + result);
            }
            // A non-zero errcode throws with the waybill number, error code and message instead of
            // returning a result.
            if (res["errcode"].ConvertToInt() != 0)
            {
                string logInfo = "微信视频号小店取消面单失败，运单号：" + expressNo + "，错误码：" + res["errcode"].ConvertToString() + "，错误信息：" + res["errmsg"].ConvertToString();
                throw new Exception(logInfo);
            }
            // An errcode of 0 with a non-blank delivery_error_msg is still a failure, reported as
            // Code -1 without throwing.
            if (res["delivery_error_msg"] != null && !string.IsNullOrWhiteSpace(res["delivery_error_msg"].ToString()))
            {
                r.Code = -1;
                r.Msg = "取消失败；详情：" + res["delivery_error_msg"];
            }
            return r;
        }
    }
}
