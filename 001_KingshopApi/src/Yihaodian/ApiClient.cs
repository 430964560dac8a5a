/*
 * Calls a marketplace open API for one merchant through the YhdClient library. Each public method
 * puts its business fields in a dictionary and passes a method name to ExecuteApi, which returns
 * the raw response text. ExecuteApi adds the merchant's app key and session key, format, version,
 * method name and a local timestamp. It signs the whole set with PostService.GetSign using the app
 * secret and posts it through the YhdClient built once in the constructor. If the response
 * contains a particular visit error code, it waits 30 seconds and resends the same signed request,
 * at most three more times.
 */
using System;
using System.Collections.Generic;
using Kingshop.Entity;
using Yhd.Api;

namespace Kingshop.Api.Yihaodian
{
    
    /// <summary>
    /// 一号店操作类
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// 一号店Api地址
        /// </summary>
        private readonly string APIURL = "http://openapi.yhd.com/app/api/rest/router";

        /// <summary>
        /// 平台名称
        /// </summary>
        private readonly string _platformName = "一号店";

        /// <summary>
        /// 传入的商家
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        /// <summary>
        /// 一号店操作类
        /// </summary>
        private readonly YhdClient _yhdClient;

        /// <summary>
        /// 构造新实例
        /// </summary>
        /// <param name="ksCustomerEx">客户</param>
        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            // The YhdClient is built once per ApiClient from the router address, key and secret
            // and reused for every call. Reading AppKey here means a null merchant throws at
            // construction.
            _ksCustomerEx = ksCustomerEx;
            _yhdClient = new YhdClient(APIURL, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret);
        }

        /// <summary>
        /// 查询订单列表
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <param name="orderStatusList">订单状态</param>
        /// <param name="pageIndex">查询页数</param>
        /// <param name="pageSize">页大小</param>
        /// <returns>订单列表</returns>
        public string GetOrderList(DateTime timeFrom, DateTime timeTo, string orderStatusList, int pageIndex, int pageSize)
        {
            // TimeSpan.Days is the whole-day part, truncated. A span of 15 days 23 hours gives 15
            // and passes; 16 days or more throws before any request. A range with timeTo before
            // timeFrom gives negative Days and also passes.
            if ((timeTo - timeFrom).Days > 15)
            {
                throw new ArgumentOutOfRangeException("查询开始、结束时间跨度不能超过15天", "DateTime timeFrom, DateTime timeTo");
            }
            const string MethodFuncName = "yhd.orders.get";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("orderStatusList", orderStatusList);
            // dateType is always sent as "5". The times are local 24-hour values to the second,
            // with no zone.
            dic.Add("dateType", "5");
            dic.Add("startTime", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("endTime", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("curPage", pageIndex.ToString());
            dic.Add("pageRows", pageSize.ToString());
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }

        /// <summary>
        /// 查询订单详情
        /// </summary>
        /// <param name="eOrderID">eOrderID</param>
        /// <returns>订单详情</returns>
        public string GetOrder(string eOrderID)
        {
            const string MethodFuncName = "yhd.order.detail.get";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Looks up one order by its code; the whole response text is returned unparsed.
            dic.Add("orderCode", eOrderID);
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }

        /// <summary>
        /// 查询订单详情
        /// </summary>
        /// <param name="orderCodeList">订单列表</param>
        /// <returns>订单详情</returns>
        public string GetOrderGoodsList(string orderCodeList)
        {
            const string MethodFuncName = "yhd.orders.detail.get";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // The code list is sent as one string, so the caller must already have joined the
            // codes in the form the API expects.
            dic.Add("orderCodeList", orderCodeList);
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }


        //获取全部产品接口
        /// <summary>
        /// 查询全部商品
        /// </summary>
        /// <param name="pageIndex">查询页数</param>
        /// <param name="pageSize">页大小</param>
        /// <returns>商品信息</returns>
        public string GetOnlineGoodsGeneral(int pageIndex, int pageSize)
        {
            const string MethodFuncName = "yhd.general.products.search";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // This overload pages through every product. The other overload with the same name
            // filters by an outer ID list instead of paging.
            dic.Add("curPage", pageIndex.ToString());
            dic.Add("pageRows", pageSize.ToString());
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }

        /// <summary>
        /// 查询商品根据skuId
        /// </summary>
        /// <param name="outerIdList">skuIds</param>
        /// <returns>商品信息</returns>
        public string GetOnlineGoodsGeneral(string outerIdList)
        {
            const string MethodFuncName = "yhd.general.products.search";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Sends only the outer ID list, so the server's default paging applies.
            dic.Add("outerIdList", outerIdList);
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }

        /// <summary>
        /// 查询商品
        /// </summary>
        /// <param name="pageIndex">查询页数</param>
        /// <param name="pageSize">页大小</param>
        /// <returns>商品信息</returns>
        public string GetOnlineGoodsSerial(int pageIndex, int pageSize)
        {
            const string MethodFuncName = "yhd.serial.products.search";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Paged listing for the serial-product search, mirroring the general-product overload
            // above.
            dic.Add("curPage", pageIndex.ToString());
            dic.Add("pageRows", pageSize.ToString());
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }


        /// <summary>
        /// 查询商品
        /// </summary>
        /// <param name="outerIdList">skuIds</param>
        /// <returns>商品信息</returns>
        public string GetOnlineGoodsSerial(string outerIdList)
        {
            const string MethodFuncName = "yhd.serial.products.search";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Outer-ID-filtered serial-product search; the list is one preformatted string.
            dic.Add("outerIdList", outerIdList);
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }

        /// <summary>
        /// 商品上架
        /// </summary>
        /// <param name="outerId">商品编码</param>
        /// <returns>返回商品上架结果</returns>
        public string ShelvesUp(string outerId)
        {
            const string MethodFuncName = "yhd.product.shelvesup.update";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Requests the shelves-up update for a single outer ID.
            dic.Add("outerId", outerId);
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }

        /// <summary>
        /// 查询商品
        /// </summary>
        /// <param name="outerIds">商品编码列表</param>
        /// <returns>商品信息</returns>
        public string GetOnlineGoodsStocks(string outerIds)
        {
            const string MethodFuncName = "yhd.products.warehouse.stocks.get";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // The caller's outer ID list is sent under the key outerIdList.
            dic.Add("outerIdList", outerIds);
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }




        /// <summary>
        /// 批量查询子产品
        /// </summary>
        /// <param name="outerIdList">商品编码列表</param>
        /// <returns>商品信息</returns>
        public string GetSerialChildProducts(string outerIdList)
        {
            const string MethodFuncName = "yhd.serial.childproducts.get";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Batch lookup of child products; the ID list is passed through unchanged.
            dic.Add("outerIdList", outerIdList);
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }


        /// <summary>
        /// 单个查询子产品
        /// </summary>
        /// <param name="productId">商品编码列表</param>
        /// <returns>商品信息</returns>
        public string GetSerialChildProduct(string productId)
        {
            const string MethodFuncName = "yhd.serial.product.get";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Single lookup by productId rather than by outer ID.
            dic.Add("productId", productId);
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }

      
        /// <summary>
        /// 修改库存
        /// </summary>
        /// <param name="outerId">商品编码</param>
        /// <param name="quantity">库存</param>
        /// <returns>返回订单发货结果</returns>
        public string UpdateSkuStock(string outerId, int quantity)
        {
            const string MethodFuncName = "yhd.product.stock.update";
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("outerId", outerId);
            // The quantity is sent as virtualStockNum in culture-formatted integer text.
            dic.Add("virtualStockNum", quantity.ToString());
            string rtn = ExecuteApi(MethodFuncName, dic);
            return rtn;
        }

        /// <summary>
        /// 创建请求
        /// </summary>
        /// <param name="method">方法名</param>
        /// <param name="data">参数</param>
        /// <returns>请求方法</returns>
        private string ExecuteApi(string method, IDictionary<string, string> data)
        {
            // Common fields come first and the timestamp is local time to the second, so the
            // signed set reflects the moment of the first send.
            IDictionary<string, string> dic = new Dictionary<string, string>();

            dic.Add("appKey", _ksCustomerEx.AppKey);
            dic.Add("sessionKey", _ksCustomerEx.SessionKey);
            dic.Add("format", "json");
            dic.Add("ver", "1.0");
            dic.Add("method", method);
            dic.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // A null data dictionary is allowed and sends only the common fields. A business key
            // that repeats a common key, such as "method", makes Add throw.
            if (data != null)
            {
                foreach (var kvp in data)
                {
                    dic.Add(kvp.Key, kvp.Value);
                }
            }

            // The sign is computed before the "sign" key is added, so it does not cover itself. It
            // is lowercased before being attached.
            string sign = PostService.GetSign(dic, _ksCustomerEx.AppSecret);
            sign = sign.ToLower();
            dic.Add("sign", sign);
            // Reported before each send, including every resend below, so one call can be reported
            // up to four times.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);

            string rtn = _yhdClient.sendByPost(APIURL, dic, null);

            // Trace: the first send plus up to three resends makes four sends at most, with up to
            // 90 seconds asleep. If the third resend still contains the error code, that error
            // text is returned as the result without throwing.
            int iCount = 3; // 重试次数限制
            while (iCount > 0 && rtn.Contains("yhd.visit.error.min_pre_visit_over"))
            {
                // 短线程睡眠
                TimeSpan ts = new TimeSpan(0, 0, 30);
                System.Threading.Thread.Sleep(ts);

                // 查询
                Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
                // The resend reuses dic unchanged, carrying the original timestamp and sign.
                rtn = _yhdClient.sendByPost(APIURL, dic, null);
                iCount -= 1;
              
            }
            return rtn;
        }
    }
}
