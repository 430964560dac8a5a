/*
 * Defines string-typed data holders for AiKuCun goods and orders, and an ApiClient that sends
 * signed calls to the AiKuCun open API. Each public API method fills a parameter dictionary and
 * passes it to CallApi. CallApi adds the shop's credentials, a nonce, a timestamp and ERP tags,
 * then signs the whole set with GetSign and removes the secret. It then sends the request through
 * DoGet or DoPost. The base URL comes from a per-platform database value read in the constructor,
 * or from the fixed default when that value is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using CommonExtend;
using Newtonsoft.Json;
using System.Linq;
using Kingshop.Dal;
using System.Data;
using System.IO.Compression;
using Kingshop.Entity;

namespace Kingshop.Api.AiKuCun
{
    /// <summary>
    /// 爱库存货品信息
    /// </summary>
    public class AiKuCunGoodsInfo
    {
        /// <summary>
        /// Every field is held as a string exactly as exchanged with the platform, including
        /// quantity and settlement price, so callers must convert them before doing arithmetic.
        /// </summary>
        public AiKuCunGoodsInfo()
        {
        }

        /// <summary>
        /// 爱库存系统sku的ID
        /// </summary>
        public string skuid { get; set; }
        /// <summary>
        /// 商品的barCode
        /// </summary>
        public string barcode { get; set; }
        /// <summary>
        /// 品牌ID
        /// </summary>
        public string brandid { get; set; }
        /// <summary>
        /// 品牌名称
        /// </summary>
        public string brandname { get; set; }
        /// <summary>
        /// 商品名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 商品尺码
        /// </summary>
        public string size { get; set; }
        /// <summary>
        /// 商品颜色
        /// </summary>
        public string color { get; set; }
        /// <summary>
        /// 款号
        /// </summary>
        public string kuanhao { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public string num { get; set; }
        /// <summary>
        /// 结算价
        /// </summary>
        public string realsettlementprice { get; set; }
    }
    /// <summary>
    /// 爱库存订单信息
    /// </summary>
    public class AiKuCunOrderInfo
    {
        /// <summary>
        /// Amount, count and times are also strings; goodsList carries the order's lines as
        /// AiKuCunGoodsInfo items and is not initialised here, so it stays null until assigned.
        /// </summary>
        public AiKuCunOrderInfo()
        {
        }

        /// <summary>
        /// 订单在爱库存系统的ID
        /// </summary>
        public string adorderid { get; set; }
        /// <summary>
        /// 爱库存系统活动id
        /// </summary>
        public string activityid { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public string amount { get; set; }
        /// <summary>
        /// 订单商品的总数量
        /// </summary>
        public string count { get; set; }
        /// <summary>
        /// 订单状态
        /// </summary>
        public string orderstatus { get; set; }
        /// <summary>
        /// 物流状态
        /// </summary>
        public string logisticsstatus { get; set; }
        /// <summary>
        /// 下单时间
        /// </summary>
        public string ordertime { get; set; }
        /// <summary>
        /// 支付时间
        /// </summary>
        public string paytime { get; set; }
        /// <summary>
        /// 订单对应的省份
        /// </summary>
        public string province { get; set; }
        /// <summary>
        /// 订单对应的城市
        /// </summary>
        public string city { get; set; }
        /// <summary>
        /// 订单对应的区县
        /// </summary>
        public string county { get; set; }
        /// <summary>
        /// 收件人
        /// </summary>
        public string receiver { get; set; }
        /// <summary>
        /// 收件人电话
        /// </summary>
        public string receiverTel { get; set; }
        /// <summary>
        /// 收货地址
        /// </summary>
        public string receiverAddress { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string remark { get; set; }
        /// <summary>
        /// 爱库存货品列表
        /// </summary>
        public List<AiKuCunGoodsInfo> goodsList { get; set; }
    }
    /// <summary>
    /// 简单调用api 的类，不再重复装饰器模式
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Supplies AppKey, AppSecret, SellerNo and PlatformID; CallApi and the constructor read
        /// these on every request.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;

        #region private fiedls

        /// <summary>
        /// Default host, used only when the database returns no URL for the platform.
        /// </summary>
        private readonly string APIURL = "https://openapi.aikucun.com";

        /// <summary>
        /// Per-platform base URL loaded once at construction; an empty string means APIURL is used
        /// instead.
        /// </summary>
        private string newApiUrl = "";
        #endregion

        #region Constructor

        public ApiClient(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // Each new ApiClient makes this data-access lookup, so the URL is fixed for the
            // lifetime of the instance.
            newApiUrl = new Kingshop.Dal.KS2_Customer().GetApiUrlForPlatformID(_ksCustomerEx.PlatformID);
        }
        #endregion

        /// <summary>
        /// 获取活动列表
        /// </summary>
        /// <param name="ActivityStatus"></param>
        /// <returns></returns>
        public string GetActivityList(int ActivityStatus)
        {
            var method = "/api/v2/activity/list";
            var apiParams = new Dictionary<string, string>();
            // Sent as a GET query parameter, like every other value in this call.
            apiParams.Add("status", Torvoza.Core.ConvertService.ConvertToString(ActivityStatus));
            return CallApi(method, apiParams, true);
        }
        /// <summary>
        /// 获取订单列表
        /// </summary>
        /// <param name="ActivityID"></param>
        /// <param name="page"></param>
        /// <param name="page_size"></param>
        /// <returns></returns>
        public string GetOrderList(string ActivityID, int page, int page_size)
        {
            var method = "/api/v2/order/listall";
            var apiParams = new Dictionary<string, string>();
            // version "2" and withwaybill "1" are fixed on every call; only activity, page and
            // page size vary.
            apiParams.Add("version", "2");
            apiParams.Add("activityid", ActivityID);
            apiParams.Add("page", Torvoza.Core.ConvertService.ConvertToString(page));
            apiParams.Add("pagesize", Torvoza.Core.ConvertService.ConvertToString(page_size));
            apiParams.Add("withwaybill", "1");
            return CallApi(method, apiParams, true);
        }

        /// <summary>
        /// 订单发货
        /// </summary>
        /// <param name="PostData">发货数据</param>
        /// <returns></returns>
        public string Delivery(string PostData)
        {
            var method = "/api/v2/invoice/upload";
            var apiParams = new Dictionary<string, string>();
            apiParams.Add("version", "2");
            // The "body" key is special: DoPost sends its value as the raw request body instead of
            // the query string. CallApi still includes it in the signature, because it signs every
            // parameter.
            apiParams.Add("body", PostData);
            var result = CallApi(method, apiParams);
            return result;
        }

        #region POST/GET相关方法

        /// <summary>
        /// POST请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string DoPost(string url, IDictionary<string, string> data, Encoding encoding = null)
        {
            if (encoding == null)
            { encoding = Encoding.UTF8; }

            // Every key except "body" becomes key=value&. Values are URL-encoded here, but GetSign
            // signs them unencoded.
            var queryString = new StringBuilder();
            string json = "";
            if (data != null && data.Count > 0)
            {
                foreach (var kv in data)
                {
                    if (kv.Key != "body")
                    {
                        queryString.AppendFormat("{0}={1}&", kv.Key, HttpUtility.UrlEncode(kv.Value));
                    }
                    else
                    {
                        json = kv.Value;
                    }
                }
                // Removes the trailing '&' added after the last pair.
                queryString.Length--;
            }

            //重试3次
            int iTryCount = 3;
            string strResponse = string.Empty;

            while (iTryCount > 0)
            {
                iTryCount--;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        // Authentication and signature travel in the query string, while the JSON
                        // body is the request payload.
                        client.Headers.Add("Content-Type", "application/json");
                        byte[] bytes = System.Text.Encoding.ASCII.GetBytes((json));
                        // This sets the process-wide ServicePointManager callback, so it applies
                        // to every later HTTPS request in the application, not only this one.
                        ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidate;
                        var result = client.UploadData(url + "?" + queryString.ToString(), "POST", bytes);
                        // Response bytes are decoded with the given encoding, which is UTF-8 by
                        // default.
                        return encoding.GetString(result);
                    }
                }
                catch
                {
                    // iTryCount reaches 0 only after the third decrement, so only the last failure
                    // escapes.
                    if (iTryCount <= 0)
                    {
                        throw;
                    }

                    TimeSpan ts = new TimeSpan(0, 0, 3);
                    Thread.Sleep(ts);
                }
            }

            return strResponse;
        }
        /// <summary>
        /// GET请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string DoGet(string url, IDictionary<string, string> data, Encoding encoding = null)
        {
            if (encoding == null)
            { encoding = Encoding.UTF8; }

            var queryString = new StringBuilder();
            if (data != null && data.Count > 0)
            {
                foreach (var kv in data)
                {
                    // Unlike DoPost, every pair goes into the query string, including any "body"
                    // key. There is no retry here, and this method sets no certificate callback.
                    queryString.AppendFormat("{0}={1}&", kv.Key, HttpUtility.UrlEncode(kv.Value));
                }
                queryString.Length--;
            }

            string strResponse = string.Empty;
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                var result = client.DownloadData(url + "?" + queryString.ToString());
                return encoding.GetString(result);
            }
        }

        /// <summary>
        /// 验证证书
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="errors"></param>
        public static bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts the server certificate only when the TLS stack reported no policy errors.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        private string CallApi(string method, IDictionary<string, string> apiParams, bool isGet = false)
        {
            var timestr = CommonExtend.ConvertService.ConvertTimeStamp(DateTime.Now).ToString();
            var param = new Dictionary<string, string>();
            param.Add("appid", _ksCustomerEx.AppKey);
            param.Add("appsecret", _ksCustomerEx.AppSecret);
            // A fresh GUID per call acts as the nonce, so two calls never share the same signed
            // string.
            param.Add("noncestr", System.Guid.NewGuid().ToString());
            param.Add("timestamp", timestr);
            param.Add("erp", "自研-示例");
            param.Add("erpversion", "K3");
            // Dictionary.Add throws ArgumentException if a caller passes a key already set above,
            // such as "timestamp".
            foreach (string key in apiParams.Keys)
            {
                param.Add(key, apiParams[key]);
            }
            // The signature covers appsecret, which is then removed, so the secret contributes to
            // the sign but never appears in the request.
            string sign = GetSign(param);
            param.Add("sign", sign);
            param.Remove("appsecret");
            // This runs before the HTTP call, so it is reached even when the request later fails.
            Kingshop.Dal.Tool.CallApiSuccess(_ksCustomerEx.SellerNo, "爱库存", method);
            if (isGet)
            {
                // GET for read calls and POST otherwise, both against newApiUrl when it is set,
                // else APIURL, with the method path appended.
                return DoGet((String.IsNullOrEmpty(newApiUrl) ? APIURL + method : newApiUrl + method), param);
            }
            else
                return DoPost((String.IsNullOrEmpty(newApiUrl) ? APIURL + method : newApiUrl + method), param);
        }

        /// <summary>
        /// Sorts parameters by key and joins them as key=value&amp; using raw values, skipping
        /// empty keys. It then hashes the UTF-8 string with SHA-1 and returns lowercase hex. For
        /// example, {b:"2", a:"1"} becomes "a=1&amp;b=2" before hashing.
        /// </summary>
        public static string GetSign(IDictionary<string, string> data)
        {
            StringBuilder sb = new StringBuilder();
            //排序
            IDictionary<string, string> parameters = new SortedDictionary<string, string>(data);
            var dem = parameters.GetEnumerator();
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key))
                {
                    sb.Append(key).Append("=").Append(value).Append("&");
                }
            }

            // Drops the final '&' so the signed string ends with the last value.
            sb.Length--;
            SHA1 sha256 = SHA1.Create();
            byte[] bytes_sha256_out = sha256.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            StringBuilder stbSign = new StringBuilder();
            for (int i = 0; i < bytes_sha256_out.Length; i++)
            {
                // A byte below 16 formats as a single hex digit and is left-padded, so 0x0A
                // becomes "0a". The 20-byte SHA-1 digest therefore always yields 40 characters.
                string hex = bytes_sha256_out[i].ToString("x");
                if (hex.Length == 1)
                {
                    stbSign.Append("0");
                }
                stbSign.Append(hex);
            }
            return stbSign.ToString();
        }
        #endregion
    }
}
