/*
 * Cancels a waybill for a retail order through a remote waybill API. CancelWayBill reads the
 * order's express number and owner from the database, and GetZTOApiInfo loads either warehouse or
 * customer API options. CancelByJson then posts the cancel request through DoPost, which signs the
 * JSON with GetSign, and SaveCancelExpressNoByJson checks the reply. Failures reported by the API
 * become a Code of -1 with a message, while transport or parsing exceptions are logged and
 * rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingshop.Entity;
using Kingshop.Dal;
using System.Data;
using Torvoza.Kingshop.NewDal;
using System.Net;
using Torvoza.Kingshop.Commons;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace Kingshop.Api.ZTO
{
    public class ExpressEBill
    {
        private readonly KS2_ExpressEBill _dalKS2_ExpressEBill = new KS2_ExpressEBill();        

        public ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            ApiResult result = new ApiResult();

            // Only the first returned row is used; with no row, the untouched new ApiResult is
            // returned and nothing is sent.
            var dt = _dalKS2_ExpressEBill.CancelByOrderID(retailOrderID);
            if (dt == null || dt.Rows.Count == 0)
            {
                return result;
            }
            var expressNo = dt.Rows[0]["ExpressNo"].ToString();
            var warehouseNo = dt.Rows[0]["Warehouse_No"].ToString();
            var customerId = dt.Rows[0]["Customer_id"].ToString();

            // A non-blank Warehouse_No selects the warehouse configuration keyed by that number;
            // otherwise the customer configuration keyed by Customer_id is used.
            var isWare = !string.IsNullOrWhiteSpace(warehouseNo);
            var channelId = isWare ? warehouseNo : customerId;
            ZTOAPIInfo apiInfo = GetZTOApiInfo(isWare, channelId);

            //取消面单            
            ApiResult apiRe = CancelByJson(expressNo, apiInfo);
            // Only API-reported failures are mapped here; exceptions from CancelByJson propagate
            // to the caller.
            if (apiRe.Code !=0)
            {
                result.Code = -1;
                result.Msg = "取消失败；详情：" + apiRe.Msg;              
            }
            return result;
        }

        /// <summary>
        /// 取消面单
        /// </summary>
        /// <param name="strExpressNo">面单号</param>
        /// <returns></returns>
        private ApiResult CancelByJson(string strExpressNo, ZTOAPIInfo apiInfo)
        {
            // Url is joined with a leading '/', so an Url ending in '/' yields a double slash.
            string url = apiInfo.Url + "/zto.open.cancelPreOrder";

            ApiResult apiResult = new ApiResult();
            // type "1" with the express number as data; the JSON text serialized here is both
            // signed and sent.
            var requestObj = new
            {
                type = "1",
                data = strExpressNo
            };
            var requestJson = JsonConvert.SerializeObject(requestObj);
            string resJson = string.Empty;
            try
            {
                resJson = DoPost(apiInfo, url, requestJson);
                var responseMsg = string.Empty;
                // A reply whose status is not true yields Code -1 with the API's statusCode and
                // message.
                if (!SaveCancelExpressNoByJson(resJson,out responseMsg))
                {
                    apiResult.Code = -1;
                    apiResult.Msg = responseMsg;
                    return apiResult;
                }

                apiResult.Code = 0;
                return apiResult;
            }
            catch (Exception ex)
            {
                // resJson is still empty here if DoPost itself threw, so the log then shows no
                // response.
                StringBuilder errStr = new StringBuilder();
                errStr.AppendLine("地址：" + url);
                errStr.AppendLine("请求参数：" + requestJson);
                errStr.AppendLine("响应内容：" + resJson);
                CommonExtend.Log.SaveLog("Api.ZTO.ExpressEBill.CancelByJson", ex, errStr.ToString());
                throw;
            }
        }

        /// <summary>
        /// 获取中通API配置
        /// </summary>
        /// <param name="isWare">是否按仓库获取配置，否则按渠道</param>
        /// <param name="channelId">渠道或仓库编号</param>
        private static ZTOAPIInfo GetZTOApiInfo(bool isWare, string channelId)
        {
            // Example: isWare true loads Ware_ZTOApiUrl, Ware_ZTOAppKey, Ware_ZTOAppSecret and
            // Ware_ZTOAccountCustomerId for the warehouse number; false loads the Cust_ keys for
            // the customer id.
            var optionKeys = isWare ? new List<string>
            {
                "Ware_ZTOApiUrl",
                "Ware_ZTOAppKey",
                "Ware_ZTOAppSecret",
                "Ware_ZTOAccountCustomerId"
            } : new List<string>
            {
                "Cust_ZTOApiUrl",
                "Cust_ZTOAppKey",
                "Cust_ZTOAppSecret",
                "Cust_ZTOAccountCustomerId"
            };
            var dt = KS2_Commons.SelectBatchChannelOptions(channelId, optionKeys, isWare);

            // Each field takes the Data of the first row whose Name matches; a missing option
            // becomes an empty string rather than null.
            return new ZTOAPIInfo
            {
                Url = UstomConvert.ToString(dt.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_ZTOApiUrl" : "Cust_ZTOApiUrl"))?["Data"], ""),
                AppKey = UstomConvert.ToString(dt.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_ZTOAppKey" : "Cust_ZTOAppKey"))?["Data"], ""),
                AppSecret = UstomConvert.ToString(dt.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_ZTOAppSecret" : "Cust_ZTOAppSecret"))?["Data"], ""),
                AccountCustomerId = UstomConvert.ToString(dt.AsEnumerable().FirstOrDefault(s => UstomConvert.ToString(s["Name"]) == (isWare ? "Ware_ZTOAccountCustomerId" : "Cust_ZTOAccountCustomerId"))?["Data"], ""),
            };
        }
        
        /// <summary>
        /// 发送api请求
        /// </summary>
        public string DoPost(ZTOAPIInfo ApiInfo, string url, string requestJson)
        {
            using (var wc = new WebClient())
            {
                // x-datadigest is computed over the same string whose UTF-8 bytes are posted, so
                // the two must stay identical.
                wc.Headers.Add("Content-Type", "application/json;charset=UTF-8");
                wc.Headers.Add("x-appKey", ApiInfo.AppKey);
                wc.Headers.Add("x-datadigest", GetSign(requestJson, ApiInfo.AppSecret));                
                byte[] sendData = UTF8Encoding.UTF8.GetBytes(requestJson);
                // Both settings are static and process-wide; this call restricts TLS to 1.2 and
                // installs the certificate callback for every connection in the application.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidate;
                // No retry: any WebClient exception, including a non-success HTTP status, goes
                // straight to CancelByJson.
                byte[] postResult = wc.UploadData(url, "POST", sendData);

                var resultStr = UTF8Encoding.UTF8.GetString(postResult);
                // Request and reply are logged only when the IsWriteDebugLog setting equals "1".
                if (Common.GetSettingsValue("IsWriteDebugLog", "") == "1")
                {
                    CommonExtend.Log.SaveLog(url, "请求参数：" + requestJson + "\r\n返回数据+" + resultStr);
                }
                return resultStr;
            }
        }

        /// <summary>
        /// 签名
        /// </summary>
        private static string GetSign(string content, string appSec)
        {
            // Worked example: content {} with secret k hashes the UTF-8 bytes of {}k; the 16-byte
            // MD5 digest is returned as a 24-character Base64 string.
            var signStr = content + appSec;
            var bytes = Encoding.GetEncoding("UTF-8").GetBytes(signStr);
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                Byte[] hashBytes = md5.ComputeHash(bytes);
                return Convert.ToBase64String(hashBytes);
            }
        }

        /// <summary>
        /// 解析取消回调结果
        /// </summary>
        /// <param name="resJson"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool SaveCancelExpressNoByJson(string resJson,out string msg)
        {
            JObject jobj = JsonConvert.DeserializeObject(resJson) as JObject;
            // status must convert to true; otherwise msg combines statusCode and message and false
            // is returned.
            if (!CommonExtend.ConvertService.ConvertToBool(jobj["status"]))
            {
                msg = "接口调用失败：" + CommonExtend.ConvertService.ConvertToString(jobj["statusCode"]) + "，" + CommonExtend.ConvertService.ConvertToString(jobj["message"]);
                return false;
            }
            msg = null;
            return true;
        }

        private static bool RemoteCertificateValidate(
          object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // 仅信任校验通过的证书
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
    }

    /// <summary>
    /// Connection settings read by GetZTOApiInfo; values missing from the options table are empty
    /// strings.
    /// </summary>
    public class ZTOAPIInfo
    {
        public string Url { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string AccountCustomerId { get; set; }
    }

}
