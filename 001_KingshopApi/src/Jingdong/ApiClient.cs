using System;
using System.Collections.Generic;
using System.Linq;
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.Jingdong
{
    // Client of the marketplace's open API router: JSON business parameters in 360buy_param_json, MD5 sign.
    public class ApiClient
    {
        private const string OrderFields = "orderId,venderId,orderTotalPrice,orderSellerPrice,orderPayment,freightPrice,sellerDiscount,orderState,deliveryType,invoiceInfo,invoiceCode,orderRemark,venderRemark,orderStartTime,payType,orderEndTime,waybill,logisticsId,paymentConfirmTime,storeOrder,modified,pin,consigneeInfo,itemInfoList,couponDetailList,balanceUsed";
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly string _apiUrl = Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "JingdongApiUrl");
        private readonly string _platformName = "京东";

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        public string GetSkus(int page, int pageSize, string wareId)
        {
            return ExecuteApi("jingdong.sku.read.searchSkuList", JsonConvert.SerializeObject(new { wareId, page, pageSize, field = "wareId,skuId,outerId,wareTitle,stockNum,jdPrice,status" }));
        }

        public string GetSkuBySkuId(string skuId)
        {
            return ExecuteApi("jingdong.sku.read.searchSkuList", JsonConvert.SerializeObject(new { skuId, field = "wareId,skuId,outerId" }));
        }

        public string GetSkuOuterId(string skuId)
        {
            JToken data = Find(GetSkuBySkuId(skuId), "data");
            JToken sku = data == null ? null : data.FirstOrDefault(s => ConvertService.ConvertToString(s["skuId"]) == skuId);
            return sku == null ? string.Empty : ConvertService.ConvertToString(sku["outerId"]);
        }

        public string GetOnlineGoods(int pageNo, int pageSize, string wareId)
        {
            return ExecuteApi("jingdong.ware.read.searchWare4Valid", JsonConvert.SerializeObject(new { wareId, pageNo, pageSize, field = "wareId,itemNum,weight,onlineTime" }));
        }

        public string ItemListing(string wareId)
        {
            return ExecuteApi("jingdong.ware.write.upOrDown", JsonConvert.SerializeObject(new { wareId, op = 1 }));
        }

        public string UpdateSkuStock(string skuId, int stockNum)
        {
            return ExecuteApi("jingdong.stock.write.updateSkuStock", JsonConvert.SerializeObject(new { skuId, stockNum }));
        }

        public string UpdateSkuStockNew(string skuId, int stockNum)
        {
            return ExecuteApi("jingdong.ware.stock.sku.set", JsonConvert.SerializeObject(new { skuId, stockNum }));
        }

        public int GetOrderTotal(DateTime timeFrom, DateTime timeTo, string statusCode, string dateType)
        {
            return ConvertService.ConvertToInt(Find(SearchOrders(timeFrom, timeTo, statusCode, 1, 1, dateType, "orderId"), "orderTotal"));
        }

        public List<order_info_list> GetOrderList(DateTime timeFrom, DateTime timeTo, string statusCode, int page, int pageSize, string dateType)
        {
            JToken orders = Find(SearchOrders(timeFrom, timeTo, statusCode, page, pageSize, dateType, OrderFields), "orderInfoList");
            return orders == null ? new List<order_info_list>() : orders.Select(ApiClientHuFu.MapAsOrder).ToList();
        }

        public List<order_info_list> GetOrderList(List<string> eOrderIDList)
        {
            List<order_info_list> orders = new List<order_info_list>();
            foreach (string orderId in eOrderIDList)
            {
                JToken order = Find(ExecuteApi("jingdong.pop.order.get", JsonConvert.SerializeObject(new { order_id = orderId, optional_fields = OrderFields })), "orderInfo");
                if (order != null && order.HasValues)
                {
                    orders.Add(ApiClientHuFu.MapAsOrder(order));
                }
            }
            return orders;
        }

        public List<string> GetWaitSellerStockOutOrders(DateTime timeTo, int page, int pageSize, out bool hasMore)
        {
            string json = SearchOrders(timeTo.AddDays(-10), timeTo, "WAIT_SELLER_STOCK_OUT", page, pageSize, null, "orderId");
            JToken orders = Find(json, "orderInfoList");
            hasMore = page * pageSize < ConvertService.ConvertToInt(Find(json, "orderTotal"));
            return orders == null ? new List<string>() : orders.Select(o => ConvertService.ConvertToString(o["orderId"])).ToList();
        }

        public CouponDetail GetOrderCouponDetail(string orderId)
        {
            JToken total = Find(ExecuteApi("jingdong.pop.order.getOrderCouponDetail", JsonConvert.SerializeObject(new { orderId })), "totalShouldPay");
            return total == null ? new CouponDetail() : total.Parent.Parent.ToObject<CouponDetail>();
        }

        public string GetOrderRemarks(DateTime timeFrom, DateTime timeTo, int page)
        {
            return ExecuteApi("jingdong.pop.order.getRemarkByModifyTime", JsonConvert.SerializeObject(new { startTime = timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), endTime = timeTo.ToString("yyyy-MM-dd HH:mm:ss"), page, pageSize = 100 }));
        }

        public int GetServiceAndRefundViewTotal(DateTime timeFrom, DateTime timeTo)
        {
            return ConvertService.ConvertToInt(Find(GetServiceAndRefundView(1, 1, timeFrom, timeTo), "totalCount"));
        }

        public string GetServiceAndRefundView(int pageNumber, int pageSize, DateTime timeFrom, DateTime timeTo)
        {
            return ExecuteApi("jingdong.asc.serviceAndRefund.view", JsonConvert.SerializeObject(new { applyTimeBegin = timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), applyTimeEnd = timeTo.ToString("yyyy-MM-dd HH:mm:ss"), pageNumber, pageSize }));
        }

        public string GetServiceDetail(string afsServiceId)
        {
            return ExecuteApi("jingdong.ServiceDetailProvider.findServiceDetail", JsonConvert.SerializeObject(new { afsServiceId }));
        }

        public string GetFreightMessage(string afsServiceId)
        {
            return ExecuteApi("jingdong.afsservice.freightmessage.get", JsonConvert.SerializeObject(new { afsServiceId }));
        }

        public int GetRefundApplyPageTotal()
        {
            return ConvertService.ConvertToInt(Find(GetRefundApplyPage(1, 1), "totalCount"));
        }

        public string GetRefundApplyPage(int pageIndex, int pageSize)
        {
            return ExecuteApi("jingdong.pop.afs.soa.refundapply.queryPageList", JsonConvert.SerializeObject(new { pageIndex, pageSize }));
        }

        public string UpdateWarehouseStatus(string orderId, string refundId, string warehouseStatus)
        {
            return ExecuteApi("jingdong.pop.afs.soa.refundapply.updateWarehouseStatus", JsonConvert.SerializeObject(new { id = refundId, orderId, warehouseStatus }));
        }

        public string Delivery(string orderId, string logiCoprId, string logiNo)
        {
            return ExecuteApi("jingdong.pop.order.shipment", JsonConvert.SerializeObject(new { orderId, logiCoprId, logiNo }));
        }

        // Unbinds an e-waybill from the order with the waybill account's own keys; an error reply throws.
        public void UnBind(string orderId, string providerCode, string userNo, string appKey, string appSecret, string sessionKey)
        {
            string json = JsonConvert.SerializeObject(new { providerCode, platformOrderNo = orderId, operatorName = userNo, operatorTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            Find(Execute("jingdong.ldop.alpha.waybill.unbind", json, _apiUrl, appKey, appSecret, sessionKey), "code");
        }

        public string ExecuteApi(string method, string paramJson)
        {
            return Execute(method, paramJson, _apiUrl, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, _ksCustomerEx.SessionKey);
        }

        public string ExecuteApiForJDJos(string method, IDictionary<string, string> parameters, string url)
        {
            return Execute(method, JsonConvert.SerializeObject(parameters), url, _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret, _ksCustomerEx.SessionKey);
        }

        private string SearchOrders(DateTime timeFrom, DateTime timeTo, string orderState, int page, int pageSize, string dateType, string fields)
        {
            return ExecuteApi("jingdong.pop.order.search", JsonConvert.SerializeObject(new { start_date = timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), end_date = timeTo.ToString("yyyy-MM-dd HH:mm:ss"), order_state = orderState, optional_fields = fields, page, page_size = pageSize, dateType = string.IsNullOrEmpty(dateType) ? null : dateType }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        // The first node of that name anywhere in the reply; an error_response throws with its text.
        private static JToken Find(string json, string name)
        {
            JObject jo = JObject.Parse(json);
            if (jo["error_response"] != null)
            {
                throw new Exception(ConvertService.ConvertToString(jo["error_response"]["zh_desc"]) + json);
            }
            JProperty property = jo.Descendants().OfType<JProperty>().FirstOrDefault(p => p.Name == name);
            return property == null ? null : property.Value;
        }

        private string Execute(string method, string paramJson, string url, string appKey, string appSecret, string accessToken)
        {
            IDictionary<string, string> textParams = new Dictionary<string, string>();
            textParams.Add("360buy_param_json", paramJson);
            textParams.Add("access_token", accessToken);
            textParams.Add("app_key", appKey);
            textParams.Add("method", method);
            textParams.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            textParams.Add("v", "2.0");
            textParams.Add("sign", PostService.GetSign(textParams, appSecret));
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
            return PostService.DoPost(url, textParams);
        }
    }
}
