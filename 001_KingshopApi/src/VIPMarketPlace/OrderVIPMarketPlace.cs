/*
 * Downloads a store's marketplace orders, converts them to retail order entities and hands them to
 * OrderProcessVIPMarketPlace for saving under a GUID that is generated per run. The time-range
 * Download writes a download-log row, runs DownloadOnlineOrder and records the outcome.
 * DownloadOnlineOrder reads the order total, walks the result pages, converts each order through
 * TransToEntity and saves in batches. TransToEntity adds product lines and a refund status taken
 * from cancel info to the converted header. The ID-list Download fetches single orders and saves
 * them the same way. The ApiClient, the converter and the DAL objects belong to each instance and
 * are shared by all these methods.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using System;
using System.Collections.Generic;
using System.Text;
using vipapis.marketplace.delivery;

namespace Kingshop.Api.VIPMarketPlace
{
    public class OrderVIPMarketPlace : IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly OrderProcessVIPMarketPlace _orderProcess;

        /// <summary>
        /// All three collaborators are built from the same customer configuration, so API calls and
        /// saved entities refer to the same store.
        /// </summary>
        public OrderVIPMarketPlace(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessVIPMarketPlace(ksCustomerEx);
        }

        #region IOrder 成员

        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Used to write a failure record for each order whose conversion throws ExceptionHelper.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();
        private readonly KS2_RetailOrderProcess KS2_OrderProcessDal = new KS2_RetailOrderProcess();
        /// <summary>
        /// Downloads all orders created in the given range and returns Code 1 on success or -1 with
        /// the exception message on failure. The download-log row is inserted first and updated in
        /// finally, so the end time and success flag are written whether the download succeeds or
        /// fails.
        /// </summary>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            var guid = Guid.NewGuid().ToString();
            var result = new ApiResult();
            var log = new Kingshop.Entity.KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            var logger = new StringBuilder();
            logger.AppendLine(string.Format("[{0}]开始下载店铺[{1}]唯品会MarketPlace平台订单，参数：timeFrom={2}，timeTo={3}",
                                            CommonExtend.Utils.DateTimeNowString(),
                                            _ksCustomerEx.KSCustomer_ID,
                                            timeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                                            timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // An Insert failure is caught below like any download error, and the finally block
                // still calls Update for the same log object.
                _dalKS2_RetailOrderDownloadLog.Insert(log);
                int total;
                var totalCount = 0;//总数
                //下载线上订单
                DownloadOnlineOrder(timeFrom, timeTo, "", guid,out total);
                totalCount += total;

                log.OrderTotal = totalCount;
                logger.AppendLine(string.Format("[{0}]共下载{1}个订单", CommonExtend.Utils.DateTimeNowString(), log.OrderTotal));

                result.Code = 1;
                log.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;

                log.IsDownloadSucceed = false;

                logger.AppendLine(string.Format("[{0}]下载异常", CommonExtend.Utils.DateTimeNowString()));
                logger.AppendLine(ex.Message);
                logger.AppendLine(ex.StackTrace);
            }
            finally
            {
                log.TimeEndDownload = DateTime.Now;
                // result.Msg is set only in the catch block, so a successful run stores whatever
                // default Msg the new ApiResult had.
                log.Msg = result.Msg;
                logger.AppendLine();
                logger.AppendLine();
                CommonExtend.Log.SaveLog(logger.ToString());

                _dalKS2_RetailOrderDownloadLog.Update(log);
            }
            return result;
        }

        /// <summary>
        /// Downloads each listed order by its platform id, one at a time. The returned ApiResult is
        /// always a fresh default one, whatever happened per order. A null list throws, and any
        /// exception other than ExceptionHelper stops the remaining ids.
        /// </summary>
        public ApiResult Download(List<string> eOrderIDList)
        {
            foreach (var eOrderID in eOrderIDList)
            {
                DownloadOrderByEOrderID(eOrderID);
            }
            return new ApiResult();
        }
        /// <summary>
        /// Always returns true; the number of orders kept is reported through total. Example: a
        /// total of 120 with a page size of 50 gives 120 % 50 = 20, so the page count is 2 + 1 = 3.
        /// Pages 3, 2 and 1 are then fetched, in that order. A total of 0 gives 0 pages, and the
        /// final save is still called with the empty list.
        /// </summary>
        private bool DownloadOnlineOrder(DateTime startTime, DateTime endTime, string status, string guid,out int total)
        {
            total = 0;
            List<KS2_RetailOrderInfo> list = new List<KS2_RetailOrderInfo>();
            var orderTotal = GetOrderTotal(startTime, endTime, status);
            int pageCount;
            const int pageSize = 50;
            pageCount = (orderTotal % pageSize) == 0 ? orderTotal / pageSize : (orderTotal / pageSize) + 1;
            while (pageCount > 0)
            {
                //获取线上订单
                var orderList = GetOrderList(startTime, endTime, status, pageCount, pageSize);
                total = total + orderList.Count;
                foreach (var order in orderList)
                {
                    // Orders with shipping method 1 are skipped and taken off the running count,
                    // so they are neither converted nor exported.
                    if ((order.GetShipping_method()) == 1)
                    {
                        total = total - 1;
                        orderTotal--;
                        continue;
                    }
                    try
                    {
                        var apiOrder = TransToEntity(order);
                        list.Add(apiOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        //记录下载
                        var eOrderId = ConvertService.ConvertToString(order.GetOrder_id());
                        var log = new KS2_EOrderDownloadLog
                        {
                            EOrderID = eOrderId,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        // The insert is started but not awaited, and the loop goes on to the next
                        // order.
                        _dalKS2_RetailOrderStatusLog.InsertAsync(log);

                        CommonExtend.Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eOrderId, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                    // The export call sits outside the try, so an order with Is_export "0" is
                    // marked exported even when its conversion failed above.
                    if (!string.IsNullOrEmpty(order.GetOrder_id()) && order.GetIs_export() == "0")
                    {
                        _apiClient.ExportOrderByOrderId(order.GetOrder_id());
                    }
                }
                //分批处理订单
                if (list.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref list, guid);
                }
                pageCount--;
            }
            //处理剩余订单
            _orderProcess.SaveAndClearRetailOrder(ref list, guid);
            return true;
        }
        /// <summary>
        /// Each call gets its own GUID and saves only the orders the API returned for that one id.
        /// A null or empty result saves nothing.
        /// </summary>
        private void DownloadOrderByEOrderID(string EOrderID)
        {
            var guid = Guid.NewGuid().ToString();
            List<KS2_RetailOrderInfo> list = new List<KS2_RetailOrderInfo>();
            List<SovOrder> orderList=_apiClient.GetOrderByEOrderID(EOrderID);
            if(orderList!=null&&orderList.Count>0)
            {
                foreach (var order in orderList)
                {
                    try
                    {
                        var apiOrder = TransToEntity(order);
                        list.Add(apiOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        //记录下载
                        var eOrderId = ConvertService.ConvertToString(order.GetOrder_id());
                        var log = new KS2_EOrderDownloadLog
                        {
                            EOrderID = eOrderId,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(log);

                        CommonExtend.Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eOrderId, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                }
                _orderProcess.SaveAndClearRetailOrder(ref list, guid);
            }
        }
       

        /// <summary>
        /// Requests page 1 with a page size of 1 only to read the reported total; a missing total
        /// counts as 0.
        /// </summary>
        private int GetOrderTotal(DateTime startTime, DateTime endTime, string status)
        {
            var total = 0;
            //获取订单汇总
            var res = _apiClient.GetOrderList(startTime, endTime, status,1,1);
            total = res.GetTotal().HasValue ? res.GetTotal().Value : 0;
            return total;
        }

        private List<SovOrder> GetOrderList(DateTime startTime, DateTime endTime, string status, int pageIndex, int pageSize)
        {
            var res = _apiClient.GetOrderList(startTime, endTime, status, pageIndex, pageSize);
            return res.GetOrders();
        }
        /// <summary>
        /// 转单主单
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public KS2_RetailOrderInfo TransToEntity(SovOrder order)
        {
            KS2_RetailOrderInfo retailOrderInfo = _orderProcess.TransOrderToEntity(order);
            //获取订单详情
            if (!string.IsNullOrEmpty(order.GetOrder_id()))
            {
                var orderProducts = _apiClient.GetOrderProductByOrderID(order.GetOrder_id());
                var refundStatus = "";
                // Status 9 starts the refund status at "SUCCESS"; cancel info below can override
                // it.
                if (retailOrderInfo.OrderStatusID == 9)
                {
                    refundStatus = "SUCCESS";//退款状态：实际退款成功
                }
                var cancelInfo = _apiClient.BatchGetCancelInfo(order.GetOrder_id());
                if (cancelInfo != null
                    && cancelInfo.GetCancelInfos() != null
                    && cancelInfo.GetCancelInfos().Count > 0)
                {
                    // Only the first cancel record is read. Audit status 1 to 4 maps to one of the
                    // four strings below; a null status or any other value keeps the earlier
                    // refund status. Example: header status 9 with audit status 3 gives
                    // "SELLER_REFUSE_BUYER".
                    var refundStatusID = cancelInfo.GetCancelInfos()[0].GetAudit_status();
                    if (refundStatusID != null)
                    {
                        if (refundStatusID.Value == 1)
                            refundStatus = "WAIT_SELLER_AGREE";
                        if (refundStatusID.Value == 2)
                            refundStatus = "SUCCESS";
                        if (refundStatusID.Value == 3)
                            refundStatus = "SELLER_REFUSE_BUYER";
                        if (refundStatusID.Value == 4)
                            refundStatus = "CLOSED";
                    }
                }
                if (orderProducts != null
                    && orderProducts.Count > 0)
                {
                    // Only the first element returned by the product lookup supplies goods lines.
                    if (orderProducts[0].GetOrder_products() != null
                        && orderProducts[0].GetOrder_products().Count > 0)
                    {
                        foreach (var orderProduct in orderProducts[0].GetOrder_products())
                        {
                            if (orderProduct != null)
                            {
                                var retailOrderGoods = _orderProcess.TransOrderGoodsToEntity(orderProduct);
                                if (retailOrderGoods != null)
                                {
                                    // Example: order id "A1" and barcode "B2" give the line id
                                    // "vipmpA1B2". Every line in the order gets the same refund
                                    // status.
                                    retailOrderGoods.EOrderGoodsID = "vipmp" + retailOrderInfo.EOrderID + retailOrderGoods.BarCode;
                                    retailOrderGoods.RefundStatus = refundStatus;
                                }
                                //添加明细到主单
                                if (retailOrderInfo.KS2_RetailOrderGoods == null)
                                {
                                    retailOrderInfo.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();
                                }
                                retailOrderInfo.KS2_RetailOrderGoods.Add(retailOrderGoods);
                            }
                        }
                    }
                }
            }
            return retailOrderInfo;
        }

        /// <summary>
        /// Not available for this platform; callers get NotSupportedException.
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
