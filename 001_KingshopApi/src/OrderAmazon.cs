/*
 * Downloads Amazon orders for one store, given as the KSCustomerEx passed to the constructor, and
 * hands them to OrderProcessAmazon to be saved. The time-range Download asks ApiClient for the
 * order list and makes one more call per order for its items. It converts each order with
 * TransToEntity and then saves the whole list in a single SaveByList call under a fresh GUID.
 * Meanwhile a KS2_RetailOrderDownloadLog row and a text log record the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using Torvoza.Core;
using CommonExtend;
using Kingshop.Api.Amazon;
using System.Text;
using MarketplaceWebServiceOrders.Model;

namespace Kingshop.Api {

    public class OrderAmazon : IOrder {

        /// <summary>
        /// Store whose KSCustomer_ID stamps every log row; the same object builds the API client
        /// and the order processor in the constructor.
        /// </summary>
        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// DAL for run-level log rows, which the time-range Download inserts at its start and
        /// updates at its end.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives per-order KS2_EOrderDownloadLog entries when a single order fails to convert.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();
        private readonly OrderProcessAmazon _orderProcess;

        public OrderAmazon(KSCustomerEx ksCustomerEx) {
            this._ksCustomerEx = ksCustomerEx;
            this._apiClient = new ApiClient(ksCustomerEx);
            this._orderProcess = new OrderProcessAmazon(ksCustomerEx);
        }

        /// <summary>
        /// Any exception ends in Code -1 with the exception message and a text log entry; this path
        /// writes nothing to the run-log table.
        /// </summary>
        public ApiResult Download(List<string> eOrderIDList) {

            string guid = CommonExtend.Utils.NewGuid();
            ApiResult result = new ApiResult();
            try {
                List<KS2_RetailOrderInfo> retailOrderList = GetOnlineOrder(eOrderIDList);
                this._orderProcess.SaveByList(retailOrderList, guid);
                result.Code = 1;
            } catch (Exception ex) {
                result.Code = -1;
                result.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上订单下载", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns Code 1 once the list is fetched and saved, otherwise Code -1 with the exception
        /// message. The run-log row is inserted before any API call and updated in finally, so its
        /// end time, success flag and Msg are written whether the download succeeded or threw.
        /// </summary>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo) {

            string guid = CommonExtend.Utils.NewGuid();
            ApiResult result = new ApiResult();
            Kingshop.Entity.KS2_RetailOrderDownloadLog log = new Kingshop.Entity.KS2_RetailOrderDownloadLog {
                GUID = guid,
                KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            StringBuilder logs = new StringBuilder();
            logs.AppendLine(string.Format("[{0}]开始下载店铺[{1}]亚马逊平台订单，参数：timeFrom={2}，timeTo={3}",
                CommonExtend.Utils.DateTimeNowString(),
                this._ksCustomerEx.KSCustomer_ID,
                timeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                timeTo.ToString("yyyy-MM-dd HH:mm:ss")
                ));
            try {
                this._dalKS2_RetailOrderDownloadLog.Insert(log);

                //取线上订单
                List<KS2_RetailOrderInfo> retailOrderList = GetOnlineOrder(timeFrom, timeTo);
                // OrderTotal counts converted orders only; orders dropped inside GetOnlineOrder
                // after a conversion failure are not included.
                log.OrderTotal = retailOrderList.Count;
                logs.AppendLine(string.Format("[{0}]共获取{1}个线上订单", CommonExtend.Utils.DateTimeNowString(), log.OrderTotal.ToString()));
                //导入订单
                this._orderProcess.SaveByList(retailOrderList, guid);

                result.Code = 1;
                log.IsDownloadSucceed = true;
            } catch (Exception ex) {
                result.Code = -1;
                result.Msg = ex.Message;
                log.IsDownloadSucceed = false;
                logs.AppendLine(string.Format("[{0}]下载异常", CommonExtend.Utils.DateTimeNowString()));
                logs.AppendLine(ex.Message);
                logs.AppendLine(ex.StackTrace);
            } finally {
                // Runs after either branch. Msg copies result.Msg, which this method sets only in
                // the catch. The text log is written before the row update, so it is kept even if
                // Update throws.
                log.TimeEndDownload = DateTime.Now;
                log.Msg = result.Msg;
                logs.AppendLine();
                logs.AppendLine();
                CommonExtend.Log.SaveLog(logs.ToString());
                this._dalKS2_RetailOrderDownloadLog.Update(log);
            }

            return result;
        }

        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo) {
            ApiResult result = new ApiResult();
            result.Code = 1;
            return result;
        }

        /// <summary>
        /// An empty amazonOrderId goes to GetOrderList together with the range. Only
        /// ExceptionHelper is caught per order: that order is logged and left out, and the loop
        /// moves on. Any other exception leaves this method, and the caller then saves nothing,
        /// since SaveByList runs only after the full list is built.
        /// </summary>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(DateTime timeFrom, DateTime timeTo) {
            List<KS2_RetailOrderInfo> result = new List<KS2_RetailOrderInfo>();

            string amazonOrderId = string.Empty;
            OrderList orderList = _apiClient.GetOrderList(timeFrom, timeTo, amazonOrderId);
            foreach (Order order in orderList.Order) {
                try {
                    List<OrderItem> Item = this._apiClient.GetOrderItemList(order.AmazonOrderId);
                    KS2_RetailOrderInfo retailOrder = this._orderProcess.TransToEntity(order, Item);
                    result.Add(retailOrder);
                } catch (ExceptionHelper ex) {
                    // The same converted order ID goes to both the status-log row and the text
                    // log, and the text log also carries the exception's errorCode.
                    string amazonOrderId2 = Torvoza.Core.ConvertService.ConvertToString(order.AmazonOrderId);
                    KS2_EOrderDownloadLog entLog = new KS2_EOrderDownloadLog {
                        EOrderID = amazonOrderId2,
                        KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(entLog);
                    CommonExtend.Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})",
                        amazonOrderId2,
                        ex.Message,
                        Torvoza.Core.ConvertService.ConvertToString(ex.errorCode)));
                }
            }

            return result;
        }

        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList) {
            throw new Exception("亚马逊平台根据订单编号下载订单的功能未实现。");
        }
    }
}
