/*
 * Downloads Dangdang orders for one store and saves them through OrderProcessDangdang. Both
 * Download methods refresh the API token first, then call the API, whose XML replies
 * ReadXmlToDataSet turns into DataSets. The time-range path pages through the order list, fetches
 * each order's detail, converts it with TransToEntity and saves in batches as orders pile up,
 * recording the run in a KS2_RetailOrderDownloadLog row and a text log. The ID-list path looks up
 * each given order number and saves everything it converted with one SaveByList call. Orders that
 * fail conversion are logged one by one and skipped rather than ending the run.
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
using Kingshop.Api.Dangdang;
using System.Data;
using System.Text;

namespace Kingshop.Api {

    public class OrderDangdang : IOrder {

        private readonly Kingshop.Entity.KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives per-order KS2_EOrderDownloadLog entries when a single order fails to convert.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();
        private readonly OrderProcessDangdang _orderProcess;

        public OrderDangdang(KSCustomerEx ksCustomerEx) {
            this._ksCustomerEx = ksCustomerEx;
            this._apiClient = new ApiClient(ksCustomerEx);
            this._orderProcess = new OrderProcessDangdang(ksCustomerEx);
        }

        /// <summary>
        /// The token is refreshed before GetOnlineOrder so the lookups use a current token. Any
        /// exception, including an errorResponse from Dangdang, means nothing is saved, and the
        /// method returns Code -1 with the message.
        /// </summary>
        public ApiResult Download(List<string> eOrderIDList) {

            string guid = CommonExtend.Utils.NewGuid();
            ApiResult result = new ApiResult();
            try {
                _apiClient.RefreshToken(this._ksCustomerEx.KSCustomer_ID);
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
        /// Saving happens inside DownloadOnlineOrder in batches. If a later page throws, batches
        /// saved earlier stay saved while the run-log row is marked failed.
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
            logs.AppendLine(string.Format("[{0}]开始下载店铺[{1}]当当平台订单，参数：timeFrom={2}，timeTo={3}",
                CommonExtend.Utils.DateTimeNowString(),
                this._ksCustomerEx.KSCustomer_ID,
                timeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                timeTo.ToString("yyyy-MM-dd HH:mm:ss")
                ));
            try {
                this._dalKS2_RetailOrderDownloadLog.Insert(log);

                // The token refresh runs after the run-log insert, so a refresh failure is still
                // recorded on that row through the finally block.
                this._apiClient.RefreshToken(this._ksCustomerEx.KSCustomer_ID);
                int total;
                DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                // total is the number of rows across all fetched OrderInfo tables. It includes
                // orders later skipped for an empty orderID, a detail error or a failed
                // conversion.
                log.OrderTotal = total;
                logs.AppendLine(string.Format("[{0}]共下载{1}个订单", CommonExtend.Utils.DateTimeNowString(), log.OrderTotal.ToString()));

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
        /// pageNO starts at 1 so the first page is always requested. It is then reset from the
        /// response's pageTotal, and the loop runs while pageNum is at most pageNO. With pageTotal
        /// 3, pages 1, 2 and 3 are fetched and pageNum 4 ends the loop. The returned bool turns
        /// false only when an order detail carries the error marker; conversion failures leave it
        /// true.
        /// </summary>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total) {
            bool result = true;
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();

            // Status filter passed unchanged to every GetOrders call.
            string orderStatus = "9999";
            int pageNum = 1;
            int pageSize = 20;
            int pageNO = 1;
            total = 0;
            StringBuilder sbErrorOrders = new StringBuilder();
            while (pageNO >= pageNum) {
                string strRet = _apiClient.GetOrders(timeFrom, timeTo, orderStatus, pageNum, pageSize);
                DataSet dsRet = _apiClient.ReadXmlToDataSet(strRet);
                DataTable dtOrderInfo = dsRet.Tables["OrderInfo"];
                // If the OrderInfo table is missing and errorResponse has rows, the raw XML is
                // logged and an exception aborts the run. Otherwise the page is taken as having no
                // orders and paging stops.
                if (dtOrderInfo == null) {
                    if (dsRet.Tables["errorResponse"] != null && dsRet.Tables["errorResponse"].Rows.Count > 0) {
                        CommonExtend.Log.SaveLog(strRet);
                        throw new Exception("当当返回异常，请检查日志。");
                    }
                    break;
                }

                // A missing or empty totalInfo sets pageNO to 0. The break that follows then
                // leaves before this page's rows are counted or read.
                if (dsRet.Tables.Contains("totalInfo") && dsRet.Tables["totalInfo"].Rows.Count > 0) {
                    pageNO = CommonExtend.ConvertService.ConvertToInt(dsRet.Tables["totalInfo"].Rows[0]["pageTotal"]);
                } else {
                    pageNO = 0;
                }

                if (pageNO == 0) break;

                total = total + dtOrderInfo.Rows.Count;
                foreach (DataRow row in dtOrderInfo.Rows) {
                    string sellingOrder_code = CommonExtend.ConvertService.ConvertToString(row["orderID"]);
                    if (string.IsNullOrEmpty(sellingOrder_code)) continue;

                    // One detail request per order. The reply is parsed first, but the error check
                    // below looks at the raw string for both an <Error> tag and a specific message
                    // text. Orders that match are only listed in sbErrorOrders, not converted.
                    strRet = _apiClient.GetOrderDetail(sellingOrder_code);
                    DataSet dsRetODet = _apiClient.ReadXmlToDataSet(strRet);
                    if (strRet.Contains("<Error>") && strRet.Contains("系统异常")) {
                        result = false;
                        sbErrorOrders.AppendLine(sellingOrder_code + ",");
                    } else {
                        KS2_RetailOrderInfo retailOrder = null;
                        try {
                            retailOrder = this._orderProcess.TransToEntity(row, dsRetODet);
                            retailOrderList.Add(retailOrder);
                        } catch (ExceptionHelper ex) {
                            // On ExceptionHelper the order is written to the status-log table and
                            // the text log and also listed in sbErrorOrders. Other exception types
                            // propagate and end the whole download.
                            string orderCode = CommonExtend.ConvertService.ConvertToString(sellingOrder_code);
                            KS2_EOrderDownloadLog entLog = new KS2_EOrderDownloadLog {
                                EOrderID = orderCode,
                                KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                                CreatedTime = DateTime.Now,
                                Msg = ex.Message
                            };
                            _dalKS2_RetailOrderStatusLog.InsertAsync(entLog);
                            CommonExtend.Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})",
                                orderCode,
                                ex.Message,
                                CommonExtend.ConvertService.ConvertToString(ex.errorCode)));
                            sbErrorOrders.AppendLine(sellingOrder_code + ",");
                        }
                    }
                }

                //零售订单入本地
                if (retailOrderList.Count >= this._orderProcess.OrderBatchSaveAmount) {
                    // SaveAndClearRetailOrder takes the list by ref, and the loop keeps adding to
                    // whatever list it leaves behind.
                    this._orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
                }

                pageNum++;
            }

            // Saves whatever stayed below the batch threshold after the last page, or after an
            // early break.
            this._orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);

            // Each skipped order code is written with a trailing comma on its own line, all in one
            // log entry once paging ends.
            if (sbErrorOrders.Length > 0) {
                CommonExtend.Log.SaveLog("当当下载订单漏单单号", sbErrorOrders.ToString());
            }

            return result;
        }

        /// <summary>
        /// Each given order number is looked up on its own, and empty entries are skipped. Only the
        /// first OrderInfo row is converted, using the detail from a second call. An errorResponse
        /// throws and aborts the whole list, so the caller saves none of the orders converted
        /// before it.
        /// </summary>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList) {
            List<KS2_RetailOrderInfo> result = new List<KS2_RetailOrderInfo>();

            foreach (string eOrderID in eOrderIDList) {
                if (string.IsNullOrEmpty(eOrderID)) continue;

                //过滤
                string strRet = _apiClient.GetOrderByOrderCode(eOrderID);
                DataSet dsRet = _apiClient.ReadXmlToDataSet(strRet);
                DataTable dtOrderInfo = dsRet.Tables["OrderInfo"];
                if (dtOrderInfo == null) {
                    if (dsRet.Tables["errorResponse"] != null && dsRet.Tables["errorResponse"].Rows.Count > 0) {
                        CommonExtend.Log.SaveLog(strRet);
                        throw new Exception("当当返回异常，请检查日志。");
                    }
                    // A missing OrderInfo table with no errorResponse skips this order number, and
                    // the next one is tried.
                    continue;
                }

                // An empty OrderInfo table means the lookup found no order with this number for
                // this store, so the number is logged and skipped.
                if (dtOrderInfo.Rows.Count == 0) {
                    CommonExtend.Log.SaveLog(string.Format("店铺[{0}]不包含订单[{1}]", this._ksCustomerEx.KSCustomer_ID, eOrderID));
                    continue;
                }

                strRet = _apiClient.GetOrderDetail(eOrderID);
                DataSet dsRetODet = _apiClient.ReadXmlToDataSet(strRet);
                try {
                    KS2_RetailOrderInfo retailOrder = this._orderProcess.TransToEntity(dtOrderInfo.Rows[0], dsRetODet);
                    result.Add(retailOrder);
                } catch (ExceptionHelper ex) {
                    // The logged order code is read back from the returned row's orderID, not
                    // taken from the requested number.
                    string orderCode = CommonExtend.ConvertService.ConvertToString(dtOrderInfo.Rows[0]["orderID"]);
                    KS2_EOrderDownloadLog entLog = new KS2_EOrderDownloadLog {
                        EOrderID = orderCode,
                        KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(entLog);
                    CommonExtend.Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})",
                        orderCode,
                        ex.Message,
                        CommonExtend.ConvertService.ConvertToString(ex.errorCode)));
                }
            }

            return result;
        }
    }
}
