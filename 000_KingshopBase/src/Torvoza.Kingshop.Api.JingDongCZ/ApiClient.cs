using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torvoza.Kingshop.Api.JingDongCZ
{
    // Client of the factory-direct channel through the company's cloud service: each call posts the shop ID and the
    // parameters as JSON to {serviceUrl}/api/kingshop/{name}; the reply is the result as JSON, or an error_response.
    public class ApiClient
    {
        private readonly string _ksCustomerId;
        private readonly string _serviceUrl;

        public ApiClient(string ksCustomerId, string serviceUrl)
        {
            _ksCustomerId = ksCustomerId;
            _serviceUrl = serviceUrl;
        }

        public List<Brands> FindBrands()
        {
            return Post<List<Brands>>("FindBrands", new { });
        }

        public List<Category3> FindUserCategory3()
        {
            return Post<List<Category3>>("FindUserCategory3", new { });
        }

        public List<GoodsResultModel> FindGoods(int saleState, string brandId, string categoryCode, int offset, int limit)
        {
            return Post<List<GoodsResultModel>>("FindGoods", new { saleState, brandId, categoryCode, offset, limit });
        }

        public GoodsDetailModel FindGoodsbyId(string wareId)
        {
            return Post<GoodsDetailModel>("FindGoodsbyId", new { wareId });
        }

        public int? QueryOrdersCount(DateTime beginDate, DateTime endDate)
        {
            return Post<int?>("QueryOrdersCount", new { beginDate, endDate });
        }

        public List<OrderInfoResultModel> QueryAllOrders(DateTime beginDate, DateTime endDate, int pageSize, int page)
        {
            return Post<List<OrderInfoResultModel>>("QueryAllOrders", new { beginDate, endDate, pageSize, page });
        }

        public List<OrderInfoResultModel> Searchoutboundorder(DateTime beginDate, DateTime endDate, int page, int pageSize)
        {
            return Post<List<OrderInfoResultModel>>("Searchoutboundorder", new { beginDate, endDate, page, pageSize });
        }

        public List<OrderCancelResultModel> Searchpre(DateTime beginDate, DateTime endDate, int page, int pageSize)
        {
            return Post<List<OrderCancelResultModel>>("Searchpre", new { beginDate, endDate, page, pageSize });
        }

        public List<StockInfo1ResulModel> QueryStockInfo(long sku, long storeId, int page, int pageSize)
        {
            return Post<List<StockInfo1ResulModel>>("QueryStockInfo", new { sku, storeId, page, pageSize });
        }

        public void UpdateALLStockInfo(List<GoodsStockModel> stocks)
        {
            Post<JToken>("UpdateALLStockInfo", new { stocks });
        }

        public List<ServiceAndRefundModel> ServiceAndRefund(string orderId, DateTime? beginDate, DateTime? endDate, int page, int pageSize)
        {
            return Post<List<ServiceAndRefundModel>>("ServiceAndRefund", new { orderId, beginDate, endDate, page, pageSize });
        }

        public void Outbound(string customOrderId)
        {
            Post<JToken>("Outbound", new { customOrderId });
        }

        public void Delivery(DeliveryModel delivery)
        {
            Post<JToken>("Delivery", delivery);
        }

        private T Post<T>(string apiName, object value)
        {
            JObject data = JObject.FromObject(value, JsonSerializer.Create(new JsonSerializerSettings { DateFormatString = "yyyy-MM-dd HH:mm:ss" }));
            data["ksCustomerId"] = _ksCustomerId;
            JToken result = JToken.Parse(Commons.Common.PostHttpResponse(_serviceUrl + "/api/kingshop/" + apiName, data.ToString(Formatting.None), 100000));
            if (result is JObject && result["error_response"] != null)
            {
                throw new Exception(result["error_response"].ToString(Formatting.None));
            }
            return result.ToObject<T>();
        }
    }
}
