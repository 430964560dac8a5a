// Stand-in for the ShangPin open API SDK (com.shangpin.openapi.api.sdk, not served by any registry): only the members this project calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using com.shangpin.openapi.api.sdk.model;
using Newtonsoft.Json;
using Top.Api.Util;

namespace com.shangpin.openapi.api.sdk.client
{
    public static class SpClient
    {
        public static ApiResponse<SopProductSkuPage> FindCommodityByPage(string host, string appKey, string appSecret, DateTime timestamp, SopProductSkuPageQuery request)
        {
            return Post<SopProductSkuPage>(host, "/commodity/findinfobypage", appKey, appSecret, timestamp, request);
        }

        public static ApiResponse<List<SopProductSku>> FindCommodity(string host, string appKey, string appSecret, DateTime timestamp, CommodityInfo request)
        {
            return Post<List<SopProductSku>>(host, "/commodity/findinfo", appKey, appSecret, timestamp, request);
        }

        public static ApiResponse<List<SopSkuInventory>> FindStock(string host, string appKey, string appSecret, DateTime timestamp, string[] skuNos)
        {
            return Post<List<SopSkuInventory>>(host, "/stock/findinfo", appKey, appSecret, timestamp, skuNos);
        }

        public static ApiResponse<List<SopSkuPriceApply>> FindPrice(string host, string appKey, string appSecret, DateTime timestamp, Supply request)
        {
            return Post<List<SopSkuPriceApply>>(host, "/supply/findinfo", appKey, appSecret, timestamp, request);
        }

        public static ApiResponse<bool> UpdateStock(string host, string appKey, string appSecret, DateTime timestamp, StockInfo request)
        {
            return Post<bool>(host, "/stock/update", appKey, appSecret, timestamp, request);
        }

        public static ApiResponse<PurchaseOrderDetailPage> FindPOrderByPage(string host, string appKey, string appSecret, DateTime timestamp, PurchaseOrderQueryDto request)
        {
            return Post<PurchaseOrderDetailPage>(host, "/purchase/findporderbypage", appKey, appSecret, timestamp, request);
        }

        public static ApiResponse<PurchaseOrderDetailPage> FindPOrder(string host, string appKey, string appSecret, DateTime timestamp, PurchaseOrderInfo request)
        {
            return Post<PurchaseOrderDetailPage>(host, "/purchase/findporder", appKey, appSecret, timestamp, request);
        }

        public static ApiResponse<string> CreateDeliveryOrder(string host, string appKey, string appSecret, DateTime timestamp, DeliveryOrderAdd request)
        {
            return Post<string>(host, "/purchase/createdeliveryorder", appKey, appSecret, timestamp, request);
        }

        public static ApiResponse<ReturnOrderPage> FindROrderByPage(string host, string appKey, string appSecret, DateTime timestamp, ReturnOrderQueryDto request)
        {
            return Post<ReturnOrderPage>(host, "/purchase/finddorderbypage", appKey, appSecret, timestamp, request);
        }

        // Form fields app_key, request (the JSON of the query) and timestamp are signed with the secret the way TOP
        // signs: upper-case hex MD5 of secret + each field name and value in name order + secret.
        private static ApiResponse<T> Post<T>(string host, string path, string appKey, string appSecret, DateTime timestamp, object request)
        {
            string json = JsonConvert.SerializeObject(request), time = timestamp.ToString("yyyy-MM-dd HH:mm:ss");
            NameValueCollection form = new NameValueCollection { { "app_key", appKey }, { "request", json }, { "timestamp", time } };
            form.Add("sign", TopUtils.SignTopRequest(form.AllKeys.ToDictionary(k => k, k => form[k]), appSecret, "md5"));
            using (WebClient client = new WebClient())
            {
                string reply = Encoding.UTF8.GetString(client.UploadValues(host + path, form));
                return JsonConvert.DeserializeObject<ApiResponse<T>>(reply);
            }
        }
    }
}
