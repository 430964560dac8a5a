/*
 * Wraps the Mogujie open-platform HTTP API for one shop account. Each public method puts its
 * business fields into a string dictionary and hands it to CallApi or CallApiPost. Those two add
 * the shared system fields, sign the whole set with GetSign, send it through PostService.DoPost
 * and return the raw JSON reply unparsed. The app key, secret and access token all come from the
 * KSCustomerEx given to the constructor, so one instance serves one shop. Token refresh is the
 * exception: it goes to a separate OAuth endpoint without a signature.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Collections;
using Kingshop.Entity;
using System.Web.Security;
using Torvoza.Core;
using Newtonsoft.Json;
using System.Web;
using System.Security.Cryptography;

namespace Kingshop.Api.Mogujie
{
    /// <summary>
    /// Holds no per-call state beyond the account passed in, so calls can be made in any order and
    /// nothing has to be called first.
    /// </summary>
    public class ApiClient
    {

        /// <summary>
        /// Supplies AppKey, SessionKey (sent as access_token), AppSecret (used for signing in
        /// CallApi and CallApiPost, and sent directly by the token refresh) and SellerNo (used for
        /// the call log).
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Every signed call goes to this one endpoint; the API method name travels as the "method"
        /// query parameter, not in the path.
        /// </summary>
        private readonly string APIURL = "https://openapi.mogujie.com/invoke";

        /// <summary>
        /// Platform label passed to the call logger with each signed request.
        /// </summary>
        private readonly string _platformName = "蘑菇街";

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }



        /// <summary>
        /// 调用API结果Json字符串
        /// </summary>
        /// <param name="method">API名称</param>
        /// <param name="apiParams">API参数</param>
        /// <param name="TopParam">不参与签名的参数</param>
        /// <returns></returns>
        private string CallApi(string method, IDictionary<string, string> apiParams, String TopParam = "")
        {

            //先获取当前utctamp
            DateTime dt;
            // The timestamp is whole seconds in UTC; integer division drops the fraction, so
            // 15,000,000 ticks past the epoch (1.5 s) gives "1".
            dt = DateTime.Now;
            long ts = dt.ToUniversalTime().Ticks - 621355968000000000; //621355968000000000为1970年1月1日与公元纪年时间差   
            string timestamp = (ts / 10000000).ToString(); //将时间转换为秒   

            // System fields go in first, so a business parameter that reuses one of these names,
            // or "sign", makes Dictionary.Add throw ArgumentException instead of overwriting it.
            Dictionary<string, string> reqParams = new Dictionary<string, string>();
            reqParams.Add("method", method);
            reqParams.Add("app_key", _ksCustomerEx.AppKey);
            reqParams.Add("access_token", _ksCustomerEx.SessionKey);
            reqParams.Add("timestamp", timestamp);
            reqParams.Add("format", "json");
            foreach (String key in apiParams.Keys)
            {
                reqParams.Add(key, apiParams[key]);
            }

            // The signature covers every system and business field, and it must be computed before
            // "sign" is added because GetSign hashes whatever the dictionary holds.
            String sign = GetSign(reqParams, _ksCustomerEx.AppSecret, TopParam);
            reqParams.Add("sign", sign);
            // log对象 用于记录调用日志
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);

            // Everything, business fields included, travels in the URL query string and the body
            // argument is null. The logging call just above runs before this request, so the call
            // is recorded even if the post fails.
            return PostService.DoPost(APIURL + SplicingRequestParameter(reqParams), null, null, 3);
        }

        /// <summary>
        /// 调用API结果Json字符串
        /// </summary>
        /// <param name="method">API名称</param>
        /// <param name="apiParams">API参数</param>
        /// <param name="TopParam">不参与签名的参数</param>
        /// <returns></returns>
        private string CallApiPost(string method, IDictionary<string, string> apiParams, String TopParam = "")
        {

            //先获取当前utctamp
            DateTime dt;
            dt = DateTime.Now;
            long ts = dt.ToUniversalTime().Ticks - 621355968000000000; //621355968000000000为1970年1月1日与公元纪年时间差   
            string timestamp = (ts / 10000000).ToString(); //将时间转换为秒   

            Dictionary<string, string> reqParams = new Dictionary<string, string>();
            reqParams.Add("method", method);
            reqParams.Add("app_key", _ksCustomerEx.AppKey);
            reqParams.Add("access_token", _ksCustomerEx.SessionKey);
            reqParams.Add("timestamp", timestamp);
            reqParams.Add("format", "json");
            foreach (String key in apiParams.Keys)
            {
                reqParams.Add(key, apiParams[key]);
            }

            // Signed exactly as in CallApi: the hash covers the business fields even though they
            // are then left out of the query string.
            String sign = GetSign(reqParams, _ksCustomerEx.AppSecret, TopParam);
            reqParams.Add("sign", sign);
            // After signing, the business fields are removed so that only the system fields and
            // sign stay in the URL; the business fields are passed to DoPost separately as its
            // second argument.
            foreach (String key in apiParams.Keys)
            {
                reqParams.Remove(key);
            }
            // log对象 用于记录调用日志
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
            return PostService.DoPost(APIURL + SplicingRequestParameter(reqParams), apiParams, null, 3);
        }

        /// <summary>
        /// 根据具体的属性Key对属性进行排序，以确保下次排列顺序的稳定。
        /// </summary>
        /// <param name="data">待排序的数据</param>
        /// <param name="secret">比如淘宝的secret</param>
        /// <param name="TopParam">不参与加密的属性名称数组</param>
        /// <returns></returns>
        public static string GetSign(IDictionary<string, string> data, String secret, string TopParam)
        {
            // The hashed text is the secret, then the optional TopParam pair, then every other key
            // and value in sorted key order, then the secret again. Example with secret "S", no
            // TopParam and fields {b: "2", a: "1"}: the hashed text is "Sa1b2S".
            StringBuilder query = new StringBuilder(secret ?? string.Empty);
            // A named TopParam found in data goes right after the leading secret, outside the
            // sorted order; checking Keys first stops an absent name from throwing
            // KeyNotFoundException.
            if (!string.IsNullOrEmpty(TopParam) && data.Keys.Contains(TopParam))
            {
                query.Append(TopParam).Append(data[TopParam]);
            }
            // Copying into a SortedDictionary orders the pairs by key with the default string
            // comparer, so the signature does not depend on the caller's insertion order.
            IDictionary<string, string> sortedDic = new System.Collections.Generic.SortedDictionary<string, string>(data);

            System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, string>> dem = sortedDic.GetEnumerator();
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                // Skipped here because this pair was already appended ahead of the sorted pairs;
                // without the skip it would appear twice.
                if (key == TopParam)
                {
                    continue;
                }

                // Pairs with an empty key add nothing, and a null value adds nothing after its
                // key.
                if (!string.IsNullOrEmpty(key))
                {
                    query.Append(key).Append(value);
                }
            }

            query.Append(secret ?? string.Empty);
            // FormsAuthentication returns the MD5 digest as an uppercase hexadecimal string.
            string signResult = FormsAuthentication.HashPasswordForStoringInConfigFile(query.ToString(), "MD5");
            return signResult;
        }

        /// <summary>
        /// 获取在线商品
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="isShelf">1.上架 0下架（查询后所有售罄商品下架）</param>
        /// <returns></returns>
        public string GetOnlineGoods(int pageIndex, int pageSize, int isShelf)
        {
            // All three values are sent as decimal strings and signed in sorted order, because
            // TopParam is empty.
            string method = "xiaodian.item.onsale.get";
            Dictionary<String, String> apiParams = new Dictionary<String, String>();
            apiParams.Add("isShelf", isShelf.ToString());
            apiParams.Add("page", pageIndex.ToString());
            apiParams.Add("pageSize", pageSize.ToString());
            string result = CallApi(method, apiParams, "");
            return result;
        }


        public string GetSKU(string itemId)
        {
            // Fetches the full item record for one item id through the plain query-string call.
            string method = "xiaodian.item.getRichItem";
            Dictionary<String, String> apiParams = new Dictionary<String, String>();
            apiParams.Add("itemId", itemId);
            string result = CallApi(method, apiParams, "");
            return result;
        }


        /// <summary>
        /// 获取在线SKU库存
        /// </summary>
        /// <param name="Sku_ID"></param>
        /// <returns></returns>
        public string GetOnLineStockBySkuKey(string Sku_ID)
        {
            string method = "xiaodian.item.getStock";
            Dictionary<String, String> apiParams1 = new Dictionary<String, String>();
            apiParams1.Add("skuIds", Sku_ID);
            // Stock lookup is the only call here that uses CallApiPost, so skuIds goes in the
            // request body while the signature still covers it.
            string result = CallApiPost(method, apiParams1);
            return result;
        }

        /// <summary>
        /// 更新SKU库存
        /// </summary>
        /// <param name="sku_Id">sku编号</param>
        /// <param name="quantity">库存数量</param>
        /// <returns></returns>
        public string UpdateSkuStock(string sku_Id,int quantity)
        {
            // The quantity is sent as a decimal string, with both fields signed in sorted order.
            string method = "xiaodian.item.skustock.update";
            Dictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("skuId",sku_Id);
            apiParams.Add("stock",quantity.ToString());
            var result = CallApi(method, apiParams);
            return result;

        }

        /// <summary>
        /// 刷新最大授权时间(远程)
        /// </summary>
        /// <param name="refresh_token">刷新有效期的口令</param>
        /// <returns></returns>
        public string RefreshSessionKeyOverdue(string refresh_token)
        {
            // Token refresh uses a separate OAuth endpoint and is not signed. The app secret and
            // the refresh token are sent directly as query parameters, and this call is not logged
            // through Tool.
            string refreshAPIURL = "https://oauth.mogujie.com/token";
            Dictionary<string, string> reqParams = new Dictionary<string, string>();

            reqParams.Add("app_key", _ksCustomerEx.AppKey);
            reqParams.Add("app_secret", _ksCustomerEx.AppSecret);
            reqParams.Add("grant_type", "refresh_token");
            reqParams.Add("refresh_token", refresh_token);

            // Returns the raw JSON; MogujieEntity.RefreshToken reads access_token, refresh_token
            // and their expiry fields from it.
            string result = PostService.DoPost(refreshAPIURL + SplicingRequestParameter(reqParams), null, null, 3);

            return result;
        }

        /// <summary>
        /// 取消宝贝上架
        /// </summary>
        /// <param name="itemId">商品Id</param>
        /// <returns></returns>
        public string ItemDelisting(string itemId)
        {
            // Takes one item off the shelf; the item id is the only business field and is signed
            // in sorted order.
            string method = "xiaodian.item.offShelf";
            Dictionary<String, String> apiParams = new Dictionary<String, String>();
            apiParams.Add("itemId", itemId);
            string result = CallApi(method, apiParams, "");
            return result;
        }

        /// <summary>
        /// 商品上架，对于库存为0的商品要先提供库存。
        /// </summary>
        /// <param name="itemId">商品Id</param>
        /// <returns></returns>
        public string ItemListing(string itemId)
        {
            // Puts one item back on the shelf through the same plain signed call as ItemDelisting.
            string method = "xiaodian.item.onShelf";
            Dictionary<String, String> apiParams = new Dictionary<String, String>();
            apiParams.Add("itemId", itemId);
            string result = CallApi(method, apiParams, "");
            return result;

        }

        /// <summary>
        /// 获取商家订单列表
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public string GetOrderList(DateTime timeFrom, DateTime timeTo, int page, int pageSize)
        {
            string method = "xiaodian.trade.sold.get";
            Dictionary<String, String> apiParams = new Dictionary<String, String>();
            // Both bounds are formatted as 24-hour wall-clock time with no zone, exactly as the
            // given DateTime values hold them.
            apiParams.Add("startUpdated", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            apiParams.Add("endUpdated", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            apiParams.Add("page", page.ToString());
            apiParams.Add("pageSize", pageSize.ToString());

            // The four fields are serialized into one JSON string and the dictionary is then
            // emptied, so "Params" is the only business parameter sent.
            string Params = PostService.GetJsonString(apiParams);
            apiParams.Clear();
            apiParams.Add("Params", Params);


            // Naming "Params" as TopParam makes GetSign place it right after the leading secret
            // instead of in sorted key order.
            string result = CallApi(method, apiParams, "Params");
            return result;
        }


        /// <summary>
        /// 获取单个订单的详细信息
        /// </summary>
        /// <param name="EOrderID">蘑菇街订单号</param>
        /// <returns></returns>
        public string GetOrder(string EOrderID)
        {
            string method = "xiaodian.trade.get";
            Dictionary<String, String> apiParams = new Dictionary<String, String>();
            apiParams.Add("shopOrderId", EOrderID);
            //序列化openApiOrderDetailReqDto对象
            string Params = PostService.GetJsonString(apiParams);
            apiParams.Clear();
            // Unlike GetOrderList, this wrapped parameter is signed in normal sorted order,
            // because no TopParam is given.
            apiParams.Add("openApiOrderDetailReqDto", Params);

            string result = CallApi(method, apiParams);
            return result;
        }


        /// <summary>
        /// 回写物流信息（订单发货）
        /// </summary>
        /// <param name="EOrderID">订单流水号</param>
        ///<param name="expressCode">物流公司编号，注意不是汉字，例如：yuantong必须是英文拼写</param>
        /// <param name="express_no">物流单号 </param>
        /// <param name="needSplit">是否拆单发货 </param>
        /// <param name="childOrderID">子订单号 </param>
        /// <returns></returns>
        public string Delivery(string EOrderID, string expressCode, string express_no, bool needSplit, string[] childOrderID)
        {
            string method = "xiaodian.logistics.online.send";
            Dictionary<String, String> apiParams = new Dictionary<String, String>();
            // Uses indexer assignment rather than Add, so setting a key again overwrites it
            // silently; shipType is always "0".
            apiParams["shipType"] = "0";
            // A split shipment is addressed by child order ids and sends no shopOrderId; otherwise
            // only the main order id is sent.
            if (needSplit)
            {
                // childOrderID becomes a JSON array string, for example ["a1","a2"]; a null array
                // serializes as null.
                string orderIds = Newtonsoft.Json.JsonConvert.SerializeObject(childOrderID);
                apiParams["needSplit"] = "true";
                apiParams["itemOrderList"] = orderIds;
            }
            else
            {
                apiParams["needSplit"] = "false";
                apiParams["shopOrderId"] = EOrderID;
            }

            apiParams["expressCode"] = expressCode;
            apiParams["expressId"] = express_no;
            // The whole consignment request is serialized into one JSON object and sent as the
            // single openAPIOrderConsignReqDTO parameter, so itemOrderList ends up as a string
            // holding an array.
            string Params = Newtonsoft.Json.JsonConvert.SerializeObject(apiParams);
            apiParams.Clear();
            apiParams["openAPIOrderConsignReqDTO"] = Params;
            string result = CallApi(method, apiParams);
            return result;
        }
        #region 工具类
        /// <summary>
        /// 连接API请求参数
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string SplicingRequestParameter(IDictionary<string, string> data)
        {
            StringBuilder query = new StringBuilder();
            // Builds the query string in the dictionary's enumeration order; an empty dictionary
            // gives an empty string, so the base URL goes out with no "?".
            foreach (KeyValuePair<string, string> item in data)
            {
                // The first pair gets a "?" prefix and every later one "&"; for example {a: "1",
                // b: "x y"} gives "?a=1&b=x+y".
                if (query.Length > 0)
                {
                    query.Append("&");
                }
                else
                {
                    query.Append("?");
                }

                query.Append(item.Key);
                query.Append("=");
                // Only values are URL-encoded, with spaces becoming "+"; keys are appended as they
                // are.
                query.Append(HttpUtility.UrlEncode(item.Value));                                    
            }
            return query.ToString();
        }
        #endregion
    }
}
