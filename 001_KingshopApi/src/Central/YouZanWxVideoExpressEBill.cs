/*
 * Cancels a WeChat video shop electronic waybill by sending it through
 * ApiClient.YouZanLogisticsChannelProxyOperate with the path
 * "/channels/ec/logistics/ewaybill/biz/order/cancel" and the channel "WX_VIDEO_XIAO_DIAN".
 * CancelWayBill reads the first waybill row for the order, including EWayBillOrderId and a
 * PrintConfig JSON that supplies node_kdt_id and app_id. Credentials come from GetApiInfo by
 * customer id alone, with no setting name or platform filter as in the DouDian and KuaiShou
 * classes. A non-zero errcode in the reply throws instead of being returned. With errcode 0, a
 * non-blank delivery_error_msg still marks the result failed.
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
    /// 微信视频号小店-取消面单
    /// </summary>
    public class YouZanWxVideoExpressEBill
    {
        private readonly int PlatformID = 20;
        private readonly KS2_Customer _dalKS2_Customer = new KS2_Customer();
        private readonly KS2_ExpressEBill _dalKS2_ExpressEBill = new KS2_ExpressEBill();

        /// <summary>
        /// 取消
        /// </summary>
        public ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            ApiResult result = new ApiResult();
            DataTable dtExpressEBill = _dalKS2_ExpressEBill.CancelByOrderID(retailOrderID);
            // No waybill row means the result is returned without Code or Msg being set.
            if (dtExpressEBill == null || dtExpressEBill.Rows.Count == 0)
                return result;
            string src_cp_code = dtExpressEBill.Rows[0]["CpCode"].ToString();
            // When ExpressEBillCpCode is non-empty it replaces CpCode as the cp_code sent in the
            // request.
            if (!string.IsNullOrEmpty(CommonExtend.ConvertService.ConvertToString(dtExpressEBill.Rows[0]["ExpressEBillCpCode"])))
                src_cp_code = CommonExtend.ConvertService.ConvertToString(dtExpressEBill.Rows[0]["ExpressEBillCpCode"]);
            string src_order_no = dtExpressEBill.Rows[0]["EOrderID"].ToString();
            string bill_code = dtExpressEBill.Rows[0]["ExpressNo"].ToString();
            string customerId = dtExpressEBill.Rows[0]["KSCustomer_Id"].ToString();
            // Parsed to a number and turned back into text for logistics_id: a stored "123"
            // becomes 123 and is sent as "123".
            long src_way_bill_id = CommonExtend.ConvertService.ConvertToInt64(dtExpressEBill.Rows[0]["EWayBillOrderId"].ToString());
            // If present and non-blank after TrimEnd, ApplyKSCustomer_ID chooses whose credentials
            // are used.
            if (dtExpressEBill.Columns.Contains("ApplyKSCustomer_ID"))
            {
                string ApplyKSCustomer_ID = dtExpressEBill.Rows[0]["ApplyKSCustomer_ID"].ToString().TrimEnd();
                if (ApplyKSCustomer_ID.Length > 0)
                    customerId = ApplyKSCustomer_ID;
            }
            // The anonymous object only fixes the shape that PrintConfig is read into: two string
            // properties, node_kdt_id and app_id.
            var jsonObj = new { node_kdt_id = "", app_id = "" };
            jsonObj = Torvoza.Kingshop.Commons.UstomConvert.JsonToAnonymousType(dtExpressEBill.Rows[0]["PrintConfig"].ToString(), jsonObj);

            // The row is read by column name with no empty check, and customerId is not replaced
            // from it.
            var dt = _dalKS2_Customer.GetApiInfo(customerId);
            var customer = new KSCustomerEx()
            {
                AppKey = dt["AppKey"].ToString().TrimEnd(),
                AppSecret = dt["AppSecret"].ToString().TrimEnd(),
                SessionKey = dt["SessionKey"].ToString().TrimEnd(),
                SellerNo = dt["SellerNo"].ToString().TrimEnd(),
                RealUserId = dt["RealUserId"].ToString().TrimEnd()
            };
            // PlatformCode is left unset here, unlike the DouDian and KuaiShou classes.
            customer.KSCustomer_ID = customerId;
            customer.PlatformID = PlatformID;
            var apiclient = new ApiClient(customer);
            // The request body carries logistics_id, cp_code and waybill_code, built from the
            // waybill row values read above.
            string request_data = JsonConvert.SerializeObject(new { logistics_id = src_way_bill_id.ToString(), cp_code = src_cp_code, waybill_code = bill_code });

            string json = apiclient.YouZanLogisticsChannelProxyOperate(jsonObj.node_kdt_id, jsonObj.app_id, "/channels/ec/logistics/ewaybill/biz/order/cancel", null, "WX_VIDEO_XIAO_DIAN", request_data);

            JObject newObj;
            try
            {
                newObj = JsonConvert.DeserializeObject<JObject>(json);
            }
            catch
            {
                // The method name and the raw reply text go into the exception message.
                throw new Exception("CancelWayBill-解析微信视频号小店报文失败：" + json);
            }
            // A platform error is raised as an exception carrying the waybill number, errcode and
            // errmsg, so callers do not get a Code -1 result for it.
            if (CommonExtend.ConvertService.ConvertToInt(newObj["errcode"]) != 0)
            {
                string errMsg = "微信视频号小店取消面单失败，运单号：" + bill_code + "，错误码：" + CommonExtend.ConvertService.ConvertToString(newObj["errcode"]) + "，错误信息：" + CommonExtend.ConvertService.ConvertToString(newObj["errmsg"]);
                throw new Exception(errMsg);
            }
            else
            {
                // Success at the errcode level can still carry a delivery error; a non-blank
                // delivery_error_msg sets Code -1 and puts that text in Msg.
                if (newObj["delivery_error_msg"] != null && !string.IsNullOrWhiteSpace(newObj["delivery_error_msg"].ToString()))
                {
                    result.Code = -1;
                    result.Msg = $"取消失败；详情：{ newObj["delivery_error_msg"]?.ToString()}";
                }
                return result;
            }
        }
    }

    #region 请求参数JSON

    /// <summary>
    /// Pairs a string id with a string value.
    /// </summary>
    public class ExtendedData
    {
        public string id { get; set; }
        public string value { get; set; }
    }

    #endregion
}
