/*
 * Downloads a shop's orders through Yougou.ApiClient, converts each returned item with
 * OrderProcessYougou.TransToEntity, and saves the results. The time-range Download splits the
 * range into one-day slices. For each slice it queries order types 1, 2 and 3, first asking for
 * the total count and then reading every page, and it saves in batches under one run GUID, with
 * the same download-log row pattern: insert first, update in finally. The ID-list Download fetches
 * each order separately and saves them all together. An ExceptionHelper during conversion is
 * logged for that order, which is then skipped; any other error ends the run with Code -1.
 */
using CommonExtend;
using Kingshop.Entity;
using Kingshop.IApi;
using Torvoza.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace Kingshop.Api
{
    public class OrderYougou : IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly Yougou.ApiClient _apiClient;
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        private readonly OrderProcessYougou _orderProcess;
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();

        public OrderYougou(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;
            this._apiClient = new Yougou.ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessYougou(ksCustomerEx);
        }
        /// <summary>
        /// 下载线上店铺某时间段订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // The GUID ties the download-log row to each batch saved during this run.
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();

            Kingshop.Entity.KS2_RetailOrderDownloadLog downloadLog = new Kingshop.Entity.KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now,
            };
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(string.Format("[{0}]开始下载店铺[{1}]优购平台订单，参数：timeFrom={2}，timeTo={3}",
                Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // Inserted before downloading so the finally block always has a row to update,
                // even when the first API call fails.
                _dalKS2_RetailOrderDownloadLog.Insert(downloadLog);
                int total;
                // The bool result is unused; errors arrive as exceptions and are handled by the
                // catch below.
                DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                downloadLog.OrderTotal = total;
                builder.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), downloadLog.OrderTotal.ToString()));
                result.Code = 1;
                downloadLog.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                downloadLog.IsDownloadSucceed = false;
                builder.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                builder.AppendLine(ex.Message);
                builder.AppendLine(ex.StackTrace);
            }
            finally
            {
                downloadLog.TimeEndDownload = DateTime.Now;
                downloadLog.Msg = result.Msg;
                builder.AppendLine();
                builder.AppendLine();
                Log.SaveLog(builder.ToString());
                // Runs on both outcomes: it stamps the end time, stores Msg (set only on failure)
                // and writes the text log.
                _dalKS2_RetailOrderDownloadLog.Update(downloadLog);
            }
            return result;
        }

        /// <summary>
        /// 批量下载状态为待官方出库订单
        /// </summary>
        /// <param name="timeTo">结束时间</param>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            //优购官方出库这个状态不用管，因为下订单就会变成待出库状态，所以这个方法这里不需要实现。
            ApiResult result = new ApiResult();
            // Reports success without calling the API; the comment above gives the reason for the
            // Yougou flow.
            result.Code = 1;
            return result;
        }

        /// <summary>
        /// 下载指定eOrderID的订单
        /// </summary>
        /// <param name="eOrderIDList"></param>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // One GUID covers the whole list, since all the orders are saved in a single
            // SaveByList call.
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();
            try
            {
                // If any fetch fails, GetOnlineOrder throws, nothing from the list is saved, and
                // the message goes into the result.
                List<KS2_RetailOrderInfo> retailOrderList = GetOnlineOrder(eOrderIDList);
                _orderProcess.SaveByList(retailOrderList, guid);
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

        #region 内部方法
        /// <summary>
        /// 下载线上店铺某时间段订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="guid"></param>
        /// <param name="total"></param>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            // Each day slice is queried once for each of these order types, passed to the API as
            // strings.
            int[] orderTypeArr = new int[] { 1, 2, 3 };
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
            total = 0;
            // Fixed page size used both to work out the page count and for each page request.
            int pageSize = 50;
            while (true)
            {
                // Slices are at most one day long. For example, 1st 00:00 to 2nd 06:00 gives
                // slices 1st 00:00 to 2nd 00:00 and 2nd 00:00 to 2nd 06:00.
                DateTime tempEndTime = timeFrom.AddDays(1);
                if (tempEndTime > timeTo)
                {
                    tempEndTime = timeTo;
                }
                foreach (var orderType in orderTypeArr)
                {
                    // A probe request for page 1 with size 1, used only to read total_count.
                    Yougou.yougou_order_increment_query_response data = _apiClient.GetOrderList(timeFrom, tempEndTime, orderType.ToString(), 1, 1);
                    // Success is the string code "200"; any other code throws with the API's
                    // message and ends the whole run.
                    if (data.code != "200")
                    {
                        throw new Exception(data.message);
                    }
                    var count = ConvertService.ConvertToInt(data.total_count);
                    //开始获取列表详情
                    if (count <= 0) continue;
                    // total adds the count the API reports, so orders later skipped in conversion
                    // are still counted.
                    total += count;
                    // This is the page count rounded up: 120 orders at 50 per page gives 120/50 =
                    // 2 with a remainder, so 3 pages; 100 orders gives 2.
                    int pageIndex = count % pageSize == 0 ? count / pageSize : count / pageSize + 1;
                    // Pages are read from the last one down to page 1.
                    while (pageIndex > 0)
                    {
                        data = _apiClient.GetOrderList(timeFrom, tempEndTime, orderType.ToString(), pageIndex, pageSize);
                        if (data.code != "200")
                        {
                            throw new Exception(data.message);
                        }
                        foreach (Yougou.item item in data.items)
                        {
                            try
                            {
                                KS2_RetailOrderInfo retailOrder = this._orderProcess.TransToEntity(item);
                                retailOrderList.Add(retailOrder);
                            }
                            catch (ExceptionHelper ex)
                            {
                                // Failed orders are logged under their order_sub_no.
                                string orderId = item.order_sub_no.ConvertToString();
                                KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                                {
                                    EOrderID = orderId,
                                    KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                                    CreatedTime = DateTime.Now,
                                    Msg = ex.Message
                                };
                                this._dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                                Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", orderId, ex.Message, ex.errorCode.ConvertToString()));
                            }
                        }
                        // Flushes once the buffer reaches the processor's batch size; the check
                        // runs after each page, not after each item.
                        if (retailOrderList.Count >= this._orderProcess.OrderBatchSaveAmount)
                        {
                            _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
                        }
                        pageIndex--;
                    }
                }
                // Stops after the slice that reached timeTo; otherwise the next slice starts where
                // this one ended.
                if (tempEndTime >= timeTo) break;
                timeFrom = tempEndTime;
            }
            // The final flush saves the orders left over from the last partial batch.
            _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
            return true;
        }

        /// <summary>
        /// 获取已经下载的线上订单
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            // Fetches each order number with its own call and converts it; a non-200 reply throws,
            // and the orders collected so far are lost.
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();
            foreach (string eOrderID in eOrderIDList)
            {
                var data = this._apiClient.GetOrderInfo(eOrderID);
                if (data.code != "200")
                {
                    throw new Exception(data.message);
                }
                try
                {
                    KS2_RetailOrderInfo retailOrder = this._orderProcess.TransToEntity(data.item);
                    retailOrderList.Add(retailOrder);
                }
                catch (ExceptionHelper ex)
                {
                    // The failure row is keyed by the item's order_sub_no rather than the number
                    // that was asked for.
                    string orderId = data.item.order_sub_no.ConvertToString();
                    KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                    {
                        EOrderID = orderId,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message
                    };
                    this._dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                    Log.SaveLog("DownloadNormalOrder", string.Format("线上订单号:{0}. {1}({2})", orderId, ex.Message, ex.errorCode.ConvertToString()));
                }
            }

            return retailOrderList;
        }
        #endregion
    }

}
