using System;
using System.Collections.Generic;
using System.Linq;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using Newtonsoft.Json;
using AiKuCunApiClient = Kingshop.Api.AiKuCun.ApiClient;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class ApiClient2
    {
        private readonly string APIURL = "https://openapi.aikucun.com";
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly string _apiUrl;

        public ApiClient2(string ksCustomer_ID)
        {
            _ksCustomerEx = new KS2_Customer().GetKS2Customer(ksCustomer_ID);
            _apiUrl = new KS2_Customer().GetApiUrlForPlatformID(_ksCustomerEx.PlatformID);
            if (string.IsNullOrEmpty(_apiUrl))
            {
                _apiUrl = APIURL;
            }
        }

        public OrderListResponse GetOrderList(DateTime startTime, DateTime endTime, int pageNo, int pageSize, string timeType, string status)
        {
            return JsonConvert.DeserializeObject<OrderListResponse>(CallApi("GetOrderList", new { startTime = startTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = endTime.ToString("yyyy-MM-dd HH:mm:ss"), pageNo, pageSize, timeType, status }));
        }

        public OrderListResponse GetOrderList_V2(DateTime startTime, DateTime endTime, int pageNo, int pageSize, string timeType, string status)
        {
            return JsonConvert.DeserializeObject<OrderListResponse>(CallApi("GetOrderList_V2", new { startTime = startTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = endTime.ToString("yyyy-MM-dd HH:mm:ss"), pageNo, pageSize, timeType, status }));
        }

        public string DeliveryApi(string orderNo, List<string> skuOrderNos, string expressName, string expressNo, int isSplit, string remark)
        {
            return CallApi("DeliveryApi", new { orderNo, skuOrderNos, expressName, expressNo, isSplit, remark });
        }

        public string DeliveryApi_V2(string orderNo, List<Tuple<string, int>> skuOrders, string expressName, string expressNo, int isSplit, string remark)
        {
            var skuList = skuOrders.Select(t => new { skuOrderNo = t.Item1, num = t.Item2 }).ToList();
            return CallApi("DeliveryApi_V2", new { orderNo, skuList, expressName, expressNo, isSplit, remark });
        }

        public string GetGoodsList(int pageNo, int pageSize, DateTime startTime, DateTime endTime)
        {
            return CallApi("GetGoodsList", new { pageNo, pageSize, startTime = startTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime = endTime.ToString("yyyy-MM-dd HH:mm:ss") });
        }

        public string GetGoodsById(int queryType, List<string> ids)
        {
            return CallApi("GetGoodsById", new { queryType, ids });
        }

        public string GetGoodsStock(List<string> skuIds)
        {
            return CallApi("GetGoodsStock", new { skuIds });
        }

        public string UpdateSkuStock(int updateType, List<Tuple<string, int>> skuStocks)
        {
            var skuList = skuStocks.Select(t => new { skuId = t.Item1, storeNum = t.Item2 }).ToList();
            return CallApi("UpdateSkuStock", new { updateType, skuList });
        }

        public ApiResponse CancelWayBillByAiKuCun(string cpCode, string waybillCode)
        {
            return JsonConvert.DeserializeObject<ApiResponse>(CallApi("CancelWayBill", new { cpCode, waybillCode }));
        }

        // The path of each operation is read from the settings file, [URL] AiKuCun<name>.
        private string CallApi(string name, object body)
        {
            string method = Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "AiKuCun" + name);
            var param = new Dictionary<string, string>();
            param.Add("appid", _ksCustomerEx.AppKey);
            param.Add("appsecret", _ksCustomerEx.AppSecret);
            param.Add("noncestr", Guid.NewGuid().ToString());
            param.Add("timestamp", ConvertService.ConvertTimeStamp(DateTime.Now).ToString());
            param.Add("erp", "自研-示例");
            param.Add("erpversion", "K3");
            // DoPost sends the body as ASCII bytes, so non-ASCII text is escaped in the JSON.
            param.Add("body", JsonConvert.SerializeObject(body, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }));
            param.Add("sign", AiKuCunApiClient.GetSign(param));
            param.Remove("appsecret");
            global::Kingshop.Dal.Tool.CallApiSuccess(_ksCustomerEx.SellerNo, "爱库存", method);
            return AiKuCunApiClient.DoPost(_apiUrl + method, param);
        }
    }
}
