/*
 * Holds static helpers for HTTP POST calls: a signature built from sorted parameters, two
 * hand-built JSON serialisers for dictionaries, and a form-encoded POST with retries. GetSign and
 * GetJsonString only build strings. DoPost sends the request, sets a process-wide certificate
 * callback that uses RemoteCertificateValidate, and retries failed attempts after a three-second
 * pause.
 */
using System;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Threading;
using System.Collections;
using System.Globalization;

namespace Kingshop.Api
{
    /// <summary>
    /// HTTP POST请求帮助类
    /// </summary>
    public class PostService
    {
        /// <summary>
        /// Accepts a server certificate only when the TLS handshake reports no policy errors.
        /// </summary>
        public static bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        { return errors == SslPolicyErrors.None; }
        /// <summary>
        /// 生成hmac签名 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="secret"></param>
        /// <returns></returns>    
        public static string GetSign(IDictionary<string, string> data, string secret)
        {
            // Sorting by key with the default string comparer fixes the order of the pairs, so the
            // same parameters always give the same signature.
            IDictionary<string, string> js = new SortedDictionary<string, string>(data);

            IEnumerator<KeyValuePair<string, string>> dem = js.GetEnumerator();

            // The string is secret + key1value1 + key2value2 + ... + secret, and a null secret
            // counts as empty. For example, {b:2, a:1} with secret s gives "sa1b2s".
            StringBuilder query = new StringBuilder(secret ?? string.Empty);
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                // Pairs with an empty key are left out of the signed string.
                if (!string.IsNullOrEmpty(key))
                {
                    query.Append(key).Append(value);
                }
            }
            query.Append(secret ?? string.Empty);

            // The result is the MD5 digest of the joined string, returned as hex text by the
            // FormsAuthentication helper.
            string sign = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(query.ToString(), "MD5");

            return sign;
        }

        /// <summary>
        /// 将POST参数字典拼接成JSON格式文本字符串
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string GetJsonString(IDictionary<string, string> data)
        {
            // A null or empty dictionary gives an empty string, not "{}".
            if (data == null || data.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            foreach (KeyValuePair<string, string> kvp in data)
            {
                // Only values are escaped; keys are written as they are. For example, a→1 gives
                // {"a":"1"}.
                sb.AppendFormat("\"{0}\":\"{1}\",", kvp.Key, HttpUtility.JavaScriptStringEncode(kvp.Value));
            }
            // 去掉末尾的逗号 
            sb.Length--;
            sb.Append("}");
            return sb.ToString();
        }

        public static string GetJsonString(IDictionary<string, object> data)
        {
            if (data == null || data.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            foreach (KeyValuePair<string, object> kvp in data)
            {
                // Numbers and other value types, except DateTime, are written without quotes,
                // using the invariant culture so 1.5 never becomes 1,5; bool becomes true or
                // false. Everything else, including null, which becomes "", is quoted and escaped.
                if (kvp.Value is ValueType && !(kvp.Value is DateTime))
                {
                    sb.AppendFormat("\"{0}\":{1},", kvp.Key, kvp.Value is bool ? ((bool)kvp.Value ? "true" : "false") : Convert.ToString(kvp.Value, CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.AppendFormat("\"{0}\":\"{1}\",", kvp.Key, HttpUtility.JavaScriptStringEncode(Convert.ToString(kvp.Value)));
                }

            }
            sb.Length--;
            sb.Append("}");
            return sb.ToString();
        }


        /// <summary>
        /// HTTP POST方式请求数据
        /// </summary>
        /// <param name="url">URL.</param>
        /// <param name="data">POST的数据</param>
        /// <returns></returns>
        public static string DoPost(string url, IDictionary<string, string> data, Encoding encoding = null, int tryTimes = 3)
        {
            // UTF-8 is used to decode the response when no encoding is given.
            if (encoding == null) { encoding = Encoding.UTF8; }
            StringBuilder strBD = new StringBuilder();
            if (data != null && data.Count > 0)
            {
                foreach (KeyValuePair<string, string> kv in data)
                {
                    // Values are URL-encoded but keys are not, giving a body like a=1&b=x%20y once
                    // the trailing & is removed.
                    strBD.AppendFormat("{0}={1}&", kv.Key, HttpUtility.UrlEncode(kv.Value));
                }
                strBD.Length--;
            }
            string param = strBD.ToString();
            string html = string.Empty;
            // Runs at most tryTimes attempts; with tryTimes at 0 or less no request is sent and an
            // empty string is returned.
            while (tryTimes > 0)
            {
                tryTimes--;
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                        //把业务数据包转成字节数组
                        byte[] bytes = Encoding.ASCII.GetBytes(param);
                        //提交请求数据
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(RemoteCertificateValidate);
                        byte[] responseData = wc.UploadData(url, "POST", bytes);
                        html = encoding.GetString(responseData);
                        return html;
                    }
                }
                catch
                {
                    // Waits three seconds between attempts; once the last attempt fails, the
                    // original exception is rethrown.
                    if (tryTimes > 0)
                    {
                        TimeSpan waitTime = new TimeSpan(0, 0, 3);
                        Thread.Sleep(waitTime);
                    }
                    else //直至次数为0
                    {
                        throw;
                    }
                }
            }
            return html;
        }
    }
}
