/*
 * Downloads orders from the JuMei platform for one shop and saves them as retail orders. The
 * time-range Download records a download-log row, splits the range into windows of at most 24
 * hours, and passes each window to DownloadOnlineOrder. DownloadOnlineOrder pages through
 * ApiClient, converts each order with OrderProcessJuMei, and saves the results in batches. The
 * ID-list Download fetches specific orders through GetOnlineOrder and saves them all at once. All
 * of these share the shop record, API client and order processor that the constructor builds from
 * the same KSCustomerEx.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kingshop.IApi;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.Api.JuMei;
using Torvoza.Core;
using Kingshop.Dal;
namespace Kingshop.Api
{
    public class OrderJuMei : IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly OrderProcessJuMei _orderProcess;

        /// <summary>
        /// Holds the per-run log row for the time-range Download: it is inserted before any
        /// fetching and updated in the finally block.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Used to write the per-order failure records when an order cannot be converted.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();

        public OrderJuMei(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;

            this._apiClient = new ApiClient(ksCustomerEx);
            this._orderProcess = new OrderProcessJuMei(ksCustomerEx);
        }

        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            string guid = CommonExtend.Utils.NewGuid();
            ApiResult apiResult = new ApiResult();
            Kingshop.Entity.KS2_RetailOrderDownloadLog log = new Kingshop.Entity.KS2_RetailOrderDownloadLog
                 {
                     GUID = guid,
                     KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                     TimeFrom = timeFrom,
                     TimeTo = timeTo,
                     TimeStartDownload = DateTime.Now
                 };

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]聚美优品平台订单，参数：timeFrom={2}，timeTo={3}",
                        CommonExtend.Utils.DateTimeNowString(), this._ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // The row is inserted before the download starts and updated in finally, so a
                // failed run still gets its end time and message recorded.
                _dalKS2_RetailOrderDownloadLog.Insert(log);

                int total = 0;

                // Widens the range 32 minutes into the past, so windows overlap the previous run.
                timeFrom = timeFrom.AddMinutes(-32);
                DateTime tm;
                // Cuts the range into 24-hour windows. For example, 00:00 to 12:00 the next day
                // becomes 23:28 the day before to 12:00, a span of 36h32m. The first window is
                // 23:28 to 23:28, and the remaining 12h32m goes to the final call below. A span of
                // exactly 24 hours skips this loop and is handled by the final call.
                while ((timeTo - timeFrom).TotalHours > 24)
                {
                    tm = timeFrom.AddHours(24);
                    DownloadOnlineOrder(timeFrom, tm, guid, out total);
                    log.OrderTotal += total;

                    timeFrom = tm;
                }
                // Runs only if some range is left. If the original timeTo is more than 32 minutes
                // before timeFrom, nothing is fetched and OrderTotal stays at its initial value.
                if (timeTo > timeFrom)
                {
                    DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                    log.OrderTotal += total;
                }            
                
                sb.AppendLine(string.Format("[{0}]共下载{1}个订单", CommonExtend.Utils.DateTimeNowString(), log.OrderTotal.ToString()));
                apiResult.Code = 1;
                log.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                // Any exception not handled per order, including API failures, ends the whole run,
                // even if earlier windows were already saved.
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;

                log.IsDownloadSucceed = false;
                sb.AppendLine(string.Format("[{0}]下载异常", CommonExtend.Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                log.TimeEndDownload = DateTime.Now;
                log.Msg = apiResult.Msg;

                sb.AppendLine();
                sb.AppendLine();
                CommonExtend.Log.SaveLog(sb.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(log);
            }

            return apiResult;
        }
        public ApiResult Download(List<string> eOrderIDList)
        {
            string guid = CommonExtend.Utils.NewGuid();
            ApiResult apiResult = new ApiResult();            
            try
            {
                // This path writes no download-log row. The new guid only tags the orders saved by
                // this call.
                List<KS2_RetailOrderInfo> orderList = GetOnlineOrder(eOrderIDList);
                _orderProcess.SaveByList(orderList, guid);
                apiResult.Code = 1;
            }
            catch (Exception ex)
            {
                apiResult.Code = -1;
                apiResult.Msg = ex.Message;

                CommonExtend.Log.SaveLog("线上订单下载", ex);
            }

            return apiResult;
        }
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult apiResult = new ApiResult();
            apiResult.Code = 1;

            return apiResult;
        }

        #region private method
        /// <summary>
        /// The total counts every order the API returned, including orders whose conversion failed
        /// and were skipped.
        /// </summary>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            List<KS2_RetailOrderInfo> orderList = new List<KS2_RetailOrderInfo>();
            total = 0;

            int pageIndex = 1;
            // Fetches pages of 50, starting at page 1, until the API reports no further page.
            int pageSize = 50;
            bool hasNext = false;
            do
            {
                //从平台接口获取订单            
                List<JuMeiOrderInfo> onlineOrderList = _apiClient.GetOrderBatchList(timeFrom, timeTo, pageIndex, pageSize, out hasNext);
                total += onlineOrderList.Count;

                //读取订单详情
                foreach (JuMeiOrderInfo order in onlineOrderList)
                {
                    try
                    {
                        KS2_RetailOrderInfo entity = _orderProcess.TransToEntity(order);
                        orderList.Add(entity);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string eorderid = ConvertService.ConvertToString(order.order_id);
                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog { EOrderID = eorderid, KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID, CreatedTime = DateTime.Now, Msg = ex.Message };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                        CommonExtend.Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eorderid, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                }

                // Saves once the buffer reaches the processor's batch size. The list is passed by
                // ref so the save can clear it for the next pages.
                if (orderList.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref orderList, guid);
                }

                pageIndex++;
            }
            while (hasNext);

            //保存剩余的订单
            _orderProcess.SaveAndClearRetailOrder(ref orderList, guid);

            return true;
        }

        /// <summary>
        /// 获取指定线上订单
        /// </summary>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> orderList = new List<KS2_RetailOrderInfo>();

            //从平台接口获取订单            
            List<JuMeiOrderInfo> onlineOrderList = _apiClient.GetOrderList(eOrderIDList);


            //读取订单详情
            foreach (JuMeiOrderInfo order in onlineOrderList)
            {
                try
                {
                    KS2_RetailOrderInfo entity = _orderProcess.TransToEntity(order);
                    orderList.Add(entity);
                }
                catch (ExceptionHelper ex)
                {
                    string eorderid = ConvertService.ConvertToString(order.order_id);
                    KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog { EOrderID = eorderid, KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID, CreatedTime = DateTime.Now, Msg = ex.Message };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                    CommonExtend.Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eorderid, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
            }

            return orderList;
        }
        #endregion
    }
}
