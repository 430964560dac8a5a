/*
 * Downloads JITX data for one customer account through the vipapis client and stores it locally:
 * retail orders, warehouse-seeking (寻仓) orders and change-warehouse work orders. It also sends
 * warehouse-seeking results back to the platform. Each time-range download splits the range into
 * 29-minute windows. For each window, a request with page size 1 reads the reported total, and
 * then pages are fetched from the last page down to page 1. Retail orders are converted and saved
 * in batches through OrderProcessVIP, with optional repricing from platform SKU prices.
 * Warehouse-seeking and change-warehouse downloads collect rows in one DataSet across all windows
 * and save it once at the end.
 */
using CommonExtend;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Kingshop.Api.WSVipshop;
using Kingshop.Entity;
using vipapis.delivery;
using System.Data;
using com.vip.vis.order.jit.service.JitXOrderInfo;
using vipapis.jitx;
using Kingshop.IApi;

namespace Kingshop.Api.VIP
{
    /// <summary>
    /// Bound to one customer account at construction. Requests built here take the vendor id from
    /// that account's MarketID, except the feedback request, which reads VendorID from the data
    /// passed in.
    /// </summary>
    public class Order : IOrder
    {
        /// <summary>
        /// Account whose KSCustomer_ID, MarketID, keys and session key feed the requests and log
        /// rows built in this class.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Converts platform orders to KS2_RetailOrderInfo and saves them. Its OrderBatchSaveAmount
        /// decides when DownloadOnlineOrder flushes a batch mid-download.
        /// </summary>
        private readonly OrderProcessVIP _orderProcess;
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives KS2_EOrderDownloadLog rows for orders that fail conversion. They are written
        /// through InsertAsync, whose result is not awaited here.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();
        private readonly Kingshop.Dal.KS2_RetailOrderProcess _dalKS2_RetailOrderProcess = new Kingshop.Dal.KS2_RetailOrderProcess();
        /// <summary>
        /// Supplies the table of cooperation numbers that the retail and warehouse-seeking
        /// downloads loop over, reading the CooperationNo column.
        /// </summary>
        private readonly Kingshop.Dal.KS2_Customer _dalKS2_Customer = new Kingshop.Dal.KS2_Customer();

        /// <summary>
        /// The API client and the order processor both receive the same account object passed in
        /// here.
        /// </summary>
        public Order(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessVIP(ksCustomerEx);
        }

        /// <summary>
        /// 批量下载订单
        /// </summary>
        /// <returns></returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // This GUID names the download-log row and is passed to every save call made during
            // this run, so saved batches can be matched to the run.
            string guid = Utils.NewGuid();

            ApiResult result = new ApiResult();
            #region 记录下载记录
            // The log row is inserted inside the try and updated in finally. A run that throws
            // still records its end time, success flag and message.
            var model = new Kingshop.Entity.KS2_RetailOrderDownloadLog()
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            #endregion
            var vipmodel = 0;
            // The OpenRightForVipJITX option must convert to 2. Any other value returns Code 1
            // without contacting the platform and without writing the download-log row.
            vipmodel = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.OpenRightForVipJITX));
            if (vipmodel != 2)
            {
                result.Code = 1;
                Log.SaveLog("非唯品会JITX模式不下载唯品会JITX订单");
                return result;
            }
            //下载 零售订单。 因为VIP允许批量下载、按时间过滤，所以这里可批量下载。

            StringBuilder stringLog = new StringBuilder();
            // Both ends are clamped to at most 30 days back. Example: a timeFrom 40 days ago and a
            // timeTo 35 days ago both become roughly now minus 30 days, which leaves a near-zero
            // range.
            if (timeFrom < DateTime.Now.AddDays(-30))
            {
                stringLog.AppendLine(string.Format("唯品会JITX：开始时间timeFrom={0}超出了30天的限制，将置为30天之前。", timeFrom));
                timeFrom = DateTime.Now.AddDays(-30);
            }
            if (timeTo < DateTime.Now.AddDays(-30))
            {
                stringLog.AppendLine(string.Format("唯品会JITX：结束时间timeTo={0}超出了30天的限制，将置为30天之前。", timeTo));
                timeTo = DateTime.Now.AddDays(-30);
            }

            stringLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]唯品会JITX平台订单，参数：timeFrom={2}，timeTo={3}",
            Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                _dalKS2_RetailOrderDownloadLog.Insert(model);

                int localTotal = 0;
                // OrderTotal adds up the totals the platform reports per window and cooperation
                // number. It is not a count of orders that converted successfully.
                model.OrderTotal = 0;

                /*
                 * 这里，JIT-X 有多个合作关系单位号，需要分批计划。要所有的下载完毕，才算整个下载完成！
                 * 
                 * 1、先获取所有的合作单位号；
                 * 2、按单个合作单位号进行下载；
                 * 
                 */
                var tbCooperationNo = _dalKS2_Customer.GetCooperationNo(_ksCustomerEx.KSCustomer_ID);

                // Windows are 29 minutes wide, and each window ends where the next one starts.
                // Example: a 70-minute range runs windows 0–29 and 29–58 here, leaving 12 minutes
                // for the tail block below. A range of exactly 29 minutes skips this loop
                // entirely.
                while ((timeTo - timeFrom).TotalMinutes > 29)
                {
                    // Each window is queried once per cooperation number, with a single number in
                    // each request.
                    foreach (DataRow dr in tbCooperationNo.Rows)
                    {
                        var tmpCooperationNo = ConvertService.ConvertToString(dr["CooperationNo"]);//存放单位合作号

                        // Blank cooperation numbers are skipped, so no request is sent with an
                        // empty filter.
                        if (string.IsNullOrWhiteSpace(tmpCooperationNo))
                        {
                            continue;
                        }

                        //根据单位号进行下载
                        List<string> arrayCooperationNo = new List<string>();
                        arrayCooperationNo.Add(tmpCooperationNo);

                        // localTotal is overwritten by each call and then added to OrderTotal, so
                        // the total grows across windows and cooperation numbers.
                        DownloadOnlineOrder(timeFrom, timeFrom.AddMinutes(29), guid, out localTotal, arrayCooperationNo);
                        model.OrderTotal += localTotal;
                    }

                    timeFrom = timeFrom.AddMinutes(29);
                }

                // Fetches the remaining tail of at most 29 minutes. It is skipped when the loop
                // used up the range exactly or when timeTo is not after timeFrom.
                if (timeTo > timeFrom)
                {
                    foreach (DataRow dr in tbCooperationNo.Rows)
                    {
                        var tmpCooperationNo = ConvertService.ConvertToString(dr["CooperationNo"]);//存放单位合作号

                        if (string.IsNullOrWhiteSpace(tmpCooperationNo))
                        {
                            continue;
                        }

                        //根据单位号进行下载
                        List<string> arrayCooperationNo1 = new List<string>();
                        arrayCooperationNo1.Add(tmpCooperationNo);
                        DownloadOnlineOrder(timeFrom, timeTo, guid, out localTotal, arrayCooperationNo1);
                        model.OrderTotal += localTotal;
                    }
                }


                stringLog.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), model.OrderTotal.GetValueOrDefault()));

                result.Code = 1;
                model.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining windows and cooperation numbers. Save calls
                // made for earlier windows have already run by this point.
                result.Code = -1;
                result.Msg = ex.Message;
                model.IsDownloadSucceed = false;
                stringLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                stringLog.AppendLine(ex.Message);
                stringLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                model.TimeEndDownload = DateTime.Now;
                // The message is only set on failure, so a successful run stores whatever Msg the
                // result already had.
                model.Msg = result.Msg;

                stringLog.AppendLine();
                stringLog.AppendLine();
                Log.SaveLog(stringLog.ToString());
                _dalKS2_RetailOrderDownloadLog.Update(model);
            }

            return result;
        }

        /// <summary>
        /// 下载一段时间内的所有线上订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="guid"></param>
        /// <param name="total">该时间段的订单总数</param>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total, List<string> lsCooperationNo)
        {
            var retailOrderInfo = new List<KS2_RetailOrderInfo>();

            // A first request with page size 1 reads only the total. Pages are then requested with
            // size 30. Example: a total of 61 gives 61/30 = 2 remainder 1, so 3 pages are fetched.
            var cnTotal = GetOrderTotal(timeFrom, timeTo, lsCooperationNo);
            int pageCount;
            const int pageSize = 30;
            pageCount = cnTotal % pageSize == 0 ? cnTotal / pageSize : cnTotal / pageSize + 1;
            total = cnTotal;

            // Pages are requested from the last one down to page 1. With a total of 0, no page is
            // fetched.
            while (pageCount > 0)
            {
                var resp = GetOrders(timeFrom, timeTo, pageCount, pageSize, lsCooperationNo);

                foreach (var order in resp.GetOrders())
                {
                    // Only ExceptionHelper failures are caught: that order is logged and skipped.
                    // Other exception types propagate and end the whole Download run.
                    try
                    {
                        var jitxOrder = _orderProcess.TransToEntity(order);
                        retailOrderInfo.Add(jitxOrder);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string eOrderID = ConvertService.ConvertToString(order.GetOrder_sn());

                        var model = new Kingshop.Entity.KS2_EOrderDownloadLog
                        {
                            EOrderID = eOrderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message,
                        };
                        _dalKS2_RetailOrderStatusLog.InsertAsync(model);

                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                }
                //填充唯品付款金额
                FillGoodsSupplyPrice(retailOrderInfo);

                // Flushes once the list reaches the processor's batch size. The list is passed by
                // ref, so the callee can hand back an emptied or replaced list.
                if (retailOrderInfo.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrderInfo, guid);
                }
                pageCount--;
            }
            // Final save of whatever stayed below the batch threshold. It runs even when no pages
            // were fetched.
            _orderProcess.SaveAndClearRetailOrder(ref retailOrderInfo, guid);
            // Returns true on every path that does not throw. Callers in this class ignore the
            // value.
            return true;
        }

        //填充唯品付款金额
        private void FillGoodsSupplyPrice(List<KS2_RetailOrderInfo> list)
        {

            var opt = new Kingshop.Dal.KS2_Options();
            // The option is read by key alone, without a customer id. Only the trimmed value "1"
            // turns price replacement on.
            var enableFillGoodsSupplyPrice = opt.GetOptionsData("KS_OpenFillGoodsSupplyPrice").Trim() == "1";
            if (enableFillGoodsSupplyPrice)
            {
                // Groups distinct, non-blank barcodes by PO number. Goods with a blank PO number
                // are left out. A PO whose goods all have blank barcodes gets an empty list, and
                // no request is sent for it.
                Dictionary<string, List<string>> dicPoBarCode = new Dictionary<string, List<string>>();
                list.ForEach(order => order.KS2_RetailOrderGoods.ForEach(good =>
                {
                    if (string.IsNullOrWhiteSpace(good.VipPoOrderID))
                        return;
                    if (!dicPoBarCode.Keys.Contains(good.VipPoOrderID))
                    {
                        dicPoBarCode[good.VipPoOrderID] = new List<string>();
                    }
                    if (!string.IsNullOrWhiteSpace(good.BarCode) && !dicPoBarCode[good.VipPoOrderID].Contains(good.BarCode))
                    {
                        dicPoBarCode[good.VipPoOrderID].Add(good.BarCode);
                    }
                }));

                foreach (var item in dicPoBarCode)
                {
                    List<string> barCodes = new List<string>();
                    foreach (var barCode in item.Value)
                    {
                        barCodes.Add(barCode);
                        // Barcodes are sent at most 150 per request. Example: 320 barcodes for one
                        // PO give requests of 150, 150 and 20.
                        if (barCodes.Count() >= 150)
                        {
                            FillPrice(list, barCodes, item.Key);
                            barCodes.Clear();
                        }
                    }
                    // Sends the last partial chunk, and only when it has at least one barcode.
                    if (barCodes.Count > 0)
                    {
                        FillPrice(list, barCodes, item.Key);
                        barCodes.Clear();
                    }
                }
            }
            list.ForEach(order => order.PaymentAmount = order.KS2_RetailOrderGoods.Sum(amount => amount.DiscountPrice * amount.Quantity));
        }
        //处理150个条码以内的价格填充
        private void FillPrice(List<KS2_RetailOrderInfo> list, List<string> lsBarCode, string po_No)
        {
            GetSkuPriceRequest request = new GetSkuPriceRequest();
            request.SetBarcodes(lsBarCode);
            request.SetVendor_id(ConvertService.ConvertToInt(_ksCustomerEx.MarketID));
            request.SetPo_no(po_No);
            // Makes one platform call per PO and barcode chunk, using the account's MarketID as
            // vendor id.
            GetSkuPriceResponse response = _apiClient.GetBarCodePrice(request);
            foreach (var price in response.GetPrice_list())
            {
                // Each returned price is applied to every goods line in the list that matches the
                // PO and barcode, ignoring case. Matching lines in several orders all get the same
                // price. Lines with no returned price keep their current DiscountPrice.
                list.ForEach(order => order.KS2_RetailOrderGoods.ForEach(good =>
                {
                    if (po_No.Equals(good.VipPoOrderID, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(good.BarCode, price.GetBarcode(), StringComparison.OrdinalIgnoreCase))
                    {
                        good.DiscountPrice = ConvertService.ConvertToDecimal(price.GetActual_unit_price());
                    }
                }));
            }

        }

        /// <summary>
        /// 总数
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        private int GetOrderTotal(DateTime timeFrom, DateTime timeTo, List<string> lsCooperationNo)
        {
            // Reads page 1 with limit 1 just to get the reported total. A missing total counts as
            // 0, so the caller fetches no pages.
            var resp = GetOrders(timeFrom, timeTo, 1, 1, lsCooperationNo);
            return resp.GetTotal().GetValueOrDefault();
        }

        /// <summary>
        /// 取唯品会jitx订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        private JitXOrdersResp GetOrders(DateTime timeFrom, DateTime timeTo, int page, int pageSize, List<string> lsCooperationNo)
        {
            var request = new GetJitXOrdersParam();

            request.SetVendor_id(ConvertService.ConvertToInt(_ksCustomerEx.MarketID));
            // Start and end are sent as timestamps from ConvertTimeStamp. The cooperation list
            // narrows the results to those numbers.
            request.SetStart_time(ConvertService.ConvertTimeStamp(timeFrom));
            request.SetEnd_time(ConvertService.ConvertTimeStamp(timeTo));
            request.SetPage(page);
            request.SetLimit(pageSize);
            request.SetCooperation_nos(lsCooperationNo);
            return _apiClient.GetOrders(request);
        }

        #region 寻仓单下载
        /// <summary>
        /// 下载寻仓单
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <returns></returns>
        public ApiResult DownloadwaitDeliveryOrders(DateTime timeFrom, DateTime timeTo)
        {
            // The given range is used as passed, with no option check and no 30-day clamp.
            ApiResult result = new ApiResult();
            

            StringBuilder stringLog = new StringBuilder();

            stringLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}]待寻仓订单，参数：timeFrom={2}，timeTo={3}",
            Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // One empty DataSet from the DAL collects order, detail and warehouse rows (tables
                // 0, 1 and 2) across all windows. An order seen in several windows is replaced
                // rather than stored twice.
                DataSet dswaitDeliveryOrder = _dalKS2_RetailOrderProcess.GetEmptyDataStructOfWaitDelivery();

                int downTotal = 0;

                // Uses the same 29-minute windowing as Download. Example: a 60-minute range runs
                // windows 0–29 and 29–58, then the tail 58–60.
                while ((timeTo - timeFrom).TotalMinutes > 29)
                {
                    int localTotal = 0;//记录查询到的订单数
                    int localDown = 0;//记录下载的订单数
                    // localDown is the running row count of the shared order table, not the number
                    // of rows added in this window.
                    localDown = beginDownwaitDeliveryOrders(timeFrom, timeFrom.AddMinutes(29), out localTotal, dswaitDeliveryOrder);
                    downTotal += localTotal;
                    // downTotal adds the reported totals.
                    stringLog.AppendLine(string.Format("[{0}]共查询{1}个订单，下载了{2}个订单", Utils.DateTimeNowString(), localTotal, localDown));
                    timeFrom = timeFrom.AddMinutes(29);
                }

                if (timeTo > timeFrom)
                {
                    int localTotal = 0;
                    int localDown = beginDownwaitDeliveryOrders(timeFrom, timeTo, out localTotal, dswaitDeliveryOrder);
                    downTotal += localTotal;
                    stringLog.AppendLine(string.Format("[{0}]共查询{1}个订单，下载了{2}个订单", Utils.DateTimeNowString(), localTotal, localDown));
                }

                #region 发送单品编码

                // Fills barcode information into the detail table (table 1) before the single save
                // below.
                _orderProcess.FillBarcodeInfo(dswaitDeliveryOrder.Tables[1]);

                #endregion 发送单品编码

                // Everything is saved once, after all windows. An exception in any window skips
                // this save, so nothing from the run is stored.
                _orderProcess.SaveWaitDeliveryOrder(dswaitDeliveryOrder);


                stringLog.AppendLine(string.Format("[{0}]共下载{1}个订单", Utils.DateTimeNowString(), downTotal));

                // Appends every order number now in table 0 to the log, after the save.
                if (dswaitDeliveryOrder != null && dswaitDeliveryOrder.Tables[0] != null && dswaitDeliveryOrder.Tables[0].Rows.Count > 0)
                {
                    stringLog.AppendLine(string.Format("本次JITX下载寻仓单号为:"));
                    foreach (var hsOrder in dswaitDeliveryOrder.Tables[0].Rows)
                        stringLog.AppendFormat("[{0}]", ConvertService.ConvertToString((hsOrder as DataRow)["OrderSn"]));
                }


                result.Code = 1;
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                stringLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                stringLog.AppendLine(ex.Message);
                stringLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                stringLog.AppendLine();
                stringLog.AppendLine();
                Log.SaveLog(stringLog.ToString());
            }

            return result;
        }

        /// <summary>
        /// 下载一段时间内的所有待寻仓订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="total">该时间段的订单总数</param>
        private int beginDownwaitDeliveryOrders(DateTime timeFrom, DateTime timeTo, out int total, DataSet dsOrder)
        {
            // Tables are read by position: 0 holds orders, 1 holds goods details and 2 holds
            // available warehouse codes. All three are linked by OrderSn.
            DataTable dtOrder = dsOrder.Tables[0];
            DataTable dtOrderDetail = dsOrder.Tables[1];
            DataTable dtOrderJitXWarehouseCode = dsOrder.Tables[2];
            total = 0;

            // The cooperation numbers are reloaded from the database on every call, so once per
            // window.
            var tbCooperationNo = _dalKS2_Customer.GetCooperationNo(_ksCustomerEx.KSCustomer_ID);

            foreach (DataRow dr in tbCooperationNo.Rows)
            {

                var tmpCooperationNo = ConvertService.ConvertToString(dr["CooperationNo"]);//存放单位合作号


                if (string.IsNullOrWhiteSpace(tmpCooperationNo))
                {
                    continue;
                }

                //根据单位号进行下载
                List<string> lsCooperationNo = new List<string>();
                lsCooperationNo.Add(tmpCooperationNo);
                var cnTotal = GetwaitDeliveryOrderTotal(timeFrom, timeTo, lsCooperationNo);
                int pageCount;
                const int pageSize = 100;
                // Example: 250 orders at page size 100 give ceiling(2.5) = 3 pages. 0 orders give
                // 0 pages.
                pageCount = (int)Math.Ceiling((decimal)cnTotal / pageSize);

                while (pageCount > 0)
                {
                    var resp = GetwaitDeliveryOrderList(timeFrom, timeTo, pageCount, pageSize, lsCooperationNo);
                    List<DeliveryOrder> lstWaitDelivery = resp.GetDelivery_orders();
                    foreach (DeliveryOrder order in lstWaitDelivery)
                    {
                        // If this order number is already present from an earlier page, window or
                        // cooperation number, its order, detail and warehouse rows are removed
                        // first. The latest copy then replaces them.
                        var row = dtOrder.Select("OrderSn='" + order.GetOrder_sn() + "'");
                        //删除子表
                        var deleDetail = dtOrderDetail.Select("OrderSn='" + order.GetOrder_sn() + "'");
                        var delJitx = dtOrderJitXWarehouseCode.Select("OrderSn='" + order.GetOrder_sn() + "'");
                        if (row.Length > 0 || deleDetail.Length > 0 || delJitx.Length > 0)
                        {
                            for (int i = row.Length - 1; i >= 0; i--)
                            {
                                dtOrder.Rows.Remove(row[i]);
                            }
                            for (int i = deleDetail.Length - 1; i >= 0; i--)
                            {
                                dtOrderDetail.Rows.Remove(deleDetail[i]);
                            }
                            for (int i = delJitx.Length - 1; i >= 0; i--)
                            {
                                dtOrderJitXWarehouseCode.Rows.Remove(delJitx[i]);
                            }
                        }

                        DataRow newRow = dtOrder.NewRow();
                        newRow["OrderSn"] = order.GetOrder_sn();   //订单号(必填)
                        newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID; //客户编号(必填)
                        newRow["VendorID"] = order.GetVendor_id();  //商家id(必填)
                        // Status is stored as 1–4 by ConvertDeliveryStatus. Unrecognized status
                        // strings are stored as 0.
                        newRow["Status"] = ConvertDeliveryStatus(order.GetStatus());                 //状态(详细见数据库)
                        newRow["StatusRemark"] = order.GetStatus_remark(); //状态备注
                        newRow["ReceiverAddress"] = order.GetBuyer_address();                    //收货人地址
                        newRow["OnlineUpdateTime"] = order.GetUpdate_time();  //订单更新时间(必填)
                        newRow["Is_Store_Delivery"] = order.GetIs_store_delivery();//是否门店寻仓单（否：0，是：1）
                        dtOrder.Rows.Add(newRow);

                        foreach (DeliveryOrderDetail poOrder in order.GetDelivery_order_details())
                        {
                            DataRow productRow = dtOrderDetail.NewRow();
                            // Detail and warehouse rows each get their own GUID AutoID and point
                            // back to the order through OrderSn.
                            productRow["AutoID"] = Utils.NewGuid();
                            productRow["OrderSn"] = newRow["OrderSn"];
                            productRow["WebGoodsBrand"] = poOrder.GetBrand_name();  //品牌
                            productRow["WebGoodsName"] = poOrder.GetProduct_name(); //商品名称
                            productRow["WebGoodsSize"] = poOrder.GetSize(); //商品款式
                            productRow["BarCode"] = poOrder.GetBarcode();   //条形码
                            productRow["Quantity"] = poOrder.GetQuantity(); //数量
                            productRow["VipPoOrderID"] = poOrder.GetPo_no(); //po单号
                            productRow["CooperationNo"] = poOrder.GetCooperation_no(); //vip合作系统单位编号
                            dtOrderDetail.Rows.Add(productRow);
                        }

                        // Adds one row per warehouse code the platform lists as available for the
                        // order.
                        foreach (var jitxcode in order.GetAvailable_warehouses())
                        {
                            DataRow productRow = dtOrderJitXWarehouseCode.NewRow();
                            productRow["AutoID"] = Utils.NewGuid();
                            productRow["OrderSn"] = newRow["OrderSn"];
                            productRow["Warehousecode"] = jitxcode;
                            dtOrderJitXWarehouseCode.Rows.Add(productRow);
                        }
                    }
                    pageCount--;
                }
                // total sums the reported counts over all partner codes.
                total += cnTotal;
            }
            // Returns the size of the shared order table, which includes rows from earlier windows
            // and cooperation numbers.
            return dtOrder.Rows.Count;
        }

        /// <summary>
        /// 转换状态
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private int ConvertDeliveryStatus(string status)
        {
            // Also used by DoFeedback to map response statuses. Any unmatched string, including
            // null, becomes 0.
            switch (status)
            {
                case "NEW":
                    return 1;//新建
                case "CONFIRMING":
                    return 2;//寻仓中
                case "CONFIRMED":
                    return 3;//已寻仓
                case "ROLLBACK":
                    return 4;//重新寻仓
                default:
                    return 0;
            }
        }

        /// <summary>
        /// 待发寻仓订单总数
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        private int GetwaitDeliveryOrderTotal(DateTime timeFrom, DateTime timeTo, List<string> lsCooperationNo)
        {
            // Reads the reported total with a page-size-1 request. A missing total counts as 0.
            var resp = GetwaitDeliveryOrderList(timeFrom, timeTo, 1, 1, lsCooperationNo);
            return resp.GetTotal().GetValueOrDefault();
        }

        /// <summary>
        /// 取待发寻仓订单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        private GetDeliveryOrdersResponse GetwaitDeliveryOrderList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize, List<string> lsCooperationNo)
        {
            GetDeliveryOrdersRequest request = new GetDeliveryOrdersRequest();
            request.SetStart_time(ConvertService.ConvertTimeStamp(timeFrom));
            request.SetEnd_time(ConvertService.ConvertTimeStamp(timeTo));
            request.SetVendor_id(ConvertService.ConvertToInt(_ksCustomerEx.MarketID)); //商家id
            request.SetPage(pageIndex);
            request.SetLimit(pageSize);

            request.SetCooperation_nos(lsCooperationNo);
            // A second request object carries the account credentials, the cooperation number and
            // times formatted as text. It is passed alongside the platform request to
            // ApiClient.GetDeliveryOrders.
            DownloadOccupiedOrdersRequest vipiRerq = new DownloadOccupiedOrdersRequest();
            vipiRerq.AppKey = _ksCustomerEx.AppKey;
            vipiRerq.AppSecret = _ksCustomerEx.AppSecret;
            vipiRerq.AccessToken = _ksCustomerEx.SessionKey;
            vipiRerq.CustomerId = _ksCustomerEx.KSCustomer_ID;
            // Takes the first cooperation number. Callers here pass a one-element list, and an
            // empty list would throw at this index.
            vipiRerq.CooperationNo = lsCooperationNo[0];
            vipiRerq.st_query_time = timeFrom.ToString("yyyy-MM-dd HH:mm:ss");
            vipiRerq.et_query_time = timeTo.ToString("yyyy-MM-dd HH:mm:ss");
            vipiRerq.VendorId = _ksCustomerEx.MarketID;

            GetDeliveryOrdersResponse response = _apiClient.GetDeliveryOrders(request, vipiRerq);
            return response;
        }
        #region 寻仓结果反馈
        /// <summary>
        /// 反馈待寻仓状态
        /// </summary>
        /// <param name="dsOrder"></param>
        /// <returns></returns>
        public DataSet FeedbackJITXWaitResult(DataSet dsOrder)
        {
            try
            {
                FeedbackDeliveryResultRequest request = new FeedbackDeliveryResultRequest();
                List<FeedbackDeliveryResult> lsvipRequestDetail = new List<FeedbackDeliveryResult>();

                // The vendor id is read from the first row of table 0, so an empty table throws.
                // One request object carries this vendor id for every row.
                request.SetVendor_id(ConvertService.ConvertToInt(dsOrder.Tables[0].Rows[0]["VendorID"]));
                DataTable dtOrder = dsOrder.Tables[0];
                foreach (DataRow row in dtOrder.Rows)
                {
                    string orderSn = ConvertService.ConvertToString(row["OrderSn"]);
                    int comfirmStatus = ConvertService.ConvertToInt(row["ConfirmStatus"]);
                    // ConfirmStatus 1 sends SUCCESS with the row's WarehouseCode. Status 2 sends
                    // FAIL with an empty warehouse. Any other status is not sent.
                    if (comfirmStatus == 1
                        || comfirmStatus == 2)
                    {
                        FeedbackDeliveryResult vipRequestDetail = new FeedbackDeliveryResult();
                        vipRequestDetail.SetOrder_sn(orderSn);
                        vipRequestDetail.SetFeedback_status(comfirmStatus == 1 ? "SUCCESS" : "FAIL");
                        vipRequestDetail.SetWarehouse(comfirmStatus == 1 ? ConvertService.ConvertToString(row["WarehouseCode"]) : "");
                        lsvipRequestDetail.Add(vipRequestDetail);
                    }
                    // Sends a batch as soon as 49 results have built up. DoFeedback clears the
                    // list, so the same request object is reused. Example: 100 qualifying rows are
                    // sent as 49, 49 and 2.
                    if (lsvipRequestDetail.Count >= 49)
                    {
                        DoFeedback(request, lsvipRequestDetail, dtOrder);
                    }
                }
                //不到50个的继续反馈
                if (lsvipRequestDetail.Count > 0)
                {
                    DoFeedback(request, lsvipRequestDetail, dtOrder);
                }
                return dsOrder;
            }
            catch (Exception ex)
            {
                Log.SaveLog("FeedbackJITXWaitResult", ex.ToString());
                // Logs the exception, then rethrows it to the caller.
                throw ex;
            }

        }

        /// <summary>
        /// 寻仓反馈
        /// </summary>
        /// <param name="request"></param>
        /// <param name="lsvipRequestDetail"></param>
        /// <param name="dtOrder"></param>
        private void DoFeedback(FeedbackDeliveryResultRequest request, List<FeedbackDeliveryResult> lsvipRequestDetail, DataTable dtOrder)
        {
            // The results list is attached to the request. It is cleared after the call, whether
            // the call succeeded or threw.
            request.SetResults(lsvipRequestDetail);
            try
            {
                List<FeedbackDeliveryResultResponse> responses = _apiClient.FeedbackJITXWaitResult(request);
                foreach (var response in responses)
                {
                    string orderSn = response.GetOrder_sn();

                    DataRow[] orderRows = dtOrder.Select("OrderSn='" + orderSn + "'");
                    // Every response that matches a row marks it SendStatus 1. A FAIL code, or a
                    // SUCCESS whose message lacks 处理成功, resets ConfirmStatus to 0 and appends a
                    // timestamped message to Reason. Example: Reason "a" with message "x" becomes
                    // "a;<time>:x".
                    if (orderRows != null && orderRows.Length > 0)
                    {
                        orderRows[0]["SendStatus"] = 1;
                        if (response.GetCode() == "FAIL" || (response.GetCode() == "SUCCESS" && !ConvertService.ConvertToString(response.GetMsg()).Contains("处理成功")))
                        {
                            orderRows[0]["ConfirmStatus"] = 0;
                            orderRows[0]["Reason"] = ConvertService.ConvertToString(orderRows[0]["Reason"]) + ";" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ":" + response.GetMsg();
                        }
                        // Status is overwritten from the response status and becomes 0 when the
                        // status is unrecognized.
                        orderRows[0]["Status"] = ConvertDeliveryStatus(response.GetStatus());
                    }
                }
            }
            catch (Exception ex)
            {
                // API failures are only logged. Rows in the failed batch keep their values, and
                // processing continues with the next batch.
                Log.SaveLog("FeedbackJITXWaitResult-待寻仓回传确认", ex.ToString());
            }

            lsvipRequestDetail.Clear();
        }
        #endregion
        #endregion
        /// <summary>
        /// 按线上订单号下载订单
        /// </summary>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {

            // This GUID is passed to SaveByList for this save.
            string guid = Utils.NewGuid();

            ApiResult result = new ApiResult();
            try
            {

                // All order numbers go out in one request, with no paging or chunking here.
                var lstRetailOrder = GetOnlineOrder(eOrderIDList);
                //填充唯品付款金额
                FillGoodsSupplyPrice(lstRetailOrder);
                // The repriced list is saved in one call, not through the batched save used by
                // DownloadOnlineOrder.
                _orderProcess.SaveByList(lstRetailOrder, guid);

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
        /// 取线上订单
        /// </summary>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            var lstKS2_RetailOrder = new List<KS2_RetailOrderInfo>();

            // Filters only by order numbers and vendor id, with no time range and no cooperation
            // number.
            var getParam = new GetJitXOrdersParam();

            getParam.SetOrder_sns(eOrderIDList);
            getParam.SetVendor_id(ConvertService.ConvertToInt(_ksCustomerEx.MarketID));
            var resp = _apiClient.GetOrders(getParam);

            foreach (var order in resp.GetOrders())
            {
                try
                {
                    var jitxOrder = _orderProcess.TransToEntity(order);
                    lstKS2_RetailOrder.Add(jitxOrder);
                }
                catch (ExceptionHelper ex)
                {
                    string eOrderID = ConvertService.ConvertToString(order.GetOrder_sn());

                    var model = new Kingshop.Entity.KS2_EOrderDownloadLog
                    {
                        EOrderID = eOrderID,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = ex.Message,
                    };
                    _dalKS2_RetailOrderStatusLog.InsertAsync(model);

                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eOrderID, ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                }
            }

            return lstKS2_RetailOrder;

        }

        /// <summary>
        /// 下载欠货通知(缺货率大于5%)
        /// </summary>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            // Returns Code 1 without contacting the platform.
            ApiResult result = new ApiResult();
            result.Code = 1;
            return result;
        }

        #region JITX改仓工单
        /// <summary>
        /// 下载改仓工单
        /// </summary>
        /// <param name="timeFrom">开始时间</param>
        /// <param name="timeTo">结束时间</param>
        /// <returns></returns>
        public ApiResult DownloadJitXChangeWarehouseApply(DateTime timeFrom, DateTime timeTo)
        {
            ApiResult result = new ApiResult();


            StringBuilder stringLog = new StringBuilder();

            stringLog.AppendLine(string.Format("[{0}]开始下载店铺[{1}] JITX订单改仓工单，参数：timeFrom={2}，timeTo={3}",
            Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            try
            {
                // One empty DataSet from the DAL collects work-order rows across all windows and
                // is saved once at the end.
                DataSet dsChangeWarehouse = _dalKS2_RetailOrderProcess.GetEmptyDataStructOfJitXChangeWarehouseApply();

                int downTotal = 0;

                // Uses the same 29-minute windowing as the other range downloads.
                while ((timeTo - timeFrom).TotalMinutes > 29)
                {
                    int localTotal = 0;//记录查询到的订单数
                    int localDown = 0;//记录下载的订单数
                    localDown = beginDownJitXChangeWarehouseApply(timeFrom, timeFrom.AddMinutes(29), out localTotal, dsChangeWarehouse);
                    downTotal += localTotal;
                    // The first number logged is localDown, the running row count, and the second
                    // is the reported total for the window.
                    stringLog.AppendLine(string.Format("[{0}]共查询{1}个改仓工单，下载了{2}个改仓工单", Utils.DateTimeNowString(), localDown, localTotal));
                    timeFrom = timeFrom.AddMinutes(29);
                }

                if (timeTo > timeFrom)
                {
                    int localTotal = 0;
                    int localDown = beginDownJitXChangeWarehouseApply(timeFrom, timeTo, out localTotal, dsChangeWarehouse);
                    downTotal += localTotal;
                    stringLog.AppendLine(string.Format("[{0}]共查询{1}个改仓工单，下载了{2}个改仓工单", Utils.DateTimeNowString(), localDown, localTotal));
                }

                // After saving, the DataSet may contain a ResultEOrderID table. Its EOrderID
                // values are then downloaded again as retail orders by order number.
                _orderProcess.SaveJitXChangeWarehouseApplyConfirm(dsChangeWarehouse);
                if (dsChangeWarehouse.Tables.Contains("ResultEOrderID"))
                {
                    DataTable eOrderIds = dsChangeWarehouse.Tables["ResultEOrderID"];
                    List<string> lt_eOrderIdList = new List<string>();
                    foreach (DataRow eOrderId in eOrderIds.Rows)
                        lt_eOrderIdList.Add(ConvertService.ConvertToString(eOrderId["EOrderID"]));

                    if (lt_eOrderIdList != null && lt_eOrderIdList.Count > 0)
                    {
                        // result is replaced by the result of the order download. When no IDs come
                        // back, this method sets no success code.
                        result = Download(lt_eOrderIdList);
                    }
                }


                stringLog.AppendLine(string.Format("[{0}]共下载{1}个改仓工单", Utils.DateTimeNowString(), downTotal));
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                stringLog.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                stringLog.AppendLine(ex.Message);
                stringLog.AppendLine(ex.StackTrace);
            }
            finally
            {
                stringLog.AppendLine();
                stringLog.AppendLine();
                Log.SaveLog(stringLog.ToString());
            }

            return result;
        }
        /// <summary>
        /// 下载一段时间内的所有JITX改仓工单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="total">该时间段的订单总数</param>
        private int beginDownJitXChangeWarehouseApply(DateTime timeFrom, DateTime timeTo, out int total, DataSet dsOrder)
        {

            DataTable dtOrder = dsOrder.Tables[0];
            total = 0;
            // Not split by cooperation number: each window makes a single query.
            var cnTotal = GetJitXChangeWarehouseApplyListTotal(timeFrom, timeTo);
            int pageCount;
            const int pageSize = 100;
            pageCount = (int)Math.Ceiling((decimal)cnTotal / pageSize);

            while (pageCount > 0)
            {
                var resp = GetJitXChangeWarehouseApplyList(timeFrom, timeTo, pageCount, pageSize);
                List<GetChangeWarehouseWorkflowResult> lstWaitDelivery = resp.GetResults();
                foreach (var workflow in lstWaitDelivery)
                {
                    var row = dtOrder.Select("Order_Sn='" + workflow.GetOrder_sn() + "'");

                    // Rows are appended without removing earlier rows that have the same Order_Sn.
                    DataRow newRow = dtOrder.NewRow();
                    newRow["Order_Sn"] = workflow.GetOrder_sn();   //订单号(必填)
                    newRow["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID; //客户编号(必填)
                    newRow["Vendor_ID"] = workflow.GetVendor_id();  //商家id(必填)
                    newRow["ApplyRequest_id"] = workflow.GetRequest_id();   //申请单请求id(必填)
                    newRow["ApplyWorkflow_sn"] = workflow.GetWorkflow_sn(); //工单号(必填)
                    newRow["OldWarehouseCode"] = workflow.GetOld_delivery_warehouse();    //原订单发货仓(必填)
                    newRow["NewWarehouseCode"] = workflow.GetNew_delivery_warehouse();      //新订单发货仓(必填)
                    newRow["ConfirmWorkflow_states"] = ConvertJitXChangeWarehouseApplyStatus(workflow.GetWorkflow_state());                 //审核状态(必填)
                    // The update time goes through its string form into ConvertLongDateTime.
                    newRow["ConfirmTime"] = ConvertService.ConvertLongDateTime(workflow.GetUpdate_time().ToString()); //审核时间(必填)
                    newRow["reject_remark"] = workflow.GetReject_remark(); //驳回原因
                    dtOrder.Rows.Add(newRow);
                }
                pageCount--;
            }
            total = cnTotal;

            // Returns the running size of the shared table, including rows from earlier windows.
            return dtOrder.Rows.Count;
        }

        /// <summary>
        /// 转换审核状态
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private string ConvertJitXChangeWarehouseApplyStatus(string status)
        {
            string jitexstatus = status;

            // Codes 100, 200, 300, 400 and 900 become the labels shown. Any other value, including
            // null, is stored unchanged.
            if (status == "100")
                jitexstatus = "新建";
            else if (status == "200")
                jitexstatus = "处理中";
            else if (status == "300")
                jitexstatus = "通过";

            else if (status == "400")
                jitexstatus = "驳回";

            else if (status == "900")
                jitexstatus = "取消";
            return jitexstatus;
        }

        /// <summary>
        /// 改仓工单总数
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        private int GetJitXChangeWarehouseApplyListTotal(DateTime timeFrom, DateTime timeTo)
        {
            // Reads the reported total with a page-size-1 request. A missing total counts as 0.
            var resp = GetJitXChangeWarehouseApplyList(timeFrom, timeTo, 1, 1);
            return resp.GetTotal().GetValueOrDefault();
        }

        /// <summary>
        /// 取改仓工单
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        private GetChangeWarehouseWorkflowResp GetJitXChangeWarehouseApplyList(DateTime timeFrom, DateTime timeTo, int pageIndex, int pageSize)
        {
            // Sends only the time range, the vendor id and the paging values, with no cooperation
            // filter.
            GetChangeWarehouseWorkflowReq request = new GetChangeWarehouseWorkflowReq();
            request.SetStart_time(ConvertService.ConvertTimeStamp(timeFrom));
            request.SetEnd_time(ConvertService.ConvertTimeStamp(timeTo));
            request.SetVendor_id(ConvertService.ConvertToInt(_ksCustomerEx.MarketID)); //商家id
            request.SetPage(pageIndex);
            request.SetPageSize(pageSize);
            GetChangeWarehouseWorkflowResp response = _apiClient.GetJitXChangeWarehouseWorkflow(request);
            return response;
        }
        #endregion
    }
}
