/*
 * Calls one shop platform's open gateway on behalf of a single customer account and returns each
 * raw response string unparsed. The constructor takes the account's keys from the customer record
 * and may swap in a gateway address configured for its platform. Each public operation puts only
 * its business fields into a dictionary and hands it to CallApi. CallApi adds the method name, app
 * id, session, timestamp and format, signs the whole set with GetSign, appends the signature, and
 * posts the form. Callers parse the returned JSON themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingshop.Dal;
using Kingshop.Entity;
using CommonExtend;
using Utils = CommonExtend.Utils;


namespace Kingshop.Api.BeiDian
{
    public class ApiClient
    {
        /// <summary>
        /// Source of AppKey, SessionKey, AppSecret, SellerNo and PlatformID for every call; set
        /// once in the constructor.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx = null;
        /// <summary>
        /// Default gateway address, used unless the constructor finds a non-blank address
        /// configured for the platform.
        /// </summary>
        private string APIURL = "http://api.open.beibei.com/outer_api/out_gateway/route.html";
        private readonly string _platformName = "贝店";

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // A null, empty or whitespace lookup result keeps the default address.
            var apiUrl = new KS2_Customer().GetApiUrlForPlatformID(_ksCustomerEx.PlatformID);
            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                APIURL = apiUrl;
            }
        }

        #region 核心业务方法

        /// <summary>
        /// 调用API
        /// </summary>
        /// <param name="method"></param>
        /// <param name="apiParams"></param>
        /// <returns></returns>
        private string CallApi(string method, IDictionary<string, string> apiParams, string TopParam = "")
        {
            // 构建请求参数
            var timestamp = CommonExtend.ConvertService.ConvertTimeStamp(DateTime.Now).ToString();
            // System fields go in first, so a business key that repeats one of them (for example
            // "method" or "format") makes the Add below throw ArgumentException rather than
            // overwrite it.
            Dictionary<string, string> sysParams = new Dictionary<string, string>();
            sysParams.Add("method", method);
            sysParams.Add("app_id", _ksCustomerEx.AppKey);
            sysParams.Add("session", _ksCustomerEx.SessionKey);
            sysParams.Add("timestamp", timestamp);
            sysParams.Add("format", "json");
            // apiParams包含业务参数和系统参数
            foreach (var k in apiParams.Keys)
            {
                sysParams.Add(k, apiParams[k]);
            }

            // The signature covers every field gathered so far. "sign" is added only afterwards,
            // so it never signs itself.
            var sign = GetSign(sysParams, _ksCustomerEx.AppSecret, TopParam);
            sysParams.Add("sign", sign);

            // 发起调用
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);

            // The whole signed field set, including "sign", is posted to the gateway chosen in the
            // constructor.
            var url = this.APIURL;

            return PostService.DoPost(url, sysParams, null, 3);
        }

        /// <summary>
        /// Builds secret + key1value1 + key2value2 + … + secret, with keys in SortedDictionary
        /// order and no separators, then returns the MD5 as uppercase hex. For example, secret "s"
        /// with {b:"2", a:"1"} hashes "sa1b2s". If TopParam names a present key, that pair is
        /// placed first, right after the leading secret, and is skipped in the sorted pass.
        /// </summary>
        public static string GetSign(IDictionary<string, string> data, string secret, string TopParam)
        {
            // A null secret is treated as empty at both ends of the string.
            StringBuilder sb = new StringBuilder(secret ?? string.Empty);

            if (!string.IsNullOrEmpty(TopParam) && data.Keys.Contains(TopParam))
            {
                // 如果有Sign，那么必须在排序之前进行拼接
                sb.Append(TopParam).Append(data[TopParam]);
            }

            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(data);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();

            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                // Skips the TopParam pair here because it was already appended ahead of the sorted
                // pairs.
                if (key == TopParam)
                {
                    // 如果有Sign，那么必须在排序之前进行拼接
                    continue;
                }
                else if (!string.IsNullOrEmpty(key))
                {
                    // Values are appended raw, and a null value adds nothing. An empty key is
                    // dropped by the check above.
                    sb.Append(key).Append(value);
                }
            }

            sb.Append(secret ?? string.Empty);
            // HashPasswordForStoringInConfigFile with "MD5" yields a 32-character uppercase hex
            // string.
            var sign = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(
                sb.ToString(), "MD5");
            return sign;
        }

        private string SplicingRequestParameter(IDictionary<string, string> data)
        {
            System.Text.StringBuilder url = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> kv in data)
            {
                if (url.Length > 0) url.Append("&");
                else url.Append("?");
                url.Append(kv.Key);
                url.Append("=");
                url.Append(System.Web.HttpUtility.UrlEncode(kv.Value));
            }
            return url.ToString();
        }
        #endregion

        #region 商品相关
        /// <summary>
        /// 获取在线商品
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public string GetOnlineGoods(int pageIndex, int pageSize)
        {
            var method = "beibei.outer.item.onsale.get";
            var dictionary = new Dictionary<string, string>();
            // Paging values are sent as given, with no range check here.
            dictionary.Add("page_no", pageIndex.ToString());
            dictionary.Add("page_size", pageSize.ToString());

            var result = CallApi(method, dictionary);

            return result;
        }

        /// <summary>
        /// 更新单品库存
        /// </summary>
        /// <param name="WebGoodsNum"></param>
        /// <param name="WebBarcodeNum"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public string UpdateSkuStock(string WebGoodsNum, string WebBarcodeNum, string BarCode, int quantity)
        {
            var method = "beibei.outer.item.qty.update";
            var dictionary = new Dictionary<string, string>();
            // "iid" is the platform item id, "sku_id" the platform SKU id, and "outer_id" the
            // merchant barcode. All four fields are always sent.
            dictionary.Add("iid", WebGoodsNum);//Item ID 做幂等基本信息
            dictionary.Add("sku_id", WebBarcodeNum);//商家传的SKU编码
            dictionary.Add("outer_id", BarCode);
            dictionary.Add("qty", quantity.ToString());
            var result = CallApi(method, dictionary);

            return result;
        }

        /// <summary>
        /// 获取单品库存
        /// </summary>
        /// <param name="WebGoodsNum"></param>
        /// <param name="BarCode"></param>
        /// <returns></returns>
        public string GetSkuStock(string WebGoodsNum, string BarCode)
        {
            var method = "beibei.outer.item.qty.get";
            var dictionary = new Dictionary<string, string>();
            // Stock is looked up by item id plus merchant barcode, not by platform SKU id.
            dictionary.Add("iid", WebGoodsNum);
            dictionary.Add("outer_id", BarCode);
            var result = CallApi(method, dictionary);

            return result;
        }
        #endregion

        #region 订单相关
        /// <summary>
        /// 获取订单列表信息
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public string GetOrderList(DateTime timeFrom, DateTime timeTo, int page, int pageSize)
        {
            var method = "beibei.outer.trade.order.get";
            var dictionary = new Dictionary<string, string>();
            // The window is applied to modification time. Both bounds are formatted as 24-hour
            // local times, so the caller must pass times in the zone the gateway expects.
            dictionary.Add("time_range", "modified_time");
            dictionary.Add("start_time", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            dictionary.Add("end_time", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            dictionary.Add("page_no", page.ToString());
            dictionary.Add("page_size", pageSize.ToString());
            var result = CallApi(method, dictionary);

            return result;
        }

        /// <summary>
        /// 获取订单详情信息
        /// </summary>
        /// <param name="EOrderID"></param>
        /// <returns></returns>
        public string GetOrder(string EOrderID)
        {
            var method = "beibei.outer.trade.order.detail.get";
            var dictionary = new Dictionary<string, string>();
            // Fetches a single order by its platform order id.
            dictionary.Add("oid", EOrderID);
            var result = CallApi(method, dictionary);

            return result;
        }

        public string Delivery(string EOrderID, string expressCode, string express_no, string strGoodsJson)
        {
            var method = "beibei.outer.trade.logistics.ship";
            var dictionary = new Dictionary<string, string>();
            // The indexer is used instead of Add, so setting a key twice simply overwrites it.
            dictionary["oid"] = EOrderID;
            dictionary["company"] = expressCode;
            dictionary["out_sid"]=express_no;
            // The item list is optional. When blank, no "order_items" field is sent at all.
            if (!string.IsNullOrWhiteSpace(strGoodsJson))
            {
                dictionary["order_items"] = strGoodsJson;
            }
            var result = CallApi(method, dictionary);
            return result;
        }

        #endregion
    }
}
