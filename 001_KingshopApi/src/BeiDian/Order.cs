/*
 * Downloads BeiDian orders and converts them into local retail-order entities. OrderBeiDian has
 * two entry points. One is a time-window download that first asks for the order count, then
 * fetches pages from last to first and saves them in batches. The other downloads by explicit
 * order IDs, fetching each order on its own. Both use the shared ApiClient, a local GetErrorMsg to
 * reject failed responses, and OrderProcessBeiDian.TransOrderToEntity to map each order's JSON
 * into a KS2_RetailOrderInfo with its goods lines. Orders that fail conversion are logged one by
 * one and skipped, so the rest continue. Each window download is tracked by a download-log row
 * keyed by a new GUID, inserted at the start and updated at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kingshop.Entity;
using CommonExtend;
using Kingshop.IApi;

namespace Kingshop.Api.BeiDian
{
    public class OrderBeiDian : IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Holds the order conversion, the batch size and the save methods used by both download
        /// paths.
        /// </summary>
        private readonly OrderProcessBeiDian _orderProcess;
        /// <summary>
        /// Download-log rows for window downloads; a row is inserted before fetching and updated in
        /// the finally block.
        /// </summary>
        private readonly Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives one row per order that could not be fetched or converted.
        /// </summary>
        protected readonly Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Dal.KS2_RetailOrderStatusLog();

        public OrderBeiDian(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessBeiDian(ksCustomerEx);
        }

        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            var guid = CommonExtend.Utils.NewGuid();
            // Moves the window start 25 minutes earlier, so a 10:00 start becomes 09:35. The
            // shifted value is also what the log row and the text log record.
            timeFrom = timeFrom.AddMinutes(-25);
            var result = new ApiResult();
            var rodl = new KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            var logMsgAll = new StringBuilder();
            logMsgAll.AppendLine(string.Format("[{0}]开始下载店铺[{1}]贝店平台订单，参数：timeFrom={2}，timeTo={3}",
                CommonExtend.Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID,
                timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // The row is inserted before any fetching, so the Update in finally has a row to
                // change even when the download fails midway.
                _dalKS2_RetailOrderDownloadLog.Insert(rodl);
                int total;
                var downResult = DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                rodl.OrderTotal = total;
                logMsgAll.AppendLine(string.Format("[{0}]共下载{1}个订单", CommonExtend.Utils.DateTimeNowString(), rodl.OrderTotal.ToString()));
                // Failures are not rethrown; they end as Code -1, with the message and stack trace
                // in the text log and IsDownloadSucceed false.
                result.Code = 1;
                rodl.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                rodl.IsDownloadSucceed = false;

                logMsgAll.AppendLine(string.Format("[{0}]下载异常", CommonExtend.Utils.DateTimeNowString()));
                logMsgAll.AppendLine(ex.Message);
                logMsgAll.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Always stamps the end time; Msg carries the exception message only when the
                // catch ran.
                rodl.TimeEndDownload = DateTime.Now;
                rodl.Msg = result.Msg;
                logMsgAll.AppendLine();
                logMsgAll.AppendLine();
                CommonExtend.Log.SaveLog(logMsgAll.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(rodl);
            }
            return result;
        }

        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            List<KS2_RetailOrderInfo> listOrder = new List<KS2_RetailOrderInfo>();

            // The count comes from a one-item request, and the page numbers are derived from it.
            int tmpTotal = GetOrderTotal(timeFrom, timeTo);
            var currentIndex = 0;
            var pageSize = 30;

            // Rounds up to the number of pages: 65 orders at 30 per page gives 3, and pages are
            // then requested in the order 3, 2, 1; a count of 0 makes no page request.
            currentIndex = tmpTotal % pageSize == 0 ? tmpTotal / pageSize : (tmpTotal / pageSize + 1);

            total = tmpTotal;

            while (currentIndex > 0)
            {
                var pageOrders = GetOrderList(timeFrom, timeTo, currentIndex, pageSize);
                foreach (var item in pageOrders)
                {
                    listOrder.Add(item);
                }
                // Flushes to storage whenever the accumulated list reaches the processor's batch
                // size. SaveAndClearRetailOrder takes the list by ref and is called once more
                // after the loop for the remainder.
                if (listOrder.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref listOrder, guid);
                }
                currentIndex--;
            }
            _orderProcess.SaveAndClearRetailOrder(ref listOrder, guid);

            // Returns true whenever no exception escapes; failures propagate to Download.
            return true;
        }
        /// <summary>
        /// 获取订单数量
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        private int GetOrderTotal(DateTime timeFrom, DateTime timeTo)
        {
            // Page 1 with size 1 keeps the response small while it still carries the overall
            // count.
            var jsonStr = _apiClient.GetOrderList(timeFrom, timeTo, 1, 1);
            var errorMsg = GetErrorMsg(jsonStr);
            if (!string.IsNullOrEmpty(errorMsg))
            {
                throw new Exception(errorMsg);
            }

            var jObject = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;
            if (jObject["count"] == null)
            {
                throw new Exception("不包含结点“count”");
            }
            var total = jObject["count"].ConvertToInt();

            return total;
        }
        private List<KS2_RetailOrderInfo> GetOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize)
        {
            var jsonStr = _apiClient.GetOrderList(timeFrom, timeTo, pageIndex, pageSize);

            // A platform error becomes an exception inside the try, so it is logged with the raw
            // JSON and rethrown like any parse failure.
            var errorMsg = GetErrorMsg(jsonStr);
            try
            {
                var listOrder = new List<KS2_RetailOrderInfo>();
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    throw new Exception(errorMsg);
                }
                var jObject = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JObject;
                if (jObject["data"] == null)
                {
                    throw new Exception("不包含结点data");
                }
                var arrOrder = (Newtonsoft.Json.Linq.JArray) jObject["data"];
                foreach (Newtonsoft.Json.Linq.JObject itemOrder in arrOrder)
                {

                    // Orders whose warehousing_type is non-blank and not "2" are skipped; an order
                    // with a missing or blank type is kept.
                    var warehouse_type = itemOrder["warehousing_type"].ConvertToString();
                    //1为贝店销售系统，2为供应商自有后台
                    if(!string.IsNullOrWhiteSpace(warehouse_type) && warehouse_type.Trim() != "2")
                        continue;

                    // Only ExceptionHelper errors from conversion are caught per order; any other
                    // exception escapes to the outer catch and aborts the whole page.
                    try
                    {
                        var orderInfo = _orderProcess.TransOrderToEntity(itemOrder);
                        listOrder.Add(orderInfo);
                    }

                    catch (ExceptionHelper ex)
                    {
                        //获取是出现异常不影响程序进度
                        var eOrderID = itemOrder["oid"].ConvertToString();
                        var log = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = eOrderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message,
                        };
                        // Records the failed order ID and message so it can be traced while the
                        // rest of the page is still processed.
                        _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                        CommonExtend.Log.SaveLog("下载零售订单异常",
                            $"线上订单号:{eOrderID}. {ex.Message}({ex.errorCode.ConvertToString()})");
                    }
                }
                return listOrder;
            }
            catch (Exception ex)
            {
                CommonExtend.Log.SaveLog("OrderBeiDian.GetOrderList Json转换", ex, jsonStr);
                throw ex;
            }
        }


        /// <summary>
        /// Same rules as the delivery check: empty when success is truthy, else a non-blank
        /// message, else err_code joined to err_msg, else a fixed text.
        /// </summary>
        private string GetErrorMsg(string Json)
        {
            string msg = "";
            var jObject = Newtonsoft.Json.JsonConvert.DeserializeObject(Json) as Newtonsoft.Json.Linq.JObject;
            if (jObject["success"] == null)
            {
                msg = "不包含结点“success”";
            }
            if (!CommonExtend.ConvertService.ConvertToBool(jObject["success"]))
            {
                if (jObject["message"] == null || string.IsNullOrWhiteSpace(CommonExtend.ConvertService.ConvertToString(jObject["message"])))
                {
                    if (jObject["err_code"] != null && jObject["err_msg"] != null)
                    {
                        msg =
                            $"{CommonExtend.ConvertService.ConvertToString(jObject["err_code"])}{CommonExtend.ConvertService.ConvertToString(jObject["err_msg"])}";
                        return msg;
                    }
                    msg = "success返回失败，但没有返回失败信息";
                    return msg;
                }
                msg = CommonExtend.ConvertService.ConvertToString(jObject["message"]);
            }
            return msg;
        }

        /// <summary>
        /// 通过单号下载代销零售订单
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // Every order saved by this call shares this GUID.
            var downloadGuid = CommonExtend.Utils.NewGuid();
           
            var result = new ApiResult();
            try
            {
                var listOrder = GetOnlineOrder(eOrderIDList);
                // Saves only the orders that were fetched successfully; failed IDs were already
                // logged by GetOnlineOrder.
                _orderProcess.SaveByList(listOrder, downloadGuid);
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上订单下载", ex);
            }
            return result;
        }

        /// <summary>
        /// 根据线上订单号获取线上订单信息
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            var listOrder = new List<KS2_RetailOrderInfo>();
            // Each ID is fetched separately. ExceptionHelper failures are logged with their error
            // code, any other exception with only its message, and the loop moves on to the next
            // ID.
            foreach (var item in eOrderIDList)
            {
                try
                {
                    var orderInfo = GetOrderInfo(item);
                    listOrder.Add(orderInfo);
                }
                catch (ExceptionHelper ex)
                {
                    //获取是出现异常不影响程序进度
                    var eOrderID = item.ConvertToString();
                    var log = new KS2_EOrderDownloadLog
                    {
                        EOrderID = eOrderID,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message,
                    };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                    CommonExtend.Log.SaveLog("下载零售订单异常",
                        $"线上订单号:{eOrderID}. {ex.Message}({ex.errorCode.ConvertToString()})");
                }
                catch (Exception ex)
                {
                    //获取是出现异常不影响程序进度
                    var eOrderID = item.ConvertToString();
                    var log = new KS2_EOrderDownloadLog
                    {
                        EOrderID = eOrderID,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message,
                    };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                    CommonExtend.Log.SaveLog("下载零售订单异常",
                        $"线上订单号:{eOrderID}. {ex.Message}");
                }
            }

            return listOrder;
        }

        /// <summary>
        /// 根据线上订单编号下载线上订单
        /// </summary>
        /// <param name="eOrderID"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo GetOrderInfo(string eOrderID)
        {
            // Throws on any platform error; otherwise the order object under data is passed
            // straight to the converter.
            var jsonStr = _apiClient.GetOrder(eOrderID);

            var errorMsg = GetErrorMsg(jsonStr);
            if (!string.IsNullOrWhiteSpace(errorMsg))
                throw new Exception(errorMsg);

            var jObject = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonStr) as Newtonsoft.Json.Linq.JToken;
            var jOrder = jObject["data"];
            var retailOrderInfo = _orderProcess.TransOrderToEntity(jOrder);

            return retailOrderInfo;
        }
        /// <summary>
        /// 下载待下传订单，此平台无需下载，直接返回成功
        /// </summary>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            var result =new ApiResult();
            result.Code = 1;
            return result;
        }
    }


    /// <summary>
    /// Maps one BeiDian order's JSON into the local retail-order entity; the batch size and the
    /// save methods that OrderBeiDian calls come from the OrderProcess base.
    /// </summary>
    public class OrderProcessBeiDian : OrderProcess
    {
        public OrderProcessBeiDian(KSCustomerEx ksCustomerEx) : base(ksCustomerEx) { }

        /// <summary>
        /// Store-level values (customer, platform, logistics, warehouse) come from the customer
        /// settings rather than from the order JSON.
        /// </summary>
        public KS2_RetailOrderInfo TransOrderToEntity(Newtonsoft.Json.Linq.JToken jtOrder)
        {
            var retailOrderInfo = new KS2_RetailOrderInfo();

            //线上单号
            retailOrderInfo.EOrderID = jtOrder["oid"].ConvertToString();

            retailOrderInfo.BuyerRemark = jtOrder["remark"].ConvertToString();

            retailOrderInfo.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            retailOrderInfo.BuyerNo = "";
            // The payment type is converted from an empty string, since no payment field is read
            // from the JSON.
            retailOrderInfo.PaymentTypeID = ConvertPaymentType(string.Empty);
            retailOrderInfo.PostFee = jtOrder["shipping_fee"].ConvertToDecimal();
            retailOrderInfo.PaymentAmount = jtOrder["total_fee"].ConvertToDecimal();
            retailOrderInfo.OrderStatusID = ConvertOrderStatusID(jtOrder["status"].ConvertToString());
            retailOrderInfo.SellerRemark = jtOrder["seller_remark"].ConvertToString();
            //线上账号
            retailOrderInfo.BuyerAlipayNo = string.Empty;
            retailOrderInfo.ReceiverName = jtOrder["receiver_name"].ConvertToString();
            retailOrderInfo.ReceiverState = jtOrder["province"].ConvertToString();
            retailOrderInfo.ReceiverCity = jtOrder["city"].ConvertToString();
            retailOrderInfo.ReceiverDistrict = jtOrder["county"].ConvertToString();
            retailOrderInfo.ReceiverAddress = jtOrder["address"].ConvertToString();
            retailOrderInfo.ReceiverZip = "";
            retailOrderInfo.ReceiverMobile = jtOrder["receiver_phone"].ConvertToString();
            // receiver_phone fills both the mobile and the phone field.
            retailOrderInfo.ReceiverPhone = jtOrder["receiver_phone"].ConvertToString();
            retailOrderInfo.BuyerAlipayNo = string.Empty;
            retailOrderInfo.SellerAlipayNo = string.Empty;
            retailOrderInfo.PlatformID = _ksCustomerEx.PlatformID;
            var invoice_type = jtOrder["invoice_type"].ConvertToString();
            // With a blank invoice_type, NoteTypeID is 1 and InvoiceTypeID 0; any other value
            // gives NoteTypeID 2 and the type converted for BeiDian.
            retailOrderInfo.NoteTypeID = string.IsNullOrWhiteSpace(invoice_type) ? 1 : 2;
            retailOrderInfo.InvoiceTypeID = string.IsNullOrWhiteSpace(invoice_type) ? 0 : ConvertInvoiceType(invoice_type, Torvoza.Kingshop.Commons.EPlatform.BeiDian);
            retailOrderInfo.InvoiceTitle = jtOrder["invoice_name"].ConvertToString();
            retailOrderInfo.InvoiceContent = string.Empty;
            retailOrderInfo.LogisticsID = _ksCustomerEx.LogisticsID;
            retailOrderInfo.Warehouse_No = _ksCustomerEx.Warehouse_No;

            var order_time = jtOrder["create_time"].ConvertToString();
            // Blank strings and values starting with 0001-01-01 or 1970-01-01 count as no date and
            // are stored as null; the same test guards PayTime and SendTime.
            if (!string.IsNullOrWhiteSpace(order_time) && !order_time.StartsWith("0001-01-01") && !order_time.StartsWith("1970-01-01"))
            {
                retailOrderInfo.RetailOrderDate = order_time.ConvertToDateTime();
            }
            else
            {
                retailOrderInfo.RetailOrderDate = null;
            }

            retailOrderInfo.FinishTime = null;

            // PayTime is also read from create_time, so it equals the order date whenever that
            // date is valid.
            var pay_time = jtOrder["create_time"].ConvertToString();
            if (!string.IsNullOrWhiteSpace(pay_time) && !pay_time.StartsWith("0001-01-01") && !pay_time.StartsWith("1970-01-01"))
            {
                retailOrderInfo.PayTime = pay_time.ConvertToDateTime();
            }
            else
            {
                retailOrderInfo.PayTime = null;
            }

            var send_time = jtOrder["ship_time"].ConvertToString();
            if (!string.IsNullOrWhiteSpace(send_time) && !send_time.StartsWith("0001-01-01") && !send_time.StartsWith("1970-01-01"))
            {
                retailOrderInfo.SendTime = send_time.ConvertToDateTime();
            }
            else
            {
                retailOrderInfo.SendTime = null;
            }

            retailOrderInfo.InvoicCode = string.Empty;

            // One goods line is made for each entry in the order's item array; outer_id fills both
            // EOrderGoodsID and BarCode.
            foreach (Newtonsoft.Json.Linq.JObject item in jtOrder["item"])
            {
                var goodsInfo = new KS2_RetailOrderGoodsInfo();
                goodsInfo.EOrderGoodsID = item["outer_id"].ConvertToString();
                //订单下传的时候根据此商品编码判断是否有关联的商品
                goodsInfo.Quantity = item["num"].ConvertToInt();
                goodsInfo.UnitPrice = item["origin_price"].ConvertToDecimal();
                goodsInfo.DiscountPrice = item["price"].ConvertToDecimal();
                // Discount is the ratio of paid price to original price: origin_price 100 and
                // price 80 give 0.8; a zero original price yields 1, which avoids dividing by
                // zero.
                goodsInfo.Discount = goodsInfo.UnitPrice == 0 ? 1 : goodsInfo.DiscountPrice / goodsInfo.UnitPrice;
                goodsInfo.TotalFee = item["total_fee"].ConvertToDecimal();
                goodsInfo.WebGoodsName = item["title"].ConvertToString();
                goodsInfo.BarCode = item["outer_id"].ConvertToString();
                goodsInfo.SkuPropertiesName = item["sku_properties"].ConvertToString();
                goodsInfo.RefundID = string.Empty;

                var refund = item["refund_status"].ConvertToString();
                // A blank or "0" refund_status means no refund and stores an empty string; any
                // other value goes through ConvertGoodsRefundStatusID.
                goodsInfo.RefundStatus = string.IsNullOrWhiteSpace(refund) || refund.Trim() == "0" ? "" : ConvertGoodsRefundStatusID(refund);
                goodsInfo.SkuID = item["sku_id"].ConvertToString();

                retailOrderInfo.KS2_RetailOrderGoods.Add(goodsInfo);
            }

            return retailOrderInfo;
        }

    }
}
