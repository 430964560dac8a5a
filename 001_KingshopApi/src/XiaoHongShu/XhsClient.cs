/*
 * Signed HTTP client for the Xiaohongshu Ark open API, bound to one store's credentials. Each
 * public endpoint method builds a path and a parameter dictionary, passes the path to
 * Tool.CallApiSuccess, and sends the request through CallApi. It then deserializes the JSON text
 * into the matching result type. CallApi signs the path plus the sorted parameters, including
 * app-key and timestamp, and sends app-key, timestamp and sign as headers. Only the business
 * parameters go into the query string. Helper methods convert timestamps in both directions, and
 * GetResponseAsString reads the response body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Kingshop.Entity;
using Newtonsoft.Json;

namespace Kingshop.Api.XiaoHongShu
{
    public class XhsClient
    {
        /// <summary>
        /// CallApi puts this prefix in front of each path, but the signature covers only the path
        /// and its parameters.
        /// </summary>
        private static readonly string BASE_URL = "https://ark.xiaohongshu.com";
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly string _platformName = "小红书";

        public XhsClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        #region 1.商品基础服务

        /// <summary>
        /// 分页查询，在售商品基础信息接口
        /// </summary>
        /// <param name="pageIndex">商品的页码</param>
        /// <param name="pageSize">指定每页返回的个数</param>
        /// <returns>BaseGoodsPageResult</returns>
        public BaseGoodsPageResult GetOnSaleBaseGoods(int pageIndex, int pageSize = 50)
        {
            // pageIndex is sent as page_no, and status is fixed at "2" for every call.
            string url = "/ark/open_api/v1/items/lite";
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("status", "2");

            parameters.Add("page_no", pageIndex.ToString());
            parameters.Add("page_size", pageSize.ToString());
            // Tool.CallApiSuccess runs before the request is sent, so it still runs when the
            // request later throws.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v1/items/lite");
            var text = CallApi(url, parameters);
            return JsonConvert.DeserializeObject<BaseGoodsPageResult>(text);
        }

        /// <summary>
        /// 分页查询，在售商品基础信息接口（旧）
        /// </summary>
        /// <param name="pageIndex">商品的页码</param>
        /// <param name="pageSize">指定每页返回的个数</param>
        /// <returns>BaseGoodsPageResult</returns>
        public BaseGoodsPageResult GetOnSaleBaseGoods_V0(int pageIndex, int pageSize = 50)
        {
            // Same parameters as GetOnSaleBaseGoods, sent to the older path.
            string url = "/ark/open_api/v0/items_lite";
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("status", "2");
            parameters.Add("page_no", pageIndex.ToString());
            parameters.Add("page_size", pageSize.ToString());
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v0/items_lite");
            var text = CallApi(url, parameters);
            return JsonConvert.DeserializeObject<BaseGoodsPageResult>(text);
        }

        /// <summary>
        ///商品上下架
        /// </summary>
        /// <param name="id">商品的唯一标识</param>
        /// <param name="lAvailable">是否上下架：True：上架 False：下架</param>
        /// <returns></returns>
        public BaseResult SetAvailable(string id, bool lAvailable)
        {
            // The id goes into the path. available is sent as a query parameter on a GET, using
            // bool.ToString, so the value is "True" or "False".
            string url = string.Format("/ark/open_api/v1/item/{0}/availability", id);
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("available", lAvailable.ToString());
            // The path template is passed with {0} still unfilled, not the formatted url.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v1/item/{0}/availability");
            var text = CallApi(url, parameters);
            return JsonConvert.DeserializeObject<BaseResult>(text);
        }

        /// <summary>
        ///商品上下架（旧）
        /// </summary>
        /// <param name="id">商品的唯一标识</param>
        /// <param name="lAvailable">是否上下架：True：上架 False：下架 true:上货/上架； false下货/下架</param>
        /// <returns></returns>
        public AvailableResult SetAvailable_V0(string id, bool lAvailable)
        {
            // Same parameters as SetAvailable, sent to the older per-item path.
            string url = string.Format("/ark/open_api/v0/items/{0}", id);
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("available", lAvailable.ToString());
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v0/items/{0}");
            var text = CallApi(url, parameters);
            return JsonConvert.DeserializeObject<AvailableResult>(text);
        }

        #endregion

        #region 2.商品库存服务

        /// <summary>
        /// 根据商品ID查询商品数量
        /// </summary>
        /// <param name="item_id"></param>
        /// <returns></returns>
        public StockResult GetStockQt(string item_id)
        {
            // With an empty parameter dictionary, the query string is empty; only app-key and
            // timestamp are signed.
            string url = string.Format("/ark/open_api/v0/items/{0}/stock", item_id);
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v0/items/{0}/stock");
            var text = CallApi(url, parameters);
            return JsonConvert.DeserializeObject<StockResult>(text);
        }

        /// <summary>
        /// 更新商品数量
        /// </summary>
        /// <param name="item_id"></param>
        /// <param name="stockQt"></param>
        /// <returns></returns>
        public BaseResult UpdateStockQt(string item_id, int stockQt)
        {
            string url = string.Format("/ark/open_api/v0/inventories/item/{0}", item_id);
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            // A stockQt of 5 serializes to {"stock":5}, which CallApi writes as a UTF-8 PUT body.
            string requestBody = JsonConvert.SerializeObject(new { stock = stockQt });
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v0/inventories/item/{0}");
            var text = CallApi(url, parameters, "PUT", requestBody);
            return JsonConvert.DeserializeObject<BaseResult>(text);
        }

        #endregion

        #region 3.订单服务

        public OrderPageResult GetOrders(DateTime start_time, DateTime end_time, int page_no, int page_size = 50, string status = "")
        {
            string url = "/ark/open_api/v0/packages";
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            // Both bounds go through GetTimeStamp, so their seconds are dropped before sending.
            parameters.Add("start_time", GetTimeStamp(start_time));
            parameters.Add("end_time", GetTimeStamp(end_time));
            parameters.Add("page_no", page_no.ToString());
            parameters.Add("page_size", page_size.ToString());
            // status is added to the query and the signature only when it is non-empty.
            if (!string.IsNullOrEmpty(status))
            {
                parameters.Add("status", status);
            }

            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v0/packages");
            var text = CallApi(url, parameters);
            return JsonConvert.DeserializeObject<OrderPageResult>(text);
        }

        public OrderDetailResult GetOrderDetail(string package_id)
        {
            string url = string.Format("/ark/open_api/v0/packages/{0}", package_id);
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v0/packages/{0}");
            var text = CallApi(url, parameters);
            return JsonConvert.DeserializeObject<OrderDetailResult>(text);
        }

        public BaseResult OrderDelivery(string package_id, string status, string express_company_code, string express_no)
        {
            // Same path as GetOrderDetail, but sent as a PUT whose JSON body carries status,
            // express_company_code and express_no.
            string url = string.Format("/ark/open_api/v0/packages/{0}", package_id);
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            string requestBody = JsonConvert.SerializeObject(new { status = status, express_company_code = express_company_code, express_no = express_no });
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "/ark/open_api/v0/packages/{0}");
            var text = CallApi(url, parameters, "PUT", requestBody);
            BaseResult set = JsonConvert.DeserializeObject<BaseResult>(text);
            return set;
        }

        #endregion

        #region 5.物流

        /// <summary>
        /// 查询支持的快递公司列表
        /// </summary>
        /// <returns></returns>
        public ExpressCompanyResult GetExpressCompany()
        {
            // With no format arguments, url is the literal path.
            string url = string.Format("/ark/open_api/v0/express_companies");
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, url);
            var text = CallApi(url, parameters);
            return JsonConvert.DeserializeObject<ExpressCompanyResult>(text);
        }

        #endregion

        #region common

        /// <summary>
        /// webMathod defaults to GET, and a body is written only when requestBody is non-empty. The
        /// return value is the raw response text, which the callers deserialize.
        /// </summary>
        public string CallApi(string url, IDictionary<string, string> apiParams, string webMathod = "GET", string requestBody = "")
        {
            // One timestamp value is used both in the signature and in the header, so the two
            // always match.
            string timestamp = GetTimeStamp();
            IDictionary<string, string> allParams = new Dictionary<string, string>();
            allParams.Add("app-key", _ksCustomerEx.AppKey);
            allParams.Add("timestamp", timestamp);
            foreach (var item in apiParams.Keys)
            {
                allParams.Add(item, apiParams[item]);
            }
            // The signed set is app-key, timestamp and every caller parameter; a caller key named
            // app-key or timestamp would make Dictionary.Add throw.
            string sign = GetSignRequestString(url, allParams, _ksCustomerEx.AppSecret);
            // This copy holds only the caller's parameters, because app-key and timestamp travel
            // as headers instead of query values.
            IDictionary<string, string> apiParams2 = new Dictionary<string, string>();
            foreach (var item in apiParams.Keys)
            {
                apiParams2.Add(item, apiParams[item]);
            }
            string queryString = BuildHttpQueryString(apiParams2);
            string requestUri = BASE_URL + url;
            if (!string.IsNullOrEmpty(queryString)) requestUri = requestUri + "?" + queryString;
            HttpWebRequest request = GetWebRequest(requestUri, webMathod);
            request.ContentType = "application/json;charset=utf-8";
            request.Headers.Add("timestamp", timestamp);
            request.Headers.Add("app-key", _ksCustomerEx.AppKey);
            request.Headers.Add("sign", sign);
            // The body bytes are not part of the signed string.
            if (!string.IsNullOrEmpty(requestBody))
            {
                byte[] data = Encoding.UTF8.GetBytes(requestBody);
                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
            }
            // HttpWebRequest throws WebException for non-success status codes, so an error body
            // never reaches GetResponseAsString here.
            HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse();
            Encoding encoding = System.Text.Encoding.Default;
            // The response charset is used when the server sends one; otherwise Encoding.Default
            // decodes the body.
            if (!string.IsNullOrEmpty(httpWebResponse.CharacterSet)) encoding = System.Text.Encoding.GetEncoding(httpWebResponse.CharacterSet);
            return GetResponseAsString(httpWebResponse, encoding);
        }

        public HttpWebRequest GetWebRequest(string url, string method)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = method;
            webRequest.KeepAlive = true;
            // The timeout is in milliseconds, so 100000 means 100 seconds.
            webRequest.Timeout = 100000;
            return webRequest;
        }

        public bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// 秒级时间戳
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public double ToTimestamp(DateTime value)
        {
            // Seconds and milliseconds are dropped, so a value of 10:15:42 gives the timestamp for
            // 10:15:00 and results move in whole minutes.
            DateTime d = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0);
            // Treats value as local time: the epoch is moved to local time before subtracting.
            TimeSpan span = d - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();

            return span.TotalSeconds;
        }

        /// <summary>
        /// 时间戳转换为日期时间
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public DateTime ConvertTimestamp(double timestamp)
        {
            // This is the inverse of ToTimestamp without its truncation: the seconds are added to
            // the UTC epoch and the result is converted to local time.
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return startTime.AddSeconds(timestamp).ToLocalTime();
        }

        public DateTime ConvertTimestamp(string timestamp)
        {
            // Double.Parse throws on empty or non-numeric text and reads the number with the
            // current culture.
            return ConvertTimestamp(Double.Parse(timestamp));
        }

        public string GetTimeStamp()
        {
            // Every request timestamp uses the current local time with its seconds dropped.
            return ToTimestamp(DateTime.Now).ToString();
        }

        public string GetTimeStamp(DateTime value)
        {
            return ToTimestamp(value).ToString();
        }

        /// <summary>
        /// Pairs keep dictionary order. Only the values are URL-encoded, so a parameter such as
        /// page_no=1 appears unchanged.
        /// </summary>
        private string BuildHttpQueryString(IDictionary<string, string> data)
        {
            StringBuilder postParamDataBuilder = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in data)
            {
                if (postParamDataBuilder.Length > 0) postParamDataBuilder.Append("&");
                postParamDataBuilder.Append(kv.Key);
                postParamDataBuilder.Append("=");
                postParamDataBuilder.Append(HttpUtility.UrlEncode(kv.Value));
            }
            return postParamDataBuilder.ToString();
        }

        private string GetSignRequestString(string url, IDictionary<string, string> parameters, string appSecret)
        {
            // Keys are ordered with the default string comparer, so the signed order can differ
            // from the insertion order used in the query string.
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(parameters);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();

            bool hasParam = false;

            // For the path /ark/open_api/v0/packages/{id} with keys app-key=K and timestamp=T, the
            // signed text is the path, "?", app-key=K&timestamp=T, then the secret.
            StringBuilder query = new StringBuilder();
            query.Append(url);
            query.Append("?");
            while (dem.MoveNext())
            {
                string name = dem.Current.Key;
                string value = dem.Current.Value;
                if (hasParam) query.Append("&");
                query.Append(name);
                query.Append("=");
                query.Append(HttpUtility.UrlEncode(value));
                hasParam = true;
            }
            // The secret is appended straight after the last value, with no separator.
            query.Append(appSecret);

            MD5 md5 = MD5.Create();
            // The text is encoded as GBK before hashing, so non-ASCII characters must match the
            // server's byte form for the sign to agree.
            byte[] dateBuffer = md5.ComputeHash(Encoding.GetEncoding("GBK").GetBytes(query.ToString()));
            StringBuilder md5Builder = new StringBuilder();

            // Each of the 16 hash bytes becomes two lowercase hex characters, giving a
            // 32-character sign.
            for (int i = 0; i < dateBuffer.Length; i++)
            {
                string temp = dateBuffer[i].ToString("x2");
                if (temp.Length == 1)
                {
                    md5Builder.Append("0");
                }
                md5Builder.Append(temp);
            }
            return md5Builder.ToString();
        }

        private string GetResponseAsString(HttpWebResponse rsp, Encoding encoding)
        {
            StringBuilder result = new StringBuilder();
            Stream stream = null;
            StreamReader reader = null;

            try
            {
                // 以字符流的方式读取HTTP响应
                stream = rsp.GetResponseStream();
                // The caller chooses the decoder from the response charset or the default.
                reader = new StreamReader(stream, encoding);

                // 每次读取不大于256个字符，并写入字符串
                Char[] buffer = new Char[256];
                int readBytes = 0;
                // The loop reads at most 256 characters at a time until Read returns 0, which
                // marks the end of the stream.
                while ((readBytes = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    result.Append(buffer, 0, readBytes);
                }

            }
            finally
            {
                // 释放资源
                if (reader != null) reader.Close();
                // The reader, the stream and the response are all closed even if reading throws.
                if (stream != null) stream.Close();
                if (rsp != null) rsp.Close();
            }

            return result.ToString();
        }

        #endregion
    }
}
