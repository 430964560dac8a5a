/*
 * Wraps one merchant's calls to a remote order API. Each public operation puts its fields in a
 * dictionary and hands them to CallApi, which reports the call to Tool.CallApiSuccess. CallApi
 * then passes them to DoPost, which turns them into a flat JSON body, POSTs it, and returns the
 * raw response text after up to three attempts. The order and delivery calls read the access token
 * from the static CommonGlobal.CentralAccessToken and put it in the URL, so that token must be set
 * before they run. RefreshSessionKeyOverdue asks for a token with the app key and secret but
 * neither parses nor stores the reply. CallApiPost and GetSign build an MD5-signed query string of
 * common fields while the business fields travel in the body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Security;
using Kingshop.Entity;

namespace Kingshop.Api.Yangtao
{
    /// <summary>
    /// 洋桃api客户端
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// 洋桃接口URL
        /// </summary>
        private readonly string APIURL = "https://admin.yangsc.cn";

        /// <summary>
        /// 传入的商家
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        /// <summary>
        /// 构造新实例
        /// </summary>
        /// <param name="ksCustomerEx">客户</param>
        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            // The merchant supplies SellerNo for call reporting and AppKey, AppSecret and
            // SessionKey for token requests and signing. A null merchant is not rejected here; it
            // fails at the first call that reads one of these.
            _ksCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// Http(GET/POST)方式请求URL
        /// </summary>
        /// <param name="url">URL绝对地址</param>
        /// <param name="data">输入参数集合</param>
        /// <param name="encoding">编码类型，默认utf-8</param>
        /// <returns>返回请求信</returns>
        public static string DoPost(string url, IDictionary<string, string> data, Encoding encoding = null)
        {
            // A null encoding falls back to UTF-8, which is then used both to encode the JSON body
            // and to decode the reply bytes.
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }
            // GetJsonString gives an empty string for null or empty data, so such calls POST an
            // empty body while still declaring the JSON content type.
            string jsonstr = GetJsonString(data);
            // n counts the attempts left, three in all. Attempt 1 fails, so n=2 and the loop
            // sleeps 3 s. Attempt 2 fails, so n=1 and it sleeps again. Attempt 3 fails, so n=0 and
            // the exception is rethrown to the caller.
            var n = 3;
            var result = string.Empty;
            while (n > 0)
            {
                n -= 1;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add("Content-Type", "application/json");
                        byte[] responseData = encoding.GetBytes(jsonstr);
                        // This replaces the process-wide ServicePointManager callback, so it
                        // governs every later HTTPS request in the process, not only the ones this
                        // client sends.
                        ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidate;
                        byte[] result2 = client.UploadData(url, "POST", responseData);
                        result = encoding.GetString(result2);
                        return result;
                    }
                }
                catch
                {
                    // Only the final failure escapes, rethrown with its original stack. Earlier
                    // failures are swallowed and followed by a 3-second wait.
                    if (n <= 0)
                        throw;
                    TimeSpan ts = new TimeSpan(0, 0, 3);
                    System.Threading.Thread.Sleep(ts);
                }
            }

            return result;
        }

        /// <summary>
        /// 验证
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="certificate">certificate</param>
        /// <param name="chain">chain</param>
        /// <param name="errors">errors</param>
        /// <returns>true/false</returns>
        public static bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Returns true only when the TLS layer reported no policy errors. Any name mismatch,
            // chain error or missing certificate rejects the connection.
            return errors == SslPolicyErrors.None;
        }

        #region CommonMethod

        /// <summary>
        /// 调用API
        /// </summary>
        /// <param name="method">方法</param>
        /// <param name="apiParams">参数</param>
        /// <param name="TopParam">TopParam</param>
        /// <returns>调用结果</returns>
        private string CallApi(string method, IDictionary<string, string> apiParams, string TopParam = "")
        {
            DateTime dt = DateTime.Now;
            dt = dt.ToUniversalTime();
            string timestamp = ((dt.Ticks - 621355968000000000L) / 10000000L).ToString();

            // The report is made before the POST, so it happens even when DoPost later throws
            // after its retries.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, "洋桃(洋葱)", method);
            // method is appended straight to the base address, so it may carry its own query
            // string, as the order calls do with "?access_token=...". apiParams becomes the JSON
            // body.
            return DoPost(APIURL + method, apiParams);
        }

        /// <summary>
        /// CallApiPost调用接口
        /// </summary>       
        /// <param name="method">method</param>
        /// <param name="apiParams">apiParams</param>
        /// <param name="TopParam">TopParam（蘑菇街不用的参数传空		string）</param>
        /// <returns>查询结果</returns>

        private string CallApiPost(string method, IDictionary<string, string> apiParams, string TopParam = "")
        {
            // Subtracting the tick count of the Unix epoch and dividing by 10,000,000 ticks per
            // second gives whole UTC seconds since the epoch.
            DateTime dt = DateTime.Now;
            dt = dt.ToUniversalTime();
            string timestamp = ((dt.Ticks - 621355968000000000L) / 10000000L).ToString();
            // nvc gathers the common fields plus the business fields for signing. Dictionary.Add
            // throws if apiParams repeats a common key such as "method", and a null apiParams
            // throws in the loop.
            Dictionary<string, string> nvc = new Dictionary<string, string>();
            nvc.Add("method", method);
            nvc.Add("app_key", _ksCustomerEx.AppKey);
            nvc.Add("access_token", _ksCustomerEx.SessionKey);
            nvc.Add("timestamp", timestamp);
            nvc.Add("format", "json");
            foreach (var key in apiParams.Keys)
            {
                nvc.Add(key, apiParams[key]);
            }
            string sign = GetSign(nvc, _ksCustomerEx.AppSecret, TopParam);
            nvc.Add("sign", sign);

            // Removing the business keys after signing leaves only the common fields and the sign
            // in the query string. For example, apiParams {id:"7"} gives
            // "?method=...&app_key=...&access_token=...&timestamp=...&format=json&sign=..." with
            // the body {"id":"7"}.
            foreach (string key in apiParams.Keys)
            {
                nvc.Remove(key);
            }

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, "洋桃(洋葱)", method);
            return DoPost(APIURL + method + SplicingRequestParameter(nvc), apiParams);
        }

        /// <summary>  
        /// 签名生成算法
        /// </summary>
        /// <param name="data">请求参数集合</param>
        /// <param name="secret">secret</param>
        /// <param name="TopParam">TopParam（蘑菇街不用的参数传空		string）</param>
        /// <returns>返回基于MD5的请求验证码签名</returns>
        public static string GetSign(IDictionary<string, string> data, string secret, string TopParam)
        {
            // 第一步：把字典按Key的字母顺序排序  
            StringBuilder parts = new StringBuilder(secret ?? string.Empty);
            // When TopParam is non-empty and present in data, its name and value go right after
            // the leading secret. The sorted loop then skips it, so it appears exactly once.
            if (!string.IsNullOrEmpty(TopParam) && data.Keys.Contains(TopParam))
            {
                parts.Append(TopParam).Append(data[TopParam]);
            }
            // Keys are ordered by SortedDictionary's default string comparer. For example, secret
            // "s", data {b:"2", a:"1"} and no TopParam give "s" + "a1b2" + "s" = "sa1b2s" before
            // hashing.
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(data);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (key == TopParam)
                    continue;
                // Empty keys are dropped. A null value appends nothing, so its key still appears
                // followed by nothing.
                if (!string.IsNullOrEmpty(key))
                    parts.Append(key).Append(value);
            }
            //第二步：把拼接后的字符串加上secret //第三步：使用MD5加密
            parts.Append(secret ?? string.Empty);
            // HashPasswordForStoringInConfigFile returns the MD5 of the UTF-8 text as 32 uppercase
            // hex characters.
            string sign = FormsAuthentication.HashPasswordForStoringInConfigFile(parts.ToString(), "MD5");
            return sign;
        }

        /// <summary>
        /// 发货接口
        /// </summary>
        /// <param name="EOrderID">EOrderID</param>
        /// <param name="detail">物料号:物料名称:数量;</param>
        /// <returns>查询结果</returns>
        public string Delivery(string EOrderID, string detail)
        {
            // Both order code and detail go in the JSON body. If CommonGlobal.CentralAccessToken
            // is still null, building the URL throws NullReferenceException before any request is
            // made.
            string apiMethod = "/erp/open/api/batchTagShipped";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("platformCode", EOrderID);
            dic.Add("detail", detail);
            string returnResult = CallApi(apiMethod + "?access_token=" + CommonGlobal.CentralAccessToken.Token, dic);
            return returnResult;
        }

        /// <summary>
        /// 根据时间查询订单列表
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <param name="page">page</param>
        /// <param name="pageSize">pageSize</param>
        /// <returns>订单列表</returns>
        public string GetOrderList(DateTime timeFrom, DateTime timeTo, int page, int pageSize)
        {
            // Times are written in local 24-hour form to the second with no zone. Page numbers
            // become strings, so the JSON sends them quoted.
            string apiMethod = "/erp/open/api/orderIndex";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("startTime", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("endTime", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("pageNo", page.ToString());
            dic.Add("pageSize", pageSize.ToString());
            string returnResult = CallApi(apiMethod + "?access_token=" + CommonGlobal.CentralAccessToken.Token, dic);
            return returnResult;
        }

        /// <summary>
        /// 查询订单详情
        /// </summary>
        /// <param name="EOrderID">EOrderID</param>
        /// <returns>订单详情</returns>
        public string GetOrderDetail(string EOrderID)
        {
            // Unlike the other order calls, the token and id both go in the query string,
            // URL-encoded by SplicingRequestParameter. The null body makes DoPost send an empty
            // body.
            string apiMethod = "/erp/open/api/orderDetail";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("access_token", CommonGlobal.CentralAccessToken.Token);
            dic.Add("id", EOrderID);
            string returnResult = CallApi(apiMethod + SplicingRequestParameter(dic), null);
            return returnResult;
        }

        /// <summary>
        /// 查询订单详情
        /// </summary>
        /// <param name="platformCode">订单编码</param>
        /// <returns>订单详情</returns>
        public string GetOrder(string platformCode)
        {
            // Same endpoint as GetOrderList but filtered only by platformCode, with no time range
            // or paging fields.
            string apiMethod = "/erp/open/api/orderIndex";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("platformCode", platformCode);
            string returnResult = CallApi(apiMethod + "?access_token=" + CommonGlobal.CentralAccessToken.Token, dic);
            return returnResult;
        }

        /// <summary>
        /// token过期后刷新token，然后重新调用接口
        /// </summary>
        /// <returns>查询结果</returns>
        public string RefreshSessionKeyOverdue()
        {
            // Uses a full address instead of APIURL plus a method, and calls DoPost directly, so
            // no call report is made. The credentials travel URL-encoded in the query string, and
            // the body is empty.
            string apiMethod = "https://admin.yangsc.cn/erp/open/api/getAccessToken";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("appId", _ksCustomerEx.AppKey);
            dic.Add("secretKey", _ksCustomerEx.AppSecret);
            string returnResult = DoPost(apiMethod + SplicingRequestParameter(dic), null);
            return returnResult;
        }

        /// <summary>
        /// 把字典组装为json字符生
        /// </summary>
        /// <param name="data">Json字典</param>
        /// <returns>Json字符串</returns>
        public static string GetJsonString(IDictionary<string, string> data)
        {
            // Null or empty input yields an empty string rather than "{}".
            if (data == null || data.Count == 0)
                return string.Empty;
            StringBuilder str = new StringBuilder();
            str.Append("{");
            foreach (KeyValuePair<string, string> kvp in data)
            {
                // Each value is written as a quoted string exactly as given, with no character
                // escaping.
                str.AppendFormat("\"{0}\":\"{1}\",", kvp.Key, kvp.Value);
            }
            // At this point data has at least one entry, so the builder always ends with a comma
            // to drop.
            str.Length--;
            str.Append("}");
            // Un-quotes array text. For example, {a:"1", ids:"[1,2]"} becomes
            // {"a":"1","ids":[1,2]}. Any value that starts with "[" or ends with "]" is affected.
            str = str.Replace("\"[", "[");
            str = str.Replace("]\"", "]");
            return str.ToString();
        }

        /// <summary>
        /// 创建HTTP的query字符串
        /// </summary>
        /// <param name="data">需要拼接的key-value集合</param>
        /// <returns>拼接的query字符串</returns>
        private string SplicingRequestParameter(IDictionary<string, string> data)
        {
            // The first pair gets "?" and later pairs get "&". Values are URL-encoded but keys are
            // not. For example, {access_token:"t", id:"A 1"} gives "?access_token=t&id=A+1". An
            // empty dictionary gives "", and null throws.
            var builder = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in data)
            {
                if (builder.Length > 0)
                {
                    builder.Append("&");
                }
                else
                {
                    builder.Append("?");
                }
                builder.Append(kvp.Key);
                builder.Append("=");
                builder.Append(HttpUtility.UrlEncode(kvp.Value));
            }
            return builder.ToString();
        }

        #endregion
    }

    /// <summary>
    /// CommonGlobal
    /// </summary>
    public static class CommonGlobal
    {
        /// <summary>
        /// SessionKey
        /// </summary>
        public static AccessToken CentralAccessToken { get; set; }
    }
}
