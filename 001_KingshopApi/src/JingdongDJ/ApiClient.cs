/*
 * Wraps the 京东到家 open-platform HTTP API for one shop account. Each public query or update builds a
 * jd_param_json text and hands it to ExecuteApi, which adds the account's app key, token,
 * timestamp and an MD5 signature from GetSign. DoPost then turns the method name into a URL path,
 * and PostData sends a form-encoded POST and returns the raw response text. Order reads take two
 * steps: a paged search yields order IDs, then MapAsOrder fetches each order's detail separately,
 * converting cent amounts to yuan and millisecond timestamps to local times. Credentials come from
 * the KSCustomerEx given to the constructor and are read on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingshop.Api.JingdongDJ
{
    public class ApiClient
    {
        /// <summary>
        /// Supplies AppKey, SessionKey (sent as token), AppSecret for signing and SellerNo for call
        /// reporting; read on every request.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Used only by MapAsOrder, to update the stored status of an order ID whose detail lookup
        /// returned no result.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderProcess _dalKS2RetailOrderProcess;
        /// <summary>
        /// Page size sent by GetOrderIDList; GetOrderPageCount sends 1 instead.
        /// </summary>
        private int PAGESIZE = 20;
        private readonly string APIURL = "https://openo2o.jd.com/djapi/";
        /// <summary>
        /// Passed to Tool.CallApiSuccess with each method name.
        /// </summary>
        private readonly string _platformName = "京东到家";
        public ApiClient(Kingshop.Entity.KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _dalKS2RetailOrderProcess = new Kingshop.Dal.KS2_RetailOrderProcess();
        }

        /// <summary>
        /// Returns the total number of matching orders, not a page count: it asks for page 1 with
        /// page size 1 and reads result.totalCount, so a caller divides by its own page size. Both
        /// times must have values, since .Value throws InvalidOperationException on null.
        /// </summary>
        public int GetOrderPageCount(DateTime? startTime, DateTime? endTime, string deliveryStationNo)
        {
            string param_json =
                string.Format(
                    "{{\"orderStartTime_end\":\"{0}\",\"pageNo\":\"{1}\",\"pageSize\":\"{2}\",\"deliveryStationNo\":\"{3}\",\"orderStartTime_begin\":\"{4}\"}}",
                    endTime.Value.ToString("yyyy-MM-dd HH:mm:ss"), 1.ToString(), 1.ToString(), deliveryStationNo,
                    startTime.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            string res = ExecuteApi("jd.o2o.order.es.query", param_json);
            var jpg = JsonConvert.DeserializeObject(res) as JObject;
            // The Contains test runs over the whole response text; when a code field is present
            // and not 0, the API's msg text becomes the exception message.
            if (jpg.ToString().Contains("code") && CommonExtend.ConvertService.ConvertToInt(jpg["code"]) != 0)
            {
                throw new Exception(jpg["msg"].ToString());
            }
            int totalCount = 0;
            // If data or result is absent the count stays 0. Each level is re-parsed from its
            // text, which accepts either an embedded object or a string holding JSON.
            if (jpg["data"] != null)
            {
                string Data = jpg["data"].ToString();
                var jpgData = JsonConvert.DeserializeObject(Data) as JObject;
                if (jpgData["result"] != null)
                {
                    var result = JsonConvert.DeserializeObject(jpgData["result"].ToString()) as JObject;
                    totalCount = Convert.ToInt32(result["totalCount"].ToString());
                }
            }
            return totalCount;
        }

        /// <summary>
        /// 获取订单号列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public string GetOrderIDList(int pageIndex, DateTime? startTime, DateTime? endTime, string deliveryStationNo)
        {
            // pageIndex goes out as pageNo unchanged, so it follows the API's paging base;
            // GetOrderPageCount asks for pageNo 1. The raw reply is returned for MapAsOrderList to
            // read.
            string param_json =
                string.Format(
                    "{{\"orderStartTime_end\":\"{0}\",\"pageNo\":\"{1}\",\"pageSize\":\"{2}\",\"deliveryStationNo\":\"{3}\",\"orderStartTime_begin\":\"{4}\"}}",
                    endTime.Value.ToString("yyyy-MM-dd HH:mm:ss"), pageIndex.ToString(), PAGESIZE.ToString(),
                    deliveryStationNo, startTime.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            string res = ExecuteApi("jd.o2o.order.es.query", param_json);
            return res;
        }

        /// <summary>
        /// 根据订单Id查询orderInfo
        /// </summary>
        /// <param name="orderID"></param>
        /// <returns></returns>
        public string GetOrderDataByOrderID(string orderID)
        {
            // The reply's data.result.orderMain is what MapAsOrder reads.
            string param_json = string.Format("{{\"orderId\":\"{0}\"}}", orderID);
            return ExecuteApi("jd.o2o.orderInfo.query", param_json);
        }

        /// <summary>
        /// 获取单个订单
        /// </summary>
        /// <param name="orderID"></param>
        /// <returns></returns>
        public OrderMain GetOrderInfo(string orderID)
        {
            // Null when the API has no result for the ID; MapAsOrder has by then updated that ID's
            // status through the DAL.
            OrderMain order = MapAsOrder(orderID);
            return order;
        }

        /// <summary>
        /// 获取订单列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public List<OrderMain> GetOrder(int pageIndex, DateTime? startTime, DateTime? endTime, string deliveryStationNo)
        {
            // Fetches one page only: the search returns IDs and MapAsOrderList makes a further
            // orderInfo call per ID, so a page of 20 orders costs 21 requests. The total count
            // from the search is discarded here.
            List<OrderMain> olist = new List<OrderMain>();
            int total;
            string jsonStr = GetOrderIDList(pageIndex, startTime, endTime, deliveryStationNo);
            List<OrderMain> ol = MapAsOrderList(jsonStr, out total);
            olist.AddRange(ol);

            return olist;
        }

        /// <summary>
        /// 获取订单列表根据orderid
        /// </summary>
        /// <param name="orderIDList"></param>
        /// <returns></returns>
        public List<OrderMain> GetOrderList(List<string> orderIDList)
        {
            List<OrderMain> olist = new List<OrderMain>();
            // Each ID costs one API call; IDs with no result are dropped, so the list can be
            // shorter than orderIDList while keeping its order.
            foreach (var orderID in orderIDList)
            {
                var order = GetOrderInfo(orderID);
                if (order == null)
                {
                    continue;
                }
                olist.Add(order);
            }
            return olist;
        }

        /// <summary>
        /// 获取线上商品列表
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public string GetOnlineGoods(int pageIndex, int pageSize)
        {
            string method = "jd.o2o.pms.querySkuInfos";
            // Values are concatenated into the JSON text without escaping.
            string param_json = "{\"pageNo\":\"" + pageIndex.ToString() + "\",\"pageSize\":\"" + pageSize.ToString() + "\"}";
            return ExecuteApi(method, param_json);
        }

        /// <summary>
        /// 获取线上商品信息
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        public string GetOnlineGoods(int pageIndex, int pageSize, string skuId)
        {
            string method = "jd.o2o.pms.querySkuInfos";
            // Same query as the overload above, narrowed by a skuId field.
            string param_json = "{\"pageNo\":\"" + pageIndex.ToString() + "\",\"pageSize\":\"" + pageSize.ToString() + "\",\"skuId\":\"" + skuId + "\" }";
            return ExecuteApi(method, param_json);
        }
        /// <summary>
        /// 查询sku门店可用库存
        /// </summary>
        /// <param name="skuId">sku_id</param>
        /// <param name="MarketID">门店ID</param>
        /// <returns></returns>
        public string GetOnlineGoods(string skuId, string MarketID)
        {
            string method = "jd.o2o.stock.queryOpenUseable";
            // Unlike the overloads above, this calls the stock service and wraps skuId and
            // stationNo in a listBaseStockCenterRequest object.
            string param_json = "{\"listBaseStockCenterRequest\":{\"skuId\":\"" + skuId + "\",\"stationNo\":\"" + MarketID + "\"}}";
            string res = ExecuteApi(method, param_json);
            return res;
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="WebBarcodeNum">SKU编码</param>
        /// <param name="Quantity">数量</param>
        /// <param name="MarketID">门店Id</param>
        /// <returns></returns>
        public string UpdateSkuStock(string WebBarcodeNum, int Quantity, string MarketID)
        {
            string method = "jd.o2o.update.currentQty";
            // Quantity goes out as a quoted string under currentQty, WebBarcodeNum as skuId and
            // MarketID as stationNo.
            string param_json = "{\"skuId\":\"" + WebBarcodeNum + "\",\"currentQty\":\"" + Quantity.ToString() + "\",\"stationNo\":\"" + MarketID + "\"}";
            string res = ExecuteApi(method, param_json);
            return res;
        }

        /// <summary>
        /// 商品上下架操作
        /// </summary>
        /// <param name="WebBarcodeNum"></param>
        /// <param name="MarketID"></param>
        /// <returns></returns>
        public string UpdateSale(string WebBarcodeNum, string MarketID)
        {
            string method = "jd.o2o.stock.updateVendibility";
            // doSale is fixed at "0"; the caller chooses only the SKU and the station.
            string param_json = "{\"skuId\":\"" + WebBarcodeNum + "\",\"doSale\":\"0\",\"stationNo\":\"" + MarketID + "\"}";
            string res = ExecuteApi(method, param_json);
            return res;
        }

        /// <summary>
        /// 将订单JSON列表转换成bean
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        private List<OrderMain> MapAsOrderList(string jsonStr, out int orderTotal)
        {
            // Set before the try so the out parameter is assigned even when parsing fails and the
            // exception is rethrown.
            orderTotal = 0;
            try
            {
                List<OrderMain> ol = new List<OrderMain>();

                //转化json对象

                var jpg = JsonConvert.DeserializeObject(jsonStr) as JObject;
                if (jpg["data"] != null)
                {
                    string Data = jpg["data"].ToString();

                    var jpgData = JsonConvert.DeserializeObject(Data) as JObject;
                    if (jpgData["result"] != null)
                    {
                        string result = jpgData["result"].ToString();
                        var jsonObj = JsonConvert.DeserializeObject(result);
                        JToken jt = (JToken)jsonObj;
                        // totalCount counts every matching order, not just this page.
                        orderTotal = Convert.ToInt32(jt["totalCount"].ToString());
                        JToken jtArray = jt["resultList"];
                        string orderID = "";
                        //循环取得arry
                        foreach (JToken j in jtArray)
                        {
                            // Only orderId is taken from each search row; the full order comes
                            // from a separate GetOrderInfo call, and null results are skipped.
                            orderID = j["orderId"].ToString();

                            var order = GetOrderInfo(orderID);
                            if (order == null)
                            {
                                continue;
                            }
                            ol.Add(order);
                        }
                    }
                }
                return ol;
            }
            catch (Exception e)
            {
                // Logs together with the raw response text before rethrowing, so a malformed reply
                // is recorded and the caller still sees the failure.
                CommonExtend.Log.SaveLog("JSON转换", e, jsonStr);
                throw e;
            }
        }

        /// <summary>
        /// 将订单JSON对象转换成bean
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        private OrderMain MapAsOrder(string jsonStr)
        {
            // The parameter holds an order ID, not JSON. Collections are created up front so a
            // returned order never has null lists, even with no products or discounts.
            OrderMain order = new OrderMain();
            order.orderExtend = new OrderExtend();
            order.OrderProduct = new List<Kingshop.Api.JingdongDJ.OrderProduct>();
            order.DiscountList = new List<Kingshop.Api.JingdongDJ.Discountlist>();
            order.OrderDiscount = new List<Kingshop.Api.JingdongDJ.OrderDiscount>();

            //转化json对象
            string res = GetOrderDataByOrderID(jsonStr);
            // data and data.result must be present; each level is re-parsed from its text. When
            // result does not parse to an object, the else branch treats the ID as having no
            // order.
            var jpg = JsonConvert.DeserializeObject(res) as JObject;
            var jpgData = JsonConvert.DeserializeObject(jpg["data"].ToString()) as JObject;
            var jpgDataObj = JsonConvert.DeserializeObject(jpgData["result"].ToString()) as JObject;
            if (jpgDataObj != null)
            {
                //解析主信息Json对象
                JToken jtOrderMain = jpgDataObj["orderMain"];
                order.orderId = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderId"]);
                order.popVenderId = CommonExtend.ConvertService.ConvertToString(jtOrderMain["popVenderId"]);
                // Amounts arrive in cents and are divided by 100 as decimals, e.g. 1250 becomes
                // 12.5, then stored as strings; the same rule applies to each money field below
                // and to skuJdPrice and skuDiscountMoney.
                order.orderTotalMoney = (CommonExtend.ConvertService.ConvertToDecimal(jtOrderMain["orderTotalMoney"]) / 100).ToString(); //订单总金额，单位为：分       
                order.orderBuyerPayableMoney = (CommonExtend.ConvertService.ConvertToDecimal(jtOrderMain["orderBuyerPayableMoney"]) / 100).ToString(); ;//订单买家应付金额，单位为：分
                order.orderFreightMoney = (CommonExtend.ConvertService.ConvertToDecimal(jtOrderMain["orderFreightMoney"]) / 100).ToString(); //订单运费金额，单位为：分
                order.orderBalanceUsed = (CommonExtend.ConvertService.ConvertToDecimal(jtOrderMain["orderBalanceUsed"]) / 100).ToString(); //余额，单位为：分      
                order.orderDiscountMoney = (CommonExtend.ConvertService.ConvertToDecimal(jtOrderMain["orderDiscountMoney"]) / 100).ToString(); //订单优惠金额，单位为：分
                order.orderVenderChargeMoney = (CommonExtend.ConvertService.ConvertToDecimal(jtOrderMain["orderVenderChargeMoney"]) / 100).ToString(); //订单服务费，单位为：分
                order.packagingMoney = (CommonExtend.ConvertService.ConvertToDecimal(jtOrderMain["packagingMoney"]) / 100).ToString(); //打包费 单位：分       
                order.orderStatus = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderStatus"]);
                order.orderAgingType = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderAgingType"]);
                order.orderInvoiceOpenMark = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderInvoiceOpenMark"]);
                order.orderPayType = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderPayType"]);
                order.deliveryCarrierNo = CommonExtend.ConvertService.ConvertToString(jtOrderMain["deliveryCarrierNo"]);
                order.deliveryCarrierName = CommonExtend.ConvertService.ConvertToString(jtOrderMain["deliveryCarrierName"]);
                order.deliveryBillNo = CommonExtend.ConvertService.ConvertToString(jtOrderMain["deliveryBillNo"]);
                // orderStartTime and orderPurchaseTime are objects whose time field holds epoch
                // milliseconds; StampToDateTime turns that into local time before the string
                // conversion.
                order.orderStartTime = CommonExtend.ConvertService.ConvertToString(
                        StampToDateTime(jtOrderMain["orderStartTime"]["time"].ToString()));
                order.orderPurchaseTime = CommonExtend.ConvertService.ConvertToString(
                        StampToDateTime(jtOrderMain["orderPurchaseTime"]["time"].ToString()));
                order.buyerPin = CommonExtend.ConvertService.ConvertToString(jtOrderMain["buyerPin"]);
                order.buyerNickName = CommonExtend.ConvertService.ConvertToString(jtOrderMain["buyerNickName"]);
                order.buyerFullName = CommonExtend.ConvertService.ConvertToString(jtOrderMain["buyerFullName"]);
                order.buyerFullAddress = CommonExtend.ConvertService.ConvertToString(jtOrderMain["buyerFullAddress"]);
                order.buyerMobile = CommonExtend.ConvertService.ConvertToString(jtOrderMain["buyerMobile"]);
                order.buyerTelephone = CommonExtend.ConvertService.ConvertToString(jtOrderMain["buyerTelephone"]);
                // orderExtend fields are copied only when its text is non-empty; otherwise the
                // pre-created OrderExtend keeps its default values.
                if (CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]) != "")
                {
                    order.orderExtend.orderInvoiceType = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["orderInvoiceType"]);
                    order.orderExtend.orderInvoiceTitle = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["orderInvoiceTitle"]);
                    order.orderExtend.orderInvoiceContent = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["orderInvoiceContent"]);
                    order.orderExtend.buyerProvinceName = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["buyerProvinceName"]);
                    order.orderExtend.buyerCityName = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["buyerCityName"]);
                    order.orderExtend.buyerCountryName = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["buyerCountryName"]);
                    order.orderExtend.buyerTownName = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["buyerTownName"]);
                    order.orderExtend.orderBuyerRemark = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["orderBuyerRemark"]);
                    order.orderExtend.orderVenderRemark = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["orderVenderRemark"]);
                    order.orderExtend.orderCustomerServiceRemark = CommonExtend.ConvertService.ConvertToString(jtOrderMain["orderExtend"]["orderCustomerServiceRemark"]);
                }

                //解析商品信息Json对象
                foreach (JToken j in jtOrderMain["orderProductList"])
                {
                    // One OrderProduct per entry of orderProductList, in the API's order; skuCount
                    // stays a string.
                    Kingshop.Api.JingdongDJ.OrderProduct op = new Kingshop.Api.JingdongDJ.OrderProduct();
                    op.skuId = CommonExtend.ConvertService.ConvertToString(j["skuId"]);
                    op.skuIdIsv = CommonExtend.ConvertService.ConvertToString(j["skuIdIsv"]);
                    op.skuJdPrice = (CommonExtend.ConvertService.ConvertToDecimal(j["skuJdPrice"]) / 100).ToString();
                    op.skuName = CommonExtend.ConvertService.ConvertToString(j["skuName"]);
                    op.skuSpuId = CommonExtend.ConvertService.ConvertToString(j["skuSpuId"]);
                    op.upcCode = CommonExtend.ConvertService.ConvertToString(j["upcCode"]);
                    op.skuCount = CommonExtend.ConvertService.ConvertToString(j["skuCount"]);
                    op.promotionId = CommonExtend.ConvertService.ConvertToString(j["promotionId"]);
                    op.promotionType = CommonExtend.ConvertService.ConvertToString(j["promotionType"]);
                    order.OrderProduct.Add(op);
                }

                if (CommonExtend.ConvertService.ConvertToString(jpgDataObj["oassBussinessSkus"]) != null)
                {
                    //解析优惠信息Json对象
                    JToken jtOassBussinessSkus = jpgDataObj["oassBussinessSkus"];
                    // For every discount entry of every SKU, one OrderDiscount carrying the parent
                    // SKU's orderId and skuId and one Discountlist with type and amount are
                    // appended together, so OrderDiscount[i] and DiscountList[i] describe the same
                    // discount. A SKU with two discounts adds two rows to each list.
                    foreach (JToken o in jtOassBussinessSkus)
                    {
                        foreach (JToken d in o["discountlist"])
                        {
                            OrderDiscount od = new OrderDiscount();
                            od.orderId = CommonExtend.ConvertService.ConvertToString(o["orderId"]);
                            od.skuId = CommonExtend.ConvertService.ConvertToString(o["skuId"]);
                            order.OrderDiscount.Add(od);

                            Kingshop.Api.JingdongDJ.Discountlist ddl = new Discountlist();
                            ddl.promotionType = CommonExtend.ConvertService.ConvertToString(d["promotionType"]);
                            ddl.skuDiscountMoney = (CommonExtend.ConvertService.ConvertToDecimal(d["skuDiscountMoney"]) / 100).ToString();
                            order.DiscountList.Add(ddl);
                        }

                    }


                }
            }
            else
            {
                // No result means no order for this ID: null is returned so callers skip it, and
                // the DAL updates the stored status for that ID.
                order = null;
                //更新无效订单ID状态
                this._dalKS2RetailOrderProcess.UpdateOrderStatusID(jsonStr);
            }



            return order;
        }

        /// <summary>
        /// 时间格式转换
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        private DateTime StampToDateTime(string timeStamp)
        {
            // The epoch is moved to local time first, so the result is local; e.g. 86400000 ms
            // yields the local equivalent of 1970-01-02 00:00 UTC. long.Parse throws on
            // non-numeric text.
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            long lTime = long.Parse(timeStamp);
            return dateTimeStart.AddMilliseconds(lTime);
        }
        #region 执行 API 调商家后台

        /// <summary>
        /// Every API call passes through here. sign is added last, computed over the six parameters
        /// already in the dictionary, so it never covers itself.
        /// </summary>
        public string ExecuteApi(string method, string param_json)
        {
            // 添加协议级请求参数
            IDictionary<string, string> textParams = new Dictionary<string, string>();
            textParams.Add("app_key", _ksCustomerEx.AppKey);
            textParams.Add("format", "json");//返回的格式 xml或json
            textParams.Add("jd_param_json", param_json);
            // Local time, in the same format used for order time windows.
            textParams.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            textParams.Add("token", _ksCustomerEx.SessionKey);
            textParams.Add("v", "1.0");
            textParams.Add("sign", GetSign(textParams));
            // Called before the POST, so it runs even if the request later fails.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, this._platformName, method);
            string responseStr = DoPost(textParams, method); //调接口
            return responseStr;
        }

        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public string GetSign(IDictionary<string, string> parameters)
        {
            // 第一步：把参数排序
            IDictionary<string, string> sortedParams = new System.Collections.Generic.SortedDictionary<string, string>(parameters);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();

            // 第二步：把所有参数名和参数值串在一起
            StringBuilder query = new StringBuilder(_ksCustomerEx.AppSecret);
            // SortedDictionary orders the keys with the default string comparer: app_key, format,
            // jd_param_json, timestamp, token, v. The signed text is the secret, then each key
            // followed by its value, then the secret again; pairs with an empty key or value are
            // left out.
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }
            }
            query.Append(_ksCustomerEx.AppSecret);//在最后再添加一份appSecret
            // 第三步：使用MD5加密
            var md5 = System.Security.Cryptography.MD5.Create();
            // MD5 over the UTF-8 bytes of the text gives 16 bytes.
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            // 第四步：把二进制转化为大写的十六进制
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // ToString("X") drops a leading zero, so byte 0x0A gives "A" and is padded to
                // "0A"; the result is always 32 uppercase hex characters.
                string hex = bytes[i].ToString("X");
                if (hex.Length == 1)
                {
                    result.Append("0");
                }
                result.Append(hex);
            }
            return result.ToString();
        }

        public string DoPost(IDictionary<string, string> textParams, string method)
        {
            int i = 0;
            string paraString = "";
            // Pairs are joined as key=value separated by & in the dictionary's enumeration order;
            // keys and values are appended as they are, with no URL encoding.
            foreach (var item in textParams)
            {
                if (i == 0)
                {
                    paraString += string.Format("{0}={1}", item.Key, item.Value);
                }
                else
                {
                    paraString += string.Format("&{0}={1}", item.Key, item.Value);
                }
                i++;
            }
            // Dots become slashes and the first seven characters are cut: jd.o2o.order.es.query
            // becomes jd/o2o/order/es/query, then order/es/query, which is appended to APIURL.
            // Replace keeps the length, so method.Length still matches; a name shorter than seven
            // characters makes Substring throw.
            string apiurl = APIURL + method.Replace(".", "/").Substring(7, method.Length - 7);

            return PostData(apiurl, paraString);
        }

        private string PostData(string url, string postData)
        {
            // The body is encoded as ASCII, where each non-ASCII character becomes '?'.
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] data = encoding.GetBytes(postData);
            System.Net.HttpWebRequest webrequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            webrequest.Method = "POST";
            webrequest.ContentType = "application/x-www-form-urlencoded";
            webrequest.ContentLength = data.Length;
            System.IO.Stream stream = webrequest.GetRequestStream();
            stream.Write(data, 0, data.Length);
            stream.Close();
            //发送请求并获取相应回应数据
            System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)webrequest.GetResponse();
            //直到request.GetResponse()程序才开始向目标网页发送Post请求
            System.IO.StreamReader streamReader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.GetEncoding(response.CharacterSet));
            // The reply is decoded with the charset declared by the response.
            string responseStr = streamReader.ReadToEnd();
            streamReader.Close();
            return responseStr;
        }

        public System.Net.HttpWebRequest GetWebRequest(string url, string method)
        {
            // Registers on the process-wide ServicePointManager, so the check applies to every
            // HTTPS request made in the process, not only this one.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = method;
            req.KeepAlive = true;
            // Timeout is in milliseconds: 100000 is 100 seconds.
            req.Timeout = 100000;
            return req;
        }

        /// <summary>
        /// Returning false makes the TLS handshake fail for the request being checked.
        /// </summary>
        public bool RemoteCertificateValidate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // 仅信任校验通过的证书
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        public string GetResponseAsString(System.Net.HttpWebResponse rsp, Encoding encoding)
        {
            StringBuilder result = new StringBuilder();
            System.IO.Stream stream = null;
            System.IO.StreamReader reader = null;

            try
            {
                // 以字符流的方式读取HTTP响应
                stream = rsp.GetResponseStream();
                reader = new System.IO.StreamReader(stream, encoding);

                // 按字符读取并写入字符串缓冲
                char[] buffer = new char[256];
                int readBytes = 0;
                // Reads in 256-character chunks until Read returns 0; the finally block closes the
                // reader, the stream and the response itself even when reading throws, so rsp
                // can't be used afterwards.
                while ((readBytes = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    result.Append(buffer, 0, readBytes);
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
}
