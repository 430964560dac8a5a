using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using Kingshop.Entity;
using CommonExtend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Log = CommonExtend.Log;

namespace Kingshop.Api.Secoo
{
    internal class ApiClient
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly string _platformName = "寺库";

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
        }

        public List<CancelOrder> GetCancelList(DateTime startTime, DateTime endTime)
        {
            const string method = "secoo.order.cancel.list";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("startTime", startTime.ToString("yyyy-MM-dd HH:mm:ss"));
            apiParams.Add("endTime", endTime.ToString("yyyy-MM-dd HH:mm:ss"));
            var result = CallApi(method, apiParams);
            Log.SaveLog(string.Format("寺库：GetCancelList {0}~{1}", startTime.ToString("yyyy-MM-dd HH:mm:ss"), endTime.ToString("yyyy-MM-dd HH:mm:ss")), result);
            var data = JsonConvert.DeserializeObject<CancelResult>(result);
            if (data.codeMsg != null && data.codeMsg.ToString().ToUpper().Trim() == "SUCCESS")
            {
                if (data.data.Count > 0)
                {
                    return data.data;
                }
            }
            return new List<CancelOrder>();
        }

        /// <summary>
        /// 待发货订单分配
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public List<OrderIdInfo> Reserve(DateTime startTime, DateTime endTime, ref BaseResult result)
        {
            const string method = "secoo.order.reserve";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("startTime", startTime.ToString("yyyy-MM-dd HH:mm:ss"));
            apiParams.Add("endTime", endTime.ToString("yyyy-MM-dd HH:mm:ss"));
            var resultString = CallApi(method, apiParams);
            var resultPar = JsonConvert.DeserializeObject(resultString) as JToken;
            //成功返回分配失败订单的订单号信息，失败返回错误信息；
            if (!resultString.ToUpper().Contains("SUCCESS")) //失败
            {
                result.error_code = resultPar["code"].ConvertToString();
                result.error_msg = resultPar["codeMsg"].ConvertToString();
                result.success = false;
                return null;
            }
            // An empty data node is reported as failure with code -400, not as an empty list.
            if (!resultPar["data"].HasValues)
            {
                result.error_code = "-400";
                result.error_msg = "No orders between " + startTime.ToString() + " and " + endTime.ToString() + " were found";
                result.success = false;
                return null;
            }
            result.success = true;
            // On success the returned data lists the orders whose allocation failed, per the
            // platform note above.
            var rList = JsonConvert.DeserializeObject<OrderIdList>(resultString.ToString());
            return rList.data;
        }

        /// <summary>
        /// 预约出库
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="itemList"></param>
        public void StockOutApply(string orderId, string itemList)
        {
            const string method = "secoo.order.stockoutapply";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("orderId", orderId);
            apiParams.Add("itemList", itemList);
            var resultString = CallApi(method, apiParams);
            // Failure is only logged and nothing is returned, so callers cannot tell whether the
            // apply succeeded.
            if (!resultString.ToUpper().Contains("SUCCESS")) //失败
            {
                Log.SaveLog("寺库：StockOutApply", resultString);
            }
        }

        /// <summary>
        /// 订单查询
        /// </summary>
        /// <param name="orderId"></param>
        public OrderInfo GetOrderByID(string orderId)
        {
            const string method = "secoo.order.get";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("orderId", orderId);
            var resultString = CallApi(method, apiParams, "1.1");
            var resultPar = JsonConvert.DeserializeObject(resultString) as JToken;
            // Assumes the data node is present; a response without it throws here.
            return JsonConvert.DeserializeObject<OrderInfo>(resultPar["data"].ToString());
        }

        /// <summary>
        /// 获取商品
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public List<ItemInfo> GetOnlineGoodsList(int pageIndex, int pageSize, ref BaseResult result)
        {
            const string method = "secoo.goods.list";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("pageNumber", pageIndex.ToString());
            apiParams.Add("pageSize", pageSize.ToString());
            apiParams.Add("checkStatus", "2");
            var resultString = CallApi(method, apiParams, "1.1");
            var resultPar = JsonConvert.DeserializeObject(resultString) as JToken;
            // A missing data node is treated as failure and the code and message are copied into
            // result.
            if (resultPar["data"] == null)
            {
                result.error_code = resultPar["code"].ConvertToString();
                result.error_msg = resultPar["codeMsg"].ConvertToString();
                result.success = false;
                return null;
            }
            result.success = true;
            var plist = JsonConvert.DeserializeObject<ItemInfoList>(resultPar["data"].ToString());
            return plist.datas;
        }
        /// <summary>
        /// 获取商品
        /// </summary>
        /// <returns></returns>
        public int GetGoodsTotal()
        {
            const string method = "secoo.goods.list";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("pageNumber", "1");
            apiParams.Add("pageSize", "1");
            apiParams.Add("checkStatus", "2");
            var resultString = CallApi(method, apiParams, "1.1");
            Log.SaveLog("寺库：GetGoodsTotal", resultString);
            var resultPar = JsonConvert.DeserializeObject(resultString) as JToken;
            return resultPar["data"]["total"].ConvertToInt();
        }
        /// <summary>
        /// 商品在售
        /// </summary>
        /// <param name="outerSkuId"></param>
        /// <returns></returns>
        public BaseResult OnSale(int tradeNo, string outerSkuId)
        {
            // Left-pads the number to six digits and keeps the last six, so 42 becomes "000042";
            // numbers with more than six digits lose their leading digits.
            var styleNo = "000000" + tradeNo.ToString();
            const string method = "secoo.goods.onsale";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("tradeNo", styleNo.Substring(styleNo.Length - 6, 6));
            apiParams.Add("outerSkuId", outerSkuId);
            var resultString = CallApi(method, apiParams);
            return GetResult(resultString);
        }

        public BaseResult OffSale(int tradeNo, string productId)
        {
            // Same six-digit padding as OnSale.
            var styleNo = "000000" + tradeNo.ToString();
            const string method = "secoo.goods.offsale";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("tradeNo", styleNo.Substring(styleNo.Length - 6, 6));
            apiParams.Add("productId", productId);
            var resultString = CallApi(method, apiParams);
            return GetResult(resultString);
        }

        public BaseResult UpdateSotck(string productId, int stock)
        {
            const string method = "secoo.goods.stock.update";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("stock", stock.ToString());
            apiParams.Add("productId", productId);
            var resultString = CallApi(method, apiParams, "1.1");
            return GetResult(resultString);
        }

        public int GetSecooStock(string outerSkuId, out int webFreezeQty)
        {
            const string method = "secoo.goods.stock.get";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("outerSkuId", outerSkuId);
            var resultString = CallApi(method, apiParams, "1.1");
            var resultPar = JsonConvert.DeserializeObject(resultString) as JToken;
            // Freeze quantity is passed out separately; the return value is the qty field.
            webFreezeQty = resultPar["data"]["freezeQty"].ToString().ConvertToInt();
            return resultPar["data"]["qty"].ToString().ConvertToInt();
        }

        /// <summary>
        /// 发货
        /// </summary>
        /// <param name="expressNum"></param>
        /// <param name="expressName"></param>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public BaseResult Send(string expressNum, string expressName, string orderIds)
        {
            const string method = "secoo.order.send_sop";
            IDictionary<string, string> apiParams = new Dictionary<string, string>();
            apiParams.Add("expressNum", expressNum);
            apiParams.Add("expressName", expressName);
            apiParams.Add("orderId", orderIds);
            var resultString = CallApi(method, apiParams);
            return GetResult(resultString);
        }

        private BaseResult GetResult(string resultString)
        {
            var result = new BaseResult
            {
                success = true
            };
            // Any response containing "SUCCESS" in any casing counts as success, and the body is
            // parsed only on failure.
            if (!resultString.ToUpper().Contains("SUCCESS"))
            {
                var resultPar = JsonConvert.DeserializeObject(resultString) as JToken;
                result.error_code = resultPar["code"].ConvertToString();
                result.error_msg = resultPar["codeMsg"].ConvertToString();
                result.success = false;
                return result;
            }
            return result;
        }

        private string CallApi(string method, IDictionary<string, string> apiParams, string version = "1.0")
        {
            // The timestamp uses local server time, and it is included in the signature.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var data = new Dictionary<string, string>();
            data.Add("method", method);
            data.Add("format", "JSON");
            data.Add("timestamp", timestamp);
            data.Add("signMethod", "md5");
            data.Add("v", version);
            // Vendor code comes from the customer AppKey; the secret never goes into the URL, only
            // into the signature.
            data.Add("vendorCode", _ksCustomerEx.AppKey);
            foreach (var item in apiParams.Keys)
            {
                data.Add(item, apiParams[item]);
            }
            // The signature covers every parameter, business ones included, and sign is added only
            // after it is computed.
            var sign = GetSign(data);
            data.Add("sign", sign);
            // The call is recorded before the request is sent, so failed calls are recorded too.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
            // All parameters travel in the query string; the POST body is empty.
            return Excute(BASE_URL + SplicingRequestParameter(data));
        }

        public static string Excute(string url, Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }
            // Up to three attempts with three seconds between them; the last failure is rethrown.
            var countAtmp = 3;
            string responseText = string.Empty;
            while (countAtmp > 0)
            {
                countAtmp--;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                        var bs = Encoding.ASCII.GetBytes("");
                        // This sets a process-wide callback, so it affects every HTTPS request in
                        // the application domain, not just this client.
                        ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidate;
                        var resultBytes = client.UploadData(url, "POST", bs);
                        responseText = encoding.GetString(resultBytes);
                        return responseText;
                    }
                }
                catch (Exception)
                {
                    if (countAtmp <= 0)
                    {
                        throw;
                    }
                    else
                    {
                        TimeSpan ts = new TimeSpan(0, 0, 3);
                        Thread.Sleep(ts);
                    }
                }
            }
            return responseText;
        }

        public static bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // A certificate is accepted only when there are no SSL policy errors.
            return errors == SslPolicyErrors.None;
        }

        private string SplicingRequestParameter(IDictionary<string, string> data)
        {
            var sb = new StringBuilder();
            foreach (var item in data)
            {
                if (sb.Length > 0)
                {
                    sb.Append("&");
                }
                else
                {
                    // The first parameter is prefixed with "?" and later ones with "&"; only the
                    // values are URL-encoded.
                    sb.Append("?");
                }
                sb.Append(item.Key);
                sb.Append("=");
                sb.Append(HttpUtility.UrlEncode(item.Value));
            }
            return sb.ToString();
        }

        public string GetSign(IDictionary<string, string> data)
        {
            string secret = _ksCustomerEx.AppSecret;
            // Keys are sorted ordinally, then each key and value is concatenated between two
            // copies of the secret; for example, secret S with a=1 and b=2 gives "Sa1b2S".
            IDictionary<string, string> sortdata = new SortedDictionary<string, string>(data);
            IEnumerator<KeyValuePair<string, string>> dem = sortdata.GetEnumerator();
            StringBuilder query = new StringBuilder(secret ?? string.Empty);
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                // Entries with an empty key are skipped, but empty values are still included.
                if (!string.IsNullOrEmpty(key))
                {
                    query.Append(key).Append(value);
                }
            }
            query.Append(secret ?? string.Empty);
            // The MD5 hash is returned in upper-case hex.
            string result = FormsAuthentication.HashPasswordForStoringInConfigFile(query.ToString(), "MD5").ToUpper();
            return result;
        }

        /// <summary>
        /// The endpoint is plain HTTP, so the certificate callback does not apply to these calls.
        /// </summary>
        private static string BASE_URL = "http://api.pop.secoo.com/rest";
    }

    public class CancelResult
    {
        public string codeMsg { get; set; }
        public List<CancelOrder> data { get; set; }
    }

    public class CancelOrder
    {
        public string orderId { get; set; }
    }

    public class OrderIdList
    {
        public List<OrderIdInfo> data { get; set; }
    }

    public class OrderIdInfo
    {
        public string orderId { get; set; }
    }

    public class ItemInfoList
    {
        public List<ItemInfo> datas { get; set; }
    }

    public class ItemInfo
    {
        /// <summary>
        /// 审核状态 CON已审核通过;NOT待审核
        /// </summary>
        public string checkStatus { get; set; }

        /// <summary>
        /// 冻结数量
        /// </summary>
        public int freezeQty { get; set; }

        /// <summary>
        /// 总数量
        /// </summary>
        public int Qty { get; set; }

        /// <summary>
        /// 寺库内部的商品编号
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 商品sku编号
        /// </summary>
        public string outerSkuId { get; set; }

        /// <summary>
        /// 在售数量
        /// </summary>
        public int sellQty { get; set; }

        /// <summary>
        /// 商品名称
        /// </summary>
        public string productName { get; set; }

        /// <summary>
        /// 售价
        /// </summary>
        public decimal secooPrice { get; set; }
    }

    public class OrderInfo
    {
        /// <summary>
        /// 订单添加时间
        /// </summary>
        public DateTime createDate { get; set; }

        /// <summary>
        /// 配送方式(0：快递，1：自提)
        /// </summary>
        public int deliverType { get; set; }

        /// <summary>
        /// 寺库订货号
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 是否开发票(0：不开发票，1：增值税发票，2：普通发票)
        /// </summary>
        public int isInvoice { get; set; }

        /// <summary>
        /// 是否门店单(0:不是门店单)
        /// </summary>
        public int isStoreOrder { get; set; }

        /// <summary>
        /// 订单状态WTS待发货,WTP待付款,YPS已发货
        /// </summary>
        public string orderStatus { get; set; }

        /// <summary>
        /// 订单付款时间
        /// </summary>
        public DateTime payDate { get; set; }

        /// <summary>
        /// 1：网银支付，2：货到付款，3：快钱支付，4：财付通，6：支付宝
        /// </summary>
        public int payType { get; set; }

        /// <summary>
        /// 付款方式
        /// </summary>
        public string payTypeStr { get; set; }

        /// <summary>
        /// 收货地址描述
        /// </summary>
        public string receiverAddress { get; set; }

        /// <summary>
        /// 收获地址区域
        /// </summary>
        public string receiverArea { get; set; }

        /// <summary>
        /// 收货地址城市
        /// </summary>
        public string receiverCity { get; set; }

        /// <summary>
        /// 收货人手机
        /// </summary>
        public string receiverMobile { get; set; }

        /// <summary>
        /// 收货人姓名
        /// </summary>
        public string receiverName { get; set; }

        /// <summary>
        /// 收货人座机
        /// </summary>
        public string receiverPhone { get; set; }

        /// <summary>
        /// 收货地址省份
        /// </summary>
        public string receiverProvince { get; set; }

        /// <summary>
        /// 订单拆单时间
        /// </summary>
        public DateTime splitDate { get; set; }

        /// <summary>
        /// 订单金额，寺库标价
        /// </summary>
        public decimal totalPay { get; set; }

        /// <summary>
        /// 总件数
        /// </summary>
        public int totalQuantity { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string memo { get; set; }

        public List<OrderItem> items { get; set; }
    }

    public class OrderItem
    {
        /// <summary>
        /// 市场价
        /// </summary>
        public decimal marketPrice { get; set; }

        /// <summary>
        /// 类目
        /// </summary>
        public string productCategoryName { get; set; }

        /// <summary>
        /// 外部 sku
        /// </summary>
        public string outerSkuId { get; set; }

        /// <summary>
        /// 寺库内部的商品 ID
        /// </summary>
        public string productId { get; set; }

        /// <summary>
        /// 商品名称
        /// </summary>
        public string productName { get; set; }

        /// <summary>
        /// 购买数量
        /// </summary>
        public int quantity { get; set; }

        /// <summary>
        /// 寺库标价
        /// </summary>
        public decimal secooPrice { get; set; }

        /// <summary>
        /// 供价
        /// </summary>
        public decimal settlePrice { get; set; }
    }

    public class BaseResult
    {
        public bool success { get; set; }
        public string error_code { get; set; }
        public string error_msg { get; set; }
    }
}
