/*
 * Calls an Exchange HTTP service to restore a retail order. RestoreRetailOrder sends a token tied
 * to the current day together with the order id. DoPost places every parameter except "body" in
 * the query string under base URL plus "/api" plus the path, and posts the "body" value as JSON
 * content. The reply is deserialized into ExchangeBaseResponse, and its raw text is kept in
 * CenterJson. Request and parse failures are logged with context and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Security;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Cache;
using Torvoza.Core;
using System.Web;
using System.Data.SqlClient;
using Torvoza.Common.Dal;

namespace Kingshop.Api.Exchange
{
    public class ExchangeClient
    {
        private readonly ExchangeApiInfo _apiInfo;

        public ExchangeClient(ExchangeApiInfo apiInfo)
        {

            _apiInfo = apiInfo;
            // _apiInfo is assigned before this check, and a null apiInfo fails with
            // NullReferenceException on the property access.
            if (string.IsNullOrEmpty(apiInfo.ExchangeBaseUrl))
            {
                throw new Exception("[ExchangeAPI] 未设置 ApiAddress ");
            }
        }
        /// <summary>
        /// 还原订单
        /// </summary>
        /// <param name="retailOrderId"></param>
        /// <returns></returns>
        public ExchangeBaseResponse RestoreRetailOrder(string retailOrderId)
        {
            // DoPost prefixes "/api", so the request goes to "/api/CancelTask".
            string apiPath = "/CancelTask";
            Dictionary<string, string> reqParams = new Dictionary<string, string>()
            {
                {"token",GetAccessToken()},
                {"retailOrderID",retailOrderId}
            };
            string resultStr = DoPost(apiPath, reqParams);
            try
            {
                // A reply that cannot be parsed is logged with the order id and the raw text, then
                // rethrown.
                var res = JsonConvert.DeserializeObject<ExchangeBaseResponse>(resultStr);
                res.CenterJson = resultStr;
                return res;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("RestoreRetailOrder", ex, "请求单号:" + retailOrderId + " 返回json:" + resultStr);
                throw ex;
            }
        }
        #region 通用请求
        private string DoPost(string method, IDictionary<string, string> data)
        {
            string apiPath = string.Format("/api{0}", method);
            StringBuilder builder = new StringBuilder();
            string body = string.Empty;
            if (data != null && data.Count > 0)
            {
                foreach (var kv in data)
                {
                    // Only the "body" key becomes the request body; with no such key, as in
                    // RestoreRetailOrder, an empty body is posted.
                    if (kv.Key != "body")
                    {
                        builder.AppendFormat("{0}={1}&", kv.Key, HttpUtility.UrlEncode(kv.Value));
                    }
                    else{
                         body = kv.Value;
                    }
                }
                // Drops the trailing "&" that the loop leaves after the last pair.
                builder.Length -= 1;
            }
            string url = _apiInfo.ExchangeBaseUrl + apiPath;
            string address = url + (builder.ToString().Trim().Length > 0 ? "?" + builder.ToString() : "");
            try
            {
                using (var webClient = new WebClientEx())
                {
                    webClient.Headers.Add("Content-Type", "application/json");
                    byte[] resultBytes;
                    // The body is encoded as ASCII, while the reply is decoded as UTF-8.
                    byte[] postBytes = Encoding.ASCII.GetBytes(body);
                    // ServicePointManager is process-wide, so this callback applies to every HTTPS
                    // request in the AppDomain, not just this client.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(RemoteCertificateValidate);
                    // 120000 ms, two minutes, which WebClientEx applies to both Timeout and
                    // ReadWriteTimeout.
                    webClient.Timeout = 120000;
                    resultBytes = webClient.UploadData(address, "POST", postBytes);
                    string result = Encoding.UTF8.GetString(resultBytes);
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("DoPost", ex, "Address:" + url + " Message:" + ex.Message);
                throw ex;
            }
        }

        public static bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts a certificate only when there are no SSL policy errors.
            return errors == SslPolicyErrors.None;
        }

        private string GetAccessToken()
        {
            // The token is the lowercase 32-character MD5 of the local yyyyMMdd date plus a fixed
            // suffix, so it changes at local midnight.
            string key = DateTime.Now.ToString("yyyyMMdd");

            return MD5(key + "YOUR_TOKEN_SALT", 32);
        }

        private static string MD5(string str, int code)
        {
            // Substring(8, 16) keeps the 16 characters at zero-based positions 8 through 23 of the
            // lowercased hash; any other code value returns all 32 characters.
            if (code == 16) //16位MD5加密（取32位加密的9~25字符） 
            {
                return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").ToLower().Substring(8, 16);
            }
            else//32位加密
            {
                return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").ToLower();
            }
        }
        #endregion

        private class WebClientEx : WebClient
        {
            public int Timeout = 0;
            protected override WebRequest GetWebRequest(Uri address)
            {
                HttpWebRequest result = (HttpWebRequest)base.GetWebRequest(address);
                // With the default value 0, the request keeps the framework's own timeouts.
                if (Timeout > 0)
                {
                    result.Timeout = Timeout;
                    result.ReadWriteTimeout = Timeout;
                }
                return result;
            }
        }
    }
}
