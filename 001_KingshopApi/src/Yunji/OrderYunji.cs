/*
 * Pulls Yunji orders for one store through ApiClient and stores them. Download splits the
 * requested span into one-day windows. For each window and each of four status codes,
 * DownloadOnlineOrder counts matching orders and fetches them page by page through GetOrderList,
 * which also asks for plaintext phone numbers. The orders are converted by OrderProcessYunji and
 * saved in batches under the run's guid, while a KS2_RetailOrderDownloadLog row records start,
 * end, count and success. DownloadRealTimeOrder works over half-hour windows instead, skipping
 * status 60 and flattening item lines into a DataTable saved through KS2_RetailOrderProcess. Every
 * API reply is checked for its success fields; any other reply becomes an exception carrying the
 * platform's message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using CommonExtend;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ConvertService = Torvoza.Core.ConvertService;

namespace Kingshop.Api.Yunji
{
    public class OrderYunji : IOrder
    {
        /// <summary>
        /// Supplies the KSCustomer_ID written into every log row and every real-time DataTable row.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly OrderProcessYunji _orderProcess;
        /// <summary>
        /// Holds one row per Download run, inserted before any request and updated in the finally
        /// block.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives one row per order whose conversion throws ExceptionHelper inside
        /// DownloadOnlineOrder.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();

        /// <summary>
        /// 订单处理处理
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderProcess KS2_OrderProcessDal = new Kingshop.Dal.KS2_RetailOrderProcess();
        public OrderYunji(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;
            // ApiClient and OrderProcessYunji are built from the same KSCustomerEx, so requests
            // and converted entities refer to one store.
            this._apiClient = new ApiClient(ksCustomerEx);
            this._orderProcess = new OrderProcessYunji(ksCustomerEx);
        }

        /// <summary>
        /// 下载订单，最长一天
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            //把开始时间提前一点，以保证有遗漏的
            timeFrom = timeFrom.AddMinutes(-25);

            // The guid keys this run's download-log row and is passed to every
            // SaveAndClearRetailOrder call, so saved batches can be traced to the run.
            string guid = Utils.NewGuid();
            // Each time window is queried once per code. A window therefore costs four count
            // requests plus their page requests.
            string[] status = "40,50,60,70".Split(',');
            var result = new ApiResult();

            // The log row records the widened timeFrom, so the stored range includes the 25-minute
            // overlap.
            var log = new Kingshop.Entity.KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };

            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]云集平台订单，参数：timeFrom={2}，timeTo={3}",
                Utils.DateTimeNowString(),
                this._ksCustomerEx.KSCustomer_ID,
                timeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // The row is inserted before downloading, so it exists even if a request throws;
                // the finally block fills in end time and outcome.
                this._dalKS2_RetailOrderDownloadLog.Insert(log);

                int orderTotal;
                var total = 0;

                // Steps through 86400-second (one-day) windows. Example: from day 1 00:00 to day 3
                // 06:00 (54 hours), the loop fetches day 1 and day 2, leaving 6 hours for the tail
                // block below. A span of exactly one day skips the loop and is fetched whole
                // below.
                while ((timeTo - timeFrom).TotalSeconds > 86400)
                {
                    foreach (var eachStatus in status)
                    {
                        this.DownloadOnlineOrder(timeFrom, timeFrom.AddSeconds(86400), eachStatus, guid, out orderTotal);
                        total += orderTotal;
                    }

                    timeFrom = timeFrom.AddSeconds(86400);
                }

                // The tail is skipped when the loop ended exactly on timeTo. It is also skipped
                // when timeTo was not after timeFrom from the start; that case still reports
                // success with 0 orders.
                if (timeTo > timeFrom)
                {
                    foreach (var eachStatus in status)
                    {
                        this.DownloadOnlineOrder(timeFrom, timeTo, eachStatus, guid, out orderTotal);
                        total += orderTotal;
                    }
                }
                // The sum includes orders that later failed conversion, because
                // DownloadOnlineOrder counts each page before converting it.
                log.OrderTotal = total;
                sbLog.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), log.OrderTotal.ToString()));

                // Code 1 is reached only when every window and status finished without an
                // exception escaping.
                result.Code = 1;
                log.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                // Any exception reaching here, including API failure messages, is returned as Code
                // -1 with its message instead of rethrown. Batches already passed to
                // SaveAndClearRetailOrder are not undone here.
                result.Code = -1;
                result.Msg = ex.Message;
                log.IsDownloadSucceed = false;

                sbLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);

            }
            finally
            {
                // Runs on both paths. Only the catch sets result.Msg, so the log's Msg carries the
                // exception text on failure.
                log.TimeEndDownload = DateTime.Now;
                log.Msg = result.Msg;

                sbLog.AppendLine();
                sbLog.AppendLine();
                Log.SaveLog(sbLog.ToString());
                this._dalKS2_RetailOrderDownloadLog.Update(log);
            }

            return result;
        }

        /// <summary>
        /// 下载实时订单
        /// 实时订单为购买后未支付的订单
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        public void DownloadRealTimeOrder(DateTime? startTime, DateTime? endTime)
        {
            // With no arguments, the span runs from today's midnight to now. The 25-minute backoff
            // below applies to a supplied start as well.
            DateTime dtStart = DateTime.Now.Date;
            if (startTime.HasValue)
                dtStart = startTime.Value;
            dtStart = dtStart.AddMinutes(-25);

            DateTime dtEnd = DateTime.Now;
            if (endTime.HasValue)
                dtEnd = endTime.Value;

            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(String.Format("[{0}]开始下载店铺[{1}]云集实时订单",
                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                   this._ksCustomerEx.KSCustomer_ID));
            try
            {
                // The start line is written before any request, so a failed run still leaves it.
                Log.SaveLog("云集:下载实时订单", sbLog.ToString());

                int total;
                int downloadTotal = 0;

                // Steps through 1800-second windows. Example: 23:35 to 01:10 (95 minutes) fetches
                // 23:35–00:05, 00:05–00:35 and 00:35–01:05, then the tail 01:05–01:10 below.
                while ((dtEnd - dtStart).TotalSeconds > 1800)
                {
                    this.DownloadRealTimeOrder(dtStart, dtStart.AddSeconds(1800), out total);
                    downloadTotal += total;

                    dtStart = dtStart.AddSeconds(1800);
                }

                if (dtEnd > dtStart)
                {
                    this.DownloadRealTimeOrder(dtStart, dtEnd, out total);
                    downloadTotal += total;
                }

                Log.SaveLog("云集:下载实时订单", "成功下载实时订单数：" + downloadTotal.ToString());
            }
            catch (Exception ex)
            {
                Log.SaveLog("云集:下载实时订单出错(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", "下载异常:" + ex.ToString());
                // Logs and rethrows so the caller sees the failure. Unlike Download, this path
                // writes no download-log row and returns no ApiResult.
                throw ex;
            }
        }

        /// <summary>
        /// total counts DataTable rows, one per item line of each kept order. It therefore exceeds
        /// the order count when orders have several items, and excludes skipped status-60 orders.
        /// Failures arrive as exceptions, so the return value is always true.
        /// </summary>
        private bool DownloadRealTimeOrder(DateTime startTime, DateTime endTime, out int total)
        {

            total = 0;

            int totalPage;
            int pageSize = 50;
            int rpMax = this.GetRealTimeOrderTotal(startTime, endTime);
            // Ceiling division of the count by the page size: 120 orders give 3 pages, 100 give 2,
            // and 0 gives 0, which means no list request is made.
            totalPage = rpMax % pageSize == 0 ? rpMax / pageSize : rpMax / pageSize + 1;


            // Pages are fetched from the last down to the first; totalPage doubles as the page
            // index sent to the API.
            while (totalPage > 0)
            {
                DataTable currResult = GetRealTimeOrderList(startTime, endTime, totalPage, pageSize);

                total = total + currResult.Rows.Count;

                // A page whose orders were all skipped yields no rows, and then no save call is
                // made.
                if (currResult.Rows.Count > 0)
                {
                    //现在实时单与正式单的结构是一致的，都是存入KS2_YunjiOrder表
                    this.KS2_OrderProcessDal.SaveKS2_YunjiOrderOccupy(currResult);
                }
                totalPage--;
            }

            return true;
        }

        /// <summary>
        /// 得到实时订单总数
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        private int GetRealTimeOrderTotal(DateTime startTime, DateTime endTime)
        {
            int posttotal = 0;
            // Requests page 1 with a page size of 1 only to read the reply's total field; the
            // single order returned is ignored.
            var strJson = this._apiClient.GetRealTimeOrderList(startTime, endTime, 1, 1);
            var resultToken = JsonConvert.DeserializeObject(strJson) as JObject;
            // Success needs flag "success" and code "000" together. Anything else throws with the
            // reply's message and aborts the whole real-time run.
            if ((ConvertService.ConvertToString(resultToken["flag"]) == "success") && (ConvertService.ConvertToString(resultToken["code"]) == "000"))
            {
                posttotal = ConvertService.ConvertToInt(resultToken["total"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(resultToken["message"]));
            }
            return posttotal;
        }

        /// <summary>
        /// 得到实时订单订单列表
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="pageIndex">页序号</param>
        /// <param name="pageSize">页大小</param>
        /// <returns></returns>
        private DataTable GetRealTimeOrderList(DateTime startTime, DateTime endTime, int pageIndex, int pageSize)
        {
            // One row per item line, carrying the order id, bar code, count and store id that
            // SaveKS2_YunjiOrderOccupy receives.
            DataTable dtResult = new DataTable();
            dtResult.Columns.Add("order_id", typeof(string));
            dtResult.Columns.Add("bar_code", typeof(string));
            dtResult.Columns.Add("count", typeof(int));
            dtResult.Columns.Add("ksCustomer_ID", typeof(string));

            var strJson = this._apiClient.GetRealTimeOrderList(startTime, endTime, pageIndex, pageSize);

            List<YunjiOrderInfo> lstOrder = new List<YunjiOrderInfo>();
            var resultToken = JsonConvert.DeserializeObject(strJson) as JObject;
            if ((ConvertService.ConvertToString(resultToken["flag"]) == "success") && (ConvertService.ConvertToString(resultToken["code"]) == "000"))
            {
                var lists = resultToken["lists"];
                foreach (var jtOrder in lists)
                {
                    if (ConvertService.ConvertToString(jtOrder["status"]) == "60")
                        continue;//忽略已付款的订单(付款的订单属于正式单)

                    //实时单的订单详情比较奇怪，其变量时写在下面的“orders”节点下的“item”节点，先把order_id放进去再说，以便生成与正式单结构相同的数据
                    var strOrderID = ConvertService.ConvertToString(jtOrder["order_id"]);
                    // An order with an empty "orders" array adds no rows.
                    foreach (var jtItem in jtOrder["orders"])
                    {
                        DataRow dr = dtResult.NewRow();
                        dr["order_id"] = strOrderID;
                        dr["bar_code"] = ConvertService.ConvertToString(jtItem["bar_code"]);
                        dr["count"] = ConvertService.ConvertToString(jtItem["count"]);
                        // The store id comes from this instance, not from the reply.
                        dr["ksCustomer_ID"] = this._ksCustomerEx.KSCustomer_ID;//ksCustomer_ID
                        dtResult.Rows.Add(dr);
                    }
                }
                return dtResult;
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(resultToken["message"]));
            }
        }
        #region 下载订单

        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="startTime">起始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <param name="status">交易状态</param>
        /// <param name="total"></param>
        /// <returns></returns>
        private bool DownloadOnlineOrder(DateTime startTime, DateTime endTime, string status, string guid, out int total)
        {
            total = 0;

            List<KS2_RetailOrderInfo> orders = new List<KS2_RetailOrderInfo>();
            int totalpage;
            int pagesize = 50;
            int rpMax;
            // The count uses the same window and status as the page requests, so the page count
            // matches what GetOrderList will page through.
            rpMax = this.GetOrderTotal(startTime, endTime, status);
            totalpage = rpMax % pagesize == 0 ? rpMax / pagesize : rpMax / pagesize + 1;

            string token = "";
            // A token is fetched once per call, so once per window and status, before any page is
            // read. Reply code "0" means success; anything else throws with the reply's msg. The
            // token is used only for phone decoding in GetOrderList.
            var strToken = this._apiClient.GetToken();
            var tokenResult = JsonConvert.DeserializeObject(strToken) as JObject;
            if (ConvertService.ConvertToString(tokenResult["code"]) == "0")
            {
                token = ConvertService.ConvertToString(tokenResult["data"]["token"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(tokenResult["msg"]));
            }

            // Pages are read from the last down to the first; totalpage is the page index sent to
            // the API.
            while (totalpage > 0)
            {
                var lstOrder = GetOrderList(startTime, endTime, status, totalpage, pagesize, token);
                // Counted before conversion, so orders that fail conversion still add to total.
                total = total + lstOrder.Count;
                foreach (var order in lstOrder)
                {
                    // Only ExceptionHelper is caught: that order is skipped and recorded in the
                    // status log and the text log. Any other exception leaves this method and ends
                    // the whole Download run.
                    try
                    {
                        var retailOrderInfo = _orderProcess.TransToEntity(order);
                        orders.Add(retailOrderInfo);
                    }
                    catch (ExceptionHelper eh)
                    {
                        string eorderid = ConvertService.ConvertToString(order.order_id);
                        //加入日志
                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog();
                        log.EOrderID = eorderid;
                        log.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;
                        log.CreatedTime = DateTime.Now;
                        log.Msg = eh.Message;
                        this._dalKS2_RetailOrderStatusLog.InsertAsync(log);
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eorderid, eh.Message, ConvertService.ConvertToString(eh.errorCode)));
                        continue;
                    }
                }
                // The batch size is checked once per page, so a batch can exceed
                // OrderBatchSaveAmount by up to a page. Example: with a threshold of 120 and
                // 50-order pages, the hand-off happens after the third page, at 150 orders.
                if (orders.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref orders, guid);
                }
                totalpage--;
            }

            // Hands over whatever remains after the last page. This call also runs when no orders
            // were converted, passing an empty list.
            _orderProcess.SaveAndClearRetailOrder(ref orders, guid);
            return true;
        }

        /// <summary>
        /// 得到订单总数
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        private int GetOrderTotal(DateTime startTime, DateTime endTime, string status)
        {

            int posttotal = 0;
            // Like GetRealTimeOrderTotal, this reads only the total field, but for one status
            // code.
            var strJson = this._apiClient.GetOrderList(startTime, endTime, status, 1, 1);
            var resultToken = JsonConvert.DeserializeObject(strJson) as JObject;
            if ((ConvertService.ConvertToString(resultToken["flag"]) == "success") && (ConvertService.ConvertToString(resultToken["code"]) == "000"))
            {
                posttotal = ConvertService.ConvertToInt(resultToken["total"]);
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(resultToken["message"]));
            }
            return posttotal;
        }


        /// <summary>
        /// 取订单列表
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="pageIndex">页序号</param>
        /// <param name="pageSize">页大小</param>
        /// <returns></returns>
        private List<YunjiOrderInfo> GetOrderList(DateTime startTime, DateTime endTime, string status, int pageIndex, int pageSize,string token)
        {
            // The token is not sent with this request; it is only passed to the phone-decoding
            // call below.
            var strJson = this._apiClient.GetOrderList(startTime, endTime, status, pageIndex, pageSize);

            List<YunjiOrderInfo> lstOrder = new List<YunjiOrderInfo>();
            var resultToken = JsonConvert.DeserializeObject(strJson) as JObject;
            if ((ConvertService.ConvertToString(resultToken["flag"]) == "success") && (ConvertService.ConvertToString(resultToken["code"]) == "000"))
            {
                var lists = resultToken["lists"];
                foreach (var jtOrder in lists)
                {
                    lstOrder.Add(this.MapAsOrder(jtOrder));
                }

                //获取订单的手机明文
                List<string> lstOrderEncode = new List<string>();
                // Only mobiles starting with "YUNJI_" are sent, with that prefix removed, e.g.
                // "YUNJI_abc" sends "abc". Orders with other mobiles get no plaintext value.
                foreach (var order in lstOrder)
                {
                    if (!string.IsNullOrEmpty(order.receiver_mobile) && order.receiver_mobile.StartsWith("YUNJI_"))
                        lstOrderEncode.Add(order.receiver_mobile.Replace("YUNJI_",""));
                }

                // No decoding request is made for a page with no prefixed mobiles.
                if (lstOrderEncode.Count > 0)
                {
                    // The request body is a JSON object holding one orderEncodes array for the
                    // whole page.
                    string strphone = this._apiClient.GetDecodePhoneList(token, JsonConvert.SerializeObject(new 
                    { 
                        orderEncodes = lstOrderEncode 
                    }));

                    var resultPhoneToken = JsonConvert.DeserializeObject(strphone) as JObject;
                    // Success code "yunji-001" is required; otherwise the whole page fails with
                    // the reply's msg, which ends the run.
                    if ((ConvertService.ConvertToString(resultPhoneToken["code"]) == "yunji-001"))
                    {
                        var jtOrderPhones = resultPhoneToken["data"];
                        foreach (var jtOrder in jtOrderPhones)
                        {
                            // Each returned entry goes to the first order whose receiver_mobile
                            // contains its orderNo, so matching is against the encoded mobile
                            // string, not order_id. Entries with no match are ignored.
                            YunjiOrderInfo order = lstOrder.FirstOrDefault(i => i.receiver_mobile.Contains(ConvertService.ConvertToString(jtOrder["orderNo"])));
                            if (order != null)
                            {
                                order.receiver_mobileMingwen = ConvertService.ConvertToString(jtOrder["mobile"]);
                            }
                        }

                    }
                    else
                    {
                        throw new Exception(ConvertService.ConvertToString(resultPhoneToken["msg"]));
                    }
                }
                return lstOrder;
            }
            else
            {
                throw new Exception(ConvertService.ConvertToString(resultToken["message"]));
            }
        }

        /// <summary>
        /// 转换为订单实体
        /// </summary>
        /// <param name="jtOrder"></param>
        /// <returns></returns>
        private YunjiOrderInfo MapAsOrder(JToken jtOrder)
        {
            // goodsList is created before the loop, so it is an empty list rather than null when
            // "orders" has no elements.
            YunjiOrderInfo orderInfo = new YunjiOrderInfo();
            orderInfo.goodsList = new List<YunjiGoodsInfo>();
            orderInfo.shop_name = ConvertService.ConvertToString(jtOrder["shop_name"]);
            orderInfo.order_id = ConvertService.ConvertToString(jtOrder["order_id"]);
            orderInfo.receiver_name = ConvertService.ConvertToString(jtOrder["receiver_name"]);
            orderInfo.receiver_province = ConvertService.ConvertToString(jtOrder["receiver_province"]);
            orderInfo.receiver_city = ConvertService.ConvertToString(jtOrder["receiver_city"]);
            orderInfo.receiver_area = ConvertService.ConvertToString(jtOrder["receiver_area"]);
            orderInfo.receiver_street = ConvertService.ConvertToString(jtOrder["receiver_street"]);
            // Street and address are joined with no separator, e.g. "A Road" and "No. 5" give "A
            // RoadNo. 5"; receiver_street is also kept on its own.
            orderInfo.receiver_address = ConvertService.ConvertToString(jtOrder["receiver_street"]) + ConvertService.ConvertToString(jtOrder["receiver_address"]);
            orderInfo.receiver_mobile = ConvertService.ConvertToString(jtOrder["receiver_mobile"]);
            // Among the order-level money fields only total_price and logistic_price are parsed as
            // decimals, since those feed PostFee and PaymentAmount; the rest stay strings.
            orderInfo.total_price = ConvertService.ConvertToDecimal(jtOrder["total_price"]);
            orderInfo.item_price = ConvertService.ConvertToString(jtOrder["item_price"]);
            orderInfo.pay_money = ConvertService.ConvertToString(jtOrder["pay_money"]);
            orderInfo.received_price = ConvertService.ConvertToString(jtOrder["received_price"]);
            orderInfo.coupon = ConvertService.ConvertToString(jtOrder["coupon"]);
            orderInfo.yunji_coupon = ConvertService.ConvertToString(jtOrder["yunji_coupon"]);
            orderInfo.shop_coupon = ConvertService.ConvertToString(jtOrder["shop_coupon"]);
            orderInfo.merge_price = ConvertService.ConvertToString(jtOrder["merge_price"]);
            orderInfo.meet_subtract = ConvertService.ConvertToString(jtOrder["meet_subtract"]);
            orderInfo.subtract = ConvertService.ConvertToString(jtOrder["subtract"]);
            orderInfo.yunji_currency = ConvertService.ConvertToString(jtOrder["yunji_currency"]);
            orderInfo.logistic_price = ConvertService.ConvertToDecimal(jtOrder["logistic_price"]);
            orderInfo.tax_price = ConvertService.ConvertToString(jtOrder["tax_price"]);
            orderInfo.correct_price = ConvertService.ConvertToString(jtOrder["correct_price"]);
            orderInfo.status = ConvertService.ConvertToString(jtOrder["status"]);
            orderInfo.order_time = ConvertService.ConvertToString(jtOrder["order_time"]);
            orderInfo.pay_time = ConvertService.ConvertToString(jtOrder["pay_time"]);
            orderInfo.create_time = ConvertService.ConvertToString(jtOrder["create_time"]);
            orderInfo.modify_time = ConvertService.ConvertToString(jtOrder["modify_time"]);
            orderInfo.delivery_time = ConvertService.ConvertToString(jtOrder["delivery_time"]);
            orderInfo.receipt_time = ConvertService.ConvertToString(jtOrder["receipt_time"]);
            orderInfo.buyer_message = ConvertService.ConvertToString(jtOrder["buyer_message"]);
            // Each element of "orders" becomes one YunjiGoodsInfo. Only item_price, count,
            // total_price and logistic_price are parsed as numbers.
            foreach (var jtItem in jtOrder["orders"])
            {
                YunjiGoodsInfo goodsInfo = new YunjiGoodsInfo();
                goodsInfo.modify_time = ConvertService.ConvertToString(jtItem["modify_time"]);
                goodsInfo.create_time = ConvertService.ConvertToString(jtItem["create_time"]);
                goodsInfo.trade_order_detail_id = ConvertService.ConvertToString(jtItem["trade_order_detail_id"]);
                goodsInfo.status = ConvertService.ConvertToString(jtItem["status"]);
                goodsInfo.refund_status = ConvertService.ConvertToString(jtItem["refund_status"]);
                goodsInfo.item_id =  ConvertService.ConvertToString(jtItem["item_id"]);
                goodsInfo.spu_code = ConvertService.ConvertToString(jtItem["spu_code"]);
                goodsInfo.item_name = ConvertService.ConvertToString(jtItem["item_name"]);
                goodsInfo.vsku_no = ConvertService.ConvertToString(jtItem["vsku_no"]);
                goodsInfo.bar_code = ConvertService.ConvertToString(jtItem["bar_code"]);
                goodsInfo.item_price = ConvertService.ConvertToDecimal(jtItem["item_price"]);
                goodsInfo.count = ConvertService.ConvertToInt(jtItem["count"]);
                goodsInfo.area_code = ConvertService.ConvertToString(jtItem["area_code"]);
                goodsInfo.total_price = ConvertService.ConvertToDecimal(jtItem["total_price"]);
                goodsInfo.pay_money = ConvertService.ConvertToString(jtItem["pay_money"]);
                goodsInfo.received_price = ConvertService.ConvertToString(jtItem["received_price"]);
                goodsInfo.coupon = ConvertService.ConvertToString(jtItem["coupon"]);
                goodsInfo.yunji_coupon = ConvertService.ConvertToString(jtItem["yunji_coupon"]);
                goodsInfo.shop_coupon = ConvertService.ConvertToString(jtItem["shop_coupon"]);
                goodsInfo.merge_price = ConvertService.ConvertToString(jtItem["merge_price"]);
                goodsInfo.meet_subtract = ConvertService.ConvertToString(jtItem["meet_subtract"]);
                goodsInfo.subtract = ConvertService.ConvertToString(jtItem["subtract"]);
                goodsInfo.yunji_currency = ConvertService.ConvertToString(jtItem["yunji_currency"]);
                goodsInfo.logistic_price = ConvertService.ConvertToDecimal(jtItem["logistic_price"]);
                goodsInfo.tax_price = ConvertService.ConvertToString(jtItem["tax_pricee"]);
                goodsInfo.correct_price = ConvertService.ConvertToString(jtItem["correct_price"]);
                orderInfo.goodsList.Add(goodsInfo);
            }
            return orderInfo;
        }
        #endregion

        #region 获取待谈卖家出库拍下订单列表
        /// <summary>
        /// 获取待谈卖家出库拍下订单列表
        /// </summary>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult result = new ApiResult();
            result.Code = 1;

            return result;
        }
        #endregion


    }
}
