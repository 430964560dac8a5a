/*
 * Signs and posts vendor calls for one merchant to a remote open API and returns the raw response
 * text. Each public operation fills a dictionary with its own fields and passes it, with a method
 * name, to CallApi. CallApi builds a second set that adds the app key, secret and request time
 * under upper-cased keys, then hashes that set's query-string form with GetSignByMD5 (reverse,
 * character XOR, MD5). It then POSTs a form-encoded body of fixed protocol fields, the original
 * fields and the sign, retrying on two kinds of server error. GetWebRequest and
 * GetResponseAsString handle the HTTP exchange; OrderInfo and OrderGoodsInfo are plain holders for
 * order data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Core;

namespace Kingshop.Api.YinTai
{
    /// <summary>
    /// 银泰类
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// 银泰网接口URL
        /// </summary>
        private readonly string APIURL = "http://api.yintai.com/openapi/service";

        /// <summary>
        /// 平台名称
        /// </summary>
        private readonly string _platformName = "银泰";

        /// <summary>
        /// 传入的商家
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        /// <summary>
        /// 构造新实例
        /// </summary>
        /// <param name="ksCustomerEx">客户</param>
        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            // Only the merchant is stored. Its AppKey is reused by many calls as the vendor ID,
            // provider ID and vendor name, and AppSecret is placed into the signed text.
            _ksCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// 银泰接口获取订单列表
        /// </summary>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns>json格式的字符串</returns>
        public string GetChangeOrderList(DateTime startTime, DateTime endTime)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.GetChangeOrderList";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // Times are formatted as 14 digits in local time, year, month, day, hour, minute,
            // second, 24-hour, with no zone.
            dic.Add("startTime", startTime.ToString("yyyyMMddHHmmss"));
            dic.Add("endTime", endTime.ToString("yyyyMMddHHmmss"));
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 银泰商城--根据父订单号获取子订单信息
        /// </summary>
        /// <param name="soNumber"></param>
        /// <returns></returns>
        public string GetVendorOrderInfo(string soNumber)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.GetVendorOrderInfo";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // Only the order number is sent. The merchant's identity reaches the server through
            // the key, time and sign fields that CallApi adds.
            dic.Add("soNumber", soNumber);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 商品列表
        /// </summary>
        /// <param name="pageIndex">pageIndex</param>
        /// <param name="pageSize">每页记录数</param>
        /// <returns>查询结果</returns>
        public string GetGoodList(int pageIndex, int pageSize)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.GetGoodsListByVendorId";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // The vendor ID is the merchant's AppKey, not a separate setting.
            dic.Add("vendorId", _ksCustomerEx.AppKey);
            // The start time is a fixed constant, not a parameter, so every page uses the same
            // window start.
            dic.Add("starDateTime", new DateTime(1900, 1, 1).ToString("yyyyMMddHHmmss"));
            dic.Add("pageSize", pageSize.ToString());
            dic.Add("currentPage", pageIndex.ToString());
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 查询库存
        /// </summary>
        /// <param name="itemCode">品牌商内部编号</param>
        /// <returns> </returns>
        public string QuerySku(string itemCode)
        {
            string apiMethod = "Yintai.OpenApi.Item.QuerySku";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // providerID also takes the AppKey value.
            dic.Add("providerID", _ksCustomerEx.AppKey);
            dic.Add("itemCode", itemCode);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 按条码查询ItemCode
        /// </summary>
        /// <param name="KsCustomer_ID">KsCustomer_ID</param>
        /// <param name="VendorItemCode">VendorItemCode</param>
        /// <returns>ItemCode</returns>
        public string GetGoodsItemCodeByItemCode(string KsCustomer_ID, string VendorItemCode)
        {
            string rtnMessage = string.Empty;
            // Delegates the lookup; the KsCustomer_ID argument is not sent to the server by either
            // method.
            string rtnItemCode = GetGoodsInfoByItemCode(KsCustomer_ID, VendorItemCode);
            // The reply must be a JSON object; the cast throws InvalidCastException for an array
            // or other top-level value.
            JObject GoodsItemCodeResult = (JObject) JsonConvert.DeserializeObject(rtnItemCode);
            // A reply whose isSuccessful converts to false becomes a plain Exception carrying the
            // trimmed description text, so callers see the server's message.
            if (!GoodsItemCodeResult["isSuccessful"].ConvertToBool())
            {
                var description = GoodsItemCodeResult["description"].ToString().Trim();
                throw new Exception(description);
            }
            // Takes the ItemCode of the first Data entry and stops. An empty Data array leaves the
            // result as the empty string.
            foreach (JToken jsonItemCode in GoodsItemCodeResult["Data"].AsJEnumerable())
            {
                rtnMessage = jsonItemCode["ItemCode"].ToString();
                break;
            }
            return rtnMessage;
        }

        /// <summary>
        /// 按条码查询距离中的ItemCode
        /// </summary>
        /// <param name="KsCustomer_ID">KsCustomer_ID</param>
        /// <param name="VendorItemCode">VendorItemCode</param>
        /// <returns>查询结果</returns>
        public string GetGoodsInfoByItemCode(string KsCustomer_ID, string VendorItemCode)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.GetGoodsInfoByItemCode";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // The key VendorItemCode keeps its casing in the form body; CallApi upper-cases it
            // only in the signed text.
            dic.Add("vendorID", _ksCustomerEx.AppKey);
            dic.Add("VendorItemCode", VendorItemCode);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 根据条码获取库存
        /// </summary>
        /// <param name="VendorItemCode">品牌商编码</param>
        /// <returns>查询结果</returns>
        public string GetInventoryByItemCode(string VendorItemCode)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.GetInventoryByItemCode";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // vendorID and vendorName both carry the AppKey.
            dic.Add("vendorID", _ksCustomerEx.AppKey);
            dic.Add("vendorName", _ksCustomerEx.AppKey);
            dic.Add("VendorItemCode", VendorItemCode);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 库存单个商品同步接口
        /// </summary>
        /// <param name="VendorItemCode">品牌商编码</param>
        /// <param name="quantity">商品库存总量（单个仓库的商品总量</param>
        /// <param name="warehouseNumber">仓位编码</param>
        /// <returns>查询结果</returns>
        public string InventorySync(string VendorItemCode, int quantity, string warehouseNumber)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.InventorySyncBywarehouseNumber";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("vendorID", _ksCustomerEx.AppKey);
            dic.Add("vendorName", _ksCustomerEx.AppKey);
            dic.Add("vendorItemCode", VendorItemCode);
            // The quantity is the total for the one warehouse named by warehouseNumber, sent as
            // integer text.
            dic.Add("quantity", quantity.ToString());
            dic.Add("warehouseNumber", warehouseNumber);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 根据订单号获取订单列表
        /// </summary>
        /// <param name="KsCustomer_ID">KsCustomer_ID</param>
        /// <param name="orderStatus">订单状态（已付款待发货：OPEN；已发货：SHIPPED，订单关闭：CLOSED</param>
        /// <param name="startTime">订单开始时间</param>
        /// <param name="endTime">订单结束时间</param>
        /// <returns>订单查询结果</returns>
        public string GetOrderList(string KsCustomer_ID, string orderStatus, string startTime, string endTime)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.GetOrderList";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("vendorID", _ksCustomerEx.AppKey);
            dic.Add("vendorName", _ksCustomerEx.AppKey);
            dic.Add("orderStatus", orderStatus);
            // The times are sent exactly as given, so the caller must format them; the other calls
            // format DateTime values as 14 digits.
            dic.Add("startTime", startTime);
            dic.Add("endTime", endTime);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 根据父级订单号获取订单信息
        /// </summary>
        /// <param name="KsCustomer_ID">KsCustomer_ID</param>
        /// <param name="soNumber">订单号</param>
        /// <returns>查询订单结果</returns>
        public string GetVendorOrderInfo(string KsCustomer_ID, string soNumber)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.GetVendorOrderInfo";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // Same request as the one-argument overload; KsCustomer_ID is not sent.
            dic.Add("soNumber", soNumber);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 根据订单号获取订单信息
        /// </summary>
        /// <param name="soNumber">订单号</param>
        /// <returns></returns>
        public string GetOrderDetail(string soNumber)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.GetOrderDetail";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            // Fetches one order by number with a different API method from GetVendorOrderInfo.
            dic.Add("soNumber", soNumber);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        /// <summary>
        /// 发货接口
        /// </summary>
        /// <param name="KsCustomer_ID">KsCustomer_ID</param>
        /// <param name="soNumber">子订单号</param>
        /// <param name="itemCode">子订单条目Code</param>
        /// <param name="companyCode">物流公司Code</param>
        /// <param name="deliverNumber">物流单号</param>
        /// <returns></returns>
        public string ShippingBackInfo(string KsCustomer_ID, string soNumber, string itemCode, string companyCode,
            string deliverNumber)
        {
            string apiMethod = "Yintai.OpenApi.Vendor.ShippingBackInfo";
            IDictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("vendorID", _ksCustomerEx.AppKey);
            dic.Add("soNumber", soNumber);
            // itemCode is optional. When null or empty it is left out of both the signed text and
            // the form body, rather than sent blank.
            if (!string.IsNullOrEmpty(itemCode))
            {
                dic.Add("itemCode", itemCode);
            }
            dic.Add("companyCode", companyCode);
            dic.Add("deliverNumber", deliverNumber);
            string returnResult = CallApi(apiMethod, dic);
            return returnResult;
        }

        #region CommonMethod

        /// <summary>
        /// 使用 HMAC-SHA256 签名
        /// </summary>
        /// <param name="AppSecret">AppSecret</param>
        /// <param name="textEntry">签名校验参数字符串（不含Sign字段）</param>
        /// <returns>签名</returns>
        public string GetSign(string AppSecret, string textEntry)
        {
            // The key is the UTF-8 bytes of AppSecret, so a null secret throws. The 32-byte
            // HMAC-SHA256 hash becomes a 44-character Base64 string.
            var encoding = new HMACSHA256(Encoding.UTF8.GetBytes(AppSecret));
            byte[] hash = encoding.ComputeHash(Encoding.UTF8.GetBytes(textEntry));
            string sign = Convert.ToBase64String(hash);
            return sign;
        }

        /// <summary>
        /// 使用 MD5 签名
        /// </summary>
        /// <param name="AppSecret">AppSecret</param>
        /// <param name="textEntry">签名校验参数字符串</param>
        /// <returns>签名</returns>
        public string GetSignByMD5(string AppSecret, string textEntry)
        {
            // The result depends only on textEntry; CallApi puts the secret into that text as
            // SECRECTKEY. For example, "abc" reversed is "cba", and the XOR digits are 97^99=2,
            // 98^98=0, 99^97=2, giving "202", which is then hashed.
            string reverseText = ReverseDesc(textEntry);
            string stringXor = StringXOR(textEntry, reverseText);
            MD5 md5Hash = MD5.Create();
            //// 将输入字符串转换为字节数组并计算哈希数据
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(stringXor));
            //// 创建一个 Stringbuilder 来收集字节并创建字符串
            StringBuilder sBuilder = new StringBuilder();
            //// 循环遍历哈希数据的每一个字节并格式化为十六进制字符串
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte becomes two uppercase hex digits; the final ToLower turns the
                // 32-character result into lowercase.
                string hex = data[i].ToString("X2");

                sBuilder.Append(hex);
            }
            //// 返回十六进制字符串
            return sBuilder.ToString().ToLower();
        }

        /// <summary>
        /// 倒序
        /// </summary>
        /// <param name="text">字符串</param>
        /// <returns>倒序</returns>
        protected string ReverseDesc(string text)
        {
            // Reverses UTF-16 code units one by one; a null text throws.
            char[] array = text.ToCharArray();
            Array.Reverse(array);
            return new string(array);
        }

        /// <summary>
        /// 异或
        /// </summary>
        /// <param name="S1">倒序</param>
        /// <param name="S2">Key</param>
        /// <returns>异或</returns>
        protected string StringXOR(string S1, string S2)
        {
            char[] arrayS1 = S1.ToCharArray();
            char[] arrayS2 = S2.ToCharArray();
            StringBuilder sBuilder = new StringBuilder();
            // Loops over S1's length and indexes S2 at the same position, so S2 must be at least
            // as long. Here it is S1 reversed, so the lengths match.
            for (int i = 0; i < arrayS1.Length; i++)
            {
                // Each code-unit XOR is appended as decimal digits with no separator. The middle
                // character of an odd-length string always gives 0, since it is XORed with itself.
                int value = Convert.ToInt32(arrayS1[i]) ^ Convert.ToInt32(arrayS2[i]);
                sBuilder.Append(value.ToString());
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// 获取有序的参数串
        /// </summary>
        /// <param name="textParams">参数集合</param>
        /// <param name="isUpper">是否将参数名转为大写</param>
        /// <returns>参数串</returns>
        public string GetParamString(IDictionary<string, string> textParams, bool isUpper)
        {
            int i = 0;
            string stringReslt = "";
            // Pairs come out in the dictionary's enumeration order; no sorting happens here.
            // Values are URL-encoded as UTF-8 and keys are not. For example, {a:"x y"} with
            // isUpper gives "A=x+y", and an empty dictionary gives "".
            foreach (string item in textParams.Keys)
            {
                string value = item;
                if (isUpper)
                    value = item.ToUpper();
                if (i == 0)
                    stringReslt = stringReslt + value + "=" + HttpUtility.UrlEncode(textParams[item], Encoding.UTF8);
                else
                    stringReslt = stringReslt + "&" + value + "=" + HttpUtility.UrlEncode(textParams[item], Encoding.UTF8);
                i++;
            }
            return stringReslt;
        }

        /// <summary>
        /// 获取有序的参数串
        /// </summary>
        /// <param name="textParams">参数集合</param>
        /// <param name="isUpper">是否将参数名转为大写</param>
        /// <returns>参数串</returns>
        public string GetParamStringNormal(IDictionary<string, string> textParams, bool isUpper)
        {
            int i = 0;
            string stringReslt = "";
            // Follows the same steps as GetParamString and gives the same output for the same
            // input.
            foreach (string item in textParams.Keys)
            {
                string value = item;
                if (isUpper)
                    value = item.ToUpper();
                if (i == 0)
                    stringReslt = stringReslt + value + "=" + HttpUtility.UrlEncode(textParams[item], Encoding.UTF8);
                else
                    stringReslt = stringReslt + "&" + value + "=" + HttpUtility.UrlEncode(textParams[item], Encoding.UTF8);
                i++;
            }
            return stringReslt;
        }

        /// <summary>
        /// 调用API
        /// </summary>
        /// <param name="method">方法</param>
        /// <param name="apiParams">参数</param>
        /// <returns>调用结果</returns>
        private string CallApi(string method, IDictionary<string, string> apiParams)
        {
            // One timestamp serves both the signed text (TIMEREQ) and the Timereq body field, so
            // the two always match.
            string timereq = DateTime.Now.ToString("yyyyMMddHHmmss");
            IDictionary<string, string> textParams = new Dictionary<string, string>();
            // The signing set starts with APPKEY, SECRECTKEY and TIMEREQ, followed by the business
            // fields under upper-cased keys.
            textParams.Add("APPKEY", _ksCustomerEx.AppKey);
            textParams.Add("SECRECTKEY", _ksCustomerEx.AppSecret);
            textParams.Add("TIMEREQ", timereq);
            // Upper-casing can collide. Two keys differing only in case, or a business key such as
            // "appkey", make Add throw ArgumentException before any request.
            foreach (var key in apiParams.Keys)
            {
                textParams.Add(key.ToUpper(), apiParams[key]);
            }
            // Example: for GetVendorOrderInfo the signed text is
            // "APPKEY=k&SECRECTKEY=s&TIMEREQ=<14 digits>&SONUMBER=<number>" with URL-encoded
            // values, and GetSignByMD5 turns it into 32 lowercase hex characters.
            string queryString = BuildHttpQueryString(textParams);

            string sign = GetSignByMD5(_ksCustomerEx.AppSecret, queryString);
            // The form body has fixed protocol fields, then the business fields in their original
            // casing, then the sign. The secret itself is not in the body, only in the signed
            // text.
            IDictionary<string, string> requestHead = new Dictionary<string, string>();
            requestHead.Add("Content_type", "json");
            requestHead.Add("sip_http_method", "post");
            requestHead.Add("Language", "Chinese");
            requestHead.Add("ClientName", _ksCustomerEx.AppKey);
            requestHead.Add("ClientId", _ksCustomerEx.AppKey);
            requestHead.Add("Timereq", timereq);
            requestHead.Add("signtype", "0"); // 0:md5  1:hmac
            // signMethod is sent with the same value as signtype.
            requestHead.Add("signMethod", "0");
            requestHead.Add("isEncode", "0"); // 0:不加密  1:aec加密
            requestHead.Add("method", method);
            requestHead.Add("ver", "1.0");
            foreach (var key in apiParams.Keys)
            {
                requestHead.Add(key, apiParams[key]);
            }
            requestHead.Add("sign", sign);
            // The body is encoded once, outside the loop, so every attempt sends identical bytes,
            // including the same Timereq and sign.
            string ApiParamterstr = BuildHttpQueryString(requestHead);

            byte[] data;
            HttpWebRequest webrequest;
            data = Encoding.UTF8.GetBytes(ApiParamterstr);
            string returnResult = string.Empty;
            // num counts the attempts left, three in all. Success sets it to 0, which ends the
            // loop.
            int num = 3;
            do
            {
                try
                {
                    // Reported before each attempt, so a retried call is reported once per
                    // attempt.
                    Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
                    // Every attempt sends a new request with the same body.
                    webrequest = GetWebRequest(APIURL, "POST");
                    webrequest.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                    webrequest.Headers.Add("ClientName", _ksCustomerEx.AppKey);
                    webrequest.Headers.Add("ClientId", _ksCustomerEx.AppKey);
                    webrequest.Headers.Add("Language", "Chinese");
                    ////' 发送参数
                    Stream requestStream = webrequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();
                    HttpWebResponse httpResponse = (HttpWebResponse)webrequest.GetResponse();
                    // Decoding follows the charset the response reports rather than a fixed UTF-8.
                    Encoding encoding = Encoding.GetEncoding(httpResponse.CharacterSet);
                    returnResult = GetResponseAsString(httpResponse, encoding);
                    num = 0;
                }
                catch (Exception exp)
                {
                    // Matches on the exception's message text, so retries happen only when that
                    // message contains one of the two Chinese phrases for internal server error or
                    // gateway timeout. Trace: num 3 fails and drops to 2, then fails and drops to
                    // 1; at 1 the check num > 1 fails, so the third failure is rethrown.
                    if ((exp.Message.Contains("内部服务器错误") || exp.Message.Contains("网关超时")) && num > 1)
                    {
                        Log.SaveLog("CallApi:" + num, exp);
                        TimeSpan ts = new TimeSpan(0, 0, 1);
                        System.Threading.Thread.Sleep(ts);
                        num--;
                    }
                    else
                    {
                        // Any other error, such as a timeout, an unmatched status, or a bad
                        // charset name, propagates at once with its original stack.
                        throw;
                    }
                }
            } while (num > 0);
            // Reached only after a successful attempt; the empty initial value is never returned,
            // because the last failure always throws.
            return returnResult;
        }

        /// <summary>
        /// 创建HTTP的query字符串
        /// </summary>
        /// <param name="data">需要拼接的key-value集合</param>
        /// <returns>拼接的query字符串</returns>
        private string BuildHttpQueryString(IDictionary<string, string> data)
        {
            // Same shape as a query string but with no leading "?". Keys are raw and values are
            // URL-encoded, so {A:"1", B:"x&y"} gives "A=1&B=x%26y", and an empty dictionary gives
            // "".
            var builder = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in data)
            {
                if (builder.Length > 0)
                {
                    builder.Append("&");
                }
                builder.Append(kvp.Key);
                builder.Append("=");
                builder.Append(HttpUtility.UrlEncode(kvp.Value));
            }
            return builder.ToString();
        }

        /// <summary>
        /// 获取web请求
        /// </summary>
        /// <param name="url">url</param>
        /// <param name="method">method</param>
        /// <returns>web请求</returns>
        public HttpWebRequest GetWebRequest(string url, string method)
        {
            // Builds a fresh request for each attempt, since an HttpWebRequest cannot be sent
            // twice.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.KeepAlive = true;
            // 100000 ms is 100 seconds, applying to GetRequestStream and GetResponse.
            req.Timeout = 100000;
            return req;
        }

        /// <summary>
        /// 获取web请求响应
        /// </summary>
        /// <param name="rsp">响应</param>
        /// <param name="encoding">编码 gbk/utf8</param>
        /// <returns>web请求响应字符串</returns>
        public string GetResponseAsString(HttpWebResponse rsp, Encoding encoding)
        {
            StringBuilder result = new StringBuilder();
            Stream stream = null;
            StreamReader reader = null;

            try
            {
                // 以字符流的方式读取HTTP响应
                stream = rsp.GetResponseStream();
                reader = new StreamReader(stream, encoding);

                // 按块读取并写入字符串缓冲
                char[] buffer = new char[256];
                int count = 0;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    result.Append(buffer, 0, count);
                }
            }
            finally
            {
                // 释放资源
                if (reader != null) reader.Close();
                if (stream != null) stream.Close();
                if (rsp != null) rsp.Close();
            }

            return result.ToString();
        }

        #endregion
    }

    /// <summary>
    /// 订单商品
    /// </summary>
    public class OrderGoodsInfo
    {
        /// <summary>
        /// 订单号
        /// </summary>
        public string SONumber { get; set; }

        /// <summary>
        /// 原订单号
        /// </summary>
        public string OriginalNumber { get; set; }

        /// <summary>
        /// 赠送积分
        /// </summary>
        public int AddScore { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public int DetailQuantity { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public int BuyCount { get; set; }

        /// <summary>
        /// 子订单号
        /// </summary>
        public string ChildOrderNumber { get; set; }

        /// <summary>
        /// 品牌商ItemCode
        /// </summary>
        public string VendorItemCode { get; set; }

        /// <summary>
        /// 商品价格
        /// </summary>
        public decimal GoodPrice { get; set; }

        /// <summary>
        /// 支付金额
        /// </summary>
        public decimal PayAmount { get; set; }

        /// <summary>
        /// 普通子订单状态
        /// </summary>
        public string ChildOrderStatus { get; set; }

        /// <summary>
        /// 商品名称
        /// </summary>
        public string GoodName { get; set; }

        /// <summary>
        /// 采购成本价
        /// </summary>
        public decimal LastCost { get; set; }

        /// <summary>
        /// 加权平均成本
        /// </summary>
        public decimal AverageCost { get; set; }

        /// <summary>
        /// 购物币抵扣金额
        /// </summary>
        public decimal ShoppingCurrencyPay { get; set; }
    }

    /// <summary>
    /// 订单信息
    /// </summary>
    public class OrderInfo
    {
        /// <summary>
        /// 订单渠道的ID
        /// </summary>
        public string ChannelId { get; set; }

        /// <summary>
        /// 订单渠道名称（例如："THT"）
        /// </summary>
        public string ChannelName { get; set; }

        /// <summary>
        /// 订单号
        /// </summary>
        public string SONumber { get; set; }

        /// <summary>
        /// 原订单号
        /// </summary>
        public string OriginalNumber { get; set; }

        /// <summary>
        /// 订单兑换积分比
        /// </summary>
        public int ScoreRatio { get; set; }

        /// <summary>
        /// 订单类型（03表示直营订单，02表示商户订单，01表示银调订单）
        /// </summary>
        public string OrderType { get; set; }

        /// <summary>
        /// 成交时间
        /// </summary>
        public string TradeSuccessTime { get; set; }

        /// <summary>
        /// 加入缓存中时间
        /// </summary>
        public string TradeCreateTime { get; set; }

        /// <summary>
        /// 购买人姓名
        /// </summary>
        public string BuyerName { get; set; }

        /// <summary>
        /// Var物流方式显示用
        /// </summary>
        public string ShipVia { get; set; }

        /// <summary>
        /// 订单状态（已付款待发货：OPEN；已发货：SHIPPED，超时订单暂时还未深度维护，订单取消：CANCELLED，订单关闭：CLOSED）
        /// </summary>
        public string OrderStatus { get; set; }

        /// <summary>
        /// 订单时间截
        /// </summary>
        public string UpdateTime { get; set; }

        /// <summary>
        /// 订单支付的金额（实际支付的，已除去现金券抵扣款）
        /// </summary>
        public decimal PayAmount { get; set; }

        /// <summary>
        /// 商品总价
        /// </summary>
        public decimal GoodsAmount { get; set; }

        /// <summary>
        /// 购物币抵扣金额
        /// </summary>
        public decimal ScoreAmout { get; set; }

        /// <summary>
        /// 快递方式
        /// </summary>
        public decimal ShippingVARCHARge { get; set; }

        /// <summary>
        /// 实际支付金额
        /// </summary>
        public decimal PaidAmount { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        public string Quantity { get; set; }

        /// <summary>
        /// 是否COD订单
        /// </summary>
        public bool IsCod { get; set; }

        /// <summary>
        /// 送货信息
        /// </summary>
        public string ShippingAddress { get; set; }

        /// <summary>
        /// 收货人
        /// </summary>
        public string ShippingContactWith { get; set; }

        /// <summary>
        /// 收货人电话
        /// </summary>
        public string ShippingMobilePhone { get; set; }

        /// <summary>
        /// 收货人省份
        /// </summary>
        public string ShippingProvince { get; set; }

        /// <summary>
        /// 收货人城市
        /// </summary>
        public string ShippingCity { get; set; }

        /// <summary>
        /// 收货人地区
        /// </summary>
        public string ShippingArea { get; set; }

        /// <summary>
        /// 收货人邮编
        /// </summary>
        public string ShippingPostCode { get; set; }

        /// <summary>
        /// 订单商品
        /// </summary>
        public List<OrderGoodsInfo> OrderGoodsList { get; set; }
    }
}
