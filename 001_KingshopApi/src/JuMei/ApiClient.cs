/*
 * Wraps the platform's open API for one customer account: it fetches orders by time window, by
 * warehouse or by ID, lists the merchant's warehouses, queries goods and pushes stock counts.
 * Every request goes through ExecuteApi, which signs the customer's client credentials together
 * with the request parameters and posts to the base address chosen in the constructor. Order
 * responses pass through MapAsOrderList or the string overload of MapAsOrder, which require error
 * to be "0" and a result node before the JToken overload maps each order, its product_infos and
 * the derived promotion entries. Goods and stock calls return the raw JSON string without parsing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingshop.Entity;
using Kingshop.Dal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CommonExtend;
namespace Kingshop.Api.JuMei
{
    /// <summary>
    /// Each instance is tied to one customer record. All methods reuse that record's credentials
    /// and the base address, and no field changes after construction.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Supplies RealUserId and AppKey as client_id and client_key, AppSecret for the signature,
        /// SellerNo for call tracking and PlatformID for the base-address lookup.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Default base address. It is kept only when the per-platform lookup in the constructor
        /// returns null or an empty string.
        /// </summary>
        private readonly string APIURL = "http://openapi.ext.jumei.com/";
        /// <summary>
        /// Platform label passed to Tool.CallApiSuccess on every request.
        /// </summary>
        private readonly string _platformName = "聚美优品";

        public ApiClient(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            // This local variable hides the field of the same name, so the override below has to
            // assign through this.APIURL. The lookup runs once for each new client.
            string APIURL = new KS2_Customer().GetApiUrlForPlatformID(_ksCustomerEx.PlatformID);
            if (!string.IsNullOrEmpty(APIURL))
            {
                this.APIURL = APIURL;
            }
        }

        /// <summary>
        /// 批量获取聚美优品订单
        /// </summary>
        /// <param name="bTime">开始时间</param>
        /// <param name="eTime">结束时间</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页显示数</param>
        /// <param name="hasNextPage">返回是否还有下一页</param>
        /// <returns></returns>
        public List<JuMeiOrderInfo> GetOrderBatchList(DateTime bTime, DateTime eTime, Int32 pageIndex, Int32 pageSize, out bool hasNextPage)
        {
            List<JuMeiOrderInfo> lstOrderInfo = new List<JuMeiOrderInfo>();
            // Makes one request per call. hasNextPage is read from result.has_next, so a caller
            // can keep asking for pageIndex + 1 while it is true.
            string jsonStr = GetOrderBatch(bTime, eTime, pageIndex, pageSize);
            List<JuMeiOrderInfo> lstOrder = MapAsOrderList(jsonStr, out hasNextPage);
            lstOrderInfo.AddRange(lstOrder);
            return lstOrderInfo;
        }



        /// <summary>
        /// 获取聚美优品订单
        /// </summary>
        /// <param name="bTime">开始时间</param>
        /// <param name="eTime">结束时间</param>
        /// <param name="pageIndex">页码</param>
        /// <param name="pageSize">每页显示数</param>
        /// <param name="warehouseCode">仓库ID</param>
        /// <returns></returns>
        public List<JuMeiOrderInfo> GetOrderList(DateTime bTime, DateTime eTime, Int32 pageIndex, Int32 pageSize,string warehouseCode)
        {
            List<JuMeiOrderInfo> lstOrderInfo = new List<JuMeiOrderInfo>();


            // This request does not send use_has_next. The page flag that MapAsOrderList parses is
            // therefore thrown away, and this overload gives the caller no end-of-pages signal.
            string jsonStr = GetOrders(bTime, eTime, pageIndex, pageSize,warehouseCode);
            bool hasNextPage = false;
            List<JuMeiOrderInfo> lstOrder = MapAsOrderList(jsonStr, out hasNextPage);
            lstOrderInfo.AddRange(lstOrder);
            return lstOrderInfo;
        }

        /// <summary>
        /// 按订单号查询
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public List<JuMeiOrderInfo> GetOrderList(List<string> eOrderIDList)
        {
            List<JuMeiOrderInfo> lstOrderInfo = new List<JuMeiOrderInfo>();
            JuMeiOrderInfo jMeiOrder = null;
            // Sends one request per ID, in list order. An empty list returns an empty list. An
            // exception for any ID propagates, and orders already fetched in this loop are lost.
            foreach (string orderID in eOrderIDList)
            {
                jMeiOrder = GetOrderInfo(orderID);
                lstOrderInfo.Add(jMeiOrder);
            }
            return lstOrderInfo;
        }


        private JuMeiOrderInfo GetOrderInfo(string eOrderID)
        {
            // For this call the result node holds a single order object, not a response array, so
            // it uses the single-order parser.
            string jsonStr = GetOrder(eOrderID);
            JuMeiOrderInfo jMeiInfo = MapAsOrder(jsonStr);
            return jMeiInfo;
        }


        private string GetOrderBatch(DateTime bTime, DateTime eTime, Int32 pageIndex, Int32 pageSize)
        {
            string method = "/Order/GetOrderBatch";
            IDictionary<string, string> p = new Dictionary<string, string>();
            // Both ends of the window are sent as date plus 24-hour time to the second. For
            // example, 2:05:09 pm is sent as 14:05:09 after the yyyy-MM-dd part.
            p.Add("start_date", bTime.ToString("yyyy-MM-dd HH:mm:ss"));
            p.Add("end_date", eTime.ToString("yyyy-MM-dd HH:mm:ss"));
            p.Add("page", pageIndex.ToString());
            p.Add("page_size", pageSize.ToString());
            // Fixed status filter, sent unchanged by both order-list requests. Callers cannot
            // choose other statuses.
            p.Add("status", "2,7");
            // Asks the service to include has_next in the result. MapAsOrderList turns that value
            // into hasNextPage.
            p.Add("use_has_next", "1");
            string jsonStr = ExecuteApi(method, p);
            return jsonStr;
        }

        /// <summary>
        /// 批量获取订单
        /// </summary>
        /// <param name="bTime">开始日期</param>
        /// <param name="eTime">截止日期</param>
        /// <param name="pageIndex">当前页码</param>
        /// <param name="pageSize">页码大小</param>
        /// <param name="warehouseCode">仓库ID</param>
        /// <returns></returns>
        private string GetOrders(DateTime bTime, DateTime eTime, Int32 pageIndex, Int32 pageSize,string warehouseCode)
        {
            string method = "/Order/GetOrdersNew";
            IDictionary<string, string> p = new Dictionary<string, string>();
            p.Add("start_date", bTime.ToString("yyyy-MM-dd HH:mm:ss"));
            p.Add("end_date", eTime.ToString("yyyy-MM-dd HH:mm:ss"));
            p.Add("page", pageIndex.ToString());
            p.Add("page_size", pageSize.ToString());
            p.Add("status", "2,7");
            // Takes the same kind of ID that GetWarehouse returns in
            // WarehouseInfo.shipping_system_id.
            p.Add("shipping_system_id", warehouseCode);
            string jsonStr = ExecuteApi(method, p);
            return jsonStr;
        }


        /// <summary>
        /// 按订单号查询
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <returns></returns>
        private string GetOrder(string eOrderID)
        {
            string method = "/Order/GetOrderById";
            Dictionary<string, string> p = new Dictionary<string, string>();
            p.Add("order_id", eOrderID);
            string jsonStr = ExecuteApi(method, p);
            return jsonStr;

        }

        /// <summary>
        /// 根据JSON转换为订单
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        private JuMeiOrderInfo MapAsOrder(string jsonStr)
        {
            try
            {
                // If the body is not a JSON object, the cast leaves jo null and the next line
                // throws. That exception ends up in the catch below like any other parse failure.
                JObject jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                //节点错误
                if (CommonExtend.ConvertService.ConvertToString(jo["error"]) != "0")
                {
                    // The service's own message text becomes the exception message.
                    throw new Exception(jo["message"].ToString());
                }
                else
                {
                    //节点result不存在
                    if (jo["result"] == null)
                    {
                        throw new Exception("不包含节点“result”");
                    }
                    else
                    {
                        JToken jtOrder = jo["result"];
                        // Delegates field mapping to the JToken overload, so single and batch
                        // orders get identical objects.
                        JuMeiOrderInfo jmOrder = MapAsOrder(jtOrder);
                        return jmOrder;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the ones thrown above, is logged with the raw response
                // body and then rethrown. The caller still gets the exception, and the log keeps
                // the payload.
                Log.SaveLog("JSON转换", ex, jsonStr);
                throw ex;
            }
        }


        /// <summary>
        /// 根据JSON转换为订单集
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <param name="hasNextPage">是否还有订单</param>
        /// <returns></returns>
        private List<JuMeiOrderInfo> MapAsOrderList(string jsonStr, out bool hasNextPage)
        {
            try
            {
                List<JuMeiOrderInfo> lstOrder = new List<JuMeiOrderInfo>();
                JObject jo = JsonConvert.DeserializeObject(jsonStr) as JObject;
                //节点错误
                if (CommonExtend.ConvertService.ConvertToString(jo["error"]) != "0")
                {
                    // A non-zero error stops parsing before hasNextPage is assigned. This is
                    // allowed because every path that skips the assignment ends in a throw.
                    throw new Exception(jo["message"].ToString());
                }
                else
                {
                    //节点result不存在
                    if (jo["result"] == null)
                    {
                        throw new Exception("不包含节点“result”");
                    }
                    else
                    {
                        //节点“result.response”不存在
                        if (jo["result"]["response"] == null)
                        {
                            // The response node must exist. An empty response array is valid and
                            // yields an empty list.
                            throw new Exception("不包含节点“result.response”");
                        }
                        else
                        {
                            // Read only after all structural checks have passed. The value is
                            // converted from has_next with the CommonExtend conversion helper.
                            hasNextPage = CommonExtend.ConvertService.ConvertToBool(jo["result"]["has_next"]);
                            JToken jtOrders = jo["result"]["response"];
                            // Each element of response is one order. The list keeps the service's
                            // order.
                            foreach (JToken jt in jtOrders)
                            {
                                JuMeiOrderInfo jmOrder = MapAsOrder(jt);
                                lstOrder.Add(jmOrder);
                            }
                            return lstOrder;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("JSON转换", ex, jsonStr);

                // The same logging-then-rethrow rule as the single-order parser, so list callers
                // see the original exception.
                throw ex;
            }
        }

        /// <summary>
        /// JSON映射为订单
        /// </summary>
        /// <param name="jtOrder"></param>
        /// <returns></returns>
        private JuMeiOrderInfo MapAsOrder(JToken jtOrder)
        {
            // Copies every scalar field as a string through ConvertToString, with no numeric
            // parsing. Only the promotion section below converts amounts to decimal.
            JuMeiOrderInfo jmOrder = new JuMeiOrderInfo();
            jmOrder.orderGoods = new List<JuMeiOrderGoodsInfo>();
            jmOrder.order_id = CommonExtend.ConvertService.ConvertToString(jtOrder["order_id"]);
            jmOrder.timestamp = CommonExtend.ConvertService.ConvertToString(jtOrder["timestamp"]);
            jmOrder.delivery_time = CommonExtend.ConvertService.ConvertToString(jtOrder["delivery_time"]);
            jmOrder.completed_time = CommonExtend.ConvertService.ConvertToString(jtOrder["completed_time"]);
            jmOrder.balance_paid_amount = CommonExtend.ConvertService.ConvertToString(jtOrder["balance_paid_amount"]);
            jmOrder.promo_card_discount_price = CommonExtend.ConvertService.ConvertToString(jtOrder["promo_card_discount_price"]);
            jmOrder.order_discount_price = CommonExtend.ConvertService.ConvertToString(jtOrder["order_discount_price"]);
            jmOrder.uid = CommonExtend.ConvertService.ConvertToString(jtOrder["uid"]);
            jmOrder.red_envelope_discount_price = CommonExtend.ConvertService.ConvertToString(jtOrder["red_envelope_discount_price"]);
            jmOrder.red_envelope_discount_price_real = CommonExtend.ConvertService.ConvertToString(jtOrder["red_envelope_discount_price_real"]);
            jmOrder.order_type = CommonExtend.ConvertService.ConvertToString(jtOrder["order_type"]);
            jmOrder.shipping_system_id = CommonExtend.ConvertService.ConvertToString(jtOrder["shipping_system_id"]);
            jmOrder.invoice_header = CommonExtend.ConvertService.ConvertToString(jtOrder["invoice_header"]);
            jmOrder.invoice_medium = CommonExtend.ConvertService.ConvertToString(jtOrder["invoice_medium"]);
            jmOrder.invoice_contents = CommonExtend.ConvertService.ConvertToString(jtOrder["invoice_contents"]);
            jmOrder.total_products_price = CommonExtend.ConvertService.ConvertToString(jtOrder["total_products_price"]);
            // Receiver details are nested under receiver_infos rather than on the order itself.
            jmOrder.receiver_name = CommonExtend.ConvertService.ConvertToString(jtOrder["receiver_infos"]["receiver_name"]);
            jmOrder.address = CommonExtend.ConvertService.ConvertToString(jtOrder["receiver_infos"]["address"]);
            jmOrder.district_code = CommonExtend.ConvertService.ConvertToString(jtOrder["receiver_infos"]["district_code"]);
            jmOrder.postalcode = CommonExtend.ConvertService.ConvertToString(jtOrder["receiver_infos"]["postalcode"]);
            jmOrder.hp = CommonExtend.ConvertService.ConvertToString(jtOrder["receiver_infos"]["hp"]);
            jmOrder.phone = CommonExtend.ConvertService.ConvertToString(jtOrder["receiver_infos"]["phone"]);
            jmOrder.email = CommonExtend.ConvertService.ConvertToString(jtOrder["receiver_infos"]["email"]);
            jmOrder.partner_promo_card_discount_price = CommonExtend.ConvertService.ConvertToString(jtOrder["partner_promo_card_discount_price"]);
            jmOrder.need_invoice = CommonExtend.ConvertService.ConvertToString(jtOrder["need_invoice"]);
            jmOrder.payment_method = CommonExtend.ConvertService.ConvertToString(jtOrder["payment_method"]);
            jmOrder.delivery_fee = CommonExtend.ConvertService.ConvertToString(jtOrder["delivery_fee"]);
            jmOrder.price_discount_amount = CommonExtend.ConvertService.ConvertToString(jtOrder["price_discount_amount"]);
            jmOrder.payment_amount = CommonExtend.ConvertService.ConvertToString(jtOrder["payment_amount"]);
            jmOrder.status = CommonExtend.ConvertService.ConvertToString(jtOrder["status"]);
            jmOrder.prefer_delivery_time_note = CommonExtend.ConvertService.ConvertToString(jtOrder["prefer_delivery_time_note"]);
            jmOrder.creation_time = CommonExtend.ConvertService.ConvertToString(jtOrder["creation_time"]);
            JuMeiOrderGoodsInfo jmOrderGoods;
            // Each product_infos element becomes one goods entry. The gift-card deposit and
            // balance fields of JuMeiOrderGoodsInfo are not read here, so they stay null.
            foreach (JToken jtGoods in jtOrder["product_infos"])
            {
                jmOrderGoods = new JuMeiOrderGoodsInfo();
                jmOrderGoods.deal_hash_id = CommonExtend.ConvertService.ConvertToString(jtGoods["deal_hash_id"]);
                jmOrderGoods.supplier_code = CommonExtend.ConvertService.ConvertToString(jtGoods["supplier_code"]);
                jmOrderGoods.upc_code = CommonExtend.ConvertService.ConvertToString(jtGoods["upc_code"]);
                jmOrderGoods.attribute = CommonExtend.ConvertService.ConvertToString(jtGoods["attribute"]);
                jmOrderGoods.deal_price = CommonExtend.ConvertService.ConvertToString(jtGoods["deal_price"]);
                jmOrderGoods.quantity = CommonExtend.ConvertService.ConvertToString(jtGoods["quantity"]);
                jmOrderGoods.sku_no = CommonExtend.ConvertService.ConvertToString(jtGoods["sku_no"]);
                jmOrderGoods.settlement_price = CommonExtend.ConvertService.ConvertToString(jtGoods["settlement_price"]);
                jmOrderGoods.deal_short_name = CommonExtend.ConvertService.ConvertToString(jtGoods["deal_short_name"]);

                jmOrder.orderGoods.Add(jmOrderGoods);
            }

            #region 订单优惠
            // Derives up to three promotion entries from the order's discount amounts, in a fixed
            // order: cash coupon, then threshold discount, then red envelope. Each amount that is
            // non-zero becomes one entry carrying the order ID and a Chinese label. For example,
            // amounts of 10, 0 and 3.5 give two entries: cash coupon 10 and red envelope 3.5.
            jmOrder.orderPromotion = new List<JuMeiOrderPromotionInfo>();
            //现金卷优惠总金额
            if (CommonExtend.ConvertService.ConvertToDecimal(jtOrder["promo_card_discount_price"]) != 0)
            {
                // The check uses the CommonExtend conversion, but the stored amount is parsed
                // again with Convert.ToDecimal from the token's text.
                jmOrder.orderPromotion.Add(new JuMeiOrderPromotionInfo
                {
                    orderid = jmOrder.order_id,
                    coupon_type = "现金卷优惠总金额",
                    coupon_price = Convert.ToDecimal(jtOrder["promo_card_discount_price"].ToString())
                });
            }
            //满减满折优惠总金额
            if (CommonExtend.ConvertService.ConvertToDecimal(jtOrder["order_discount_price"]) != 0)
            {
                // Threshold discount entry. It follows the same non-zero rule as the cash-coupon
                // entry above.
                jmOrder.orderPromotion.Add(new JuMeiOrderPromotionInfo
                {
                    orderid = jmOrder.order_id,
                    coupon_type = "满减满折优惠总金额",
                    coupon_price = Convert.ToDecimal(jtOrder["order_discount_price"].ToString())
                });
            }
            //红包抵扣金额
            if (Convert.ToDecimal(jtOrder["red_envelope_discount_price_real"].ToString()) != 0)
            {
                jmOrder.orderPromotion.Add(new JuMeiOrderPromotionInfo
                {
                    orderid = jmOrder.order_id,
                    coupon_type = "红包抵扣金额",
                    coupon_price = Convert.ToDecimal(jtOrder["red_envelope_discount_price_real"].ToString())
                });
            }
            #endregion
            return jmOrder;
        }

        /// <summary>
        /// 获取仓库
        /// </summary>
        /// <returns></returns>
        public List<WarehouseInfo> GetWarehouse()
        {
            // Unlike the order parsers, this method never reports a service error. A missing error
            // node, a non-zero error or a missing result all just return an empty list.
            List<WarehouseInfo> lstRemote = new List<WarehouseInfo>();
            string data = GetShippingSystems();
            JObject jsonResult = JsonConvert.DeserializeObject(data) as JObject;
            if (jsonResult["error"] != null)
            {
                if (CommonExtend.ConvertService.ConvertToString(jsonResult["error"]) == "0")
                {
                    if (jsonResult["result"] != null)
                    {
                        // Each result element describes one warehouse. Its ID is what GetOrderList
                        // expects as warehouseCode.
                        foreach (JToken jt in jsonResult["result"])
                        {
                            WarehouseInfo warehouse = new WarehouseInfo();
                            warehouse.shipping_system_id = CommonExtend.ConvertService.ConvertToString(jt["shipping_system_id"]);
                            warehouse.shipping_system_name = CommonExtend.ConvertService.ConvertToString(jt["shipping_system_name"]);
                            lstRemote.Add(warehouse);
                        }
                    }
                }
            }
            return lstRemote;
        }

        /// <summary>
        /// 商家可用仓列表
        /// </summary>
        /// <returns></returns>
        private string GetShippingSystems()
        {
            string method = "/User/ShippingSystems";
            // Passes null parameters, so only the client credentials are signed and no request
            // parameters are posted.
            string jsonStr = ExecuteApi(method, null);
            return jsonStr;
        }
        /// <summary>
        /// 信息查询
        /// </summary>
        /// <param name="pageIndex">商品所在页码</param>
        /// <param name="pageSize">每页显示数</param>
        /// <returns></returns>
        public string GetGoods(int pageIndex, int pageSize)
        {
            // Returns the raw JSON unparsed. Note that the page size key here is pageSize, not
            // page_size as in the order requests.
            string method = "/Product/GetPOPMallProductsDataByStatus";
            IDictionary<string, string> p = new Dictionary<string, string>();
            p.Add("page", pageIndex.ToString());
            p.Add("pageSize", pageSize.ToString());
            string jsonStr = ExecuteApi(method, p);
            return jsonStr;
        }

        /// <summary>
        /// 信息查询
        /// </summary>
        /// <param name="upc_codes">商品条形码</param>
        /// <returns></returns>
        public string GetGoods(string upc_codes)
        {
            // The barcode string is passed through exactly as given, with no splitting or
            // validation.
            string method = "/Product/GetProductsByUpccode";
            IDictionary<string, string> p = new Dictionary<string, string>();
            p.Add("upc_codes", upc_codes);
            string jsonStr = ExecuteApi(method, p);
            return jsonStr;
        }

        /// <summary>
        /// 库存同步
        /// </summary>
        public string UpdateSkuStock(string barcode, int quantity)
        {
            // Sends the available quantity as enable_num for one barcode. The raw response is
            // returned so the caller can inspect the result.
            string method = "/Stock/DealAndPopMallStockSnyc";
            Dictionary<string, string> p = new Dictionary<string, string>();
            p.Add("upc_code", barcode);
            // The quantity is sent as its plain integer text. No range check is applied, so zero
            // or negative values go to the service unchanged.
            p.Add("enable_num", quantity.ToString());
            string jsonStr = ExecuteApi(method, p);
            return jsonStr;

        }


        /// <summary>
        /// 执行API公共函数
        /// </summary>
        /// <param name="method">API方法名</param>
        /// <param name="data">这里用参数名作为Key</param>
        /// <returns></returns>
        private string ExecuteApi(string method, IDictionary<string, string> data)
        {
            // This dictionary exists only to compute the signature. It holds client_id, client_key
            // and every request parameter, and Dictionary.Add throws ArgumentException if data
            // already contains either client key.
            IDictionary<string, string> cdata = new Dictionary<string, string>();
            cdata.Add("client_id", _ksCustomerEx.RealUserId);
            cdata.Add("client_key", _ksCustomerEx.AppKey);
            if (data != null)
            {
                foreach (var v in data)
                {
                    cdata.Add(v.Key, v.Value);
                }
            }
            // The signature is computed by PostService.GetSign from the combined parameters and
            // the customer's AppSecret.
            string sign = PostService.GetSign(cdata, _ksCustomerEx.AppSecret);
            StringBuilder urlStr = new StringBuilder();
            // The query string carries only client_id, client_key and sign. The request parameters
            // travel separately as the posted data, even though the signature covers both.
            urlStr.Append(APIURL).Append(method).Append("?");
            urlStr.AppendFormat("{0}={1}&", "client_id", _ksCustomerEx.RealUserId);
            urlStr.AppendFormat("{0}={1}&", "client_key", _ksCustomerEx.AppKey);
            urlStr.AppendFormat("{0}={1}", "sign", sign);

            // Called before the post, so the call is recorded even when DoPost throws.
            Tool.CallApiSuccess(_ksCustomerEx.SellerNo, _platformName, method);
            // Posts the original request parameters, not cdata, and returns the response body
            // unchanged for the callers to parse.
            string jsonStr = PostService.DoPost(urlStr.ToString(), data, null, 1);
            return jsonStr;
        }
    }
}
