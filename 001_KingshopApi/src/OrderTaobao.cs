/*
 * Downloads one store's orders from the online platform's order feed. Each JSON response is turned
 * into KS2_RetailOrderInfo records through OrderProcessTaobao, and the records are saved in
 * batches tagged with a GUID made for each run. The constructor reads the store's platform setting
 * once and fixes flags that choose which order kinds the time-range download fetches (normal,
 * distribution, Jinxiao) and which call reads normal orders. Download(timeFrom, timeTo) wraps the
 * work in a download-log row that is inserted first and updated in finally. Download(ids) fetches
 * given trade IDs, and the stock-out check passes it the IDs it finds missing. A mapping failure
 * of type ExceptionHelper is logged and that order skipped, while a response that parses to no
 * order aborts the run.
 */
using Kingshop.Api.Taobao;
using Kingshop.Dal;
using Kingshop.Entity;
using KS2_EOrderDownloadLog = Kingshop.Entity.KS2_EOrderDownloadLog;
using Kingshop.IApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Top.Api.Domain;
using Top.Api.Parser;
using Top.Api.Response;

namespace Kingshop.Api
{
    /// <summary>
    /// One instance serves one store: the customer, the API client and the option flags are all
    /// fixed in the constructor and read by every method.
    /// </summary>
    public class OrderTaobao : IOrder
    {
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Writes the per-run download log row that Download(timeFrom, timeTo) inserts before
        /// fetching and updates in its finally block.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives the KS2_EOrderDownloadLog entries that the mapping catch blocks create, one for
        /// each order that fails to map.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();
        /// <summary>
        /// Built with the same _apiClient as this class, so the order processor and the download
        /// loops share one client for the store.
        /// </summary>
        private readonly OrderProcessTaobao _orderProcess;
        private readonly ApiClient _apiClient;

        /// <summary>
        /// Set in the constructor from the option text; it gates the normal-order part of both the
        /// time-range download and the stock-out check.
        /// </summary>
        private readonly bool _isDownloadNormaOrder;
        /// <summary>
        /// In DownloadOnlineOrder this flag takes effect only when _ksCustomerEx.IsFenXiao is also
        /// true; GetOnlineOrder(DateTime, DateTime) checks this flag alone.
        /// </summary>
        private readonly bool _isDownloadDistributionOrder;
        /// <summary>
        /// Like the distribution flag, DownloadOnlineOrder uses it only together with
        /// _ksCustomerEx.IsFenXiao.
        /// </summary>
        private readonly bool _isDownloadJinxiaoOrder;

        /// <summary>
        /// When true, normal orders are read through _apiClient.GetOrders; when false, through
        /// _apiClient.GetOrdersLog.
        /// </summary>
        private readonly bool _isCloseEcoLog;

        /// <summary>
        /// All options are read here once. A change to the stored settings is seen only by
        /// instances created after it.
        /// </summary>
        public OrderTaobao(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(_ksCustomerEx);
            _orderProcess = new OrderProcessTaobao(ksCustomerEx, _apiClient);

            KS2_Options _dalKS2_Options = new KS2_Options();
            // The three flags below are substring tests on this one string, so a single value can
            // turn on several kinds. For example, text holding both "分销订单" and "正常销售订单" sets the
            // distribution and normal flags and leaves the Jinxiao flag false.
            string optionsObject = _dalKS2_Options.GetOptions(ksCustomerEx.KSCustomer_ID, EOptionsKey.RetailPlatformSetting);
            this._isDownloadDistributionOrder = optionsObject.Contains("分销订单");
            this._isDownloadJinxiaoOrder = optionsObject.Contains("经销商订单");
            this._isDownloadNormaOrder = optionsObject.Contains("正常销售订单");

            // Unlike the platform setting above, this option is read without the customer ID.
            this._isCloseEcoLog = ConvertService.ConvertToBool(_dalKS2_Options.GetOptionsData("IsCloseECOLog"));
        }

        /// <summary>
        /// Fetches each given trade ID, maps the results and saves them with one SaveByList call
        /// under a new GUID. It returns Code 1 on success. On any exception it returns Code -1 with
        /// the message, and no download-log row is written.
        /// </summary>
        public ApiResult Download(List<string> eOrderIDList)
        {
            string guid = CommonExtend.Utils.NewGuid();
            ApiResult result = new ApiResult();
            try
            {
                // SaveByList runs only after the whole list is built, so an exception while
                // fetching any ID leaves no orders saved by this call.
                List<KS2_RetailOrderInfo> retailOrderInfos = GetOnlineOrder(eOrderIDList);
                _orderProcess.SaveByList(retailOrderInfos, guid);
                result.Code = 1;
            }
            catch (Exception ex) 
            {
                result.Code = -1;
                result.Msg = ex.Message;
                CommonExtend.Log.SaveLog("线上订单下载",ex);
            }
            return result;
        }
        /// <summary>
        /// Downloads every enabled order kind for the time window. The run is recorded both in a
        /// KS2_RetailOrderDownloadLog row and in a text log built in _logBuilder.
        /// </summary>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            string guid = CommonExtend.Utils.NewGuid();
            ApiResult result = new ApiResult();
            Kingshop.Entity.KS2_RetailOrderDownloadLog _downLoadLog = new Kingshop.Entity.KS2_RetailOrderDownloadLog
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            StringBuilder _logBuilder = new StringBuilder();
            _logBuilder.AppendLine(string.Format("[{0}]开始下载店铺[{1}]淘宝平台订单，参数：timeFrom={2}，timeTo={3}", CommonExtend.Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                // Inserting before the download means the row exists even if fetching throws. The
                // finally block then updates the same object with the end time, the success flag
                // and the message.
                _dalKS2_RetailOrderDownloadLog.Insert(_downLoadLog);
                int total;
                // total is the sum of the counts reported by the count calls for each enabled
                // kind, not the number of records that mapped and were saved.
                DownloadOnlineOrder(timeFrom,timeTo,guid, ref _logBuilder, out total);
                // Set only on success; after an exception OrderTotal keeps whatever value the
                // entity starts with.
                _downLoadLog.OrderTotal = total;
                _logBuilder.AppendLine(string.Format("[{0}]共下载{1}个订单",CommonExtend.Utils.DateTimeNowString(),_downLoadLog.OrderTotal.ToString()));
                result.Code = 1;
                _downLoadLog.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                _downLoadLog.IsDownloadSucceed = false;
                _logBuilder.AppendLine(string.Format("[{0}]下载异常",CommonExtend.Utils.DateTimeNowString()));
                _logBuilder.AppendLine(ex.Message);
                _logBuilder.AppendLine(ex.StackTrace);
            }
            finally
            {
                _downLoadLog.TimeEndDownload = DateTime.Now;
                // result.Msg is assigned only in the catch block, so on success the log row gets
                // ApiResult's default message.
                _downLoadLog.Msg = result.Msg;
                _logBuilder.AppendLine();
                _logBuilder.AppendLine();
                // The text log is written on both success and failure, and always before the row
                // update below.
                CommonExtend.Log.SaveLog(_logBuilder.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(_downLoadLog);
            }
           
            return result;

        }
        /// <summary>
        /// Finds orders that are still waiting for the seller to ship but are not yet stored, and
        /// downloads them. Only the normal-order flag leads to any fetching here. It returns Code 1
        /// unless an exception escapes, and the text log is saved in finally.
        /// </summary>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            string guid = CommonExtend.Utils.NewGuid();
            StringBuilder _logBuilder = new StringBuilder();
            ApiResult result = new ApiResult();
            _logBuilder.AppendLine(string.Format("[{0}]开始下载店铺[{1}]淘宝平台等待卖家出库的订单，参数：timeTo={2}", CommonExtend.Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeTo.ToString("yyyy-MM-dd HH:mm:ss")));
            try
            {
                if (_isDownloadNormaOrder)
                {
                    // Calls the private overload, which takes a GUID instead of returning an
                    // ApiResult.
                    DownloadWaitSellerStockOutOrders(timeTo, guid);
                }
                else
                {
                    _logBuilder.AppendLine("不需要下载普通订单");
                }
                if(_isDownloadDistributionOrder && _ksCustomerEx.IsFenXiao)
                {
                    _logBuilder.AppendLine("分销订单漏单检测功能未开发");
                }
                if (_isDownloadJinxiaoOrder && _ksCustomerEx.IsFenXiao)
                {
                    _logBuilder.AppendLine("经销订单漏单检测功能未开发");
                }

                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                _logBuilder.AppendLine(string.Format("[{0}]下载异常", CommonExtend.Utils.DateTimeNowString()));
                _logBuilder.AppendLine(ex.Message);
                _logBuilder.AppendLine(ex.StackTrace);
            }
            finally
            {
                _logBuilder.AppendLine(string.Format("[{0}]下载结束", CommonExtend.Utils.DateTimeNowString()));
                _logBuilder.AppendLine();
                _logBuilder.AppendLine();
                CommonExtend.Log.SaveLog(_logBuilder.ToString());
            }
            return result;

        }
        /// <summary>
        /// Pages through trade IDs whose status is WAIT_SELLER_SEND_GOODS, created within one
        /// calendar month ending at timeTo. Each page's IDs are passed to Download(ids) after
        /// filtering out known ones.
        /// </summary>
        private void DownloadWaitSellerStockOutOrders(DateTime timeTo, string guid)
        {
            int pageNumber = 1;
            int pageSize = 100;
            bool isHasNext = true;
            while (isHasNext)
            {
                // The name of the call that GetDataTable makes, paired with the anonymous
                // parameter object below.
                string fields = "Orders.GetTradeIds";
                object paramObject = new {
                    sellerNick=_ksCustomerEx.SellerNo,
                    Status = "WAIT_SELLER_SEND_GOODS",
                    StartCreated = timeTo.AddMonths(-1),
                    EndCreated = timeTo,
                    PageNo = pageNumber,
                    PageSize = pageSize
                };
                // .Result blocks this thread until the call's task completes.
                DataTable dt = _apiClient.GetDataTable(fields, paramObject).Result;
                // A page shorter than pageSize ends the loop. For example, 250 IDs give pages of
                // 100, 100 and 50, and the third page stops it. With exactly 200 IDs, a third
                // request returns 0 rows and stops it then.
                isHasNext = dt.Rows.Count == pageSize;
                pageNumber++;
                if (dt.Rows.Count > 0)
                {
                    List<string> onlineOrderIDs = new List<string>();
                    foreach (DataRow item in dt.Rows)
                    {
                        onlineOrderIDs.Add(item["tid"].ToString());
                    }
                    // Only the IDs the order processor reports as absent are kept, so already
                    // stored orders are not fetched again.
                    List<string> notExistsList = _orderProcess.GetNotExistsOrderIDs(onlineOrderIDs, guid);
                    if (notExistsList.Count > 0)
                    {
                        // Download(ids) catches its own exceptions and its ApiResult is not read
                        // here, so a failed page does not stop later pages.
                        Download(notExistsList);
                    }
                }
            }
        }
        /// <summary>
        /// Runs the enabled kinds in a fixed order (normal, distribution, Jinxiao), adds their
        /// counts into total and logs each step into sb. It returns true whenever no exception
        /// escapes.
        /// </summary>
        private bool DownloadOnlineOrder(DateTime timeFrom,DateTime timeTo,string guid,ref StringBuilder sb,out int total)
        {

            total = 0;
            if (_isDownloadNormaOrder)
            {
                sb.AppendLine(string.Format("[{0}]下载普通订单-开始", CommonExtend.Utils.DateTimeNowString()));
                // The normal download is first, so its out value simply replaces the initial 0 in
                // total.
                DownloadNormalOrder(timeFrom, timeTo, guid,out total);
                sb.AppendLine(string.Format("[{0}]下载普通订单-{1}条记录", CommonExtend.Utils.DateTimeNowString(), total.ToString()));
            }
            if (_isDownloadDistributionOrder && _ksCustomerEx.IsFenXiao)
            {
                sb.AppendLine(string.Format("[{0}]下载分销订单-开始", CommonExtend.Utils.DateTimeNowString()));
                int count;
                DownloadOnlinePurchaseOrder(timeFrom,timeTo,guid, out  count);
                total = total + count;
                sb.AppendLine(string.Format("[{0}]下载分销订单-{1}条记录", CommonExtend.Utils.DateTimeNowString(), count.ToString()));
            }
            if (_isDownloadJinxiaoOrder && _ksCustomerEx.IsFenXiao)
            {
                sb.AppendLine(string.Format("[{0}]下载经销订单-开始", CommonExtend.Utils.DateTimeNowString()));
                int count;
                DownLoadJinxiaoDealer(timeFrom,timeTo,guid, out  count);
                total = total + count;
                sb.AppendLine(string.Format("[{0}]下载经销订单-{1}条记录",CommonExtend.Utils.DateTimeNowString(),count.ToString()));
            }
            return true;
        }
        /// <summary>
        /// Downloads normal orders for the window. Orders are saved every time the pending list
        /// reaches the processor's batch size, refund rows gathered during mapping are saved
        /// alongside them, and anything left is saved after the last page.
        /// </summary>
        private bool DownloadNormalOrder(DateTime timeFrom, DateTime timeTo, string guid,out int total )
        {
            List<KS2_RetailOrderInfo> retailOrderInfos = new List<KS2_RetailOrderInfo>();
            KS2_OnlineRefund dalKS2_OnlineRefund = new KS2_OnlineRefund();
            // Starts from an empty table with the refund layout. TradeMapToEntity receives it by
            // ref and may add rows while mapping each trade.
            DataTable dt_refund = dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            int totalOrders = _apiClient.GetOrdersCount(_ksCustomerEx.SellerNo, timeFrom, timeTo);
            total = totalOrders;
            int allPages;
            int pageSize = 30;
            // Ceiling division: 65 orders give 65 / 30 = 2 with remainder 5, so 3 pages, and 60
            // orders give exactly 2. With 0 orders the loop is skipped, but the final save still
            // runs with an empty list.
            allPages = totalOrders % pageSize == 0 ? totalOrders / pageSize : totalOrders / pageSize + 1;
            // allPages counts down, so pages are requested last to first; 3 pages are fetched as
            // 3, 2, 1.
            while (allPages > 0)
            {
                DataSet dsTrades = _isCloseEcoLog ? 
                    _apiClient.GetOrders(_ksCustomerEx.SellerNo, timeFrom, timeTo, allPages, pageSize, _ksCustomerEx.SessionKey):
                    _apiClient.GetOrdersLog(_ksCustomerEx.SellerNo, timeFrom, timeTo, allPages, pageSize,_ksCustomerEx.SessionKey);
                foreach (DataRow dr in dsTrades.Tables[0].Rows)
                {
                    // Each row's jdp_response column holds one trade's JSON, which is parsed into
                    // the platform SDK's response type.
                    TradeFullinfoGetResponse response = new TopJsonParser<TradeFullinfoGetResponse>().Parse(dr["jdp_response"].ToString());
                    // This plain Exception is not caught by the ExceptionHelper handler below. It
                    // ends the run, but batches already saved stay saved.
                    if (response.Trade == null)
                    {
                        throw new Exception("通过RDS下载订单异常，通过TradeFullinfoGetResponse转换数据返回null值。");
                    }
                    try
                    {
                        KS2_RetailOrderInfo retailOrderInfo = _orderProcess.TradeMapToEntity(response.Trade,ref dt_refund);
                        retailOrderInfos.Add(retailOrderInfo);
                    }
                    catch (ExceptionHelper ex)
                    {
                        // Only ExceptionHelper failures are absorbed. The order is recorded in the
                        // status log and the text log with its error code, and the loop moves on
                        // without it.
                        string eOrderID = ConvertService.ConvertToString(response.Trade.Tid);
                        KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                        {
                            EOrderID = eOrderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                        CommonExtend.Log.SaveLog("DownloadNormalOrder",
                            string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message,
                                ConvertService.ConvertToString(ex.errorCode)));
                    }
                }
                // Checked once per page, so a flush can overshoot the threshold. If
                // OrderBatchSaveAmount were 100 and every trade mapped, the first flush would
                // happen after 4 pages, at 120 records.
                if (!(retailOrderInfos.Count < _orderProcess.OrderBatchSaveAmount))
                {
                    // The list is passed by ref, so later Adds go to whatever list the save call
                    // leaves in this variable.
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrderInfos, guid);
                    // Refund rows are flushed on the same cadence as orders. The table is then
                    // cleared so the same rows are not saved again.
                    if (dt_refund.Rows.Count > 0)//售后运单号处理
                    {
                        dalKS2_OnlineRefund.SaveOnlineRefund(dt_refund);
                        dt_refund.Clear();
                    }
                }
                allPages--;
            }
            
            // Saves the last partial batch; the call is made even when the list is empty.
            _orderProcess.SaveAndClearRetailOrder(ref retailOrderInfos, guid);//将剩余的订单处理掉

            // Catches refund rows added after the last in-loop flush.
            if (dt_refund.Rows.Count > 0)//售后运单号处理
            {
                dalKS2_OnlineRefund.SaveOnlineRefund(dt_refund);
                dt_refund.Clear();
            }
            return true;
        }
        /// <summary>
        /// Same count-then-page-backwards scheme as DownloadNormalOrder, for purchase orders. There
        /// is no refund table, and only the first purchase order in each response is mapped.
        /// </summary>
        private bool DownloadOnlinePurchaseOrder(DateTime timeFrom,DateTime timeTo,string guid,out int total)
        {
            List<KS2_RetailOrderInfo> retailOrderInfos = new List<KS2_RetailOrderInfo>();
            int totalOrders = _apiClient.GetPurchaseOrdersCount(_ksCustomerEx.SellerNo, timeFrom, timeTo);
            total = totalOrders;
            int allPages;
            int pageSize = 30;
            allPages = totalOrders % pageSize == 0 ? totalOrders / pageSize : totalOrders / pageSize + 1;
            while (allPages > 0)
            {
                DataSet ds = _apiClient.GetPurchaseOrders(_ksCustomerEx.SellerNo, timeFrom, timeTo, allPages, pageSize);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    //分销订单的转换对象是采购订单PurchaseOrder
                    FenxiaoOrdersGetResponse response = new TopJsonParser<FenxiaoOrdersGetResponse>().Parse(dr["jdp_response"].ToString());
                    // An empty or missing purchase-order list aborts the whole run here, unlike
                    // GetOnlinePurchaseOrder, which skips such rows.
                    if (response.PurchaseOrders == null || response.PurchaseOrders.Count == 0)
                    {
                        throw new Exception("通过RDS下载订单异常，通过FenxiaoOrdersGetResponse转换数据返回null值。");
                    }
                    else
                    {
                        // Any further purchase orders in the same response are ignored.
                        PurchaseOrder tempOrder = response.PurchaseOrders[0];
                        try
                        {
                            KS2_RetailOrderInfo retailOrderInfo = _orderProcess.PurchaseOrderMapToEntity(tempOrder);
                            retailOrderInfos.Add(retailOrderInfo);
                        }
                        catch (ExceptionHelper ex)
                        {
                            string eOrderID = ConvertService.ConvertToString(tempOrder.Id);
                            KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                            {
                                EOrderID = eOrderID,
                                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                                CreatedTime = DateTime.Now,
                                Msg = ex.Message
                            };
                            _dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                            CommonExtend.Log.SaveLog("DownloadNormalOrder",
                                string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message,
                                    ConvertService.ConvertToString(ex.errorCode)));
                        }
                    }
                }
                // Batch flush check once per page, as in DownloadNormalOrder.
                if (!(retailOrderInfos.Count < _orderProcess.OrderBatchSaveAmount))
                {
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrderInfos, guid);
                }
                allPages--;
            }
            
            _orderProcess.SaveAndClearRetailOrder(ref retailOrderInfos, guid);//将剩余的订单处理掉
            return true;
        }
        /// <summary>
        /// Reads Jinxiao orders with Newtonsoft JObject navigation instead of the SDK parser, and
        /// maps every dealer_order in each response row, not just the first.
        /// </summary>
        public bool DownLoadJinxiaoDealer(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            List<KS2_RetailOrderInfo> retailOrderInfos = new List<KS2_RetailOrderInfo>();
            int totalOrders = _apiClient.GetJinxiaoOrdersCount(_ksCustomerEx.SellerNo, timeFrom, timeTo);
            total = totalOrders;
            int allPages;
            int pageSize = 30;
            allPages = totalOrders % pageSize == 0 ? totalOrders / pageSize : totalOrders / pageSize + 1;
            while (allPages > 0)
            {
                DataSet ds = _apiClient.GetJinxiaoOrdersLog(_ksCustomerEx.SellerNo, timeFrom, timeTo, allPages, pageSize);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    //经销订单的对象dealer_order
                    JObject jobj = (JsonConvert.DeserializeObject(dr["jdp_response"].ToString())) as JObject;
                    // Indexing a key that is absent yields null and the next indexer then throws,
                    // so a response lacking this path ends the run.
                    JToken myJToken = jobj["fenxiao_dealer_requisitionorder_query_response"]["dealer_orders"]["dealer_order"];
                    List<dealer_order> dealerOrder = (myJToken.ToObject<List<dealer_order>>());
                    // A present but empty dealer_order array also aborts the run.
                    if (dealerOrder == null || dealerOrder.Count == 0)
                    {
                        throw new Exception("通过RDS下载订单异常，通过dealer_order转换数据返回null值。");
                    }
                    foreach (var v in dealerOrder)
                    {
                        try
                        {
                            KS2_RetailOrderInfo retailOrderInfo = _orderProcess.JinXiaoOrderMapToEntity(v);
                            retailOrderInfos.Add(retailOrderInfo);
                        }
                        catch (ExceptionHelper ex)
                        {
                            string eOrderID = ConvertService.ConvertToString(v.dealer_order_id);
                            KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                            {
                                EOrderID = eOrderID,
                                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                                CreatedTime = DateTime.Now,
                                Msg = ex.Message
                            };
                            _dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                            CommonExtend.Log.SaveLog("DownloadNormalOrder",
                                string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message,
                                    ConvertService.ConvertToString(ex.errorCode)));
                        }
                    }
                    // Unlike the other two loops, the batch check runs after each response row
                    // rather than after each page.
                    if (!(retailOrderInfos.Count < _orderProcess.OrderBatchSaveAmount))
                    {
                        _orderProcess.SaveAndClearRetailOrder(ref retailOrderInfos, guid);
                    }
                }
                allPages--;
            }
            // Saves whatever remains below the batch size once all pages are done.
            _orderProcess.SaveAndClearRetailOrder(ref retailOrderInfos, guid);//将剩余的订单处理掉
            return true;
        }
        /// <summary>
        /// Collects normal orders page by page in ascending order, saves gathered refund rows, then
        /// appends purchase orders when the distribution flag is set. Everything is returned to the
        /// caller unsaved apart from the refunds.
        /// </summary>
        private List<KS2_RetailOrderInfo> GetOnlineOrder (DateTime timeFrom, DateTime timeTo)
        {
            //根据时间段获取订单
            List<KS2_RetailOrderInfo> retailOrderInfos = new List<KS2_RetailOrderInfo>();

            KS2_OnlineRefund dalKS2_OnlineRefund = new KS2_OnlineRefund();
            DataTable dt_refund = dalKS2_OnlineRefund.GetOnlinRefundEmpty();

            int totalOrders = _apiClient.GetOrdersCount(_ksCustomerEx.SellerNo ,timeFrom, timeTo);
            int page = 1;   //页
            int pageSize = 30; //以30为一页去请求
            // The loop is entered only when there is at least one order, and the break below ends
            // it. For 65 orders: page 1 gives 30 < 65, page 2 gives 60 < 65, and page 3 gives 90
            // >= 65, so it stops after 3 requests.
            while (totalOrders > 0)
            {
                DataSet dsTrades = _apiClient.GetOrders(_ksCustomerEx.SellerNo ,timeFrom, timeTo, page, pageSize,_ksCustomerEx.SessionKey);
                foreach (DataRow dr in dsTrades.Tables[0].Rows)
                {
                    TradeFullinfoGetResponse response = new TopJsonParser<TradeFullinfoGetResponse>().Parse(dr["jdp_response"].ToString());
                    if (response.Trade == null)
                    {
                        throw new Exception("通过RDS下载订单异常，通过TradeFullinfoGetResponse转换数据返回null值。");
                    }
                    try
                    {
                        KS2_RetailOrderInfo retailOrderInfo = _orderProcess.TradeMapToEntity(response.Trade, ref dt_refund);
                        retailOrderInfos.Add(retailOrderInfo);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string eOrderID = ConvertService.ConvertToString(response.Trade.Tid);
                        KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                        {
                            EOrderID = eOrderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                        CommonExtend.Log.SaveLog("DownloadNormalOrder",
                            string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message,
                                ConvertService.ConvertToString(ex.errorCode)));
                    }
                }
                if (page * pageSize >= totalOrders)
                {
                    break;
                }
                page += 1;
            }
            if (dt_refund.Rows.Count > 0)//售后运单号处理
            {
                dalKS2_OnlineRefund.SaveOnlineRefund(dt_refund);
                dt_refund.Clear();
            }

            // Only the flag is checked here; _ksCustomerEx.IsFenXiao is not consulted in this
            // path.
            if (_isDownloadDistributionOrder) // 分销订单
            {
                retailOrderInfos.AddRange(GetOnlinePurchaseOrder(timeFrom, timeTo));
            }
            return retailOrderInfos;
        }
        /// <summary>
        /// Makes one GetOrdersByTid call per ID and maps every row it returns. An ID with no rows
        /// adds nothing, and duplicate IDs are fetched and mapped again.
        /// </summary>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> retailOrderInfos = new List<KS2_RetailOrderInfo>();
            KS2_OnlineRefund dalKS2_OnlineRefund = new KS2_OnlineRefund();
            DataTable dt_refund = dalKS2_OnlineRefund.GetOnlinRefundEmpty();
            foreach (string tid in eOrderIDList)
            {
                DataSet dsTrades = _apiClient.GetOrdersByTid(_ksCustomerEx.SellerNo, tid,_ksCustomerEx.SessionKey);
                foreach (DataRow dr in dsTrades.Tables[0].Rows)
                {
                    TradeFullinfoGetResponse response = new TopJsonParser<TradeFullinfoGetResponse>().Parse(dr["jdp_response"].ToString());
                    if (response.Trade == null)
                    {
                        throw new Exception("通过RDS下载订单异常，通过TradeFullinfoGetResponse转换数据返回null值。");
                    }
                    try
                    {
                        KS2_RetailOrderInfo retailOrderInfo = _orderProcess.TradeMapToEntity(response.Trade, ref dt_refund);
                        retailOrderInfos.Add(retailOrderInfo);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string eOrderID = ConvertService.ConvertToString(response.Trade.Tid);
                        KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                        {
                            EOrderID = eOrderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                        CommonExtend.Log.SaveLog("DownloadNormalOrder",
                            string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message,
                                ConvertService.ConvertToString(ex.errorCode)));
                    }
                }
            }
            // Refund rows are saved here, before the caller saves the returned orders.
            if (dt_refund.Rows.Count > 0)//售后运单号处理
            {
                dalKS2_OnlineRefund.SaveOnlineRefund(dt_refund);
                dt_refund.Clear();
            }
            return retailOrderInfos;
        }
        /// <summary>
        /// Ascending paging over purchase orders, with the same break rule as GetOnlineOrder. It
        /// returns mapped entities without saving them.
        /// </summary>
        private List<KS2_RetailOrderInfo> GetOnlinePurchaseOrder(DateTime timeFrom,DateTime timeTo)
        {
            //根据时间段获取订单
            List<KS2_RetailOrderInfo> retailOrderInfos = new List<KS2_RetailOrderInfo>();
            int totalOrders = _apiClient.GetPurchaseOrdersCount(_ksCustomerEx.SellerNo,timeFrom,timeTo);
            int page = 1;   //页
            int pageSize = 30; //以30为一页去请求
            while (totalOrders > 0)
            {
                DataSet ds = _apiClient.GetPurchaseOrders(_ksCustomerEx.SellerNo,timeFrom,timeTo,page,pageSize);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    //分销订单的转换对象是采购订单PurchaseOrder
                    FenxiaoOrdersGetResponse response = new TopJsonParser<FenxiaoOrdersGetResponse>().Parse(dr["jdp_response"].ToString());
                    // Rows with no purchase orders are skipped silently rather than aborting the
                    // download.
                    if (response.PurchaseOrders == null || response.PurchaseOrders.Count == 0)
                    {
                    }
                    else
                    {
                        PurchaseOrder tempOrder = response.PurchaseOrders[0];
                        try
                        {
                            KS2_RetailOrderInfo retailOrderInfo = _orderProcess.PurchaseOrderMapToEntity(tempOrder);
                            retailOrderInfos.Add(retailOrderInfo);
                        }
                        catch (ExceptionHelper ex)
                        {
                            string eOrderID = ConvertService.ConvertToString(tempOrder.Id);
                            KS2_EOrderDownloadLog downloadLog = new KS2_EOrderDownloadLog
                            {
                                EOrderID = eOrderID,
                                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                                CreatedTime = DateTime.Now,
                                Msg = ex.Message
                            };
                            _dalKS2_RetailOrderStatusLog.InsertAsync(downloadLog);
                            CommonExtend.Log.SaveLog("DownloadNormalOrder",string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message,ConvertService.ConvertToString(ex.errorCode)));
                        }
                    }
                }
                if (page * pageSize >= totalOrders)
                {
                    break;
                }
                page += 1;
            }
            return retailOrderInfos;
        }
        /// <summary>
        /// Looks the ID up as a normal order, then as a purchase order, then as a Jinxiao order.
        /// The first lookup with rows wins, and orderType records which one it was.
        /// </summary>
        public void DownloadSplitInfo(string EOrderID)
        {
            int orderType = 0; //1：分销，2：经销
            DataSet dsTrades = _apiClient.GetOrdersByTid(_ksCustomerEx.SellerNo, EOrderID,_ksCustomerEx.SessionKey);
            // Each check treats a null DataSet or an empty first table as not found. For example,
            // an empty normal lookup followed by a purchase lookup with rows leaves orderType at
            // 1, and the third lookup is skipped.
            if (dsTrades == null || dsTrades.Tables[0] == null || dsTrades.Tables[0].Rows.Count == 0)
            {
                orderType = 1;
                dsTrades = _apiClient.GetPurchaseOrdersByTid(_ksCustomerEx.SellerNo, EOrderID);
            }
            if (dsTrades == null || dsTrades.Tables[0] == null || dsTrades.Tables[0].Rows.Count == 0)
            {
                orderType = 2;
                dsTrades = _apiClient.GetJinxiaoOrdersByTid(_ksCustomerEx.SellerNo, EOrderID);
            }
            if (dsTrades == null || dsTrades.Tables[0] == null || dsTrades.Tables[0].Rows.Count == 0)
            {
                // Reached only when all three lookups return nothing.
                throw new Exception(string.Format("未下载到{0}的货品信息，请检查卖家昵称或者RDS地址是否正确", EOrderID));
            }
            foreach (DataRow dr in dsTrades.Tables[0].Rows)
            {
                string response = dr["jdp_response"].ToString();
                SaveDeliverySplit(response, orderType);
                // Only the first matching row is saved; the break ends the loop after it.
                break;
            }
        }
        /// <summary>
        /// Builds a five-column table with one row per line item from the response, chosen by
        /// orderType, and saves it in one call. A response that yields no rows throws instead of
        /// saving.
        /// </summary>
        private void SaveDeliverySplit(string response, int orderType)
        {
            DataTable DS = new DataTable();
            DS.Columns.Add("EOrderGoodsID", typeof(string));
            DS.Columns.Add("EOrderId", typeof(string));
            DS.Columns.Add("Outer_Sku_Id", typeof(string));
            DS.Columns.Add("Refund_Status", typeof(string));
            DS.Columns.Add("Num", typeof(int));

            switch (orderType)
            {
                case 0:
                    TradeFullinfoGetResponse responsePT = new TopJsonParser<TradeFullinfoGetResponse>().Parse(response);
                    // Every sub-order of the trade becomes one row, keyed by its Oid.
                    foreach (var item in responsePT.Trade.Orders)
                    {
                        DataRow dr = DS.NewRow();
                        dr["EOrderGoodsID"] = item.Oid;
                        dr["EOrderId"] = responsePT.Trade.Tid;
                        dr["Outer_Sku_Id"] = item.OuterSkuId;
                        dr["Refund_Status"] = item.RefundStatus;
                        dr["Num"] = item.Num;
                        DS.Rows.Add(dr);
                    }
                    break;
                case 1:
                    FenxiaoOrdersGetResponse responseFX = new TopJsonParser<FenxiaoOrdersGetResponse>().Parse(response);
                    if (responseFX.PurchaseOrders == null || responseFX.PurchaseOrders.Count == 0)
                    {
                        // Leaving the table empty here leads to the exception at the end of the
                        // method.
                        break;
                    }
                    PurchaseOrder tempOrder = responseFX.PurchaseOrders[0];
                    foreach (var item in tempOrder.SubPurchaseOrders)
                    {
                        DataRow dr = DS.NewRow();
                        dr["EOrderGoodsID"] = item.FenxiaoId.ToString();
                        dr["EOrderId"] = tempOrder.Id.ToString();
                        dr["Outer_Sku_Id"] = item.SkuOuterId;
                        dr["Num"] = item.Num;

                        // The refund status is looked up only for lines that are closed or
                        // refunding. Other lines leave Refund_Status as DBNull.
                        if (item.Order200Status.Contains("TRADE_CLOSED")
                            || item.Order200Status.Contains("TRADE_REFUNDING"))
                        {
                            // This makes one extra API call per affected line; an empty or null
                            // reply leaves the status unset.
                            string refundResult = _apiClient.GetPurchaseRefundById(item.FenxiaoId.ToString(),_ksCustomerEx.SessionKey);
                            if (!String.IsNullOrEmpty(refundResult))
                            {
                                FenxiaoRefundGetResponse refund = new TopJsonParser<FenxiaoRefundGetResponse>().Parse(refundResult);
                                // The numeric status is turned into text by
                                // ConvertFenxiaoRefundStatus; codes it does not list become an
                                // empty string.
                                dr["Refund_Status"] = ConvertFenxiaoRefundStatus(refund.RefundDetail.RefundStatus);
                            }
                        }

                        DS.Rows.Add(dr);
                    }
                    break;
                case 2:
                    FenxiaoDealerRequisitionorderQueryResponse jinxiaoPT = new TopJsonParser<FenxiaoDealerRequisitionorderQueryResponse>().Parse(response);
                    if (jinxiaoPT.DealerOrders == null || jinxiaoPT.DealerOrders.Count == 0)
                    {
                        break;
                    }
                    // Only the first dealer order in the response is used.
                    DealerOrder dealerOrder = jinxiaoPT.DealerOrders[0];
                    foreach (var item in dealerOrder.DealerOrderDetails)
                    {
                        DataRow dr = DS.NewRow();
                        dr["EOrderGoodsID"] = item.DealerDetailId;
                        dr["EOrderId"] = dealerOrder.DealerOrderId;
                        dr["Outer_Sku_Id"] = item.SkuNumber;
                        // Jinxiao lines carry no refund status, so an empty string is stored for
                        // each.
                        dr["Refund_Status"] = string.Empty;
                        dr["Num"] = item.Quantity;
                        DS.Rows.Add(dr);
                    }
                    break;
            }
            // An empty table means nothing could be parsed, so nothing is saved and the caller
            // gets an exception.
            if (DS.Rows.Count == 0)
            {
                throw new Exception("拆分发货：解析失败，未下载到货品信息");
            }
            KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();
            _dalKS2_RetailOrderProcess.SaveDeliverySplit(DS);
        }
        /// <summary>
        /// Maps a numeric refund code to a status string. Codes 2 and 12 both give
        /// WAIT_BUYER_RETURN_GOODS, and codes 6 and 10 both give SELLER_REFUSE_BUYER. Any code not
        /// listed, such as 7, gives an empty string.
        /// </summary>
        private string ConvertFenxiaoRefundStatus(long refundStatus)
        {
            string result = string.Empty;
            switch (refundStatus)
            {
                case 1:
                    result = "WAIT_SELLER_AGREE";
                    break;
                case 2:
                    result = "WAIT_BUYER_RETURN_GOODS";
                    break;
                case 3:
                    result = "WAIT_SELLER_CONFIRM_GOODS";
                    break;
                case 4:
                    result = "CLOSED";
                    break;
                case 5:
                    result = "SUCCESS";
                    break;
                case 6:
                    result = "SELLER_REFUSE_BUYER";
                    break;
                case 12:
                    result = "WAIT_BUYER_RETURN_GOODS";
                    break;
                case 10:
                    result = "SELLER_REFUSE_BUYER";
                    break;
                default:
                    result = string.Empty;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Counts the modify-SKU notices in the window, then saves them in pages of 50. On every
        /// exit path, including the early returns, the finally block calls ModifySkuAndUnLockOrder
        /// for the store.
        /// </summary>
        public ApiResult DownModifySkuNotify(DateTime dtBegin, DateTime dtEnd)
        {
            ApiResult myResult = new ApiResult();
            myResult.Code = 1;

            CommonExtend.Log.SaveLog("DownModifySkuNotify", "开始下载自助修改SKU通知");
            try
            {
                ResultObject counRes = _apiClient.GetModifySkuNotifyCount(
                    dtBegin, dtEnd, _ksCustomerEx.SellerNo, _ksCustomerEx.AppKey);
                // A count call with Code above 0 is only logged. The method returns with Code
                // still 1, and the finally block still runs.
                if (counRes.Code > 0)
                {
                    CommonExtend.Log.SaveLog("DownModifySkuNotify"
                        , string.Format("自助修改SKU通知下载异常:" + counRes.Message));
                    return myResult;
                }
                // The count drives the paging below; a zero count returns early without requesting
                // any page.
                int _count = ConvertService.ConvertToInt(counRes.Result);
                if (_count == 0)
                {
                    CommonExtend.Log.SaveLog("DownModifySkuNotify", "未获取到自助修改SKU通知");
                    return myResult;
                }

                int _pageno = 1, _pageSize = 50;
                while (true)
                {
                    ResultDataSet resultDS = _apiClient.GetModifySkuNotify(dtBegin, dtEnd , _ksCustomerEx.SellerNo
                        ,_pageno,_pageSize,_ksCustomerEx.AppKey);
                    if (resultDS.Code > 0)
                    {
                        // A failing page throws into the catch below, which sets Code to -1; pages
                        // saved before it stay saved.
                        throw new Exception(resultDS.Message);
                    }
                    else
                    {
                        KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();
                        _dalKS2_RetailOrderProcess.SaveModifySkuNotify(resultDS.Result, _ksCustomerEx.KSCustomer_ID);
                    }

                    // For 120 notices: 1 × 50 < 120 continues, 2 × 50 < 120 continues, and 3 × 50
                    // = 150 breaks, so three pages are requested.
                    if (!(_pageno * _pageSize < _count))
                    {
                        break;
                    }
                    _pageno += 1;
                }

                CommonExtend.Log.SaveLog("DownModifySkuNotify", string.Format("共下载{0}条自助修改SKU通知", _count));
            }
            catch (Exception ex)
            {
                myResult.Code = -1;
                myResult.Msg = ex.Message;
                CommonExtend.Log.SaveLog("DownModifySkuNotify", string.Format("自助修改SKU通知下载异常:" + ex.ToString()));
            }
            finally
            {
                KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new KS2_RetailOrderProcess();
                // Runs after success, after both early returns and after an exception, so this
                // step happens on every call.
                _dalKS2_RetailOrderProcess.ModifySkuAndUnLockOrder(_ksCustomerEx.KSCustomer_ID);
            }
            return myResult;
        }
    }
}
