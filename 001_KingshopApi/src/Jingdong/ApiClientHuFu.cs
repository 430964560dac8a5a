/*
 * Fetches JD orders through the Hufu gateway and maps the JSON into order_info_list objects, with
 * the receiver's name, address, phones and pin filled from a separate sensitive-data request. Each
 * public fetch method builds a parameter dictionary that carries the seller's SessionKey as token,
 * serializes it as the JSON body and hands it to ExecuteApi. ExecuteApi adds method, app_key and
 * customerId as the query string, and DoPost signs the request with a JDCLOUD2-HMAC-SHA256
 * Authorization header and retries it on failure. Order lists then go through MapAsOrder and one
 * batched getSensitiveData call, whose values are merged into the matching orders together with
 * string indexes from TDEClient.CalculateStringIndex. Credentials and the return-order flag are
 * read once in the constructor and shared by every later call on the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using CommonExtend;
using Jd.ACES;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.Jingdong
{
    /// <summary>
    /// One instance serves one customer: its SessionKey is the token on every request and its
    /// SellerNo is passed to call accounting, while the credentials and the skip flag are fixed at
    /// construction.
    /// </summary>
    public class ApiClientHuFu
    {
        /// <summary>
        /// Supplies SessionKey, SellerNo and KSCustomer_ID; it must not be null, because the
        /// constructor and every request dereference it.
        /// </summary>
        KSCustomerEx _ksCustomerEx;
        Jd.ACES.TDEClient _jdTDEClient;

        /// <summary>
        /// Field initializers for the three Hufu credentials run before this body, so an option
        /// that is blank or whitespace leaves the initializer value in place, and a non-blank
        /// option replaces it.
        /// </summary>
        public ApiClientHuFu(KSCustomerEx ksCustomerEx)
        {
            KS2_Options optionDAL = new KS2_Options();

            //京东虎符官方平台AppKey
            string appKey = optionDAL.GetOptionsData("JDHufuAppKey");
            if (!String.IsNullOrWhiteSpace(appKey))                
                HufuAppKey = appKey;

            //京东虎符官方平台AppSecret
            string secret = optionDAL.GetOptionsData("JDHufuAppSecret");
            if (!String.IsNullOrWhiteSpace(secret))
                HufuAppSecret = secret;

            //京东虎符官方平台CustomerID
            string customerID = optionDAL.GetOptionsData("JDHufuCustomerID");
            if (!String.IsNullOrWhiteSpace(customerID))
                HufuCustomerID = customerID;

            _ksCustomerEx = ksCustomerEx;

            // The per-customer flag is read only when KSCustomer_ID is non-empty; otherwise it
            // keeps its false initializer and MapAsOrderList keeps every order.
            if (!string.IsNullOrEmpty(ksCustomerEx.KSCustomer_ID))
            {
                this._IsNotDownLoadExhangeGoodsOrder = ConvertService.ConvertToBool(new Kingshop.Dal.KS2_Options().GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.下载京东虎符订单是否不下载退换货));
            }
        }
        /// <summary>
        /// 获取京东订单敏感数据
        /// </summary>
        /// <param name="eOrdersID"></param>
        /// <returns></returns>
        public GetSensitiveDataResponse GetSensitiveData(string eOrdersID)
        {
            // No code check is done here; callers compare code with "0000" themselves and then
            // read orderSensitiveInfo.orderList.
            string json = GetSensitiveDataForApi(eOrdersID);
            GetSensitiveDataResponse response = JsonConvert.DeserializeObject<GetSensitiveDataResponse>(json);
            return response;
        }

        /// <summary>
        /// 调用API获取京东敏感数据
        /// </summary>
        /// <param name="eOrdersID"></param>
        /// <returns></returns>
        private string GetSensitiveDataForApi(string eOrdersID)
        {
            string method = "jingdong.hufu.order.getSensitiveData";
            Dictionary<string, string> paramDic = new Dictionary<string, string>();
            // Takes one id or several joined by commas, as both merge paths pass them, so one
            // request covers a whole page of orders.
            paramDic["orders_nos"] = eOrdersID;
            paramDic["token"] = _ksCustomerEx.SessionKey;
            // The method name only goes into the signed query string, while the route picks the
            // URL path that DoPost encodes and signs.
            string receiveDeliveryBillsID = ExecuteApi(method, @"/order/getSensitiveData", PostService.GetJsonString(paramDic));

            return receiveDeliveryBillsID;
        }

        /// <summary>
        /// Requests page 1 with page size 1, so the response carries the total in "num" while at
        /// most one order is sent back; a missing code counts as success, and any code other than
        /// "0000" throws with code and msg.
        /// </summary>
        public int GetOrderTotal(DateTime timeFrom, DateTime timeTo, string statusCode)
        {
            string json = GetOrderListForApi(timeFrom, timeTo, statusCode,1, 1);
            JObject response = JsonConvert.DeserializeObject(json) as JObject;
            if (response["code"] != null && response["code"].ToString() != "0000")
            {
                throw new Exception(response["code"].ToString() + " " + response["msg"]?.ToString());
            }
            int total = ConvertService.ConvertToInt(response["num"]);
            return total;
        }

        /// <summary>
        /// Each call costs one popOrderSearch request plus one batched getSensitiveData request,
        /// both made inside MapAsOrderList, so the returned orders already carry receiver name,
        /// address, phones and pin.
        /// </summary>
        public List<order_info_list> GetOrderList(DateTime timeFrom, DateTime timeTo, string statusCode,int pageIndex, int pageSize)
        {
            List<order_info_list> orderList = new List<order_info_list>();
            string json = GetOrderListForApi(timeFrom, timeTo, statusCode, pageIndex, pageSize);
            var result = MapAsOrderList(json);

           
            orderList.AddRange(result);
            return orderList;
        }
        /// <summary>
        /// 获取订单详情
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public List<order_info_list> GetOrderList(List<string> eOrderIDList)
        {
            List<order_info_list> orderList = new List<order_info_list>();

            // One popOrderGet request is made per id, in list order. GetOrderInfo throws on an
            // error object, on a code other than "0000" or on a missing orderInfo, so one bad id
            // aborts the whole batch before the sensitive-data step.
            foreach (string orderID in eOrderIDList)
            {
                order_info_list orderInfo = this.GetOrderInfo(orderID);
                if (orderInfo == null)
                    continue;

                orderList.Add(orderInfo);
            }

            // Blank order ids are left out of the comma-joined list; with no ids at all the
            // sensitive-data request is still made, with an empty orders_nos.
            List<string> orderIDs = new List<string>();
            foreach (order_info_list order in orderList)
            {
                if (!String.IsNullOrWhiteSpace(order.order_id))
                {
                    orderIDs.Add(order.order_id);
                }
            }

            GetSensitiveDataResponse response = GetSensitiveData(String.Join(",", orderIDs));

            // A code other than "0000" is logged with code and message and ends the batch, and the
            // orders fetched so far are not returned.
            if (response.code != "0000")
            {
                Log.SaveLog("京东获取虎符数据失败:" + response.code + "," + response.msg);
                throw new Exception(response.msg);
            }

            if (response.orderSensitiveInfo != null)
            {
                foreach (var sensitiveInfo in response.orderSensitiveInfo.orderList)
                {
                    // Both ids are trimmed before comparing. Each returned orders_no must match an
                    // order in the list, because the result of Find is used directly.
                    var order = orderList.Find(delegate(order_info_list a) { return a.order_id.Trim() == sensitiveInfo.orders_no.Trim(); });

                    order.consignee_info_list.fullname = sensitiveInfo.receiver_name;
                    // Name and address always take the plain values from the sensitive response,
                    // and each gets a string index computed from its UTF-8 bytes with _encryptKey
                    // as the key bytes.
                    order.consignee_info_list.ReceiverNameStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(sensitiveInfo.receiver_name), Encoding.UTF8.GetBytes(_encryptKey));
                    order.consignee_info_list.full_address = sensitiveInfo.receiver_address;
                    order.consignee_info_list.ReceiverAddressStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(sensitiveInfo.receiver_address), Encoding.UTF8.GetBytes(_encryptKey));

                    order.pin = sensitiveInfo.pin;
                    order.isHuFu = true;

                    // MapAsOrder filled ReceiverMobileStringIndex from mobile_fuzzy or
                    // desen_mobile. When its trimmed length is exactly 70, it is kept as
                    // ReceiverMobileEncrypt and mix_mobile becomes mobilephone. Otherwise the
                    // plain receiver_mobile is used and its index is computed here, which
                    // overwrites the fuzzy value.
                    if (!string.IsNullOrWhiteSpace(order.consignee_info_list.ReceiverMobileStringIndex) && order.consignee_info_list.ReceiverMobileStringIndex.Trim().Length == 70)
                    {
                        order.consignee_info_list.ReceiverMobileEncrypt = order.consignee_info_list.ReceiverMobileStringIndex;
                        order.consignee_info_list.mobilephone = order.consignee_info_list.mix_mobilephone;
                    }
                    else
                    {
                        order.consignee_info_list.mobilephone = sensitiveInfo.receiver_mobile;
                        order.consignee_info_list.ReceiverMobileStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(sensitiveInfo.receiver_mobile), Encoding.UTF8.GetBytes(_encryptKey));
                    }

                    // Same rule as the mobile branch above, applied to the telephone fields and
                    // mix_telephone.
                    if (!string.IsNullOrWhiteSpace(order.consignee_info_list.ReceiverPhoneStringIndex) && order.consignee_info_list.ReceiverPhoneStringIndex.Trim().Length == 70)
                    {
                        order.consignee_info_list.ReceiverPhoneEncrypt = order.consignee_info_list.ReceiverPhoneStringIndex;
                        order.consignee_info_list.telephone = order.consignee_info_list.mix_telephone;
                    }
                    else
                    {
                        order.consignee_info_list.telephone = sensitiveInfo.receiver_telephone;
                        order.consignee_info_list.ReceiverPhoneStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(sensitiveInfo.receiver_telephone), Encoding.UTF8.GetBytes(_encryptKey));
                    }
                }
            }

            return orderList;
        }

        /// <summary>
        /// The checks run in this order: an "error" object (its code, status and message), then a
        /// code other than "0000", then a missing orderInfo. Only a response that passes all three
        /// reaches MapAsOrder, which fills the unsensitive fields alone.
        /// </summary>
        public order_info_list GetOrderInfo(string eOrderID)
        {
            string json = GetOrderByID(eOrderID);

            JObject response = JsonConvert.DeserializeObject(json) as JObject;
            if (response["error"] != null)
            {
                throw new Exception(response["error"]["code"].ToString() + " " + response["error"]["status"].ToString() + " " + response["error"]["message"].ToString());
            }
            if (response["code"] != null && response["code"].ToString() != "0000")
            {
                throw new Exception(response["code"].ToString() + " " + response["msg"]?.ToString());
            }
            if (response["orderInfo"] == null)
            {
                throw new Exception("未查询到此单");
            }

            JToken jtOrder = response["orderInfo"];
            var order = MapAsOrder(jtOrder);
           
            return order;
        }

        private string GetOrderByID(string eOrderID)
        {
            string method = "jingdong.hufu.order.popOrderGet";
            Dictionary<string, string> paramDic = new Dictionary<string, string>();
            paramDic["format"] = "json";
            paramDic["order_id"] = eOrderID;
            paramDic["token"] = _ksCustomerEx.SessionKey;
            // The timestamp uses local time, unlike the UTC x-jdcloud-date header that DoPost
            // builds for signing.
            paramDic["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string receiveDeliveryBillsID = ExecuteApi(method, @"/order/getUnSensitiveData/popOrderGet", PostService.GetJsonString(paramDic));

            return receiveDeliveryBillsID;
        }

        /// <summary>
        /// Serves both GetOrderTotal (page 1, size 1) and GetOrderList. Dates go out in 24-hour
        /// form as given, with no time-zone conversion, and statusCode is sent unchanged as
        /// order_state.
        /// </summary>
        string GetOrderListForApi(DateTime timeFrom, DateTime timeTo, string statusCode, int pageIndex, int pageSize)
        {
            string method = "jingdong.hufu.order.popOrderSearch";
            Dictionary<string, string> paramDic = new Dictionary<string, string>();
            paramDic.Add("start_date", timeFrom.ToString("yyyy-MM-dd HH:mm:ss"));
            paramDic.Add("end_date", timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            paramDic.Add("optional_fields", "orderId");
            paramDic.Add("order_state", statusCode);
            paramDic.Add("page", pageIndex.ToString());
            paramDic.Add("page_size", pageSize.ToString());
            paramDic.Add("token", _ksCustomerEx.SessionKey);
            paramDic.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            paramDic.Add("format", "json");
            string ordersListResponse = ExecuteApi(method, @"/order/getUnSensitiveData/popOrderSearch", PostService.GetJsonString(paramDic));
            return ordersListResponse;
        }


        #region Http调用

        /// <summary>
        /// DoPost appends the encoded route and the sorted query string to this base address.
        /// </summary>
        string HUFUURL = "https://hufu.cn-north-1.jdcloud-api.net";
        /// <summary>
        /// These three values are replaced by non-blank options in the constructor. The app key
        /// appears in the query string and in the Credential part of the Authorization header; the
        /// secret is used only to derive the signing key.
        /// </summary>
        string HufuAppKey = "YOUR_HUFU_APP_KEY";
        string HufuAppSecret = "YOUR_HUFU_APP_SECRET";
        string HufuCustomerID = "YOUR_HUFU_CUSTOMER_ID";
        /// <summary>
        /// Passed with SellerNo and the method name to Tool.CallApiSuccess for every request.
        /// </summary>
        string _platformName = "京东";
        /// <summary>
        /// Its UTF-8 bytes are the key for every TDEClient.CalculateStringIndex call in both merge
        /// loops, so changing it changes every index produced from then on.
        /// </summary>
        const string _encryptKey = "ENCRYPT_KEY_HERE";
        /// <summary>
        /// When true, MapAsOrderList drops search entries whose returnOrder is not "0";
        /// GetOrderList by ids does not check it.
        /// </summary>
        bool _IsNotDownLoadExhangeGoodsOrder = false;

        /// <summary>
        /// Only method, app_key and customerId go into the query string, where they are covered by
        /// the signature; the business parameters travel in paramJson as the POST body, covered by
        /// the body hash. Tool.CallApiSuccess runs before the request, so it is called even when
        /// DoPost later throws.
        /// </summary>
        internal string ExecuteApi(string method, string RoultName, string paramJson)
        {
            Dictionary<string, string> paramDic = new Dictionary<string, string>();

            paramDic.Add("method", method);
            paramDic.Add("app_key", HufuAppKey);
            paramDic.Add("customerId", HufuCustomerID);
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
            string receiveDeliveryBillsID = DoPost(RoultName, paramDic,paramJson );

            return receiveDeliveryBillsID;
        }

        /// <summary>
        /// Makes up to tryTimes attempts and waits 3 seconds after each failed attempt that still
        /// leaves another, so the default of 3 gives at most three requests and two waits. The body
        /// is always sent as UTF-8; the encoding parameter only decodes the response.
        /// </summary>
        string DoPost(string method, Dictionary<string, string> queryParam, string data, Encoding encoding = null, int tryTimes = 3)
        {
            if (encoding == null) { encoding = Encoding.UTF8; }

            StringBuilder urlParamSb = new StringBuilder();
            if (queryParam != null && queryParam.Count > 0)
            {
                foreach (KeyValuePair<string, string> kv in queryParam)
                {
                    urlParamSb.AppendFormat("{0}={1}&", kv.Key, HttpUtility.UrlEncode(kv.Value));
                }
                urlParamSb.Length--;
            }
            // The encoded path and the sorted query string are each computed once and used both in
            // the URL and in the signature, so the signed request and the sent request match.
            string encodeMethod = UrlEncodeMethod(method);
            string SignencodeMethod = GetDicAse(queryParam);
            string result = string.Empty;
            while (tryTimes > 0)
            {
                tryTimes--;
                try
                {
                    using (var webClient = new WebClient())
                    {
                        // time and reqID are taken once per attempt and reused for the signed
                        // header dictionary and for the headers that are sent; a retry gets a new
                        // nonce and timestamp and therefore a new signature.
                        var time = DateTime.UtcNow;
                        string reqID = Guid.NewGuid().ToString();

                        Dictionary<string, string> dicH = new Dictionary<string, string>();
                        dicH["x-jdcloud-date"] = time.ToString("yyyyMMddTHHmmssZ");
                        dicH["x-jdcloud-nonce"] = reqID;

                        // Region "cn-north-1" and service "hufu" are fixed here; they feed both
                        // the derived signing key and the Credential scope in the header.
                        string authorization = GetSign(encodeMethod, queryParam, dicH, Sha256(data), time, "cn-north-1", "hufu");
                        webClient.Headers.Add("authorization", authorization);
                        webClient.Headers.Add("x-jdcloud-date", time.ToString("yyyyMMddTHHmmssZ"));
                        webClient.Headers.Add("x-jdcloud-nonce", reqID);
                        webClient.Headers.Add("x-jdcloud-algorithm", "JDCLOUD2-HMAC-SHA256");

                        byte[] postData = System.Text.Encoding.UTF8.GetBytes(data);

                        // Sets the process-wide ServicePointManager callback on every attempt;
                        // RemoteCertificateValidate passes a certificate only when there are no
                        // SSL policy errors.
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(RemoteCertificateValidate);

                        byte[] responseData = webClient.UploadData(HUFUURL + encodeMethod + "?" + SignencodeMethod, "POST", postData);
                        result = encoding.GetString(responseData);

                        return result;
                    }

                }
                catch (WebException we)
                {

                    // On the last attempt, an HTTP error response becomes an Exception whose
                    // message is the response body, so callers see the gateway's error text. With
                    // no response, or an empty body, the WebException itself propagates.
                    // Exceptions thrown here are not caught by the sibling catch below.
                    if (tryTimes <= 0)
                    {
                        var reader = we.Response as HttpWebResponse;
                        if (reader == null)
                        {
                            throw;
                        }

                        using (var stream = new StreamReader(reader.GetResponseStream()))
                        {
                            string responseJson = stream.ReadToEnd();

                            if (!String.IsNullOrWhiteSpace(responseJson))
                            {
                                throw new Exception(responseJson);
                            }
                            else
                            {
                                throw we;
                            }

                        }
                    }
                    else
                    {
                        TimeSpan ts = new TimeSpan(0, 0, 3);
                        Thread.Sleep(ts);
                    }
                }
                catch (Exception)
                {
                    // Any other exception, for example one raised while building the signature, is
                    // retried the same way and rethrown on the last attempt.
                    if (tryTimes > 0)
                    {
                        TimeSpan ts = new TimeSpan(0, 0, 3);
                        Thread.Sleep(ts);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            // Reached only when the loop never runs, that is when tryTimes is passed as 0 or less,
            // and then returns an empty string.
            return result;
        }

        /// <summary>
        /// 参数名编码
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        string UrlEncodeMethod(string method)
        {
            // Empty segments are dropped, so leading, trailing or doubled slashes collapse:
            // "//order//getSensitiveData/" becomes "/order/getSensitiveData", and an empty route
            // yields an empty string.
            string[] arry = method.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            StringBuilder sb = new StringBuilder();
            sb.Clear();

            foreach (var item in arry)
            {
                sb.Append("/" + UrlEncode(item));
            }

            return sb.ToString();
        }

        /// <summary>
        /// 编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string UrlEncode(string str)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in str)
            {
                // A result longer than one character means the character was escaped, and its
                // escape is uppercased: 'é' becomes "%c3%a9" in HttpUtility and "%C3%A9" here. A
                // space encodes to "+", which is one character long, so the space is appended
                // unencoded.
                if (HttpUtility.UrlEncode(c.ToString()).Length > 1)
                {
                    builder.Append(HttpUtility.UrlEncode(c.ToString()).ToUpper());
                }
                else
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The canonical request is "POST", the path, the sorted query, one "key:value" line per
        /// header, an empty line, the semicolon-joined header names and the body hash, joined by
        /// newlines. Its SHA-256 hex ends the string to sign, after the algorithm name, the
        /// timestamp and the credential scope.
        /// </summary>
        string GetSign(string strMethod, Dictionary<string, string> dicQueryString, Dictionary<string, string> dicCanonicalHeaders, string strBodyH256, DateTime deNow, string strRegion, string strService)
        {
            StringBuilder SCR = new StringBuilder();
            //构建请求字符串
            SCR.Append("POST\n");
            SCR.Append(strMethod + "\n");
            SCR.Append(GetDicAse(dicQueryString) + "\n");
            //构建规范化头部
            StringBuilder sbHeader = new StringBuilder();
            // Header names follow the dictionary's enumeration order, both in the canonical lines
            // and in SignedHeaders. At least one header is required, because the trailing ';' is
            // removed without a check.
            foreach (KeyValuePair<string, string> kv in dicCanonicalHeaders)
            {
                SCR.Append(kv.Key + ":" + kv.Value + "\n");
                sbHeader.Append(kv.Key + ";");
            }
            //拼接
            sbHeader.Remove(sbHeader.Length - 1, 1);
            SCR.Append("\n");
            SCR.Append(sbHeader.ToString() + "\n");
            SCR.Append(strBodyH256);

            string scrH256 = Sha256(SCR.ToString());

            StringBuilder WTSstr = new StringBuilder();
            WTSstr.Append("JDCLOUD2-HMAC-SHA256\n");
            // The "\n" inside the format string is copied literally, so this line ends with a
            // newline like the others.
            WTSstr.Append(deNow.ToString("yyyyMMddTHHmmssZ\n"));
            WTSstr.Append(deNow.ToString("yyyyMMdd") + "/" + strRegion + "/" + strService + "/jdcloud2_request\n");
            WTSstr.Append(scrH256);

            // The signing key is derived by chained HMAC-SHA256: "JDCLOUD2" plus the secret keys
            // the date, that result keys the region, then the service, then "jdcloud2_request".
            // The final key signs the string to sign, giving a lowercase hex signature.
            byte[] bKSecret = GetHMACBytes(Encoding.UTF8.GetBytes(("JDCLOUD2" + HufuAppSecret)), Encoding.UTF8.GetBytes(deNow.ToString("yyyyMMdd")));
            byte[] bKRegion = GetHMACBytes(bKSecret, Encoding.UTF8.GetBytes(strRegion));
            byte[] bkService = GetHMACBytes(bKRegion, Encoding.UTF8.GetBytes(strService));
            byte[] bkSigning = GetHMACBytes(bkService, Encoding.UTF8.GetBytes("jdcloud2_request"));
            string Signature = GetHMACString(bkSigning, Encoding.UTF8.GetBytes(WTSstr.ToString()));

            // Credential joins the app key, the date, the region, the service and
            // "jdcloud2_request"; SignedHeaders repeats the semicolon-joined list used in the
            // canonical request.
            return string.Format("JDCLOUD2-HMAC-SHA256 Credential={0}/{1}/" + strRegion + "/" + strService + "/jdcloud2_request, SignedHeaders={2}, Signature={3}",
                HufuAppKey, deNow.ToString("yyyyMMdd"), sbHeader.ToString(), Signature);


        }

        /// <summary>
        /// Sorts the pairs by key with the default string comparer, URL-encodes each key and value
        /// with HttpUtility (lowercase hex escapes, space as "+") and joins them with '&amp;'. For
        /// ExecuteApi's keys the order is app_key, customerId, method. Pairs with an empty key are
        /// skipped, and at least one pair must remain, because the trailing '&amp;' is removed
        /// without a check.
        /// </summary>
        private string GetDicAse(Dictionary<string, string> dicParam)
        {
            IDictionary<string, string> sicP = new SortedDictionary<string, string>(dicParam);
            IEnumerator<KeyValuePair<string, string>> dem = sicP.GetEnumerator();
            StringBuilder temp = new StringBuilder();
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key))
                {
                    temp.Append(HttpUtility.UrlEncode(key)).Append("=" + HttpUtility.UrlEncode(value) + "&");
                }
            }
            //拼接   
            temp.Remove(temp.Length - 1, 1);
            return temp.ToString();

        }


        /// <summary>
        /// Returns lowercase hex, 64 characters for the 32-byte HMAC-SHA256 result; used only for
        /// the final signature.
        /// </summary>
        private string GetHMACString(byte[] key, byte[] data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] bytesHmac = hmac.ComputeHash(data);
                StringBuilder HexValue = new StringBuilder();
                for (int i = 0; i < bytesHmac.Length; i++)
                {
                    HexValue.Append(bytesHmac[i].ToString("x2"));
                }
                return HexValue.ToString();
            }
        }

        /// <summary>
        /// Returns raw bytes so that each step can key the next HMAC in the derivation chain.
        /// </summary>
        private byte[] GetHMACBytes(byte[] key, byte[] data)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] bytesHmac = hmac.ComputeHash(data);
                return bytesHmac;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns lowercase hex; used for both the body hash and the
        /// canonical-request hash, which the server-side check has to reproduce exactly.
        /// </summary>
        public static string Sha256(string data)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
            byte[] by = System.Security.Cryptography.SHA256.Create().ComputeHash(bytes);
            StringBuilder HexValue = new StringBuilder();
            for (int i = 0; i < by.Length; i++)
            {
                HexValue.Append(by[i].ToString("x2"));
            }
            return HexValue.ToString();
        }

        /// <summary> 
        /// 验证证书 
        /// </summary> 
        private bool RemoteCertificateValidate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Passes the certificate only when the chain and name checks reported no errors.
            return errors == SslPolicyErrors.None;
        }

        #endregion

        #region Map

        /// <summary>
        /// Applies the same error, code and missing-node checks as GetOrderInfo, then maps the page
        /// and merges the sensitive data for the orders that were kept.
        /// </summary>
        private List<order_info_list> MapAsOrderList(string jsonStr)
        {
            List<order_info_list> result = new List<order_info_list>();
            JObject response = JsonConvert.DeserializeObject(jsonStr) as JObject;

            if (response["error"] != null)
            {
                throw new Exception(response["error"]["code"].ToString() + " "
                    + response["error"]["status"].ToString() + " "
                    + response["error"]["message"].ToString());
            }
            if (response["code"] != null && response["code"].ToString() != "0000")
            {
                throw new Exception(response["code"].ToString() + " " + response["msg"]?.ToString());
            }
            if (response["orderInfoList"] == null)
            {
                throw new Exception("不包含节点“orderInfoList”");
            }
            JToken jtOrderList = response["orderInfoList"];

            foreach (JToken orderJson in jtOrderList)
            {
                // When the flag is on, every entry must carry returnOrder, because ToString is
                // called on it directly. Entries whose returnOrder is not "0" are dropped before
                // mapping, so their ids are never sent for sensitive data.
                if (_IsNotDownLoadExhangeGoodsOrder && orderJson["returnOrder"].ToString() != "0")
                    continue;

                var order = MapAsOrder(orderJson);

                result.Add(order);
            }

            List<string> orderIDs = new List<string>();
            foreach (order_info_list order in result)
            {
                if (!String.IsNullOrWhiteSpace(order.order_id))
                {
                    orderIDs.Add(order.order_id);
                }
            }

            // One batched request covers the whole page; it is made even when no order was kept,
            // and then carries an empty id list.
            GetSensitiveDataResponse response2 = GetSensitiveData(String.Join(",", orderIDs));

            if(response2.code !="0000")
            {
                Log.SaveLog("京东获取虎符数据失败:" + response2.code + "," + response2.msg);
                throw new Exception(response2.msg);
            }

            if (response2.orderSensitiveInfo != null)
            {
                foreach (var sensitiveInfo in response2.orderSensitiveInfo.orderList)
                {
                    // Same merge as in GetOrderList by ids: trimmed ids must match, and the name
                    // and address values and indexes are filled the same way.
                    var order = result.Find(delegate(order_info_list a) { return a.order_id.Trim() == sensitiveInfo.orders_no.Trim(); });

                    order.consignee_info_list.fullname = sensitiveInfo.receiver_name;
                    order.consignee_info_list.ReceiverNameStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(sensitiveInfo.receiver_name), Encoding.UTF8.GetBytes(_encryptKey));
                    order.consignee_info_list.ReceiverAddressStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(sensitiveInfo.receiver_address), Encoding.UTF8.GetBytes(_encryptKey));
                    order.consignee_info_list.full_address = sensitiveInfo.receiver_address;
                    order.pin = sensitiveInfo.pin;
                    order.isHuFu = true;
                    // The exact-70 test decides between the stored encrypted value and the plain
                    // mobile, as in the other merge loop.
                    if (!string.IsNullOrWhiteSpace(order.consignee_info_list.ReceiverMobileStringIndex) && order.consignee_info_list.ReceiverMobileStringIndex.Trim().Length == 70)
                    {
                        order.consignee_info_list.ReceiverMobileEncrypt = order.consignee_info_list.ReceiverMobileStringIndex;
                        order.consignee_info_list.mobilephone = order.consignee_info_list.mix_mobilephone;
                    }
                    else
                    {
                        order.consignee_info_list.mobilephone = sensitiveInfo.receiver_mobile;
                        order.consignee_info_list.ReceiverMobileStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(sensitiveInfo.receiver_mobile), Encoding.UTF8.GetBytes(_encryptKey));
                    }

                    // Telephone follows the same exact-70 rule as the mobile above.
                    if (!string.IsNullOrWhiteSpace(order.consignee_info_list.ReceiverPhoneStringIndex) && order.consignee_info_list.ReceiverPhoneStringIndex.Trim().Length == 70)
                    {
                        order.consignee_info_list.ReceiverPhoneEncrypt = order.consignee_info_list.ReceiverPhoneStringIndex;
                        order.consignee_info_list.telephone = order.consignee_info_list.mix_telephone;
                    }
                    else
                    {
                        order.consignee_info_list.telephone = sensitiveInfo.receiver_telephone;
                        order.consignee_info_list.ReceiverPhoneStringIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(sensitiveInfo.receiver_telephone), Encoding.UTF8.GetBytes(_encryptKey));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the item list, the coupon list and the consignee object before reading any
        /// field, so callers can dereference consignee_info_list even when consigneeInfo is missing
        /// from the JSON.
        /// </summary>
        internal static order_info_list MapAsOrder(JToken jtOrder)
        {
            order_info_list order = new order_info_list();
            order.item_info_list = new List<item_info_list>();
            order.coupon_detail_list = new List<coupon_detail_list>();
            order.consignee_info_list = new consignee_info();

            order.order_id = ConvertService.ConvertToString(jtOrder["orderId"]);
            order.vender_id = ConvertService.ConvertToString(jtOrder["venderId"]);
            order.order_total_price = ConvertService.ConvertToString(jtOrder["orderTotalPrice"]);
            order.order_seller_price = ConvertService.ConvertToString(jtOrder["orderSellerPrice"]);
            order.order_payment = ConvertService.ConvertToString(jtOrder["orderPayment"]);
            order.freight_price = ConvertService.ConvertToString(jtOrder["freightPrice"]);
            order.seller_discount = ConvertService.ConvertToString(jtOrder["sellerDiscount"]);
            order.order_state = ConvertService.ConvertToString(jtOrder["orderState"]);
            order.delivery_type = ConvertService.ConvertToString(jtOrder["deliveryType"]);
            order.invoice_info = ConvertService.ConvertToString(jtOrder["invoiceInfo"]);
            order.invoiceCode = ConvertService.ConvertToString(jtOrder["invoiceCode"]);
            order.order_remark = ConvertService.ConvertToString(jtOrder["orderRemark"]);
            order.vender_remark = ConvertService.ConvertToString(jtOrder["venderRemark"]);
            order.order_start_time = ConvertService.ConvertToString(jtOrder["orderStartTime"]);
            order.pay_type = ConvertService.ConvertToString(jtOrder["payType"]);
            order.order_end_time = ConvertService.ConvertToString(jtOrder["orderEndTime"]);
            order.ExpressNo = ConvertService.ConvertToString(jtOrder["waybill"]);
            order.LogisticsID = ConvertService.ConvertToString(jtOrder["logisticsId"]);
            order.payment_confirm_time = ConvertService.ConvertToString(jtOrder["paymentConfirmTime"]);
            order.store_order = ConvertService.ConvertToString(jtOrder["storeOrder"]);
            order.modified = ConvertService.ConvertToString(jtOrder["modified"]);
            order.pin = ConvertService.ConvertToString(jtOrder["pin"]);
            JToken jtConsigneeInfo = jtOrder["consigneeInfo"];
            if (jtConsigneeInfo != null)
            {
                consignee_info consigneeInfo = order.consignee_info_list;
                consigneeInfo.province = ConvertService.ConvertToString(jtConsigneeInfo["province"]);
                consigneeInfo.city = ConvertService.ConvertToString(jtConsigneeInfo["city"]);
                consigneeInfo.county = ConvertService.ConvertToString(jtConsigneeInfo["county"]);
                consigneeInfo.full_address = ConvertService.ConvertToString(jtConsigneeInfo["fullAddress"]);
                consigneeInfo.fullname = ConvertService.ConvertToString(jtConsigneeInfo["fullname"]);
                consigneeInfo.mobilephone = ConvertService.ConvertToString(jtConsigneeInfo["mobile"]);
                consigneeInfo.telephone = ConvertService.ConvertToString(jtConsigneeInfo["telephone"]);
                // The fuzzy values are stored first. The desen values below replace them only when
                // they are exactly 70 characters after trimming, the same length the merge loops
                // test later.
                consigneeInfo.ReceiverPhoneStringIndex = ConvertService.ConvertToString(jtConsigneeInfo["telephone_fuzzy"]);
                consigneeInfo.ReceiverMobileStringIndex = ConvertService.ConvertToString(jtConsigneeInfo["mobile_fuzzy"]);
                consigneeInfo.mix_mobilephone = ConvertService.ConvertToString(jtConsigneeInfo["mix_mobile"]);
                consigneeInfo.mix_telephone = ConvertService.ConvertToString(jtConsigneeInfo["mix_telephone"]);

                if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(jtConsigneeInfo["desen_mobile"])) && ConvertService.ConvertToString(jtConsigneeInfo["desen_mobile"]).Trim().Length == 70)
                {
                    consigneeInfo.ReceiverMobileStringIndex = ConvertService.ConvertToString(jtConsigneeInfo["desen_mobile"]);
                }

                if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(jtConsigneeInfo["desen_telephone"])) && ConvertService.ConvertToString(jtConsigneeInfo["desen_telephone"]).Trim().Length == 70)
                {
                    consigneeInfo.ReceiverPhoneStringIndex = ConvertService.ConvertToString(jtConsigneeInfo["desen_telephone"]);
                }

                // oaid is set only when the node exists, so otherwise the field keeps its default.
                if (jtConsigneeInfo["oaid"] != null)
                    consigneeInfo.oaid = ConvertService.ConvertToString(jtConsigneeInfo["oaid"]);
            }
            // Unlike couponDetailList, itemInfoList is iterated without a null check, so every
            // order JSON must contain it.
            foreach (JToken jtItemInfo in jtOrder["itemInfoList"])
            {
                item_info_list itemInfo = new item_info_list();
                itemInfo.sku_id = ConvertService.ConvertToString(jtItemInfo["skuId"]);
                itemInfo.outer_sku_id = ConvertService.ConvertToString(jtItemInfo["outerSkuId"]);
                itemInfo.sku_name = ConvertService.ConvertToString(jtItemInfo["skuName"]);
                itemInfo.jd_price = ConvertService.ConvertToString(jtItemInfo["jdPrice"]);
                itemInfo.gift_point = ConvertService.ConvertToString(jtItemInfo["giftPoint"]);
                itemInfo.ware_id = ConvertService.ConvertToString(jtItemInfo["wareId"]);
                itemInfo.item_total = ConvertService.ConvertToString(jtItemInfo["itemTotal"]);
                itemInfo.product_no = ConvertService.ConvertToString(jtItemInfo["productNo"]);
                order.item_info_list.Add(itemInfo);
            }
            // couponDetailList is optional; without it the coupon list stays empty unless the
            // balance row below is added.
            JToken jtTokenJsons = jtOrder["couponDetailList"];
            if (jtTokenJsons != null)
            {
                foreach (JToken jtCoupon in jtTokenJsons)
                {
                    coupon_detail_list couponDetail = new coupon_detail_list();
                    couponDetail.order_id = ConvertService.ConvertToString(jtCoupon["orderId"]);
                    couponDetail.sku_id = ConvertService.ConvertToString(jtCoupon["skuId"]);
                    couponDetail.coupon_type = ConvertService.ConvertToString(jtCoupon["couponType"]);
                    couponDetail.coupon_price = ConvertService.ConvertToString(jtCoupon["couponPrice"]);
                    order.coupon_detail_list.Add(couponDetail);
                }
            }

            //balanceUsed
            decimal balanceUsed;
            // A positive balanceUsed, parsed under the current culture, is added as an extra
            // coupon row with an empty sku_id. For example, "12.50" adds a row whose coupon_price
            // is "12.50"; zero, a missing value or an unparsable value adds nothing.
            if (decimal.TryParse(ConvertService.ConvertToString(jtOrder["balanceUsed"]), out balanceUsed) && balanceUsed > 0)
            {
                coupon_detail_list couponDetail = new coupon_detail_list();
                couponDetail.order_id = order.order_id;
                couponDetail.sku_id = string.Empty;
                couponDetail.coupon_type = "使用余额";
                couponDetail.coupon_price = balanceUsed.ToString(); ;
                order.coupon_detail_list.Add(couponDetail);
            }

            return order;
        }

        #endregion
    }
}
