/*
 * Sends requests to a logistics link gateway as a form post carrying the JSON body, the provider
 * id (the session key), a message type and a digest. The digest is base64(MD5(JSON + secret)),
 * computed with the same UTF-8 encoding used to send the body. The only operation is discarding an
 * electronic waybill, returning the raw response text.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using Torvoza.Common.Dal;
using Torvoza.Json;

namespace Kingshop.Api.CaiNiao
{
    public class ApiClient
    {
        /// <summary>
        /// Sent as the provider id on every request.
        /// </summary>
        private readonly string SessionKey;

        private readonly string URL= "http://link.cainiao.com/gateway/link.do";
        private readonly string AppKey = "YOUR_APP_KEY";
        private readonly string AppSecret = "YOUR_APP_SECRET";
        /// <summary>
        /// UTF-8 is used for the request, the digest bytes and the decoded response. The digest
        /// must be taken over the same bytes the server receives.
        /// </summary>
        System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("utf-8");

        public ApiClient(string sessionKey)
        {
            SessionKey = sessionKey;
        }

        #region 电子面单

        /// <summary>
        /// 菜鸟-云栈电子面单取消
        /// </summary>
        /// <param name="cpCode">物流公司编码</param>
        /// <param name="waybillCode">物流订单号</param>
        /// <returns>json</returns>
        public string CainiaoWaybillCancel(string cpCode, string waybillCode)
        {
            string apiName = "TMS_WAYBILL_DISCARD";
            // The anonymous type's property names become the JSON keys cpCode and waybillCode.
            var model = new { cpCode = cpCode, waybillCode = waybillCode };
            var apiContent = Torvoza.Json.Converter.SerializeObject(model);
            return DoPost(apiName, apiContent);
        }

        #endregion

        /// <summary>
        /// Post数据接口
        /// </summary>
        /// <param name="apiName">API请求名</param>
        /// <param name="apiContent">API请求参数</param>
        /// <returns>返回结果</returns>
        private string DoPost(string apiName, string apiContent)
        {
            // Signs the exact apiContent string that is posted, so the content must not change
            // after this point.
            var dataDigest = DoSign(apiContent, AppSecret);
            var client = new WebClient();
            client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            client.Encoding = encoding;

            var values = new System.Collections.Specialized.NameValueCollection();
            values.Add("logistics_interface", apiContent);
            values.Add("logistic_provider_id", SessionKey);
            values.Add("data_digest", dataDigest);
            values.Add("msg_type", apiName);

            try
            {
                // UploadValues form-encodes the four fields and returns the raw response body
                // bytes.
                var bytes = client.UploadValues(URL, "POST", values);
                var result = encoding.GetString(bytes);
                return result;
            }
            catch (Exception ex)
            {
                // Logs the failure together with the request JSON, then rethrows with the original
                // stack trace, so callers still see the exception.
                Log.Instance.SaveLog("CaiNiao(DoPost)", ex, apiContent);
                throw;
            }
        }

        /// <summary>
        /// 数字签名
        /// </summary>
        /// <param name="content">请求json</param>
        /// <param name="appSecret"></param>
        /// <returns></returns>
        private string DoSign(string content, string appSecret)
        {
            // For example, content "{}" with secret "k" hashes "{}k". The 16-byte MD5 becomes a
            // 24-character base64 string.
            var str = content + appSecret;
            var md5 = MD5.Create();
            var bs = encoding.GetBytes(str);
            var hs = md5.ComputeHash(bs);
            return Convert.ToBase64String(hs);
        }
    }
}
