/*
 * Wraps the platform's open API for one customer account. Each public method puts its own request
 * parameters in a dictionary and hands them to CallApi, which adds the account credentials, a
 * timestamp and a version, signs the full set with GetSign, builds the query string with
 * SplicingRequestParameter and posts it to the single router URL. The JSON reply comes back as raw
 * text, and each caller picks out its own method-named response node, either through the small
 * holder classes (OrderBasic, OrderList, StockBasic, SotckSku, RefundList) or by walking a
 * JObject. An error_response node makes some methods throw, is turned into a result value by
 * GetResult and the listing calls, and is not checked by the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingshop.Entity;
using Newtonsoft.Json;
using System.Web.Security;
using Newtonsoft.Json.Linq;
using CommonExtend;

namespace Kingshop.Api.KaoLa
{
    /// <summary>
    /// api调用客户端
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Account whose SessionKey, AppKey and AppSecret go into every request and whose SellerNo
        /// is reported on each call; apart from the two fields below, the instance holds no other
        /// state between calls.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Platform label passed with SellerNo and the method name to Tool.CallApiSuccess on each
        /// call.
        /// </summary>
        private readonly string _platformName = "考拉";
        /// <summary>
        /// Every API method posts to this one router address; the operation to run travels as the
        /// method query parameter.
        /// </summary>
        private static string BASE_URL = "https://openapi.kaola.com/router";


        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// 获取退款信息by refundID
        /// </summary>
        /// <param name="refund_id">退款单id</param>
        /// <returns></returns>
        public RefundDetail GetRefundDetailByID(string refund_id)
        {
            string errMessage = string.Empty;
            var method = "kaola.refund.get";

            var apiParams = new Dictionary<string, string>();
            apiParams.Add("refund_id", refund_id);
            var retVal = CallApi(method, apiParams);


            JObject objSource = JsonConvert.DeserializeObject(retVal) as JObject;
            // The refund sits under kaola_refund_get_response.refundDetailInfoDTO; that node is
            // turned back into JSON text and bound to RefundDetail by property name.
            string refundDetailJson = ((dynamic)objSource)["kaola_refund_get_response"]["refundDetailInfoDTO"].ToString();
            RefundDetail refund = JsonConvert.DeserializeObject<RefundDetail>(refundDetailJson);
            return refund;
        }



        //订单退款列表
        /// <summary>
        /// 获取退款信息
        /// </summary>
        /// <returns></returns>
        public List<Refund> GetRefundInfo()
        {
            // Collects refunds for each status value in turn, each one fully paged by the
            // overloads below, and appends them into one list.
            List<Refund> resultList = new List<Refund>();
            List<Refund> currList = null;
            // i runs from 1 to 5, so five status values are queried, sent as the strings "1" to
            // "5".
            for (int i = 1; i < 6; i++)
            {
                currList = GetRefundInfo(i.ToString());
                if (currList != null && currList.Count > 0)
                    currList.ForEach(a => resultList.Add(a));
            }
            return resultList;
        }
        /// <summary>
        /// Pages through one refund status until a page comes back empty, keeping the entries of
        /// every non-empty page.
        /// </summary>
        private List<Refund> GetRefundInfo(string refund_status)
        {
            List<Refund> cacheList = new List<Refund>();
            List<Refund> currList;
            bool hasRecord = true;

            // The window is fixed once per status, so all its pages query the same range: from one
            // month before now to 12 minutes before now. Example: called at 10:30, the end is
            // 10:18 today and the start is 10:30 one month earlier.
            string dateStart = DateTime.Now.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss");
            string dateEnd = DateTime.Now.AddMinutes(-12).ToString("yyyy-MM-dd HH:mm:ss");
            int page_no = 1;

            //按照退货单维度查询退货单列表
            while (hasRecord)
            {
                // hasRecord turns false on the first empty page, which ends the loop; page numbers
                // start at 1 and rise by one each pass.
                currList = GetRefundInfo(page_no, refund_status, dateStart, dateEnd, out hasRecord);
                if (hasRecord)
                {
                    currList.ForEach(a => cacheList.Add(a));
                }
                page_no++;
            }
            return cacheList;
        }



        /// <summary>
        /// Fetches one page of up to 50 refunds for a status and time window, and tells the caller
        /// through hasRecord whether the page had any entries.
        /// </summary>
        private List<Refund> GetRefundInfo(int page_no, string refund_status, string dateStart, string dateEnd, out bool hasRecord)
        {
            string errMessage = string.Empty;
            var method = "kaola.refund.search";
            // 构造请求参数列表

            var apiParams = new Dictionary<string, string>();
            apiParams.Add("refund_status", refund_status);
            apiParams.Add("start_time", dateStart);
            apiParams.Add("end_time", dateEnd);
            apiParams.Add("page_no", page_no + "");
            apiParams.Add("page_size", "50");


            var retVal = CallApi(method, apiParams);
            JObject objSource = JsonConvert.DeserializeObject(retVal) as JObject;
            // The search response node is serialized back to text and bound to RefundList, whose
            // refunds list holds the page.
            RefundList refundList = JsonConvert.DeserializeObject<RefundList>(objSource["kaola_refund_search_response"].ToString());
            // An empty page returns null with hasRecord false, which the paging loop uses as its
            // stop signal.
            hasRecord = refundList.refunds.Count > 0;
            if (hasRecord)
                return refundList.refunds;
            return null;
        }


        /// <summary>
        /// 商品信息
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="hasData"></param>
        /// <returns></returns>
        public List<ItemBasic> GetOnlineGoodsList(int pageIndex, int pageSize, out bool hasData)
        {
            // hasData starts true and turns false only when the reply has no item_list or contains
            // the platform's no-goods message text, so a caller can stop paging on it.
            hasData = true;
            var method = "kaola.item.searchBasicByCondition";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("page_no", pageIndex.ToString());
            dic.Add("page_size", pageSize.ToString());
            string retVal = CallApi(method, dic);
            JToken jToken = JsonConvert.DeserializeObject(retVal) as JToken;
            // Either condition returns null rather than an empty list.
            if (jToken["kaola_item_searchBasicByCondition_response"]["item_list"] == null || retVal.Contains("没有商品信息可以返回"))
            {
                hasData = false;
                return null;
            }
            else
            {
                //goods_no  库存 item_status ；1、待上架；2、在售；3、仓库中；4、已售罄	
                int goodsTotal = 0;
                // MapAsGoods also reads total_count, which this page call discards; it throws if
                // the reply is an error.
                List<ItemBasic> resultList = MapAsGoods(retVal, out goodsTotal);

                return resultList;
            }
        }



        /// <summary>
        /// 获取线上商品数量
        /// </summary>
        /// <returns></returns>
        public int GetOnlineGoodsTotal()
        {
            // Asks for page 1 with page size 1 so the reply stays small; only the total_count read
            // by MapAsGoods is kept, and the mapped item is dropped.
            var method = "kaola.item.searchBasicByCondition";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            //item_status ；1、待上架；2、在售；3、仓库中；4、已售罄
            dic.Add("page_no", "1");
            dic.Add("page_size", "1");
            string retVal = CallApi(method, dic);
            int goodsTotal = 0;
            List<ItemBasic> resultList = MapAsGoods(retVal, out goodsTotal);
            return goodsTotal;
        }


        /// <summary>
        /// 订单列表
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public List<Order> GetOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize, string order_status)
        {
            // Searches orders in a time window with date_type 1001; GetCancelList builds the same
            // query with date_type 1005, and the two Total methods repeat each query with page
            // size 1.
            var method = "kaola.order.search";
            Dictionary<string, string> dic = new Dictionary<string, string>();

            dic.Add("order_status", order_status);
            dic.Add("date_type", "1001");
            // Both ends are formatted as yyyy-MM-dd HH:mm:ss with no time-zone conversion.
            dic.Add("start_time", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("end_time", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));

            //分页码
            dic.Add("page_no", pageIndex.ToString());
            //分页大小
            dic.Add("page_size", pageSize.ToString());

            string retVal = CallApi(method, dic);
            // OrderBasic holds the response node as a plain object; its ToString gives the node's
            // JSON, which is bound again to OrderList, and that object's orders list is returned.
            OrderBasic obj = JsonConvert.DeserializeObject<OrderBasic>(retVal);
            OrderList orders = JsonConvert.DeserializeObject<OrderList>(obj.kaola_order_search_response.ToString());
            return orders.orders;
        }



        /// <summary>
        /// 订单总数
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public int GetOrderTotal(DateTime timeFrom, DateTime timeTo, string order_status)
        {
            var method = "kaola.order.search";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("order_status", order_status);
            dic.Add("date_type", "1001");
            dic.Add("start_time", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("end_time", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));

            //分页码
            dic.Add("page_no", "1");
            //分页大小
            dic.Add("page_size", "1");

            string retVal = CallApi(method, dic);
            try
            {
                JObject objSource = JsonConvert.DeserializeObject(retVal) as JObject;


                // Any reply whose text contains error_response becomes an exception carrying msg
                // and subErrors, so the count is never read from an error reply.
                if (objSource.ToString().Contains("error_response"))
                {
                    throw new Exception(((dynamic)objSource)["error_response"]["msg"].ToString() + ((dynamic)objSource)["error_response"]["subErrors"].ToString());
                }
                // total_count is taken as text and converted with ConvertService.ConvertToInt.
                int goodsTotal = ConvertService.ConvertToInt(((dynamic)objSource)["kaola_order_search_response"]["total_count"].ToString());

                return goodsTotal;
            }
            catch (Exception ee)
            {
                // The raw reply is logged with the exception before it is rethrown to the caller.
                Log.SaveLog("取得订单总数", ee, retVal);
                throw ee;
            }

        }

        /// <summary>
        /// 取消订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="order_status"></param>
        /// <returns></returns>
        public List<Order> GetCancelList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize, string order_status)
        {
            var method = "kaola.order.search";
            Dictionary<string, string> dic = new Dictionary<string, string>();

            dic.Add("order_status", order_status);
            dic.Add("date_type", "1005");
            dic.Add("start_time", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("end_time", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));

            //分页码
            dic.Add("page_no", pageIndex.ToString());
            //分页大小
            dic.Add("page_size", pageSize.ToString());

            string retVal = CallApi(method, dic);
            // The raw reply is logged on every call, with the time window in the log text, before
            // it is parsed.
            Log.SaveLog(string.Format("考拉：GetCancelList {0}~{1} ", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")), retVal);
            OrderBasic obj = JsonConvert.DeserializeObject<OrderBasic>(retVal);
            OrderList orders = JsonConvert.DeserializeObject<OrderList>(obj.kaola_order_search_response.ToString());
            return orders.orders;
        }




        /// <summary>
        /// 取消订单总数
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public int GetCancelTotal(DateTime timeFrom, DateTime timeTo, string order_status)
        {
            var method = "kaola.order.search";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("order_status", order_status);
            dic.Add("date_type", "1005");
            dic.Add("start_time", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("end_time", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));

            //分页码
            dic.Add("page_no", "1");
            //分页大小
            dic.Add("page_size", "1");

            string retVal = CallApi(method, dic);
            try
            {
                JObject objSource = JsonConvert.DeserializeObject(retVal) as JObject;


                if (objSource.ToString().Contains("error_response"))
                {
                    throw new Exception(((dynamic)objSource)["error_response"]["msg"].ToString() + ((dynamic)objSource)["error_response"]["subErrors"].ToString());
                }
                int goodsTotal = ConvertService.ConvertToInt(((dynamic)objSource)["kaola_order_search_response"]["total_count"].ToString());

                return goodsTotal;
            }
            catch (Exception ee)
            {
                // The log text includes order_status alongside the exception and the raw reply.
                Log.SaveLog("取得取消订单总数order_status=" + order_status, ee, retVal);
                throw ee;
            }

        }


        /// <summary>
        /// 订单详细
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public List<Order> GetOrderList(List<string> eOrderIDList)
        {
            // Fetches each order with one GetOrderByID call, in list order. Null results are
            // skipped, and an error reply on any call throws, losing the orders gathered so far.
            List<Order> orderList = new List<Order>();

            foreach (var OrderId in eOrderIDList)
            {
                var currOrder = GetOrderByID(OrderId);
                if (currOrder == null)
                {}
                else
                    orderList.Add(currOrder);
            }
            return orderList;
        }


        /// <summary>
        /// 获取订单by EOrderId
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <returns></returns>
        public Order GetOrderByID(string eOrderID)
        {
            var method = "kaola.order.get";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("order_id", eOrderID);
            string retVal = CallApi(method, dic);
            JToken jToken = JsonConvert.DeserializeObject(retVal) as JToken;
            // An error_response node raises an exception with msg and subErrors; otherwise the get
            // response node is bound to OrderList, whose single order field is returned.
            if (jToken["error_response"] != null)
            {
                throw new Exception(jToken["error_response"]["msg"].ToString() + jToken["error_response"]["subErrors"].ToString());
            }

            OrderBasic obj = JsonConvert.DeserializeObject<OrderBasic>(retVal);
            OrderList orders = JsonConvert.DeserializeObject<OrderList>(obj.kaola_order_get_response.ToString());
            return orders.order;
        }



        /// <summary>
        /// 获取线上sku的库存
        /// </summary>
        /// <param name="sku_key"></param>
        /// <returns></returns>
        public int GetOnLineStockBySkuKey(string sku_key, out int webFreezeQty)
        {
            // Both results start at 0 and stay 0 when the first list entry is null.
            int stock = 0;
            var method = "kaola.sku.getBasicByKeys";
            webFreezeQty = 0;
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // sku_key is sent as the whole sku_key_list value, and only the first SKU in the reply
            // is read.
            dic.Add("sku_key_list", sku_key);
            string retVal = CallApi(method, dic);
            StockBasic obj = JsonConvert.DeserializeObject<StockBasic>(retVal);
            SotckSku skuList = JsonConvert.DeserializeObject<SotckSku>(obj.kaola_sku_getBasicByKeys_response.ToString());

            if (skuList.sku_list[0] != null)
            {
                SkuBasic skuBasic = skuList.sku_list[0];
                webFreezeQty = skuBasic.stock_freeze;
                // The returned stock counts frozen units too. Example: stock_cansale 8 and
                // stock_freeze 2 return 10, with webFreezeQty set to 2.
                stock = skuBasic.stock_cansale + skuBasic.stock_freeze;
            }

            return stock;
        }

        /// <summary>
        /// 设置商品库存
        /// </summary>
        /// <param name="sku_key"></param>
        /// <param name="stock"></param>
        /// <returns></returns>
        public string UpdateOnLineStock(string sku_key, int stock)
        {
            var method = "kaola.item.sku.stock.update";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("key", sku_key);
            dic.Add("stock", stock.ToString());
            // Returns the raw reply text unparsed, so detecting an error_response is left to the
            // caller.
            return CallApi(method, dic);
        }

        /// <summary>
        /// 上架商品
        /// </summary>
        /// <param name="key_list"></param>
        /// <returns></returns>
        public string ItemListing(string key_list)
        {
            // Returns an empty string on success; on an error reply it returns the first
            // sub-error's msg when one is present.
            string result = string.Empty;
            var method = "kaola.item.update.listing";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("key_list", key_list);
            var execResult = CallApi(method, dic);

            JObject objSource = JsonConvert.DeserializeObject(execResult) as JObject;
            if (objSource["error_response"] != null)
            {

                if (objSource["error_response"]["subErrors"][0] != null)
                    result = ConvertService.ConvertToString(((dynamic)objSource)["error_response"]["subErrors"][0]["msg"]);
            }
            return result;
        }

        /// <summary>
        /// 下架商品
        /// </summary>
        /// <param name="key_list"></param>
        /// <returns></returns>
        public string ItemDelisting(string key_list)
        {
            // Returns an empty string on success and the first sub-error's msg on an error reply.
            string result = string.Empty;
            var method = "kaola.item.update.delisting";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("key_list", key_list);
            var execResult = CallApi(method, dic);

            JObject objSource = JsonConvert.DeserializeObject(execResult) as JObject;
            if (objSource["error_response"] != null)
            {
                result = ConvertService.ConvertToString(((dynamic)objSource)["error_response"]["subErrors"][0]["msg"]);
            }
            return result;
        }

        #region 公共
        /// <summary>
        /// 调用API的具体实现：所有的api调用都可以用该方法实现
        /// </summary>
        /// <param name="method">api方法</param>
        /// <param name="apiParams">参数字典</param>
        /// <returns></returns>
        private string CallApi(string method, IDictionary<string, string> apiParams)
        {
            // errMessage holds the request timestamp: the current time formatted as yyyy-MM-dd
            // HH:mm:ss and sent as timestamp.
            string errMessage = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            //应用级参数
            Dictionary<string, string> dicParams = new Dictionary<string, string>();
            // System parameters go in first. A request parameter reusing one of these names, or
            // named sign, makes Dictionary.Add throw ArgumentException.
            dicParams.Add("method", method);
            dicParams.Add("access_token", _ksCustomerEx.SessionKey);
            dicParams.Add("app_key", _ksCustomerEx.AppKey);
            dicParams.Add("timestamp", errMessage);
            dicParams.Add("v", "1.0");


            // 请求参数列表
            foreach (var i in apiParams.Keys)
            {
                dicParams.Add(i, apiParams[i]);
            }
            //签名
            var sign_temp = GetSign(dicParams);
            // sign is computed over every other parameter and only then added, so it never feeds
            // into its own hash.
            dicParams.Add("sign", sign_temp);

            // The call is reported for this seller, platform and method before the request is
            // posted, so the report happens even if the post then fails.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
            //拼接URl
            return PostService.DoPost(BASE_URL + SplicingRequestParameter(dicParams), null, null, 3);
        }

        /// <summary>
        /// 拼接请求字符串
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string SplicingRequestParameter(IDictionary<string, string> data)
        {
            // Builds the query string in the dictionary's enumeration order: the first pair starts
            // with ?, the rest with &, and only values are URL-encoded. Example:
            // method=kaola.order.get and order_id=A 1 give ?method=kaola.order.get&order_id=A+1.
            // An empty dictionary gives an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (var _e in data)
            {
                if (sb.Length > 0)
                {
                    sb.Append("&");
                }
                else
                {
                    sb.Append("?");
                }

                sb.Append(_e.Key);
                sb.Append("=");
                sb.Append(System.Web.HttpUtility.UrlEncode(_e.Value));
            }
            return sb.ToString();
        }


        /// <summary>
        /// 获取sign
        /// </summary>
        /// <param name="data">所有请求参数,IDictionary<string,string>类型</param> 
        /// <returns></returns>
        public string GetSign(IDictionary<string, string> data)
        {
            // Sorts all parameters by key, joins them as secret + key1value1 + key2value2 ... +
            // secret, hashes that with MD5 and returns uppercase hex. Example: secret s with a=1
            // and b=2 hashes the text sa1b2s. A null secret counts as empty, empty keys are
            // skipped and null values add nothing. Because of the sort, the order in which CallApi
            // adds parameters does not affect the signature.
            var app_Secret = _ksCustomerEx.AppSecret;
            //第一步：把字典按Key的字母顺序排序
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(data);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();

            //第二步：把所有参数名和参数值串在一起
            StringBuilder query = new StringBuilder(app_Secret ?? "");
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key))
                {
                    query.Append(key).Append(value);
                }
            }

            query.Append(app_Secret ?? "");

            //第三步：使用MD5加密
            //第四步：把二进制转化为大写的十六进制
            string content = FormsAuthentication.HashPasswordForStoringInConfigFile(query.ToString(), "MD5").ToUpper();
            return content;
        }

        #endregion

        #region 订单发货公共通知方法

        /// <summary>
        /// 考拉Api-订单发货通知
        /// </summary>
        /// <param name="order_id">订单号</param>
        /// <param name="express_company_code">物流公司代码</param>
        /// <param name="express_no">物流单号</param>
        /// <returns></returns>
        public BaseResult OrderDelivery(string order_id, string express_company_code, string express_no)
        {
            // Sends the order id, carrier code and tracking number unchanged, and turns the reply
            // into a BaseResult through GetResult.
            var method = "kaola.logistics.deliver";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("order_id", order_id );
            dic.Add("express_company_code", express_company_code);
            dic.Add("express_no", express_no);
            
            string result = CallApi(method, dic);
            return GetResult(result); 
        }

        #endregion

        #region 取得发货下载结果信息

        /// <summary>
        /// 取得发货下载结果信息
        /// </summary>
        public BaseResult GetResult(string resultString)
        {
            // Starts as success with an empty code and message. An error_response node sets
            // success to false and fills code and msg. When subErrors is non-blank, those two are
            // replaced by the first sub-error's trimmed code and msg. Any reply without
            // error_response counts as success.
            BaseResult baseResult = new BaseResult();
            baseResult.success = true;
            baseResult.error_code = string.Empty;
            baseResult.error_msg = string.Empty;

            JToken resultToken = JsonConvert.DeserializeObject(resultString) as JToken;
            if (resultToken["error_response"] != null)
            {
                baseResult.success = false;
                baseResult.error_code = ConvertService.ConvertToString(resultToken["error_response"]["code"]);
                baseResult.error_msg = ConvertService.ConvertToString(resultToken["error_response"]["msg"]);
                if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(resultToken["error_response"]["subErrors"])) && resultToken["error_response"]["subErrors"][0] != null)
                {
                    baseResult.error_code = ((dynamic)resultToken)["error_response"]["subErrors"][0]["code"].ToString().Trim();
                    baseResult.error_msg = ((dynamic)resultToken)["error_response"]["subErrors"][0]["msg"].ToString().Trim();

                }
            }
            return baseResult;

        }


        #endregion


        #region Mapping

        /// <summary>
        /// Maps a goods-search reply by hand into ItemBasic objects with their SKUs. It throws on
        /// an error_response or on a missing response or item_list node, and sets goodsTotal from
        /// total_count.
        /// </summary>
        private List<ItemBasic> MapAsGoods(string jsonStr, out int goodsTotal)
        {
            goodsTotal = 0;
            List<ItemBasic> resultList = new List<ItemBasic>();
            ItemBasic item = null;
            SkuBasic sku = null;
            try
            {
                JObject objSource = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (objSource["error_response"] != null)
                { throw new Exception(((dynamic)objSource)["error_response"]["msg"].ToString()); }

                if (objSource["kaola_item_searchBasicByCondition_response"] == null)
                {
                    throw new Exception("不包含节点“kaola_item_searchBasicByCondition_response”");
                }
                if (objSource["kaola_item_searchBasicByCondition_response"]["item_list"] == null)
                {
                    throw new Exception("不包含节点“kaola_item_searchBasicByCondition_response.item_list”");
                }
                JToken itemList = objSource["kaola_item_searchBasicByCondition_response"]["item_list"];


                // Each item gets a new sku_list, and each entry of its sku_list node becomes one
                // SkuBasic.
                foreach (JObject obj in itemList)
                {
                    item = new ItemBasic();
                    item.sku_list = new List<SkuBasic>();

                    item.Id = ConvertService.ConvertToString(obj["id"]);
                    item.name = ConvertService.ConvertToString(obj["name"]);
                    item.Item_no = ConvertService.ConvertToString(obj["item_no"]);
                    item.item_key = ConvertService.ConvertToString(obj["item_key"]);
                    item.item_status = ConvertService.ConvertToInt(obj["item_status"]);
                    var skuJson = obj["sku_list"];
                    foreach (var oo in skuJson)
                    {
                        sku = new SkuBasic();
                        sku.sku_key = ConvertService.ConvertToString(oo["sku_key"]);
                        sku.id = ConvertService.ConvertToString(oo["id"]);
                        sku.barcode = ConvertService.ConvertToString(oo["barcode"]);
                        // sale_price and stock_cansale are read as text and then converted, while
                        // stock_freeze is converted from the token directly.
                        sku.sale_price = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(oo["sale_price"]));
                        sku.warehouse_id = ConvertService.ConvertToString(oo["warehouse_id"]);
                        sku.stock_cansale = ConvertService.ConvertToInt(ConvertService.ConvertToString(oo["stock_cansale"]));
                        sku.stock_freeze = ConvertService.ConvertToInt(oo["stock_freeze"]);
                        item.sku_list.Add(sku);
                    }

                    resultList.Add(item);
                }
                // goodsTotal is the shop total the reply gives, not the items on this page.
                goodsTotal = ConvertService.ConvertToInt(objSource["kaola_item_searchBasicByCondition_response"]["total_count"]);
            }
            catch (Exception ex)
            {
                // Any failure, including the node checks above, is logged with the raw JSON and
                // rethrown.
                Log.SaveLog("JSON转换", ex, jsonStr);
                throw ex;
            }
            return resultList;
        }
        #endregion
    }

    /// <summary>
    /// 基本结果
    /// </summary>
    public class BaseResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool success { get; set; }
        /// <summary>
        /// 出错代码
        /// </summary>
        public string error_code { get; set; }
        /// <summary>
        /// 出错信息
        /// </summary>
        public string error_msg { get; set; }
    }
}
