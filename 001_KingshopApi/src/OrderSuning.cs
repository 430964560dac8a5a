/*
 * Downloads Suning orders for a time window or by order code, converts each with
 * OrderProcessSuning.TransToEntity and saves them through SaveByList under one GUID per call. The
 * time-window path moves its start 13 minutes earlier, inserts a download log row before it starts
 * and updates it in a finally block, and writes a text log. It queries each status code in turn
 * and splits the window into slices of at most one day. An ExceptionHelper thrown while converting
 * one order is logged and that order is skipped, while other exceptions fail the whole call with
 * Code -1.
 */
using System;
using System.Collections.Generic;
using Kingshop.IApi;
using Kingshop.Entity;
using System.Text;
using CommonExtend;
using ConvertService = Torvoza.Core.ConvertService;
using Kingshop.Api.Suning;

namespace Kingshop.Api
{
    public class OrderSuning : IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        private readonly OrderProcessSuning _orderProcess;
        /// <summary>
        /// Holds the batch-level download log row for time-window downloads.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives a KS2_EOrderDownloadLog row for each order that fails conversion.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();

        public OrderSuning(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessSuning(ksCustomerEx);
        }

        /// <summary>
        /// 通过订单号搜索订单
        /// </summary>
        /// <param name="eOrderIDList"></param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // This path writes no download log row; failures go only to Log.SaveLog.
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
        /// 通过订单搜索下载时间段内订单。
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // The start is moved 13 minutes earlier before the log row is built, so the row
            // records the widened start; for example 10:00 becomes 09:47.
            timeFrom = timeFrom.AddMinutes(-13);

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
            sbLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]苏宁平台订单，参数：timeFrom={2}，timeTo={3}",
               Utils.DateTimeNowString(),
               _ksCustomerEx.KSCustomer_ID,
               timeFrom.ToString("yyyy-MM-dd HH:mm:ss"),
               timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // The row is inserted first so that a record exists even if the download throws;
                // the finally block updates it.
                _dalKS2_RetailOrderDownloadLog.Insert(retailOrderDownloadLog);
                List<KS2_RetailOrderInfo> orderList = GetOnlineOrder(timeFrom, timeTo);

                // OrderTotal counts only the entities that were converted, excluding skipped
                // orders, and it is set before saving.
                retailOrderDownloadLog.OrderTotal = orderList.Count;
                sbLog.AppendLine(string.Format("[{0}]共获取{1}个线上订单",
                    Utils.DateTimeNowString(),
                    retailOrderDownloadLog.OrderTotal.ToString()));

                // If saving throws, OrderTotal is already set but IsDownloadSucceed ends up false
                // and Code is -1.
                _orderProcess.SaveByList(orderList, guid);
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
                Log.SaveLog(sbLog.ToString());

                //产生下载日志。
                _dalKS2_RetailOrderDownloadLog.Update(retailOrderDownloadLog);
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
        /// 通过订单获取线上订单。
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(DateTime startTime, DateTime endTime)
        {
            List<KS2_RetailOrderInfo> list = new List<KS2_RetailOrderInfo>();
            // Each status code is queried separately, and only these four codes are requested.
            string[] arrstates = { "10", "20", "30", "15" };//10.等待付款,15已付款,20待发货(未打印),30待收货(已经全部发货，无拆单),40完成,50取消(客服取消或到期自动作废)
            foreach (string states in arrstates)
            {
                // The window is reset for each status, so every status covers the full range.
                DateTime fromTime = startTime;
                DateTime toTime = endTime;
                // Full one-day (86400-second) slices are queried while more than a day remains.
                // For example, a one-day input widened by 13 minutes gives one full slice followed
                // by a 13-minute remainder, and a 2.5-day window gives two slices and a half-day
                // remainder.
                while ((toTime - fromTime).TotalSeconds > 86400)
                {
                    List<orderQuery> statusList = _apiClient.GetOrderList(fromTime, fromTime.AddSeconds(86400), states);
                    foreach (orderQuery entity in statusList)
                    {
                        try
                        {
                            KS2_RetailOrderInfo detail = _orderProcess.TransToEntity(entity);
                            list.Add(detail);
                        }
                        catch (ExceptionHelper ex)
                        {
                            string orderID = ConvertService.ConvertToString(entity.orderCode);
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
                    }
                    // Each slice ends where the next one starts, so the boundary instant is passed
                    // to the API twice.
                    fromTime = fromTime.AddSeconds(86400);
                }
                // The remainder is at most one day and is queried only when it is positive. A
                // window that is exactly a multiple of a day still ends here with a full-day
                // remainder, and a start at or after the end queries nothing.
                if (toTime > fromTime)
                {
                    List<orderQuery> statusList = _apiClient.GetOrderList(fromTime, toTime, states);
                    foreach (orderQuery entity in statusList)
                    {
                        try
                        {
                            KS2_RetailOrderInfo detail = _orderProcess.TransToEntity(entity);
                            list.Add(detail);
                        }
                        catch (ExceptionHelper ex)
                        {
                            string orderID = ConvertService.ConvertToString(entity.orderCode);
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
                    }
                }
            }
            return list;
        }

        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> list = new List<KS2_RetailOrderInfo>();
            // All requested codes are sent in one API call rather than one call per code.
            List<orderQuery> statusList = _apiClient.GetOrderList(eOrderIDList);
            foreach (orderQuery entity in statusList)
            {
                try
                {
                    KS2_RetailOrderInfo detail = _orderProcess.TransToEntity(entity);
                    list.Add(detail);
                }
                catch (ExceptionHelper ex)
                {
                    string orderID = ConvertService.ConvertToString(entity.orderCode);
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
            }
            return list;
        }
    }
}
