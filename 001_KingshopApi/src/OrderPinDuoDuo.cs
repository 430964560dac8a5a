/*
 * Downloads a shop's orders from the PinDuoDuo platform and turns them into retail orders, either
 * for a time range or for a list of order numbers. The range path splits the range into windows of
 * at most 29 minutes. For each window it asks the API for a count, pages through the orders, maps
 * each JSON order to a PinDuoDuoOrderInfo and converts it through OrderProcessPinDuoDuo. Results
 * are saved in batches, and each run is logged under one GUID. Every public entry point refreshes
 * the shop token before calling the API, and conversion failures for single orders are logged and
 * skipped.
 */
using CommonExtend;
using Kingshop.Api.PinDuoDuo;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// 拼多多订单接口
    /// </summary>
    public class OrderPinDuoDuo : IOrder
    {
        /// <summary>
        /// Shop context passed in by the caller; the API client and the order processor are built
        /// from this same object, so all three work against one shop.
        /// </summary>
        readonly KSCustomerEx _ksCustomerEx;

        /// <summary>
        /// API接口
        /// </summary>
        readonly ApiClient _apiClient;
        /// <summary>
        /// Converts platform orders into retail orders and owns saving them; its
        /// OrderBatchSaveAmount decides when a range download flushes its buffer.
        /// </summary>
        readonly OrderProcessPinDuoDuo _orderProcess;
        
        /// <summary>
        /// Writes the per-run header row (time range, order count, success flag) that Download
        /// inserts before fetching and updates when it finishes.
        /// </summary>
        readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Used here only to queue records for single orders that failed conversion, so that one
        /// bad order does not stop the others.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();
        public OrderPinDuoDuo(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessPinDuoDuo(ksCustomerEx);
        }
        #region 下载订单

        /// <summary>
        /// 根据销售时间段下载订单
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // One GUID ties the header log row to every batch saved during this run, since it is
            // passed down to each SaveAndClearRetailOrder call.
            string guid = Utils.NewGuid();
            ApiResult ret = new ApiResult();
            Kingshop.Entity.KS2_RetailOrderDownloadLog entry = new Kingshop.Entity.KS2_RetailOrderDownloadLog()
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            // Text log built up over the whole run and written once in the finally block, so a
            // failed run still leaves its stack trace.
            StringBuilder downloadLog = new StringBuilder();
            downloadLog.AppendLine($"[{Utils.DateTimeNowString()}]"
                + $"开始下载店铺[{_ksCustomerEx.KSCustomer_ID}]拼多多平台订单，参数：timeFrom={timeFrom.ToString("yyyy-MM-dd HH:mm:ss")}，timeTo={timeTo.ToString("yyyy-MM-dd HH:mm:ss")}");

            try
            {
                // The token is refreshed before the header row is inserted; if the refresh throws,
                // control goes straight to the catch block.
                PinDuoDuoEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);
                _dalKS2_RetailOrderDownloadLog.Insert(entry);
                // OrderTotal is summed from the platform's reported counts per window, not from
                // the number of orders that converted.
                entry.OrderTotal = 0;
                int orderTotal;
                //分割时间段
                while ((timeTo - timeFrom).TotalMinutes > 29.0)
                {
                    // Windows are [from, from+29min]. Example: 10:00 to 11:00 runs 10:00-10:29,
                    // then 10:29-10:58, and then the 2 minutes left fall through to the tail call
                    // below. Three API windows in all.
                    DownloadOnlineOrder(timeFrom, timeFrom.AddMinutes(29.0), guid, out orderTotal);
                    entry.OrderTotal = entry.OrderTotal + orderTotal;
                    timeFrom = timeFrom.AddMinutes(29.0);
                }

                // Handles the remainder window, or the whole range when it is 29 minutes or less;
                // when timeTo is not after timeFrom, no window is fetched and the total stays 0.
                if (timeTo > timeFrom)
                {
                    DownloadOnlineOrder(timeFrom, timeTo, guid, out orderTotal);
                    entry.OrderTotal = entry.OrderTotal + orderTotal;
                }
                // Code 1 means success to callers; the catch block sets -1 and copies the
                // exception message into Msg.
                ret.Code = 1;
                downloadLog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{entry.OrderTotal.ToString()}个订单");
                entry.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                ret.Code = -1;
                ret.Msg = ex.Message;
                entry.IsDownloadSucceed = false;
                downloadLog.AppendLine($"[{Utils.DateTimeNowString()}]下载异常");
                downloadLog.AppendLine(ex.Message);
                downloadLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs on success and on failure, so the header row always receives an end time
                // and the text log is always written.
                entry.TimeEndDownload = DateTime.Now;
                entry.Msg = ret.Msg;
                downloadLog.AppendLine();
                downloadLog.AppendLine();
                Log.SaveLog(downloadLog.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(entry);
            }
            return ret;
        }

        /// <summary>
        /// 下载订单项(带事务)
        /// </summary>
        /// <param name="timeFrom">开始时间</param> 
        /// <param name="timeTo">截止时间</param>
        /// <param name="guid">操作标识</param>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            // Buffer shared across all pages of this window. It is flushed when it reaches the
            // batch size and flushed once more at the end.
            List<KS2_RetailOrderInfo> retailOrders = new List<KS2_RetailOrderInfo>();
            // A separate count query comes first because the page count is derived from the total,
            // not from the size of each page.
            int order_total = GetOrderTotal(timeFrom, timeTo);
            int pageTotal;
            // Pages are ceil(total / 50). Example: 120 orders gives 120 / 50 = 2 with remainder
            // 20, so 3 pages; 100 gives exactly 2; 0 gives 0 pages and skips the loop.
            int pagesize = 50;
            if (order_total % pagesize == 0)
            {
                pageTotal = order_total / pagesize;
            }
            else
            {
                pageTotal = order_total / pagesize + 1;
            }
            // The out total is the platform count for this window; the method returns true
            // whenever it returns at all, and failures come back as exceptions.
            total = order_total;
            //获取订单
            while (pageTotal > 0)
            {
                // Page numbers are requested from the highest down to 1. With 3 pages the order is
                // 3, 2, 1.
                List<PinDuoDuoOrderInfo> dList = GetOrderList(timeFrom, timeTo, pageTotal, pagesize);
                foreach (var info in dList)
                {
                    // Only ExceptionHelper from conversion is caught per order; any other
                    // exception type leaves this method and ends the whole Download run in its
                    // catch block.
                    try
                    {
                        var retailOrder = _orderProcess.TransToEntity(info);
                        retailOrders.Add(retailOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        // The platform order number becomes the key of the failure record, so the
                        // failed order can be found later.
                        string eOrderID = ConvertService.ConvertToString(info.order_sn);
                        // 记录线上订单转店铺零售单过程中的异常
                        KS2_EOrderDownloadLog entryException = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = eOrderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        // The call is not awaited, so the loop moves on to the next order without
                        // waiting for the insert to finish.
                        _dalKS2_RetailOrderStatusLog.InsertAsync(entryException);
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                }
                // The buffer is checked once per page, not per order, so a flush can hold up to
                // one page (50 orders) beyond OrderBatchSaveAmount.
                if (retailOrders.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    // Passed by ref because the processor saves and empties the caller's buffer in
                    // place.
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrders, guid);
                }
                pageTotal--;
            }
            // Final flush for whatever is still buffered, including an empty buffer when there
            // were no orders.
            _orderProcess.SaveAndClearRetailOrder(ref retailOrders, guid);
            return true;
        }
        /// <summary>
        /// 获取订单数量
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        int GetOrderTotal(DateTime timeFrom, DateTime timeTo)
        {
            // Asks for page 1 with page size 1 and reads only total_count; the order data in this
            // response is not used.
            string json = _apiClient.GetOrderList(0, 5, ConvertService.ConvertTimeStamp(timeFrom), ConvertService.ConvertTimeStamp(timeTo), 1, 1, 5);
            // The response is checked in order: the response node is present, else error_response
            // supplies the error text; then a nonzero error_code; then a missing total_count. Each
            // case throws.
            JObject jo = JsonConvert.DeserializeObject(json) as JObject;
            if (jo["order_sn_increment_get_response"] == null)
            {
                if (jo["error_response"] == null)
                {
                    throw new Exception("既不包含结点order_list_get_response，也不包含结点error_response");
                }
                // The platform error is flattened to "code:msg" so that Download's catch block can
                // put it into ApiResult.Msg.
                throw new Exception(ConvertService.ConvertToString(jo["error_response"]["error_code"])
                    + ":" + ConvertService.ConvertToString(jo["error_response"]["error_msg"]));
            }
            if (ConvertService.ConvertToInt(jo["order_sn_increment_get_response"]["error_code"]) != 0)
            {
                // Builds the message from error_code, error_msg, sub_code and sub_msg, each
                // followed by ";".
                throw new Exception("error_code:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["error_code"])
                    + ";error_msg:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["error_msg"])
                    + ";sub_code:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["sub_code"])
                    + ";sub_msg:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["sub_msg"]) + ";");
            }
            if (jo["order_sn_increment_get_response"]["total_count"] == null)
            {
                throw new Exception("不包含结点“order_sn_increment_get_response.total_count”");
            }
            // A valid response with no orders gives 0 here, which leads to zero pages in
            // DownloadOnlineOrder.
            int total_count = ConvertService.ConvertToInt(jo["order_sn_increment_get_response"]["total_count"]);
            return total_count;
        }

        /// <summary>
        /// 分页获取查询时间段内的订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        List<PinDuoDuoOrderInfo> GetOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize)
        {
            // Same query as GetOrderTotal except for the page index and size; the time bounds are
            // sent as timestamps from ConvertService.
            string json = _apiClient.GetOrderList(0, 5, ConvertService.ConvertTimeStamp(timeFrom), ConvertService.ConvertTimeStamp(timeTo), pageIndex, pageSize, 5);
            // The request sits outside the try, so only parsing and validation failures get the
            // logging below.
            try
            {
                List<PinDuoDuoOrderInfo> orderList = new List<PinDuoDuoOrderInfo>();
                JObject jo = JsonConvert.DeserializeObject(json) as JObject;
                if (jo["order_sn_increment_get_response"] == null)
                {
                    if (jo["error_response"] == null)
                    {
                        throw new Exception("既不包含结点order_list_get_response，也不包含结点error_response");
                    }
                    throw new Exception(ConvertService.ConvertToString(jo["error_response"]["error_code"])
                        + ":" + ConvertService.ConvertToString(jo["error_response"]["error_msg"]));
                }
                if (ConvertService.ConvertToInt(jo["order_sn_increment_get_response"]["error_code"]) != 0)
                {
                    throw new Exception("error_code:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["error_code"])
                        + ";error_msg:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["error_msg"])
                        + ";sub_code:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["sub_code"])
                        + ";sub_msg:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["sub_msg"]) + ";");
                }
                // A missing order list is an error, but an empty list is allowed and gives an
                // empty result.
                if (jo["order_sn_increment_get_response"]["order_sn_list"] == null)
                {
                    throw new Exception("no order_sn_increment_get_response.order_sn_list");
                }
                JToken jOrders = jo["order_sn_increment_get_response"]["order_sn_list"];
                // Each element of order_sn_list is mapped in full, line items included, by
                // MapAsOrder.
                foreach (var item in jOrders)
                {
                    PinDuoDuoOrderInfo order = MapAsOrder(item);
                    orderList.Add(order);
                }
                return orderList;
            }
            catch (Exception ex)
            {
                // Logs the raw JSON together with the exception so the failing payload can be
                // seen, then rethrows so the caller's run still fails.
                Log.SaveLog("OrderPinDuoDuo.GetOrderList Json转换", ex, json);
                throw ex;
            }
        }

        /// <summary>
        /// Copies every order field as a string through ConvertService.ConvertToString and leaves
        /// all parsing of numbers and dates to TransToEntity. Both item_list and gift_list must be
        /// present, because the loops enumerate them directly.
        /// </summary>
        private PinDuoDuoOrderInfo MapAsOrder(JToken jtOrder)
        {
            PinDuoDuoOrderInfo info = new PinDuoDuoOrderInfo();
            // Purchased items and gifts share this one list; gifts are marked only by is_gift.
            info.PinDuoDuoGoodsInfo = new List<PinDuoDuoGoodsInfo>();
            info.address = ConvertService.ConvertToString(jtOrder["address"]);
            info.after_sales_status = ConvertService.ConvertToString(jtOrder["after_sales_status"]);
            info.buyer_memo = ConvertService.ConvertToString(jtOrder["buyer_memo"]);
            info.capital_free_discount = ConvertService.ConvertToString(jtOrder["capital_free_discount"]);
            info.cat_id_1 = ConvertService.ConvertToString(jtOrder["cat_id_1"]);
            info.cat_id_2 = ConvertService.ConvertToString(jtOrder["cat_id_2"]);
            info.cat_id_3 = ConvertService.ConvertToString(jtOrder["cat_id_3"]);
            info.cat_id_4 = ConvertService.ConvertToString(jtOrder["cat_id_4"]);
            info.city = ConvertService.ConvertToString(jtOrder["city"]);
            info.city_id = ConvertService.ConvertToString(jtOrder["city_id"]);
            info.confirm_time = ConvertService.ConvertToString(jtOrder["confirm_time"]);
            info.country = ConvertService.ConvertToString(jtOrder["country"]);
            info.country_id = ConvertService.ConvertToString(jtOrder["country_id"]);
            info.created_time = ConvertService.ConvertToString(jtOrder["created_time"]);
            info.discount_amount = ConvertService.ConvertToString(jtOrder["discount_amount"]);
            info.goods_amount = ConvertService.ConvertToString(jtOrder["goods_amount"]);
            info.id_card_name = ConvertService.ConvertToString(jtOrder["id_card_name"]);
            info.id_card_num = ConvertService.ConvertToString(jtOrder["id_card_num"]);
            info.inner_transaction_id = ConvertService.ConvertToString(jtOrder["inner_transaction_id"]);
            info.invoice_status = ConvertService.ConvertToString(jtOrder["invoice_status"]);
            info.is_lucky_flag = ConvertService.ConvertToString(jtOrder["is_lucky_flag"]);
            info.is_pre_sale = ConvertService.ConvertToString(jtOrder["is_pre_sale"]);
            info.is_stock_out = ConvertService.ConvertToString(jtOrder["is_stock_out"]);
            info.last_ship_time = ConvertService.ConvertToString(jtOrder["last_ship_time"]);
            info.logistics_id = ConvertService.ConvertToString(jtOrder["logistics_id"]);
            info.order_sn = ConvertService.ConvertToString(jtOrder["order_sn"]);
            info.order_status = ConvertService.ConvertToString(jtOrder["order_status"]);
            info.pay_amount = ConvertService.ConvertToString(jtOrder["pay_amount"]);
            info.pay_no = ConvertService.ConvertToString(jtOrder["pay_no"]);
            info.pay_type = ConvertService.ConvertToString(jtOrder["pay_type"]);
            info.platform_discount = ConvertService.ConvertToString(jtOrder["platform_discount"]);
            info.postage = ConvertService.ConvertToString(jtOrder["postage"]);
            info.pre_sale_time = ConvertService.ConvertToString(jtOrder["pre_sale_time"]);
            info.province = ConvertService.ConvertToString(jtOrder["province"]);
            info.province_id = ConvertService.ConvertToString(jtOrder["province_id"]);
            info.receive_time = ConvertService.ConvertToString(jtOrder["receive_time"]);
            info.receiver_name = ConvertService.ConvertToString(jtOrder["receiver_name"]);
            info.receiver_phone = ConvertService.ConvertToString(jtOrder["receiver_phone"]);
            info.refund_status = ConvertService.ConvertToString(jtOrder["refund_status"]);
            info.remark = ConvertService.ConvertToString(jtOrder["remark"]);
            info.seller_discount = ConvertService.ConvertToString(jtOrder["seller_discount"]);
            info.shipping_time = ConvertService.ConvertToString(jtOrder["shipping_time"]);
            info.stock_out_handle_status = ConvertService.ConvertToString(jtOrder["stock_out_handle_status"]);
            info.town = ConvertService.ConvertToString(jtOrder["town"]);
            info.town_id = ConvertService.ConvertToString(jtOrder["town_id"]);
            info.tracking_number = ConvertService.ConvertToString(jtOrder["tracking_number"]);
            info.updated_at = ConvertService.ConvertToString(jtOrder["updated_at"]);
            info.risk_control_status = ConvertService.ConvertToString(jtOrder["risk_control_status"]);
            info.open_address_id = ConvertService.ConvertToString(jtOrder["open_address_id"]);
            // Each purchased line item keeps is_gift unset, which is how it differs from gift
            // lines in the shared list.
            foreach (var jtGoods in jtOrder["item_list"])
            {
                PinDuoDuoGoodsInfo infoGoods = new PinDuoDuoGoodsInfo();
                infoGoods.goods_count = ConvertService.ConvertToString(jtGoods["goods_count"]);
                infoGoods.goods_id = ConvertService.ConvertToString(jtGoods["goods_id"]);
                infoGoods.goods_img = ConvertService.ConvertToString(jtGoods["goods_img"]);
                infoGoods.goods_name = ConvertService.ConvertToString(jtGoods["goods_name"]);
                infoGoods.goods_price = ConvertService.ConvertToString(jtGoods["goods_price"]);
                infoGoods.goods_spec = ConvertService.ConvertToString(jtGoods["goods_spec"]);
                infoGoods.outer_goods_id = ConvertService.ConvertToString(jtGoods["outer_goods_id"]);
                infoGoods.outer_id = ConvertService.ConvertToString(jtGoods["outer_id"]);
                infoGoods.sku_id = ConvertService.ConvertToString(jtGoods["sku_id"]);
                info.PinDuoDuoGoodsInfo.Add(infoGoods);
            }
            // Gift lines copy the same nine fields as purchased items and are then marked with
            // is_gift "1".
            foreach (var jtGift in jtOrder["gift_list"])
            {
                PinDuoDuoGoodsInfo infoGift = new PinDuoDuoGoodsInfo();
                infoGift.goods_count = ConvertService.ConvertToString(jtGift["goods_count"]);
                infoGift.goods_id = ConvertService.ConvertToString(jtGift["goods_id"]);
                infoGift.goods_img = ConvertService.ConvertToString(jtGift["goods_img"]);
                infoGift.goods_name = ConvertService.ConvertToString(jtGift["goods_name"]);
                infoGift.goods_price = ConvertService.ConvertToString(jtGift["goods_price"]);
                infoGift.goods_spec = ConvertService.ConvertToString(jtGift["goods_spec"]);
                infoGift.outer_goods_id = ConvertService.ConvertToString(jtGift["outer_goods_id"]);
                infoGift.outer_id = ConvertService.ConvertToString(jtGift["outer_id"]);
                infoGift.sku_id = ConvertService.ConvertToString(jtGift["sku_id"]);
                // The string "1" is the only marker that tells TransToEntity this line is a gift.
                infoGift.is_gift = "1";
                info.PinDuoDuoGoodsInfo.Add(infoGift);
            }
            return info;
        }

        #endregion
                
        #region 线上订单下载
        /// <summary>
        /// 根据线上订单号下载线上订单
        /// </summary>
        /// <param name="eOrderIDList">线上订单号列表</param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // This path writes no header log row; the GUID is used only to tag the saved orders.
            string guid = Utils.NewGuid();
            ApiResult ret = new ApiResult();
            try
            {
                // Refreshed once before any lookup, because every order number needs its own API
                // call.
                PinDuoDuoEntity.RefreshToken(_ksCustomerEx.KSCustomer_ID, _ksCustomerEx);
                // All orders are fetched and converted before anything is saved, so a failed
                // lookup for any one ID means none of the list is saved.
                List<KS2_RetailOrderInfo> retailOrders = GetOnlineOrder(eOrderIDList);
                //保存店铺零售订单
                _orderProcess.SaveByList(retailOrders, guid);
                ret.Code = 1;
            }
            catch (Exception ex)
            {
                ret.Code = -1;
                ret.Msg = ex.Message;
                // Failures are logged and returned as Code -1 with the message; nothing is
                // rethrown to the caller.
                Log.SaveLog("线上订单下载", ex);
            }
            return ret;
        }

        /// <summary>
        /// 根据线上订单号获取订单列表
        /// </summary>
        /// <param name="eOrderIDList">指定订单</param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            // Orders that fail conversion with ExceptionHelper are left out of the result, so the
            // list can be shorter than the input.
            List<KS2_RetailOrderInfo> retailOrders = new List<KS2_RetailOrderInfo>();
            List<PinDuoDuoOrderInfo> dList = GetOrderList(eOrderIDList);
            foreach (var info in dList)
            {
                try
                {
                    var retailOrder = _orderProcess.TransToEntity(info);
                    retailOrders.Add(retailOrder);
                }
                catch (ExceptionHelper ex)
                {
                    string eOrderID = ConvertService.ConvertToString(info.order_sn);
                    // 记录线上订单转店铺零售单过程中的异常
                    KS2_EOrderDownloadLog entryException = new KS2_EOrderDownloadLog()
                    {
                        EOrderID = eOrderID,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    // The failure record is queued without being awaited, as in the range
                    // download.
                    _dalKS2_RetailOrderStatusLog.InsertAsync(entryException);
                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
            }
            return retailOrders;
        }

        /// <summary>
        /// 根据线上订单号获取订单列表
        /// </summary>
        /// <param name="eOrderIDList">线上订单号列表</param>
        /// <returns>订单列表</returns>
        private List<PinDuoDuoOrderInfo> GetOrderList(List<string> eOrderIDList)
        {
            List<PinDuoDuoOrderInfo> infoList = new List<PinDuoDuoOrderInfo>();
            // Lookups run one at a time in input order; a duplicate ID is fetched again and
            // appears twice in the result.
            foreach (string orderID in eOrderIDList)
            {
                PinDuoDuoOrderInfo info = GetOrderInfo(orderID);
                infoList.Add(info);
            }
            return infoList;
        }

        /// <summary>
        /// 获取订单详情
        /// </summary>
        /// <param name="eOrderID">线上订单号</param>
        public PinDuoDuoOrderInfo GetOrderInfo(string eOrderID)
        {
            // Looks up one order by number; the response is checked against the same node names
            // and error rules as the page query.
            string json = _apiClient.GetOrderInfo(eOrderID);
            JObject jo = JsonConvert.DeserializeObject(json) as JObject;
            if (jo["order_sn_increment_get_response"] == null)
            {
                if (jo["error_response"] == null)
                {
                    throw new Exception("order_sn_increment_get_response，也不包含结点error_response");
                }
                throw new Exception(ConvertService.ConvertToString(jo["error_response"]["error_code"])
                    + ":" + ConvertService.ConvertToString(jo["error_response"]["error_msg"]));
            }
            if (ConvertService.ConvertToInt(jo["order_sn_increment_get_response"]["error_code"]) != 0)
            {
                throw new Exception("error_code:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["error_code"])
                    + ";error_msg:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["error_msg"])
                    + ";sub_code:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["sub_code"])
                    + ";sub_msg:" + ConvertService.ConvertToString(jo["order_sn_increment_get_response"]["sub_msg"]) + ";");
            }
            if (jo["order_sn_increment_get_response"]["order_sn_list"] == null)
            {
                throw new Exception("no order_sn_increment_get_response.order_sn_list");
            }
            // Only the first element is mapped; an empty order_sn_list fails at the [0] index
            // rather than returning null.
            JToken jOrder = jo["order_sn_increment_get_response"]["order_sn_list"][0];
            PinDuoDuoOrderInfo orderInfo = MapAsOrder(jOrder);
            return orderInfo;
        }
        #endregion

        /// <summary>
        /// 下载待卖家出库订单
        /// </summary>
        /// <param name="timeTo">截止时间</param>
        /// <returns></returns>
        public ApiResult DownloadWaitSellerStockOutOrders( DateTime timeTo)
        {
            // Builds a result with Code 1 and returns it; timeTo is not read and no API call is
            // made here.
            ApiResult ret = new ApiResult();
           
            ret.Code = 1;
            return ret;
        }
    }
}
