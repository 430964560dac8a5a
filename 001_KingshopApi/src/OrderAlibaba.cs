/*
 * Downloads Alibaba platform orders for one customer shop, either by a list of online order IDs or
 * by a time window. Each platform order is converted into a retail order entity, and the list is
 * handed to the order processor to be saved under a new per-run GUID. Only the time-window path
 * keeps a download-log record: it is inserted before fetching and updated in the finally block
 * with the end time, the order count and the success flag. Orders that fail conversion with
 * ExceptionHelper are logged one by one and skipped. Any other exception ends the run with Code -1
 * and the exception message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CommonExtend;
using Kingshop.Api.Alibaba;
using Kingshop.Dal;
using Kingshop.Entity;
using Kingshop.IApi;

namespace Kingshop.Api
{
    // 阿里巴巴(AliBaba)
    public class OrderAlibaba : IOrder
    {
        /// <summary>
        /// Customer context whose KSCustomer_ID is stamped into every log record; the constructor
        /// also passes it to the API client and the order processor.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx = null;
        private readonly ApiClient _apiClient;
        private readonly OrderProcessAlibaba _orderProcess;
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Used by both GetOnlineOrder overloads to insert a per-order failure record for each
        /// order whose conversion throws ExceptionHelper.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();

        public OrderAlibaba(KSCustomerEx ksCustomerEx)
        {
            this._ksCustomerEx = ksCustomerEx;
            this._apiClient = new ApiClient(ksCustomerEx);
            this._orderProcess = new OrderProcessAlibaba(ksCustomerEx);
        }

        public ApiResult Download(List<string> eOrderIDList)
        {
            // Identifies this run to SaveByList; unlike the time-window overload, this path writes
            // no download-log record.
            string guid = CommonExtend.Utils.NewGuid();
            ApiResult result = new ApiResult();

            try
            {
                List<KS2_RetailOrderInfo> retailOrderList = this.GetOnlineOrder(eOrderIDList);

                this._orderProcess.SaveByList(retailOrderList, guid);

                // Success is reported once SaveByList returns, even if some orders were skipped
                // during conversion.
                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;

                // Errors here go only to the text log, since no download-log row exists for
                // ID-list downloads.
                Log.SaveLog("线上订单下载", ex);
            }

            return result;
        }

        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            string guid = CommonExtend.Utils.NewGuid();
            ApiResult result = new ApiResult();

            // The log entity is created before the try so that the finally block can update it on
            // every path.
            Kingshop.Entity.KS2_RetailOrderDownloadLog log = new Kingshop.Entity.KS2_RetailOrderDownloadLog()
            {
                GUID = guid,
                KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now,
            };

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]阿里巴巴平台订单，参数：timeFrom={2}，timeTo={3}",
                Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // The record is inserted first so that the finally block's Update has a row to
                // change; if this insert throws, the catch still runs and Update is still
                // attempted.
                _dalKS2_RetailOrderDownloadLog.Insert(log);

                List<KS2_RetailOrderInfo> retailOrderList = GetOnlineOrder(timeFrom, timeTo);

                // Counts only orders that converted to a non-null entity, not those skipped by the
                // per-order catch.
                log.OrderTotal = retailOrderList.Count;
                sb.AppendLine(string.Format("[{0}]共获取{1}个线上订单", Utils.DateTimeNowString(), log.OrderTotal.ToString()));

                _orderProcess.SaveByList(retailOrderList, guid);

                result.Code = 1;
                log.IsDownloadSucceed = true;
            }

            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;

                log.IsDownloadSucceed = false;

                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            finally
            {
                log.TimeEndDownload = DateTime.Now;
                // result.Msg is set only in the catch, so a successful run stores whatever
                // ApiResult leaves there by default.
                log.Msg = result.Msg;

                sb.AppendLine();
                sb.AppendLine();

                Log.SaveLog(sb.ToString());

                //更新下载日志
                _dalKS2_RetailOrderDownloadLog.Update(log);
            }

            return result;
        }

        /// <summary>
        /// Reports Code 1 without contacting the platform, so callers see this step as completed.
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            //线下的阿里巴巴不下载无法下载未确认发货的订单
            var apiResult = new ApiResult();
            apiResult.Code = 1;
            return apiResult;
        }

        /// <summary>
        /// 根据时间段获取线上订单
        /// </summary>
        /// <returns>
        /// 线上订单
        /// </returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(DateTime timeFrom, DateTime timeTo)
        {
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();

            string status = string.Empty;

            var orderModelList = this._apiClient.GetOrderList(timeFrom, timeTo, status);

            foreach (OrderModel orderModel in orderModelList)
            {
                // Only ExceptionHelper is caught per order; any other exception leaves the loop
                // and reaches Download's catch, failing the whole run.
                try
                {
                    KS2_RetailOrderInfo retailOrderInfo = this._orderProcess.TransToEntity(orderModel);

                    // A null entity drops the order silently, with no failure record.
                    if (retailOrderInfo != null)
                    {
                        // 加入线上零售订单
                        retailOrderList.Add(retailOrderInfo);
                    }
                }
                catch (ExceptionHelper ex)
                {
                    string eOrderId = ConvertService.ConvertToString(orderModel.Id);

                    Kingshop.Entity.KS2_EOrderDownloadLog ksEOrderDownloadLog = new Kingshop.Entity.KS2_EOrderDownloadLog
                    {
                        EOrderID = eOrderId,
                        KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message,
                    };

                    // The insert is started without awaiting, so the loop goes straight on to the
                    // next order.
                    this._dalKS2_RetailOrderStatusLog.InsertAsync(ksEOrderDownloadLog);
                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eOrderId, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
            }

            return retailOrderList;
        }

        /// <summary>
        /// 根据订单编码获取线上订单
        /// </summary>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();

            // Each returned order gets the same conversion and per-order failure handling as the
            // time-window overload.
            var orderModelList = this._apiClient.GetOrderList(eOrderIDList);

            foreach (OrderModel orderModel in orderModelList)
            {
                try
                {
                    KS2_RetailOrderInfo retailOrderInfo = this._orderProcess.TransToEntity(orderModel);

                    if (retailOrderInfo != null)
                    {
                        // 加入线上零售订单
                        retailOrderList.Add(retailOrderInfo);
                    }
                }
                catch (ExceptionHelper ex)
                {
                    string eOrderId = ConvertService.ConvertToString(orderModel.Id);

                    Kingshop.Entity.KS2_EOrderDownloadLog ksEOrderDownloadLog = new Kingshop.Entity.KS2_EOrderDownloadLog
                    {
                        EOrderID = eOrderId,
                        KSCustomer_ID = this._ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message,
                    };

                    this._dalKS2_RetailOrderStatusLog.InsertAsync(ksEOrderDownloadLog);
                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eOrderId, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
            }

            return retailOrderList;
        }
    }
}
