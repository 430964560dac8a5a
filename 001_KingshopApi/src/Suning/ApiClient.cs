/*
 * Wraps the platform's HTTP open API for one seller's credentials: it downloads orders, reads and
 * sets product stock, puts products on the shelf and fetches product data. Every public operation
 * puts its parameters in a Dictionary, turns them into JSON with PostService.GetJsonString, wraps
 * that in an sn_request/sn_body/<node> envelope and hands it to ExecuteApi. ExecuteApi goes to
 * DoPost, which signs the call with GetSign and posts it. The order queries loop page by page, and
 * MapAsOrderList and MapAsOrder turn the response JSON into orderQuery and orderDetail objects,
 * with the lines held as strings. Only the readonly credentials and the page size are kept between
 * calls.
 */
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Kingshop.Api.Suning
{
    /// <summary>
    /// Keeps no connection or session state of its own: each call builds a fresh request, signature
    /// and WebClient, so calls do not depend on one another's order.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Supplies SellerNo, AppKey, AppSecret and SessionKey, which DoPost and GetSign read on
        /// every request.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Page size sent by both paged order queries; the doc comment on GetOrdersByModiDate gives
        /// 1-100 as the accepted range, so 100 is its upper end.
        /// </summary>
        private int PAGESIZE = 100;
        /// <summary>
        /// Single endpoint for every method; the API method is chosen by the appMethod header, not
        /// by the URL.
        /// </summary>
        private readonly string APIURL = "https://open.suning.com/api/http/sopRequest";
        /// <summary>
        /// Passed with the seller number and method name to Tool.CallApiSuccess on each request.
        /// </summary>
        private readonly string _platformName = "苏宁";

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            // Stores the reference without a null check; a null argument only fails when DoPost
            // first reads its members.
            this._ksCustomerEx = ksCustomerEx;
        }

        /// <summary>
        /// 订单下载（按照创建时间在一个月以内）
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="statusCode">10—未付款20—已付款30—发货（未确认收货）40—确认收货50—退货，退款60—取消70—锁定80—未知</param>
        /// <returns></returns>
        public List<orderQuery> GetOrderList(DateTime timeFrom, DateTime timeTo, string statusCode)
        {
            // Pages through the creation-time query until the page count reported by the response
            // is reached, collecting every mapped order.
            List<orderQuery> orderList = new List<orderQuery>();
            int totalPage = 0;
            // 循环获取订单列表
            int pageIndex = 1;
            int pageSize = PAGESIZE;
            // The first page is always requested, and totalPage is read again from each response,
            // so the stop point follows the latest reported count.
            while (true)
            {
                string json = GetOrders(timeFrom, timeTo, statusCode, pageIndex, pageSize);
                var orderList2 = MapAsOrderList(json, out totalPage);

                orderList.AddRange(orderList2);

                // Ends the loop when the current page reaches the reported count; for example,
                // pageTotal 3 requests pages 1, 2 and 3. A no-result error or pageTotal 0 sets
                // totalPage to 0, so the loop stops after page 1.
                if (pageIndex >= totalPage)
                {
                    break;
                }
                pageIndex++;
            }
            return orderList;
        }

        /// <summary>
        /// Issues one order-get request per ID, one after another; an empty list returns an empty
        /// result, and a repeated ID is fetched and added again.
        /// </summary>
        public List<orderQuery> GetOrderList(List<string> eOrderIDList)
        {
            List<orderQuery> orderList = new List<orderQuery>();
            foreach (string eOrderID in eOrderIDList)
            {
                var json = GetOrder(eOrderID);

                var order = MapAsOrder(json);
                // MapAsOrder returns null only for the no-result error code, so an unknown order
                // is skipped while any other error throws and ends the whole batch.
                if (order == null)
                {
                    continue;
                }
                orderList.Add(order);
            }
            return orderList;
        }

        /// <summary>
        /// Builds the creation-time query body: start and end time, an optional line-status filter,
        /// the page number and the page size.
        /// </summary>
        private string GetOrders(DateTime timeFrom, DateTime timeTo, string statusCode, int pageIndex, int pageSize)
        {
            string method = "suning.custom.order.query";

            Dictionary<string, string> param = new Dictionary<string, string>();
            // Times are formatted from the DateTime values as given, with no time zone conversion,
            // in the "yyyy-MM-dd HH:mm:ss" form used throughout.
            param.Add("startTime", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            param.Add("endTime", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            // A null or whitespace status leaves the orderLineStatus key out of the request
            // entirely, so no status filter is sent.
            if (!string.IsNullOrWhiteSpace(statusCode))
            {
                param.Add("orderLineStatus", statusCode);
            }
            param.Add("pageNo", pageIndex.ToString());
            param.Add("pageSize", pageSize.ToString());

            // The serialized dictionary is spliced raw into the envelope, so GetJsonString must
            // return a JSON object; the node name "orderQuery" is also the node MapAsOrderList
            // reads back.
            string param_json = "{\"sn_request\":{\"sn_body\":{\"orderQuery\":" + PostService.GetJsonString(param) + "}}}";

            string result = ExecuteApi(method, param_json);
            return result;
        }

        /// <summary>
        /// Requests a single order by code under the "orderGet" node; MapAsOrder(string) reads the
        /// response from sn_responseContent.sn_body.orderGet.
        /// </summary>
        private string GetOrder(string eOrderID)
        {
            string method = "suning.custom.order.get";

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("orderCode", eOrderID);

            string param_json = "{\"sn_request\":{\"sn_body\":{\"orderGet\":" + PostService.GetJsonString(param) + "}}}";

            string result = ExecuteApi(method, param_json);
            return result;
        }

        /// <summary>
        /// 订单下载
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="statusCode">10—未付款20—已付款30—发货（未确认收货）40—确认收货50—退货，退款60—取消70—锁定80—未知</param>
        /// <returns></returns>
        public List<orderQuery> GetOrderListByModiDate(DateTime timeFrom, DateTime timeTo, string statusCode)
        {
            // Cuts the modification-time range into windows of at most one day and queries each
            // window for each status, concatenating every result.
            List<orderQuery> orderList = new List<orderQuery>();

            string[] statusList;
            // A null, empty or "0" status is replaced by the three codes 10, 20 and 30, which the
            // doc comment lists as unpaid, paid and shipped; any other value is queried alone.
            if (!string.IsNullOrEmpty(statusCode)
                && statusCode != "0"
                )
            {
                statusList = new string[] { statusCode };
            }
            else
            {
                statusList = new string[] { "10", "20", "30" };
            }
            // 查询日期范围不能超过1天
            foreach (var statusCode2 in statusList)
            {
                DateTime dtFrom = timeFrom;
                DateTime dtTo;
                // When timeTo is not after timeFrom, no request is made and the list comes back
                // empty.
                while (timeTo > dtFrom)
                {
                    // Each window ends one day after its start or at timeTo, whichever is earlier.
                    // For example, 08:00 on day D to 20:00 on day D+2 gives three windows: D 08:00
                    // to D+1 08:00, D+1 08:00 to D+2 08:00, and D+2 08:00 to D+2 20:00.
                    dtTo = dtFrom.AddDays(1) > timeTo ? timeTo : dtFrom.AddDays(1);

                    var orderList2 = GetOrderListByModiDateOneDay(dtFrom, dtTo, statusCode2);
                    if (orderList2.Count > 0)
                    {
                        // Results from all windows and statuses are appended as they come, with no
                        // merging of orders that appear more than once.
                        orderList.AddRange(orderList2);
                    }

                    // The next window starts at the instant the previous one ended, so consecutive
                    // windows share their boundary time.
                    dtFrom = dtTo;
                }
            }
            return orderList;
        }

        /// <summary>
        /// Same paging loop as the creation-time GetOrderList, but it calls GetOrdersByModiDate,
        /// and every window starts again from page 1.
        /// </summary>
        private List<orderQuery> GetOrderListByModiDateOneDay(DateTime timeFrom, DateTime timeTo, string statusCode)
        {
            List<orderQuery> orderList = new List<orderQuery>();
            int totalPage = 0;
            // 循环获取订单列表
            int pageIndex = 1;
            int pageSize = PAGESIZE;
            while (true)
            {
                string json = GetOrdersByModiDate(timeFrom, timeTo, statusCode, pageIndex, pageSize);
                var orderList2 = MapAsOrderList(json, out totalPage);

                orderList.AddRange(orderList2);

                if (pageIndex >= totalPage)
                {
                    break;
                }
                pageIndex++;
            }
            return orderList;
        }
        /// <summary>
        /// pageSize的范围1-100
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="statusCode"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        private string GetOrdersByModiDate(DateTime timeFrom, DateTime timeTo, string statusCode, int pageIndex, int pageSize)
        {
            // Uses a different API method from GetOrders, and the filter key is orderStatus rather
            // than orderLineStatus; the body node is still orderQuery, so MapAsOrderList reads
            // both query responses.
            string method = "suning.custom.ord.query";

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("startTime", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            param.Add("endTime", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            if (!string.IsNullOrWhiteSpace(statusCode))
            {
                param.Add("orderStatus", statusCode);
            }
            param.Add("pageNo", pageIndex.ToString());
            param.Add("pageSize", pageSize.ToString());

            string param_json = "{\"sn_request\":{\"sn_body\":{\"orderQuery\":" + PostService.GetJsonString(param) + "}}}";

            string result = ExecuteApi(method, param_json);
            return result;
        }

        /// <summary>
        /// Returns the raw response JSON unparsed, so the caller must check it for errors and
        /// paging itself.
        /// </summary>
        public string GetOnlineGoods(int pageIndex, int pageSize)
        {
            string method = "suning.custom.item.query";

            Dictionary<string, string> param = new Dictionary<string, string>();
            // Time, brand and category are sent as keys with empty values, not left out; status is
            // fixed at "2".
            param.Add("startTime", string.Empty);
            param.Add("endTime", string.Empty);
            param.Add("brandCode", string.Empty);
            param.Add("categoryCode", string.Empty);
            param.Add("status", "2");
            param.Add("pageNo", pageIndex.ToString());
            param.Add("pageSize", pageSize.ToString());

            string param_json = "{\"sn_request\":{\"sn_body\":{\"item\":" + PostService.GetJsonString(param) + "}}}";

            string result = ExecuteApi(method, param_json);
            return result;
        }

        /// <summary>
        /// Fetches one item by its item code and returns the raw response JSON.
        /// </summary>
        public string GetOnlineGoods(string itemCode)
        {
            string method = "suning.custom.item.get";

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("itemCode", itemCode);

            string param_json = "{\"sn_request\":{\"sn_body\":{\"item\":" + PostService.GetJsonString(param) + "}}}";

            string result = ExecuteApi(method, param_json);
            return result;
        }

        /// <summary>
        /// 获取商品详细信息
        /// </summary>
        /// <param name="productCode"></param>
        /// <returns></returns>
        public string GetGoodsDetail(string productCode)
        {
            // Product detail lookup by product code; the raw JSON is returned without checking for
            // sn_error.
            string method = "suning.custom.itemdetail.query";

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("productCode", productCode);

            string param_json = "{\"sn_request\":{\"sn_body\":{\"itemDetail\":" + PostService.GetJsonString(param) + "}}}";

            string result = ExecuteApi(method, param_json);
            return result;
        }

        /// <summary>
        /// 获取商品库存
        /// </summary>
        /// <param name="productCode"></param>
        /// <returns></returns>
        public int GetInvNum(string productCode)
        {
            // 调用接口下载库存信息
            string method = "suning.custom.inventory.get";

            // Unlike the other single calls, it parses the response itself and returns invNum as
            // an int.
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("productCode", productCode);

            string param_json = "{\"sn_request\":{\"sn_body\":{\"inventory\":" + PostService.GetJsonString(param) + "}}}";

            string resJosn = ExecuteApi(method, param_json);
            try
            {
                // If the response is not a JSON object, jObject is null and the first indexer
                // throws, which the catch below also logs.
                JObject jObject = JsonConvert.DeserializeObject(resJosn) as JObject;
                // The node checks run in nesting order, so an error response that has no sn_body
                // fails with the missing-node message rather than its error code.
                if (jObject["sn_responseContent"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent”");
                }
                if (jObject["sn_responseContent"]["sn_body"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_body”");
                }
                if (jObject["sn_responseContent"]["sn_body"]["inventory"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_body.inventory”");
                }
                // The token is turned into a string first and then into an int by ConvertService.
                return ConvertService.ConvertToInt(ConvertService.ConvertToString(
                    jObject["sn_responseContent"]["sn_body"]["inventory"]["invNum"]
                    ));
            }
            catch (Exception ex)
            {
                // Logs the raw response text next to the exception, then rethrows with "throw;" so
                // the original stack trace is kept.
                Log.SaveLog("商品库存信息转换", ex, resJosn);
                throw;
            }
        }


        /// <summary>
        /// 修改商品库存
        /// </summary>
        /// <param name="productCode"></param>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public string UpdateSkuStock(string productCode, int quantity)
        {
            // Sends the quantity as destInvNum exactly as given, with no range check, and returns
            // the raw response, so the caller must look for sn_error to learn whether the change
            // applied.
            string method = "suning.custom.inventory.modify";

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("productCode", productCode);
            param.Add("destInvNum", quantity.ToString());

            string param_json = "{\"sn_request\":{\"sn_body\":{\"inventory\":" + PostService.GetJsonString(param) + "}}}";

            string result = ExecuteApi(method, param_json);
            return result;
        }

        /// <summary>
        /// 上架
        /// </summary>
        /// <param name="productCode"></param>
        /// <returns></returns>
        public string ShelvesAdd(string productCode)
        {
            // Puts one product on the shelf by product code and returns the raw response JSON.
            string method = "suning.custom.shelves.add";

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("productCode", productCode);

            string param_json = "{\"sn_request\":{\"sn_body\":{\"shelves\":" + PostService.GetJsonString(param) + "}}}";

            string result = ExecuteApi(method, param_json);
            return result;
        }

        /// <summary>
        /// Every API method goes through here, so a change that must reach all requests belongs
        /// here or in DoPost.
        /// </summary>
        private string ExecuteApi(string method, string param_json)
        {
            return DoPost(method, param_json);
        }

        /// <summary>  
        /// 执行HTTP Post请求。  
        /// </summary>  
        /// <param name="method">api名称</param>
        /// <param name="param_json">请求参数</param>
        /// <returns>HTTP响应</returns> 
        private string DoPost(string method, string param_json)
        {
            // One timestamp is taken and used for both the signature and the appRequestTime
            // header, so the two always agree; it is local time.
            string requestTimeStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");  // 格式必须是"yyyy-MM-dd HH:mm:ss"

            // The version literal "v1.2" is signed here and also sent in the versionNo header, so
            // both places must stay the same value.
            string strSign = GetSign(method, requestTimeStr, "v1.2", param_json);

            // This runs before the POST is sent, so the call is recorded even when the request
            // then fails.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);

            // A new WebClient is made and disposed for every call; no timeout is set on it here.
            using (System.Net.WebClient webclient = new System.Net.WebClient())
            {
                webclient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                webclient.Headers.Add("appMethod", method); // 方法名
                webclient.Headers.Add("appRequestTime", requestTimeStr); // 格式必须是"yyyy-MM-dd HH:mm:ss"
                webclient.Headers.Add("format", "json");
                webclient.Headers.Add("appKey", _ksCustomerEx.AppKey);
                webclient.Headers.Add("versionNo", "v1.2"); // 版本号:固定是v1.2
                webclient.Headers.Add("access_token", _ksCustomerEx.SessionKey);
                // The header carries the 32-character lowercase hex digest from GetSign.
                webclient.Headers.Add("signInfo", strSign);

                // The body is the UTF-8 bytes of the JSON envelope. UploadData throws a
                // WebException on network failure or an error HTTP status, and nothing here
                // catches it, so it reaches the caller.
                byte[] responseData = webclient.UploadData(APIURL, "POST", System.Text.Encoding.UTF8.GetBytes(param_json));

                // The response is decoded as UTF-8 no matter what charset the server declares.
                string json = System.Text.Encoding.UTF8.GetString(responseData);
                return json;
            }
        }

        /// <summary>
        /// 获取参数签名
        /// </summary>
        /// <param name="method">api名称</param>
        /// <param name="requestTimeStr"></param>
        /// <param name="versionNo"></param>
        /// <param name="param_json"></param>
        /// <returns></returns>
        private string GetSign(string method, string requestTimeStr, string versionNo, string param_json)
        {
            // Concatenates the trimmed secret, method, request time, trimmed app key, version and
            // the Base64 of the UTF-8 body, in that fixed order, then hashes the result with MD5.
            // Changing the order or any part changes the digest.
            StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(_ksCustomerEx.AppSecret.Trim());
            sb.Append(method);
            sb.Append(requestTimeStr);
            sb.Append(_ksCustomerEx.AppKey.Trim());
            sb.Append(versionNo);

            // An empty body adds nothing to the signed string; every caller here passes a
            // non-empty envelope.
            if (!string.IsNullOrEmpty(param_json))
            {
                Byte[] clearBytes = Encoding.UTF8.GetBytes(param_json);  // System.Text.Encoding.UTF8
                string strbase64 = System.Convert.ToBase64String(clearBytes);
                sb.Append(strbase64);
            }

            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                System.Byte[] data = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
                // Clears the builder so it can be reused to collect the hex digest.
                sb.Length = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    // "x2" writes each byte as two lowercase hex digits; for example byte 10
                    // becomes "0a", so the 16-byte MD5 gives 32 characters.
                    sb.Append(data[i].ToString("x2"));
                }
            }
            return sb.ToString();
        }

        #region 下面为附属代码
        /// <summary> 
        /// 创建HTTP连接。 
        /// </summary> 
        /// <param name="url">请求的地址。</param> 
        /// <param name="method">请求方式。</param> 
        /// <returns>HTTP连接。</returns> 
        private System.Net.HttpWebRequest GetWebRequest(string url, string method)
        {
            // Builds an HttpWebRequest with keep-alive and a 100000 ms (100 second) timeout;
            // DoPost uses WebClient and does not go through it.
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = method;
            req.KeepAlive = true;
            req.Timeout = 100000;
            return req;
        }

        /// <summary> 
        /// 把HTTP响应作为字符串返回。 
        /// </summary> 
        /// <param name="rsp">HTTP响应对象。</param> 
        /// <param name="encoding">编码方式。</param> 
        /// <returns>HTTP响应字符串。</returns> 
        public string GetResponseAsString(System.Net.HttpWebResponse rsp, System.Text.Encoding encoding)
        {
            // Reads the whole response as text with the given encoding and takes ownership of rsp:
            // the reader, stream and response are all closed in the finally block, on success or
            // on failure.
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            System.IO.Stream stream = null;
            System.IO.StreamReader reader = null;

            try
            {
                // 以字符流的方式读取HTTP响应 
                stream = rsp.GetResponseStream();
                reader = new System.IO.StreamReader(stream, encoding);

                // 每次读取不大于256个字符，并写入字符串                 
                char[] buffer = new char[256];
                int readBytes = 0;
                // Read returns a count of characters, not bytes, up to 256 per call; 0 marks the
                // end of the stream.
                while ((readBytes = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    result.Append(buffer, 0, readBytes);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // 释放资源 
                if (reader != null)
                {
                    reader.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
                if (rsp != null)
                {
                    rsp.Close();
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Turns one page of query JSON into orders and reports the page count through totalPage,
        /// which is set to 0 first so every exit path leaves it assigned.
        /// </summary>
        private List<orderQuery> MapAsOrderList(string jsonStr, out int totalPage)
        {
            totalPage = 0;
            try
            {
                List<orderQuery> orderList = new List<orderQuery>();

                JObject jObject = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jObject["sn_responseContent"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent”");
                }

                // An error node with the no-result code becomes an empty list with totalPage 0, so
                // the paging loops stop cleanly; any other error code is thrown with the code as
                // its message.
                if (jObject["sn_responseContent"]["sn_error"] != null)
                {
                    string errmsg = jObject["sn_responseContent"]["sn_error"]["error_code"].ToString();
                    if (errmsg == "biz.handler.data-get:no-result")
                    {
                        totalPage = 0;
                        return orderList;
                    }
                    throw new Exception(errmsg);
                }

                if (jObject["sn_responseContent"]["sn_head"]["pageTotal"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_head.pageTotal”");
                }
                // The page count is read before the body is required, so a response with pageTotal
                // 0 returns empty even if it has no sn_body.
                totalPage = ConvertService.ConvertToInt(jObject["sn_responseContent"]["sn_head"]["pageTotal"].ToString());
                if (totalPage == 0)
                {
                    return orderList;
                }

                if (jObject["sn_responseContent"]["sn_body"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_body”");
                }
                if (jObject["sn_responseContent"]["sn_body"]["orderQuery"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_body.orderQuery”");
                }

                JToken jtOrderList = jObject["sn_responseContent"]["sn_body"]["orderQuery"];

                // Each element of the orderQuery array is mapped by MapAsOrder(JToken), in order.
                foreach (JToken jtOrder in jtOrderList)
                {
                    //订单详细信息offset
                    orderQuery order = MapAsOrder(jtOrder);

                    orderList.Add(order);
                }

                return orderList;
            }
            catch (Exception ex)
            {
                // Logs the raw JSON, then rethrows the same exception object with "throw ex",
                // which starts the stack trace here.
                Log.SaveLog("JSON转换", ex, jsonStr);
                throw ex;
            }

        }

        /// <summary>
        /// Maps an order-get response to a single order; it returns null only for the no-result
        /// error code, and GetOrderList(List&lt;string&gt;) relies on that to skip the order.
        /// </summary>
        private orderQuery MapAsOrder(string jsonStr)
        {
            try
            {
                List<orderQuery> orderList = new List<orderQuery>();

                JObject jObject = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jObject["sn_responseContent"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent”");
                }

                if (jObject["sn_responseContent"]["sn_error"] != null)
                {
                    string errmsg = jObject["sn_responseContent"]["sn_error"]["error_code"].ToString();
                    if (errmsg == "biz.handler.data-get:no-result")
                    {
                        return null;
                    }
                    throw new Exception(errmsg);
                }

                if (jObject["sn_responseContent"]["sn_body"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_body”");
                }
                if (jObject["sn_responseContent"]["sn_body"]["orderGet"] == null)
                {
                    throw new Exception("不包含节点“sn_responseContent.sn_body.orderGet”");
                }

                JToken orderGet = jObject["sn_responseContent"]["sn_body"]["orderGet"];

                // 订单详细信息offset
                orderQuery order = MapAsOrder(orderGet);
                return order;
            }
            catch (Exception ex)
            {
                Log.SaveLog("JSON转换", ex, jsonStr);
                throw ex;
            }

        }

        /// <summary>
        /// Copies fields one by one from an order token, using ConvertService.ConvertToString, and
        /// keeps every value as text. Both the query and the get responses come through here.
        /// </summary>
        private orderQuery MapAsOrder(JToken jtOrder)
        {
            // 订单详细信息offset
            orderQuery order = new orderQuery();
            order.orderDetail_list = new List<orderDetail>();
            order.orderCode = ConvertService.ConvertToString(jtOrder["orderCode"]);
            order.userName = ConvertService.ConvertToString(jtOrder["userName"]);
            order.customerName = ConvertService.ConvertToString(jtOrder["customerName"]);
            order.provinceCode = ConvertService.ConvertToString(jtOrder["provinceCode"]);
            order.cityCode = ConvertService.ConvertToString(jtOrder["cityCode"]);
            order.districtCode = ConvertService.ConvertToString(jtOrder["districtCode"]);
            order.customerAddress = ConvertService.ConvertToString(jtOrder["customerAddress"]);
            order.mobNum = ConvertService.ConvertToString(jtOrder["mobNum"]);
            order.orderSaleTime = ConvertService.ConvertToString(jtOrder["orderSaleTime"]);
            // evaluationMark is only set when the node exists, so otherwise it stays at its
            // default null.
            if (jtOrder["evaluationMark"] != null)
            {
                order.evaluationMark = ConvertService.ConvertToString(jtOrder["evaluationMark"]);
            }
            order.invoiceHead = ConvertService.ConvertToString(jtOrder["invoiceHead"]);
            order.orderTotalStatus = ConvertService.ConvertToString(jtOrder["orderTotalStatus"]);
            order.provinceName = ConvertService.ConvertToString(jtOrder["provinceName"]);
            order.cityName = ConvertService.ConvertToString(jtOrder["cityName"]);
            order.districtName = ConvertService.ConvertToString(jtOrder["districtName"]);
            // The seller remark falls back to memoInformation and the buyer remark to orderRemark.
            // A response that carries the remark under either key therefore fills the same
            // property.
            if (jtOrder["sellerOrdRemark"] != null)
            {
                order.sellerOrdRemark = ConvertService.ConvertToString(jtOrder["sellerOrdRemark"]);
            }
            else
            {
                order.sellerOrdRemark = ConvertService.ConvertToString(jtOrder["memoInformation"]);
            }
            if (jtOrder["buyerOrdRemark"] != null)
            {
                order.buyerOrdRemark = ConvertService.ConvertToString(jtOrder["buyerOrdRemark"]);
            }
            else
            {
                order.buyerOrdRemark = ConvertService.ConvertToString(jtOrder["orderRemark"]);
            }
            order.invoiceType = ConvertService.ConvertToString(jtOrder["invoiceType"]);
            order.invoice = ConvertService.ConvertToString(jtOrder["invoice"]);
            order.vatTaxpayerNumber = ConvertService.ConvertToString(jtOrder["vatTaxpayerNumber"]);
            order.registerAddress = ConvertService.ConvertToString(jtOrder["registerAddress"]);
            order.registerPhone = ConvertService.ConvertToString(jtOrder["registerPhone"]);
            order.bank = ConvertService.ConvertToString(jtOrder["bank"]);
            order.account = ConvertService.ConvertToString(jtOrder["account"]);
            order.invoiceRecipientAddress = ConvertService.ConvertToString(jtOrder["invoiceRecipientAddress"]);
            order.invoiceRecipientName = ConvertService.ConvertToString(jtOrder["invoiceRecipientName"]);
            order.invoiceRecipientPhone = ConvertService.ConvertToString(jtOrder["invoiceRecipientPhone"]);
            order.invoiceRecipientHandPhone = ConvertService.ConvertToString(jtOrder["invoiceRecipientHandPhone"]);
            // Each element of the orderDetail array becomes one orderDetail line; amounts such as
            // unitPrice stay unparsed strings.
            foreach (JToken jtOrderDetail in jtOrder["orderDetail"])
            {
                orderDetail orderDetail = new orderDetail();
                orderDetail.productCode = ConvertService.ConvertToString(jtOrderDetail["productCode"]);
                orderDetail.productName = ConvertService.ConvertToString(jtOrderDetail["productName"]);
                orderDetail.unitPrice = ConvertService.ConvertToString(jtOrderDetail["unitPrice"]);
                orderDetail.payAmount = ConvertService.ConvertToString(jtOrderDetail["payAmount"]);
                orderDetail.saleNum = ConvertService.ConvertToString(jtOrderDetail["saleNum"]);
                orderDetail.orderLineStatus = ConvertService.ConvertToString(jtOrderDetail["orderLineStatus"]);
                orderDetail.transportFee = ConvertService.ConvertToString(jtOrderDetail["transportFee"]);
                orderDetail.returnOrderFlag = ConvertService.ConvertToString(jtOrderDetail["returnOrderFlag"]);
                orderDetail.coupontotalMoney = ConvertService.ConvertToString(jtOrderDetail["coupontotalMoney"]);
                orderDetail.vouchertotalMoney = ConvertService.ConvertToString(jtOrderDetail["vouchertotalMoney"]);
                orderDetail.invCode = ConvertService.ConvertToString(jtOrderDetail["invCode"]);
                orderDetail.orderLineNumber = ConvertService.ConvertToString(jtOrderDetail["orderLineNumber"]);
                orderDetail.itemCode = ConvertService.ConvertToString(jtOrderDetail["itemCode"]);
                orderDetail.activitytype = ConvertService.ConvertToString(jtOrderDetail["activitytype"]);
                order.orderDetail_list.Add(orderDetail);
            }
            return order;
        }
        #endregion

    }

    /// <summary>
    /// 订单商品信息
    /// </summary>
    [Serializable]
    public class orderDetail
    {
        /// <summary>
        /// true	String(13)	产品编码
        /// </summary>
        public string productCode { get; set; }

        /// <summary>
        /// true	String(50)	产品名称
        /// </summary>
        public string productName { get; set; }
        /// <summary>
        /// true	String	单价,两位小数
        /// </summary>
        public string unitPrice { get; set; }
        /// <summary>
        /// true	String	行项目实付金额,两位小数
        /// </summary>
        public string payAmount { get; set; }
        /// <summary>
        /// true	String(17)	订购数量
        /// </summary>
        public string saleNum { get; set; }
        /// <summary>
        /// true	String(2)	行订单状态编码取值如下10:未付款ated("未付款"),20:已付款ated("已付款"),21:未发货ated("挂起或未发货"),30:处理中('处理中','已发货',"配货中"),40:确认收货(ated("已完成"),50:退货中ed("退货中"),51: 退货完成ed("退货完成"),60:取消(ated("已取消"),70:锁定ated("异常锁定")
        /// </summary>
        public string orderLineStatus { get; set; }
        /// <summary>
        /// 	true	String	运费,两位小数
        /// </summary>
        public string transportFee { get; set; }
        /// <summary>
        /// false	String(1)	退货标识0：非退货1：退货，退款
        /// </summary>
        public string returnOrderFlag { get; set; }
        /// <summary>
        /// false	String	优惠券优惠金额
        /// </summary>
        public string coupontotalMoney { get; set; }
        /// <summary>
        /// false	String	苏宁红包优惠金额
        /// </summary>
        public string vouchertotalMoney { get; set; }
        /// <summary>
        /// 	true	String(30)	产品库存地编码
        /// </summary>
        public string invCode { get; set; }
        /// <summary>
        /// 	true	String(15)	订单行项目号
        /// </summary>
        public string orderLineNumber { get; set; }
        /// <summary>
        /// 	true	String	商品编码
        /// </summary>
        public string itemCode { get; set; }
        /// <summary>
        /// 	true	String	行相关活动类型
        /// </summary>
        public string activitytype { get; set; }
    }

    /// <summary>
    /// 订单
    /// </summary>
    [Serializable]
    public class orderQuery
    {

        /// <summary>
        /// true	String	订单编码
        /// </summary>
        public string orderCode { get; set; }
        /// <summary>
        /// false	String	登陆帐号
        /// </summary>
        public string userName { get; set; }
        /// <summary>
        /// 与支付方式相关，账户支付为登陆账户，快捷支付等外部支付为NA	
        /// </summary>
        public string customerName { get; set; }
        public string provinceCode { get; set; }
        public string cityCode { get; set; }
        public string districtCode { get; set; }
        public string customerAddress { get; set; }
        public string mobNum { get; set; }
        /// <summary>
        /// Kept as the string the response gives, with no date parsing.
        /// </summary>
        public string orderSaleTime { get; set; }
        /// <summary>
        /// Left null when the response has no evaluationMark node.
        /// </summary>
        public string evaluationMark { get; set; }
        public string invoiceHead { get; set; }
        public string orderTotalStatus { get; set; }
        public string provinceName { get; set; }
        public string cityName { get; set; }
        public string districtName { get; set; }
        /// <summary>
        /// Filled from sellerOrdRemark, or from memoInformation when that node is absent.
        /// </summary>
        public string sellerOrdRemark { get; set; }
        /// <summary>
        /// Filled from buyerOrdRemark, or from orderRemark when that node is absent.
        /// </summary>
        public string buyerOrdRemark { get; set; }
        public string invoiceType { get; set; }
        public string invoice { get; set; }
        public string vatTaxpayerNumber { get; set; }
        public string registerAddress { get; set; }
        public string registerPhone { get; set; }
        public string bank { get; set; }
        public string account { get; set; }
        public string invoiceRecipientAddress { get; set; }
        public string invoiceRecipientName { get; set; }
        public string invoiceRecipientPhone { get; set; }
        public string invoiceRecipientHandPhone { get; set; }
        /// <summary>
        /// MapAsOrder always creates this list, one entry per orderDetail element, so it is
        /// non-null on mapped orders.
        /// </summary>
        public List<orderDetail> orderDetail_list { get; set; }
    }
}
