/*
 * Talks to the 1688 open platform on behalf of one seller account. The constructor trades the
 * account's stored refresh token for an access token. Every later request then goes through
 * ExecuteApi, which adds that token and the seller id, signs the parameters with HMAC-SHA1 and
 * hands them to CallApi. CallApi form-encodes the parameters, posts them through the KingshopWS
 * SOAP client's GetPostResult and retries on failure. Order methods turn the JSON replies into
 * OrderModel and OrderEntryModel objects, fetching order lists page by page until the reported
 * total is covered, while the goods and stock methods return the raw JSON string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonExtend;
using Kingshop.Entity;

namespace Kingshop.Api.Alibaba
{
    #region 客户端构造器

    /// <summary>
    /// 客户端构造器
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Read once when the type is first used, and only the exact setting value "1" turns it on.
        /// While it is on, CallApi logs the URL, the encoded parameters and the result of every
        /// attempt.
        /// </summary>
        private static bool ISSAVEURLDATA = Torvoza.Kingshop.Commons.Common.GetSettingsValue("IsWriteDebugLog", "") == "1" ? true : false;
        /// <summary>
        /// 店铺API服务的URL
        /// </summary>
        const string APIURL = "https://gw.open.1688.com/openapi/";

        KSCustomerEx _ksCustomerEx = null;
        /// <summary>
        /// Set once by the constructor and never reassigned, so every request made through this
        /// instance carries the token obtained at construction.
        /// </summary>
        string _tempAccessToken = null;
        /// <summary>
        /// Passed to Tool.CallApiSuccess together with the seller number and the API method on each
        /// ExecuteApi call.
        /// </summary>
        string _platformName = "阿里巴巴";

        /// <summary>
        /// Makes a network request before returning. The account must supply SessionKey (used as
        /// the refresh token), AppKey, AppSecret and SellerNo, and if the token exchange fails the
        /// exception propagates and no client is created.
        /// </summary>
        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;
            _tempAccessToken = GetTempAccessToken();
        }

        /// <summary>
        /// Runs while _tempAccessToken is still null. This one request therefore goes through
        /// ExecuteApi with a null access_token next to the client_id, client_secret and
        /// refresh_token pairs, and it is signed like any other call.
        /// </summary>
        string GetTempAccessToken()
        {
            string refreshToken = _ksCustomerEx.SessionKey;
            string app_key = _ksCustomerEx.AppKey;
            string app_secret = _ksCustomerEx.AppSecret;
            string action = "param2/1/system.oauth2/getToken/";

            Dictionary<string, string> Dic = new Dictionary<string, string>();
            Dic.Add("client_id", app_key);
            Dic.Add("grant_type", "refresh_token");
            Dic.Add("refresh_token", refreshToken);
            Dic.Add("client_secret", app_secret);

            string result = string.Empty;

            StringBuilder sb = new StringBuilder();
            try
            {
                result = ExecuteApi(action, Dic);
                JObject jo = JsonConvert.DeserializeObject(result) as JObject;

                // An error is recognised only when both error and error_description are present. A
                // description that mentions refreshToken is reported as an invalid SessionKey, and
                // any other as a generic token failure.
                if (jo["error"] != null && jo["error_description"] != null)
                {
                    string message = ConvertService.ConvertToString(jo["error_description"]);
                    if (message.Contains("refreshToken"))
                    {
                        throw new Exception("获取access_token失败,SessionKey值无效");
                    }

                    throw new Exception("获取access_token失败");
                }

                // Only access_token is taken from the reply; a refresh_token returned alongside it
                // is not stored.
                return ConvertService.ConvertToString(jo["access_token"]);  //access_token , refresh_token
            }
            catch (Exception ex)
            {
                // The log entry holds the raw reply, the exception, the seller number and the
                // client id, but not the secret or the refresh token. throw; then rethrows with
                // the original stack, so the constructor fails.
                sb.AppendLine(result);
                sb.AppendLine(ex.ToString());
                sb.AppendLine("SellerNo:" + _ksCustomerEx.SellerNo);
                sb.AppendLine("client_id:" + _ksCustomerEx.AppKey);
                sb.AppendLine("grant_type:refresh_token");
                Log.SaveLog("ApiClient.GetTempAccessToken()", sb.ToString());
                throw;
            }
        }


        /// <summary>
        /// Collects every order whose modify time falls in the given range, optionally filtered by
        /// status. It requests pages of 20 until the pages fetched cover the totalRecord of the
        /// latest reply.
        /// </summary>
        public List<OrderModel> GetOrderList(DateTime timeFrom, DateTime timeTo, string statusCode)
        {
            List<OrderModel> orders = new List<OrderModel>();

            int total = 0;
            int pageIndex = 1;
            int pageSize = 20;

            // Each pass requests one page and appends its orders. total is refreshed from every
            // reply, so a total that changes between pages moves the stopping point.
            while (true)
            {
                string jsonStr = GetOrderNew(timeFrom, timeTo, statusCode, pageIndex, pageSize);
                List<OrderModel> orderP = MapAsOrderList(jsonStr,out total);
                orders.AddRange(orderP);

                //翻页判断
                if (pageIndex * pageSize >= total)
                {
                    // Example: with total 45, page 1 gives 20 < 45 and page 2 gives 40 < 45, while
                    // page 3 gives 60 >= 45 and stops after three requests. With total 0 the first
                    // check, 20 >= 0, stops at once.
                    break;
                }

                pageIndex++;
            }

            return orders;
        }

        /// <summary>
        /// 指定订单号信息
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public List<OrderModel> GetOrderList(List<string> eOrderIDList)
        {
            List<OrderModel> orders = new List<OrderModel>();
            foreach (string orderId in eOrderIDList)
            {
                string jsonStr = GetOrderNew(orderId);
                OrderModel order=MapAsOrder(jsonStr);
                if (order==null) { continue; }
                orders.Add(order);
            }

            return orders;
        }
        /// <summary>
        /// 1688 已经不需要此方法
        /// </summary>
        /// <param name="orders"></param>
        private void FillBuyerLoginId(List<OrderModel> orders)
        {
            List<string> memberIdList = new List<string>();
            List<string> tempList = new List<string>();

            //1.提取会员标识
            orders.ForEach(
                m =>
                {
                    if (!string.IsNullOrEmpty(m.BuyerMemberId) && !memberIdList.Exists(memberId => memberId == m.BuyerMemberId))
                    {
                        memberIdList.Add(m.BuyerMemberId);
                    }
                }
                );

            //2.转换会员昵称
            IDictionary<string, string> dicLoginId = new Dictionary<string, string>();
            for (int i = 0; i < memberIdList.Count; i++)
            {
                tempList.Add(memberIdList[i]);

                //每个接口调取不能超过100个，超过100则需要，分批取数
                if (!(i == memberIdList.Count - 1 || (i + 1) % 100 == 0))
                {
                    continue;
                }

                IDictionary<string, string> tempDic = ConvertLoginIdsByMemberIds(tempList);

                //拼接：所有信息
                foreach (KeyValuePair<string, string> pair in tempDic)
                {
                    dicLoginId.Add(pair.Key, pair.Value);
                }

                //清空列表，用于存储会员标识
                tempList.Clear();
            }


            //3.设置会员昵称
            orders.ForEach(
                m =>
                {
                    string loginId;
                    m.BuyerLoginId = dicLoginId.TryGetValue(m.BuyerMemberId, out loginId) ? loginId : string.Empty; //Dictionary 削去 Item[]方法
                });

        }

        /// <summary>
        /// [Obsolete]根据时间取订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="statusCode"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        string GetOrders(DateTime timeFrom, DateTime timeTo, string statusCode, int pageIndex, int pageSize)
        {
            string action = "param2/1/com.alibaba.trade/alibaba.trade.ec.getOrderList.sellerView/";

            var Dic = new Dictionary<string, string>();
            Dic.Add("page", pageIndex.ToString());
            Dic.Add("pageSize", pageSize.ToString());
            //这个是修改时间，取订单应该用创建时间，而在这里是取修改后状态未匹配订单，会造成1.重复下载，2.漏下载。
            Dic.Add("modifyStartTime", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));// 是
            Dic.Add("modifyEndTime", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));

            string resultStr = ExecuteApi(action, Dic);

            return resultStr;
        }

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <returns></returns>
        string GetOrderNew(DateTime timeFrom, DateTime timeTo, string statusCode, int pageIndex, int pageSize)
        {
            // Sends both times as yyyyMMddHHmmssfff followed by the literal text +0800. The
            // DateTime is not converted, so a value from another zone is still labelled +0800.
            string action = "param2/1/com.alibaba.trade/alibaba.trade.ec.getOrderList.sellerView/";

            var Dic = new Dictionary<string, string>();
            Dic.Add("page", pageIndex.ToString());
            Dic.Add("pageSize", pageSize.ToString());
            //这个是修改时间，取订单应该用创建时间，而在这里是取修改后状态未匹配订单，会造成1.重复下载，2.漏下载。
            Dic.Add("modifyStartTime", timeFrom.ToString("yyyyMMddHHmmssfff+0800"));// 是
            Dic.Add("modifyEndTime", timeTo.ToString("yyyyMMddHHmmssfff+0800"));
            // true.ToString() sends the text "True". These two flags ask for the buyer's address
            // and phone and for the memo fields of each order.
            Dic.Add("needBuyerAddressAndPhone", true.ToString());//是否需要买家地址因为和不需要手机
            Dic.Add("needMemoInfo", true.ToString());
            // A null or empty statusCode leaves orderStatus out, so orders of every status in the
            // range come back.
            if (!string.IsNullOrEmpty(statusCode))
            {
                Dic.Add("orderStatus", statusCode);
            }
            string resultStr = ExecuteApi(action, Dic);

            return resultStr;
        }

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <returns></returns>
        string GetOrder(string eOrderID)
        {
            string action = "param2/1/com.alibaba.trade/alibaba.trade.ec.getOrder.sellerView/";

            var Dic = new Dictionary<string, string>();
            Dic.Add("orderId", eOrderID);

            string resultStr = ExecuteApi(action, Dic);

            return resultStr;
        }

        /// <summary>
        /// 获取订单
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <returns></returns>
        string GetOrderNew(string eOrderID)
        {
            // Used by GetOrderList(List<string>). It returns the raw getOrder.sellerView reply, in
            // which the order sits under result.
            string action = "param2/1/com.alibaba.trade/alibaba.trade.ec.getOrder.sellerView/";

            var Dic = new Dictionary<string, string>();
            Dic.Add("orderId", eOrderID);

            string resultStr = ExecuteApi(action, Dic);

            return resultStr;
        }


        /// <summary>
        /// 转换会员标识到会员的登录名 PC:已经无此方法
        /// </summary>
        /// <param name="memberIdList"></param>
        /// <returns></returns>
        public IDictionary<string, string> ConvertLoginIdsByMemberIds(List<string> memberIdList)
        {
            //返回：api查询结果
            IDictionary<string, string> dicResult = new Dictionary<string, string>();

            //结果定义：查询api的结果
            System.Text.StringBuilder sbMemberId = new System.Text.StringBuilder();
            // Skips empty ids, wraps each remaining id in double quotes and joins them with
            // commas, so ids a and b become the JSON array ["a","b"].
            foreach (string item in memberIdList)
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }

                if (sbMemberId.Length > 0)
                {
                    sbMemberId.Append(",");
                }
                sbMemberId.Append("\"" + item + "\"");
            }

            string action = "param2/1/cn.alibaba.open/convertLoginIdsByMemberIds/";
            var Dic = new Dictionary<string, string>();

            Dic.Add("memberIds", "[" + sbMemberId.ToString() + "]");         // 是

            // 获取内容
            string result = string.Empty;
            try
            {
                result = ExecuteApi(action, Dic);
                JObject jo = JsonConvert.DeserializeObject(result) as JObject;
                JToken jt = jo["loginIdMap"];

                // Builds one entry per distinct non-empty input id, in input order, reading each
                // login name from loginIdMap. Duplicates after the first are skipped, so Add
                // cannot throw.
                foreach (string item in memberIdList)
                {
                    if (string.IsNullOrEmpty(item))
                    {
                        continue;
                    }

                    if (dicResult.ContainsKey(item))
                    {
                        continue;
                    }

                    dicResult.Add(item, ConvertService.ConvertToString(jt[item]));
                }

                return dicResult;
            }
            catch (Exception ex)
            {
                Log.SaveLog("ApiClient.ConvertLoginIdsByMemberIds(List<string> memberIdList)", ex, result);
                throw;
            }
        }

        /// <summary>
        /// 根据分页数 取商品列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public string GetOnlineGoods(int pageIndex, int pageSize)
        {
            // Returns the raw list reply for one page. pageIndex is sent as pageNo, and statusList
            // limits the list to published goods.
            string action = "param2/1/com.alibaba.product/alibaba.product.list.get/";

            var Dic = new Dictionary<string, string>();
            Dic.Add("pageNo", pageIndex.ToString());
            Dic.Add("pageSize", pageSize.ToString());
            Dic.Add("statusList", "['published']"); //published 发布状态中的商品

            string resultStr = ExecuteApi(action, Dic);

            return resultStr;
        }

        /// <summary>
        /// 根据offerId取商品详情
        /// </summary>
        /// <param name="offerId"></param>
        /// <returns></returns>
        public string GetOnlineGoods(string offerId)
        {
            // Returns the raw detail reply for one product, with offerId sent as productID.
            string action = "param2/1/com.alibaba.product/alibaba.product.get/";

            var Dic = new Dictionary<string, string>();
            Dic.Add("productID", offerId);

            string resultStr = ExecuteApi(action, Dic);

            return resultStr;
        }

        public string UpdateSkuStock(string offerID, string webBarcodeNum, int quantity, int webQuantity)
        {
            // The API receives a change, not an absolute level. Quantity 50 against webQuantity 30
            // sends +20, and quantity 10 against 30 sends -20.
            int stock = quantity - webQuantity;

            // A code of the form offerID-suffix is cut down to the suffix, so offer 123 with code
            // 123-456 sends skuId 456. Other codes are sent unchanged, and a null code becomes an
            // empty skuId in the concatenated text.
            if(!string.IsNullOrEmpty(webBarcodeNum) && webBarcodeNum.StartsWith(offerID + "-"))
            {
                webBarcodeNum = webBarcodeNum.Remove(0, offerID.Length + 1);
            }

            //skuStocks 由于skuStocks是List 就这样拼装吧
            string skuStocks = "[{\"skuId\":\"" + webBarcodeNum + "\",\"stockChange\":\"" + stock.ToString() + "\"}]";//是

            string action = "param2/1/com.alibaba.product/alibaba.product.modifyStock/";

            var Dic = new Dictionary<string, string>();

            // Sends the same change twice: as productAmountChange and as the single SKU's
            // stockChange. Both sit inside a one-element productStockChange array built as JSON
            // text.
            Dic.Add("productStockChange", "[{\"productId\":\"" + offerID + "\",\"productAmountChange\":" + stock.ToString () + ",\"skuStocks\":" + skuStocks + "}]"); //是
            Dic.Add("webSite", "1688");//是

            string resultStr = ExecuteApi(action, Dic);

            return resultStr;
        }

        #endregion


        #region API调用通用方法


        /// <summary>
        /// 调用API
        /// </summary>
        /// <param name="method">API方法名</param>
        /// <param name="data">传入的参数</param>
        /// <returns>返回API响应结果</returns>
        private string ExecuteApi(string method, IDictionary<string, string> data)
        {
            // Copies the caller's pairs into a fresh dictionary so the caller's dictionary is not
            // modified. If the caller passes a key named access_token, sellerMemberId or
            // _aop_signature, the later Add throws ArgumentException.
            var parameters = new Dictionary<string, string>();
            if (data != null)
            {
                foreach (var item in data)
                {
                    parameters.Add(item.Key, item.Value);
                }
            }
            // Adds the token and seller id before signing, so the signature covers them.
            parameters.Add("access_token", _tempAccessToken);
            parameters.Add("sellerMemberId", _ksCustomerEx.SellerNo);

            // The signed path is the action plus AppKey, which is the same text appended to APIURL
            // for the request, so the signature is computed over the path that is called.
            // _aop_signature is added only after signing because it cannot be part of its own
            // input.
            string signature = GetSign(parameters, method + _ksCustomerEx.AppKey, _ksCustomerEx.AppSecret);
            parameters.Add("_aop_signature", signature);

            // Called before the request is sent, so it also runs for calls that fail afterwards.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);

            string resultStr = CallApi(APIURL + method + _ksCustomerEx.AppKey, parameters);

            return resultStr;
        }

        /// <summary>
        /// 调用API
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private string CallApi(string url, IDictionary<string, string> data)
        {
            // Builds the form body k1=v1&k2=v2 with URL-encoded values and raw keys. A null or
            // empty dictionary yields an empty body.
            StringBuilder param = new StringBuilder();
            //组装请求参数为(k1=v1&k2=v2&k3=v3)字符串
            if (data != null && data.Count > 0)
            {
                foreach (var item in data)
                {
                    param.AppendFormat("{0}={1}&", item.Key, HttpUtility.UrlEncode(item.Value));
                }
                // Drops the trailing & left by the loop; this is reached only when at least one
                // pair was appended.
                param.Length--;//去除最后一个&字符
            }

            string result = string.Empty;

            // Makes three attempts in total, with a one-second pause between them. The first
            // successful attempt breaks out, and after the third failure the last exception is
            // rethrown.
            int retryNum = 3;
            while (retryNum > 0)
            {
                retryNum--;
                try
                {
                    //这个方法接收任意的 post,URL路径由传入URL和服务器端的数据路径决定
                    KingshopWS ws = new KingshopWS();
                    result = ws.GetPostResult("Torvoza", url, param.ToString());

                    //远程服务器调用出现超时情况，则系统进行尝试重新连接
                    JObject jo = JsonConvert.DeserializeObject(result) as JObject;
                    // A reply with code 500 and the exact remote-timeout message is turned into an
                    // exception, so it is retried like a transport failure. Text that is not valid
                    // JSON also throws here and is retried. Any other reply, error or not, is
                    // returned as it is.
                    if (ConvertService.ConvertToString(jo?["code"]) == "500" &&
                        ConvertService.ConvertToString(jo?["message"]) == "remote interface invoke timeout.")
                    {
                        throw new Exception("remote interface invoke timeout");
                    }
                    break;

                }
                catch
                {
                    if (retryNum <= 0)
                    {
                        throw;
                    }

                    TimeSpan duration = new TimeSpan(00, 00, 01);
                    System.Threading.Thread.Sleep(duration);
                }
                finally { 
                    // Runs after every attempt, failed ones included. If GetPostResult itself
                    // threw, result still holds the previous attempt's reply or the empty string.
                    if(ISSAVEURLDATA)
                    Torvoza.Common.Dal.Log.Instance.SaveLog("1688请求url:" + url, "参数:" + param.ToString() + " ;结果:" + result);
                }
            }

            return result;
        }

        /// <summary>
        /// 创建参数签名
        /// </summary>
        /// <param name="data">系统参数</param>
        /// <param name="urlPath">API路径</param>
        /// <param name="secret">请求密钥</param>
        /// <returns>签名结果</returns>
        private string GetSign(Dictionary<string, string> data, string urlPath, string secret)
        {
            // 第一步：参数排序
            IDictionary<string, string> map = new SortedDictionary<string, string>(data);

            // 第二步：把API名和参数串在一起
            StringBuilder query = new StringBuilder(urlPath ?? string.Empty);
            // Concatenates urlPath with each key and value in sorted key order, with no
            // separators, skipping a key named sign and any empty key. For urlPath p with page=1
            // and pageSize=20, the signed text is ppage1pageSize20.
            IEnumerator<KeyValuePair<string, string>> dem = map.GetEnumerator();
            while (dem.MoveNext())
            {
                string name = dem.Current.Key;
                if (name == "sign")
                {
                    continue;
                }
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(name))
                {
                    query.Append(name).Append(value);
                }
            }

            // 第三步：使用HMAC算法计算签名，然后进行字节数组转成16进制字符串
            byte[] bytesKey = Encoding.UTF8.GetBytes(secret);
            // Computes HMAC-SHA1 keyed with the UTF-8 AppSecret over the UTF-8 text. The 20-byte
            // hash becomes 40 uppercase hex characters.
            HMACSHA1 hmacsha1 = new HMACSHA1(bytesKey);
            hmacsha1.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            byte[] hash = hmacsha1.Hash;
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToUpper();
        }

        #endregion

        #region JSon结果数据转换

        #region JSON转换类
        /// <summary>
        /// JSON转换类
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        List<OrderModel> MapAsOrderList(string jsonStr,out int orderTotal)
        {
            // orderTotal is set before anything can fail, so it is 0 whenever an exception
            // escapes. A reply without result or totalRecord, such as an error reply, throws. The
            // raw JSON is logged and the exception rethrown, which ends GetOrderList.
            orderTotal = 0;
            try
            {
                List<OrderModel> odList = new List<OrderModel>();

                JObject jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jo["result"] == null)
                {
                    throw new Exception("不包含节点“result”");
                }
                if (jo["totalRecord"] == null)
                {
                    throw new Exception("不包含节点“totalRecord”");
                }
                orderTotal = ConvertService.ConvertToInt(jo["totalRecord"].ToString());
                // With totalRecord 0 the list is returned empty without reading result.
                if (orderTotal == 0) { return odList; }

                JToken jt = jo["result"];

                // Maps each element of result with MapAsOrder(JToken), so every element must carry
                // baseInfo.
                foreach (var item in jt)
                {
                    OrderModel order = MapAsOrder(item);
                    odList.Add(order);
                }

                // 这里直接返回就可以啦
                return odList;
            }
            catch (Exception ex)
            {
                Log.SaveLog("JSON转换", ex, jsonStr);
                throw ex;
            }
        }

        /// <summary>
        /// Unwraps the single-order reply, in which the order object sits under result. A missing
        /// node is logged with the raw JSON and rethrown.
        /// </summary>
        OrderModel MapAsOrder(string jsonStr)
        {
            try
            {
                JObject jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jo["result"] == null)
                {
                    throw new Exception("不包含节点“result”");
                }
                JToken jt = jo["result"];

                OrderModel order = MapAsOrder(jt);

                // 这里直接返回就可以啦
                return order;

            }
            catch (Exception ex)
            {
                Log.SaveLog("JSON转换", ex, jsonStr);
                throw ex;
            }
        }

        OrderModel MapAsOrder(JToken jtOrder)
        {
            // baseInfo is mandatory, and its id must parse as a long or long.Parse throws.
            // nativeLogistics and productItems are read without checks, so an order lacking either
            // one also throws.
            if (jtOrder["baseInfo"] == null)
            {
                throw new Exception("不包含节点“baseInfo”");
            }
            OrderModel odModel = new OrderModel();
            odModel.Id = long.Parse(ConvertService.ConvertToString(jtOrder["baseInfo"]["id"]));
            odModel.CreateTime = ConvertService.ConvertToString(jtOrder["baseInfo"]["createTime"]);
            odModel.ModifyTime = ConvertService.ConvertToString(jtOrder["baseInfo"]["modifyTime"]);
            
            // Prefers status and uses statusStr only when status is absent from baseInfo.
            if (jtOrder["baseInfo"]["status"] != null)
            {
                odModel.Status = ConvertService.ConvertToString(jtOrder["baseInfo"]["status"]);
            }
            else
            {
                odModel.Status = ConvertService.ConvertToString(jtOrder["baseInfo"]["statusStr"]);
            }

            odModel.TradeType = ConvertService.ConvertToString(jtOrder["baseInfo"]["tradeType"]);
            odModel.BuyerAlipayId = ConvertService.ConvertToString(jtOrder["baseInfo"]["buyerAlipayId"]);
            // Fills BuyerMemberId and BuyerOpenUid from the same buyerOpenUid field.
            odModel.BuyerMemberId = ConvertService.ConvertToString(jtOrder["baseInfo"]["buyerOpenUid"]);
            odModel.Remark = ConvertService.ConvertToString(jtOrder["baseInfo"]["remark"]);
            odModel.SellerAlipayId = ConvertService.ConvertToString(jtOrder["baseInfo"]["sellerAlipayId"]);
            odModel.AlipayTradeId=ConvertService.ConvertToString(jtOrder["baseInfo"]["alipayTradeId"]);
            odModel.PayTime=ConvertService.ConvertToString(jtOrder["baseInfo"]["payTime"]);
            odModel.BuyerLoginId = ConvertService.ConvertToString(jtOrder["baseInfo"]["buyerLoginId"]);
            odModel.SellerMemo = ConvertService.ConvertToString(jtOrder["baseInfo"]["sellerMemo"]);
            odModel.SellerRemarkIcon = ConvertService.ConvertToString(jtOrder["baseInfo"]["sellerRemarkIcon"]);

            odModel.Province = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["province"]);
            odModel.City = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["city"]);
            odModel.Area = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["area"]);
            odModel.Address = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["address"]);
            odModel.Town = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["town"]);
            odModel.Zip = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["zip"]);
            odModel.Mobile = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["mobile"]);
            odModel.Phone = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["telephone"]);
            odModel.ContactPerson = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["contactPerson"]);

            odModel.TotalAmount = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jtOrder["baseInfo"]["totalAmount"]));
            odModel.ShippingFee = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jtOrder["baseInfo"]["shippingFee"]));
            
            odModel.CAID = ConvertService.ConvertToString(jtOrder["nativeLogistics"]["caid"]);
            odModel.BuyerOpenUid = ConvertService.ConvertToString(jtOrder["baseInfo"]["buyerOpenUid"]);


            odModel.OrderEntries = new List<OrderEntryModel>();
            // Turns each product item into one OrderEntryModel, in reply order.
            foreach (JToken jtItem in jtOrder["productItems"])
            {
                OrderEntryModel itemModel = new OrderEntryModel();

                itemModel.Status = ConvertService.ConvertToString(jtItem["status"]);
                itemModel.ProductID = ConvertService.ConvertToString(jtItem["productID"]);
                itemModel.SubItemID = ConvertService.ConvertToInt64(ConvertService.ConvertToString(jtItem["subItemID"]));
                itemModel.Price = ConvertService.ConvertToDecimal(ConvertService.ConvertToString(jtItem["price"]));
                itemModel.SpecId = ConvertService.ConvertToString(jtItem["specId"]);
                itemModel.CargoNumber = ConvertService.ConvertToString(jtItem["cargoNumber"]);
                itemModel.Quantity = ConvertService.ConvertToInt(jtItem["quantity"]);
                itemModel.EntryDiscount = ConvertService.ConvertToString(jtItem["entryDiscount"]);
                itemModel.Name = ConvertService.ConvertToString(jtItem["name"]);
                itemModel.RefundId = ConvertService.ConvertToString(jtItem["refundId"]);
                itemModel.RefundStatus = ConvertService.ConvertToString(jtItem["refundStatus"]);

                // DiscountPrice is the paid amount per unit, so itemAmount 90 for quantity 3 gives
                // 30. Price keeps the listed unit price.
                itemModel.DiscountPrice=ConvertService.ConvertToDecimal(jtItem["itemAmount"])/itemModel.Quantity;
                itemModel.ItemAmount = ConvertService.ConvertToDecimal(jtItem["itemAmount"]);

                odModel.OrderEntries.Add(itemModel);
            }

            // When neither status field gave a value, the order takes the first entry's status;
            // with no entries it stays empty.
            if (string.IsNullOrEmpty(odModel.Status))
            {
                if (odModel.OrderEntries.Count > 0)
                {
                    odModel.Status = odModel.OrderEntries[0].Status;
                }
            }


            return odModel;
        }

        #endregion

        #endregion
    }

    #region OpenApi数据模型
    /// <summary>
    ///CustomOrderAttributeModel 的摘要说明
    /// </summary>
    [Serializable()]
    public class CustomOrderAttributeModel
    {
        /// <summary>
        ///商品名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 商品值
        /// </summary>
        public string Value { get; set; }
    }
    #endregion
}
