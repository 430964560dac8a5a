/*
 * Wraps the store's HTTP endpoints for goods, stock, listing, orders, after-sales, delivery and
 * waybill cancellation, each returning the raw response text. Every business method builds its
 * request body and passes it with a relative path to CallApi. The body is either a dictionary
 * serialized to JSON or a ready JSON string. CallApi appends the path to the base address, adds
 * the decoded session key as access_token, posts the body and optionally logs the exchange. The
 * base address starts as the public endpoint and is replaced in the constructor when a
 * per-platform address is configured. Token refresh is the one exception: it uses a fixed host and
 * a separate authorization service.
 */
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Kingshop.Api.WeixinVideoShop
{
    public class ApiClient
    {
        /// <summary>
        /// This customer's SellerNo, SessionKey and RealUserId are read on every call. It can be
        /// replaced through the write-only property below.
        /// </summary>
        private KSCustomerEx _ksCustomerEx;
        public KSCustomerEx KSCustomerEx
        {
            // Replacing the customer does not recompute APIURL, which stays resolved from the
            // PlatformID given to the constructor.
            set { _ksCustomerEx = value; }
        }

        private readonly string APIURL = "https://api.weixin.qq.com/";

        private readonly string _platformName = "微信视频号小店";

        /// <summary>
        /// 服务域名
        /// </summary>
        private static readonly string RootUrl = "http://auth.example/WeChatAuthorization/WeChat";
        private static readonly string client_id = "YOUR_WECHAT_APP_ID";

        /// <summary>
        /// This is read once, when the type is first used, and only the exact setting value "1"
        /// turns on request and response logging. Later changes to the setting are not seen by the
        /// running process.
        /// </summary>
        private static readonly bool ISSAVEURLDATA = Common.GetSettingsValue("IsWriteDebugLog", "") == "1";
        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // A blank or whitespace result keeps the default base address. A configured address
            // replaces it and must end with '/', because method paths such as
            // 'channels/ec/order/get' are appended with no separator.
            string apiurl = new KS2_Customer().GetApiUrlForPlatformID(_ksCustomerEx.PlatformID);
            if (!string.IsNullOrWhiteSpace(apiurl))
            {
                APIURL = apiurl;
            }
        }

        private string CallApi(string method, IDictionary<string, object> apiParams)
        {
            // Json.NET writes null values by default, so a null next_key or status is sent as JSON
            // null rather than being left out.
            return CallApi(method, JsonConvert.SerializeObject(apiParams));
        }
        /// <summary>
        /// 调用微信视频号小店接口
        /// </summary>
        /// <param name="method"></param>
        /// <param name="sendRequest"></param>
        /// <returns></returns>
        private string CallApi(string method, string sendRequest)
        {
            // This runs before the post, so the call is counted even if the request then fails or
            // throws.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
            // SessionKey is stored encoded and is decoded with the global key and vector on each
            // call. The result is concatenated directly into the query string.
            string url = APIURL + method + "?access_token=" + Common.Decode(_ksCustomerEx.SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            string result = Common.PostHttpResponse(url, sendRequest, 10000);
            // Log entries are keyed on the base address plus the path and hold the full request
            // body and reply.
            if (ISSAVEURLDATA)
            {
                Log.SaveLog(APIURL + method, "请求参数：" + sendRequest + "；\r\n返回数据：" + result);
            }
            return result;
        }

        public string GetGoodsList(int? status, int page_size, string next_key)
        {
            string method = "channels/ec/product/list/get";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                { "status", status },
                { "page_size", page_size },
                { "next_key", next_key }
            };


            var Response = CallApi(method, paras);
            return Response;
        }

        /// <summary>
        /// 获取商品详情
        /// </summary>
        /// <param name="product_id"></param>
        /// <param name="data_type"></param>
        /// <returns></returns>
        public string GetGoodsDetail(string product_id, int data_type)
        {
            string method = "channels/ec/product/get";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                { "product_id", product_id },
                { "data_type", data_type }
            };


            var Response = CallApi(method, paras);
            return Response;
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="product_id">	平台唯一商品编码</param>
        /// <param name="sku_id">平台唯一sku编码 </param>
        /// <param name="diff_type">变化量类型：
        /// 1 变化量为正数(增加)
        /// 2 变化量为负数(减少)
        /// 3 变化量驱动为库存动态值(增加或减少不确定)</param>
        /// <param name="num">对应sku库存的变化量，增加或者减少。库存不能减到小于0</param>
        /// <returns></returns>
        public string UpdateSkuStock(string product_id, string sku_id, int diff_type, int num)
        {
            string method = "channels/ec/product/stock/update";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                { "product_id", product_id },
                { "sku_id", sku_id },
                { "diff_type", diff_type },
                { "num", num }
            };


            var Response = CallApi(method, paras);
            return Response;
        }

        /// <summary>
        /// 上架操作
        /// </summary>
        /// <param name="product_id"></param>
        /// <returns></returns>
        public string ItemListing(string product_id)
        {
            string method = "channels/ec/product/listing";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                { "product_id", product_id }
            };


            var Response = CallApi(method, paras);
            return Response;
        }
        /// <summary>
        /// 下架操作
        /// </summary>
        /// <param name="product_id"></param>
        /// <returns></returns>
        public string ItemDeListing(string product_id)
        {
            string method = "channels/ec/product/delisting";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                { "product_id", product_id }
            };


            var Response = CallApi(method, paras);
            return Response;
        }
        #region 发货
        /// <summary>
        /// 获取订单
        /// </summary>
        /// <param name="openid">用户openid</param>
        /// <param name="status">订单状态
        /// 对应枚举：
        /// order_status_unknown = 0;
        /// order_status_wait_pay = 10;
        /// order_status_pay = 20;
        /// order_status_wait_send = 30;
        /// order_status_wait_recv = 100;
        /// </param>
        /// <param name="create_start_time">创建时间开始</param>
        /// <param name="create_end_time">创建时间结束</param>
        /// <param name="update_start_time">更新时间开始</param>
        /// <param name="update_end_time">更新时间结束</param>
        /// <param name="page_size">每页数量</param>
        /// <param name="next_key">游标信息,由微信返回给上游系统，并在下一次请求时带回</param>
        /// <returns></returns>
        public string GetOrderList(string openid, int? status, long? create_start_time, long? create_end_time, long? update_start_time, long? update_end_time, int page_size, string next_key)
        {
            string method = "channels/ec/order/list/get";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                { "status", status },
                { "openid", openid },
                { "page_size", page_size },
                { "next_key", next_key }
            };

            // A time range is sent only when both of its bounds are given; a single bound is
            // dropped. The anonymous object serializes with the property names create_start_time
            // and create_end_time.
            if (create_start_time != null && create_end_time != null)
            {
                paras.Add("create_time_range", new { create_start_time, create_end_time });
            }
            if (update_start_time != null && update_end_time != null)
            {
                paras.Add("update_time_range", new { update_start_time, update_end_time });
            }
            var Response = CallApi(method, paras);
            return Response;
        }
        /// <summary>
        /// 获取订单详情
        /// </summary>
        /// <param name="order_id"></param>
        /// <returns></returns>
        public string GetOrderInfo(string order_id)
        {
            string method = "channels/ec/order/get";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                { "order_id", order_id }
            };


            var Response = CallApi(method, paras);
            return Response;
        }
        /// <summary>
        /// 获取售后列表
        /// </summary>
        /// <param name="begin_create_time">售后单创建时间晚于的时间戳</param>
        /// <param name="end_create_time">售后单创建时间早于的时间戳</param>
        /// <param name="next_key">游标信息,由微信返回给上游系统，并在下一次请求时带回。 </param>
        /// <returns></returns>
        public string GetRefundList(long begin_create_time, long end_create_time, string next_key)
        {
            string method = "channels/ec/aftersale/getaftersalelist";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                {"begin_create_time",begin_create_time},
                { "end_create_time", end_create_time },
                { "next_key", next_key }
            };


            var Response = CallApi(method, paras);
            return Response;
        }
        /// <summary>
        /// 查询售后单详情
        /// </summary>
        /// <param name="after_sale_order_id"></param>
        /// <returns></returns>
        public string GetRefundInfo(string after_sale_order_id)
        {
            string method = "channels/ec/aftersale/getaftersaleorder";
            Dictionary<string, object> paras = new Dictionary<string, object>()
            {
                { "after_sale_order_id", after_sale_order_id }
            };


            var Response = CallApi(method, paras);
            return Response;
        }
        /// <summary>
        /// 发货订单(订阅模式)
        /// </summary>
        /// <param name="sendRequest"></param>
        /// <returns></returns>
        public string DeliverySend(string sendRequest)
        {
            string method = "channels/ec/order/delivery/send";


            // The body goes out exactly as the caller built it; this method adds only the path.
            var Response = CallApi(method, sendRequest);
            return Response;
        }
        #endregion

        /// <summary>
        /// 刷新过期时间
        /// </summary>
        /// <param name="refresh_token"></param>
        /// <returns></returns>
        public string RefreshSessionKeyOverdue(string refresh_token)
        {
            // The authorization service's raw reply body is used directly as the component access
            // token, with no parsing.
            string ComponentAccessToken = Common.PostHttpResponse(RootUrl + "/ComponentAccessToken", "{}", 10000);

            // This uses the fixed public host, not APIURL, and skips CallApi. As a result it
            // neither sends the stored session key nor writes the debug log.
            string  Url = "https://api.weixin.qq.com/cgi-bin/component/api_authorizer_token?component_access_token=" + ComponentAccessToken;
            // 明文json数据
            var JsonRequest = JsonConvert.SerializeObject(new { client_id = client_id, authorizer_appid = _ksCustomerEx.RealUserId, authorizer_refresh_token = refresh_token });


            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, "refresh_token");
            return Common.PostHttpResponse(Url, JsonRequest, 10000);
        }

        private static bool IsBase64(string str)
        {
            //A-Z, a-z, 0-9, +, /, =
            string base64CharSet = "^([A-Za-z0-9+/]{4})*([A-Za-z0-9+/]{4}|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)$";
            return Regex.IsMatch(str, base64CharSet);
        }

        /// <summary>
        /// 取消面单
        /// </summary>
        /// <param name="ewaybill_order_id">电子面单业务ID</param>
        /// <param name="cpCode">物流公司编码</param>
        /// <param name="waybill_id">运单号</param>
        /// <returns></returns>
        public string CancelWayBill(long ewaybill_order_id, string cpCode, string waybill_id)
        {
            // 明文json数据
            var JsonRequest = JsonConvert.SerializeObject(new { ewaybill_order_id, cpCode, waybill_id });
            var method = "channels/ec/logistics/ewaybill/biz/order/cancel";


            var Response = CallApi(method, JsonRequest);
            return Response;
        }

    }
}
