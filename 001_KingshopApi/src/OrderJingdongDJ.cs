/*
 * Pulls JD Daojia orders for one shop and passes them to OrderProcessJingdongDJ for conversion and
 * saving, either for a time window or for a list of order IDs. The time-window path wraps
 * DownloadOnlineOrder in a download-log row and a text log. DownloadOnlineOrder pages through the
 * whole window at 20 orders per page without slicing it, using the shop's MarketID. Orders that
 * fail conversion with ExceptionHelper are logged one by one and skipped, while other exceptions
 * end the run as a -1 result. A request for orders awaiting stock-out reports success without
 * doing anything.
 */
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using CommonExtend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// 京东到家：下载订单
    /// </summary>
    public class OrderJingdongDJ : IOrder
    {
        /// <summary>
        /// Supplies the shop ID for log rows and the MarketID that every time-window query needs.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        private readonly JingdongDJ.ApiClient _apiClient;
        private readonly OrderProcessJingdongDJ _orderProcess;
        private readonly Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives per-order failure entries when conversion throws ExceptionHelper.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();

        /// <summary>
        /// 初始化构造对象
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderJingdongDJ(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new JingdongDJ.ApiClient(_ksCustomerEx);
            _orderProcess = new OrderProcessJingdongDJ(ksCustomerEx);
        }

        /// <summary>
        /// 下载订单
        /// </summary>
        /// <param name="timeFrom">下载的起始时间</param>
        /// <param name="timeTo">下载的截止时间</param>
        /// <returns>1：成功；其他：失败</returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();

            #region 下载日志

            // Inserted before the download and updated in the finally block with end time, total,
            // success flag and message, whether or not the download throws.
            Entity.KS2_RetailOrderDownloadLog model = new Entity.KS2_RetailOrderDownloadLog()
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]京东到家平台订单，参数：timeFrom={2}，timeTo={3}",
                Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            #endregion

            try
            {
                _dalKS2_RetailOrderDownloadLog.Insert(model);

                int total;
                DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                // This total is the platform's reported count, not the number of orders converted
                // or saved.
                model.OrderTotal = total;
                sb.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), model.OrderTotal.ToString()));

                result.Code = 1;
                model.IsDownloadSucceed = true;
            }
            catch (Exception exp)
            {
                result.Code = -1;
                result.Msg = exp.Message;

                #region 下载日志

                model.IsDownloadSucceed = false;
                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(exp.Message);
                sb.AppendLine(exp.StackTrace);

                #endregion
            }
            finally
            {
                #region 添加下载日志

                model.TimeEndDownload = DateTime.Now;
                model.Msg = result.Msg;
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());

                _dalKS2_RetailOrderDownloadLog.Update(model);

                #endregion
            }

            return result;
        }

        /// <summary>
        /// 批量下载指定的线上订单
        /// </summary>
        /// <param name="eOrderIDList">线上订单号</param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // Each call gets a fresh batch GUID for the orders it saves.
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();
            try
            {
                var list = GetOnlineOrder(eOrderIDList);
                _orderProcess.SaveByList(list, guid);
                result.Code = 1;//成功
            }
            catch (Exception exp)
            {
                result.Code = -1;//失败
                result.Msg = exp.Message;
                Log.SaveLog("线上订单下载", exp);
            }

            return result;
        }

        /// <summary>
        /// 下载等待卖家出库的订单
        /// </summary>
        /// <param name="timeTo">下载的截止时间</param>
        /// <returns>1：成功；其他：失败</returns>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult result = new ApiResult();
            // Reports success with no API call, so callers that run this for every platform get
            // Code 1 here.
            result.Code = 1;

            //由于京东到家平台无此订单状态，故下载时不做处理

            return result;
        }

        /// <summary>
        /// 下载所有订单
        /// </summary>
        /// <param name="timeFrom">起始时间</param>
        /// <param name="timeTo">截止时间</param>
        /// <param name="guid">批次号</param>
        /// <param name="total">总共下载的订单个数</param>
        /// <returns></returns>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();

            int orderTotal;
            string marketId = _ksCustomerEx.MarketID;
            // A shop without a MarketID fetches nothing: orderTotal is 0, no page is requested,
            // and the final save still runs on the empty list.
            if (string.IsNullOrEmpty(marketId))
            {
                orderTotal = 0;
            }
            else
            {
                // The returned value is treated as an order count and split into pages of 20
                // below.
                orderTotal = _apiClient.GetOrderPageCount(timeFrom, timeTo, marketId);
            }

            total = orderTotal;
            int totalPage;
            int pageSize = 20;

            // Ceiling division: 45 orders give 2 full pages plus 1, so 3 pages, which the loop
            // requests as 3, 2, 1.
            totalPage = orderTotal % pageSize == 0 ? orderTotal / pageSize : (orderTotal / pageSize + 1);
            while (totalPage > 0)
            {
                var orderList = _apiClient.GetOrder(totalPage, timeFrom, timeTo, marketId);
                foreach (var itemOrderMain in orderList)
                {
                    try
                    {
                        KS2_RetailOrderInfo order = _orderProcess.TransToEntity(itemOrderMain);
                        retailOrderList.Add(order);
                    }
                    catch (ExceptionHelper exp)
                    {
                        // Only an ExceptionHelper from conversion is caught: the order is logged
                        // with its ID and error code and left out, and any other exception aborts
                        // the download.
                        string id = Torvoza.Core.ConvertService.ConvertToString(itemOrderMain.orderId);
                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = id,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = exp.Message
                        };

                        _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", id, exp.Message, Torvoza.Core.ConvertService.ConvertToString(exp.errorCode)));
                    }
                }

                // Saves the collected orders once the processor's batch size is reached, so a
                // large window is written in chunks; the call after the loop writes the remainder.
                if (retailOrderList.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
                }

                totalPage--;
            }

            _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);

            return true;
        }

        /// <summary>
        /// 根据线上订单号批量获取订单详情
        /// </summary>
        /// <param name="eOrderIDList">线上订单号列表</param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();

            // All IDs are fetched in one call, and each order is then converted on its own, so one
            // bad order does not drop the rest.
            List<JingdongDJ.OrderMain> orderList = _apiClient.GetOrderList(eOrderIDList);
            foreach (var itemOrderMain in orderList)
            {
                try
                {
                    KS2_RetailOrderInfo order = _orderProcess.TransToEntity(itemOrderMain);
                    retailOrderList.Add(order);
                }
                catch (ExceptionHelper exp)
                {
                    string id = Torvoza.Core.ConvertService.ConvertToString(itemOrderMain.orderId);
                    KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                    {
                        EOrderID = id,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = exp.Message
                    };

                    _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", id, exp.Message, Torvoza.Core.ConvertService.ConvertToString(exp.errorCode)));
                }
            }

            return retailOrderList;
        }
    }
}
