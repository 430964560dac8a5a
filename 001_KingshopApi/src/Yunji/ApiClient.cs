/*
 * Builds signed requests for a remote open API covering orders, refunds, SKUs, stock, shelf status
 * and shipment, plus a token and phone-decryption service on a second host. Each business method
 * serializes an anonymous object to JSON and passes it with a method name to CallApi. CallApi adds
 * common parameters, signs them with GetSign using the customer's AppSecret, and sends everything
 * through DoPost. DoPost posts the "body" entry as the payload, puts every other entry into the
 * query string, and makes up to three attempts. Keys, user id and the gateway override come from
 * the KSCustomerEx given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;
using System.Security.Cryptography;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;
using Kingshop.Dal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Core;

namespace Kingshop.Api.Yunji
{
    /// <summary>
    /// 云集API客户端
    /// </summary>
    public class ApiClient
    {        
        /// <summary>
        /// Supplies AppKey, AppSecret, RealUserId and SellerNo to every CallApi request and
        /// PlatformID to the constructor; the constructor dereferences it at once, so it must not
        /// be null.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly string APIURL = "https://op.yunjiglobal.com/opgateway/api/openapi/";
        private readonly string APIURL_DecodePhone = "https://esb.yunjiglobal.com/";
        /// <summary>
        /// Gateway address looked up once per instance; CallApi posts to APIURL only when this
        /// comes back null or empty.
        /// </summary>
        private string newApiUrl = "";
        /// <summary>
        /// Used only by GetToken, together with secretKey, against the APIURL_DecodePhone host;
        /// signed gateway calls use the customer's AppKey instead.
        /// </summary>
        private readonly string appKey = "YOUR_APP_KEY";
        private readonly string secretKey = "YOUR_SECRET_KEY";

        /// <summary>
        /// 实例化API客户端实例
        /// </summary>
        public ApiClient(KSCustomerEx ksCustomerEx)
        {           
            _ksCustomerEx = ksCustomerEx;
            // Read in the constructor only, so a changed platform address reaches only clients
            // created afterwards.
            newApiUrl = new KS2_Customer().GetApiUrlForPlatformID(_ksCustomerEx.PlatformID);
        }

        /// <summary>
        /// 云集 - 查询订单列表
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="status">订单最新状态：WAIT_SHOPPER_CONFIRM（10-待结算）、TRADE_FINISHED（已结算）</param>
        /// <returns></returns>
        public string GetOrderList(DateTime startTime, DateTime endTime, string status, int page, int page_size)
        {

            string strMethod = "order.list.get";

            // is_high_perm is always 1; both bounds are formatted to whole seconds in 24-hour time
            // with no offset, so DateTime.Kind and sub-second parts are dropped.
            var req = new
            {
                is_high_perm = 1,
                start_time = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                end_time = endTime.ToString("yyyy-MM-dd HH:mm:ss"),
                status = status,
                page = page,
                page_size = page_size
            };

            var reqJson = JsonConvert.SerializeObject(req);

            // Returns the raw response text; JSON parsing and error checks are left to the caller.
            return CallApi(strMethod, reqJson);
        }

        /// <summary>
        /// 云集 - 查询售后单列表
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public string GetRefundList(DateTime startTime, DateTime endTime, int page, int page_size)
        {

            string strMethod = "refund.list.get";

            // Same time window and paging fields as GetOrderList, without a status filter.
            var req = new
            {
                is_high_perm = 1,
                start_time = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                end_time = endTime.ToString("yyyy-MM-dd HH:mm:ss"),
                page = page,
                page_size = page_size
            };

            var reqJson = JsonConvert.SerializeObject(req);

            return CallApi(strMethod, reqJson);
        }

        /// <summary>
        /// 实时订单:查询实时订单id
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public string GetRealTimeOrderList(DateTime startTime, DateTime endTime, int page, int page_size)
        {

            string strMethod = "tradingorder.list.get";

            // Identical payload to GetRefundList; only the gateway method name differs.
            var req = new
            {
                is_high_perm = 1,
                start_time = startTime.ToString("yyyy-MM-dd HH:mm:ss"),
                end_time = endTime.ToString("yyyy-MM-dd HH:mm:ss"),
                page = page,
                page_size = page_size
            };

            var reqJson = JsonConvert.SerializeObject(req);

            return CallApi(strMethod, reqJson);
        }

        /// <summary>
        /// 云集 - 商品列表查询
        /// </summary>
        public string GetGoodsList(string status, int pageSize, int pageIndex)
        {
            string strMethod = "item.sku.list.get";

            // Parameters arrive as (status, pageSize, pageIndex) and are mapped to item_status,
            // page and page_size; a null status is serialized as JSON null.
            var req = new
            {
                item_status = status,
                page = pageIndex,
                page_size = pageSize
            };

            var reqJson = JsonConvert.SerializeObject(req);

            return CallApi(strMethod, reqJson);
        }

        /// <summary>
        /// 云集 - 批量获取商品价格
        /// </summary>
        public string GetGoodsPriceDetail(string vsku_nos)
        {
            string strMethod = "sku.price.get";

            // vsku_nos is forwarded as one string, so joining several SKU numbers is up to the
            // caller.
            var req = new
            {
                vsku_nos = vsku_nos
            };

            var reqJson = JsonConvert.SerializeObject(req);

            return CallApi(strMethod, reqJson);
        }

        /// <summary>
        /// 云集 - 批量查询商品库存
        /// </summary>
        public string GetGoodsQuantityDetail(string vsku_no)
        {
            string strMethod = "sku.inventory.detail.get";

            // The single vsku_no argument is sent under the plural key vsku_nos as a plain string.
            var req = new
            {
                vsku_nos = vsku_no
            };

            var reqJson = JsonConvert.SerializeObject(req);

            return CallApi(strMethod, reqJson);
        }

        /// <summary>
        /// 云集 - 商品库存上传
        /// </summary>
        public string UpdateSkuStock(string item_id, string vsku_no, int qty)
        {
            string strMethod = "sku.quantity.update";

            // Exactly one SKU entry is sent per call, carrying qty as given.
            List<object> skulist = new List<object>();
            skulist.Add(new
            {
                vsku_no = vsku_no,
                quantity = qty
            }
            );

            // type is fixed at "1"; trace_id is a new Guid per call, while DoPost's retries resend
            // the same serialized body, so all attempts of one call share one trace_id.
            var req = new
            {
                item_id = item_id,
                type = "1",
                skus = skulist,
                trace_id = Guid.NewGuid().ToString()
            };

            var reqJson = JsonConvert.SerializeObject(req);

            return CallApi(strMethod, reqJson);
        }

        /// <summary>
        /// 云集 - 商品上下架
        /// </summary>
        public string UpdateGoodsStatus(string item_ids, string type)
        {
            string strMethod = "items.shelf.status.update";

            // type is sent as status and item_ids as a single string, both unchanged.
            var req = new
            {
                item_ids = item_ids,
                status = type
            };

            var reqJson = JsonConvert.SerializeObject(req);

            return CallApi(strMethod, reqJson);
        }

        /// <summary>
        /// 云集 - 订单发货
        /// </summary>
        public string Delivery(string PostData)
        {
            var method = "logistics.optional.send";            

            // PostData is signed and sent verbatim as the body, so the caller must pass finished
            // JSON.
            var result = CallApi(method, PostData);            

            return result;
        }

        /// <summary>
        /// 云集 - 获取Token
        /// </summary>
        /// <returns></returns>
        public string GetToken()
        {
            var method = "esbcenter/api/thirdparty/login";
            var body = new
            {
                appKey = appKey,
                secretKey = secretKey
            };

            // Only a body entry is given, so DoPost posts the credential JSON to the bare URL with
            // no query string and no token header; the raw reply is returned.
            var reqBody = new Dictionary<string, string>();
            reqBody.Add("body", JsonConvert.SerializeObject(body));
            return DoPost(APIURL_DecodePhone + method, reqBody, null);
        }

        /// <summary>
        /// 云集 - 解密手机号
        /// </summary>
        /// <returns></returns>
        public string GetDecodePhone(string Token, string PostData)
        {
            string _mobile = "";
            // Request and reply are collected here so both can be saved if decoding fails.
            StringBuilder strLog = new StringBuilder();

            var method = "esbcenter/api/thirdparty/queryPhone";            

            var reqBody = new Dictionary<string, string>();
            reqBody.Add("body", PostData);
            strLog.AppendLine("获取云集手机号码请求参数：" + PostData);
            // Token goes out as the token header; no signing parameters are added for this host.
            var result = DoPost(APIURL_DecodePhone + method, reqBody, null, Token);
            strLog.AppendLine("获取云集手机号码请求结果：" + result);

            JObject resultJson = JsonConvert.DeserializeObject(result) as JObject;

            // Only the code yunji-001 is treated as success, after which the number is read from
            // data.mobile; any other code saves the log and throws with the reply's msg, so
            // callers get either a number or an exception.
            if (ConvertService.ConvertToString(resultJson["code"]) == "yunji-001")
            {                    
                _mobile = ConvertService.ConvertToString(resultJson["data"]["mobile"]);
            }
            else
            {
                CommonExtend.Log.SaveLog("云集：获取订单收件人手机号码失败!", strLog.ToString());
                throw new Exception("云集：获取订单收件人手机号码失败!" + ConvertService.ConvertToString(resultJson["msg"]));
            }

            return _mobile;
        }

        /// <summary>
        /// 云集 - 批量解密手机号
        /// </summary>
        /// <returns></returns>
        public string GetDecodePhoneList(string Token, string PostData)
        {
            var method = "esbcenter/api/thirdparty/queryPhoneList";

            var reqBody = new Dictionary<string, string>();
            reqBody.Add("body", PostData);

            // Unlike GetDecodePhone, the reply is returned raw without checking its code.
            var result = DoPost(APIURL_DecodePhone + method, reqBody, null, Token);

            return result;
        }

        /// <summary>
        /// 发送API请求
        /// </summary>
        public static string DoPost(string url, IDictionary<string, string> data,
          Encoding encoding = null, string Token = "")
        {
            // encoding only decodes the response; the request payload is always UTF-8.
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            var builder = new StringBuilder();
            var body = "";

            // Example: {method=m, app_key=a, body=B} yields query method=m&app_key=a and payload
            // B; values are URL-encoded, keys are not, and with no body entry the payload is
            // empty.
            if (data != null && data.Count > 0)
            {
                foreach (var pair in data)
                {
                    if(pair.Key != "body")
                    {
                        builder.AppendFormat("{0}={1}&", pair.Key, HttpUtility.UrlEncode(pair.Value));
                    }
                    else
                    {
                        body = pair.Value;
                    }
                    
                }
                if (builder.Length > 0)
                {
                    // Removes the trailing '&' left by the loop; guarded because a dictionary
                    // holding only body leaves the builder empty.
                    builder.Length--;
                }
            }

            // Three attempts in all: after each of the first two failures the thread sleeps 3
            // seconds and retries, and the third failure is rethrown. Any exception counts,
            // including WebException raised for non-success HTTP statuses.
            int tryCount = 3;
            string result = string.Empty;
            while (tryCount > 0)
            {
                tryCount--;
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers.Add("Content-Type", "application/json");

                        if (!string.IsNullOrEmpty(Token))
                        {
                            wc.Headers.Add("token", Token);
                        }

                        // Encodes the body as UTF-8, so non-ASCII characters (for example
                        // Chinese text in JSON) are sent as given and match the string the
                        // signature is computed over.
                        byte[] sendData = Encoding.UTF8.GetBytes(body);
                        // ServicePointManager is static, so this callback is set process-wide and
                        // also governs other HTTPS connections made by the application.
                        ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidate;

                        // '?' is added only when query parameters exist.
                        byte[] buffer = wc.UploadData(url + (!string.IsNullOrEmpty(builder.ToString()) ? "?" + builder.ToString() : ""), "POST", sendData);
                        return encoding.GetString(buffer);
                    }
                }
                catch (Exception)
                {
                    if (tryCount > 0)
                    {
                        TimeSpan span = new TimeSpan(0, 0, 3);
                        System.Threading.Thread.Sleep(span);
                        continue;
                    }
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// 发送API请求
        /// </summary>
        public static string DoGet(string url, IDictionary<string, string> data,
            Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            // Unlike DoPost, every entry including one named body goes into the query string, '?'
            // is always appended even when data is empty, and there is no retry.
            var builder = new StringBuilder();
            if (data != null && data.Count > 0)
            {
                foreach (var pair in data)
                {
                    builder.AppendFormat("{0}={1}&", pair.Key, HttpUtility.UrlEncode(pair.Value));
                }
                builder.Length--;
            }

            string result = string.Empty;
            using (var wc = new WebClient())
            {
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                byte[] buffer = wc.DownloadData(url + "?" + builder.ToString());
                return encoding.GetString(buffer);
            }
        }

        /// <summary>
        /// 设置证书
        /// </summary>
        /// <param name="sender">对象</param>
        /// <param name="certificate">证书</param>
        /// <param name="chain">X509证书链信息</param>
        /// <param name="errors">SSL错误</param>
        /// <returns>证书校验通过时为true</returns>
        public static bool RemoteCertificateValidate(
          object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
          System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // 仅信任校验通过的证书
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// 发送API请求
        /// </summary>
        private string CallApi(string method, string jsonPostData)
        {
            // Insertion order matters only for the query string; GetSign hashes a key-sorted copy.
            var CommomParas = new Dictionary<string, string>();
            CommomParas.Add("method", method);
            CommomParas.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            CommomParas.Add("format", "json");
            CommomParas.Add("app_key", _ksCustomerEx.AppKey);
            CommomParas.Add("v", "2.0");
            CommomParas.Add("customer_id", _ksCustomerEx.RealUserId);
            CommomParas.Add("sign_method", "md5");
            // The sign covers only entries added so far: isv_id and body come after it, so isv_id
            // is sent unsigned and the body enters the hash separately through jsonPostData.
            var sign = GetSign(CommomParas, jsonPostData, _ksCustomerEx.AppSecret);
            CommomParas.Add("sign", sign);
            CommomParas.Add("isv_id", "YOUR_ISV_ID");//ISV服务商编码 云集商城提供
            CommomParas.Add("body", jsonPostData);
            //没有发送请求前计算一次
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, "云集", method);
            // Tool.CallApiSuccess has already run at this point, so it is invoked even when all
            // three attempts fail.
            return DoPost(string.IsNullOrEmpty(newApiUrl) ? APIURL : newApiUrl, CommomParas);
        }

        /// <summary>
        /// 对公共参数与请求业务参数集合MAP排序后生成签名
        /// </summary>
        /// <param name="ComonParas">公共参数集合MAP</param>
        /// <param name="jsonPostData">业务参数JSON</param>
        /// <param name="AppSecret">用户密钥</param>
        /// <returns>data {客户生成的签名sign}</returns>
        public static string GetSign(IDictionary<string, string> ComonParas, string jsonPostData, string AppSecret)
        {
            // Worked example: secret S, params {method=m, app_key=a, format=json} and body B hash
            // S + app_keya + formatjson + methodm + B + S; the MD5 digest is returned as uppercase
            // hex, which must match the server's computation exactly.
            var sb = new StringBuilder();
            var ComonParasSort = new SortedDictionary<string, string>(ComonParas);//对公共参数Map按key值排序
            var con = ComonParasSort.GetEnumerator();
            //拼接私有密钥
            sb.Append(AppSecret);
            while (con.MoveNext())
            {
                var name = con.Current.Key;
                var value = con.Current.Value;
                //按键名+键值方式拼接MD5计算签名的串
                if (!string.IsNullOrEmpty(name))
                {
                    // A null or empty value still contributes its key name, e.g. an empty
                    // RealUserId adds just customer_id.
                    sb.Append(name).Append(value);
                }
            }
            sb.Append(jsonPostData);//BODY参数
            //拼接私有密钥
            sb.Append(AppSecret);
            // ToUpper makes the hex digest case-stable regardless of how the hashing helper
            // formats it.
            return System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(sb.ToString(), "MD5").ToUpper();
        }
    }
}
