using System;
using System.Collections.Generic;
using System.Text;
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.PinDuoDuo
{
    // Client of the marketplace's open API gateway: form post of type, client_id, access_token, timestamp and the
    // business parameters, signed MD5(secret + sorted names and values + secret); the reply is returned as JSON text.
    public class ApiClient
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly string _apiUrl = Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "PinDuoDuoApiUrl");
        private readonly string _platformName = "拼多多";

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        public string GetGoodsList(string goodsName, int isOnsale, string outerId, int pageSize, int page)
        {
            return ExecuteApi("pdd.goods.list.get", "goods_name", goodsName, "is_onsale", isOnsale, "outer_id", outerId, "page_size", pageSize, "page", page);
        }

        public string GetGoodsDetail(string goodsId)
        {
            return ExecuteApi("pdd.goods.detail.get", "goods_id", goodsId);
        }

        public string UpdateGoodsStatus(string goodsId, string isOnsale)
        {
            return ExecuteApi("pdd.goods.sale.status.set", "goods_id", goodsId, "is_onsale", isOnsale);
        }

        public string UpdateSkuStock(string goodsId, string skuId, int quantity)
        {
            return ExecuteApi("pdd.goods.quantity.update", "goods_id", goodsId, "sku_id", skuId, "quantity", quantity);
        }

        public string GetOrderList(int isLuckyFlag, int orderStatus, long startUpdatedAt, long endUpdatedAt, int page, int pageSize, int refundStatus)
        {
            return ExecuteApi("pdd.order.number.list.increment.get", "is_lucky_flag", isLuckyFlag, "order_status", orderStatus, "start_updated_at", startUpdatedAt,
                "end_updated_at", endUpdatedAt, "page", page, "page_size", pageSize, "refund_status", refundStatus);
        }

        public string GetOrderInfo(string orderSn)
        {
            return ExecuteApi("pdd.order.information.get", "order_sn", orderSn);
        }

        public string GetRefundList(int afterSalesStatus, int afterSalesType, long startUpdatedAt, long endUpdatedAt, int page, int pageSize)
        {
            return ExecuteApi("pdd.refund.list.increment.get", "after_sales_status", afterSalesStatus, "after_sales_type", afterSalesType,
                "start_updated_at", startUpdatedAt, "end_updated_at", endUpdatedAt, "page", page, "page_size", pageSize);
        }

        public string GetRefundInfo(long afterSalesId, string orderSn)
        {
            return ExecuteApi("pdd.refund.information.get", "after_sales_id", afterSalesId, "order_sn", orderSn);
        }

        public string LogisticsOnlineSend(string orderSn, string logisticsId, string trackingNumber)
        {
            return ExecuteApi("pdd.logistics.online.send", "order_sn", orderSn, "logistics_id", logisticsId, "tracking_number", trackingNumber);
        }

        public string CancelWaybill(string wpCode, string waybillCode)
        {
            return ExecuteApi("pdd.waybill.cancel", "wp_code", wpCode, "waybill_code", waybillCode);
        }

        // The token object of the reply (access_token, expires_in, refresh_token), or the error_response reply.
        public string RefreshSessionKeyOverdue(string refreshToken)
        {
            string result = ExecuteApi("pdd.pop.auth.token.refresh", "refresh_token", refreshToken);
            JToken token = JObject.Parse(result)["pop_auth_token_refresh_response"];
            return token == null ? result : token.ToString(Formatting.None);
        }

        // Hands the new token to the company's cloud service, which calls the marketplace for this shop.
        public void UploadCustomerToken(string accessToken)
        {
            string url = Utils.ReadFromPrivateProfile("KingshopAutoSync", "URL", "PinDuoDuoCloudServiceUrl") + "/api/kingshop/UploadCustomerToken";
            string result = PostService.DoPost(url, new Dictionary<string, string> { { "owner_id", _ksCustomerEx.SellerNo }, { "token", accessToken } });
            if (result.StartsWith("{\"error_response\""))
            {
                throw new Exception(result);
            }
        }

        // Name and value pairs; empty values are not sent.
        private string ExecuteApi(string type, params object[] nameValues)
        {
            IDictionary<string, string> textParams = new Dictionary<string, string>();
            textParams.Add("type", type);
            textParams.Add("client_id", _ksCustomerEx.AppKey);
            textParams.Add("access_token", _ksCustomerEx.SessionKey);
            textParams.Add("timestamp", DateTime.Now.ConvertTimeStamp().ToString());
            textParams.Add("data_type", "JSON");
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                string value = ConvertService.ConvertToString(nameValues[i + 1]);
                if (value.Length > 0)
                {
                    textParams.Add((string)nameValues[i], value);
                }
            }
            textParams.Add("sign", PostService.GetSign(textParams, _ksCustomerEx.AppSecret));
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, type);
            return PostService.DoPost(_apiUrl, textParams);
        }
    }
}
