/*
 * Pulls JD retail orders for one shop from the platform API and hands them to OrderProcessJingdong
 * for conversion and storage, either by a time window, by a list of order IDs, or by the shop's
 * orders awaiting stock-out. A time window gets a download-log row and is cut into one-hour
 * slices. Each slice is paged, filtered by order status, filled with SKU outer codes and
 * optionally with paid prices, converted and saved in batches, and then that slice's seller
 * remarks are written. Three option flags, read once in the constructor, pick the client used to
 * list orders and decide how prices are taken. Orders that fail conversion with ExceptionHelper
 * are logged and skipped, while other exceptions end the run and come back as a -1 result.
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
using System.Linq;
using System.Text;

namespace Kingshop.Api
{
    /// <summary>
    /// 京东：下载订单
    /// </summary>
    public class OrderJingdong : IOrder
    {
        /// <summary>
        /// Shop whose ID tags every log row and the per-shop option lookup; the constructor also
        /// hands it to both API clients and to the order processor.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;

        private readonly Jingdong.ApiClient _apiClient;        
        /// <summary>
        /// Used instead of _apiClient only for order counts and order lists when
        /// _IsUseHuFuEncryption is set; SKU outer codes, coupon details and remarks always go
        /// through _apiClient.
        /// </summary>
        private readonly Jingdong.ApiClientHuFu _apiClientHuFu;
        private readonly OrderProcessJingdong _orderProcess;
        private readonly Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives per-order failure entries (KS2_EOrderDownloadLog) when an order cannot be
        /// converted.
        /// </summary>
        protected readonly KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new KS2_RetailOrderStatusLog();

        /// <summary>
        /// 是否使用沪富加密技术，默认否
        /// </summary>
        private bool _IsUseHuFuEncryption = false;

        /// <summary>
        /// 是否直接使用线上订单总价（SOP是线上是付款价格），默认否
        /// </summary>
        private bool _IsGetJdDiscountPriceByOnlineShouldPay = false;

        /// <summary>
        /// 折扣价是否包含平台优惠金额，默认否
        /// </summary>
        private bool _IsDiscountPriceIncludesPromotionAmount = false;

        /// <summary>
        /// 初始化构造对象
        /// </summary>
        /// <param name="ksCustomerEx"></param>
        public OrderJingdong(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new Jingdong.ApiClient(ksCustomerEx);
            _apiClientHuFu = new Jingdong.ApiClientHuFu(ksCustomerEx);
            _orderProcess = new OrderProcessJingdong(ksCustomerEx);

            // The encryption flag is looked up with this shop's ID, while the two price flags
            // below are read by option key alone, so they are the same for every shop; all three
            // stay fixed for the object's lifetime.
            _IsUseHuFuEncryption = new KS2_Options().GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.IsUseSingleHuFu).ConvertToBool();
            _IsGetJdDiscountPriceByOnlineShouldPay = new KS2_Options().GetOptionsData("KS2_GetJdDiscountPriceByOnlineShouldPay").ConvertToBool();
            _IsDiscountPriceIncludesPromotionAmount = new KS2_Options().GetOptionsData("KS2_DiscountPriceIncludesPromotionAmount").ConvertToBool();
        }

        /// <summary>
        /// 批量下载指定的线上订单
        /// </summary>
        /// <param name="eOrderIDList">线上订单号</param>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            // Each call gets a fresh batch GUID that tags the orders it saves.
            string guid = Utils.NewGuid();
            ApiResult result = new ApiResult();
            try
            {
                // An exception from fetching or saving is caught below and reported as Code -1
                // with its message; orders that only fail conversion are already logged and
                // dropped inside GetOnlineOrder.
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

            // The row is inserted before downloading and updated in the finally block, so it gets
            // its end time, order total, success flag and message whether or not the download
            // throws.
            Entity.KS2_RetailOrderDownloadLog model = new Entity.KS2_RetailOrderDownloadLog()
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]京东平台订单，参数：timeFrom={2}，timeTo={3}",
                Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeFrom.ToString("yyyy-MM-dd HH:mm:ss"), timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            #endregion

            try
            {
                _dalKS2_RetailOrderDownloadLog.Insert(model);

                int total;
                DownloadOnlineOrder(timeFrom, timeTo, guid, out total);
                // This total counts every order returned by the list calls, including ones dropped
                // by the status filter or by a failed conversion.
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
                // The text log is written in one piece at the end, so the start line and either
                // the count or the exception with its stack trace stay together.
                Log.SaveLog(sb.ToString());

                _dalKS2_RetailOrderDownloadLog.Update(model);

                #endregion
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
            // Unlike the time-window download, this path writes only the text log and no
            // download-log row.
            string guid = Utils.NewGuid();

            #region 下载日志

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("[{0}]开始下载店铺[{1}]京东平台等待卖家出库的订单，参数：timeTo={2}",
                Utils.DateTimeNowString(), _ksCustomerEx.KSCustomer_ID, timeTo.ToString("yyyy-MM-dd HH:mm:ss")));

            #endregion

            ApiResult result = new ApiResult();
            try
            {
                DownloadWaitSellerStockOutOrders(timeTo, guid);

                result.Code = 1;
            }
            catch (Exception exp)
            {
                result.Code = -1;
                result.Msg = exp.Message;

                #region 下载日志

                sb.AppendLine(string.Format("[{0}]下载异常", Utils.DateTimeNowString()));
                sb.AppendLine(exp.Message);
                sb.AppendLine(exp.StackTrace);

                #endregion
            }
            finally
            {
                #region 添加下载日志

                sb.AppendLine(string.Format("[{0}]下载结束", Utils.DateTimeNowString()));
                sb.AppendLine();
                sb.AppendLine();
                Log.SaveLog(sb.ToString());

                #endregion
            }

            return result;
        }

        /// <summary>
        /// 下载等待卖家出库的订单
        /// </summary>
        /// <param name="timeTo"></param>
        /// <param name="guid"></param>
        private void DownloadWaitSellerStockOutOrders(DateTime timeTo, string guid)
        {
            // Pages are walked forward from 1 until the client sets hasMore to false, with 100 IDs
            // asked for on each request.
            int page = 1;
            int pageSize = 100;
            bool hasMore = true;

            while (hasMore)
            {
                List<string> eOrderIDs = _apiClient.GetWaitSellerStockOutOrders(timeTo, page, pageSize, out hasMore);
                page++;

                if (eOrderIDs.Count > 0)
                {
                    //先判断订单是否已存在，存在则不下载
                    var modifyOrderIDs = _orderProcess.GetNotExistsOrderIDs(eOrderIDs, guid);
                    // Each page of new IDs is saved through the public Download(List<string>),
                    // which catches its own exceptions and returns a result this loop ignores, so
                    // one failed page does not stop later pages; the guid passed in here only
                    // reaches GetNotExistsOrderIDs, since Download makes its own.
                    if (modifyOrderIDs.Count > 0)
                    {
                        //保存订单
                        Download(modifyOrderIDs);
                    }
                }
            }
        }

        /// <summary>
        /// 根据起始时间和截止时间来下载线上订单
        /// </summary>
        /// <param name="timeFrom">起始时间</param>
        /// <param name="timeTo">截止时间</param>
        /// <param name="guid">批次号</param>
        /// <param name="total">总共下载的订单个数</param>
        /// <returns></returns>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            int totalEveryHour = 0;

            total = 0;
            // statusCode and isfbp are sent only to the non-encrypted client; the encrypted client
            // is given containOrderStatus instead.
            string statusCode = "ALL";//全部订单
            string containOrderStatus = string.Empty;//包含线上订单状态
            string isfbp = string.Empty;

            //时间跨度大于90天时，isfbp置为1
            if (timeFrom.AddDays(90) < timeTo)
            {
                // The check is made once on the whole requested range, so every one-hour slice
                // below carries the flag; a range of exactly 90 days leaves it empty.
                isfbp = "1";
            }

            //lbp和sopl类型的分销商
            if (_ksCustomerEx.DeliveryType.ToLower().Equals("lbp") || _ksCustomerEx.DeliveryType.ToLower().Equals("sopl"))
            {
                // lbp and sopl shops also accept the distribution-center states; the list is
                // comma-joined and later matched by substring against each order's order_state.
                containOrderStatus = "WAIT_SELLER_STOCK_OUT,SEND_TO_DISTRIBUTION_CENER,DISTRIBUTION_CENTER_RECEIVED,WAIT_GOODS_RECEIVE_CONFIRM,RECEIPTS_CONFIRM,FINISHED_L,TRADE_CANCELED,LOCKED";
            }
            else
            {
                containOrderStatus = "WAIT_SELLER_STOCK_OUT,WAIT_GOODS_RECEIVE_CONFIRM,FINISHED_L,TRADE_CANCELED,LOCKED";
            }

            //一小时一小时的下载
            while ((timeTo - timeFrom).TotalSeconds > 3600)
            {
                // Slices are exactly 3600 seconds. For 09:00–11:30 the loop fetches 09:00–10:00
                // and 10:00–11:00, stops with 1800 seconds left, and the block below fetches
                // 11:00–11:30; a range of exactly one hour skips the loop and is fetched whole
                // below.
                DownloadOnlineOrderGroupByTime(timeFrom, timeFrom.AddSeconds(3600), statusCode, isfbp, containOrderStatus, guid, out totalEveryHour);
                timeFrom = timeFrom.AddSeconds(3600);
                total = total + totalEveryHour;
            }

            //下载剩余的一段时间
            if (timeTo > timeFrom)
            {
                // Skipped when timeTo is not after timeFrom, so an empty or reversed range
                // downloads nothing and total stays 0.
                DownloadOnlineOrderGroupByTime(timeFrom, timeTo, statusCode, isfbp, containOrderStatus, guid, out totalEveryHour);
                total = total + totalEveryHour;
            }

            // Always true; failures surface only as exceptions.
            return true;
        }

        /// <summary>
        /// 根据起始时间和截止时间来下载线上订单（时间间隔一小时）
        /// </summary>
        /// <param name="timeFrom">起始时间</param>
        /// <param name="timeTo">截止时间</param>
        /// <param name="statusCode">订单状态</param>
        /// <param name="dateType">isfbp参数</param>
        /// <param name="containOrderStatus">包含的订单状态</param>
        /// <param name="guid">批次号</param>
        /// <param name="total">总共下载的订单个数</param>
        private void DownloadOnlineOrderGroupByTime(DateTime timeFrom, DateTime timeTo, string statusCode, string dateType, string containOrderStatus, string guid, out int total)
        {
            // Converted orders pile up here across pages and are handed by ref to
            // SaveAndClearRetailOrder for saving in batches.
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();

            // The platform's order count for the slice sets the number of pages; only this count
            // and the list call switch on the encryption flag.
            int orderTotal = !_IsUseHuFuEncryption ? _apiClient.GetOrderTotal(timeFrom, timeTo, statusCode, dateType) : _apiClientHuFu.GetOrderTotal(timeFrom, timeTo, containOrderStatus);

            total = 0;
            int totalPage;
            int pageSize = 100;
            // Ceiling division: 250 orders give 2 full pages plus 1, so 3 pages. 0 orders give 0
            // pages, so no list call is made, but remarks are still fetched and the final save
            // still runs.
            totalPage = orderTotal % pageSize == 0 ? orderTotal / pageSize : (orderTotal / pageSize + 1);

            //获取备注信息
            var dicOrderRemarks = GetOrderRemarks(timeFrom, timeTo);

            List<Jingdong.order_info_list> orderList;
            // Pages are requested from the last one down to page 1, for example 3, 2, 1.
            while (totalPage > 0)
            {
                orderList = !_IsUseHuFuEncryption ? _apiClient.GetOrderList(timeFrom, timeTo, statusCode, totalPage, pageSize, dateType) :
                    _apiClientHuFu.GetOrderList(timeFrom, timeTo, containOrderStatus, totalPage, pageSize);
                // Counts every returned order before the status filter, so the slice total can
                // exceed the number converted.
                total = total + orderList.Count;
                foreach (var item in orderList)
                {
                    // Substring test against the comma-joined status list; orders outside it are
                    // skipped without logging.
                    if (containOrderStatus.Contains(item.order_state))
                    {
                        //补全商家外部编码
                        foreach (var skuItem in item.item_info_list)
                        {
                            // Only SKUs that have a sku_id but no outer code trigger an extra
                            // per-SKU API call to fill outer_sku_id.
                            if (!string.IsNullOrWhiteSpace(skuItem.sku_id) && string.IsNullOrWhiteSpace(skuItem.outer_sku_id))
                            {
                                skuItem.outer_sku_id = _apiClient.GetSkuOuterId(skuItem.sku_id);
                            }
                        }

                        #region sku价格

                        if (_IsGetJdDiscountPriceByOnlineShouldPay)//获取线上订单总价
                        {
                            // With this flag the order total is replaced by the paid amount from
                            // the coupon detail: totalShouldPay 90 with
                            // totalPingTaiChengDanYouHuiQuan 10 gives 90, or 100 when
                            // _IsDiscountPriceIncludesPromotionAmount is also set.
                            var couponDetails = _apiClient.GetOrderCouponDetail(item.order_id);
                            decimal totalDiscountPrice = couponDetails.totalShouldPay.ConvertToDecimal();
                            if (_IsDiscountPriceIncludesPromotionAmount)
                            {
                                totalDiscountPrice += couponDetails.totalPingTaiChengDanYouHuiQuan.ConvertToDecimal();
                            }

                            item.order_total_price = totalDiscountPrice.ToString();//总价

                            if (couponDetails.skuList?.Count > 0)
                            {
                                foreach (var itemSkuDetail in couponDetails.skuList.Where(i => !string.IsNullOrWhiteSpace(i.skuCode)))
                                {
                                    // Every item line whose sku_id equals the detail's skuCode
                                    // gets the same per-SKU price; lines with no matching detail
                                    // keep the jd_price the platform sent.
                                    var selItems = item.item_info_list.Where(s => s.sku_id == itemSkuDetail.skuCode);
                                    if (selItems.Any())
                                    {
                                        decimal discountPrice = itemSkuDetail.shouldPay.ConvertToDecimal();//实付款
                                        if (_IsDiscountPriceIncludesPromotionAmount)
                                        {
                                            discountPrice += itemSkuDetail.pingTaiChengDanYouHuiQuan.ConvertToDecimal();
                                        }

                                        foreach (var selItem in selItems)
                                        {
                                            selItem.jd_price = discountPrice.ToString();//京东价格
                                        }
                                    }
                                }
                            }
                        }
                        #endregion

                        try
                        {
                            // Only the conversion sits inside this try, so an ExceptionHelper from
                            // the outer-code or coupon calls above is not caught here and ends the
                            // whole download. A conversion failure is logged with the order ID and
                            // error code, and the order is left out.
                            KS2_RetailOrderInfo order = _orderProcess.TransToEntity(item);
                            retailOrderList.Add(order);
                        }
                        catch (ExceptionHelper exp)
                        {
                            string id = item.order_id.ConvertToString();
                            KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                            {
                                EOrderID = id,
                                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                                CreatedTime = DateTime.Now,
                                Msg = exp.Message
                            };

                            _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                            Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", id, exp.Message, exp.errorCode.ConvertToString()));
                        }
                    }
                }

                // After each page, once the processor's batch size is reached, the collected
                // orders are written so a long slice is saved in chunks.
                if (retailOrderList.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);
                }

                totalPage--;
            }

            // Saves whatever is left below the batch threshold after the last page.
            _orderProcess.SaveAndClearRetailOrder(ref retailOrderList, guid);

            //保存备注信息
            if (dicOrderRemarks.Count > 0)
            {
                // Remarks are written only after every page of the slice has been saved.
                _orderProcess.UpdateSellerRemarks(dicOrderRemarks);
            }
        }

        /// <summary>
        /// 获取订单备注信息
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <returns></returns>
        private IDictionary<string, string> GetOrderRemarks(DateTime timeFrom, DateTime timeTo)
        {
            // Collects seller remarks changed in the window, keyed by order ID.
            IDictionary<string, string> dicOrderRemarks = new Dictionary<string, string>();

            int page = 1;
            int pageSize = 100;
            int total;
            string ret = string.Empty;

            try
            {
                // page never drops to 0, so the loop ends only through a break: on a failed
                // response or once the pages cover totleNum.
                while (page > 0)
                {
                    ret = _apiClient.GetOrderRemarks(timeFrom, timeTo, page);

                    JObject jo = JsonConvert.DeserializeObject(ret) as JObject;
                    var jtContent = jo["jingdong_pop_order_getRemarkByModifyTime_responce"];
                    // Any response without code "0" is logged raw and ends the loop, returning the
                    // remarks gathered so far instead of throwing.
                    if (!(jtContent != null && jtContent["code"] != null && jtContent["code"].ToString() == "0"))//获取失败
                    {
                        Log.SaveLog("订单备注", ret);
                        break;
                    }

                    // A missing totleNum counts as 0, which also meets the stop test below on the
                    // first page.
                    total = jtContent["getremarkbymodifytime_result"] != null && jtContent["getremarkbymodifytime_result"]["totleNum"] != null ?
                    jtContent["getremarkbymodifytime_result"]["totleNum"].ConvertToInt() : 0;
                    if (total > 0)
                    {
                        var jtOrderRemarkList = jtContent["getremarkbymodifytime_result"]["remarkList"];
                        foreach (var jo1 in jtOrderRemarkList)
                        {
                            //备注信息
                            string orderId = jo1["orderId"].ConvertToString();
                            // When an order ID repeats, the first remark is kept.
                            if (dicOrderRemarks.ContainsKey(orderId))
                            {
                                continue;
                            }
                            string remark = jo1["remark"].ConvertToString();

                            dicOrderRemarks.Add(orderId, remark);
                        }
                    }

                    // The stop test counts 100 remarks per page: for totleNum 250, pages 1 and 2
                    // go on (100, 200) and page 3 stops (300 ≥ 250).
                    if (page * pageSize >= total)
                    {
                        break;
                    }

                    page++;
                }
            }
            catch (Exception ex)
            {
                // Parse or request failures are logged with the raw response text and rethrown,
                // which aborts the calling slice.
                Log.SaveLog("JSON转换(GetOrderRemarks)", ex, ret);
                throw;
            }

            return dicOrderRemarks;
        }

        /// <summary>
        /// 根据线上订单号批量获取订单详情
        /// </summary>
        /// <param name="eOrderIDList">线上订单号列表</param>
        /// <returns></returns>
        private List<KS2_RetailOrderInfo> GetOnlineOrder(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> retailOrderList = new List<KS2_RetailOrderInfo>();

            List<Jingdong.order_info_list> orderList;

            // All requested IDs go to the client in one call, and the encryption flag picks the
            // client just as in the time-window path.
            orderList = !_IsUseHuFuEncryption ? _apiClient.GetOrderList(eOrderIDList) : _apiClientHuFu.GetOrderList(eOrderIDList);

            foreach (var item in orderList)
            {
                // Here the try also covers the outer-code and coupon calls, so an ExceptionHelper
                // from any of them skips only that order.
                try
                {
                    //补全商家外部编码
                    foreach (var skuItem in item.item_info_list)
                    {
                        if (!string.IsNullOrWhiteSpace(skuItem.sku_id) && string.IsNullOrWhiteSpace(skuItem.outer_sku_id))
                        {
                            skuItem.outer_sku_id = _apiClient.GetSkuOuterId(skuItem.sku_id);
                        }
                    }

                    #region sku价格

                    if (_IsGetJdDiscountPriceByOnlineShouldPay)//获取线上订单总价
                    {
                        var couponDetails = _apiClient.GetOrderCouponDetail(item.order_id);
                        decimal totalDiscountPrice = couponDetails.totalShouldPay.ConvertToDecimal();
                        if (_IsDiscountPriceIncludesPromotionAmount)
                        {
                            totalDiscountPrice += couponDetails.totalPingTaiChengDanYouHuiQuan.ConvertToDecimal();
                        }

                        item.order_total_price = totalDiscountPrice.ToString();//总价

                        if (couponDetails.skuList?.Count > 0)
                        {
                            foreach (var itemSkuDetail in couponDetails.skuList.Where(i => !string.IsNullOrWhiteSpace(i.skuCode)))
                            {
                                var selItems = item.item_info_list.Where(s => s.sku_id == itemSkuDetail.skuCode);
                                if (selItems.Any())
                                {
                                    decimal discountPrice = itemSkuDetail.shouldPay.ConvertToDecimal();//实付款
                                    if (_IsDiscountPriceIncludesPromotionAmount)
                                    {
                                        discountPrice += itemSkuDetail.pingTaiChengDanYouHuiQuan.ConvertToDecimal();
                                    }

                                    foreach (var selItem in selItems)
                                    {
                                        selItem.jd_price = discountPrice.ToString();//京东价格
                                    }
                                }
                            }
                        }
                    }

                    #endregion

                    KS2_RetailOrderInfo order = _orderProcess.TransToEntity(item);
                    retailOrderList.Add(order);
                }
                catch (ExceptionHelper exp)
                {
                    string id = item.order_id.ConvertToString();
                    KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                    {
                        EOrderID = id,
                        KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                        CreatedTime = DateTime.Now,
                        Msg = exp.Message
                    };

                    _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                    Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", id, exp.Message, exp.errorCode.ConvertToString()));
                }
            }

            return retailOrderList;
        }
    }
}
