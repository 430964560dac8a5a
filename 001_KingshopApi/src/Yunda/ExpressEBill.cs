/*
 * Cancels a Yunda electronic waybill for a retail order. CancelWayBill reads the waybill row
 * through the DAL and picks warehouse or customer credentials depending on whether a warehouse
 * number is present. It then calls CancelByJson, which builds a flat JSON body, posts it through
 * DoPost with signed headers and checks the reply in SaveCancelExpressNoByJson. Failures reported
 * by the service come back as an ApiResult with code -1 and a readable message, with a hint from
 * GetResCodeInfo when one exists. Exceptions are logged in CancelByJson and rethrown to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;

namespace Kingshop.Api.Yunda
{
    /// <summary>
    /// 运达api物流业务。
    /// </summary>
    public class ExpressEBill
    {
        /// <summary>
        /// A new DAL instance is created for each ExpressEBill. CancelWayBill reads ExpressNo,
        /// Warehouse_No and Customer_id from the table its CancelByOrderID returns.
        /// </summary>
        private readonly KS2_ExpressEBill _dalKS2_ExpressEBill = new KS2_ExpressEBill();

        /// <summary>
        /// 根据零售单号撤销单据。
        /// </summary>
        /// <param name="retailOrderID">零售单号。</param>
        public ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            // Returned without changes when no row is found.
            ApiResult msg = new ApiResult();
            DataTable dt = this._dalKS2_ExpressEBill.CancelByOrderID(retailOrderID);
            if (dt == null || dt.Rows.Count == 0)
                return msg;

            // Only the first row is used, even if the lookup returns several.
            string expressNo = dt.Rows[0]["ExpressNo"].ToString();
            string warehouseNo = dt.Rows[0]["Warehouse_No"].ToString();
            string customerId = dt.Rows[0]["Customer_id"].ToString();
            // A non-blank warehouse number selects the warehouse's Yunda settings, keyed by that
            // number; otherwise the customer id keys the customer settings.
            var isWare = !string.IsNullOrWhiteSpace(warehouseNo);
            var channelId = isWare ? warehouseNo : customerId;
            var apiInfo = GetYundaApiInfo(isWare, channelId);

            // "OnlineDelivery" is joined in front of the order number to form order_serial_no in
            // the request body.
            var result = CancelByJson(retailOrderID, "OnlineDelivery", expressNo, apiInfo);
            // Any non-zero code from CancelByJson becomes -1, with the service's message appended.
            // Exceptions from CancelByJson pass through uncaught.
            if (result.Code != 0)
            {
                msg.Code = -1;
                msg.Msg = "取消失败；详情：" + result.Msg;
            }

            return msg;
        }

        ApiResult CancelByJson(string strBusinessNo, string strBusinessType, string strExpressNo, YundaAPIInfo apiInfo)
        {
            string url = apiInfo.Url + "/cancelOrder";
            ApiResult result = new ApiResult();
            string strJson = GetJsonString(GetCancelJsonOrderData(strExpressNo, strBusinessType, strBusinessNo, apiInfo));
            // Starts empty, so if DoPost itself throws, the logged response is empty.
            string ret = string.Empty;

            try
            {
                //发送请求 同步
                ret = DoPost(apiInfo, url, strJson);

                //处理响应数据
                string msg;
                // A false return carries the service's error text in msg, which becomes the result
                // message.
                if (!SaveCancelExpressNoByJson(ret, out msg))
                {
                    result.Code = -1;
                    result.Msg = msg;

                    return result;
                }

                result.Code = 0;
                return result;
            }
            catch (Exception ex)
            {
                StringBuilder MsgInfo = new StringBuilder();
                MsgInfo.AppendLine("地址：" + url);
                MsgInfo.AppendLine("请求参数：" + strJson);
                MsgInfo.AppendLine("响应内容：" + ret);
                // Logs the URL, the request body and any response. The bare throw then rethrows
                // the exception with its original stack trace.
                Log.SaveLog("Api.Yunda.ExpressEBill.CancelByJson", ex, MsgInfo.ToString());

                throw;
            }
        }

        /// <summary>
        /// Chooses the Ware_ or Cust_ family of five setting names and loads them for the channel
        /// in one call. Each value is found by its Name column and read from Data: ApiUrl to Url,
        /// AppKey, AppSecret, PartnerId to AccessCode and PartnerSecret to PassWord. A name with no
        /// matching row yields null from the ?. lookup before conversion.
        /// </summary>
        private static YundaAPIInfo GetYundaApiInfo(bool isWare, string channelId)
        {
            var cols = isWare
                ? new List<string>
                {
                    "Ware_YundaApiUrl",
                    "Ware_YundaAppKey",
                    "Ware_YundaAppSecret",
                    "Ware_YundaPartnerId",
                    "Ware_YundaPartnerSecret"
                }
                : new List<string>
                {
                    "Cust_YundaApiUrl",
                    "Cust_YundaAppKey",
                    "Cust_YundaAppSecret",
                    "Cust_YundaPartnerId",
                    "Cust_YundaPartnerSecret"
                };

            var info = KS2_Commons.SelectBatchChannelOptions(channelId, cols, isWare);

            return new YundaAPIInfo
            {
                IsWare = isWare,
                Url = UstomConvert.ToString(info.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_YundaApiUrl" : "Cust_YundaApiUrl"))?["Data"], ""),
                AppKey = UstomConvert.ToString(info.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_YundaAppKey" : "Cust_YundaAppKey"))?["Data"], "Cust_YundaAppKey"),
                AppSecret = UstomConvert.ToString(info.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_YundaAppSecret" : "Cust_YundaAppSecret"))?["Data"], "Cust_YundaAppSecret"),
                AccessCode = UstomConvert.ToString(info.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_YundaPartnerId" : "Cust_YundaPartnerId"))?["Data"], "Cust_YundaPartnerId"),
                PassWord = UstomConvert.ToString(info.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_YundaPartnerSecret" : "Cust_YundaPartnerSecret"))?["Data"], "Cust_YundaPartnerSecret"),
            };
        }

        /// <summary>
        /// Sends the JSON body with three headers: app-key; sign, made by the ToMD5 extension over
        /// the body plus "_" plus the app secret; and req-time, in milliseconds from
        /// ConvertTimeStamp. The same requestJson string feeds both the sign and the sent bytes, so
        /// they match.
        /// </summary>
        public string DoPost(YundaAPIInfo ApiInfo, string url, string requestJson)
        {
            using (WebClient webClient = new WebClient())
            {
                webClient.Headers.Add("Content-Type", "application/json;charset=UTF-8");
                webClient.Headers.Add("app-key", ApiInfo.AppKey);
                webClient.Headers.Add("sign", (requestJson + "_" + ApiInfo.AppSecret).ToMD5());
                webClient.Headers.Add("req-time", ConvertTimeStamp(DateTime.Now).ToString());

                byte[] buffData = Encoding.UTF8.GetBytes(requestJson);

                // ServicePointManager settings are process-wide, so they also apply to other HTTP
                // connections the process opens afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback =
                    (RemoteCertificateValidationCallback)RemoteCertificateValidate;

                // WebClient throws WebException for error HTTP statuses; CancelByJson logs it and
                // rethrows.
                byte[] byResult = webClient.UploadData(url, "POST", buffData);
                string result = Encoding.UTF8.GetString(byResult);

                // Debug logging happens only when the IsWriteDebugLog setting is exactly "1".
                if (Common.GetSettingsValue("IsWriteDebugLog", "") == "1")
                {
                    Log.SaveLog(url, "请求参数：" + requestJson + "\r\n返回数据+" + result);
                }

                return result;
            }
        }

        /// <summary>
        /// Builds the body fields. order_serial_no is the trimmed type and number joined, so
        /// "OnlineDelivery" and " R1 " give "OnlineDeliveryR1"; it is left out when the number is
        /// empty.
        /// </summary>
        private IDictionary<string, string> GetCancelJsonOrderData(string MailNo, string businessType, string businessNo, YundaAPIInfo ApiInfo)
        {
            IDictionary<string, string> dataDic = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(businessNo))
            {
                dataDic.Add("order_serial_no", businessType.Trim() + businessNo.Trim());
            }
            dataDic.Add("orderId", MailNo);
            dataDic.Add("appid", ApiInfo.AppKey);
            return dataDic;
        }

        private bool SaveCancelExpressNoByJson(string resJson, out string msg)
        {
            JObject resDic = JsonConvert.DeserializeObject(resJson) as JObject;
            // Success needs both result true and code "0000". If either check fails, the message
            // is built from message and sub_msg, plus a hint when GetResCodeInfo knows the code.
            if (!resDic["result"].ConvertToBool() || resDic["code"].ConvertToString() != "0000")
            {
                msg = "调用接口出错：" + resDic["message"].ConvertToString() + "，" + resDic["sub_msg"].ConvertToString();
                var codeMsg = GetResCodeInfo(resDic["code"].ConvertToString());
                if (!string.IsNullOrWhiteSpace(codeMsg))
                {
                    msg += "\n可能错误原因：" + codeMsg + "！";
                }

                return false;
            }

            JToken jsonData = resDic["data"];
            // A success reply whose data token is missing or empty still counts as a failure.
            if (jsonData == null || jsonData.Count() <= 0)
            {
                msg = "接口未返回单据信息";
                return false;
            }

            msg = "";
            return true;
        }

        //校验服务器证书
        private static bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts the server certificate only when the platform's checks reported no SSL
            // policy errors.
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// 根据传入字典数据获取JSON格式的字符串
        /// </summary>
        /// <param name="paramKeyValues">字典数据</param>
        /// <returns>JSON格式的字符串</returns>
        public static string GetJsonString(IDictionary<string, string> paramKeyValues)
        {
            // Null or empty input yields an empty string rather than "{}".
            if (paramKeyValues == null || paramKeyValues.Count == 0)
                return string.Empty;

            StringBuilder jsonStr = new StringBuilder();
            jsonStr.Append("{");
            foreach (var item in paramKeyValues)
            {
                // Values wrapped in braces are embedded as nested objects and all others are
                // quoted. For example, a=1 and b={"x":1} give {"a":"1","b":{"x":1}}.
                if (item.Value.StartsWith("{") && item.Value.EndsWith("}"))
                {
                    jsonStr.AppendFormat("\"{0}\":{1},", item.Key, item.Value);
                }
                else
                {
                    jsonStr.AppendFormat("\"{0}\":\"{1}\",", item.Key, item.Value);
                }
            }
            // Drops the comma after the last pair; at least one pair was written, since the empty
            // case returned earlier.
            --jsonStr.Length;
            jsonStr.Append("}");
            return jsonStr.ToString();
        }

        /// <summary>
        /// 时间转换成时间戳
        /// </summary>
        public static long ConvertTimeStamp(DateTime time)
        {
            // The epoch is converted to local time so that subtracting it from a local DateTime
            // gives the time elapsed since the epoch. Ticks are 100 ns, so one second is
            // 10,000,000 ticks, which becomes 1000 ms.
            DateTime start = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1, 0, 0, 0, 0));
            long t = (time.Ticks - start.Ticks) / 10000;  //除10000调整为13位     
            return t;
        }

        /// <summary>
        /// 根据运单响应码获取错误提示
        /// </summary>
        /// <param name="code">响应码</param>
        public static string GetResCodeInfo(string code)
        {
            // Unknown codes return an empty string, which SaveCancelExpressNoByJson treats as
            // having no hint.
            switch (code)
            {
                case "0000": return "请求成功";
                case "7100": return "账号无权限";
                case "7200": return "接口无权限";
                case "7300": return "IP无权限";
                case "7400": return "签名失败";
                case "7500": return "超过单用户日最高访问量";
                case "7501": return "超过日访问量最高值";
                case "7502": return "超过单用户接口QPS最大限制";
                case "7503": return "超过该接口QPS最大限制";
                case "7600": return "头信息header参数中缺少app-key";
                case "7601": return "头信息header参数中缺少sign";
                case "7602": return "头信息header参数中缺少req-time";
                case "7603": return "content-type只支持application/json;utf-8格式";
                case "7604": return "httpmothod只支持post类型";
                case "7605": return "请求body参数不能为空";
                case "7777": return "内部服务错误";
                default: return "";
            }
        }
    }

    /// <summary>
    /// 运达物流API信息。
    /// </summary>
    public class YundaAPIInfo
    {
        /// <summary>
        /// 请求地址。
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 合作伙伴账号。
        /// </summary>
        public string AppKey { get; set; }

        /// <summary>
        /// 合作伙伴密钥。
        /// </summary>
        public string AppSecret { get; set; }

        /// <summary>
        /// 校验用AccessCode。
        /// </summary>
        public string AccessCode { get; set; }

        /// <summary>
        /// 校验用PassWord。
        /// </summary>
        public string PassWord { get; set; }

        /// <summary>
        /// 是否自建仓。
        /// </summary>
        public bool IsWare { get; set; }
    }

}
