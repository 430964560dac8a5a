/*
 * Downloads orders for one customer store from an online marketplace through ApiClient, maps each
 * one to a KS2_RetailOrderInfo with its goods lines and refund data, and saves them in batches
 * through OrderProcess. The time-range Download first writes a download-log row and loads
 * RefundList. It then pages through order statuses 1 to 6 and marks cancelled orders, and finally
 * updates the log row with timing, outcome and count. The order-number Download maps each
 * requested ID on its own and saves the successful ones together. RefundList is shared state that
 * the per-order mapping searches, so it must be loaded before any mapping.
 */
using CommonExtend;
using Kingshop.Api.KaoLa;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using System;
using System.Collections.Generic;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// IOrder implementation for one store; every helper it builds is tied to the customer passed
    /// to the constructor.
    /// </summary>
    public class OrderKaoLa : IOrder
    {
        /// <summary>
        /// Supplies the customer ID, warehouse, platform ID and default logistics ID copied onto
        /// every mapped order.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly OrderProcess _orderProcess;

        /// <summary>
        /// Filled from GetRefundInfo; DownloadRetailOrder matches entries by order_id and uses only
        /// the first match.
        /// </summary>
        public List<Refund> RefundList = new List<Refund>();

        /// <summary>
        /// Batch download log: the row is inserted when a time-range run starts and updated in its
        /// finally block.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog =
            new Kingshop.Dal.KS2_RetailOrderDownloadLog();

        /// <summary>
        /// Receives one record per order that failed to map, holding the online order ID and the
        /// error message.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();
        /// <summary>
        /// 构造方法
        /// </summary>
        public OrderKaoLa(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;
            // ApiClient and OrderProcess are both built from the same customer, so requests and
            // saves target the same store.
            this._apiClient = new ApiClient(ksCustomerEx);
            this._orderProcess = new OrderProcess(ksCustomerEx);
        }

        //================================
        // IOrder接口方法
        //================================

        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            //3.1)插入下载日志
            var guid = Utils.NewGuid();
            // Code ends as 1 on success or -1 on any exception; Msg is assigned only on failure.
            var apiResult = new ApiResult();
            var log = new Kingshop.Entity.KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };

            // Progress text is collected here and written to the text log once, in the finally
            // block.
            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(String.Format("[{0}]开始下载店铺[{1}]考拉平台订单，参数：timeFrom={2}，timeTo={3}", Utils.DateTimeNowString(),
                this._ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // The log row is inserted before any API call, so a run that fails later still has
                // a record to update.
                this._dalKS2_RetailOrderDownloadLog.Insert(log);
                // Refunds are reloaded on every run because the mapping below looks them up in
                // RefundList.
                this.RefundList = this._apiClient.GetRefundInfo();
                //4.网店平台订单转换成单据化对象
                var orderTotal = this.Download(timeFrom, timeTo, string.Empty);

                //7.更新该下载事件的总数量
                log.OrderTotal = orderTotal;
                sbLog.AppendLine(String.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), log.OrderTotal.ToString()));

                // Reached only when every page and every cancellation pass finished without
                // throwing.
                apiResult.Code = 1;
                log.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                // A failed page aborts the rest of the run, but pages saved earlier stay saved
                // because each page is saved with its own transaction ID.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                log.IsDownloadSucceed = false;
                sbLog.AppendLine(String.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs on both paths, so the row always gets an end time and the current message
                // (null on success unless set elsewhere).
                log.TimeEndDownload = DateTime.Now;
                log.Msg = apiResult.Msg;
                sbLog.AppendLine();
                sbLog.AppendLine();
                Log.SaveLog(sbLog.ToString());
                // Updates the row inserted at the start with total, success flag, end time and
                // message.
                this._dalKS2_RetailOrderDownloadLog.Update(log);
            }
            return apiResult;
        }

        /// <summary>
        /// 根据线上交易号列表下载
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // Refunds are fetched here when RefundList has not been loaded yet.
            if (this.RefundList == null || this.RefundList.Count == 0) this.RefundList = this._apiClient.GetRefundInfo();
            var orderTotal = 0;
            // One transaction ID covers the whole list, so all successfully mapped orders go to
            // SaveByList in a single call.
            var sqlTransactionID = Utils.NewGuid();
            ApiResult apiResult = new ApiResult();
            try
            {
                List<KS2_RetailOrderInfo> list = new List<KS2_RetailOrderInfo>();
                // Each ID is mapped in its own try block, so one bad order is logged and skipped
                // without stopping the others.
                foreach (var eorderid in eOrderIDList)
                {
                    try
                    {
                        // A null order with a non-empty ID makes DownloadRetailOrder fetch the
                        // order by that ID.
                        var retailOrder = this.DownloadRetailOrder(null, eorderid);
                        list.Add(retailOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        // Platform errors are logged with their error code as well as the message.
                        string sEorderid = ConvertService.ConvertToString(eorderid);
                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = sEorderid,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        this._dalKS2_RetailOrderStatusLog.InsertAsync(log);  //记录日志
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", sEorderid, ex.Message,
                            ConvertService.ConvertToString(ex.errorCode)));
                    }
                    catch (Exception ex)
                    {
                        // Any other exception, such as the missing-order exception thrown by the
                        // mapping, is logged the same way but without an error code.
                        string sEorderid = ConvertService.ConvertToString(eorderid);
                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = sEorderid,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        this._dalKS2_RetailOrderStatusLog.InsertAsync(log);  //记录日志
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}", sEorderid, ex.Message));
                    }
                    orderTotal++;
                }
                // Saves only the orders that mapped; a failure here is caught below and returns
                // Code -1.
                this._orderProcess.SaveByList(list, sqlTransactionID);
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;
                Log.SaveLog("线上订单下载", ex);
            }
            return apiResult;
        }

        /// <summary>
        /// 下载待发货的退货退款单
        /// </summary>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult apiResult=new ApiResult();
            apiResult.Code = 1;
            return apiResult;
        }

        /// <summary>
        /// Pages through every order status and then the two cancellation lists, saving or updating
        /// orders page by page.
        /// </summary>
        private int Download(DateTime? startTime, DateTime? endTime, string status)
        {
            // A null start falls back to 1 January 2000 and a null end to today at midnight; the
            // public overload always passes both.
            DateTime starttime = new DateTime(2000, 1, 1);
            if (startTime.HasValue) starttime = startTime.Value;
            DateTime endtime = DateTime.Today.Date;
            if (endTime.HasValue) endtime = endTime.Value;
            int pagesize = 40;
            int currentpage = 1;
            int totalRecords = 0;
            // Statuses "1" through "6" are queried in turn, each with its own total and page
            // count.
            for (int i = 1; i < 7; i++)
            {
                totalRecords = this._apiClient.GetOrderTotal(starttime, endtime,
                    i.ToString());
                // Ceiling division: 85 records give 85/40 = 2 with remainder 5, so 3 pages; 80
                // records give exactly 2; 0 records give 0 pages and the loop below is skipped.
                currentpage = totalRecords % pagesize == 0 ? totalRecords / pagesize : totalRecords / pagesize + 1;

                // Pages are fetched from the last one down to page 1.
                while (currentpage > 0)
                {
                    List<Order> orderableList = null;
                    orderableList = this._apiClient.GetOrderList(starttime, endtime, currentpage, pagesize,
                        i.ToString());
                    // A null page stops the whole download with an exception naming the dates and
                    // page, which the public Download catches.
                    if (orderableList == null)
                    {
                        throw new Exception(String.Format("订单列表：开始日期[{0}],截止日期[{1}],第{2}页获取失败",
                            starttime.ToString("yyyy-MM-dd HH:mm:ss"), endtime.ToString("yyyy-MM-dd HH:mm:ss"),
                            currentpage));
                    }
                    // Each page is mapped and saved as its own batch.
                    DownloadRetailOrder(orderableList);

                    currentpage = currentpage - 1;
                }
            }

            #region 订单取消
            int orderCancelCountRecord = 0;
            // Orders in the two cancellation lists ("5" and "6") are marked cancelled by their
            // online order ID, using the same page arithmetic as above.
            var retailOrderProcess = new KS2_RetailOrderProcess();
            orderCancelCountRecord = this._apiClient.GetCancelTotal(starttime, endtime, "5");
            currentpage = orderCancelCountRecord % pagesize == 0 ? orderCancelCountRecord / pagesize : orderCancelCountRecord / pagesize + 1;
            List<Kingshop.Api.KaoLa.Order> orderCancleList = null;
            while (currentpage > 0)
            {
                orderCancleList = this._apiClient.GetCancelList(starttime, endtime, currentpage, pagesize, "5");
                foreach (var item in orderCancleList)
                {
                    string taotaoOrderCode = item.order_id;
                    retailOrderProcess.UpdateRetailOrderCancelStatus(taotaoOrderCode, null, "考拉", true, 9);
                }
                currentpage = currentpage - 1;
            }

            // Second pass, identical to the first except that it uses status "6".
            orderCancelCountRecord = this._apiClient.GetCancelTotal(starttime, endtime, "6");
            currentpage = orderCancelCountRecord % pagesize == 0 ? orderCancelCountRecord / pagesize : orderCancelCountRecord / pagesize + 1;
            List<Kingshop.Api.KaoLa.Order> orderCancleList1 = null;
            while (currentpage > 0)
            {
                orderCancleList1 = this._apiClient.GetCancelList(starttime, endtime, currentpage, pagesize, "6");
                foreach (var item in orderCancleList1)
                {
                    string taotaoOrderCode = item.order_id;
                    retailOrderProcess.UpdateRetailOrderCancelStatus(taotaoOrderCode, null, "考拉", true, 9);
                }
                currentpage = currentpage - 1;
            }
            #endregion

            // After the loop totalRecords holds only the count reported for status "6"; earlier
            // statuses and cancellations are not added to it.
            return totalRecords;
        }


        /// <summary>
        /// Maps one page and saves it under a fresh transaction ID.
        /// </summary>
        private void DownloadRetailOrder(List<Order> orderList)
        {
            // A new ID for each page keeps every page's save separate from the others.
            string sqlTransactionID = Guid.NewGuid().ToString();
            List<KS2_RetailOrderInfo> list = new List<KS2_RetailOrderInfo>();
            foreach (var order in orderList)
            {
                try
                {
                    // An empty eOrderID tells the mapping to use the listed order as it is,
                    // without fetching it again.
                    var retailOrder = this.DownloadRetailOrder(order, "");
                    list.Add(retailOrder);
                }
                catch (ExceptionHelper ex)
                {
                    string sEorderid = ConvertService.ConvertToString(order.order_id);
                    KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                    {
                        EOrderID = sEorderid,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    this._dalKS2_RetailOrderStatusLog.InsertAsync(log);  //记录日志
                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", sEorderid, ex.Message,
                        ConvertService.ConvertToString(ex.errorCode)));
                }

            }
            this._orderProcess.SaveByList(list, sqlTransactionID);
        }
        /// <summary>
        /// Builds the local order entity and its goods lines from a platform order, fetching it by
        /// ID first when eOrderID is not empty.
        /// </summary>
        private KS2_RetailOrderInfo DownloadRetailOrder(Order order, string eOrderID)
        {
            if (eOrderID != "")
            {
                if (order == null) order = new Order();
                // When an ID is given, the fetched order replaces whatever was passed in.
                order = this._apiClient.GetOrderByID(eOrderID);
            }

            // Null when the fetch by ID returns nothing, or when neither an order nor an ID was
            // supplied.
            if (order == null)
            {
                // Thrown as a plain Exception; the order-number download logs it per order.
                throw new Exception(string.Format("{0}订单明细获取失败", eOrderID));
            }
            KS2_RetailOrderInfo _entity = new KS2_RetailOrderInfo();

            _entity.KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID;
            _entity.Warehouse_No = this._ksCustomerEx.Warehouse_No;
            _entity.EOrderID = order.order_id;
            _entity.AlipayTradeNo = "";
            _entity.PaymentAmount = ConvertService.ConvertToDecimal(order.order_real_price);
            // The platform status is converted to the local status ID by OrderProcess.
            _entity.OrderStatusID = this._orderProcess.ConvertOrderStatusID(order.order_status.ToString());
            _entity.SellerRemark = order.order_business_remark;
            // BuyerNo takes the receiver name.
            _entity.BuyerNo = order.receiver_name;
            _entity.PostFee = ConvertService.ConvertToDecimal(order.express_fee);
            _entity.BuyerAlipayNo = "";
            _entity.ReceiverName = order.receiver_name;
            _entity.ReceiverState = order.receiver_province_name;
            _entity.ReceiverCity = order.receiver_city_name;
            _entity.ReceiverDistrict = order.receiver_district_name;
            _entity.ReceiverAddress = order.receiver_address_detail;
            _entity.ReceiverZip = order.receiver_post_code;
            _entity.ReceiverMobile = order.receiver_phone;
            _entity.BuyerRemark = order.order_buyer_remark;
            _entity.ReceiverPhone = "";
            _entity.BuyerEmail = "";
            _entity.SellerAlipayNo = "";
            _entity.SellerFlag = 0;
            _entity.PlatformID = this._ksCustomerEx.PlatformID;
            // need_invoice "0" maps to 0; any other value, including null, maps to 1.
            _entity.NoteTypeID = order.need_invoice == "0" ? 0 : 1;
            // Payment type and invoice type are fixed values here rather than read from the order.
            _entity.PaymentTypeID = 2;
            _entity.InvoiceTypeID = 0;
            _entity.InvoiceTitle = order.invoice_title;
            _entity.InvoiceContent = "";
            // Each date field is set only when its text is not blank; otherwise it keeps the
            // entity's default.
            if (!string.IsNullOrWhiteSpace(order.order_time))
                _entity.RetailOrderDate = ConvertService.ConvertToDateTime(order.order_time);
            if (!string.IsNullOrWhiteSpace(order.deliver_time))
                _entity.SendTime = ConvertService.ConvertToDateTime(order.deliver_time);
            if (!string.IsNullOrWhiteSpace(order.pay_success_time))
                _entity.PayTime = ConvertService.ConvertToDateTime(order.pay_success_time);
            if (!string.IsNullOrWhiteSpace(order.finish_time))
                _entity.FinishTime = ConvertService.ConvertToDateTime(order.finish_time);
            // Defaults to the store's logistics ID; the first express record, when there is one,
            // overrides it and supplies the tracking number.
            _entity.LogisticsID = this._ksCustomerEx.LogisticsID;
            if (order.order_expresses.Count > 0)
            {
                _entity.ExpressNo = order.order_expresses[0].express_no;
                _entity.LogisticsID = order.order_expresses[0].express_company_code;
            }

            // One goods line is built for each SKU on the order.
            foreach (OrderSku item in order.order_skus)
            {
                KS2_RetailOrderGoodsInfo orderGoods = new KS2_RetailOrderGoodsInfo();
                orderGoods.BarCode = item.barcode;
                orderGoods.TotalFee = ConvertService.ConvertToDecimal(item.real_totle_price);
                orderGoods.WebGoodsName = item.product_name;
                orderGoods.Quantity = item.count;
                orderGoods.SkuPropertiesName = "";
                orderGoods.UnitPrice = ConvertService.ConvertToDecimal(item.origin_price);
                // Example: real_totle_price 90 with count 3 gives 30; a count of 0 gives 0 and
                // avoids dividing by zero.
                orderGoods.DiscountPrice = item.count == 0 ? 0 : ConvertService.ConvertToDecimal(item.real_totle_price) / item.count;
                // Continuing the example, origin_price 40 gives a Discount of 30 / 40 = 0.75; a
                // unit price of 0 leaves Discount unset.
                if (orderGoods.UnitPrice != 0) orderGoods.Discount = Math.Round((orderGoods.DiscountPrice / orderGoods.UnitPrice),2);

                // The refund is matched by order ID, not by SKU, so every line of the order gets
                // the same refund, and its detail is fetched again for each line.
                Refund refund = RefundList.Find(a=>a.order_id==order.order_id);
                RefundDetail detail = new RefundDetail();
                // Refund fields are filled only when a matching refund has a non-blank refund_id.
                bool hasRefund = refund != null && !string.IsNullOrWhiteSpace(refund.refund_id);
                if (hasRefund)
                    detail = this._apiClient.GetRefundDetailByID(refund.refund_id);

                if (hasRefund)
                {
                    orderGoods.RefundID = refund.refund_id;
                    // The refund status is mapped through Tool.ConvertResultID using the order's
                    // platform ID.
                    orderGoods.RefundStatus = Tool.ConvertResultID(_entity.PlatformID, refund.refund_status_detail.ToString());
                    orderGoods.RefundAmount = refund.refund_fee;
                    orderGoods.RefundApplyTime = refund.refund_create_time;
                    orderGoods.RefundReason = refund.refund_reason;
                    // A refund_type of 0 is recorded as goods returned.
                    orderGoods.HasGoodsReturn = refund.refund_type == 0;
                    orderGoods.ReturnExpressNo = detail.express_no;
                    orderGoods.ReturnLogisticsName = detail.express_company_name;
                    // Return postage is always recorded as 0.
                    orderGoods.ReturnPostFee = 0;
                }
                _entity.KS2_RetailOrderGoods.Add(orderGoods);
            }

            return _entity;
        }

    }
}
