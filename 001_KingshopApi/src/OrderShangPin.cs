/*
 * Downloads ShangPin orders, either for a time window or by order number, turns them into retail
 * order entities and saves them through OrderProcessShangPin.SaveByList under one GUID per call.
 * The time-window path inserts a download log row before it starts, updates that row in a finally
 * block, and writes a text log. It fetches purchase-order detail lines and return orders and looks
 * up existing retail orders to find delivery numbers. It then groups the detail lines by
 * SopPurchaseOrderNo into one entity each and attaches the matching returns. An ExceptionHelper
 * thrown while converting one order is logged and that order is skipped, while other exceptions
 * abort the call and produce Code -1.
 */
using System;
using System.Collections.Generic;
using Kingshop.IApi;
using Kingshop.Entity;
using System.Text;
using CommonExtend;
using ConvertService = Torvoza.Core.ConvertService;
using Kingshop.Api.ShangPin;
using com.shangpin.openapi.api.sdk.model;
using System.Data;

namespace Kingshop.Api
{
    public class OrderShangPin : IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// The API client, created per customer, supplies purchase orders and return orders.
        /// </summary>
        private readonly ApiClient _apiClient;
        private readonly OrderProcessShangPin _orderProcess;
        /// <summary>
        /// Writes the batch-level download log row that Download(timeFrom, timeTo) inserts and
        /// later updates.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives a KS2_EOrderDownloadLog row for each order whose conversion fails.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();

        /// <summary>
        /// The API client and the order processor are both built from the same customer record.
        /// </summary>
        public OrderShangPin(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessShangPin(ksCustomerEx);
        }

        /// <summary>
        /// 通过订单搜索下载时间段内订单。
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // The GUID ties the download log row to the orders saved in this run.
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();
            KS2_RetailOrderDownloadLog retailOrderDownloadLog = new KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };

            StringBuilder sbLog = new StringBuilder();
            sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]尚品平台订单，参数：timeFrom={2}，timeTo={3}",
               Utils.DateTimeNowString(),
               _ksCustomerEx.KSCustomer_ID,
               timeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
               timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // The log row is inserted before any download so that a row exists even if the
                // download throws; the finally block then updates it.
                _dalKS2_RetailOrderDownloadLog.Insert(retailOrderDownloadLog);

                int orderTotal = 0;
                // orderTotal is the total reported by the API's GetPurchaseOrder call, not the
                // number of entities that were converted or saved.
                DownloadOnlineOrder(timeFrom, timeTo, guid, out orderTotal);

                retailOrderDownloadLog.OrderTotal = orderTotal;
                sbLog.AppendLine(string.Format("[{0}]共下载{1}个订单",
                    Utils.DateTimeNowString(),
                    retailOrderDownloadLog.OrderTotal.ToString()));

                // Code 1 means success and -1 means failure; on success Msg stays unset, so the
                // log row's Msg is taken from an unset value.
                result.Code = 1;
                retailOrderDownloadLog.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;

                retailOrderDownloadLog.IsDownloadSucceed = false;
                sbLog.AppendLine(string.Format("[{0}]下载异常",
                    Utils.DateTimeNowString()));
                sbLog.AppendLine(ex.Message);
                sbLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                retailOrderDownloadLog.TimeEndDownload = DateTime.Now;
                retailOrderDownloadLog.Msg = result.Msg;

                sbLog.AppendLine();
                sbLog.AppendLine();
                // The text log is saved in the finally block, so it is written on both success and
                // failure.
                Log.SaveLog(sbLog.ToString());

                //产生下载日志。
                _dalKS2_RetailOrderDownloadLog.Update(retailOrderDownloadLog);
            }
            return result;
        }

        /// <summary>
        /// 通过订单号搜索订单
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // Unlike the time-window download, this path writes no download log row; failures go
            // only to Log.SaveLog.
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();
            try
            {
                List<KS2_RetailOrderInfo> orderList = GetOnlineOrder(eOrderIDList);
                _orderProcess.SaveByList(orderList, guid);
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                Log.SaveLog("线上订单下载", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns success at once, without calling the platform.
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult result = new ApiResult();
            result.Code = 1;
            return result;
        }

        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="guid">订单Guid</param>
        /// <returns></returns>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            List<KS2_RetailOrderInfo> list = new List<KS2_RetailOrderInfo>();
            List<PurchaseOrderDetail> purchaseOrderList = _apiClient.GetPurchaseOrder(timeFrom, timeTo, out total);
            // Return orders are fetched for the same window, so that they can be matched to
            // purchase orders by delivery number.
            List<ReturnOrder> returnOrderList = _apiClient.GetReturnOrder(timeFrom, timeTo);
            DataTable shipDnTable = _orderProcess.GetSopDeliveryOrderNoDT(returnOrderList);
            // The table built from the return orders' delivery numbers is used to look up existing
            // retail orders, which map EOrderID to ShangPinDeliveryNo.
            DataTable dtRetailOrder = new Kingshop.Dal.KS2_RetailOrderProcess().GetShangPinRetailOrderTable(shipDnTable);
            List<ReturnOrder> returnOrderInfoList = null;
            while (purchaseOrderList.Count > 0)
            {
                List<PurchaseOrderDetail> listDetail = purchaseOrderList.FindAll(m => m.SopPurchaseOrderNo ==
                        purchaseOrderList[0].SopPurchaseOrderNo);

                // Single quotes are doubled so the order number is a valid DataTable.Select string
                // literal; for example O'1 becomes 'O''1'.
                DataRow[] rowArr = dtRetailOrder.Select(string.Format("EOrderID='{0}'", ConvertService.ConvertToString(listDetail[0].SopPurchaseOrderNo).Replace("'", "''")));
                // Returns are attached only when this order already exists as a retail order with
                // a delivery number; otherwise null is passed on.
                if (rowArr.Length > 0)
                {
                    returnOrderInfoList = returnOrderList.FindAll(m => m.SopDeliveryOrderNo != null && m.SopDeliveryOrderNo == rowArr[0]["ShangPinDeliveryNo"].ToString());
                }
                else
                {
                    returnOrderInfoList = null;
                }

                try
                {
                    KS2_RetailOrderInfo entity = _orderProcess.Trade2Entity(listDetail);

                    entity.IsFx = false;

                    string itemDetail;
                    // Goods lines are built from the whole group, and the out string is stored in
                    // OrderDetailNoStr.
                    entity.KS2_RetailOrderGoods = _orderProcess.TradeOrder2Entity(listDetail, returnOrderInfoList, out itemDetail);
                    entity.OrderDetailNoStr = itemDetail;
                    list.Add(entity);
                }
                catch (ExceptionHelper ex)
                {
                    string orderID = ConvertService.ConvertToString(listDetail[0].SopPurchaseOrderNo);
                    KS2_EOrderDownloadLog errorEntity = new KS2_EOrderDownloadLog
                    {
                        EOrderID = orderID,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(errorEntity);
                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", orderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
                // The removal sits after the try/catch so that a group which failed is still
                // removed; without it the loop would never end.
                purchaseOrderList.RemoveAll(m => m.SopPurchaseOrderNo == listDetail[0].SopPurchaseOrderNo);
            }
            // All converted orders are saved in a single call, after every group has been
            // processed.
            _orderProcess.SaveByList(list, guid);

            return true;
        }

        /// <summary>
        /// 通过订单获取线上订单。
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> list = new List<KS2_RetailOrderInfo>();

            foreach (string item in eOrderIDList)
            {
                // One API call is made per requested order ID, and the response can hold lines for
                // several purchase order numbers, which are grouped below.
                List<PurchaseOrderDetail> listDetail = _apiClient.GetPurchaseOrder(item);

                while (listDetail.Count > 0)
                {
                    List<PurchaseOrderDetail> listSplitDetail = listDetail.FindAll(m => m.SopPurchaseOrderNo ==
                        listDetail[0].SopPurchaseOrderNo);

                    try
                    {
                        KS2_RetailOrderInfo entity = _orderProcess.Trade2Entity(listSplitDetail);
                        entity.IsFx = false;
                        string itemDetail;
                        // No return orders are matched when downloading by ID.
                        entity.KS2_RetailOrderGoods = _orderProcess.TradeOrder2Entity(listSplitDetail, null, out itemDetail);
                        entity.OrderDetailNoStr = itemDetail;
                        list.Add(entity);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string orderID = ConvertService.ConvertToString(listSplitDetail[0].SopPurchaseOrderNo);
                        KS2_EOrderDownloadLog errorEntity = new KS2_EOrderDownloadLog
                        {
                            EOrderID = orderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(errorEntity);
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", orderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }

                    // This removal also follows the catch, so a failing group cannot make the
                    // while loop repeat forever.
                    listDetail.RemoveAll(m => m.SopPurchaseOrderNo == listSplitDetail[0].SopPurchaseOrderNo);
                }
            }
            return list;
        }
    }
}
