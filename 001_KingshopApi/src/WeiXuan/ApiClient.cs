/*
 * Builds and sends signed requests to a shop open API gateway for one seller. Each business method
 * packs its arguments into a string dictionary and passes it with a method name to CallApi or
 * CallApiPost, which add app key, access token, Unix timestamp and format, sign everything with
 * GetSign and post through PostService.DoPost. Parameters travel in the query string built by
 * SplicingRequestParameter, except that CallApiPost moves the business parameters into the request
 * body after signing. Business methods return the string DoPost gives back without parsing it.
 * RefreshSessionKeyOverdue alone skips signing and posts credentials to a separate token endpoint.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Kingshop.Api.WeiXuan
{
    public class ApiClient
    {
        /// <summary>
        /// Gateway address to which CallApi and CallApiPost append their query strings.
        /// </summary>
        private readonly string APIURL = "https://openapi.xiaodian.com/invoke";
        /// <summary>
        /// Supplies AppKey, SessionKey (sent as access_token), AppSecret for signing and SellerNo
        /// for Tool.CallApiSuccess.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;

        private readonly string _platformName = "蘑菇街.微选小店";

        public ApiClient(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        #region CallApi
        /// <summary>
        /// Signs and sends all parameters in the query string with no request body; TopParam names
        /// a parameter that GetSign places first.
        /// </summary>
        private string CallApi(string method, IDictionary<string, string> apiParams, string TopParam = "")
        {
            DateTime dtForTimestap = DateTime.Now.ToUniversalTime();
            // Whole seconds since 1970-01-01 UTC: the tick difference divided by 10,000,000 ticks
            // per second, e.g. 1,700,000,000.5 seconds becomes "1700000000".
            string timestamp = ((dtForTimestap.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000).ToString();

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("method", method);
            parameters.Add("app_key", _ksCustomerEx.AppKey);
            parameters.Add("access_token", _ksCustomerEx.SessionKey);
            parameters.Add("timestamp", timestamp);
            parameters.Add("format", "json");

            // Business keys are added after the system keys, so a business key such as "method" or
            // "timestamp" makes Dictionary.Add throw ArgumentException.
            foreach (string key in apiParams.Keys)
            {
                parameters.Add(key, apiParams[key]);
            }

            // The signature covers every parameter collected so far; "sign" is added afterwards
            // and is therefore never part of its own input.
            string signValue = GetSign(parameters, _ksCustomerEx.AppSecret, TopParam);
            parameters.Add("sign", signValue);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, method);
            return PostService.DoPost(APIURL + SplicingRequestParameter(parameters), null, null, 3);
        }

        /// <summary>
        /// Like CallApi, but the business parameters are signed and then sent in the body instead
        /// of the query string.
        /// </summary>
        private string CallApiPost(string method, IDictionary<string, string> apiParams, string TopParam = "")
        {
            DateTime dtForTimestap = DateTime.Now.ToUniversalTime();
            string timestamp = ((dtForTimestap.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000).ToString();

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("method", method);
            parameters.Add("app_key", _ksCustomerEx.AppKey);
            parameters.Add("access_token", _ksCustomerEx.SessionKey);
            parameters.Add("timestamp", timestamp);
            parameters.Add("format", "json");

            foreach (string key in apiParams.Keys)
            {
                parameters.Add(key, apiParams[key]);
            }

            string signValue = GetSign(parameters, _ksCustomerEx.AppSecret, TopParam);
            parameters.Add("sign", signValue);
            // Removing the business keys after signing leaves only system parameters and the sign
            // in the URL, while the server still gets a signature computed over all of them.
            foreach (string key in apiParams.Keys)
            {
                parameters.Remove(key);
            }
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, method);
            return PostService.DoPost(APIURL + SplicingRequestParameter(parameters), apiParams, null, 3);
        }

        /// <summary>
        /// 生成签名
        /// </summary>
        /// <param name="data"></param>
        /// <param name="secret"></param>
        /// <returns></returns>
        public static string GetSign(IDictionary<string, string> data, string secret, string TopParam)
        {
            // The input string is secret, then the TopParam pair if present, then every other key
            // and value in sorted key order, then the secret again; a null secret counts as empty.
            StringBuilder parameters = new StringBuilder(secret ?? string.Empty);

            // Placing TopParam first only applies when that key is really present; otherwise it is
            // sorted with the rest.
            if (!string.IsNullOrEmpty(TopParam) && data.Keys.Contains(TopParam))
            {
                parameters.Append(TopParam).Append(data[TopParam]);
            }
            // Sorting uses the default string comparer; e.g. with secret S and parameters b=2, a=1
            // the string is "Sa1b2S".
            IDictionary<string, string> sortData = new SortedDictionary<string, string>(data);
            foreach (var item in sortData)
            {
                // The TopParam pair was already written above, so it is skipped here to keep it
                // from appearing twice.
                if (item.Key == TopParam)
                {
                    // 已经添加了参数，此处不需要再重复添加
                }
                else if (!string.IsNullOrEmpty(item.Key))
                {
                    parameters.Append(item.Key).Append(item.Value);
                }
            }
            parameters.Append(secret ?? string.Empty);
            // HashPasswordForStoringInConfigFile with "MD5" returns the MD5 digest as uppercase
            // hex.
            string sign = FormsAuthentication.HashPasswordForStoringInConfigFile(parameters.ToString(), "MD5");
            return sign;
        }
        #endregion

        #region Api业务方法
        /// <summary>
        /// 获取在线商品
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public string GetOnlineGoods(int pageIndex, int pageSize, int isShelf)
        {
            string method = "xiaodian.item.onsale.get";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // These three values go straight into the query string as separate parameters, with no
            // JSON wrapping.
            parameters.Add("isShelf", isShelf.ToString());
            parameters.Add("page", pageIndex.ToString());
            parameters.Add("pageSize", pageSize.ToString());
            string jsonRet = CallApi(method, parameters);
            return jsonRet;
        }

        /// <summary>
        /// 获取sku
        /// </summary>
        /// <param name="itemId">商品Id</param>
        /// <returns></returns>
        public string GetSKU(string itemId)
        {
            string method = "xiaodian.item.getRichItem";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("itemId", itemId);

            string jsonRet = CallApi(method, parameters);
            return jsonRet;
        }
        /// <summary>
        /// 通过Sku_ID获取sku在线库存
        /// </summary>
        /// <param name="Sku_ID"></param>
        /// <returns></returns>
        public string GetOnLineStockBySkuKey(string Sku_ID)
        {
            string method = "xiaodian.item.getStock";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("skuIds", Sku_ID);
            // The only business method that uses CallApiPost, so skuIds travels in the body rather
            // than the URL.
            string jsonRet = CallApiPost(method, parameters);
            return jsonRet;
        }
        /// <summary>
        /// 更新sku库存
        /// </summary>
        /// <param name="sku_Id"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public string UpdateSkuStock(string sku_Id, int quantity)
        {
            string method = "xiaodian.item.skustock.update";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("skuId", sku_Id);
            parameters.Add("stock", quantity.ToString());
            string jsonRet = CallApi(method, parameters);
            return jsonRet;
        }
        /// <summary>
        /// 商品下架
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public string ItemDelisting(string itemId)
        {
            string method = "xiaodian.item.offShelf";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("itemId", itemId);
            string jsonRet = CallApi(method, parameters);
            return jsonRet;
        }
        /// <summary>
        /// 商品上架
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public string ItemListing(string itemId)
        {
            string method = "xiaodian.item.onShelf";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("itemId", itemId);
            string jsonRet = CallApi(method, parameters);
            return jsonRet;
        }
        /// <summary>
        /// 获取已售出订单列表
        /// </summary>
        /// <param name="timeFrom">起始时间 yyyy-MM-dd HH:mm:ss</param>
        /// <param name="timeTo">结束时间 yyyy-MM-dd HH:mm:ss</param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public string GetOrderList(DateTime timeFrom, DateTime timeTo, int page, int pageSize)
        {
            string method = "xiaodian.trade.sold.get";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("startUpdated", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("endUpdated", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            parameters.Add("page", page.ToString());
            parameters.Add("pageSize", pageSize.ToString());
            // The four filters are serialized into one JSON string sent as the single parameter
            // "Params".
            string jsonParams = PostService.GetJsonString(parameters);
            parameters.Clear();
            parameters.Add("Params", jsonParams);
            // Passing "Params" as TopParam puts it right after the leading secret in the signature
            // string.
            string jsonRet = CallApi(method, parameters, "Params");
            return jsonRet;
        }
        /// <summary>
        /// 刷新过期的SessionKey
        /// </summary>
        /// <param name="refresh_token">刷新token</param>
        /// <returns></returns>
        public string RefreshSessionKeyOverdue(string refresh_token)
        {
            // Token endpoint, separate from the invoke gateway.
            string url = "https://oauth.xiaodian.com/token";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("app_key", _ksCustomerEx.AppKey);
            parameters.Add("app_secret", _ksCustomerEx.AppSecret);
            parameters.Add("grant_type", "refresh_token");
            parameters.Add("refresh_token", refresh_token);
            // Posts the app key, secret and refresh token in the query string with no signature
            // and without calling Tool.CallApiSuccess.
            string jsonRet = PostService.DoPost(url + SplicingRequestParameter(parameters), null, null, 3);
            return jsonRet;
        }

        /// <summary>
        /// 根据商家EHWS订单ID获取订单详细信息
        /// </summary>
        /// <param name="EOrderID"></param>
        /// <returns></returns>
        public string GetOrder(string EOrderID)
        {
            string method = "xiaodian.trade.get";
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("shopOrderId", EOrderID);
            // The order id is serialized to JSON and sent as the single parameter
            // openApiOrderDetailReqDto.
            string jsonParams = PostService.GetJsonString(parameters);
            parameters.Clear();
            parameters.Add("openApiOrderDetailReqDto", jsonParams);
            string jsonRet = CallApi(method, parameters);
            return jsonRet;
        }

        /// <summary>
        /// 订单发货
        /// </summary>
        /// <param name="EOrderID"></param>
        /// <param name="expressCode"></param>
        /// <param name="express_no"></param>
        /// <param name="needSplit"></param>
        /// <param name="childOrderID"></param>
        /// <returns></returns>
        public string Delivery(string EOrderID, string expressCode, string express_no, bool needSplit, string[] childOrderID)
        {
            string method = "xiaodian.logistics.online.send";
            Dictionary<string, string> parameters_one = new Dictionary<string, string>();
            parameters_one["shipType"] = "0";
            // With needSplit the child order ids are sent as a JSON array in itemOrderList;
            // otherwise the whole order is shipped by shopOrderId.
            if (needSplit)
            {
                string OrderIdJson = Newtonsoft.Json.JsonConvert.SerializeObject(childOrderID);

                parameters_one["needSplit"] = "true";
                parameters_one["itemOrderList"] = OrderIdJson;
            }
            else
            {
                parameters_one["needSplit"] = "false";
                parameters_one["shopOrderId"] = EOrderID;
            }
            parameters_one["expressCode"] = expressCode;
            parameters_one["expressId"] = express_no;
            // The consign fields are serialized as one JSON object, which is then sent as the
            // string value of openAPIOrderConsignReqDTO.
            string jsonParams = Newtonsoft.Json.JsonConvert.SerializeObject(parameters_one);
            Dictionary<string, string> parameters2 = new Dictionary<string, string>();
            parameters2["openAPIOrderConsignReqDTO"] = jsonParams;
            string jsonRet = CallApi(method, parameters2);
            return jsonRet;
        }

        #endregion

        private string SplicingRequestParameter(IDictionary<string, string> data)
        {
            StringBuilder sbParameters = new StringBuilder();
            // Keys are written in the dictionary's enumeration order; "?" precedes the first pair
            // and "&" each later one, and an empty dictionary yields an empty string.
            foreach (KeyValuePair<string, string> kv in data)
            {
                if (sbParameters.Length > 0)
                {
                    sbParameters.Append("&");
                }
                else
                {
                    sbParameters.Append("?");
                }
                sbParameters.Append(kv.Key);
                sbParameters.Append("=");
                // Only values are URL-encoded, keys are written as they are; e.g. {a: "x y", b:
                // "1"} becomes "?a=x+y&b=1".
                sbParameters.Append(System.Web.HttpUtility.UrlEncode(kv.Value));
            }
            return sbParameters.ToString();
        }
    }
}
