using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.Central
{
    // Client of the central hub (中台) for one shop. Every call is a JSON POST to the hub address (setting
    // [URL] CentralApiUrl) plus "/" and the name of the client method; the shop's AppKey and SessionKey go in
    // the App-Key and Session-Key headers. A reply whose code is present and not 0 (10000 for 抖店) is an error.
    public class ApiClient
    {
        private const int PageSize = 100;
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly string _apiUrl = Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "CentralApiUrl");

        public JsonSerializerSettings jsetting = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        // StandardOrderProcess restores an allocation through a client built without a shop (null).
        private string PlatformCode
        {
            get { return _ksCustomerEx == null ? null : _ksCustomerEx.PlatformCode; }
        }

        private string PlatformChannelNo
        {
            get { return _ksCustomerEx.SellerNo; }
        }

        #region 订单

        public int GetOrderCount(DateTime timeFrom, DateTime timeTo, string orderStatus)
        {
            List<DynamicData> dynamicDatas = null;
            return ConvertService.ConvertToInt(QueryOrders("GetOrderCount", timeFrom, timeTo, orderStatus, null, 1, 1, ref dynamicDatas)["totalCount"]);
        }

        // dynamicDatas: the paging data of the previous page going in, the reply's extendedData coming out.
        public List<OrderInfo> GetOrderList(DateTime timeFrom, DateTime timeTo, string orderStatus, int pageNo, int pageSize, ref List<DynamicData> dynamicDatas)
        {
            return ToOrders(QueryOrders("GetOrderList", timeFrom, timeTo, orderStatus, null, pageNo, pageSize, ref dynamicDatas));
        }

        public List<OrderInfo> GetOrderByEOrderID(string eOrderID)
        {
            List<DynamicData> dynamicDatas = null;
            return ToOrders(QueryOrders("GetOrderByEOrderID", DateTime.MinValue, DateTime.MinValue, null, eOrderID, 1, PageSize, ref dynamicDatas));
        }

        private JObject QueryOrders(string method, DateTime timeFrom, DateTime timeTo, string orderStatus, string orderId, int pageNo, int pageSize, ref List<DynamicData> dynamicDatas)
        {
            OrderQueryRequest request = new OrderQueryRequest
            {
                platformCode = PlatformCode,
                platformChannelNo = PlatformChannelNo,
                startDate = FormatDate(timeFrom),
                endDate = FormatDate(timeTo),
                orderId = orderId,
                type = string.IsNullOrEmpty(orderStatus) ? null : orderStatus,
                searchData = DynamicDataRequest.GetListDynamicDataRequest(dynamicDatas),
                pageNo = pageNo,
                pageSize = pageSize
            };
            JObject reply = Post(method, request);
            dynamicDatas = DynamicDataRequest.ConvertExtendedDataToDynamicData(reply["extendedData"] == null ? null : reply["extendedData"].ToObject<List<ExtendedData>>());
            return reply;
        }

        private static List<OrderInfo> ToOrders(JObject reply)
        {
            return reply["orderData"] == null || reply["orderData"].Type == JTokenType.Null ? new List<OrderInfo>() : reply["orderData"].ToObject<List<OrderInfo>>();
        }

        // The hub sends the retail order, by ID, with its own type code to the platform.
        public string DeliverySend(string retailOrderID, string type, out string requestID)
        {
            requestID = Guid.NewGuid().ToString("N");
            return PostText("DeliverySend", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo, retailOrderId = retailOrderID, type }, requestID);
        }

        public string OrderSend(SendOrderRequest request, out string requestID)
        {
            requestID = Guid.NewGuid().ToString("N");
            return PostText("OrderSend", request, requestID);
        }

        public string GetDeWuRequestType()
        {
            return ConvertService.ConvertToString(Post("GetDeWuRequestType", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo })["data"]);
        }

        // Restores (cancels) an allocation: a warehouse one by its SortingID, a store one by the retail order ID.
        public CentralBaseResponse RestoreRetailOrder(string retailOrderID, bool isWarehouse, Dictionary<string, string> extraHeaders = null)
        {
            return ToBaseResponse(PostText("RestoreRetailOrder", new { platformCode = PlatformCode, retailOrderId = retailOrderID, isWarehouse }, null, extraHeaders));
        }

        public CentralBaseResponse RefuseOnlineOrder(string retailOrderID, string eOrderID, string reason, string remark)
        {
            return ToBaseResponse(PostText("RefuseOnlineOrder", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo, retailOrderId = retailOrderID, orderId = eOrderID, reason, remark }));
        }

        public DataTable GetCentralDetail(string centralID, string action, string customerID, string warehouseNo, string shopNo)
        {
            JToken data = Post("GetCentralDetail", new { centralId = centralID, action, customerId = customerID, warehouseNo, shopNo })["data"];
            return data == null || data.Type == JTokenType.Null ? new DataTable() : data.ToObject<DataTable>();
        }

        private static CentralBaseResponse ToBaseResponse(string json)
        {
            CentralBaseResponse response = JsonConvert.DeserializeObject<CentralBaseResponse>(json) ?? new CentralBaseResponse { code = -1 };
            response.CenterJson = json;
            return response;
        }

        #endregion

        #region 售后

        public RefundResponse GetRefund(DateTime timeFrom, DateTime timeTo, string refundId, string orderId, int pageNo, int pageSize, List<DynamicData> searchData)
        {
            return QueryRefunds("GetRefund", timeFrom, timeTo, refundId, orderId, pageNo, pageSize, searchData);
        }

        public RefundResponse GetRefundGoods(DateTime timeFrom, DateTime timeTo, string refundId, string orderId, int pageNo, int pageSize, List<DynamicData> searchData)
        {
            return QueryRefunds("GetRefundGoods", timeFrom, timeTo, refundId, orderId, pageNo, pageSize, searchData);
        }

        public RefundResponse GetRefundGoods(DateTime timeFrom, DateTime timeTo, string refundId, int pageNo, int pageSize, List<DynamicData> searchData)
        {
            return GetRefundGoods(timeFrom, timeTo, refundId, null, pageNo, pageSize, searchData);
        }

        private RefundResponse QueryRefunds(string method, DateTime timeFrom, DateTime timeTo, string refundId, string orderId, int pageNo, int pageSize, List<DynamicData> searchData)
        {
            RefundResponse response = Post(method, new RefundRequest
            {
                platformCode = PlatformCode,
                platformChannelNo = PlatformChannelNo,
                startDate = FormatDate(timeFrom),
                endDate = FormatDate(timeTo),
                refundId = string.IsNullOrEmpty(refundId) ? null : refundId,
                orderId = string.IsNullOrEmpty(orderId) ? null : orderId,
                searchData = DynamicDataRequest.GetListDynamicDataRequest(searchData),
                pageNo = pageNo,
                pageSize = pageSize
            }).ToObject<RefundResponse>();
            response.returnData = response.returnData ?? new List<ReturnDataContent>();
            return response;
        }

        // Marks the online return of a cancelled shipment as returned.
        public string OnlineReturnReturn(string ksCustomerID, string platformCode, string refundId, string returnTime, string logisticsId, string trackingNo, out string requestJson)
        {
            object request = new { ksCustomerId = ksCustomerID, platformCode, platformChannelNo = PlatformChannelNo, refundId, returnTime, logisticsId, trackingNo };
            requestJson = JsonConvert.SerializeObject(request, jsetting);
            return PostJson("OnlineReturnReturn", requestJson, null, null);
        }

        #endregion

        #region 商品

        public int GetGoodsCount(List<DynamicData> searchData, DateTime updateDateStart, DateTime updateDateEnd)
        {
            return CountGoods(NewGoodsRequest(null, null, null, searchData, updateDateStart, updateDateEnd));
        }

        public int GetGoodsCount(string onlineChannelID, int type, List<DynamicData> searchData = null, DateTime? updateDateStart = null, DateTime? updateDateEnd = null)
        {
            return CountGoods(NewGoodsRequest(null, onlineChannelID, type.ToString(), searchData, updateDateStart, updateDateEnd));
        }

        public int GetGoodsCount(string warehouseNo, string shopNo, string type, List<DynamicData> searchData, DateTime updateDateStart, DateTime updateDateEnd)
        {
            return CountGoods(NewGoodsRequest(warehouseNo, shopNo, type, searchData, updateDateStart, updateDateEnd));
        }

        public List<GoodsDataItem> GetGoodsList(int count, List<DynamicData> searchData, DateTime updateDateStart, DateTime updateDateEnd)
        {
            return ListGoods("GetGoodsList", NewGoodsRequest(null, null, null, searchData, updateDateStart, updateDateEnd), count);
        }

        public List<GoodsDataItem> GetGoodsList(int count, string onlineChannelID, int type, List<DynamicData> searchData = null, DateTime? updateDateStart = null, DateTime? updateDateEnd = null)
        {
            return ListGoods("GetGoodsList", NewGoodsRequest(null, onlineChannelID, type.ToString(), searchData, updateDateStart, updateDateEnd), count);
        }

        public List<GoodsDataItem> GetGoodsList(int count, string warehouseNo, string shopNo, string type, List<DynamicData> searchData, DateTime updateDateStart, DateTime updateDateEnd)
        {
            return ListGoods("GetGoodsList", NewGoodsRequest(warehouseNo, shopNo, type, searchData, updateDateStart, updateDateEnd), count);
        }

        // Goods of a chain store that keeps its own stock: every page, until one comes back short.
        public List<GoodsDataItem> GetGoodsListByChainIndependentStock(string shopNo)
        {
            return ListGoods("GetGoodsListByChainIndependentStock", NewGoodsRequest(null, shopNo, null, null, null, null), int.MaxValue);
        }

        public string GetYouzanItemCategoriesTags(bool isSort)
        {
            return PostText("GetYouzanItemCategoriesTags", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo, is_sort = isSort });
        }

        public string ItemListing(string webGoodsNum)
        {
            return PostText("ItemListing", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo, goodsNo = webGoodsNum });
        }

        // DateTime.MinValue and MaxValue mean no limit.
        private GoodsRequest NewGoodsRequest(string warehouseNo, string shopNo, string type, List<DynamicData> searchData, DateTime? updateDateStart, DateTime? updateDateEnd)
        {
            return new GoodsRequest
            {
                platformCode = PlatformCode,
                platformChannelNo = PlatformChannelNo,
                warehouseNo = string.IsNullOrEmpty(warehouseNo) ? null : warehouseNo,
                shopNo = string.IsNullOrEmpty(shopNo) ? null : shopNo,
                type = type,
                searchData = DynamicDataRequest.GetListDynamicDataRequest(searchData),
                updateDateStart = updateDateStart == DateTime.MaxValue ? null : FormatDate(updateDateStart ?? DateTime.MinValue),
                updateDateEnd = updateDateEnd == DateTime.MaxValue ? null : FormatDate(updateDateEnd ?? DateTime.MinValue)
            };
        }

        private int CountGoods(GoodsRequest request)
        {
            request.pageNo = 1;
            request.pageSize = 1;
            return Post("GetGoodsCount", request).ToObject<GoodsResponse>().totalCount;
        }

        // Pages of PageSize until count items are read or a page comes back short; a reply's extendedData is
        // sent as the next page's searchData.
        private List<GoodsDataItem> ListGoods(string method, GoodsRequest request, int count)
        {
            List<GoodsDataItem> items = new List<GoodsDataItem>();
            request.pageSize = PageSize;
            for (request.pageNo = 1; items.Count < count; request.pageNo++)
            {
                GoodsResponse response = Post(method, request).ToObject<GoodsResponse>();
                if (response.goodsData != null)
                {
                    items.AddRange(response.goodsData);
                }
                if (response.goodsData == null || response.goodsData.Count < PageSize)
                {
                    break;
                }
                if (response.extendedData != null && response.extendedData.Count > 0)
                {
                    request.searchData = DynamicDataRequest.GetListDynamicDataRequest(DynamicDataRequest.ConvertExtendedDataToDynamicData(response.extendedData));
                }
            }
            return items;
        }

        #endregion

        #region 库存

        public string UploadStock(List<UploadStockRequest.StockData> stockData, out string requestJson)
        {
            return UploadStock(new UploadStockRequest { stockData = stockData }, out requestJson);
        }

        // Rows with WebBarcodeNum, WebGoodsNum, Barcode and Quantity, for a store or warehouse.
        public string UploadStock(List<DataRow> rows, string warehouseNo, string shopNo, string type, out string requestJson)
        {
            return UploadStock(new UploadStockRequest { warehouseNo = warehouseNo, shopNo = shopNo, type = type, stockData = ToStockData(rows, null) }, out requestJson);
        }

        public string UploadStock(List<DataRow> rows, string shopNo, out string requestJson, int status)
        {
            return UploadStock(new UploadStockRequest { shopNo = shopNo, stockData = ToStockData(rows, status.ToString()) }, out requestJson);
        }

        public string UploadStock(string barcode, int quantity, out string requestJson)
        {
            return UploadStock(new UploadStockRequest { stockData = new List<UploadStockRequest.StockData> { new UploadStockRequest.StockData { barcode = barcode, quantity = quantity } } }, out requestJson);
        }

        // The WeiXin mall's SKU is named by its goods name and web barcode.
        public string UploadStockVM(string webGoodsName, string webBarcodeNum, int quantity, out string requestJson)
        {
            return UploadStock(new UploadStockRequest { stockData = new List<UploadStockRequest.StockData> { new UploadStockRequest.StockData { goodsNo = webGoodsName, sku = webBarcodeNum, quantity = quantity } } }, out requestJson);
        }

        private string UploadStock(UploadStockRequest request, out string requestJson)
        {
            request.platformCode = PlatformCode;
            request.platformChannelNo = PlatformChannelNo;
            requestJson = JsonConvert.SerializeObject(request, jsetting);
            return PostJson("UploadStock", requestJson, null, null);
        }

        private static List<UploadStockRequest.StockData> ToStockData(List<DataRow> rows, string status)
        {
            return rows.Select(dr => new UploadStockRequest.StockData
            {
                sku = ConvertService.ConvertToString(dr["WebBarcodeNum"]).Trim(),
                goodsNo = ConvertService.ConvertToString(dr["WebGoodsNum"]).Trim(),
                barcode = ConvertService.ConvertToString(dr["Barcode"]).Trim(),
                quantity = ConvertService.ConvertToInt(dr["Quantity"]),
                status = status
            }).ToList();
        }

        #endregion

        #region 平台直连

        // A call of the platform's own API (e.g. "afterSale.operate") through the hub; the reply carries the
        // platform's answer in data[0].outParam.
        public string CallApi(string ksCustomerID, string platformCode, string method, string requestJson)
        {
            return PostText("CallApi", new { ksCustomerId = ksCustomerID, platformCode, platformChannelNo = PlatformChannelNo, method, inParam = requestJson });
        }

        public void UploadSafeLog(string logType, string json)
        {
            Post("UploadSafeLog", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo, logType, data = json });
        }

        public string CancelWayBill(string retailOrderID, string orderId, string cpCode, string waybillCode)
        {
            return PostText("CancelWayBill", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo, retailOrderId = retailOrderID, orderId, cpCode, waybillCode });
        }

        // A call of the channel's own API (path) through Youzan's logistics channel proxy; returns the channel's reply.
        public string YouZanLogisticsChannelProxyOperate(string nodeKdtId, string appId, string path, string query, string channel, string requestData)
        {
            return PostText("YouZanLogisticsChannelProxyOperate", new { platformCode = "youzan", platformChannelNo = PlatformChannelNo, node_kdt_id = nodeKdtId, app_id = appId, path, query, channel, request_data = requestData });
        }

        public List<XiaoDianAddressInfo> XiaoDianGetAddressList()
        {
            XiaoDianAddressList list = XiaoDianCall<XiaoDianAddressList>("XiaoDianGetAddressList", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo });
            return list == null || list.address_list == null ? new List<XiaoDianAddressInfo>() : list.address_list;
        }

        public XiaoDianTraceBatchRecordResponse XiaoDianTraceBatchRecord(XiaoDianTraceBatchRecordRequest request)
        {
            return XiaoDianCall<XiaoDianTraceBatchRecordResponse>("XiaoDianTraceBatchRecord", new { platformCode = PlatformCode, platformChannelNo = PlatformChannelNo, request.trace_list });
        }

        // The shop's (抖店) reply; its success code is 10000.
        private T XiaoDianCall<T>(string method, object request)
        {
            XiaoDianResponse<T> response = Post(method, request).ToObject<XiaoDianResponse<T>>();
            if (response.code != 10000)
            {
                throw new Exception("抖店返回错误信息：" + response.code + " " + response.msg + " " + response.sub_msg);
            }
            return response.data;
        }

        #endregion

        #region 请求

        private static string FormatDate(DateTime time)
        {
            return time == DateTime.MinValue ? null : time.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // The reply as JSON; an error reply throws.
        private JObject Post(string method, object request)
        {
            string reply = PostText(method, request);
            JObject jo = JObject.Parse(reply);
            if (jo["code"] != null && jo["code"].ToString() != "0" && jo["code"].ToString() != "10000")
            {
                throw new Exception("中台返回错误信息：" + reply);
            }
            return jo;
        }

        private string PostText(string method, object request, string requestID = null, IDictionary<string, string> extraHeaders = null)
        {
            return PostJson(method, JsonConvert.SerializeObject(request, jsetting), requestID, extraHeaders);
        }

        private string PostJson(string method, string body, string requestID, IDictionary<string, string> extraHeaders)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(extraHeaders ?? new Dictionary<string, string>());
            if (_ksCustomerEx != null)
            {
                headers["App-Key"] = _ksCustomerEx.AppKey ?? string.Empty;
                headers["Session-Key"] = _ksCustomerEx.SessionKey ?? string.Empty;
            }
            if (requestID != null)
            {
                headers["Request-Id"] = requestID;
            }
            return Torvoza.Kingshop.Commons.Common.PostHttpResponse(_apiUrl.TrimEnd('/') + "/" + method, body, 120000, "application/json", headers);
        }

        #endregion
    }
}
