// Stand-in for the ShangPin open API SDK (com.shangpin.openapi.api.sdk, not served by any registry): only the members this project calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using com.shangpin.openapi.api.sdk.model;
using Newtonsoft.Json;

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

        // Form fields app_key, timestamp and request (the JSON of the query) are signed with the secret:
        // sign = upper-case hex MD5 of secret + each field name and value in ordinal name order + secret.
        private static ApiResponse<T> Post<T>(string host, string path, string appKey, string appSecret, DateTime timestamp, object request)
        {
            SortedDictionary<string, string> fields = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "app_key", appKey },
                { "timestamp", timestamp.ToString("yyyy-MM-dd HH:mm:ss") },
                { "request", JsonConvert.SerializeObject(request) }
            };
            StringBuilder plain = new StringBuilder(appSecret);
            NameValueCollection form = new NameValueCollection();
            foreach (var f in fields)
            {
                plain.Append(f.Key).Append(f.Value);
                form.Add(f.Key, f.Value);
            }
            plain.Append(appSecret);
            using (MD5 md5 = MD5.Create())
            {
                form.Add("sign", BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(plain.ToString()))).Replace("-", ""));
            }
            using (WebClient client = new WebClient())
            {
                string reply = Encoding.UTF8.GetString(client.UploadValues(host + path, form));
                return JsonConvert.DeserializeObject<ApiResponse<T>>(reply);
            }
        }
    }
}
