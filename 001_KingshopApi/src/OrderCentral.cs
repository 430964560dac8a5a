/*
 * Downloads one store's orders from a central order API and turns them into retail order records,
 * with refund details attached to each goods line. Download(timeFrom, timeTo) writes a
 * download-log row, splits the range into chunks sized by platform, and calls DownloadOnlineOrder
 * once per chunk. Download(list) instead passes given online order numbers to
 * DownloadOrderByEOrderID. Both paths fetch orders through ApiClient, fill refund fields by rules
 * keyed on PlatformID, convert each order with OrderProcessCentral.TransToEntity and hand the
 * results to SaveAndClearRetailOrder. Return-and-refund records go into a DataTable that is
 * de-duplicated by RefundId, and they are saved only when the static ToolDownloadSaveRefund
 * setting is on.
 */
using CommonExtend;
using Kingshop.Api.Central;
using Kingshop.Entity;
using Kingshop.IApi;
using Newtonsoft.Json;
using Torvoza.Core;
using ConvertService = Torvoza.Core.ConvertService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;

namespace Kingshop.Api
{
    /// <summary>
    /// One instance serves one store: every option lookup, log row and per-platform branch below
    /// reads the same _ksCustomerEx passed to the constructor.
    /// </summary>
    public class OrderCentral : IOrder
    {
        /// <summary>
        /// Store context: KSCustomer_ID keys logs, options and refund rows, while PlatformID and
        /// PlatformCode select the page sizes, chunking, refund matching and paging direction used
        /// throughout.
        /// </summary>
        private readonly KSCustomerEx _ksCustomerEx;
        /// <summary>
        /// Built from the same store context; every remote call for counts, order pages, single
        /// orders, refunds and returned goods goes through it.
        /// </summary>
        private readonly ApiClient _apiClient;

        /// <summary>
        /// Converts each fetched OrderInfo into a KS2_RetailOrderInfo, supplies the batch threshold
        /// OrderBatchSaveAmount and performs the actual saves of retail orders.
        /// </summary>
        private readonly OrderProcessCentral _orderProcess;
        /// <summary>
        /// Holds the per-run log row that Download inserts before fetching and updates in its
        /// finally block.
        /// </summary>
        private readonly Kingshop.Dal.KS2_RetailOrderDownloadLog _dalKS2_RetailOrderDownloadLog = new Kingshop.Dal.KS2_RetailOrderDownloadLog();
        /// <summary>
        /// Receives a row for each order whose conversion throws ExceptionHelper, so one bad order
        /// is recorded without stopping the page.
        /// </summary>
        protected readonly Kingshop.Dal.KS2_RetailOrderStatusLog _dalKS2_RetailOrderStatusLog = new Kingshop.Dal.KS2_RetailOrderStatusLog();
        /// <summary>
        /// Loaded once in the constructor. When true, platform 38 orders with orderType 6 get
        /// PayAmount recomputed from their goods prices before conversion.
        /// </summary>
        private bool _IsDiscountPriceIncludesPromotionAmount = false;


        public OrderCentral(KSCustomerEx ksCustomerEx)
        {
            _ksCustomerEx = ksCustomerEx;
            _apiClient = new ApiClient(ksCustomerEx);
            _orderProcess = new OrderProcessCentral(ksCustomerEx);

            // Platforms 36, 38 and 39 each get their own list of refund status codes on the order
            // processor; for any other platform the constructor does not set this list.
            if (_ksCustomerEx.PlatformID == 36)
                _orderProcess.lstExcludeRefundStatus = new() { "1", "2", "3", "4", "5" };
            if (_ksCustomerEx.PlatformID == 38)
                _orderProcess.lstExcludeRefundStatus = new() { "0" };
            if (_ksCustomerEx.PlatformID == 39)
                _orderProcess.lstExcludeRefundStatus = new() { "0" };
            // Read without a store ID, so this switch has the same value for every store, unlike
            // the per-store options read inside the download methods.
            _IsDiscountPriceIncludesPromotionAmount = ConvertService.ConvertToBool(new Kingshop.Dal.KS2_Options().GetOptionsData("KS2_DiscountPriceIncludesPromotionAmount"));
        }

        /// <summary>
        /// 下载线上订单
        /// </summary>
        /// <returns>下载最近的可能没下载成功或状态不完整的订单</returns>
        public ApiResult Download(DateTime timeFrom, DateTime timeTo)
        {
            // One GUID tags the log row and is passed to every chunk, so all orders saved during
            // this run carry the same download ID.
            var guid = Utils.NewGuid();
            ApiResult result = new ApiResult();
            Kingshop.Entity.KS2_RetailOrderDownloadLog log = new Kingshop.Entity.KS2_RetailOrderDownloadLog()
            {
                GUID = guid,
                KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                TimeFrom = timeFrom,
                TimeTo = timeTo,
                TimeStartDownload = DateTime.Now
            };
            // Text log built up across the whole run and written once in the finally block, so
            // even a failed run leaves one complete entry.
            StringBuilder logContent = new StringBuilder();
            logContent.AppendLine($"[{Utils.DateTimeNowString()}]开始下载店铺[{_ksCustomerEx.KSCustomer_ID}]中台[{_ksCustomerEx.PlatformCode}]平台订单，参数：timeFrom={timeFrom:yyyy-MM-dd HH:mm:ss}，timeTo={timeTo:yyyy-MM-dd HH:mm:ss}");
            try
            {
                // The row is inserted before any remote call so that a log record exists even if
                // the first chunk throws; the finally block updates this same object.
                _dalKS2_RetailOrderDownloadLog.Insert(log);
                //将时间范围切分成若干个小范围下载，分段下载。小于30天
                int total = 0;
                // Platforms 38 and 42 are fetched in chunks a few hours long; every other platform
                // is fetched in chunks of up to 30 days.
                if ((new int[] { 38, 42 }).Contains(_ksCustomerEx.PlatformID))
                {
                    //洋火车和考拉时间不能超过24小时，一些平台时间范围太大会报错
                    int timeSplitHour = 24;
                    if (_ksCustomerEx.PlatformID == 38)
                    {
                        // Example on platform 38, 00:00 to 12:00: chunks are 00–05, 05–10 and
                        // 10–12. timeFrom then lands on 15:00, past timeTo, so the remainder call
                        // further down does not run.
                        timeSplitHour = 5;
                    }

                    while (timeFrom < timeTo)
                    {
                        var timeEnd = timeFrom.AddHours(timeSplitHour);
                        // Clamps the final chunk so no request reaches past the caller's end time.
                        if (timeEnd > timeTo)
                        {
                            timeEnd = timeTo;
                        }
                        DownloadOnlineOrder(timeFrom, timeEnd, guid, out var downloactToalOne);
                        total += downloactToalOne;
                        // Advances by the full step even when the chunk was clamped. This leaves
                        // timeFrom at or after timeTo, which ends the loop.
                        timeFrom = timeFrom.AddHours(timeSplitHour);
                    }
                }
                else
                {
                    // Example: a 75-day range gives two 30-day chunks, and the last 15 days go
                    // through the remainder call below. A range of exactly 30 days skips this loop
                    // and is fetched in one call.
                    while ((timeTo - timeFrom).TotalDays > 30)
                    {
                        DownloadOnlineOrder(timeFrom, timeFrom.AddDays(30), guid, out var downloactToalOne);
                        total += downloactToalOne;
                        timeFrom = timeFrom.AddDays(30);
                    }
                }
                // Picks up the remainder of the 30-day loop. After the hour-sized loop it is
                // false, and it is also false for an empty or reversed range, so that case
                // downloads nothing and still reports success.
                if (timeTo > timeFrom)
                {
                    DownloadOnlineOrder(timeFrom, timeTo, guid, out int downloactToalOne);
                    total += downloactToalOne;
                }
                // Sum of the per-chunk totals, meaning orders converted and handed to save, not
                // raw orders returned by the API.
                log.OrderTotal = total;
                logContent.AppendLine($"[{Utils.DateTimeNowString()}]共下载{ log.OrderTotal}个订单");
                // Reached only if every chunk finished without throwing.
                result.Code = 1;
                log.IsDownloadSucceed = true;
            }
            catch (Exception ex)
            {
                //下载失败允许，写入下载日志
                result.Code = -1;
                // Any exception from any chunk stops the remaining chunks. Orders already saved by
                // earlier chunks stay saved, but OrderTotal is not set on this path.
                result.Msg = ex.Message;

                log.IsDownloadSucceed = false;
                logContent.AppendLine($"[{Utils.DateTimeNowString()}]下载异常");
                logContent.AppendLine(ex.Message);
                logContent.AppendLine(ex.StackTrace);
            }
            finally
            {
                // Runs on both paths, so the log row always gets an end time. On failure, Msg
                // holds the exception message taken from result.
                log.TimeEndDownload = DateTime.Now;
                log.Msg = result.Msg;
                logContent.AppendLine();
                logContent.AppendLine();
                Log.SaveLog(logContent.ToString());
                // The row was inserted at the start of the run, so this call changes that existing
                // record rather than adding a second one.
                _dalKS2_RetailOrderDownloadLog.Update(log);
            }
            return result;
        }

        /// <summary>
        /// 下载线上订单指定线上订单编号
        /// </summary>
        /// <returns></returns>
        public ApiResult Download(List<string> eOrderIDList)
        {
            ApiResult result = new ApiResult();
            // Starts as success and switches to -1 only when DownloadOrderByEOrderID throws. An
            // ExceptionHelper raised while converting a single order is caught inside that method
            // instead.
            result.Code = 1;
            try
            {
                DownloadOrderByEOrderID(eOrderIDList);
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;
                // The full exception goes to the text log, and only its message is returned to the
                // caller.
                Log.SaveLog("线上订单下载", ex);
            }
            return result;
        }

        /// <summary>
        /// 下载等待卖家出库的订单，多主体订单拆分
        /// </summary>
        /// <returns></returns>
        public ApiResult DownloadWaitSellerStockOutOrders(DateTime timeTo)
        {
            ApiResult result = new ApiResult();
            result.Code = 1;
            return result;
        }

        /// <summary>
        /// 参数格式根据每个平台开发需求设置，网站API做自己的处理
        /// </summary>
        /// <param name="timeFrom"></param>
        /// <param name="timeTo"></param>
        /// <param name="guid">下载GUID</param>
        /// <returns></returns>
        private bool DownloadOnlineOrder(DateTime timeFrom, DateTime timeTo, string guid, out int total)
        {
            // Converted orders collect here until the batch threshold is reached, and any left
            // over are saved after the loop.
            List<KS2_RetailOrderInfo> listOrder = new List<KS2_RetailOrderInfo>();
            // Left empty and passed unchanged to both the count call and every page request.
            string orderStatus = String.Empty;
            int count = 0;
            //企业微信不取所有单，取指定单号
            if (_ksCustomerEx.PlatformID != 40)
            {
                // Platform 40 skips the count call, so count stays 0 and its paging is driven by
                // data in each response instead.
                count = _apiClient.GetOrderCount(timeFrom, timeTo, orderStatus);
            }

            // Counts orders handed to SaveAndClearRetailOrder; orders whose conversion failed are
            // not included.
            total = 0;

            int pageTotal;
            int pageindex;
            // Default page size, overridden below for specific platform codes and IDs.
            int pageSize = 50;
            // A PlatformCode match takes size 30. The PlatformID checks that follow run
            // afterwards, so for platforms 36, 38 and 39 their size wins.
            if (_ksCustomerEx.PlatformCode == "jushuitan")//聚水潭
            {
                pageSize = 30;
            }
            //小红书每页最多处理数据
            if (_ksCustomerEx.PlatformID == 37)
            {
                pageSize = 50;
            }
            //淘宝分销退单分页最大查询限制只能到100
            if (_ksCustomerEx.PlatformID == 36)
            {
                pageSize = 100;
            }
            //洋火车搜索条件日期区间和数据总数只能在一起查
            if (_ksCustomerEx.PlatformID == 38 || _ksCustomerEx.PlatformID == 39)
            {
                // Platforms 38 and 39 page forward from 1. Example: count 61 with size 30 gives 61
                // % 30 = 1, so pageTotal = 2 + 1 = 3.
                pageSize = 30;

                pageTotal = count % pageSize == 0 ? count / pageSize : count / pageSize + 1;
                pageindex = 1;
            }
            else if (_ksCustomerEx.PlatformID == 40)
            {
                // Effectively unbounded for platform 40; the loop ends through the breaks on
                // response paging data.
                pageTotal = 99999;
                pageindex = 1;
            }
            //对分页数据处理，从最后页往前查数据，保证最后更新到最新订单
            else
            {
                // All other platforms page backwards from the last page, so the newest data is
                // written last. Example: count 120 with size 50 gives pageindex 3, so pages 3, 2
                // and 1 are fetched and 0 ends the loop. A count of 0 gives pageindex 0, the loop
                // never runs, and only the final save runs, with an empty list.
                pageindex = count % pageSize == 0 ? count / pageSize : count / pageSize + 1;
                pageTotal = pageindex;//需要获取的总页数
            }
            // Passed by ref to every page request, so whatever one response leaves here is sent
            // with the next request. Platforms 39 and 40 also read it to decide whether to
            // continue.
            List<DynamicData> dynamicDatas = null;

            Kingshop.Dal.KS2_OnlineRefund dalRefund = new Kingshop.Dal.KS2_OnlineRefund();
            // Empty table with the refund schema. Rows accumulate across pages and are written at
            // each batch save and after the loop.
            var onlineRefundEmptyTable = dalRefund.GetOnlinRefundEmpty();


            #region 退款查询优化 - 如果库存软件不查退款信息则不根据订单号查退款信息
            // The first switch turns off all refund lookups for the store. The second only skips
            // the GetRefund calls in some branches, while GetRefundGoods still runs.
            bool orderInfoNotGetRefun = new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.库存软件不查退款信息);
            bool orderInfoNotGetRefunGoodGoods = new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.不查询特定平台退货信息);
            #endregion

            //分段获取数据可能会超过限制，所以添加延时
            var softCallDelayMS = ConvertService.ConvertToInt(new Kingshop.Dal.KS2_Options().GetOptions(_ksCustomerEx.KSCustomer_ID, EOptionsKey.中台接口调用间隔毫秒));

            while (pageindex > 0 && pageindex <= pageTotal)
            {
                List<OrderInfo> listRetailOrderFlowListInfoResult;
                // One page of orders for the chunk; the page number follows the forward or
                // backward scheme chosen above.
                listRetailOrderFlowListInfoResult = _apiClient.GetOrderList(timeFrom, timeTo, orderStatus, pageindex, pageSize, ref dynamicDatas);

                //订单上的售后信息及其是否有退货信息，还有退货退款单明细
                //主要用于订单查询中上显示是否有退货退款信息及其退款金额，状态
                List<ReturnDataContent> lstReturnDataContent = new List<ReturnDataContent>();

                //下载相应时间的订单
                #region 下载额外信息，主要为了显示是否有退换货及其退换货状态
                foreach (OrderInfo order in listRetailOrderFlowListInfoResult)
                {
                    // When refund lookups are off, goods lines keep whatever refund fields the
                    // order API returned, and no refund rows are collected.
                    if (!orderInfoNotGetRefun)
                    {
                        // Platform 36: refunds are fetched by order ID and matched to goods lines
                        // by sub-order ID.
                        if ((new int[] { 36 }).Contains(_ksCustomerEx.PlatformID))
                        {
                            // Stays null when the second switch is on, and the null checks below
                            // then skip this source.
                            RefundResponse listRefundFlow = null;
                            if (!orderInfoNotGetRefunGoodGoods)
                            {
                                //根据订单号取不到主单退款，需要根据子单取
                                listRefundFlow = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, null, order.OrderID, 1, 50, null);
                            }
                            // Only the first page of up to 50 records is requested; any further
                            // records are not fetched.
                            RefundResponse listRefundGoodsFlow = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, null, order.OrderID, 1, 50, null);

                            foreach (OrderGoodsInfo orderGoods in order.orderGoodsItemList)
                            {
                                // Trimmed so that padding on either side does not break the match
                                // with the refund's subOrderId.
                                string orderSubOrderId = ConvertService.ConvertToString(orderGoods.SubOrderId).Trim();
                                // Among records for this sub-order, the one with the latest
                                // refundTime is used. Example: refunds at 09:00 and 11:00 for the
                                // same sub-order means the 11:00 record sets status, amount,
                                // reason and HasGoodsReturn.
                                if (listRefundFlow != null && listRefundFlow.returnData != null && listRefundFlow.returnData.Count > 0)
                                {
                                    //订单中也需要退货退款信息，没有退货退款信息为空,根据子订单主键ID关联，取最新退款记录，避免退款重申请造成关联多跳退款记录
                                    //主订单退款可能会关联到多张子订单，需要按子订单退款判断
                                    ReturnDataContent returnDataContent = listRefundFlow.returnData.Where(r => ConvertService.ConvertToString(r.subOrderId).Trim() == orderSubOrderId)
                                            .OrderByDescending(x => ConvertService.ConvertToDateTime(x.refundTime)).FirstOrDefault();
                                    if (returnDataContent != null)
                                    {
                                        orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;

                                        // The whole response is added every time a goods line
                                        // matches, so the same records can enter the list more
                                        // than once. The RefundId check in the save step keeps a
                                        // single row per refund.
                                        lstReturnDataContent.AddRange(listRefundFlow.returnData);
                                    }
                                }
                                // Checked after the refund list, so when both sources match the
                                // same sub-order, the returned-goods record is the one that stays
                                // on the goods line.
                                if (listRefundGoodsFlow != null && listRefundGoodsFlow.returnData != null && listRefundGoodsFlow.returnData.Count > 0)
                                {
                                    //订单中也需要退货退款信息，没有退货退款信息为空,根据子订单主键ID关联，取最新退款记录，避免退款重申请造成关联多跳退款记录
                                    //主订单退款可能会关联到多张子订单，需要按子订单退款判断
                                    ReturnDataContent returnDataContent = listRefundGoodsFlow.returnData.Where(r => ConvertService.ConvertToString(r.subOrderId).Trim() == orderSubOrderId)
                                            .OrderByDescending(x => ConvertService.ConvertToDateTime(x.refundTime)).FirstOrDefault();
                                    if (returnDataContent != null)
                                    {
                                        orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;

                                        lstReturnDataContent.AddRange(listRefundGoodsFlow.returnData);
                                    }
                                }
                            }
                        }
                        else if (_ksCustomerEx.PlatformID == 37)
                        {
                            //小红书查询可能会查询到不属于本订单的退款，需要做处理
                            RefundResponse listRefundFlow = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, null, order.OrderID, 1, 50, null);
                            // Platform 37: both lookups run regardless of the second switch, and
                            // matching uses the trimmed SKU rather than the sub-order ID.
                            RefundResponse listRefundGoodsFlow = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, null, order.OrderID, 1, 50, null);

                            // This branch never adds to lstReturnDataContent, so no refund rows
                            // are saved for platform 37 orders.
                            foreach (OrderGoodsInfo orderGoods in order.orderGoodsItemList)
                            {
                                string orderSku = ConvertService.ConvertToString(orderGoods.Sku).Trim();
                                if (listRefundFlow != null && listRefundFlow.returnData != null && listRefundFlow.returnData.Count > 0)
                                {
                                    //订单中也需要退货退款信息，没有退货退款信息为空,匹配时在运行中，调用者自己处理
                                    ReturnDataContent returnDataContent = listRefundFlow.returnData.Find(r => ConvertService.ConvertToString(r.sku).Trim() == orderSku);
                                    if (returnDataContent != null)
                                    {
                                        orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;
                                    }
                                }
                                //包括为空的情况
                                if (listRefundGoodsFlow != null && listRefundGoodsFlow.returnData != null && listRefundGoodsFlow.returnData.Count > 0)
                                {
                                    // Applied after the refund match, so a returned-goods match
                                    // for the same SKU overwrites those fields.
                                    ReturnDataContent returnDataContent = listRefundGoodsFlow.returnData.Find(r => ConvertService.ConvertToString(r.sku).Trim() == orderSku);
                                    if (returnDataContent != null)
                                    {
                                        orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;
                                    }
                                }
                            }
                        }
                        else
                        {
                            //如果有退款则再查退货退款，不一定要等状态为成功才查，有退款一般情况下都有退货
                            foreach (OrderGoodsInfo orderGoods in order.orderGoodsItemList)
                            {
                                //洋火车按退款状态根据订单号查询
                                bool queryByOrderID = !string.IsNullOrEmpty(orderGoods.RefundStatus) && orderGoods.RefundStatus != "0" && _ksCustomerEx.PlatformID == 38;
                                // Goods lines are queried when they carry a RefundID on any
                                // platform but 41, or when queryByOrderID is set. queryByOrderID
                                // covers platform 38 lines whose RefundStatus is non-empty and not
                                // "0". Lines that meet neither condition make no refund calls.
                                if ((!string.IsNullOrWhiteSpace(orderGoods.RefundID) && (_ksCustomerEx.PlatformID != 41))//该平台改动后可能退款单号后面没有了，不知道是否完成，先这样，暂时不知道影响点
                                    || queryByOrderID//洋火车相关
                                    )
                                {
                                    // Null when the second switch is on. The checks below test
                                    // this variable for null, so only the returned-goods result is
                                    // applied in that case.
                                    RefundResponse listRefundFlow = null;
                                    RefundResponse listRefundGoodsFlow;
                                    // Platform 38 lines are looked up by order ID with an empty
                                    // refund ID, so the first record returned is applied to the
                                    // line.
                                    if (queryByOrderID)
                                    {
                                        if (!orderInfoNotGetRefunGoodGoods)
                                        {
                                            listRefundFlow = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, "", order.OrderID, 1, 10, null);
                                            Log.SaveLog("中台退款查询", JsonConvert.SerializeObject(listRefundFlow));
                                        }
                                        listRefundGoodsFlow = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, "", order.OrderID, 1, 10, null);
                                        Log.SaveLog("中台退货查询", JsonConvert.SerializeObject(listRefundGoodsFlow));
                                    }
                                    else
                                    {
                                        if (!orderInfoNotGetRefunGoodGoods)
                                        {
                                            // Looked up by the line's RefundID; platform 40 also
                                            // sends the order ID, and the others send an empty
                                            // string.
                                            listRefundFlow = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, orderGoods.RefundID, _ksCustomerEx.PlatformID == 40 ? order.OrderID : "", 1, 10, null);
                                            Log.SaveLog("中台退款查询", JsonConvert.SerializeObject(listRefundFlow));
                                        }
                                        listRefundGoodsFlow = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, orderGoods.RefundID, _ksCustomerEx.PlatformID == 40 ? order.OrderID : "", 1, 10, null);
                                        Log.SaveLog("中台退货查询", JsonConvert.SerializeObject(listRefundGoodsFlow));
                                    }
                                    if (listRefundFlow != null && listRefundFlow.returnData.Count > 0)
                                    {

                                        // The first record is the default. Platform 40 below
                                        // prefers the record whose subOrderId matches this line.
                                        ReturnDataContent returnDataContent = listRefundFlow.returnData[0];
                                        if (_ksCustomerEx.PlatformID == 40)
                                        {
                                            // If no record matches the sub-order, the first record
                                            // is kept. Status is derived from refundType: 1 gives
                                            // WAIT_SELLER_CONFIRM_GOODS, and anything else gives
                                            // SUCCESS.
                                            returnDataContent = listRefundFlow.returnData.Find(x => x.subOrderId == orderGoods.SubOrderId) ?? returnDataContent;
                                            orderGoods.RefundStatus = ConvertService.ConvertToInt(returnDataContent.refundType) == 1 ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                                        }
                                        else
                                        {
                                            orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        }
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;

                                        if (queryByOrderID)
                                        {
                                            // The refund amount is replaced by the line's own
                                            // value. Example: DiscountPrice 25.50 × Quantity 2 =
                                            // 51.00. The same figures are written back into the
                                            // record, so the saved row's RefundFee, Num and Price
                                            // use them; only this one record is changed.
                                            orderGoods.RefundAmount = orderGoods.DiscountPrice * orderGoods.Quantity;
                                            returnDataContent.refundQuantity = orderGoods.Quantity;
                                            returnDataContent.refundAmount = orderGoods.RefundAmount;
                                            returnDataContent.refundPrice = orderGoods.RefundAmount;
                                        }

                                        // The full response is queued for saving, including
                                        // records that belong to other goods lines.
                                        lstReturnDataContent.AddRange(listRefundFlow.returnData);
                                    }
                                    // Applied after the refund result, so the returned-goods
                                    // record decides the final refund fields whenever both are
                                    // present.
                                    if (listRefundGoodsFlow.returnData.Count > 0)
                                    {
                                        ReturnDataContent returnDataContent = listRefundGoodsFlow.returnData[0];
                                        if (_ksCustomerEx.PlatformID == 40)
                                        {
                                            returnDataContent = listRefundGoodsFlow.returnData.Find(x => x.subOrderId == orderGoods.SubOrderId) ?? returnDataContent;
                                            orderGoods.RefundStatus = ConvertService.ConvertToInt(returnDataContent.refundType) == 1 ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                                        }
                                        else
                                        {
                                            orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        }
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;

                                        if (queryByOrderID)
                                        {
                                            orderGoods.RefundAmount = orderGoods.DiscountPrice * orderGoods.Quantity;
                                            returnDataContent.refundQuantity = orderGoods.Quantity;
                                            returnDataContent.refundAmount = orderGoods.RefundAmount;
                                            returnDataContent.refundPrice = orderGoods.RefundAmount;
                                        }
                                        lstReturnDataContent.AddRange(listRefundGoodsFlow.returnData);
                                    }
                                    //企业微信：有子订单退款接口的，有主订单号没有子订单号返回的空记录。
                                    if (listRefundFlow != null && listRefundFlow.returnData.Count == 0 && listRefundGoodsFlow.returnData.Count == 0)//不存在退款，则退款状态设置为成功
                                    {
                                        // Reached only when GetRefund was called and both
                                        // responses were empty; then platform 40 marks the line
                                        // SUCCESS.
                                        if (_ksCustomerEx.PlatformID == 40)
                                        {
                                            orderGoods.RefundStatus = "SUCCESS";
                                        }
                                    }
                                }
                            }
                        }

                    }

                    #region 洋火车订单生成为制造订单，押金商品退到押金金额里面（主单退货导致发生的急速退款仍存储成主单退款）
                    // Subtracts merchant-borne promotions from the summed goods prices. Example:
                    // DiscountPrice 60 and 40 with a matching promotion of 10 gives PayAmount 90.
                    // Only promotions whose name equals the exact string count.
                    if (_ksCustomerEx.PlatformID == 38 && order.orderType == 6 && _IsDiscountPriceIncludesPromotionAmount)
                    {
                        //商家承担优惠金额加到商品单价里面的时候再减掉
                        var promotionAmount = order.PromotionDetails.Where(s => s.PromotionName == "订单优惠 - 商家承担优惠金额").Sum(s => s.DiscountAmount);
                        //由于零售订单主单退款为主单与子单退款相加，原始的商品折后单价和为主单实付款加主单优惠金额，与实际不符，需要减掉优惠金额，实际与零售订单获取的商品金额正好相符
                        var tempPayAmount = order.orderGoodsItemList.Sum(s => s.DiscountPrice) - promotionAmount;
                        order.PayAmount = tempPayAmount;//主单实付则需要重新赋值
                    }
                    #endregion


                    //转换为零售订单实体
                    try
                    {
                        // Only ExceptionHelper is caught here, so a failing order is logged and
                        // skipped while the page continues. Any other exception type leaves the
                        // method and fails the whole Download run.
                        KS2_RetailOrderInfo orderInfo = _orderProcess.TransToEntity(order);
                        listOrder.Add(orderInfo);
                    }
                    catch (ExceptionHelper ex)
                    {
                        // Converted through ConvertService before being used as the log key and in
                        // the text log.
                        string orderID = ConvertService.ConvertToString(order.OrderID);
                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = orderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        // Records the failing order ID and message for the store, separately from
                        // the text log below.
                        _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                        // The text entry adds the exception's errorCode to the order ID and
                        // message.
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", orderID
                                    , ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                    #endregion
                }

                #region 工具下载所有退货退款信息
                // Static setting read once from configuration. When it is off, no refund rows are
                // written, although the lookups above still set fields on the orders.
                if (ToolDownloadSaveRefund)
                {
                    foreach (var rdc in lstReturnDataContent)
                    {
                        // Compared as the string "1", so a type that would only convert to 1, such
                        // as " 1", is skipped here.
                        if (rdc.refundType != "1")//只要退货退款
                        {
                            continue;
                        }
                        // The search covers every row still in the table, including rows from
                        // earlier pages that have not yet been saved.
                        var existRows = onlineRefundEmptyTable.AsEnumerable().Where(a => a["RefundId"].ToString() == rdc.refundId).ToArray();
                        DateTime modifiedTime = ConvertService.ConvertToDateTime(rdc.refundTime);
                        if (existRows.Length > 0)
                        {
                            DateTime existModifiedTime = ConvertService.ConvertToDateTime(existRows[0]["Modified"]);
                            // The newer record wins. Example: an existing row at 10:00 and a new
                            // record at 11:00 replaces the row; a new record at 09:00 is skipped;
                            // equal times also replace. This is how repeats added by AddRange
                            // collapse into one row.
                            if (existModifiedTime <= modifiedTime)
                            {
                                onlineRefundEmptyTable.Rows.Remove(existRows[0]);//删除旧数据，保存新数据
                            }
                            else
                            {
                                continue;
                            }
                        }
                        // Created from the table so that it carries the table's columns.
                        DataRow onlineRefundRowNew = onlineRefundEmptyTable.NewRow();
                        onlineRefundRowNew["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                        onlineRefundRowNew["RefundId"] = rdc.refundId;
                        onlineRefundRowNew["EOrderID"] = rdc.orderId;
                        onlineRefundRowNew["EOrderGoodsID"] = rdc.subOrderId;
                        #region 企业微信申请了没有立即收到退单,视为正在退款中
                        if (_ksCustomerEx.PlatformID == 40)
                        {
                            // Platform 40 gets the same status derived from refundType as its
                            // goods lines, instead of the record's own refundStatus.
                            onlineRefundRowNew["Status"] = (ConvertService.ConvertToInt(rdc.refundType) == 1) ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                        }
                        else
                        {
                            onlineRefundRowNew["Status"] = rdc.refundStatus;
                        }
                        #endregion
                        // Created and Modified both come from refundTime, and that Modified value
                        // is what the next duplicate check compares against.
                        onlineRefundRowNew["Created"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                        onlineRefundRowNew["Modified"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                        onlineRefundRowNew["RefundFee"] = ConvertService.ConvertToDecimal(rdc.refundAmount);
                        onlineRefundRowNew["LogisticsID"] = rdc.logisticsId;
                        onlineRefundRowNew["CompanyName"] = rdc.logisticsName;
                        onlineRefundRowNew["ExpressNo"] = rdc.trackingNo;
                        onlineRefundRowNew["Reason"] = rdc.refundReason;
                        onlineRefundRowNew["SkuId"] = rdc.sku;
                        // Barcode is filled with the same sku value as SkuId.
                        onlineRefundRowNew["Barcode"] = rdc.sku;
                        onlineRefundRowNew["Num"] = ConvertService.ConvertToInt(rdc.refundQuantity);
                        // A missing refundPrice is stored as 0.
                        onlineRefundRowNew["Price"] = rdc.refundPrice ?? 0;
                        onlineRefundRowNew["StoreID"] = rdc.shopNo;
                        onlineRefundRowNew["HasGoodReturn"] = (ConvertService.ConvertToInt(rdc.refundType) == 1);
                        if (_ksCustomerEx.PlatformID == 38)
                        {
                            // scene_code is read from extendedData. Only 1 and 2 get a
                            // Description; any other or missing value gives an empty Description,
                            // with its converted integer stored in Cs_status.
                            var scene_code = rdc.extendedData?.Where(x => x.id == "scene_code")?.FirstOrDefault()?.value;
                            int sceneCodeInt = ConvertService.ConvertToInt(scene_code);
                            onlineRefundRowNew["Description"] = sceneCodeInt switch { 1 => "1.质检鉴定退货", 2 => "2.买家客退", _ => "", };//洋火车退款类型 1质检鉴定退货 2买家客退
                            onlineRefundRowNew["Cs_status"] = sceneCodeInt;//洋火车退款服务类型(1:质检鉴定退货 2:买家客退)
                        }
                        onlineRefundEmptyTable.Rows.Add(onlineRefundRowNew);
                    }
                }
                #endregion

                // Saves a batch once enough orders have collected, so long downloads do not hold
                // every order in memory until the end.
                if (listOrder.Count >= _orderProcess.OrderBatchSaveAmount)
                {
                    if (onlineRefundEmptyTable.Rows.Count > 0)
                    {
                        //记录线上退单就保存一次
                        if (_ksCustomerEx.PlatformID == 38)
                        {
                            // On platform 38 the DAL returns a table that replaces the local one,
                            // and that returned table is what gets saved.
                            onlineRefundEmptyTable = dalRefund.UpdateOnlineRefundByOriginalOrder(onlineRefundEmptyTable);
                        }
                        dalRefund.SaveOnlineRefund(onlineRefundEmptyTable);//保存退款信息
                        // Cleared after saving so the same rows are not saved again. Later
                        // duplicate checks no longer see these rows.
                        onlineRefundEmptyTable.Clear();
                    }

                    // Counted before the save call, which takes the list by ref.
                    total += listOrder.Count;
                    _orderProcess.SaveAndClearRetailOrder(ref listOrder, guid);
                }

                #region 线上分页下载公共逻辑
                // Platforms 38, 39 and 40 page forward and can stop early; all other platforms
                // step backwards toward page 1.
                if (_ksCustomerEx.PlatformID == 38)//洋火车
                {
                    //洋火车获取页面不正确时无返回数据，返回为空退出循环
                    if (listRetailOrderFlowListInfoResult == null || listRetailOrderFlowListInfoResult.Count <= 0)
                    {
                        // An empty page ends paging for platform 38. This break also skips the
                        // pause below.
                        break;
                    }
                    pageindex = pageindex + 1;
                }
                else if (_ksCustomerEx.PlatformID == 39 || _ksCustomerEx.PlatformID == 40)//地球超市或企业微信
                {
                    //dynamicDatas可能为空，死循环
                    if (dynamicDatas == null || dynamicDatas.Count <= 0)
                        break;
                    //微信需要处理「是否有下一单」的接口返回值，以防止出现死循环。
                    if (_ksCustomerEx.PlatformID == 40 && dynamicDatas.Where(x => x.id == "link-next").Count() == 0)
                        break;
                    // Reached only when the response left paging data and, for platform 40,
                    // included a "link-next" entry; otherwise the breaks above end the loop.
                    pageindex = pageindex + 1;
                }
                else
                {
                    //对分页数据处理，从最后页往前查数据，保证最后更新到最新订单
                    pageindex = pageindex - 1;
                }

                // Also applies after the final page, before the loop condition ends the loop.
                if (softCallDelayMS > 0)
                {
                    Thread.Sleep(softCallDelayMS);
                }
                #endregion
            }

            //保存剩余数据
            total += listOrder.Count;
            // Refund rows left over from the last batch are saved first, then the remaining
            // orders. The order save runs even when the list is empty.
            if (onlineRefundEmptyTable.Rows.Count > 0)
            {
                //记录线上退单就保存一次
                if (_ksCustomerEx.PlatformID == 38)
                {
                    onlineRefundEmptyTable = dalRefund.UpdateOnlineRefundByOriginalOrder(onlineRefundEmptyTable);
                }
                dalRefund.SaveOnlineRefund(onlineRefundEmptyTable);//保存退款信息
            }
            _orderProcess.SaveAndClearRetailOrder(ref listOrder, guid);
            // Every path that returns gives true; failures leave as exceptions instead.
            return true;
        }

        /// <summary>
        /// Fetches each requested online order ID separately. There is no paging, no pause and no
        /// batch threshold, so all refund rows and orders are saved once at the end.
        /// </summary>
        private void DownloadOrderByEOrderID(List<string> eOrderIDList)
        {
            List<KS2_RetailOrderInfo> listOrder = new List<KS2_RetailOrderInfo>();
            // A fresh download GUID, separate from any Download log row; it tags the orders saved
            // by this call.
            string downloadGUID = Utils.NewGuid();

            Kingshop.Dal.KS2_OnlineRefund dalRefund = new Kingshop.Dal.KS2_OnlineRefund();
            var onlineRefundEmptyTable = dalRefund.GetOnlinRefundEmpty();

            #region 退款查询优化 - 如果库存软件不查退款信息则不根据订单号查退款信息
            bool orderInfoNotGetRefun = new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.库存软件不查退款信息);
            bool orderInfoNotGetRefunGoodGoods = new Kingshop.Dal.KS2_Options().IsOptionsTrue(_ksCustomerEx.KSCustomer_ID, EOptionsKey.不查询特定平台退货信息);
            #endregion

            foreach (string orderID in eOrderIDList)
            {
                // A single order ID can return several OrderInfo entries, and all of them are
                // processed below.
                List<OrderInfo> listRetailOrderFlowListInfoResult = _apiClient.GetOrderByEOrderID(orderID);
                //订单上的售后信息及其是否有退货信息，还有退货退款单明细
                //主要用于订单查询中上显示是否有退货退款信息及其退款金额，状态
                List<ReturnDataContent> lstReturnDataContent = new List<ReturnDataContent>();

                //根据线上订单编号查询订单
                foreach (OrderInfo order in listRetailOrderFlowListInfoResult)
                {
                    // lstReturnDataContent is created once per requested order ID, so records from
                    // every order returned for that ID share it.
                    if (!orderInfoNotGetRefun)
                    {
                        if ((new int[] { 36 }).Contains(_ksCustomerEx.PlatformID))
                        {
                            RefundResponse listRefundFlow = null;
                            if (!orderInfoNotGetRefunGoodGoods)
                            {
                                //根据订单号取不到主单退款，需要根据子单取
                                listRefundFlow = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, null, order.OrderID, 1, 50, null);
                            }
                            RefundResponse listRefundGoodsFlow = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, null, order.OrderID, 1, 50, null);

                            foreach (OrderGoodsInfo orderGoods in order.orderGoodsItemList)
                            {
                                string orderSubOrderId = ConvertService.ConvertToString(orderGoods.SubOrderId).Trim();
                                if (listRefundFlow != null && listRefundFlow.returnData != null && listRefundFlow.returnData.Count > 0)
                                {
                                    //订单中也需要退货退款信息，没有退货退款信息为空,根据子订单主键ID关联，取最新退款记录，避免退款重申请造成关联多跳退款记录
                                    //主订单退款可能会关联到多张子订单，需要按子订单退款判断
                                    ReturnDataContent returnDataContent = listRefundFlow.returnData.Where(r => ConvertService.ConvertToString(r.subOrderId).Trim() == orderSubOrderId)
                                            .OrderByDescending(x => ConvertService.ConvertToDateTime(x.refundTime)).FirstOrDefault();
                                    if (returnDataContent != null)
                                    {
                                        orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;

                                        lstReturnDataContent.AddRange(listRefundFlow.returnData);
                                    }
                                }
                                if (listRefundGoodsFlow != null && listRefundGoodsFlow.returnData != null && listRefundGoodsFlow.returnData.Count > 0)
                                {
                                    //订单中也需要退货退款信息，没有退货退款信息为空,根据子订单主键ID关联，取最新退款记录，避免退款重申请造成关联多跳退款记录
                                    //主订单退款可能会关联到多张子订单，需要按子订单退款判断
                                    ReturnDataContent returnDataContent = listRefundGoodsFlow.returnData.Where(r => ConvertService.ConvertToString(r.subOrderId).Trim() == orderSubOrderId)
                                            .OrderByDescending(x => ConvertService.ConvertToDateTime(x.refundTime)).FirstOrDefault();
                                    if (returnDataContent != null)
                                    {
                                        orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;

                                        lstReturnDataContent.AddRange(listRefundGoodsFlow.returnData);
                                    }
                                }
                            }
                        }
                        else if (_ksCustomerEx.PlatformID == 37)
                        {
                            //小红书查询可能会查询到不属于本订单的退款，需要做处理
                            RefundResponse listRefundFlow = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, null, order.OrderID, 1, 50, null);
                            RefundResponse listRefundGoodsFlow = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, null, order.OrderID, 1, 50, null);

                            foreach (OrderGoodsInfo orderGoods in order.orderGoodsItemList)
                            {
                                string orderSku = ConvertService.ConvertToString(orderGoods.Sku).Trim();
                                if (listRefundFlow != null && listRefundFlow.returnData != null && listRefundFlow.returnData.Count > 0)
                                {
                                    //订单中也需要退货退款信息，没有退货退款信息为空,匹配时在运行中，调用者自己处理
                                    ReturnDataContent returnDataContent = listRefundFlow.returnData.Find(r => ConvertService.ConvertToString(r.sku).Trim() == orderSku);
                                    if (returnDataContent != null)
                                    {
                                        orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;
                                    }
                                }
                                //包括为空的情况
                                if (listRefundGoodsFlow != null && listRefundGoodsFlow.returnData != null && listRefundGoodsFlow.returnData.Count > 0)
                                {
                                    ReturnDataContent returnDataContent = listRefundGoodsFlow.returnData.Find(r => ConvertService.ConvertToString(r.sku).Trim() == orderSku);
                                    if (returnDataContent != null)
                                    {
                                        orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;
                                    }
                                }
                            }
                        }
                        else
                        {
                            //如果有退款则再查退货退款，不一定要等状态为成功才查，有退款一般情况下都有退货
                            foreach (OrderGoodsInfo orderGoods in order.orderGoodsItemList)
                            {
                                //洋火车按退款状态根据订单号查询
                                bool queryByOrderID = !string.IsNullOrEmpty(orderGoods.RefundStatus) && orderGoods.RefundStatus != "0" && _ksCustomerEx.PlatformID == 38;
                                // Same selection as in DownloadOnlineOrder: a RefundID on any
                                // platform but 41, or a platform 38 line with a non-empty refund
                                // status other than "0".
                                if ((!string.IsNullOrWhiteSpace(orderGoods.RefundID) && (_ksCustomerEx.PlatformID != 41))//该平台改动后可能退款单号后面没有了，不知道是否完成，先这样，暂时不知道影响点
                                    || queryByOrderID//洋火车考虑不在退款返回中将renferndid返回，先临时定义
                                    )
                                {
                                    // In this method both lookups run whatever the second switch
                                    // says, so listRefundFlow always holds a response.
                                    RefundResponse listRefundFlow;
                                    RefundResponse listRefundGoodsFlow;
                                    if (queryByOrderID)
                                    {
                                        listRefundFlow = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, "", order.OrderID, 1, 10, null);
                                        Log.SaveLog("中台退款查询", JsonConvert.SerializeObject(listRefundFlow));
                                        listRefundGoodsFlow = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, "", order.OrderID, 1, 10, null);
                                        Log.SaveLog("中台退货查询", JsonConvert.SerializeObject(listRefundGoodsFlow));
                                    }
                                    else
                                    {
                                        listRefundFlow = _apiClient.GetRefund(DateTime.MinValue, DateTime.MinValue, orderGoods.RefundID, _ksCustomerEx.PlatformID == 40 ? order.OrderID : "", 1, 10, null);
                                        Log.SaveLog("中台退款查询", JsonConvert.SerializeObject(listRefundFlow));
                                        listRefundGoodsFlow = _apiClient.GetRefundGoods(DateTime.MinValue, DateTime.MinValue, orderGoods.RefundID, _ksCustomerEx.PlatformID == 40 ? order.OrderID : "", 1, 10, null);
                                        Log.SaveLog("中台退货查询", JsonConvert.SerializeObject(listRefundGoodsFlow));
                                    }
                                    if (listRefundFlow.returnData.Count > 0)
                                    {
                                        // The first record is the default; platform 40 then
                                        // prefers the record whose subOrderId matches this line.
                                        ReturnDataContent returnDataContent = listRefundFlow.returnData[0];
                                        if (_ksCustomerEx.PlatformID == 40)
                                        {
                                            returnDataContent = listRefundFlow.returnData.Find(x => x.subOrderId == orderGoods.SubOrderId) ?? returnDataContent;
                                            orderGoods.RefundStatus = ConvertService.ConvertToInt(returnDataContent.refundType) == 1 ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                                        }
                                        else
                                        {
                                            orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        }
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;

                                        if (queryByOrderID)
                                        {
                                            // Same rule as the paged download: the refund amount
                                            // becomes DiscountPrice × Quantity, and that value is
                                            // written back into the record that gets saved.
                                            orderGoods.RefundAmount = orderGoods.DiscountPrice * orderGoods.Quantity;
                                            returnDataContent.refundQuantity = orderGoods.Quantity;
                                            returnDataContent.refundAmount = orderGoods.RefundAmount;
                                            returnDataContent.refundPrice = orderGoods.RefundAmount;
                                        }
                                        lstReturnDataContent.AddRange(listRefundFlow.returnData);
                                    }
                                    // Applied after the refund result, so when both are present it
                                    // decides the line's final refund fields.
                                    if (listRefundGoodsFlow?.returnData != null && listRefundGoodsFlow.returnData.Count > 0)
                                    {
                                        ReturnDataContent returnDataContent = listRefundGoodsFlow.returnData[0];
                                        if (_ksCustomerEx.PlatformID == 40)
                                        {
                                            returnDataContent = listRefundGoodsFlow.returnData.Find(x => x.subOrderId == orderGoods.SubOrderId) ?? returnDataContent;
                                            orderGoods.RefundStatus = ConvertService.ConvertToInt(returnDataContent.refundType) == 1 ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                                        }
                                        else
                                        {
                                            orderGoods.RefundStatus = returnDataContent.refundStatus;
                                        }
                                        orderGoods.RefundAmount = ConvertService.ConvertToDecimal(returnDataContent.refundAmount);
                                        orderGoods.RefundReason = returnDataContent.refundReason;
                                        orderGoods.HasGoodsReturn = ConvertService.ConvertToInt(returnDataContent.refundType) == 1;

                                        if (queryByOrderID)
                                        {
                                            orderGoods.RefundAmount = orderGoods.DiscountPrice * orderGoods.Quantity;
                                            returnDataContent.refundQuantity = orderGoods.Quantity;
                                            returnDataContent.refundAmount = orderGoods.RefundAmount;
                                            returnDataContent.refundPrice = orderGoods.RefundAmount;
                                        }
                                        lstReturnDataContent.AddRange(listRefundGoodsFlow.returnData);
                                    }
                                }
                            }
                        }

                        #region 工具下载所有退货退款信息
                        // Here the save step sits inside the per-order block, so it runs after
                        // each order whose refunds were queried, over everything gathered for the
                        // current order ID. Records seen again are resolved by the same RefundId
                        // and refundTime comparison.
                        if (ToolDownloadSaveRefund)
                        {
                            foreach (var rdc in lstReturnDataContent)
                            {
                                if (rdc.refundType != "1")//只要退货退款
                                {
                                    continue;
                                }
                                // Rows stay in the table for the whole call, so duplicates are
                                // checked across all requested order IDs.
                                var existRows = onlineRefundEmptyTable.AsEnumerable().Where(a => a["RefundId"].ToString() == rdc.refundId).ToArray();
                                DateTime modifiedTime = ConvertService.ConvertToDateTime(rdc.refundTime);
                                if (existRows.Length > 0)
                                {
                                    DateTime existModifiedTime = ConvertService.ConvertToDateTime(existRows[0]["Modified"]);
                                    if (existModifiedTime <= modifiedTime)
                                    {
                                        onlineRefundEmptyTable.Rows.Remove(existRows[0]);//删除旧数据，保存新数据
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                DataRow onlineRefundRowNew = onlineRefundEmptyTable.NewRow();
                                onlineRefundRowNew["KSCustomer_ID"] = _ksCustomerEx.KSCustomer_ID;
                                onlineRefundRowNew["RefundId"] = rdc.refundId;
                                onlineRefundRowNew["EOrderID"] = rdc.orderId;
                                onlineRefundRowNew["EOrderGoodsID"] = rdc.subOrderId;
                                #region 企业微信申请了没有立即收到退单,视为正在退款中
                                if (_ksCustomerEx.PlatformID == 40)
                                {
                                    onlineRefundRowNew["Status"] = (ConvertService.ConvertToInt(rdc.refundType) == 1) ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                                }
                                else
                                {
                                    onlineRefundRowNew["Status"] = rdc.refundStatus;
                                }
                                #endregion
                                onlineRefundRowNew["Created"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                                onlineRefundRowNew["Modified"] = ConvertService.ConvertToDateTime(rdc.refundTime);
                                onlineRefundRowNew["RefundFee"] = ConvertService.ConvertToDecimal(rdc.refundAmount);
                                onlineRefundRowNew["LogisticsID"] = rdc.logisticsId;
                                onlineRefundRowNew["CompanyName"] = rdc.logisticsName;
                                onlineRefundRowNew["ExpressNo"] = rdc.trackingNo;
                                onlineRefundRowNew["Reason"] = rdc.refundReason;
                                onlineRefundRowNew["SkuId"] = rdc.sku;
                                onlineRefundRowNew["Barcode"] = rdc.sku;
                                onlineRefundRowNew["Num"] = ConvertService.ConvertToInt(rdc.refundQuantity);
                                onlineRefundRowNew["Price"] = rdc.refundPrice ?? 0;
                                onlineRefundRowNew["StoreID"] = rdc.shopNo;
                                onlineRefundRowNew["HasGoodReturn"] = (ConvertService.ConvertToInt(rdc.refundType) == 1);
                                // Platform 38 stores the scene code in Cs_status and its text
                                // label in Description, as in the paged download.
                                if (_ksCustomerEx.PlatformID == 38)
                                {
                                    var scene_code = rdc.extendedData?.Where(x => x.id == "scene_code")?.FirstOrDefault()?.value;
                                    int sceneCodeInt = ConvertService.ConvertToInt(scene_code);
                                    onlineRefundRowNew["Description"] = sceneCodeInt switch { 1 => "1.质检鉴定退货", 2 => "2.买家客退", _ => "", };//洋火车退款类型 1质检鉴定退货 2买家客退
                                    onlineRefundRowNew["Cs_status"] = sceneCodeInt;//洋火车退款服务类型(1:质检鉴定退货 2:买家客退)
                                }
                                onlineRefundEmptyTable.Rows.Add(onlineRefundRowNew);
                            }
                        }
                        #endregion
                    }

                    #region 洋火车订单生成为制造订单，押金商品退到押金金额里面（主单退货导致发生的急速退款仍存储成主单退款）
                    // Same PayAmount recalculation as the paged download: the sum of goods
                    // DiscountPrice minus merchant-borne promotions, for platform 38 orders with
                    // orderType 6.
                    if (_ksCustomerEx.PlatformID == 38 && order.orderType == 6 && _IsDiscountPriceIncludesPromotionAmount)//洋火车商品价格可能包括商家承担优惠金额
                    {
                        //如果优惠金额在商品折后单价里面，在这里将价格还原成类似天猫的实付，天猫的商品价格不包括商品优惠
                        //商家承担优惠金额加到商品单价里面的时候再减掉
                        var promotionAmount = order.PromotionDetails.Where(s => s.PromotionName == "订单优惠 - 商家承担优惠金额").Sum(s => s.DiscountAmount);
                        //由于零售订单主单退款为主单与子单退款相加，原始的商品折后单价和为主单实付款加主单优惠金额，与实际不符，需要减掉优惠金额，实际与零售订单获取的商品金额正好相符
                        var tempPayAmount = order.orderGoodsItemList.Sum(s => s.DiscountPrice) - promotionAmount;
                        order.PayAmount = tempPayAmount;//主单实付则需要重新赋值
                    }
                    #endregion

                    //转换为零售订单实体
                    try
                    {
                        // An ExceptionHelper skips just this order after logging it; any other
                        // exception ends the whole call and is reported by Download(list).
                        KS2_RetailOrderInfo orderInfo = _orderProcess.TransToEntity(order);
                        listOrder.Add(orderInfo);
                    }
                    catch (ExceptionHelper ex)
                    {
                        string eorderID = ConvertService.ConvertToString(order.OrderID);
                        KS2_EOrderDownloadLog log = new KS2_EOrderDownloadLog()
                        {
                            EOrderID = eorderID,
                            KSCustomer_ID = _ksCustomerEx.KSCustomer_ID,
                            CreatedTime = DateTime.Now,
                            Msg = ex.Message
                        };
                        // Logs the failing order ID and message for the store, as in the paged
                        // download.
                        _dalKS2_RetailOrderStatusLog.InsertAsync(log);
                        Log.SaveLog("下载零售订单异常", string.Format("线上订单号:{0}. {1}({2})", eorderID
                                    , ex.Message, ConvertService.ConvertToString(ex.errorCode)));
                    }
                }
            }

            //保存剩余数据
            if (onlineRefundEmptyTable.Rows.Count > 0)
            {
                //记录线上退单就保存一次
                if (_ksCustomerEx.PlatformID == 38)
                {
                    // On platform 38 the table returned by the DAL replaces the local one before
                    // saving.
                    onlineRefundEmptyTable = dalRefund.UpdateOnlineRefundByOriginalOrder(onlineRefundEmptyTable);
                }
                dalRefund.SaveOnlineRefund(onlineRefundEmptyTable);//保存退款信息
            }
            // All orders converted for every requested ID are saved in one call.
            _orderProcess.SaveAndClearRetailOrder(ref listOrder, downloadGUID);
        }

        //是否保存下载到的线上退货退款信息
        private static bool ToolDownloadSaveRefund = Torvoza.Kingshop.Commons.UstomConvert.ToBool<string>(Torvoza.Kingshop.Commons.Common.GetSettingsValue(Torvoza.Kingshop.Commons.ConfigSettingsEnums.ToolDownloadSaveRefund, ""), false);
    }
}
