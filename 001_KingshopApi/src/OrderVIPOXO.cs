/*
 * Pulls one shop's OXO orders from the platform into the local retail-order tables and sends
 * stock-out and delivery replies back. Download is the entry point. It writes a download-log row
 * and walks the requested range in windows of at most seven days. For each window it pulls
 * occupied orders, customer returns (unfiltered and type 2) and cancelled orders, then fills in
 * invoice details and express numbers for orders the local queries report as lacking them. Each
 * download helper pages through the platform, gathers rows in a list or DataTable and hands them
 * to OrderProcess whenever they reach its batch size, with a final flush after the last page.
 * Customer returns also feed AutoReturnOXO, which turns matching online refunds into return
 * notices through CreateReturn and GetReturnDataOXO.
 */
using CommonExtend;
using Kingshop.Entity;
using Kingshop.IApi;
using System;
using System.Text;
using Kingshop.Dal;
using System.Collections.Generic;
using vipapis.order;
using vipapis.finance;
using vipapis.delivery;
using System.Data;
using System.Linq;
using Kingshop.Api.VIPOXO;
using com.vip.vop.omni.logistics;


namespace Kingshop.Api
{
    /// <summary>
    /// 订单相关的接口实现类
    /// </summary>
    public class OrderVIPOXO : IOrder
    {
        /// <summary>
        /// Download-log table access: Download inserts one row per run before any platform call and
        /// updates that same row in its finally block.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Retail-order data access used to find orders missing invoice details or express numbers,
        /// store what is fetched, look up source orders for returns and log stock-out replies.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new Kingshop.Dal.KS2_RetailOrderProcess();

        /// <summary>
        /// Shop record shared by every method. KSCustomer_ID keys the local tables, while
        /// RealUserId is parsed to int or long for every platform request, so a non-numeric value
        /// throws FormatException at the first call.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Online-refund data access: supplies the refunds to auto-return and records the outcome
        /// of each return notice.
        /// </summary>
        private readonly Kingshop.Dal.KS2_OnlineRefund _dalKS2_OnlineRefund = new Kingshop.Dal.KS2_OnlineRefund();
        /// <summary>
        /// Platform client built from the same shop record; every remote call in this class goes
        /// through it.
        /// </summary>
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Batch saver whose OrderBatchSaveAmount sets the flush threshold for downloaded orders,
        /// cancellations and returns.
        /// </summary>
        private readonly OrderProcess _orderProcess;

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderVIPOXO(KSCustomerEx ksCustomerEx)
        {
            // Client and batch saver are built from the same shop record, so all three always
            // describe one shop.
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcess(ksCustomerEx);
        }
        #endregion

        /// <summary>
        /// 下载零售订单
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // The same GUID tags the log row and every order and return batch saved during this
            // run, linking saved data back to the log entry.
            var guid = Utils.NewGuid();
            //记录下载日志到数据库
            var result = new ApiResult();
            var logModel = new Kingshop.Entity.KS2_RetailOrderDownloadLog();
            logModel.GUID = guid;
            logModel.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
            logModel.TimeFrom = timeFrom;
            logModel.TimeTo = timeTo;
            logModel.TimeStartDownload = DateTime.Now;

            //创建日志内容由于保存到log文件中
            StringBuilder sblog = new StringBuilder();
            sblog.AppendLine($"[{Utils.DateTimeNowString()}]开始下载店铺[{_ksCustomerEx.KSCustomer_ID}]订单：时间范围[{timeFrom.ToString("yyyy-MM-dd HH:mm:ss")}-{timeTo.ToString("yyyy-MM-dd HH:mm:ss")}]");
            // Everything from the log insert onward is inside the try, so a failure at any stage,
            // including the insert itself, is recorded in result and the finally block still
            // updates the log row and writes the text log.
            try
            {
                //先插入下载日志数据
                _dalKS2_RetailOrderDownloadLog.Insert(logModel);

                #region 下载OXO订单
                // Counters are reused across windows. Only totalindex feeds logModel.OrderTotal;
                // return and cancellation counts go to the text log only.
                int totalindex = 0;
                int totalc = 0;
                int totalp = 0;

                // Worked example: a 16-day range runs this loop twice, for days 0–7 and 7–14, and
                // the block below covers days 14–16. A range of exactly 7 days skips the loop,
                // since 7 is not greater than 7, and is handled whole below.
                while ((timeTo - timeFrom).TotalDays > 7)//最大时间区间为7天，所以如果大于7天，循环分段下
                {
                    DownloaadOnlineOrder(timeFrom, timeFrom.AddDays(7), guid, out totalindex);
                    logModel.OrderTotal += totalindex;
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{totalindex.ToString()}个订单");
                    //开始下载客退单
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]开始下载客退单--");
                    // Returns are fetched twice per window, once with no type filter (null) and
                    // once with type 2. The second call overwrites totalc, so each count is logged
                    // right after its own call.
                    DownWithdrawOrder(timeFrom, timeFrom.AddDays(7), guid,null, out totalc);
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{totalc.ToString()}个客退订单");

                    DownWithdrawOrder(timeFrom, timeFrom.AddDays(7), guid,2, out totalc);
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{totalc.ToString()}个客退订单");

                    //开始下载取消单
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]开始下载取消单--");
                    // Unlike orders and returns, cancellations are saved without this run's GUID.
                    DownCancelledOrders(timeFrom, timeFrom.AddDays(7), out totalp);
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{totalp.ToString()}个客取消单");

                    // Advancing by exactly seven days makes the next window start where this one
                    // ended.
                    timeFrom = timeFrom.AddDays(7);

                }
                // Handles the remainder after the loop, or the whole range when it was seven days
                // or shorter. When timeTo is not after timeFrom, nothing is fetched here.
                if (timeTo > timeFrom)
                {
                    //下载OXO订单
                    DownloaadOnlineOrder(timeFrom, timeTo, guid, out totalindex);
                    logModel.OrderTotal += totalindex;
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{totalindex.ToString()}个订单");
                    //下载OXO客退单
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]开始下载客退单--");
                    DownWithdrawOrder(timeFrom, timeTo, guid, null,out totalc);
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{totalc.ToString()}个客退订单");
                    DownWithdrawOrder(timeFrom, timeTo, guid, 2, out totalc);
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{totalc.ToString()}个客退订单");

                    //下载OXO取消单
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]开始下载取消单--");
                    DownCancelledOrders(timeFrom, timeTo, out totalp);
                    sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{totalp.ToString()}个客取消单");
                }


                //开始下载开票信息
                sblog.AppendLine($"[{Utils.DateTimeNowString()}]开始下载开票信息--");
                // Invoice and express lookups run once per call, whatever the range. They work
                // from the local tables rather than the time window, so they also pick up orders
                // stored by earlier runs.
                DownInvoiceInfo();
                //开始下载物流单号
                sblog.AppendLine($"[{Utils.DateTimeNowString()}]开始下载物流单号--");
                DownExpressNo();

                #endregion

                // Code 1 and IsDownloadSucceed are set only after every stage has returned without
                // throwing.
                result.Code = 1;
                sblog.AppendLine($"[{Utils.DateTimeNowString()}]共下载{logModel.OrderTotal}个订单");
                logModel.IsDownloadSucceed = true;

            }
            catch (Exception ex)
            {
                // A failure in any window stops the remaining windows and later stages, but
                // batches already flushed stay saved.
                result.Code = -1;
                result.Msg = ex.Message;
                logModel.IsDownloadSucceed = false;
                sblog.AppendLine($"[{Utils.DateTimeNowString()}]下载异常");
                sblog.AppendLine(ex.Message);
                sblog.AppendLine(ex.StackTrace);

            }
            finally
            {
                //更新日志结果
                logModel.TimeEndDownload = DateTime.Now;
                // Msg stays null on success and carries the exception message on failure.
                logModel.Msg = result.Msg;

                // 保存日志
                sblog.AppendLine();
                sblog.AppendLine();
                Log.SaveLog(sblog.ToString());
                // Update reuses logModel, so the row inserted at the start receives the end time,
                // order total and success flag.
                _dalKS2_RetailOrderDownloadLog.Update(logModel);
            }
            return result;
        }
        /// <summary>
        /// OXO  下载零售订单 物流单号
        /// </summary>
        private void DownExpressNo()
        {
            // Fills in express numbers for this shop's stored orders that have none, asking the
            // platform for logistics tracks in batches of up to 50 order ids.
            DataTable dt = _dalKS2_RetailOrderProcess.GetNoExpressNoOrder(_ksCustomerEx.KSCustomer_ID);
            if (dt.Rows.Count > 0)
            {
                // The queue lets each pass take up to 50 ids; with 120 pending orders the platform
                // is called three times, with 50, 50 and 20 ids.
                Queue<string> queue = new Queue<string>();
                foreach (DataRow dr in dt.Rows)
                {
                    queue.Enqueue(dr["EOrderID"].ConvertToString());
                }

                while (queue.Count > 0)
                {
                    List<string> lstDownExpress = new List<string>();
                    for (int i = 0; i < 50; i++)
                    {
                        if (queue.Count > 0)
                        {
                            lstDownExpress.Add(queue.Dequeue());
                        }
                        else
                        {
                            break;
                        }
                    }
                    LogisticsTrackRequest request = new LogisticsTrackRequest();
                    request.SetVendor_id(int.Parse(_ksCustomerEx.RealUserId));
                    request.SetOrder_id(lstDownExpress);
                    LogisticsTrackResponse response = _apiClient.GetOrderLogisticsTrack(request);
                    List<com.vip.vop.omni.logistics.Order> lstOrder = response.GetOrders();
                    // A null order list skips only this batch; the loop goes on with the next ids
                    // in the queue.
                    if (lstOrder != null)
                    {
                        // dt is reused to hold results, because the ids it held are already in the
                        // queue.
                        dt = new DataTable();
                        dt.Columns.Add("EOrderID");
                        dt.Columns.Add("ExpressNo");
                        foreach (com.vip.vop.omni.logistics.Order item in lstOrder)
                        {
                            // One row per order. With several packages, each pass overwrites the
                            // same two cells, so the last package's transport number is stored; an
                            // order whose package list is null adds no row.
                            DataRow dr = dt.NewRow();
                            List<Package> lstPackage = item.GetPackages();
                            if (lstPackage != null)
                            {
                                foreach (Package pack in lstPackage)
                                {
                                    dr["EOrderID"] = item.GetOrder_id();
                                    dr["ExpressNo"] = pack.GetTransport_no();
                                }
                                dt.Rows.Add(dr);
                            }
                        }
                        // UpdateExpressNo receives only the EOrderID and ExpressNo columns, one
                        // batch at a time.
                        if (dt.Rows.Count > 0)
                        {
                            _dalKS2_RetailOrderProcess.UpdateExpressNo(dt);
                        }
                    }
                }
            }
        }
        /// <summary>
        ///OXO 下载零售订单开票信息
        /// </summary>
        private void DownInvoiceInfo()
        {
            // Fetches invoice details for this shop's orders reported as lacking them, and saves
            // title, kind and tax number per order.
            DataTable dtOrderID = new DataTable();
            dtOrderID = _dalKS2_RetailOrderProcess.GetNoDownInvoiceInfo(_ksCustomerEx.KSCustomer_ID);
            List<string> lstOrderID = new List<string>();

            for (int i = 0; i < dtOrderID.Rows.Count; i++)
            {
                lstOrderID.Add(dtOrderID.Rows[i]["EOrderID"].ConvertToString());
                // The call fires when i is a non-zero multiple of 19 or at the last row. With 45
                // rows the calls come at i = 19 (rows 0–19, 20 ids), i = 38 (rows 20–38, 19 ids)
                // and i = 44 (6 ids). With no rows the loop never runs and no call is made.
                if (i == dtOrderID.Rows.Count - 1 || (i % 19 == 0 && i > 0))
                {
                    OrderInvoiceQueryResp response = _apiClient.getOrderInvoice(int.Parse(_ksCustomerEx.RealUserId), lstOrderID);
                    DataTable dtInvoiceInfo = GetEmptyInvoiceInfodt();
                    // Only the success list is read; orders missing from it get no row here.
                    List<OrderInvoiceResp> lstGoods = response.GetSuccess_list();
                    if (lstGoods != null && lstGoods.Count > 0)
                    {
                        foreach (OrderInvoiceResp itd in lstGoods)
                        {
                            DataRow drInvoice = dtInvoiceInfo.NewRow();
                            drInvoice["EOrderID"] = itd.GetOrder_id();
                            drInvoice["InvoiceTitle"] = itd.GetInvoice_title();
                            string invoiceKind = "";
                            int? invoiceType = itd.GetInvoice_type();
                            // A missing or unknown invoice type leaves the kind empty. Codes 1 to
                            // 4 map to paper personal, paper company, electronic and electronic
                            // paper copy.
                            if (invoiceType.HasValue)
                                switch (invoiceType.Value)
                                {
                                    case 1: invoiceKind = "纸质个人发票"; break;
                                    case 2: invoiceKind = "纸质公司发票"; break;
                                    case 3: invoiceKind = "电子发票"; break;
                                    case 4: invoiceKind = "电子发票纸质版"; break;
                                }
                            drInvoice["InvoiceKind"] = invoiceKind;
                            // The column is spelled InvoicCode in GetEmptyInvoiceInfodt as well;
                            // it holds the tax payer number.
                            drInvoice["InvoicCode"] = itd.GetTax_pay_no();
                            dtInvoiceInfo.Rows.Add(drInvoice);
                        }
                        _dalKS2_RetailOrderProcess.SaveInvoiceInfo(dtInvoiceInfo);
                    }
                    // Clearing starts the next batch, and it happens even when the response had no
                    // successes.
                    lstOrderID.Clear();
                }

            }
        }
        /// <summary>
        /// Schema of the table passed to SaveInvoiceInfo. Columns are added without a type, so they
        /// default to string.
        /// </summary>
        private System.Data.DataTable GetEmptyInvoiceInfodt()
        {
            DataTable dtTmp = new DataTable();
            dtTmp.Columns.Add("EOrderID");
            dtTmp.Columns.Add("InvoiceTitle");
            dtTmp.Columns.Add("InvoiceKind");
            dtTmp.Columns.Add("InvoicCode");
            return dtTmp;
        }
        private void GetInvoiceInfo(DataTable dtOrderID, int index, ref List<string> lstOrderID)
        {
        }

        #region OXO 下载 取消订单

        /// <summary>
        /// 下载取消订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="total"></param>
        private void DownCancelledOrders(DateTime timeFrom, DateTime timeTo, out int total)
        {
            // Collects one row per cancelled barcode, not per order, keyed by order id.
            DataTable dtCanelOrder = new System.Data.DataTable();
            dtCanelOrder.Columns.Add("EOrderID");
            dtCanelOrder.Columns.Add("BarCode");
            int pageIndex = 1;
            //获取当前页面时间 最大数为200
            int pageSize = 200;
            //是否有下一页
            bool hasNextPage = false;
            total = 0;
            // do/while requests page 1 even when the range has no cancellations, and continues
            // while the platform's has-next flag is true.
            do
            {
                int item = GetCanelOrderList(timeFrom, timeTo, pageIndex, pageSize, ref dtCanelOrder, out hasNextPage);
                // total counts orders per page, while the table grows per barcode: 3 orders with 2
                // barcodes each add 3 to total and 6 rows.
                total += item;
                // Once the rows reach the batch size, the table goes by ref to SaveCanelOrder;
                // later pages keep adding to whatever table that call leaves behind.
                if (dtCanelOrder.Rows.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveCanelOrder(ref dtCanelOrder);
                }
                pageIndex++;
            } while (hasNextPage);
            // Final flush for rows below the batch size; it runs even when the table is empty.
            _orderProcess.SaveCanelOrder(ref dtCanelOrder);
        }
        /// <summary>
        /// 下载每页取消订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="dtCanelOrder"></param>
        /// <param name="hasNextPage"> 是否有下页 </param>
        /// <returns></returns>
        private int GetCanelOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize, ref DataTable dtCanelOrder, out bool hasNextPage)
        {
            // Requests one page of cancelled orders, appends a row per barcode to the caller's
            // table and returns the number of orders on the page.
            InventoryCancelledOrdersRequest request = new InventoryCancelledOrdersRequest();
            request.SetVendor_id(long.Parse(_ksCustomerEx.RealUserId));
            // Business type 3 is the same value GetOrderList sends for occupied orders.
            request.SetBusiness_type(3);
            // Times are sent as whole Unix seconds: the local time is converted to UTC, measured
            // from 1970-01-01 UTC and floored, so 1970-01-01 00:01:30.9 UTC becomes 90.
            request.SetSt_query_time(long.Parse(Math.Floor((timeFrom.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString()));
            request.SetEt_query_time(long.Parse(Math.Floor((timeTo.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString()));
            //当前页面 
            request.SetPage(pageIndex);
            //需要记录获取的数量
            request.SetLimit(pageSize);
            //通过sdk  调用接口  获取具体订单信息
            CancelledOrdersResponse retl = _apiClient.GetInventoryCancelledOrders(request);
            // hasNextPage is set before the null check, so an empty page still tells the caller
            // whether to continue.
            hasNextPage = retl.GetHas_next().ConvertToBool();
            if (retl.GetOccupied_orders() == null)
            {
                // Returning 0 leaves the caller's total unchanged.
                return 0;
            }
            foreach (OccupiedOrder item in retl.GetOccupied_orders())
            {
                foreach (OccupiedOrderDetail goods in item.GetBarcodes())
                {
                    DataRow dr = dtCanelOrder.NewRow();
                    dr["EOrderID"] = item.GetOrder_id();
                    dr["BarCode"] = goods.GetBarcode();
                    dtCanelOrder.Rows.Add(dr);
                }

            }
            return retl.GetOccupied_orders().Count;
        }
        #endregion

        #region OXO 自动退货
        /// <summary>
        /// Turns the refunds related to the given return rows into return notices and logs the
        /// results. Errors are logged and not rethrown, so DownWithdrawOrder still goes on to save
        /// the returns when this fails.
        /// </summary>
        public void AutoReturnOXO(DataTable dtRefundOrder)
        {
            try
            {
                // The lookup takes the freshly downloaded return rows and yields the online
                // refunds to process, carrying the columns CreateReturn and GetReturnDataOXO read.
                DataTable dt = _dalKS2_OnlineRefund.GetOXOReturnOnlineRefund(dtRefundOrder);
                if (dt.Rows.Count == 0)
                {
                    Log.SaveLog("OXO自动退货", string.Format("未找到任何需要自动退货的服务单。", dt.Rows.Count));
                    return;
                }
                Log.SaveLog("OXO自动退货", string.Format("开始自动退货，共{0}个。", dt.Rows.Count));
                DataTable nsg = CreateReturn(dt);
                // Rows are split on the Scuccess flag set by CreateReturn. Refunds that
                // CreateReturn skipped never reach its table and appear only in its own log
                // entries.
                DataRow[] drSuc = nsg.Select("Scuccess = 1");
                DataRow[] drErr = nsg.Select("Scuccess = 0");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(string.Format("成功生成{0}个退货通知单。", drSuc.Length));
                foreach (DataRow dr in drSuc)
                {
                    sb.AppendLine(string.Format("零售订单{0}生成成功,退货通知单{1}", dr["RetailOrderID"].ToString().TrimEnd(), dr["RenoticeID"].ToString().TrimEnd()));
                }
                foreach (DataRow dr in drErr)
                {
                    // Each failure line carries the refund id, retail order, order-goods id and
                    // exception message.
                    sb.AppendLine(string.Format("{0},{1},{2},{3}", dr["RefundId"].ToString().TrimEnd(), dr["RetailOrderID"].ToString().TrimEnd(), dr["AutoID"].ToString().TrimEnd(), dr["ErrMsg"].ToString().TrimEnd()));
                }
                Log.SaveLog("自动退货", sb.ToString());
            }
            catch (Exception ex)
            {
                Log.SaveLog("自动退货", ex);
            }
        }
        /// <summary>
        /// Builds one return notice per refund row that has a return warehouse and a matching
        /// source order line. It returns a table with one result row per attempted notice.
        /// </summary>
        public DataTable CreateReturn(DataTable dtOnlineRefund)
        {
            DataTable dtRefundRetailOrder = new DataTable();
            dtRefundRetailOrder.Columns.Add("RefundId", typeof(string));
            dtRefundRetailOrder.Columns.Add("RenoticeID", typeof(string));
            dtRefundRetailOrder.Columns.Add("RetailOrderID", typeof(string));
            dtRefundRetailOrder.Columns.Add("AutoID", typeof(string));
            dtRefundRetailOrder.Columns.Add("Scuccess", typeof(bool));
            dtRefundRetailOrder.Columns.Add("Num", typeof(int));
            dtRefundRetailOrder.Columns.Add("ErrMsg", typeof(string));
            // dtReturnInfo starts with the same columns and no rows, and each attempt is merged
            // into it. The working table dtRefundRetailOrder is cleared per attempt, so it holds a
            // single row when saved to the refund log.
            DataTable dtReturnInfo = dtRefundRetailOrder.Clone();
            foreach (DataRow item in dtOnlineRefund.Rows)
            {
                string refundId = item["RefundId"].ConvertToString();
                string OrderID = item["EOrderID"].ConvertToString();
                string returnWarehouse = item["ReturnWarehouse"].ConvertToString();
                string customerId = item["Customer_ID"].ConvertToString();
                // Without a default return warehouse the refund is skipped with a log entry and
                // gets no result row.
                if (string.IsNullOrEmpty(returnWarehouse))
                {
                    Log.SaveLog("生成退货", string.Format("【{0}】请先设置店铺【{1}】的缺省收退货仓库。", refundId, item["KSCustomer_ID"]).ToString());
                    continue;
                }
                DataSet ds = null;
                // A lookup failure is logged and treated like a missing order, so one bad refund
                // does not stop the rest.
                try
                {
                    ds = GetReturnDataOXO(item);
                }
                catch (Exception ex)
                {
                    Log.SaveLog("GetReturnData", ex);
                }
                if (ds == null || ds.Tables.Count == 0)
                {
                    Log.SaveLog("生成退货", string.Format("【{0}】未寻源到相应的订单。", OrderID));
                    continue;
                }
                // The notice data set has three tables: the order lines from GetReturnDataOXO,
                // this ReturnInfo table and the ReturnCompany table below.
                DataTable dtReturnInfoItem = new DataTable("ReturnInfo");

                dtReturnInfoItem.Columns.Add("ReturnLogisticsName");
                dtReturnInfoItem.Columns.Add("ReturnExpressNo");
                dtReturnInfoItem.Columns.Add("ReturnPostFee");
                dtReturnInfoItem.Columns.Add("PostFeeBears");
                DataRow dr = dtReturnInfoItem.NewRow();
                // Carrier and tracking number come from the refund row; return postage is recorded
                // as 0 and marked as borne by the seller.
                dr["ReturnLogisticsName"] = item["CompanyName"];
                dr["ReturnExpressNo"] = item["ExpressNo"];
                dr["ReturnPostFee"] = 0;
                dr["PostFeeBears"] = "卖家承担";
                dtReturnInfoItem.Rows.Add(dr);

                DataTable dtReturnCompanyItem = new DataTable("ReturnCompany");
                dtReturnCompanyItem.Columns.Add("ID");
                dtReturnCompanyItem.Columns.Add("Data");

                // ReturnCompany is an id/value list: WAREHOUSE_NO carries the return warehouse and
                // CUSTOMER_ID the refund's customer.
                DataRow drcompany = dtReturnCompanyItem.NewRow();
                drcompany["ID"] = "WAREHOUSE_NO";
                drcompany["Data"] = returnWarehouse;
                dtReturnCompanyItem.Rows.Add(drcompany);
                drcompany = dtReturnCompanyItem.NewRow();
                drcompany["ID"] = "CUSTOMER_ID";
                drcompany["Data"] = customerId;
                dtReturnCompanyItem.Rows.Add(drcompany);

                DataRow dr2 = null;
                // GetReturnDataOXO returns a single table, so this loop runs once per refund; an
                // empty table ends it.
                foreach (DataTable dtRetailOrderData in ds.Tables)
                {
                    if (dtRetailOrderData.Rows.Count == 0)
                    {
                        break;
                    }
                    dtRefundRetailOrder.Clear();
                    dr2 = dtRefundRetailOrder.NewRow();
                    dr2["RefundId"] = refundId;
                    dr2["RetailOrderID"] = dtRetailOrderData.Rows[0]["RetailOrderID"].ConvertToString();
                    dr2["AutoID"] = dtRetailOrderData.Rows[0]["EOrderGoodsID"].ConvertToString();
                    dr2["Num"] = dtRetailOrderData.Rows[0]["Quantity"].ConvertToInt();
                    // The row is marked successful before the call. If ReturnRetailOrder throws,
                    // the catch flips Scuccess to false and puts the message in ErrMsg.
                    dr2["Scuccess"] = true;
                    dtRefundRetailOrder.Rows.Add(dr2);
                    try
                    {
                        DataSet dsPostData = new DataSet();
                        // Copies are added because a DataTable can belong to only one DataSet, and
                        // dtRetailOrderData already belongs to ds.
                        dsPostData.Tables.Add(dtRetailOrderData.Copy());
                        dsPostData.Tables.Add(dtReturnInfoItem.Copy());
                        dsPostData.Tables.Add(dtReturnCompanyItem.Copy());
                        // Renaming the first table gives the post data a RetailOrderData table
                        // next to ReturnInfo and ReturnCompany.
                        dsPostData.Tables[0].TableName = "RetailOrderData";
                        // Returns the new notice id, which is stored on the result row; the fixed
                        // value SYSTEM is passed as the second argument.
                        string newRetailNoticeID = _dalKS2_RetailOrderProcess.ReturnRetailOrder(dsPostData, "SYSTEM");
                        dr2["RenoticeID"] = newRetailNoticeID;
                        if (dtRefundRetailOrder.Rows.Count > 0)
                        {
                            // The refund log is written only when the notice was created, so
                            // failed attempts appear only in the returned table.
                            _dalKS2_OnlineRefund.SaveOnlineRefundLog(dtRefundRetailOrder);
                        }

                    }
                    catch (Exception ex)
                    {
                        dr2["Scuccess"] = false;
                        dr2["ErrMsg"] = ex.Message;
                    }
                    // Merge appends the single row to the returned table; dtReturnInfo has no
                    // primary key, so rows are never combined.
                    dtReturnInfo.Merge(dtRefundRetailOrder);
                }
            }
            return dtReturnInfo;
        }
        /// <summary>
        /// Finds the stored order line behind a refund by order id and barcode, and builds the
        /// one-row RetailOrderData table for the notice. It returns null when no matching order or
        /// line exists.
        /// </summary>
        private DataSet GetReturnDataOXO(DataRow drOnlineRefund)
        {
            DataSet dsReturn = new DataSet();
            string eOrderID = drOnlineRefund["EOrderID"].ConvertToString();
            string barCode = drOnlineRefund["Barcode"].ConvertToString();
            // Only the first matching row is used: its RetailOrderID selects the order and its
            // AutoID the order line.
            DataTable dt = _dalKS2_RetailOrderProcess.GetRelateRetailOrderDataByBarcodeForOXO(eOrderID, barCode);
            if (dt == null || dt.Rows.Count == 0)
            {
                return null;
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                string retailOrderID = dt.Rows[0]["RetailOrderID"].ConvertToString();
                DataSet dsRetailOrderData = _dalKS2_RetailOrderProcess.Return_GetReturnData(retailOrderID, false);
                if (dsRetailOrderData.Tables[0].Rows.Count == 0)
                {
                    return null;
                }
                // The order line must also appear in the returnable data, otherwise no notice is
                // built. Select matches EOrderGoodsID as text.
                DataRow[] drs = dsRetailOrderData.Tables[0].Select(string.Format("EOrderGoodsID = '{0}'", dt.Rows[0]["AutoID"].ConvertToString()));
                if (drs.Length == 0)
                {
                    return null;
                }
                DataTable dtReturn = GetReturnTemp();
                DataRow drDt = dtReturn.NewRow();
                drDt["RetailOrderID"] = retailOrderID;
                drDt["EOrderGoodsID"] = dt.Rows[0]["AutoID"].ConvertToString();
                // Goods identity, quantity, reason and price come from the refund row, not from
                // the stored order line; the refund's Num becomes Quantity.
                drDt["Goods_No"] = drOnlineRefund["Goods_No"].ConvertToString();
                drDt["ColorID"] = drOnlineRefund["ColorID"].ConvertToString();
                drDt["Long"] = drOnlineRefund["Long"].ConvertToString();
                drDt["Size"] = drOnlineRefund["Size"].ConvertToString();
                drDt["Quantity"] = drOnlineRefund["Num"].ConvertToInt();
                drDt["Explain"] = drOnlineRefund["Reason"].ConvertToString();
                // 0 is stored into bool columns and converts to false: no exchange and no invoice
                // return.
                drDt["isExchange"] = 0;
                drDt["IsReturnInvoice"] = 0;
                drDt["BarCode"] = drOnlineRefund["Barcode"].ConvertToString();
                drDt["DiscountPrice"] = drOnlineRefund["DiscountPrice"].ConvertToDecimal();
                dtReturn.Rows.Add(drDt);
                dsReturn.Tables.Add(dtReturn.Copy());
            }
            return dsReturn;
        }
        /// <summary>
        /// Column layout of the order-line table for ReturnRetailOrder. The columns are typed, so
        /// Quantity, the two flags and DiscountPrice convert on assignment.
        /// </summary>
        private DataTable GetReturnTemp()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("RetailOrderID", typeof(string));
            dt.Columns.Add("EOrderGoodsID", typeof(string));
            dt.Columns.Add("Goods_No", typeof(string));
            dt.Columns.Add("ColorID", typeof(string));
            dt.Columns.Add("Long", typeof(string));
            dt.Columns.Add("Size", typeof(string));
            dt.Columns.Add("Quantity", typeof(int));
            dt.Columns.Add("Explain", typeof(string));
            dt.Columns.Add("isExchange", typeof(bool));
            dt.Columns.Add("IsReturnInvoice", typeof(bool));
            dt.Columns.Add("BarCode", typeof(string));
            dt.Columns.Add("DiscountPrice", typeof(decimal));
            return dt;
        }
        #endregion


        #region 引用方法
        /// <summary>
        /// 下载客退单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="guid"></param>
        private void DownWithdrawOrder(DateTime timeFrom, DateTime timeTo, string guid,int? type, out int total)
        {
            // Fetches customer returns for one window, optionally filtered by type, and stores
            // them in batches, raising auto-returns for each batch.
            int pageIndex = 1;
            int pageSize = 100;

            // The total is read first with a one-row request, so the page count is known before
            // paging starts.
            int countOrder = GetOrderTotal(timeFrom, timeTo, type);

            // Ceiling of count over 100: 250 returns give 3 pages, 200 give 2, and 0 gives 0,
            // which skips the loop below.
            pageIndex = countOrder % pageSize == 0 ? countOrder / pageSize : (countOrder / pageSize + 1);
            // total reports the platform's count, not the rows added. One return can add several
            // rows, one per returned barcode.
            total = countOrder;
            DataTable dtReturnOrderInfo = new DataTable();
            dtReturnOrderInfo.Columns.Add("EOrderID");
            dtReturnOrderInfo.Columns.Add("Return_Type");
            dtReturnOrderInfo.Columns.Add("Return_Reason");
            dtReturnOrderInfo.Columns.Add("Return_Time");
            dtReturnOrderInfo.Columns.Add("BarCode");
            dtReturnOrderInfo.Columns.Add("Quantity");
            dtReturnOrderInfo.Columns.Add("Refund_Amount");
            dtReturnOrderInfo.Columns.Add("Order_Return_Id");
            
            // Pages are read from the last one down to page 1.
            while (pageIndex > 0)
            {
                GetReturnOrderList(timeFrom, timeTo, pageIndex, pageSize, type, ref dtReturnOrderInfo);
                if (dtReturnOrderInfo.Rows.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    // Automatic returns are raised first; SaveRefundOrder then saves the same rows
                    // and clears the table for the next pages.
                    AutoReturnOXO(dtReturnOrderInfo);
                    _orderProcess.SaveRefundOrder(ref dtReturnOrderInfo);
                }
                pageIndex--;
            }
            // This flushes whatever is left below the batch size. The same order applies: return
            // notices first, then the save.
            AutoReturnOXO(dtReturnOrderInfo);
            _orderProcess.SaveRefundOrder(ref dtReturnOrderInfo);
        }

        private void GetReturnOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize, int? type, ref DataTable dtReturnOrderInfo)
        {
            // Sends the same time strings, vendor id and type as GetOrderTotal, with the real page
            // and size; the fourth argument is null in both.
            OrderReturnResponse respon = _apiClient.GetOrderReturnList(timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss"), long.Parse(_ksCustomerEx.RealUserId), null, type, pageIndex, pageSize);
            GetReturnOrderDetail(respon.GetOrder_return_list(), ref dtReturnOrderInfo);
        }

        private void GetReturnOrderDetail(List<OrderReturn> listReturn, ref DataTable dtReturnOrder)
        {
            // Makes one detail request per return summary, and each returned goods entry becomes a
            // row: a summary whose details hold 2 entries with 3 goods each adds 6 rows.
            foreach (OrderReturn item1 in listReturn)
            {
                string EOrderID = item1.GetOrder_id().ConvertToString();
                ReturnOrderDetailsRequest request = new ReturnOrderDetailsRequest();
                request.SetVendor_id(int.Parse(_ksCustomerEx.RealUserId));
                request.SetOrder_id(EOrderID);
                OrderReturnDetailResponse response = _apiClient.GetOrderReturnDetails(request);

                foreach (var item in response.GetOrder_return_detail_list())
                {
                    foreach (ReturnGoodsDetail goods in item.GetReturn_goods_details())
                    {
                        DataRow dr = dtReturnOrder.NewRow();
                        dr["EOrderID"] = EOrderID;
                        // Type, reason and time come from the summary, while refund amount and
                        // return id come from the detail entry, so they can differ between rows of
                        // the same order.
                        dr["Return_Type"] = mergeReturnType(item1.GetReturn_type());
                        dr["Return_Reason"] = item1.GetReturn_reason();
                        dr["Return_Time"] = item1.GetReturn_time();
                        dr["BarCode"] = goods.GetBarcode();
                        dr["Quantity"] = goods.GetAmount();
                        dr["Refund_Amount"] = item.GetRefund_amount().ConvertToDecimal();
                        dr["Order_Return_Id"] = item.GetOrder_return_id();
                        dtReturnOrder.Rows.Add(dr);
                    }
                }
            }
        }
        private string mergeReturnType(int? Return_type)
        {
            // Maps the platform return type to a status text. Null, 0 and 1 give
            // WAIT_SELLER_CONFIRM_GOODS, 2 gives CLOSED, and any other value is kept as its
            // number, so 5 gives "5".
            if (Return_type == null)
            {
                return "WAIT_SELLER_CONFIRM_GOODS";
            }
            string type = "";
            switch (Return_type)
            {
                case 0:
                    type = "WAIT_SELLER_CONFIRM_GOODS";
                    break;
                case 1:
                    type = "WAIT_SELLER_CONFIRM_GOODS";
                    break;
                case 2:
                    type = "CLOSED";
                    break;
                default:
                    type = Return_type.ToString();
                    break;
            }
            return type;
        }
        private int GetOrderTotal(DateTime timeFrom, DateTime timeTo, int? type)
        {
            // Page 1 with size 1 keeps the response small, and only its total is used. A null
            // response gives 0, so the caller fetches no pages.
            OrderReturnResponse respon = _apiClient.GetOrderReturnList(timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss"), long.Parse(_ksCustomerEx.RealUserId), null, type, 1, 1);
            if (respon != null)
                return respon.GetTotal().ConvertToInt();
            return 0;
        }

        private bool DownloaadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            // Pages through occupied orders for one window, converts each page with GetOrderList
            // and saves in batches tagged with the run's GUID.
            List<KS2_RetailOrderInfo> lstRetailOrder = new List<KS2_RetailOrderInfo>();
            //页码
            int pageIndex = 1;
            //每页尺寸
            int pageSize = 200;
            //有下一页
            bool hasNextPage = false;
            total = 0;
            // At least one page is requested; paging stops when the platform's has-next flag is
            // false.
            do
            {
                List<KS2_RetailOrderInfo> lstRetailOrderItem = GetOrderList(timeFrom, timeTo, pageIndex, pageSize, out hasNextPage);
                lstRetailOrder.AddRange(lstRetailOrderItem);
                // total counts every converted order across all flushes, not just the current
                // batch.
                total += lstRetailOrderItem.Count;
                // Once the list reaches the batch size, it goes by ref to SaveAndClearRetailOrder;
                // later pages add to whatever list that call leaves.
                if (lstRetailOrder.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref lstRetailOrder, guid);
                }
                pageIndex++;
            } while (hasNextPage);

            //保存剩余的
            _orderProcess.SaveAndClearRetailOrder(ref lstRetailOrder, guid);
            return true;
        }
        private List<KS2_RetailOrderInfo> GetOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize, out bool hasNextPage)
        {
            // Converts one page of occupied orders into retail orders. Goods, prices and
            // promotions come from a single finance-data request covering all order ids on the
            // page.
            InventoryOccupiedOrdersRequest occupiedOrdersRequest = new InventoryOccupiedOrdersRequest();
            occupiedOrdersRequest.SetBusiness_type(3);
            occupiedOrdersRequest.SetVendor_id(long.Parse(_ksCustomerEx.RealUserId));
            // Same Unix-seconds conversion as the cancelled-order request: local time to UTC,
            // seconds since 1970-01-01 UTC, floored.
            string timestampFrom = Math.Floor((timeFrom.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
            occupiedOrdersRequest.SetSt_query_time(long.Parse(timestampFrom));

            string timestampTo = Math.Floor((timeTo.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
            occupiedOrdersRequest.SetEt_query_time(long.Parse(timestampTo));
            occupiedOrdersRequest.SetPage(pageIndex);
            occupiedOrdersRequest.SetLimit(pageSize);

            OccupiedOrderResponse response = _apiClient.GetInventoryOccupiedOrders(occupiedOrdersRequest);
            
            // Set before the null check, so the caller's loop sees the flag even on an empty page.
            hasNextPage = response.GetHas_next().ConvertToBool();

            List<OccupiedOrder> lstOxoOrder = response.GetOccupied_orders();
            List<KS2_RetailOrderInfo> lstRetailOrder = new List<KS2_RetailOrderInfo>();
            
            if (lstOxoOrder == null)
            {
                return lstRetailOrder;
            }

            // Finance data is fetched once per page for all its order ids, then matched back to
            // each order below.
            List<string> lstEOrder = lstOxoOrder.Select(a => a.GetOrder_id()).ToList();
            GetOrderFinancialDataResponse financeResponse = _apiClient.GetOrderFinancialData(int.Parse(_ksCustomerEx.RealUserId), lstEOrder);

            foreach (OccupiedOrder eOrder in lstOxoOrder)
            {
                KS2_RetailOrderInfo retailOrder = new KS2_RetailOrderInfo();
                retailOrder.EOrderID = eOrder.GetOrder_id();
                retailOrder.PlatformID = _ksCustomerEx.PlatformID;

                // Blank create times, and ones starting 0001-01-01 or 1970-01-01, are treated as
                // missing and leave the order date null.
                if (!string.IsNullOrWhiteSpace(eOrder.GetCreate_time()) && !(eOrder.GetCreate_time().StartsWith("0001-01-01") || eOrder.GetCreate_time().StartsWith("1970-01-01")))
                {
                    retailOrder.RetailOrderDate = eOrder.GetCreate_time().ConvertToDateTime();
                }
                else
                {
                    retailOrder.RetailOrderDate = null;
                }
                // Every downloaded order gets status 3 and invoice type 0; logistics and warehouse
                // come from the shop record, not from the order.
                retailOrder.OrderStatusID = 3;
                retailOrder.ReceiverState = eOrder.GetProvince();
                retailOrder.ReceiverCity = eOrder.GetCity();
                retailOrder.ReceiverDistrict = eOrder.GetDistrict();
                retailOrder.InvoiceTypeID = 0;
                retailOrder.KSCustomer_ID = _ksCustomerEx.KSCustomer_ID;
                retailOrder.PlatformID = _ksCustomerEx.PlatformID;
                retailOrder.LogisticsID = _ksCustomerEx.LogisticsID;
                retailOrder.Warehouse_No = _ksCustomerEx.Warehouse_No;
                string strInvoiceKind = "";
                int? invoiceType = eOrder.GetInvoice_type();

                if (invoiceType.HasValue)
                    switch (invoiceType.Value)
                    {
                        case 1: strInvoiceKind = "纸质个人发票"; break;
                        case 2: strInvoiceKind = "纸质公司发票"; break;
                        case 3: strInvoiceKind = "电子发票"; break;
                        case 4: strInvoiceKind = "电子发票纸质版"; break;
                    }

                retailOrder.InvoiceKind = strInvoiceKind;

                // All finance lines with this order id become its goods. An order with no finance
                // lines keeps an empty goods list and a payment of 0.
                List<vipapis.finance.OrderDetail> lstFinanceDetail = financeResponse.GetOrders().FindAll(a => a.GetOrder_id() == eOrder.GetOrder_id());

                List<KS2_RetailOrderGoodsInfo> lstRetailGoods = new List<KS2_RetailOrderGoodsInfo>();
                List<KS2_RetailOrderPromotion> lstPromotion = new List<KS2_RetailOrderPromotion>();
                decimal OrderPayment = 0;
                foreach (vipapis.finance.OrderDetail oxoGoods in lstFinanceDetail)
                {
                    KS2_RetailOrderGoodsInfo retailGoodsInfo = new KS2_RetailOrderGoodsInfo();
                    retailGoodsInfo.BarCode = oxoGoods.GetBarcode();
                    retailGoodsInfo.Quantity = oxoGoods.GetAmount().ConvertToInt();
                    retailGoodsInfo.WebGoodsName = oxoGoods.GetProduct_name();
                    retailGoodsInfo.UnitPrice = oxoGoods.GetPrice().ConvertToDecimal();
                    // Unit and discount price both take the platform price, so the payment is the
                    // plain sum of quantity times price: 2 × 49.50 plus 1 × 10.00 gives 109.00.
                    retailGoodsInfo.DiscountPrice = oxoGoods.GetPrice().ConvertToDecimal();
                    OrderPayment += retailGoodsInfo.Quantity * retailGoodsInfo.DiscountPrice;

                    lstRetailGoods.Add(retailGoodsInfo);

                    // Each promotion on a line becomes a record tied to that line's barcode; the
                    // retail order id is left empty here.
                    foreach (Promotion itemPromotion in oxoGoods.GetPromotions())
                    {
                        KS2_RetailOrderPromotion p_info = new KS2_RetailOrderPromotion();
                        p_info.RetailOrderID = string.Empty;
                        p_info.PromotionName = itemPromotion.GetPromotion_name();
                        // Only the vendor's discount amount is recorded for the promotion.
                        p_info.DiscountAmount = itemPromotion.GetDiscount_vendor_amount().ConvertToDecimal();
                        p_info.GiftItemName = string.Empty;
                        p_info.GiftItemQuantity = 0;
                        p_info.SkuID = oxoGoods.GetBarcode();
                        lstPromotion.Add(p_info);
                    }
                }
                retailOrder.PaymentAmount = OrderPayment;
                retailOrder.KS2_RetailOrderGoods = lstRetailGoods;
                retailOrder.PromotionDetails = lstPromotion;
                lstRetailOrder.Add(retailOrder);
            }
            return lstRetailOrder;
        }

        public ApiResult ExecOuStock(int OutStockTime)
        {
            // Runs two passes over this shop's OXO orders. Orders from GetOutStock are answered
            // with ResponseOrderStore and logged with code 1. Orders from GetOutTimeOrder, which
            // receives OutStockTime, get ConfirmStoreDelivery and are logged with code 2.
            ApiResult _result = new ApiResult();
            try
            {
                DataTable dtOXO = _dalKS2_RetailOrderProcess.GetOutStock(_ksCustomerEx.KSCustomer_ID);
                if (dtOXO != null && dtOXO.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtOXO.Rows)
                    {
                        string retailOrderID = dr["RetailOrderID"].ConvertToString();
                        string eOrderID = dr["EOrderID"].ConvertToString();
                        var result = 1;
                        // The platform reply is not checked; the local log gets code 1 whenever
                        // the call returns without throwing.
                        _apiClient.ResponseOrderStore(long.Parse(_ksCustomerEx.RealUserId), eOrderID, "111111111111");
                        _dalKS2_RetailOrderProcess.InsertOXOLog(retailOrderID, eOrderID, result);//缺货
                    }
                }

                DataTable dtOXOCHT = _dalKS2_RetailOrderProcess.GetOutTimeOrder(_ksCustomerEx.KSCustomer_ID, OutStockTime);
                if (dtOXOCHT != null && dtOXOCHT.Rows.Count > 0)
                {
                    foreach (DataRow dr2 in dtOXOCHT.Rows)
                    {
                        string retailOrderID = dr2["RetailOrderID"].ConvertToString();
                        string eOrderID = dr2["EOrderID"].ConvertToString();
                        int type = 2;
                        // The same fixed string is sent as in the first pass, and the two trailing
                        // arguments are null.
                        _apiClient.ConfirmStoreDelivery(long.Parse(_ksCustomerEx.RealUserId), eOrderID, "111111111111", null, null);
                        _dalKS2_RetailOrderProcess.InsertOXOLog(retailOrderID, eOrderID, type);
                    }
                }
                _result.Code = 1;
                return _result;

            }
            catch (Exception ex)
            {
                // Any exception stops the remaining rows of both passes. Replies already sent stay
                // sent, and the full exception text goes to the log and to Msg.
                Log.SaveLog("执行OXO缺货异常：" + ex.ToString());
                _result.Code = -1;
                _result.Msg = ex.ToString();
                return _result;
            }
        }
        #endregion


        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult _result = new ApiResult();

            _result.Code = 1;

            return _result;
        }
    }


}
