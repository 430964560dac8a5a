/*
 * Downloads orders from the Yunji platform for one shop, in two modes. Download walks the
 * requested range in 24-hour windows and queries four status codes separately in each window. For
 * each one it reads the order count, fetches pages from last to first and replaces masked receiver
 * mobiles with plaintext ones. It then converts the orders to retail order entities and saves them
 * in batches, recording a download log row that is inserted first and updated at the end.
 * DownloadRealTimeOrder walks 30-minute windows, flattens orders into order/barcode/count rows and
 * saves them page by page. Any API response whose flag and code don't match success is logged raw
 * and turned into an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Kingshop.Dal;
using System.Data;
using CommonExtend;
using Kingshop.Entity;
using Newtonsoft.Json;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api.Yunji
{
    public class OrderYunji_V3 : Kingshop.IApi.IOrder
    {
        /// <summary>
        /// Shop context; the same object is handed to the API client and the order processor, so
        /// all three work for one shop.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Client used for order lists, real-time order lists, the token request and phone
        /// decoding.
        /// </summary>
        private readonly ApiClient_V3 _apiClient;
        /// <summary>
        /// Converts platform orders to retail order entities and saves them in batches; its
        /// OrderBatchSaveAmount sets the batch threshold.
        /// </summary>
        private readonly OrderProcessYunji _orderProcess;
        /// <summary>
        /// Download inserts a row through this DAL before fetching and updates the same row in its
        /// finally block.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives one log entity per order that fails conversion in DownloadOnlineOrder.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();
        /// <summary>
        /// Stores the flattened real-time order rows built by GetRealTimeOrderList.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderProcess KS2_OrderProcessDal = new Kingshop.Dal.KS2_RetailOrderProcess();

		public OrderYunji_V3(Kingshop.Entity.KSCustomerEx ksCustomerEx)
		{
			this._ksCustomerEx = ksCustomerEx;
            this._apiClient = new ApiClient_V3(ksCustomerEx);
            this._orderProcess = new OrderProcessYunji(ksCustomerEx);
        }
		/// <summary>
		/// Returns Code 1 when every window and status downloads without error, and Code -1 with
		/// the exception message otherwise; it never throws for download failures.
		/// </summary>
		public Kingshop.Entity.ApiResult Download(DateTime timeFrom, DateTime timeTo)
		{
            // The queried range starts 25 minutes before the requested timeFrom, so it overlaps
            // the period just before it; the log entity records this widened start.
            timeFrom = timeFrom.AddMinutes(-25);
            string guid = Utils.NewGuid();
            // Split on commas, giving four status codes, each queried in its own request series
            // per window.
            string status = "40,50,60,70";
            ApiResult apiResult = new ApiResult();
            // The same guid is passed to every DownloadOnlineOrder call and from there to each
            // batch save.
            Entity.KS2_RetailOrderDownloadLog logEntity = new Entity.KS2_RetailOrderDownloadLog()
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now,
            };
            StringBuilder log = new StringBuilder();
            log.AppendLine("[" + Utils.DateTimeNowString() + "]开始下载店铺[" + this._ksCustomerEx.KSCustomer_ID + "]云集平台订单，参数：timeFrom=" + timeFrom.ToString("yyyy-MM-dd HH:mm:ss") + "，timeTo=" + timeTo.ToString("yyyy-MM-dd HH:mm:ss"));
            try
            {
                // The insert sits inside the try, so an insert failure is reported through
                // apiResult, and the finally block still runs Update.
                _dalKS2_RetailOrderDownloadLog.Insert(logEntity);
                int itemTotal;
                int total = 0;
                // Full 24-hour windows are taken while more than a day remains. For example, a
                // range of 2 days 12 hours gives two full windows here and a 12-hour tail below. A
                // range of exactly 24 hours skips the loop and is handled entirely by the tail.
                while ((timeTo - timeFrom).TotalSeconds > 24 * 60 * 60)
                {
                    foreach (var statusItem in status.Split(','))
                    {
                        // itemTotal is the number of orders received across all pages of this
                        // window and status, including ones that later fail conversion.
                        DownloadOnlineOrder(timeFrom, timeFrom.AddSeconds(24*60*60), statusItem,guid, out itemTotal);
                        total += itemTotal;
                    }
                    timeFrom = timeFrom.AddSeconds(24 * 60 * 60);
                }
                // The tail window runs only if some time is left; when timeTo equals timeFrom no
                // request is made.
                if (timeTo > timeFrom)
                {
                    foreach (var statusItem in status.Split(','))
                    {
                        DownloadOnlineOrder(timeFrom, timeTo, statusItem,guid, out itemTotal);
                        total += itemTotal;
                    }
                }
                logEntity.OrderTotal = total;
                log.AppendLine("[" + Utils.DateTimeNowString() + "]共下载" + logEntity.OrderTotal.ToString() + "个订单");
                apiResult.Code = 1;
                logEntity.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                // Any exception from any window aborts the remaining windows; orders from batches
                // saved earlier stay saved.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                logEntity.IsDownloadSucceed = false;
                log.AppendLine("[" + Utils.DateTimeNowString() + "]下载异常");
                log.AppendLine(ex.Message);
                log.AppendLine(ex.StackTrace);
            }
            finally
            {
                // This runs on both paths; Msg is only set on failure, so on success it keeps
                // whatever default ApiResult has.
                logEntity.TimeEndDownload = DateTime.Now;
                logEntity.Msg = apiResult.Msg;
                log.AppendLine();
                log.AppendLine();
                // The text log is written before the database update, so it is kept even if Update
                // throws, which would propagate out of Download.
                Log.SaveLog(log.ToString());

                _dalKS2_RetailOrderDownloadLog.Update(logEntity);
            }
            return apiResult;
		}

        /// <summary>
        /// Unlike Download, this rethrows on failure instead of returning a result code.
        /// </summary>
        public void DownloadRealTimeOrder(DateTime? startTime, DateTime? endTime)
        {
            // With no start given, the range starts at midnight today, and with no end it stops
            // now; either way the start then moves back 25 minutes.
            DateTime statrTimeValue = DateTime.Now.Date;
            if (startTime.HasValue)
            {
                statrTimeValue = startTime.Value;
            }
            statrTimeValue = statrTimeValue.AddMinutes(-25);
            DateTime endTimeValue = DateTime.Now;
            if (endTime.HasValue)
            {
                endTimeValue = endTime.Value;
            }

            StringBuilder log = new StringBuilder();
            log.AppendLine("[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]开始下载店铺[" + this._ksCustomerEx.KSCustomer_ID + "]云集实时订单");
            try
            {
                // Only the start line is saved here; the total and any error are saved as separate
                // log entries.
                CommonExtend.Log.SaveLog("云集:下载实时订单", log.ToString());
                int itemTotal;
                int total = 0;
                // Same window split as Download but with 30-minute windows; for example, 00:00 to
                // 01:10 gives 00:00–00:30 and 00:30–01:00, then a tail of 01:00–01:10.
                while ((endTimeValue - statrTimeValue).TotalSeconds > 30 * 60)
                {
                    
                    DownloadRealTimeOrder(statrTimeValue, statrTimeValue.AddSeconds(30 * 60), out itemTotal);
                    total += itemTotal;
                    
                    statrTimeValue = statrTimeValue.AddSeconds(30 * 60);
                }
                if (endTimeValue > statrTimeValue)
                {
                    DownloadRealTimeOrder(statrTimeValue, endTimeValue, out itemTotal);
                    total += itemTotal;
                }
                CommonExtend.Log.SaveLog("云集:下载实时订单", "成功下载实时订单数：" + total.ToString());
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("云集:下载实时订单出错(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", "下载异常:" + ex.ToString());
                // The exception is logged with its full text and then rethrown to the caller.
                throw ex;
            }
        }
        /// <summary>
        /// Reads the count, then fetches pages from the last one down to page 1, saving each
        /// non-empty page right away. total counts goods rows, not orders, since one order can add
        /// several rows. It returns true on every path that does not throw.
        /// </summary>
        private bool DownloadRealTimeOrder(DateTime startTime, DateTime endTime, out int total)
        {
            total = 0;
            var totalAll = GetRealTimeOrderTotal(startTime, endTime);
            int pageTotal;
            const int pageSize = 50;
            // Ceiling division: 120 orders give 120 / 50 = 2 with remainder 20, so 3 pages,
            // fetched as 3, 2, 1. 0 orders give 0 pages and no list requests.
            pageTotal = totalAll % pageSize == 0 ? totalAll / pageSize : totalAll / pageSize + 1;
            while (pageTotal > 0)
            {
                var dtOrder = GetRealTimeOrderList(startTime, endTime, pageTotal, pageSize);
                total += dtOrder.Rows.Count;
                //订单入库
                if (dtOrder.Rows.Count > 0)
                {
                    KS2_OrderProcessDal.SaveKS2_YunjiOrderOccupy(dtOrder);
                }
                pageTotal--;
            }

            return true;
        }
        /// <summary>
        /// Requests page 1 with page size 1 only to read data.total; a non-success response is
        /// logged and thrown.
        /// </summary>
        private int GetRealTimeOrderTotal(DateTime startTime, DateTime endTime)
        {
            int total = 0;

            var apiResult = _apiClient.GetRealTimeOrderList(startTime, endTime, 1, 1);
            var jsonResult = (JsonConvert.DeserializeObject(apiResult)) as JObject;
            if (ConvertService.ConvertToString(jsonResult["flag"]) == "success" && ConvertService.ConvertToString(jsonResult["code"]) == "000")
            {
                total = ConvertService.ConvertToInt(jsonResult["data"]["total"]);
            }
            else
            {
                Log.SaveLog("OrderYunji_V3.GetRealTimeOrderTotal", apiResult);
                throw new Exception(ConvertService.ConvertToString(jsonResult["message"]) + " " + ConvertService.ConvertToString(jsonResult["sub_message"]));
            }

            return total;
        }
        /// <summary>
        /// Builds one row per goods line of each order on the page, skipping orders whose status is
        /// "60".
        /// </summary>
        private DataTable GetRealTimeOrderList(DateTime startTime, DateTime endTime, int pageIndex, int pageSize)
        {
            //store data
            System.Data.DataTable dt = new System.Data.DataTable();
            dt.Columns.Add("order_id", typeof(string));
            dt.Columns.Add("bar_code", typeof(string));
            dt.Columns.Add("count", typeof(int));
            dt.Columns.Add("ksCustomer_ID", typeof(string));//店铺简称

            var apiResult = _apiClient.GetRealTimeOrderList(startTime, endTime, pageIndex, pageSize);
            List<YunjiOrderInfo> results = new List<YunjiOrderInfo>();

            var jsonResult = (JsonConvert.DeserializeObject(apiResult)) as JObject;
            if (ConvertService.ConvertToString(jsonResult["flag"]) == "success" && ConvertService.ConvertToString(jsonResult["code"]) == "000")
            {
                var orders = jsonResult["data"]["lists"];
                foreach (var order in orders)
                {
                    // Orders with status "60" add nothing to the table; all other statuses add one
                    // row per entry of their "orders" array.
                    if (ConvertService.ConvertToString(order["status"]) == "60")
                    {
                    }
                    else
                    {
                        foreach (var goods in order["orders"])
                        {
                            DataRow r;
                            r = dt.NewRow();
                            r["order_id"] = ConvertService.ConvertToString(order["order_id"]);
                            r["bar_code"] = ConvertService.ConvertToString(goods["bar_code"]);
                            r["count"] = ConvertService.ConvertToString(goods["count"]);
                            // Every row carries this shop's ID, so the saved rows can be told
                            // apart by shop.
                            r["ksCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                            dt.Rows.Add(r);
                        }
                    }
                }
                
                return dt;
            }
            else
            {
                Log.SaveLog("OrderYunji_V3.GetRealTimeOrderList", apiResult);
                throw new Exception(ConvertService.ConvertToString(jsonResult["message"]) + " " + ConvertService.ConvertToString(jsonResult["sub_message"]));
            }
        }

        /// <summary>
        /// Reads the count, gets a token, then walks pages from last to first. It converts each
        /// order, saves whenever the buffer reaches the batch size, and saves the remainder at the
        /// end. total is the number of orders received.
        /// </summary>
        private bool DownloadOnlineOrder(DateTime startTime, DateTime endTime, string status,string guid, out int total)
        {
            total = 0;
            var retailOrders = new List<KS2_RetailOrderInfo>();
            var totalAll = GetOrderTotal(startTime, endTime, status);

            int pageTotal;
            const int pageSize = 50;
            // Same ceiling division as the real-time path, with 50 orders per page.
            pageTotal = totalAll % pageSize == 0 ? totalAll / pageSize : totalAll / pageSize + 1;
            List<YunjiOrderInfo> orderList;
            string token = "";
            // A fresh token is requested for every window and status pair. Success here is code
            // "0", unlike the "000" checked on list responses. Any other code throws before any
            // page is fetched.
            string tokenBack = _apiClient.GetToken();
            JObject jOTokenResult = JsonConvert.DeserializeObject(tokenBack) as JObject;
            if (ConvertService.ConvertToString(jOTokenResult["code"])=="0")
            {
                token = ConvertService.ConvertToString(jOTokenResult["data"]["token"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(jOTokenResult["msg"]));
            }
            while (pageTotal > 0)
            {
                // The token is used only inside GetOrderList to decode masked mobiles.
                orderList = GetOrderList(startTime, endTime, status, pageTotal, pageSize, token);
                total += orderList.Count;
                foreach (var orderInfo in orderList)
                {
                    try
                    {
                        var retailOrder = _orderProcess.TransToEntity(orderInfo);
                        retailOrders.Add(retailOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string eorderID = ConvertService.ConvertToString(orderInfo.order_id);
                        var entity = new Entity.KS2_EOrderDownloadLog
                        {
                            EOrderID = eorderID,
                            KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        // The failed order is logged and skipped, so one bad order does not stop
                        // the rest of the page.
                        _dalKS2_RetailOrderStatusLog.InsertAsync(entity);
                        CommonExtend.Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eorderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                        continue;
                    }
                }

                // Once the buffer reaches the batch size it is saved; it is passed by ref so the
                // processor can clear or replace the list.
                if(retailOrders.Count >= this._orderProcess.OrderBatchSaveAmount)
                {
                    this._orderProcess.SaveAndClearRetailOrder(ref retailOrders, guid);
                }
                pageTotal--;

                
            }
            // Saves whatever is left after the last page; this call is made even when the buffer
            // is empty.
            this._orderProcess.SaveAndClearRetailOrder(ref retailOrders, guid);
            return true;
        }
        /// <summary>
        /// Same count request as GetRealTimeOrderTotal but against the status-filtered order list.
        /// </summary>
        private int GetOrderTotal(DateTime startTime, DateTime endTime, string status)
        {
            int total = 0;

            var apiResult = _apiClient.GetOrderList(startTime, endTime, status, 1, 1);
            var jsonResult = (JsonConvert.DeserializeObject(apiResult)) as JObject;
            if (ConvertService.ConvertToString(jsonResult["flag"]) == "success" && ConvertService.ConvertToString(jsonResult["code"]) == "000")
            {
                total = ConvertService.ConvertToInt(jsonResult["data"]["total"]);
            }
            else
            {
                Log.SaveLog("OrderYunji_V3.GetOrderTotal", apiResult);
                throw new Exception(ConvertService.ConvertToString(jsonResult["message"]) + " " + ConvertService.ConvertToString(jsonResult["sub_message"]));
            }

            return total;
        }
        /// <summary>
        /// Maps each order on the page, then collects the mobiles that start with "YUNJI_" and
        /// decodes them in one request. The plaintext goes to receiver_mobileMingwen, and
        /// receiver_mobile keeps its masked value.
        /// </summary>
        private List<YunjiOrderInfo> GetOrderList(DateTime startTime, DateTime endTime, string status, int pageIndex, int pageSize,string token)
        {
            var apiResult = _apiClient.GetOrderList(startTime, endTime, status, pageIndex, pageSize);
            List<YunjiOrderInfo> results = new List<YunjiOrderInfo>();
            var jsonResult = (JsonConvert.DeserializeObject(apiResult)) as JObject;
            if (ConvertService.ConvertToString(jsonResult["flag"]) == "success" && ConvertService.ConvertToString(jsonResult["code"]) == "000")
            {
                var jTOrder = jsonResult["data"]["lists"];
                foreach (var jtOrder in jTOrder)
                {
                    results.Add(MapAsOrder(jtOrder));
                }
                //解密手机号
                List<string> orderNOs = new List<string>();
                foreach (YunjiOrderInfo OrderInfo in results)
                {
                    // For example, a masked value "YUNJI_123" adds "123" to the list sent for
                    // decoding.
                    if (!string.IsNullOrEmpty(OrderInfo.receiver_mobile) && OrderInfo.receiver_mobile.StartsWith("YUNJI_"))
                    {
                        orderNOs.Add(OrderInfo.receiver_mobile.Replace("YUNJI_", ""));                        
                    }
                }
                if (orderNOs.Count > 0)
                {
                    // The body is a JSON object with one "orderNo" array holding all stripped
                    // values from this page.
                    string jsonDecodePhoneBack = _apiClient.GetDecodePhoneList(token,JsonConvert.SerializeObject(new {orderNo=orderNOs}));
                    var jsonDecodePhone = (JsonConvert.DeserializeObject(jsonDecodePhoneBack)) as JObject;
                    // The decode call signals success with "yunji-001"; any other code throws, so
                    // the whole page and the download fail.
                    if (ConvertService.ConvertToString(jsonDecodePhone["code"]) == "yunji-001")
                    {
                        var jtDecodePhones = jsonDecodePhone["data"];
                        foreach (var jtOrder in jtDecodePhones)
                        {
                            // Each decoded entry goes to the first order whose masked mobile
                            // contains the returned orderNo.
                            var orderInfo = results.FirstOrDefault(i => i.receiver_mobile.Contains(ConvertService.ConvertToString(jtOrder["orderNo"])));
                            if (orderInfo != null)
                                orderInfo.receiver_mobileMingwen = ConvertService.ConvertToString(jtOrder["mobile"]);
                        }
                    }
                    else
                    {
                        throw new Exception(ConvertService.ConvertToString(jsonDecodePhone["msg"]));
                    }
                }
                return results;
            }
            else
            {
                Log.SaveLog("OrderYunji_V3.GetOrderList", apiResult);
                throw new Exception(ConvertService.ConvertToString(jsonResult["message"]) + " " + ConvertService.ConvertToString(jsonResult["sub_message"]));
            }
        }
        /// <summary>
        /// Copies order fields and the nested "orders" array into YunjiOrderInfo and
        /// YunjiGoodsInfo. Prices used in sums are converted to decimal and counts to int, while
        /// most other fields stay strings.
        /// </summary>
        private YunjiOrderInfo MapAsOrder(JToken jtOrder)
        {
            YunjiOrderInfo order = new YunjiOrderInfo();
            order.goodsList = new List<YunjiGoodsInfo>();
            order.shop_name = ConvertService.ConvertToString(jtOrder["shop_name"]);
            order.order_id = ConvertService.ConvertToString(jtOrder["order_id"]);
            order.receiver_name = ConvertService.ConvertToString(jtOrder["receiver_name"]);
            order.receiver_province = ConvertService.ConvertToString(jtOrder["receiver_province"]);
            order.receiver_city =ConvertService.ConvertToString(jtOrder["receiver_city"]);
            order.receiver_area = ConvertService.ConvertToString(jtOrder["receiver_area"]);
            order.receiver_street = ConvertService.ConvertToString(jtOrder["receiver_street"]);
            // Street and address are joined with no separator; for example, "Main St" and "No.5"
            // become "Main StNo.5".
            order.receiver_address = ConvertService.ConvertToString(jtOrder["receiver_street"])+ConvertService.ConvertToString(jtOrder["receiver_address"]);
            order.receiver_mobile = ConvertService.ConvertToString(jtOrder["receiver_mobile"]);
            order.total_price = ConvertService.ConvertToDecimal(jtOrder["total_price"]);
            order.item_price = ConvertService.ConvertToString(jtOrder["item_price"]);
            order.pay_money = ConvertService.ConvertToString(jtOrder["pay_money"]);
            order.received_price = ConvertService.ConvertToString(jtOrder["received_price"]);
            order.coupon = ConvertService.ConvertToString(jtOrder["coupon"]);
            order.yunji_coupon = ConvertService.ConvertToString(jtOrder["yunji_coupon"]);
            order.shop_coupon = ConvertService.ConvertToString(jtOrder["shop_coupon"]);
            order.merge_price = ConvertService.ConvertToString(jtOrder["merge_price"]);
            order.meet_subtract = ConvertService.ConvertToString(jtOrder["meet_subtract"]);
            order.subtract = ConvertService.ConvertToString(jtOrder["subtract"]);
            order.yunji_currency = ConvertService.ConvertToString(jtOrder["yunji_currency"]);
            order.logistic_price = ConvertService.ConvertToDecimal(jtOrder["logistic_price"]);
            order.tax_price = ConvertService.ConvertToString(jtOrder["tax_price"]);
            order.correct_price = ConvertService.ConvertToString(jtOrder["correct_price"]);
            order.status = ConvertService.ConvertToString(jtOrder["status"]);
            order.order_time = ConvertService.ConvertToString(jtOrder["order_time"]);
            order.pay_time = ConvertService.ConvertToString(jtOrder["pay_time"]);
            order.create_time = ConvertService.ConvertToString(jtOrder["create_time"]);
            order.modify_time = ConvertService.ConvertToString(jtOrder["modify_time"]);
            order.delivery_time = ConvertService.ConvertToString(jtOrder["delivery_time"]);
            order.receipt_time = ConvertService.ConvertToString(jtOrder["receipt_time"]);
            order.buyer_message = ConvertService.ConvertToString(jtOrder["buyer_message"]);
            // Each entry of the order's "orders" array becomes one goods item.
            foreach (var item in jtOrder["orders"])
            {
                YunjiGoodsInfo goods = new YunjiGoodsInfo();
                goods.modify_time = ConvertService.ConvertToString(item["modify_time"]);
                goods.create_time = ConvertService.ConvertToString(item["create_time"]);
                goods.trade_order_detail_id = ConvertService.ConvertToString(item["trade_order_detail_id"]);
                goods.status = ConvertService.ConvertToString(item["status"]);
                goods.refund_status = ConvertService.ConvertToString(item["refund_status"]);
                goods.item_id = ConvertService.ConvertToString(item["item_id"]);
                goods.spu_code = ConvertService.ConvertToString(item["spu_code"]);
                goods.item_name = ConvertService.ConvertToString(item["item_name"]);
                goods.vsku_no = ConvertService.ConvertToString(item["vsku_no"]);
                goods.bar_code = ConvertService.ConvertToString(item["bar_code"]);
                goods.item_price = ConvertService.ConvertToDecimal(item["item_price"]);
                goods.count = ConvertService.ConvertToInt(item["count"]);
                goods.area_code = ConvertService.ConvertToString(item["area_code"]);
                goods.total_price = ConvertService.ConvertToDecimal(item["total_price"]);
                goods.pay_money = ConvertService.ConvertToString(item["pay_money"]);
                goods.received_price = ConvertService.ConvertToString(item["received_price"]);
                goods.coupon = ConvertService.ConvertToString(item["coupon"]);
                goods.yunji_coupon = ConvertService.ConvertToString(item["yunji_coupon"]);
                goods.shop_coupon = ConvertService.ConvertToString(item["shop_coupon"]);
                goods.merge_price = ConvertService.ConvertToString(item["merge_price"]);
                goods.meet_subtract = ConvertService.ConvertToString(item["meet_subtract"]);
                goods.subtract = ConvertService.ConvertToString(item["subtract"]);
                goods.yunji_currency = ConvertService.ConvertToString(item["yunji_currency"]);
                goods.logistic_price = ConvertService.ConvertToDecimal(item["logistic_price"]);
                goods.tax_price = ConvertService.ConvertToString(item["tax_pricee"]);
                goods.correct_price = ConvertService.ConvertToString(item["correct_price"]);
                order.goodsList.Add(goods);
            }
            return order;
        }
        #region IOrder 成员

        /// <summary>
        /// Downloading by a list of order IDs throws NotImplementedException for this platform.
        /// </summary>
        public Kingshop.Entity.ApiResult Download(List<string> eOrderIDList)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns success without making any request.
        /// </summary>
        public Kingshop.Entity.ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            Kingshop.Entity.ApiResult apiResult = new Kingshop.Entity.ApiResult();
            apiResult.Code = 1;
            return apiResult;
        }

        #endregion
    }
}
